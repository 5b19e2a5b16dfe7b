/*
 * Fetches ad-group rows for one or more campaigns by running an XMLHttpRequest inside a Chromium
 * page, so the page's cookies go with each request, and turns each returned JSON row into an
 * AdUnitData. GetAdUnitsAsync reads the account's CSRF token from GlobalTokenService and asks
 * FetchPageAsync for page 1 to learn the total count. It then walks the remaining 100-row pages
 * with a one-second pause. GetBatchAdUnitsAsync runs GetAdUnitsAsync once per campaign with 3- or
 * 5-second gaps and merges the rows. GetAdUnitCountAsync requests only page 1 for today.
 * FetchPageAsync parses each reply and hands every list entry to ConvertToAdUnitData.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CefSharp;
using CefSharp.Wpf;
using PelneFen.Models;
using PelneFen.Utils;

namespace PelneFen.Services
{
    /// <summary>
    /// 推广单元列表API服务 - 通过Chrome内核调用 adgroup/horizontal/findPage.json
    /// </summary>
    public class AdUnitListApiService
    {
        /// <summary>
        /// 获取推广单元列表（单个计划）
        /// </summary>
        public async Task<FetchResult> GetAdUnitsAsync(
            string accountId,
            ChromiumWebBrowser browser,
            string campaignId,
            int planType,
            DateTime startDate,
            DateTime endDate,
            IProgress<string>? progress = null,
            CancellationToken cancellationToken = default)
        {
            // Duration is set only on the success path and on the mid-loop cancel path. A missing
            // token or a failed first page returns with Success false and Duration zero.
            var stopwatch = Stopwatch.StartNew();
            var result = new FetchResult();

            try
            {
                // Without a token, or with an empty CsrfId, no request is sent and the result
                // stays unsuccessful.
                var tokenInfo = GlobalTokenService.Instance.GetToken(accountId);
                if (tokenInfo == null || string.IsNullOrEmpty(tokenInfo.CsrfId))
                {
                    result.Message = "未获取到登录凭证";
                    return result;
                }

                // 根据计划类型选择 bizCode
                string bizCode = planType == 3 ? "onebpDisplay" : "onebpSearch";

                // Rows from all pages of this one campaign accumulate here in page order.
                var allUnits = new List<AdUnitData>();
                int totalCount = 0;
                int totalPages = 1;

                progress?.Report($"正在获取计划 {campaignId} 的推广单元...");

                // 获取第一页
                var firstPage = await FetchPageAsync(browser, tokenInfo, campaignId, bizCode, startDate, endDate, 1, cancellationToken);
                // A failed first page ends the whole campaign with that page's message. There is
                // no retry, because the page count is unknown until page 1 succeeds.
                if (!firstPage.Success)
                {
                    result.Message = firstPage.Message;
                    return result;
                }

                totalCount = firstPage.Count;
                // Pages hold 100 rows, matching pageSize in FetchPageAsync. A count of 250 gives
                // Ceiling(2.5) = 3 pages, read from rows 0, 100 and 200. A count of 0 gives 0
                // pages, so the loop below never runs.
                totalPages = (int)Math.Ceiling(totalCount / 100.0);
                allUnits.AddRange(firstPage.Units);

                progress?.Report($"计划 {campaignId} 共 {totalCount} 条，正在获取第 1/{totalPages} 页...");

                // 获取剩余页面
                for (int page = 2; page <= totalPages; page++)
                {
                    // A cancel seen here returns the rows gathered so far with Success true. Only
                    // the message tells the caller that the list is partial.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        result.Message = "操作已取消";
                        result.Units = allUnits;
                        result.TotalCount = totalCount;
                        result.Success = true;
                        result.Duration = stopwatch.Elapsed;
                        return result;
                    }

                    // If the token is cancelled during this wait, Task.Delay throws. Control then
                    // goes to the OperationCanceledException catch, which returns Success false
                    // with an empty Units list rather than the rows collected so far.
                    await Task.Delay(1000, cancellationToken); // 页面间延迟1秒

                    var pageResult = await FetchPageAsync(browser, tokenInfo, campaignId, bizCode, startDate, endDate, page, cancellationToken);
                    // A failing later page is skipped after a progress report, and the result
                    // still ends with Success true. Units.Count can therefore fall short of
                    // TotalCount.
                    if (!pageResult.Success)
                    {
                        progress?.Report($"获取第 {page} 页失败: {pageResult.Message}");
                        continue;
                    }

                    allUnits.AddRange(pageResult.Units);
                    progress?.Report($"计划 {campaignId} 正在获取第 {page}/{totalPages} 页，已获取 {allUnits.Count} 条...");
                }

                stopwatch.Stop();
                result.Success = true;
                result.Units = allUnits;
                // TotalCount is the server's count from page 1, not the number of rows actually
                // gathered.
                result.TotalCount = totalCount;
                result.Message = $"成功获取 {allUnits.Count} 条推广单元数据";
                result.Duration = stopwatch.Elapsed;
            }
            catch (OperationCanceledException)
            {
                // Reached when cancellation interrupts a delay or a call. Success stays false and
                // result.Units is still the empty list it was created with.
                result.Message = "操作已取消";
            }
            catch (Exception ex)
            {
                result.Message = $"获取失败: {ex.Message}";
            }

            return result;
        }

        /// <summary>
        /// 批量获取推广单元列表（多个计划）
        /// </summary>
        public async Task<BatchFetchResult> GetBatchAdUnitsAsync(
            string accountId,
            ChromiumWebBrowser browser,
            List<string> campaignIds,
            int planType,
            DateTime startDate,
            DateTime endDate,
            IProgress<string>? progress = null,
            CancellationToken cancellationToken = default)
        {
            // Campaigns are fetched strictly one after another, and all their rows are merged into
            // one list.
            var stopwatch = Stopwatch.StartNew();
            var result = new BatchFetchResult();

            try
            {
                // successCount and failCount count campaigns, not rows.
                var allUnits = new List<AdUnitData>();
                int successCount = 0;
                int failCount = 0;

                // 逐个计划获取（避免API频率限制）
                for (int i = 0; i < campaignIds.Count; i++)
                {
                    // This cancel path returns the merged rows with Success true, but TotalCount,
                    // SuccessCount and FailCount are left at zero.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        result.Message = "操作已取消";
                        result.Units = allUnits;
                        result.Success = true;
                        result.Duration = stopwatch.Elapsed;
                        return result;
                    }

                    // Pause schedule before campaign index i: i = 0 waits nothing, i = 5, 10, 15
                    // wait 5 s, and every other index waits 3 s. For example, indexes 1 to 4 each
                    // wait 3 s.
                    var campaignId = campaignIds[i];

                    // 计划之间有延迟，避免"访问频繁"
                    if (i > 0)
                    {
                        // 每5个计划后等待较长时间
                        if (i % 5 == 0)
                        {
                            progress?.Report($"防频繁等待5秒...");
                            await Task.Delay(5000, cancellationToken);
                        }
                        else
                        {
                            progress?.Report($"等待3秒后获取下一个计划...");
                            await Task.Delay(3000, cancellationToken);
                        }
                    }

                    // Nested calls receive the same progress sink, so per-page messages from
                    // GetAdUnitsAsync appear between these per-campaign messages.
                    progress?.Report($"正在获取第 {i + 1}/{campaignIds.Count} 个计划 ({campaignId})...");

                    // GetAdUnitsAsync catches its own cancellation and returns Success false. A
                    // cancel inside a campaign is therefore counted as a failure here, and the
                    // next loop pass returns the partial list through the check at the top.
                    var fetchResult = await GetAdUnitsAsync(
                        accountId, browser, campaignId, planType, startDate, endDate, progress, cancellationToken);

                    // A campaign cancelled partway through its pages comes back with Success true
                    // and its partial rows, and is merged and counted as a success.
                    if (fetchResult.Success)
                    {
                        allUnits.AddRange(fetchResult.Units);
                        successCount++;
                        progress?.Report($"计划 {campaignId} 获取成功，共 {fetchResult.Units.Count} 条");
                    }
                    else
                    {
                        failCount++;
                        progress?.Report($"计划 {campaignId} 获取失败: {fetchResult.Message}");
                    }
                }

                stopwatch.Stop();
                // Success is true even if every campaign failed, so callers must look at
                // FailCount. TotalCount here is the merged row count, unlike the server count used
                // by GetAdUnitsAsync.
                result.Success = true;
                result.Units = allUnits;
                result.TotalCount = allUnits.Count;
                result.Message = $"成功获取 {successCount} 个计划，{allUnits.Count} 条推广单元数据";
                result.Duration = stopwatch.Elapsed;
                result.SuccessCount = successCount;
                result.FailCount = failCount;
            }
            catch (OperationCanceledException)
            {
                // A cancel during the 3- or 5-second pause lands here. Success stays false and
                // every row merged so far is dropped.
                result.Message = "操作已取消";
            }
            catch (Exception ex)
            {
                result.Message = $"批量获取失败: {ex.Message}";
            }

            return result;
        }

        /// <summary>
        /// 获取推广单元总数（不获取详细数据）
        /// </summary>
        public async Task<int> GetAdUnitCountAsync(string accountId, ChromiumWebBrowser browser, string campaignId, int planType, CancellationToken cancellationToken = default)
        {
            // Returns 0 for a missing token, a failed request or any exception, so a result of 0
            // does not distinguish an empty campaign from a failure.
            try
            {
                var tokenInfo = GlobalTokenService.Instance.GetToken(accountId);
                if (tokenInfo == null || string.IsNullOrEmpty(tokenInfo.CsrfId)) return 0;

                // planType 3 selects onebpDisplay, and every other value selects onebpSearch, the
                // same rule as in GetAdUnitsAsync.
                string bizCode = planType == 3 ? "onebpDisplay" : "onebpSearch";
                var today = DateTime.Today;

                // Only the server's count field of page 1 is used. The date range is today to
                // today, and the rows of that page are discarded.
                var result = await FetchPageAsync(browser, tokenInfo, campaignId, bizCode, today, today, 1, cancellationToken);
                return result.Success ? result.Count : 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// 获取单页数据
        /// </summary>
        private async Task<PageResult> FetchPageAsync(
            ChromiumWebBrowser browser,
            GlobalTokenService.ShopTokenInfo tokenInfo,
            string campaignId,
            string bizCode,
            DateTime startDate,
            DateTime endDate,
            int page,
            CancellationToken cancellationToken)
        {
            // Success defaults to false and becomes true only when the reply's info.ok is JSON
            // true. The cancellation token is not used anywhere in this method, so a request once
            // sent always runs to completion.
            var result = new PageResult();

            try
            {
                // 计算 startRow: (page-1)*100
                int startRow = (page - 1) * 100;

                // 构建请求体
                var requestObj = new
                {
                    bizCode = bizCode,
                    scene = bizCode,
                    startRow = startRow,
                    pageSize = 100,
                    keyword = "",
                    state = "",
                    dimensionsAndOrderRequests = new
                    {
                        fields = "adPv,click,charge,ctr,roi,ecpc,ecpm,alipayInshopAmt,alipayInshopNum,cvr,cartInshopNum,itemColInshopNum,shopColDirNum,colNum,itemColInshopCost",
                        conditions = new[]
                        {
                            new
                            {
                                // One condition carries the date range as yyyy-MM-dd strings, and
                                // it lists the two dimension values as given.
                                dimensionValues = new[] { "campaign_detail", "adgroup_list" },
                                startTime = startDate.ToString("yyyy-MM-dd"),
                                endTime = endDate.ToString("yyyy-MM-dd"),
                                needMinute = true
                            }
                        }
                    },
                    campaignIdList = new[] { campaignId },
                    scence = "campaignAdgroupHorizontal",
                    csrfId = tokenInfo.CsrfId,
                    loginPointId = tokenInfo.LoginPointId
                };

                // The anonymous object's property names are serialized exactly as written, so
                // every key, including scence, reaches the server verbatim. The CSRF id travels
                // both in this body and in the query string.
                string requestJson = JsonSerializer.Serialize(requestObj);
                // The CSRF id is URL-escaped. bizCode is inserted raw; it is always one of the two
                // fixed strings chosen by the callers.
                string apiUrl = $"https://one.alimama.com/adgroup/horizontal/findPage.json?csrfId={Uri.EscapeDataString(tokenInfo.CsrfId)}&bizCode={bizCode}";

                // The promise resolves on both load and error, so the script always returns a
                // string. A network error yields an object with only error and status. That object
                // has neither info nor data, so it parses and leaves Success false with an empty
                // message. The request JSON passes through SecurityHelper.SafeJavaScriptEscape
                // before it is placed inside the single-quoted literal given to send.
                string script = $@"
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

                // The script's value is the promise, and its resolved text comes back in
                // response.Result.
                var response = await browser.EvaluateScriptAsync(script);

                if (!response.Success || response.Result == null)
                {
                    result.Message = "脚本执行失败";
                    return result;
                }

                string responseJson = response.Result.ToString()!;
                if (string.IsNullOrEmpty(responseJson))
                {
                    result.Message = "响应为空";
                    return result;
                }

                // A non-JSON body, such as an HTML error page, makes Parse throw. The catch below
                // turns that into a request-exception message.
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
                        // The server's own message is preferred. A message that is JSON null falls
                        // back to the fixed text, and a message that is not a string makes
                        // GetString throw into the catch.
                        if (infoElement.TryGetProperty("message", out var msgElement))
                        {
                            result.Message = msgElement.GetString() ?? "服务器返回失败状态";
                        }
                        else
                        {
                            result.Message = "服务器返回失败状态";
                        }
                        return result;
                    }
                }

                // 解析 data
                if (root.TryGetProperty("data", out var dataElement) && dataElement.ValueKind == JsonValueKind.Object)
                {
                    // GetInt32 throws when count is not an integer within int range, which fails
                    // the whole page.
                    if (dataElement.TryGetProperty("count", out var countElement))
                    {
                        result.Count = countElement.GetInt32();
                    }

                    if (dataElement.TryGetProperty("list", out var listElement) && listElement.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var item in listElement.EnumerateArray())
                        {
                            // Every list entry is converted, with no filtering.
                            var units = ConvertToAdUnitData(item);
                            result.Units.Add(units);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                result.Message = $"请求异常: {ex.Message}";
            }

            return result;
        }

        /// <summary>
        /// 转换为 AdUnitData
        /// </summary>
        private AdUnitData ConvertToAdUnitData(JsonElement item)
        {
            // Missing or non-numeric ID fields become "0", and missing or non-string text fields
            // become empty strings, through the helpers below.
            var data = new AdUnitData();

            // 基本信息
            data.UnitId = GetJsonLong(item, "adgroupId").ToString();
            data.UnitName = GetJsonString(item, "adgroupName");
            data.CampaignId = GetJsonLong(item, "campaignId").ToString();

            // 状态
            var status = GetJsonString(item, "displayStatus");
            // Only the exact value "start" maps to the running label. Any other value, including
            // an empty string, maps to paused.
            data.Status = status == "start" ? "启动" : "暂停";

            // 商品信息 (material)
            if (item.TryGetProperty("material", out var materialElement))
            {
                data.ProductId = GetJsonLong(materialElement, "materialId").ToString();
                data.ProductName = GetJsonString(materialElement, "title");
                data.ImageUrl = GetJsonString(materialElement, "imageUrl");

                // 如果图片URL不完整，添加协议
                if (!string.IsNullOrEmpty(data.ImageUrl) && !data.ImageUrl.StartsWith("http"))
                {
                    // A protocol-relative value beginning with "//" becomes an https URL. A value
                    // with no leading slashes also just gets "https:" prefixed.
                    data.ImageUrl = "https:" + data.ImageUrl;
                }
            }

            // 数据信息 (reportInfoList[0])
            if (item.TryGetProperty("reportInfoList", out var reportList) &&
                reportList.ValueKind == JsonValueKind.Array &&
                reportList.GetArrayLength() > 0)
            {
                // Only the first report entry is read, and any further entries are ignored.
                var report = reportList[0];

                // 展现
                data.Impressions = GetJsonLong(report, "adPv").ToString();

                // 点击
                data.Clicks = GetJsonLong(report, "click").ToString();

                // 花费
                if (report.TryGetProperty("charge", out var chargeElement))
                {
                    // GetDecimal throws when charge is present but not a number, for example JSON
                    // null. That exception fails the whole page in FetchPageAsync, not just this
                    // row. The same holds for the decimal fields below.
                    data.Cost = chargeElement.GetDecimal().ToString("F2");
                }

                // ROI
                if (report.TryGetProperty("roi", out var roiElement))
                {
                    data.ROI = roiElement.GetDecimal().ToString("F2");
                }

                // 点击率
                if (report.TryGetProperty("ctr", out var ctrElement))
                {
                    // ctr arrives as a ratio. For example, 0.0345 times 100 is formatted as
                    // "3.45%".
                    var ctr = ctrElement.GetDecimal() * 100;
                    data.Ctr = ctr.ToString("F2") + "%";
                }

                // 点击花费
                if (report.TryGetProperty("ecpc", out var ecpcElement))
                {
                    data.Cpc = ecpcElement.GetDecimal().ToString("F2");
                }

                // 千次展现花费
                if (report.TryGetProperty("ecpm", out var ecpmElement))
                {
                    data.CPM = ecpmElement.GetDecimal().ToString("F2");
                }

                // 总成交额
                if (report.TryGetProperty("alipayInshopAmt", out var gmvElement))
                {
                    data.GMV = gmvElement.GetDecimal().ToString("F2");
                }

                // 总成交笔数
                data.Orders = GetJsonInt(report, "alipayInshopNum").ToString();

                // 总成交转化率
                if (report.TryGetProperty("cvr", out var cvrElement))
                {
                    // Same scaling as ctr: for example, 0.021 becomes "2.10%".
                    var cvr = cvrElement.GetDecimal() * 100;
                    data.CVR = cvr.ToString("F2") + "%";
                }

                // 总购物车数
                data.CartCount = GetJsonInt(report, "cartInshopNum").ToString();

                // 总收藏数
                data.FavoriteCount = GetJsonInt(report, "itemColInshopNum").ToString();

                // 计算衍生指标
                var clicks = GetJsonLong(report, "click");
                // These values are read a second time as numbers, because the fields above store
                // them only as strings.
                var cart = GetJsonInt(report, "cartInshopNum");
                var favorite = GetJsonInt(report, "itemColInshopNum");

                // When clicks are zero, all three rates stay unset, which avoids a division by
                // zero. A rate also stays unset when its numerator is zero.
                if (clicks > 0)
                {
                    // 购物车率
                    if (cart > 0)
                    {
                        // Casting to decimal first avoids integer division. For example, 12 carts
                        // over 400 clicks is 3.00%; as integers, 12 / 400 would give 0.
                        var cartRate = (decimal)cart / clicks * 100;
                        data.CartRate = cartRate.ToString("F2") + "%";
                    }

                    // 收藏率
                    if (favorite > 0)
                    {
                        var favoriteRate = (decimal)favorite / clicks * 100;
                        data.FavoriteRate = favoriteRate.ToString("F2") + "%";
                    }

                    // 收藏加购率
                    if (cart + favorite > 0)
                    {
                        // Combined rate: with 12 carts, 8 favorites and 400 clicks, the result is
                        // 20 / 400 × 100 = "5.00%".
                        var favoriteCartRate = (decimal)(cart + favorite) / clicks * 100;
                        data.FavoriteCartRate = favoriteCartRate.ToString("F2") + "%";
                    }
                }
            }

            return data;
        }

        private string GetJsonString(JsonElement element, string propertyName)
        {
            // A missing property or any non-string kind yields an empty string, never null.
            if (element.TryGetProperty(propertyName, out var prop) && prop.ValueKind == JsonValueKind.String)
            {
                return prop.GetString() ?? string.Empty;
            }
            return string.Empty;
        }

        private long GetJsonLong(JsonElement element, string propertyName)
        {
            if (element.TryGetProperty(propertyName, out var prop) && prop.ValueKind == JsonValueKind.Number)
            {
                // A missing or non-number property yields 0. A fractional number or one beyond
                // long range makes GetInt64 throw.
                return prop.GetInt64();
            }
            return 0;
        }

        private int GetJsonInt(JsonElement element, string propertyName)
        {
            if (element.TryGetProperty(propertyName, out var prop) && prop.ValueKind == JsonValueKind.Number)
            {
                // GetInt32 throws for values outside int range or with fractions, and the
                // exception fails the enclosing page.
                return prop.GetInt32();
            }
            return 0;
        }

        /// <summary>
        /// 单次获取结果
        /// </summary>
        public class FetchResult
        {
            public bool Success { get; set; }
            public List<AdUnitData> Units { get; set; } = new List<AdUnitData>();
            /// <summary>
            /// For a single campaign, this is the server's total, which can exceed Units.Count when
            /// pages failed or the run was cancelled.
            /// </summary>
            public int TotalCount { get; set; }
            public string Message { get; set; } = string.Empty;
            /// <summary>
            /// Left at zero when the call fails before or during page 1.
            /// </summary>
            public TimeSpan Duration { get; set; }
        }

        /// <summary>
        /// 批量获取结果
        /// </summary>
        public class BatchFetchResult
        {
            /// <summary>
            /// Success true means only that the loop ran through or was cancelled. Campaign
            /// failures are reported in FailCount.
            /// </summary>
            public bool Success { get; set; }
            public List<AdUnitData> Units { get; set; } = new List<AdUnitData>();
            /// <summary>
            /// This is the merged row count on completion, and zero on the cancel path.
            /// </summary>
            public int TotalCount { get; set; }
            public string Message { get; set; } = string.Empty;
            public TimeSpan Duration { get; set; }
            public int SuccessCount { get; set; }
            public int FailCount { get; set; }
        }

        /// <summary>
        /// 分页结果（内部类）
        /// </summary>
        private class PageResult
        {
            /// <summary>
            /// True only when the reply carried info.ok set to true. Count and Units may be filled
            /// even when this is false.
            /// </summary>
            public bool Success { get; set; }
            public int Count { get; set; }
            public List<AdUnitData> Units { get; set; } = new List<AdUnitData>();
            public string Message { get; set; } = string.Empty;
        }
    }
}
