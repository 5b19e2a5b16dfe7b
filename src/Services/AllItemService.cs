/*
 * Collects every item ID of the shop through a paged item-list request executed inside a Chromium
 * page, and keeps the IDs in an AllItemID.json file under the account's cache folder.
 * GetAllItemIdsAsync reads the CSRF token and fetches 40-row pages through FetchPageAsync with
 * growing pauses. It retries failed pages and deduplicates IDs in a HashSet. It writes the cache
 * only after a complete run. LoadFromCache and SaveToCache are static and need no browser.
 * LoadFromCache takes the file's write time as the update time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CefSharp;
using CefSharp.Wpf;
using PelneFen.Utils;

namespace PelneFen.Services
{
    /// <summary>
    /// 全店商品ID服务 - 使用Chrome内核调用findPage API获取店铺下所有商品ID
    /// </summary>
    public class AllItemService
    {
        /// <summary>
        /// 缓存数据结构
        /// </summary>
        public class ItemIdCacheData
        {
            public List<long> Items { get; set; } = new List<long>();
            public int Count { get; set; }
            /// <summary>
            /// Written as a local-time string by SaveToCache, but LoadFromCache ignores it and uses
            /// the file's LastWriteTime instead.
            /// </summary>
            public string UpdatedAt { get; set; } = string.Empty;
        }

        /// <summary>
        /// 获取全店ID缓存文件路径
        /// </summary>
        public static string GetCacheFilePath(string accountId)
        {
            // Each account has its own folder, so caches of different accounts never share a file.
            var shopCachePath = CefSharpService.GetAccountCachePath(accountId);
            return Path.Combine(shopCachePath, "AllItemID.json");
        }

        /// <summary>
        /// 尝试读取本地缓存
        /// </summary>
        /// <param name="accountId">账号ID</param>
        /// <returns>缓存数据（商品ID列表和更新时间），如果缓存不存在返回null</returns>
        public static (List<long> Items, DateTime UpdatedAt)? LoadFromCache(string accountId)
        {
            // Returns null for a missing file, a JSON null document or any read or parse error, so
            // callers cannot tell these cases apart.
            var filePath = GetCacheFilePath(accountId);
            if (!File.Exists(filePath))
                return null;

            try
            {
                var json = File.ReadAllText(filePath);
                var cacheData = JsonSerializer.Deserialize<ItemIdCacheData>(json);
                if (cacheData == null)
                    return null;

                // 获取文件最后修改时间作为缓存更新时间
                var fileInfo = new FileInfo(filePath);
                // LastWriteTime is local time and changes whenever the file is rewritten,
                // including by anything other than SaveToCache.
                var updatedAt = fileInfo.LastWriteTime;

                return (cacheData.Items, updatedAt);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// 保存到本地缓存
        /// </summary>
        /// <param name="accountId">账号ID</param>
        /// <param name="items">商品ID列表</param>
        public static void SaveToCache(string accountId, List<long> items)
        {
            // The folder is created on demand. Any IO error propagates to the caller, because this
            // method has no try block.
            var filePath = GetCacheFilePath(accountId);
            var dir = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            var cacheData = new ItemIdCacheData
            {
                Items = items,
                Count = items.Count,
                UpdatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
            };

            // The existing file is overwritten whole, not merged with earlier IDs.
            var json = JsonSerializer.Serialize(cacheData, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(filePath, json);
        }

        /// <summary>
        /// 获取全店所有商品ID
        /// </summary>
        /// <param name="accountId">账号ID</param>
        /// <param name="browser">浏览器实例</param>
        /// <param name="progress">进度报告</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>商品ID列表和元数据</returns>
        public async Task<FetchResult> GetAllItemIdsAsync(
            string accountId,
            ChromiumWebBrowser browser,
            IProgress<string>? progress = null,
            CancellationToken cancellationToken = default)
        {
            var stopwatch = Stopwatch.StartNew();
            var result = new FetchResult();

            try
            {
                // Without a token, or with an empty CsrfId, nothing is requested and the cache is
                // untouched.
                var tokenInfo = GlobalTokenService.Instance.GetToken(accountId);
                if (tokenInfo == null || string.IsNullOrEmpty(tokenInfo.CsrfId))
                {
                    result.Message = "未获取到登录凭证，请确保已在无界浏览中打开阿里妈妈页面";
                    return result;
                }

                // The set drops IDs repeated across pages. allItems is a plain list, so Items may
                // hold duplicates and can differ in length from ItemIds.
                var allItemIds = new HashSet<long>();
                var allItems = new List<ItemInfoService.ItemInfo>();
                int totalCount = 0;
                int totalPages = 1;
                int consecutiveErrors = 0; // 连续错误计数
                bool longWaitDone = false; // 当前页是否已等待过30秒

                // 第一页获取总数
                progress?.Report("正在获取商品总数...");
                // A failed first page returns at once. The retry logic below applies only to pages
                // 2 onward.
                var firstPage = await FetchPageAsync(browser, tokenInfo, 1, cancellationToken);
                if (!firstPage.Success)
                {
                    result.Message = firstPage.Message;
                    return result;
                }

                totalCount = firstPage.Count;
                // Pages hold 40 rows. For example, 95 items give Ceiling(2.375) = 3 pages. 5000
                // items give 125 pages, capped to 100 below, so rows after 4000 are never
                // requested while TotalCount still reports 5000.
                totalPages = (int)Math.Ceiling(totalCount / 40.0);

                // 防止 totalPages 过大导致死循环（最大支持100页=4000个商品）
                if (totalPages > 100)
                {
                    totalPages = 100;
                }
                foreach (var id in firstPage.ItemIds)
                    allItemIds.Add(id);
                allItems.AddRange(firstPage.Items);

                progress?.Report($"共 {totalCount} 个商品，正在获取第 1/{totalPages} 页...");

                // 后续页面
                for (int page = 2; page <= totalPages; page++)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        result.Message = "操作已取消";
                        result.ItemIds = allItemIds.ToList();
                        result.TotalCount = totalCount;
                        result.Success = true; // 返回已获取的数据
                        result.Duration = stopwatch.Elapsed;
                        return result;
                    }

                    // 每页之间至少等待2秒，避免触发访问频繁
                    var delayMs = 2000;
                    // 超过50页后，延迟10秒
                    if (page > 50) delayMs = 10000;
                    // 每20页加长等待时间
                    else if (page % 20 == 0) delayMs = 6000;

                    try
                    {
                        // The pause happens before every attempt, retries included. Pages 2 to 50
                        // wait 2 s, except pages 20 and 40, which wait 6 s. From page 51 on, every
                        // page waits 10 s, because the page > 50 test comes before the
                        // multiple-of-20 test.
                        await Task.Delay(delayMs, cancellationToken);
                    }
                    catch (OperationCanceledException)
                    {
                        // Same page again: the check at the top of the loop returns the pages so far.
                        page--;
                        continue;
                    }

                    var pageResult = await FetchPageAsync(browser, tokenInfo, page, cancellationToken);
                    // A failed page is never skipped. Decrementing page makes the loop's increment
                    // land on the same page again. Retries end on success, on cancel, or when the
                    // page still fails after one long wait.
                    if (!pageResult.Success)
                    {
                        // 失败时等待后重试，不跳过
                        consecutiveErrors++;
                        // On the third consecutive failure it pauses 30 s once and resets the
                        // counter. If three more failures follow, it stops with the IDs so far.
                        if (consecutiveErrors >= 3)
                        {
                            // Counting attempts: failures 1 and 2 retry, failure 3 waits 30 s and
                            // resets the counter, failures 4 and 5 retry, and failure 6 returns
                            // here. A page thus gets at most six attempts. This return has Success
                            // false but carries the IDs gathered so far, and it skips the cache
                            // write.
                            if (longWaitDone)
                            {
                                result.Message = $"获取第 {page} 页失败: {pageResult.Message}";
                                result.ItemIds = allItemIds.ToList();
                                result.TotalCount = totalCount;
                                result.Duration = stopwatch.Elapsed;
                                return result;
                            }
                            longWaitDone = true;
                            // 连续3次失败，等待30秒后重试
                            for (int countdown = 30; countdown > 0; countdown--)
                            {
                                if (cancellationToken.IsCancellationRequested)
                                {
                                    result.Message = "操作已取消";
                                    result.ItemIds = allItemIds.ToList();
                                    result.TotalCount = totalCount;
                                    result.Success = true;
                                    result.Duration = stopwatch.Elapsed;
                                    return result;
                                }
                                // One progress report per second gives a visible countdown. A
                                // cancel during Task.Delay throws past this loop's own check.
                                progress?.Report($"访问频繁，等待中 {countdown}秒...");
                                await Task.Delay(1000, cancellationToken);
                            }
                            consecutiveErrors = 0;
                            page--; // 重新尝试当前页
                            continue;
                        }
                        // 第1-2次失败，立即重试当前页
                        progress?.Report($"获取第 {page} 页失败: {pageResult.Message}，重试中...");
                        page--; // 重新尝试当前页
                        continue;
                    }

                    // 成功则重置错误计数
                    consecutiveErrors = 0;
                    // Both counters reset on success, so every page gets its own retry budget,
                    // including the single 30-second wait.
                    longWaitDone = false;

                    foreach (var id in pageResult.ItemIds)
                        allItemIds.Add(id);
                    allItems.AddRange(pageResult.Items);

                    progress?.Report($"共 {totalCount} 个商品，正在获取第 {page}/{totalPages} 页...");
                }

                // 保存到缓存
                SaveToCache(accountId, allItemIds.ToList());

                stopwatch.Stop();
                result.Success = true;
                result.ItemIds = allItemIds.ToList();
                result.Items = allItems;
                result.TotalCount = totalCount;
                result.Message = $"成功获取 {allItemIds.Count} 个商品ID";
                result.Duration = stopwatch.Elapsed;
            }
            catch (OperationCanceledException)
            {
                // Cancellation during the 30-second wait ends here with Success false and no IDs,
                // unlike the checks inside the loop.
                result.Message = "操作已取消";
            }
            catch (Exception ex)
            {
                // Errors from FetchPageAsync never reach here, because it catches its own. This
                // catch mainly covers the cache write and unexpected failures.
                result.Message = $"获取失败: {ex.Message}";
            }

            return result;
        }

        /// <summary>
        /// 获取单页数据
        /// </summary>
        private async Task<PageResult> FetchPageAsync(
            ChromiumWebBrowser browser,
            GlobalTokenService.ShopTokenInfo tokenInfo,
            int page,
            CancellationToken cancellationToken)
        {
            // Success defaults to false and becomes true only when info.ok is JSON true. The
            // cancellation token is not used inside this method.
            var result = new PageResult();

            try
            {
                // 计算 startRow: (page-1)*40
                var startRow = (page - 1) * 40;

                // 构建请求体
                var requestObj = new
                {
                    auditStatus = true,
                    auditStatusType = 1,
                    bizCode = "onebpSearch",
                    commissionScene = "promotion_scene_search_user_define",
                    firstScene = "user_define",
                    source = "item",
                    scene = "item",
                    mkPromotionSceneId = 11928,
                    mkOptId = "1",
                    startRow = startRow,
                    pageSize = 40,
                    csrfId = tokenInfo.CsrfId,
                    loginPointId = tokenInfo.LoginPointId
                };
                // The request body is fixed apart from the row offset and the CSRF values, so
                // every call lists items from the same scene settings.
                var requestJson = JsonSerializer.Serialize(requestObj);
                var apiUrl = $"https://one.alimama.com/material/item/findPage.json?csrfId={Uri.EscapeDataString(tokenInfo.CsrfId)}&bizCode=onebpSearch";

                // Same in-page request as the ad-group service. Errors resolve as JSON strings
                // instead of rejecting. Without info or data, such replies leave Success false
                // with an empty message.
                var script = $@"
(function() {{
    return new Promise(function(resolve, reject) {{
        var xhr = new XMLHttpRequest();
        xhr.open('POST', '{apiUrl}', true);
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
        xhr.send('{SecurityHelper.SafeJavaScriptEscape(requestJson)}');
    }});
}})();
";

                // The resolved response text comes back in response.Result.
                var response = await browser.EvaluateScriptAsync(script);

                if (!response.Success || response.Result == null)
                {
                    result.Message = "脚本执行失败";
                    return result;
                }

                var responseJson = response.Result.ToString()!;
                if (string.IsNullOrEmpty(responseJson))
                {
                    result.Message = "响应为空";
                    return result;
                }

                using var doc = JsonDocument.Parse(responseJson);
                var root = doc.RootElement;

                // 检查 info.ok
                if (root.TryGetProperty("info", out var infoElement) && infoElement.ValueKind == JsonValueKind.Object)
                {
                    if (infoElement.TryGetProperty("ok", out var okElement) && okElement.ValueKind == JsonValueKind.True)
                    {
                        result.Success = true;
                    }
                    else
                    {
                        // Unlike the ad-group service, the server's own message is not read here,
                        // so every refusal gets the same fixed text.
                        result.Message = "服务器返回失败状态";
                        return result;
                    }
                }

                // 解析 data
                if (root.TryGetProperty("data", out var dataElement) && dataElement.ValueKind == JsonValueKind.Object)
                {
                    if (dataElement.TryGetProperty("count", out var countElement))
                    {
                        // GetInt32 throws for a non-integer count, which fails the page through
                        // the outer catch.
                        result.Count = countElement.GetInt32();
                    }

                    if (dataElement.TryGetProperty("list", out var listElement) && listElement.ValueKind == JsonValueKind.Array)
                    {
                        // Case-insensitive matching lets camelCase JSON names bind to the
                        // properties of ItemInfo.
                        var jsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                        foreach (var item in listElement.EnumerateArray())
                        {
                            // 提取 itemId
                            if (item.TryGetProperty("itemId", out var itemIdElement))
                            {
                                // A present but non-numeric itemId makes GetInt64 throw and fails
                                // the whole page. An entry without itemId adds no ID but can still
                                // add an item.
                                result.ItemIds.Add(itemIdElement.GetInt64());
                            }

                            // 提取完整商品信息
                            try
                            {
                                // Deserialization errors are swallowed for each entry, so Items
                                // can be shorter than ItemIds.
                                var itemInfo = JsonSerializer.Deserialize<ItemInfoService.ItemInfo>(item.GetRawText(), jsonOptions);
                                if (itemInfo != null)
                                {
                                    result.Items.Add(itemInfo);
                                }
                            }
                            catch (Exception)
                            {
                                // 反序列化失败，跳过单条数据
                            }
                        }
                    }
                }

                // 防止死循环：如果返回的数据为空但count不为0，视为失败
                if (result.ItemIds.Count == 0 && result.Count > 0)
                {
                    // Turning this case into a failure sends the caller into its retry path
                    // instead of moving to the next page. A page that keeps coming back empty
                    // therefore ends the run after its six attempts.
                    result.Message = "返回数据为空但count不为0";
                    result.Success = false;
                }
            }
            catch (Exception ex)
            {
                result.Message = $"请求异常: {ex.Message}";
            }

            return result;
        }

        /// <summary>
        /// 获取结果
        /// </summary>
        public class FetchResult
        {
            public bool Success { get; set; }
            /// <summary>
            /// These IDs are deduplicated through a HashSet, so their order is not guaranteed to
            /// follow the page order.
            /// </summary>
            public List<long> ItemIds { get; set; } = new List<long>();
            /// <summary>
            /// Items is not deduplicated, and entries that failed to deserialize are missing from
            /// it.
            /// </summary>
            public List<ItemInfoService.ItemInfo> Items { get; set; } = new List<ItemInfoService.ItemInfo>();
            /// <summary>
            /// The server's count from page 1. It is not reduced by the 100-page cap.
            /// </summary>
            public int TotalCount { get; set; }
            public string Message { get; set; } = string.Empty;
            public TimeSpan Duration { get; set; }
        }

        /// <summary>
        /// 分页结果（内部类）
        /// </summary>
        private class PageResult
        {
            /// <summary>
            /// False on any refusal, parse error or empty page with a nonzero count. Count may
            /// still hold the server total in those cases.
            /// </summary>
            public bool Success { get; set; }
            public int Count { get; set; }
            public List<long> ItemIds { get; set; } = new List<long>();
            public List<ItemInfoService.ItemInfo> Items { get; set; } = new List<ItemInfoService.ItemInfo>();
            public string Message { get; set; } = string.Empty;
        }
    }
}
