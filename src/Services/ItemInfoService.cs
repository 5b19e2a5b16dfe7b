/*
 * Fetches basic product details for a list of item IDs by sending POST requests from inside an
 * embedded Chromium browser, so each call runs in that page's context with its credentials.
 * GetItemInfoAsync reads the account's CSRF token from GlobalTokenService and splits the IDs into
 * pages of 40. For each page it injects one XHR script, parses the JSON reply into ItemInfo
 * records and pauses before the next page. Items, the server count and a status message are
 * gathered in one ItemInfoResult, and failures end up in its Message rather than being thrown.
 * GetSingleItemInfoAsync runs the batch path for one ID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using CefSharp;
using CefSharp.Wpf;
using PelneFen.Utils;

namespace PelneFen.Services
{
    /// <summary>
    /// 商品信息服务 - 通过推广平台API批量获取商品基本信息
    /// </summary>
    public class ItemInfoService
    {
        /// <summary>
        /// Base endpoint; GetItemInfoAsync appends the csrfId and bizCode query parameters to it
        /// for each request.
        /// </summary>
        private const string ApiUrl = "https://one.alimama.com/material/item/findPage.json";

        /// <summary>
        /// 商品基本信息结果
        /// </summary>
        public class ItemInfoResult
        {
            /// <summary>
            /// Set after the page loop from the number of parsed items, not from how each page
            /// turned out.
            /// </summary>
            public bool Success { get; set; }
            /// <summary>
            /// Starts empty and is replaced only after the loop completes, so it stays empty on
            /// early returns and on the exception path.
            /// </summary>
            public List<ItemInfo> Items { get; set; } = new();
            /// <summary>
            /// Holds the count field of the most recent page whose reply was accepted; each
            /// accepted page overwrites it, so it is the server's figure rather than Items.Count.
            /// </summary>
            public int TotalCount { get; set; }
            public string Message { get; set; } = string.Empty;
        }

        /// <summary>
        /// 商品信息
        /// </summary>
        public class ItemInfo
        {
            [JsonPropertyName("itemId")]
            public long ItemId { get; set; }

            [JsonPropertyName("title")]
            public string? Title { get; set; }

            [JsonPropertyName("price")]
            public long Price { get; set; } // 单位：分

            [JsonPropertyName("linkUrl")]
            public string? LinkUrl { get; set; }

            [JsonPropertyName("categoryLevel1")]
            public string? CategoryLevel1 { get; set; }

            [JsonPropertyName("bidCount")]
            public int BidCount { get; set; }

            [JsonPropertyName("status")]
            public int Status { get; set; }

            [JsonPropertyName("shopId")]
            public string? ShopId { get; set; }

            [JsonPropertyName("shopName")]
            public string? ShopName { get; set; }

            [JsonPropertyName("mainPicVideoList")]
            public List<string>? MainPicVideoList { get; set; }

            [JsonPropertyName("showTagList")]
            public List<ShowTag>? ShowTagList { get; set; }
        }

        /// <summary>
        /// 商品标签
        /// </summary>
        public class ShowTag
        {
            [JsonPropertyName("code")]
            public string? Code { get; set; }

            [JsonPropertyName("name")]
            public string? Name { get; set; }

            [JsonPropertyName("color")]
            public string? Color { get; set; }

            [JsonPropertyName("type")]
            public string? Type { get; set; }

            [JsonPropertyName("tips")]
            public string? Tips { get; set; }
        }

        /// <summary>
        /// 批量获取商品信息
        /// </summary>
        /// <param name="accountId">账户ID</param>
        /// <param name="browser">浏览器控件</param>
        /// <param name="itemIds">商品ID列表</param>
        /// <param name="progress">进度回调</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>获取结果</returns>
        public async Task<ItemInfoResult> GetItemInfoAsync(
            string accountId,
            ChromiumWebBrowser browser,
            List<long> itemIds,
            IProgress<string>? progress = null,
            CancellationToken cancellationToken = default)
        {
            // Filled in step by step and returned on every path; problems are reported through
            // Message instead of being thrown.
            var result = new ItemInfoResult();

            // Null or empty input returns before any token lookup or browser call, with Success
            // left false.
            if (itemIds == null || itemIds.Count == 0)
            {
                result.Message = "商品ID列表为空";
                return result;
            }

            try
            {
                // 获取本地存储的 token
                var tokenInfo = GlobalTokenService.Instance.GetToken(accountId);
                // The CSRF id goes into both the query string and the body, so no request can be
                // built without it.
                if (tokenInfo == null || string.IsNullOrEmpty(tokenInfo.CsrfId))
                {
                    result.Message = "未获取到登录凭证";
                    return result;
                }

                progress?.Report($"正在获取 {itemIds.Count} 个商品信息...");

                // 构建请求体（分批请求，每批最多40个商品）
                var allItems = new List<ItemInfo>();
                // The request body sends a literal size of 40, so changing this value alone puts
                // the two out of step.
                int pageSize = 40; // 每页40个商品
                // Rounds up so a partial last page is still fetched: 95 IDs give 95 / 40 = 2.375,
                // hence 3 pages of 40, 40 and 15.
                int totalPages = (int)Math.Ceiling((double)itemIds.Count / pageSize);

                // Cancellation is checked at the top of each page and interrupts the pause at the
                // bottom; the token is not passed to the browser call.
                for (int page = 0; page < totalPages; page++)
                {
                    // 检查是否取消
                    if (cancellationToken.IsCancellationRequested)
                    {
                        result.Message = "操作已取消";
                        return result;
                    }

                    // Skip(page * 40).Take(40) picks indices 80 to 94 for page 2 of the 95-ID
                    // example, and each ID is sent as a string.
                    var pageItemIds = itemIds.Skip(page * pageSize).Take(pageSize).Select(id => id.ToString()).ToList();

                    // page is 0-based, so one is added for the displayed page number.
                    progress?.Report($"正在获取第 {page + 1}/{totalPages} 页商品信息...");

                    // 构建请求体
                    var requestBody = JsonSerializer.Serialize(new
                    {
                        needLinkUrl = true,
                        pageNo = 1,
                        queryScene = "onebpSearch",
                        subPageFrom = "promotion_scene_search_user_define",
                        subPageName = "user_define",
                        tabFrom = "item",
                        tabName = "item",
                        materialId = 11928,
                        materialType = "1",
                        start = 0,
                        size = 40,
                        itemIdList = pageItemIds,
                        csrfId = tokenInfo.CsrfId,
                        _loginPointId = tokenInfo.LoginPointId
                    });

                    // 构建请求URL
                    var url = $"{ApiUrl}?csrfId={Uri.EscapeDataString(tokenInfo.CsrfId)}&bizCode=onebpSearch";

                    // 使用 XHR 方式发起请求（而不是 fetch）
                    var script = $@"
(function() {{
    return new Promise(function(resolve, reject) {{
        var xhr = new XMLHttpRequest();
        xhr.open('POST', '{url}', true);
        xhr.setRequestHeader('Content-Type', 'application/json');
        xhr.setRequestHeader('Accept', 'application/json');
        xhr.setRequestHeader('Referer', window.location.href);
        xhr.setRequestHeader('Origin', 'https://one.alimama.com');
        xhr.withCredentials = true;
        xhr.onload = function() {{
            try {{
                resolve(xhr.responseText);
            }} catch(e) {{
                resolve(JSON.stringify({{ error: e.message }}));
            }}
        }};
        xhr.onerror = function() {{
            resolve(JSON.stringify({{ error: '请求失败', status: xhr.status }}));
        }};
        xhr.send('{SecurityHelper.SafeJavaScriptEscape(requestBody)}');
    }});
}})();
";

                    // The script above posts with withCredentials from the current page context.
                    // The URL is placed directly into a single-quoted JavaScript literal, and the
                    // body first passes through SecurityHelper.SafeJavaScriptEscape. Both onload
                    // and onerror resolve the Promise with a string, so a network error arrives
                    // here as a JSON object with an error field, not as a script failure.
                    var jsResult = await browser.EvaluateScriptAsync(script);

                    // A failed evaluation records its message and moves on to the next page;
                    // continue also skips the inter-page delay at the end of the loop body.
                    if (!jsResult.Success || jsResult.Result == null)
                    {
                        result.Message = $"API请求失败: {jsResult.Message}";
                        continue;
                    }

                    var responseText = jsResult.Result.ToString();
                    // An empty reply is handled the same way as a failed page.
                    if (string.IsNullOrEmpty(responseText))
                    {
                        result.Message = "响应为空";
                        continue;
                    }

                    // 解析响应
                    JsonDocument parsed;
                    // Parsing is kept apart from the using declaration so that a malformed page
                    // can be skipped with continue instead of reaching the outer catch, which ends
                    // the whole batch.
                    try
                    {
                        parsed = JsonDocument.Parse(responseText);
                    }
                    catch (JsonException ex)
                    {
                        result.Message = "响应解析失败: " + ex.Message;
                        continue;
                    }
                    // Disposes the document at the end of this iteration.
                    using var doc = parsed;
                    var root = doc.RootElement;

                    // A page is accepted only when info.ok is the JSON literal true; the error
                    // object built by onerror has no info property and lands in the else branch.
                    if (root.TryGetProperty("info", out var info) &&
                        info.TryGetProperty("ok", out var okElement) &&
                        okElement.ValueKind == JsonValueKind.True)
                    {
                        if (root.TryGetProperty("data", out var data))
                        {
                            // 获取总数
                            if (data.TryGetProperty("count", out var countElement))
                            {
                                // GetInt32 throws if count is not an integer, which ends the whole
                                // call through the outer catch.
                                result.TotalCount = countElement.GetInt32();
                            }

                            // 解析商品列表
                            if (data.TryGetProperty("list", out var list) && list.ValueKind == JsonValueKind.Array)
                            {
                                // Names are matched against the JsonPropertyName values without
                                // regard to case.
                                var options = new JsonSerializerOptions
                                {
                                    PropertyNameCaseInsensitive = true
                                };

                                foreach (var item in list.EnumerateArray())
                                {
                                    // Each element is deserialized on its own, so a malformed
                                    // entry drops only itself; null results are skipped too.
                                    try
                                    {
                                        var itemData = JsonSerializer.Deserialize<ItemInfo>(item.GetRawText(), options);
                                        if (itemData != null)
                                        {
                                            allItems.Add(itemData);
                                        }
                                    }
                                    catch
                                    {
                                        // 忽略解析错误，继续处理下一个
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // A missing info leaves the element Undefined, and TryGetProperty throws
                        // on anything but an object, so the kind check guards the lookup.
                        var errorMsg = "API返回失败";
                        if (info.ValueKind == JsonValueKind.Object && info.TryGetProperty("message", out var msgElement))
                        {
                            errorMsg = msgElement.GetString() ?? errorMsg;
                        }
                    }

                    // 延迟1秒（每5页延迟5秒），避免请求过快
                    if (page < totalPages - 1)
                    {
                        // Waits 1 s between pages and 5 s after every fifth page. With 12 pages,
                        // indices 4 and 9 give (4+1)%5 == 0 and (9+1)%5 == 0, so those two waits
                        // are 5000 ms. No wait follows the last page. Cancelling during a wait
                        // throws and ends in the outer catch.
                        await Task.Delay((page + 1) % 5 == 0 ? 5000 : 1000, cancellationToken);
                    }
                }

                result.Items = allItems;
                // Success depends only on whether any item was collected, so one productive page
                // is enough; the next line replaces any per-page message set in the loop.
                result.Success = allItems.Count > 0;
                result.Message = $"获取成功，共 {allItems.Count} 个商品信息";
                progress?.Report(result.Message);
            }
            catch (Exception ex)
            {
                // Any exception, including cancellation during a delay, becomes the message; items
                // gathered on earlier pages are not copied into the result on this path.
                result.Message = "获取商品信息失败: " + ex.Message;
            }

            return result;
        }

        /// <summary>
        /// 获取单个商品信息
        /// </summary>
        public async Task<ItemInfo?> GetSingleItemInfoAsync(
            string accountId,
            ChromiumWebBrowser browser,
            long itemId,
            IProgress<string>? progress = null)
        {
            // Runs the batch path with a one-element list, so the page loop runs once with no
            // delay; no cancellation token is passed.
            var result = await GetItemInfoAsync(accountId, browser, new List<long> { itemId }, progress);
            // Returns null when the call failed or the reply held no item that could be parsed;
            // any failure message is dropped.
            return result.Items.FirstOrDefault();
        }

    }
}
