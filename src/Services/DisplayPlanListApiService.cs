/*
 * Loads display-campaign plans for one account and date range, either from a per-account JSON
 * cache file written less than ten minutes ago or by paging through the remote findPage.json
 * endpoint. GetPlansAsync checks the cache first and otherwise calls FetchFromApiAsync. That
 * method takes the account's CSRF token from GlobalTokenService and requests 40-row pages one at a
 * time by running an XMLHttpRequest script inside the supplied ChromiumWebBrowser, pausing between
 * pages and retrying failed ones. ConvertToDisplayPlanData turns each returned list item into
 * display strings. Only a run that reaches the last page writes the combined list back to the
 * cache, and every outcome is returned in a FetchResult.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using CefSharp;
using CefSharp.Wpf;
using PelneFen.Models;

namespace PelneFen.Services
{
    /// <summary>
    /// Cache-file shape under lower-camel JSON names: the account, the requested range as
    /// yyyy-MM-dd, the write time and the plan list.
    /// </summary>
    internal class DisplayPlanCacheData
    {
        [JsonPropertyName("shopId")]
        public string ShopId { get; set; } = string.Empty;

        [JsonPropertyName("startDate")]
        public string StartDate { get; set; } = string.Empty;

        [JsonPropertyName("endDate")]
        public string EndDate { get; set; } = string.Empty;

        [JsonPropertyName("lastUpdate")]
        public string LastUpdate { get; set; } = string.Empty;

        [JsonPropertyName("data")]
        public List<DisplayPlanData> Data { get; set; } = new List<DisplayPlanData>();
    }

    public class DisplayPlanListApiService
    {
        /// <summary>
        /// A cache file counts as fresh only while its file-system last-write time is strictly less
        /// than this span before now; the LastUpdate field inside the file plays no part.
        /// </summary>
        private static readonly TimeSpan CacheValidDuration = TimeSpan.FromMinutes(10);

        /// <summary>
        /// JSON layout written by SaveToCache and read by LoadFromCache; only Data is read back,
        /// and the other fields are informational.
        /// </summary>
        public class PlanCacheData
        {
            [JsonPropertyName("shopId")]
            public string ShopId { get; set; } = string.Empty;
            
            [JsonPropertyName("startDate")]
            public string StartDate { get; set; } = string.Empty;
            
            [JsonPropertyName("endDate")]
            public string EndDate { get; set; } = string.Empty;
            
            [JsonPropertyName("lastUpdate")]
            public string LastUpdate { get; set; } = string.Empty;
            
            [JsonPropertyName("data")]
            public List<DisplayPlanData> Data { get; set; } = new List<DisplayPlanData>();
        }

        /// <summary>
        /// Builds &lt;account cache dir&gt;/displayPlans/&lt;start&gt;_&lt;end&gt;_all.json, with
        /// each date written as yyyyMMdd. The time of day is dropped, so two ranges falling on the
        /// same calendar days share one file.
        /// </summary>
        public static string GetCacheFilePath(string accountId, DateTime startDate, DateTime endDate)
        {
            var accountCachePath = CefSharpService.GetAccountCachePath(accountId);
            var plansDir = Path.Combine(accountCachePath, "displayPlans");
            var fileName = $"{startDate:yyyyMMdd}_{endDate:yyyyMMdd}_all.json";
            return Path.Combine(plansDir, fileName);
        }

        /// <summary>
        /// Compares the file's local last-write time with DateTime.Now. For example, a file written
        /// 9 minutes ago is valid and one written exactly 10 minutes ago is not. A missing file, or
        /// any exception while reading the timestamp, reports stale with DateTime.MinValue.
        /// </summary>
        public static (bool IsValid, DateTime CacheTime) IsCacheValid(string cacheFile)
        {
            if (!File.Exists(cacheFile))
                return (false, DateTime.MinValue);

            try
            {
                var cacheTime = File.GetLastWriteTime(cacheFile);
                var isValid = (DateTime.Now - cacheTime) < CacheValidDuration;
                return (isValid, cacheTime);
            }
            catch
            {
                return (false, DateTime.MinValue);
            }
        }

        /// <summary>
        /// Returns null when the file is missing, unreadable or not valid JSON for PlanCacheData.
        /// Otherwise it returns the stored Data list, which may be empty.
        /// </summary>
        public static List<DisplayPlanData>? LoadFromCache(string cacheFile)
        {
            if (!File.Exists(cacheFile))
                return null;

            try
            {
                var json = File.ReadAllText(cacheFile);
                var cacheData = JsonSerializer.Deserialize<PlanCacheData>(json);
                return cacheData?.Data;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Creates the displayPlans folder if it is missing and overwrites any earlier file for the
        /// same range. Disk or serialization exceptions are not caught here; inside
        /// FetchFromApiAsync they reach its general catch, so the result reports failure even
        /// though every page was fetched.
        /// </summary>
        public static void SaveToCache(string accountId, DateTime startDate, DateTime endDate, List<DisplayPlanData> plans)
        {
            var cacheFile = GetCacheFilePath(accountId, startDate, endDate);
            var directory = Path.GetDirectoryName(cacheFile);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // ShopId receives the account id; the date strings keep only the calendar day.
            var cacheData = new PlanCacheData
            {
                ShopId = accountId,
                StartDate = startDate.ToString("yyyy-MM-dd"),
                EndDate = endDate.ToString("yyyy-MM-dd"),
                LastUpdate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                Data = plans
            };

            var json = JsonSerializer.Serialize(cacheData, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(cacheFile, json);
        }

        /// <summary>
        /// Uses the cache only when it is fresh and holds at least one plan; in every other case it
        /// performs a full API fetch. The cache path leaves Duration at its default of zero.
        /// </summary>
        public async Task<FetchResult> GetPlansAsync(
            string accountId,
            ChromiumWebBrowser browser,
            DateTime startDate,
            DateTime endDate,
            IProgress<string>? progress = null,
            CancellationToken cancellationToken = default)
        {
            var result = new FetchResult();

            var cacheFile = GetCacheFilePath(accountId, startDate, endDate);
            var (isValid, _) = IsCacheValid(cacheFile);

            if (isValid)
            {
                var cachedPlans = LoadFromCache(cacheFile);
                // An empty cached list is not trusted, so a range that has no plans is fetched
                // from the API again on every call.
                if (cachedPlans != null && cachedPlans.Count > 0)
                {
                    result.Success = true;
                    result.Plans = cachedPlans;
                    result.TotalCount = cachedPlans.Count;
                    result.Message = $"从缓存读取 {cachedPlans.Count} 条数据";
                    result.FromCache = true;
                    return result;
                }
            }

            // This message is reported both when the cache is stale and when no cache file exists.
            progress?.Report("缓存已过期，正在从API获取...");
            return await FetchFromApiAsync(accountId, browser, startDate, endDate, progress, cancellationToken);
        }

        /// <summary>
        /// Needs a stored token with a CsrfId for the account. Page 1 supplies the total count, and
        /// pages 2 to N follow with throttling and retries. Success is true when the loop finishes,
        /// or when cancellation is seen at one of the explicit checks (with a partial list); it is
        /// false on every other outcome.
        /// </summary>
        private async Task<FetchResult> FetchFromApiAsync(
            string accountId,
            ChromiumWebBrowser browser,
            DateTime startDate,
            DateTime endDate,
            IProgress<string>? progress,
            CancellationToken cancellationToken)
        {
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            var result = new FetchResult();

            try
            {
                var tokenInfo = GlobalTokenService.Instance.GetToken(accountId);
                if (tokenInfo == null || string.IsNullOrEmpty(tokenInfo.CsrfId))
                {
                    result.Message = "未获取到登录凭证，请确保已在无界浏览中打开阿里妈妈页面";
                    return result;
                }

                var allPlans = new List<DisplayPlanData>();
                int totalCount = 0;
                int totalPages = 1;
                int consecutiveErrors = 0;

                progress?.Report("正在获取计划总数...");
                // Page 1 supplies both the first rows and the server's total count. If it fails,
                // the fetch stops at once without retrying.
                var firstPageResult = await FetchPageAsync(browser, tokenInfo, startDate, endDate, 1, cancellationToken);
                if (!firstPageResult.Success)
                {
                    result.Message = firstPageResult.Message;
                    return result;
                }

                totalCount = firstPageResult.Count;
                // The page size matches the fixed 40 used in FetchPageAsync. For example, a count
                // of 95 gives ceil(2.375) = 3 pages. A count of 0 gives 0 pages, so the loop is
                // skipped and an empty list is cached.
                totalPages = (int)Math.Ceiling(totalCount / 40.0);
                allPlans.AddRange(firstPageResult.Plans);
                progress?.Report($"共 {totalCount} 条计划，正在获取第 1/{totalPages} 页...");

                for (int page = 2; page <= totalPages; page++)
                {
                    // Cancellation seen between pages returns the pages gathered so far as a
                    // successful partial result and skips the cache write.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        result.Message = "操作已取消";
                        result.Plans = allPlans;
                        result.TotalCount = totalCount;
                        result.Success = true;
                        result.Duration = stopwatch.Elapsed;
                        return result;
                    }

                    // Throttling: each page waits 2 s first, and every fifth page (5, 10, …) waits
                    // 5 s instead.
                    var delayMs = 2000;
                    if (page % 5 == 0)
                    {
                        delayMs = 5000;
                    }
                    try
                    {
                        await Task.Delay(delayMs, cancellationToken);
                    }
                    catch (OperationCanceledException)
                    {
                        // Same page again: the check at the top of the loop returns the pages so far.
                        page--;
                        continue;
                    }

                    var pageResult = await FetchPageAsync(browser, tokenInfo, startDate, endDate, page, cancellationToken);

                    if (!pageResult.Success)
                    {
                        consecutiveErrors++;
                        // After three failures in a row, pause 30 s, then retry the same page
                        // once more; a further failure ends the fetch.
                        if (consecutiveErrors >= 3)
                        {
                            if (consecutiveErrors > 3)
                            {
                                result.Message = $"获取第 {page} 页失败: {pageResult.Message}";
                                result.Duration = stopwatch.Elapsed;
                                return result;
                            }
                            for (int countdown = 30; countdown > 0; countdown--)
                            {
                                if (cancellationToken.IsCancellationRequested)
                                {
                                    result.Message = "操作已取消";
                                    result.Plans = allPlans;
                                    result.TotalCount = totalCount;
                                    result.Success = true;
                                    result.Duration = stopwatch.Elapsed;
                                    return result;
                                }
                                progress?.Report($"访问频繁，等待中 {countdown}秒...");
                                // If cancellation arrives during this one-second wait, Task.Delay
                                // throws. The outer OperationCanceledException handler then
                                // returns Success false with no plans, unlike the explicit check
                                // above.
                                await Task.Delay(1000, cancellationToken);
                            }
                            // Keeping the counter at 3 means one more failure raises it to 4 and
                            // triggers the early return above, while a success resets it to 0.
                            consecutiveErrors = 3;
                            page--;
                        }
                        else
                        {
                            // With fewer than three failures in a row, page-- followed by the
                            // loop's page++ requests the same page again after the normal delay.
                            progress?.Report($"获取第 {page} 页失败: {pageResult.Message}，重试中...");
                            page--;
                        }
                        continue;
                    }

                    // A successful page ends the failure streak, so later pages get three fresh
                    // attempts before the pause.
                    consecutiveErrors = 0;
                    allPlans.AddRange(pageResult.Plans);
                    progress?.Report($"共 {totalCount} 条计划，正在获取第 {page}/{totalPages} 页，已获取 {allPlans.Count} 条...");
                }

                stopwatch.Stop();
                // The cache is written only after the last page, so partial results from
                // cancellation never replace an existing cache file.
                SaveToCache(accountId, startDate, endDate, allPlans);

                result.Success = true;
                result.Plans = allPlans;
                result.TotalCount = totalCount;
                result.Message = $"成功获取 {allPlans.Count} 条计划数据";
                result.Duration = stopwatch.Elapsed;
                result.FromCache = false;
            }
            catch (OperationCanceledException)
            {
                result.Message = "操作已取消";
            }
            catch (Exception ex)
            {
                result.Message = "获取失败: " + ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Requests one 40-row page by running a promise-based XHR in the browser and parses the
        /// returned text as JSON. Success requires info.ok to be JSON true. If the info object is
        /// missing, Success stays false even when data is parsed. Any exception is turned into a
        /// "请求异常" message rather than thrown.
        /// </summary>
        private async Task<PageResult> FetchPageAsync(
            ChromiumWebBrowser browser,
            GlobalTokenService.ShopTokenInfo tokenInfo,
            DateTime startDate,
            DateTime endDate,
            int page,
            CancellationToken cancellationToken)
        {
            var result = new PageResult();

            try
            {
                // Converts the 1-based page number to a row offset: page 1 → 0, page 3 → 80.
                int offset = (page - 1) * 40;
                // Request body: status "1", three campaign type codes, the metric names listed in
                // searchKey, and the range as yyyy-MM-dd dates. The token and feedbackId come from
                // the stored login info.
                var requestData = new
                {
                    app = "onebpDisplay",
                    bizCode = "onebpDisplay",
                    offset = offset,
                    pageSize = 40,
                    sortBy = "",
                    orderBy = "",
                    status = "1",
                    campaignTypeList = new[] { "oss_replace_none", "ntc_replace_none", "fq_replace_none" },
                    onlyCampaignId = true,
                    asadLaunchStatus = true,
                    search = new
                    {
                        searchKey = "adPv,click,charge,ctr,ecpc,ecpm,alipayInshopAmt,alipayInshopNum,cvr,roi,alipayPrepayInshopRoi,cartInshopNum,itemColInshopNum,shopColDirNum,colNum,itemColInshopCost",
                        searchScopeList = new[]
                        {
                            new { searchScope = new[] { "scene", "campaign_list" }, beginTime = startDate.ToString("yyyy-MM-dd"), endTime = endDate.ToString("yyyy-MM-dd"), groupByDate = true }
                        }
                    },
                    token = tokenInfo.CsrfId,
                    feedbackId = tokenInfo.LoginPointId
                };

                var jsonData = JsonSerializer.Serialize(requestData);
                // The CSRF id is sent twice, URL-escaped in the query string and as the body's
                // token field.
                var apiUrl = $"https://one.alimama.com/campaign/horizontal/findPage.json?csrfId={Uri.EscapeDataString(tokenInfo.CsrfId)}&bizCode=onebpDisplay";

                // The script never rejects. A network error resolves with a small JSON object that
                // has no info member, so the parsing below reports failure. The body is placed
                // inside a single-quoted JavaScript string, which is why single quotes in the JSON
                // are backslash-escaped.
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
        xhr.send('{jsonData.Replace("'", "\\'")}');
    }});
}})();
";

                // The script runs in whatever page the browser currently shows, so the Referer
                // header is that page's URL and the request goes out from that page's context with
                // credentials enabled.
                var response = await browser.EvaluateScriptAsync(script);
                if (!response.Success || response.Result == null)
                {
                    result.Message = "脚本执行失败";
                    return result;
                }

                var jsonStr = response.Result.ToString();
                if (string.IsNullOrEmpty(jsonStr))
                {
                    result.Message = "响应为空";
                    return result;
                }

                // Response text that is not JSON makes Parse throw, and the catch reports it as a
                // request exception.
                using var doc = JsonDocument.Parse(jsonStr);
                var root = doc.RootElement;

                // Any ok value other than JSON true, including a missing ok, is a failure. The
                // message comes from info.message when present, otherwise a fixed text.
                if (root.TryGetProperty("info", out var info) && info.ValueKind == JsonValueKind.Object)
                {
                    if (info.TryGetProperty("ok", out var okElement) && okElement.ValueKind == JsonValueKind.True)
                    {
                        result.Success = true;
                    }
                    else
                    {
                        if (info.TryGetProperty("message", out var msgElement))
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

                // count is the server's total across all pages, not the size of this page.
                // GetInt32 throws on a non-integer value, which the catch turns into a failure.
                if (root.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Object)
                {
                    if (data.TryGetProperty("count", out var countElement))
                    {
                        result.Count = countElement.GetInt32();
                    }

                    if (data.TryGetProperty("list", out var list) && list.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var item in list.EnumerateArray())
                        {
                            var plan = ConvertToDisplayPlanData(item);
                            result.Plans.Add(plan);
                        }
                    }
                }

                // A page that reports a nonzero total but contains no rows counts as a failure, so
                // FetchFromApiAsync retries it.
                if (result.Plans.Count == 0 && result.Count > 0)
                {
                    result.Message = "返回数据为空但count不为0";
                    result.Success = false;
                }
            }
            catch (Exception ex)
            {
                result.Message = "请求异常: " + ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Missing or wrong-typed fields read through the GetJson helpers fall back to an empty
        /// string or 0. dayBudget and the decimal metrics call GetDecimal directly instead, so a
        /// present but non-numeric value throws and fails the whole page. Fields whose source is
        /// absent are left unassigned.
        /// </summary>
        private DisplayPlanData ConvertToDisplayPlanData(JsonElement item)
        {
            var plan = new DisplayPlanData();

            plan.PlanId = GetJsonLong(item, "campaignId").ToString();
            plan.CampaignGroupId = GetJsonLong(item, "campaignGroupId");
            plan.PlanName = GetJsonString(item, "campaignName");
            plan.GroupName = GetJsonString(item, "campaignGroupName");

            if (item.TryGetProperty("dayBudget", out var budgetEl))
            {
                // Budget is formatted with two decimals; for example, 50 becomes "50.00".
                plan.Budget = budgetEl.GetDecimal().ToString("F2");
            }

            string displayStatus = GetJsonString(item, "displayStatus");
            // Any displayStatus other than "start", including a missing one, is shown as paused.
            plan.Status = displayStatus == "start" ? "启动" : "暂停";

            plan.BidType = ConvertBidTypeToDisplay(item);

            var optimizeTarget = GetJsonString(item, "optimizeTarget");
            plan.OptimizeTarget = ConvertOptimizeTarget(optimizeTarget);

            plan.TimeDiscount = GetTimeDiscount(item);

            plan.LaunchDate = GetLaunchDate(item);

            plan.Subject = GetSubject(item);

            if (item.TryGetProperty("reportInfoList", out var reportInfoList) &&
                reportInfoList.ValueKind == JsonValueKind.Array && reportInfoList.GetArrayLength() > 0)
            {
                // Only the first report entry is read, even though the request sets groupByDate.
                var reportInfo = reportInfoList[0];

                plan.Impressions = GetJsonLong(reportInfo, "adPv").ToString();
                plan.Clicks = GetJsonLong(reportInfo, "click").ToString();

                if (reportInfo.TryGetProperty("charge", out var chargeEl))
                {
                    plan.Cost = chargeEl.GetDecimal().ToString("F2");
                }

                if (reportInfo.TryGetProperty("roi", out var roiEl))
                {
                    plan.ROI = roiEl.GetDecimal().ToString("F2");
                }

                if (reportInfo.TryGetProperty("ctr", out var ctrEl))
                {
                    // Ratio to percentage: a ctr of 0.0345 becomes "3.45%". cvr below is treated
                    // the same way.
                    plan.Ctr = (ctrEl.GetDecimal() * 100).ToString("F2") + "%";
                }

                if (reportInfo.TryGetProperty("ecpc", out var ecpcEl))
                {
                    plan.Cpc = ecpcEl.GetDecimal().ToString("F2");
                }

                if (reportInfo.TryGetProperty("ecpm", out var ecpmEl))
                {
                    plan.CPM = ecpmEl.GetDecimal().ToString("F2");
                }

                if (reportInfo.TryGetProperty("alipayInshopAmt", out var gmvEl))
                {
                    plan.GMV = gmvEl.GetDecimal().ToString("F2");
                }

                plan.Orders = GetJsonInt(reportInfo, "alipayInshopNum").ToString();

                if (reportInfo.TryGetProperty("cvr", out var cvrEl))
                {
                    plan.CVR = (cvrEl.GetDecimal() * 100).ToString("F2") + "%";
                }

                plan.CartCount = GetJsonInt(reportInfo, "cartInshopNum").ToString();
                plan.FavoriteCount = GetJsonInt(reportInfo, "itemColInshopNum").ToString();
                plan.ShopFavoriteCount = GetJsonInt(reportInfo, "shopColDirNum").ToString();
                plan.TotalFavorite = GetJsonInt(reportInfo, "colNum").ToString();

                // Add-to-cart rate is carts / clicks × 100; for example, 12 carts over 400 clicks
                // gives "3.00%". It stays unset when either count is zero.
                var clickNum = GetJsonLong(reportInfo, "click");
                var cartNum = GetJsonInt(reportInfo, "cartInshopNum");
                if (clickNum > 0 && cartNum > 0)
                {
                    var cartRate = (decimal)cartNum / clickNum * 100;
                    plan.CartRate = cartRate.ToString("F2") + "%";
                }
            }

            return plan;
        }

        /// <summary>
        /// Arms are tried top to bottom. A roi_control plan with constraintValue 3.5 gets " 3.50"
        /// appended. An unknown bid type with a positive constraintValue falls into the
        /// target-ratio arm, and one without a positive value falls into the generic label.
        /// </summary>
        private string ConvertBidTypeToDisplay(JsonElement item)
        {
            var bidType = GetJsonString(item, "bidType");
            var constraintValue = GetJsonDecimal(item, "constraintValue");

            return bidType switch
            {
                "roi_control" when constraintValue > 0 => $"智能出价：稳定投产比 {constraintValue:F2}",
                "roi_control" => "智能出价：稳定投产比",
                "click_control" => "智能出价：控点击量",
                "conversion_control" => "智能出价：控转化量",
                "custom_bid" => "手动出价",
                _ when constraintValue > 0 => $"智能出价：目标投产比 {constraintValue:F2}",
                _ => "智能出价"
            };
        }

        /// <summary>
        /// Unknown codes pass through unchanged; a missing optimizeTarget gives an empty string.
        /// </summary>
        private string ConvertOptimizeTarget(string optimizeTarget)
        {
            return optimizeTarget switch
            {
                "conv" => "促进成交",
                "click" => "促进点击",
                "cart" => "促进加购",
                _ => optimizeTarget
            };
        }

        /// <summary>
        /// Scans every discount in every timeSpanList and ignores values of 100. Because min and
        /// max both start at 100, the range always reaches 100 on one side. Discounts 80 and 120
        /// give "80%~120%", while 80 alone gives "80%~100%". No period list gives "--", and
        /// only-100 discounts give "100%".
        /// </summary>
        private string GetTimeDiscount(JsonElement item)
        {
            if (item.TryGetProperty("launchPeriodList", out var periodList) &&
                periodList.ValueKind == JsonValueKind.Array && periodList.GetArrayLength() > 0)
            {
                bool hasDiscount = false;
                int minDiscount = 100;
                int maxDiscount = 100;

                foreach (var period in periodList.EnumerateArray())
                {
                    if (period.TryGetProperty("timeSpanList", out var timeSpanList) &&
                        timeSpanList.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var timeSpan in timeSpanList.EnumerateArray())
                        {
                            if (timeSpan.TryGetProperty("discount", out var discountEl))
                            {
                                var discount = discountEl.GetInt32();
                                if (discount != 100)
                                {
                                    hasDiscount = true;
                                    if (discount < minDiscount) minDiscount = discount;
                                    if (discount > maxDiscount) maxDiscount = discount;
                                }
                            }
                        }
                    }
                }

                if (hasDiscount)
                {
                    return $"{minDiscount}%~{maxDiscount}%";
                }
                return "100%";
            }
            return "--";
        }

        /// <summary>
        /// Keeps the first 10 characters of each time string as the date part, which requires every
        /// non-empty startTime and endTime to be at least 10 characters long. A forever launch
        /// without a startTime, or a timed launch missing either end, falls through to the fallback
        /// values.
        /// </summary>
        private string GetLaunchDate(JsonElement item)
        {
            if (item.TryGetProperty("launchTime", out var launchTime))
            {
                var startTime = GetJsonString(launchTime, "startTime");
                var endTime = GetJsonString(launchTime, "endTime");
                
                if (launchTime.TryGetProperty("launchForever", out var foreverEl) &&
                    foreverEl.ValueKind == JsonValueKind.True)
                {
                    if (!string.IsNullOrEmpty(startTime))
                    {
                        return startTime.Substring(0, 10) + " ~ 长期";
                    }
                    return "长期投放";
                }

                if (!string.IsNullOrEmpty(startTime) && !string.IsNullOrEmpty(endTime))
                {
                    return startTime.Substring(0, 10) + " ~ " + endTime.Substring(0, 10);
                }
            }
            return "--";
        }

        /// <summary>
        /// When adgroupList exists, counts the ad groups whose onlineStatus is 1; for example, 2 of
        /// 3 gives "宝贝：2/3", and an empty array gives "0/0". promotionType is consulted only when
        /// that list is absent.
        /// </summary>
        private string GetSubject(JsonElement item)
        {
            if (item.TryGetProperty("adgroupList", out var adgroupList) &&
                adgroupList.ValueKind == JsonValueKind.Array)
            {
                int onlineCount = 0;
                int totalCount = adgroupList.GetArrayLength();

                foreach (var adgroup in adgroupList.EnumerateArray())
                {
                    if (adgroup.TryGetProperty("onlineStatus", out var onlineEl) && onlineEl.GetInt32() == 1)
                    {
                        onlineCount++;
                    }
                }

                return $"宝贝：{onlineCount}/{totalCount}";
            }

            var promotionType = GetJsonString(item, "promotionType");
            if (promotionType == "item")
            {
                return "宝贝";
            }

            return "--";
        }

        /// <summary>
        /// This helper and the three below return "" or 0 when the property is missing or has
        /// another JSON kind. GetInt32 and GetInt64 still throw for numbers that have fractions or
        /// are out of range.
        /// </summary>
        private string GetJsonString(JsonElement element, string propertyName)
        {
            if (element.TryGetProperty(propertyName, out var valueEl) && valueEl.ValueKind == JsonValueKind.String)
            {
                return valueEl.GetString() ?? string.Empty;
            }
            return string.Empty;
        }

        private long GetJsonLong(JsonElement element, string propertyName)
        {
            if (element.TryGetProperty(propertyName, out var valueEl) && valueEl.ValueKind == JsonValueKind.Number)
            {
                return valueEl.GetInt64();
            }
            return 0;
        }

        private int GetJsonInt(JsonElement element, string propertyName)
        {
            if (element.TryGetProperty(propertyName, out var valueEl) && valueEl.ValueKind == JsonValueKind.Number)
            {
                return valueEl.GetInt32();
            }
            return 0;
        }

        private decimal GetJsonDecimal(JsonElement element, string propertyName)
        {
            if (element.TryGetProperty(propertyName, out var valueEl) && valueEl.ValueKind == JsonValueKind.Number)
            {
                return valueEl.GetDecimal();
            }
            return 0m;
        }

        /// <summary>
        /// Outcome of a single page; Count is the server's total across all pages, not Plans.Count.
        /// </summary>
        private class PageResult
        {
            public bool Success { get; set; }
            public int Count { get; set; }
            public List<DisplayPlanData> Plans { get; set; } = new List<DisplayPlanData>();
            public string Message { get; set; } = string.Empty;
        }

        /// <summary>
        /// TotalCount is the total reported by the server and can be larger than Plans.Count after
        /// cancellation. Duration is set only on API paths that reach the loop or its completion.
        /// </summary>
        public class FetchResult
        {
            public bool Success { get; set; }
            public List<DisplayPlanData> Plans { get; set; } = new List<DisplayPlanData>();
            public int TotalCount { get; set; }
            public string Message { get; set; } = string.Empty;
            public TimeSpan Duration { get; set; }
            public bool FromCache { get; set; }
        }
    }
}
