/*
 * Fetches the advertising plan list for one account and date range by sending a POST request from
 * inside a logged-in ChromiumWebBrowser page. The full, unfiltered list is kept in a per-account
 * JSON file, which counts as fresh for ten minutes. GetPlansAsync reads that file first and
 * otherwise calls FetchFromApiAsync. FetchFromApiAsync reads the account's csrf token, fetches
 * page 1 to learn the total, then walks the remaining 40-row pages with delays and retries before
 * saving the cache. FetchPageAsync builds and parses one page, and ConvertToPlanData turns each
 * item into display-ready PlanData strings. The plan type filter is applied only after loading or
 * fetching, so one cache file serves every filter.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using CefSharp;
using CefSharp.Wpf;
using PelneFen.Models;

namespace PelneFen.Services;

/// <summary>
/// Property names map to the camelCase keys of the cache JSON, and a key missing from the file
/// leaves the initialised default.
/// </summary>
internal class PlanCacheData
{
    [System.Text.Json.Serialization.JsonPropertyName("shopId")]
    public string ShopId { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("startDate")]
    public string StartDate { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("endDate")]
    public string EndDate { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("lastUpdate")]
    public string LastUpdate { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("data")]
    public List<PlanData> Data { get; set; } = new();
}

public class PlanListApiService
{
    /// <summary>
    /// Freshness window for a cache file, measured by IsCacheValid from the file's last write time
    /// in local time.
    /// </summary>
    private static readonly TimeSpan CacheValidDuration = TimeSpan.FromMinutes(10);
    
    /// <summary>
    /// The path is the account cache directory plus plans/ and a name built from both dates as
    /// yyyyMMdd joined by an underscore, ending in _all.json. The time of day is dropped, so calls
    /// with the same calendar dates share one file. The _all suffix reflects that the file always
    /// holds the unfiltered list.
    /// </summary>
    public static string GetCacheFilePath(string accountId, DateTime startDate, DateTime endDate)
    {
        var accountPath = CefSharpService.GetAccountCachePath(accountId);
        var cacheDir = Path.Combine(accountPath, "plans");
        var fileName = $"{startDate:yyyyMMdd}_{endDate:yyyyMMdd}_all.json";
        return Path.Combine(cacheDir, fileName);
    }

    /// <summary>
    /// Freshness comes only from the file's last write time, not from the lastUpdate value stored
    /// inside it. A file written 9 minutes ago is valid, but one written exactly 10 minutes ago is
    /// not, because the comparison is strict. A missing file, or any error reading the time, gives
    /// (false, DateTime.MinValue).
    /// </summary>
    public static (bool IsValid, DateTime LastModified) IsCacheValid(string cacheFile)
    {
        if (!File.Exists(cacheFile))
        {
            return (false, DateTime.MinValue);
        }

        try
        {
            var lastWriteTime = File.GetLastWriteTime(cacheFile);
            var isValid = (DateTime.Now - lastWriteTime) < CacheValidDuration;
            return (isValid, lastWriteTime);
        }
        catch
        {
            return (false, DateTime.MinValue);
        }
    }

    /// <summary>
    /// Returns null when the file is missing, unreadable or not valid JSON. A JSON literal null
    /// also ends as null through the null-conditional. An empty data array comes back as an empty
    /// list, which GetPlansAsync treats like a miss.
    /// </summary>
    public static List<PlanData>? LoadFromCache(string cacheFile)
    {
        if (!File.Exists(cacheFile))
        {
            return null;
        }

        try
        {
            var json = File.ReadAllText(cacheFile);
            var cacheData = JsonSerializer.Deserialize<PlanCacheData>(json);
            return cacheData?.Data;
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[PlanListApiService] 加载缓存失败: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Overwrites any earlier file for the same account and dates, creating the plans directory
    /// first because WriteAllText does not create it. File system exceptions are not caught here.
    /// In FetchFromApiAsync they land in its general catch, after every page has been fetched, and
    /// turn that fetch into a failed result.
    /// </summary>
    public static void SaveToCache(string accountId, DateTime startDate, DateTime endDate, List<PlanData> plans)
    {
        var cacheFile = GetCacheFilePath(accountId, startDate, endDate);
        var cacheDir = Path.GetDirectoryName(cacheFile);

        if (!string.IsNullOrEmpty(cacheDir) && !Directory.Exists(cacheDir))
        {
            Directory.CreateDirectory(cacheDir);
        }

        // ShopId stores the accountId, and the date fields are informational only: lookup goes by
        // file name and freshness by write time.
        var cacheData = new PlanCacheData
        {
            ShopId = accountId,
            StartDate = startDate.ToString("yyyy-MM-dd"),
            EndDate = endDate.ToString("yyyy-MM-dd"),
            LastUpdate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
            Data = plans
        };

        var json = JsonSerializer.Serialize(cacheData, new JsonSerializerOptions 
        { 
            WriteIndented = true
        });
        File.WriteAllText(cacheFile, json);
    }

    /// <summary>
    /// Cache-first entry point: a fresh, readable, non-empty cache file is filtered and returned
    /// with FromCache set, and anything else falls through to a full API fetch. TotalCount is the
    /// unfiltered size, so with a filter it can exceed Plans.Count.
    /// </summary>
    public async Task<FetchResult> GetPlansAsync(
        string accountId,
        ChromiumWebBrowser browser,
        DateTime startDate,
        DateTime endDate,
        string planType = "",
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // PlanTypeFilter echoes the requested filter; this result object is only used for a cache
        // hit.
        var result = new FetchResult { PlanTypeFilter = planType };

        // 先检查缓存（无论planType是什么，都只读取全部数据的缓存）
        var cacheFile = GetCacheFilePath(accountId, startDate, endDate);
        // A stale file is ignored outright, and FetchFromApiAsync does not fall back to it if the
        // request later fails.
        var (isValid, cacheTime) = IsCacheValid(cacheFile);
        
        if (isValid)
        {
            var cachedPlans = LoadFromCache(cacheFile);
            // An empty cached list counts as a miss, so a range with no plans is refetched on
            // every call even while its file is fresh.
            if (cachedPlans != null && cachedPlans.Count > 0)
            {
                result.Success = true;
                result.Plans = FilterByPlanType(cachedPlans, planType);
                result.TotalCount = cachedPlans.Count;
                result.Message = $"从缓存读取 {result.Plans.Count} 条数据";
                result.FromCache = true;
                return result;
            }
        }

        // 缓存不可用或过期，从API获取
        progress?.Report("缓存已过期，正在从API获取...");
        // planType is only a post-filter: the API is always queried for all plan types, so the
        // cache written there stays complete.
        return await FetchFromApiAsync(accountId, browser, startDate, endDate, planType, progress, cancellationToken);
    }

    /// <summary>
    /// Returns Success false with a message on a missing token, a first-page failure, four
    /// consecutive failures of a later page, or an exception. On success the full list is cached
    /// before filtering. Cancellation noticed between pages returns Success true with the pages
    /// gathered so far and writes no cache.
    /// </summary>
    private async Task<FetchResult> FetchFromApiAsync(
        string accountId,
        ChromiumWebBrowser browser,
        DateTime startDate,
        DateTime endDate,
        string planType,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var sw = Stopwatch.StartNew();
        var result = new FetchResult { PlanTypeFilter = planType };
        
        try
        {
            // The token is looked up by accountId, and without a CsrfId no request is attempted.
            var tokenInfo = GlobalTokenService.Instance.GetToken(accountId);
            if (tokenInfo == null || string.IsNullOrEmpty(tokenInfo.CsrfId))
            {
                result.Message = "未获取到登录凭证，请确保已在无界浏览中打开阿里妈妈页面";
                return result;
            }

            var allPlans = new List<PlanData>();
            int totalCount = 0;
            int totalPages = 1;
            int consecutiveErrors = 0;
            const int maxConsecutiveErrors = 3;

            // 先获取第一页，了解总数
            progress?.Report($"正在获取计划总数...");
            // Page 1 has no retry: any failure here ends the fetch with that page's message.
            var firstPageResult = await FetchPageAsync(browser, tokenInfo, startDate, endDate, 1, cancellationToken);
            if (!firstPageResult.Success)
            {
                result.Message = firstPageResult.Message;
                return result;
            }

            totalCount = firstPageResult.Count;
            // Pages hold 40 rows, matching pageSize in FetchPageAsync, and only the first page's
            // count sets the total. For example, count 95 gives ceil(2.375) = 3 pages. Count 0
            // gives 0 pages, so the loop is skipped and an empty list is cached.
            totalPages = (int)Math.Ceiling(totalCount / 40.0);
            allPlans.AddRange(firstPageResult.Plans);

            progress?.Report($"共 {totalCount} 条计划，正在获取第 1/{totalPages} 页...");

            // 获取剩余页
            for (int page = 2; page <= totalPages; page++)
            {
                // Checked once per loop pass, so cancellation is seen before each delay and before
                // each retry of a page.
                if (cancellationToken.IsCancellationRequested)
                {
                    result.Message = "操作已取消";
                    result.Plans = FilterByPlanType(allPlans, planType);
                    result.TotalCount = totalCount;
                    result.Success = true;
                    result.Duration = sw.Elapsed;
                    return result;
                }

                // 动态调整延迟：每5页增加延迟
                int delayMs = 2000;
                // Pages 5, 10, 15 and so on wait 5 seconds instead of 2 before their request.
                // Retries re-enter the loop here, so each retry of a page waits again.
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
                
                // The first two consecutive failures retry the same page after the normal delay.
                // The third adds a 30-second countdown before one more retry. A fourth ends the
                // fetch with Success false, and the pages already gathered are not returned. Each
                // page therefore gets at most four attempts.
                if (!pageResult.Success)
                {
                    consecutiveErrors++;
                    
                    // 如果连续失败太多次，加长延迟后重试
                    if (consecutiveErrors >= maxConsecutiveErrors)
                    {
                        if (consecutiveErrors > maxConsecutiveErrors)
                        {
                            result.Message = $"获取第 {page} 页失败: {pageResult.Message}";
                            result.Duration = sw.Elapsed;
                            return result;
                        }
                        // Cancellation is polled once a second and returns partial results. A
                        // cancellation during the one-second wait itself throws and reaches the
                        // outer OperationCanceledException catch, which returns Success false with
                        // no plans.
                        for (int countdown = 30; countdown > 0; countdown--)
                        {
                            if (cancellationToken.IsCancellationRequested)
                            {
                                result.Message = "操作已取消";
                                result.Plans = FilterByPlanType(allPlans, planType);
                                result.TotalCount = totalCount;
                                result.Success = true;
                                result.Duration = sw.Elapsed;
                                return result;
                            }
                            
                            progress?.Report($"访问频繁，等待中 {countdown}秒...");
                            await Task.Delay(1000, cancellationToken);
                        }
                        
                        // The count already equals the limit at this point, so the next failure of
                        // any page takes the branch above and ends the fetch, while a success
                        // resets it to 0.
                        consecutiveErrors = maxConsecutiveErrors;
                        // Decrementing page before continue makes the loop's page++ land on the
                        // same page again, so a failing page is retried once more after the
                        // wait; a further failure ends the fetch.
                        page--; // 重试当前页
                        continue;
                    }

                    // Below the limit, a retry waits only for the usual 2- or 5-second delay at
                    // the top of the loop.
                    progress?.Report($"获取第 {page} 页失败: {pageResult.Message}，重试中...");
                    page--; // 重试当前页
                    continue;
                }

                // Only consecutive failures count, so a page that succeeds after retries gives the
                // next page a fresh allowance.
                consecutiveErrors = 0; // 成功后重置错误计数
                allPlans.AddRange(pageResult.Plans);
                
                progress?.Report($"共 {totalCount} 条计划，正在获取第 {page}/{totalPages} 页，已获取 {allPlans.Count} 条...");
            }

            // Stopped before writing the cache, so Duration measures fetching only; early returns
            // read the still-running watch instead.
            sw.Stop();

            // 保存完整数据到缓存（独立缓存全部数据）
            SaveToCache(accountId, startDate, endDate, allPlans);

            // 过滤数据
            var filteredPlans = FilterByPlanType(allPlans, planType);

            result.Success = true;
            result.Plans = filteredPlans;
            result.TotalCount = totalCount;
            result.Message = $"成功获取 {filteredPlans.Count} 条计划数据";
            result.Duration = sw.Elapsed;
            result.FromCache = false;
        }
        catch (OperationCanceledException)
        {
            // Reached when a cancellation throws outside the handled checks. Unlike those checks,
            // it leaves Success false and Plans empty.
            result.Message = "操作已取消";
        }
        catch (Exception ex)
        {
            result.Message = $"获取失败: {ex.Message}";
        }

        return result;
    }

    /// <summary>
    /// A null or empty planType returns the same list instance, not a copy. Otherwise PlanType is
    /// matched exactly and case-sensitively against the standard or smart values set by
    /// ConvertToPlanData.
    /// </summary>
    private List<PlanData> FilterByPlanType(List<PlanData> plans, string planType)
    {
        if (string.IsNullOrEmpty(planType))
        {
            return plans;
        }
        return plans.Where(p => p.PlanType == planType).ToList();
    }

    /// <summary>
    /// Sends one page request from the browser page through XMLHttpRequest with withCredentials, so
    /// the page's session cookies go with it, then parses the reply. Success is true only when
    /// info.ok is true and the reply is not a positive count with an empty list. A reply without
    /// info comes back as a failure with an empty message. Any exception, including invalid JSON,
    /// becomes a failure carrying the exception message.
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
            // pageNo is sent as a row offset: page 1 gives 0, page 2 gives 40, page 3 gives 80.
            int pageNo = (page - 1) * 40;

            // 构建请求体
            var requestBody = new
            {
                bizCode = "onebpSearch",
                bizOpname = "onebpSearch",
                pageNo,
                pageSize = 40,
                campaignId = "",
                campaignName = "",
                onlyWithOptimizationSchemeCampaign = new[] { "first_place" },
                useImproved = "1",
                useInductive = false,
                useSmartBid = false,
                queryInfo = new
                {
                    passName = "adPv,click,charge,roi,ctr,cartRate,alipayInshopNum,ecpc,alipayInshopAmt,cvr,cartInshopNum,itemColInshopNum,shopColDirNum,colNum,itemColInshopCost,ecpm,successRatio",
                    changes = new[]
                    {
                        new object[]
                        {
                            new[] { "scene", "campaign_list" },
                            startDate.ToString("yyyy-MM-dd"),
                            endDate.ToString("yyyy-MM-dd"),
                            true
                        }
                    }
                },
                csrfId = tokenInfo.CsrfId,
                loginPointId = tokenInfo.LoginPointId
            };

            // The changes entry carries the scene, both dates as yyyy-MM-dd and a flag. The metric
            // names in passName are the keys ConvertToPlanData reads from reportInfoList[0].
            var requestJson = JsonSerializer.Serialize(requestBody);
            // The csrf token goes both URL-escaped in the query string and in the body, next to
            // loginPointId.
            var url = $"https://one.alimama.com/campaign/horizontal/findPage.json?csrfId={Uri.EscapeDataString(tokenInfo.CsrfId)}&bizCode=onebpSearch";
            
            // 使用 XHR 方式发送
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
        xhr.send({JsonSerializer.Serialize(requestJson)});
    }});
}})();
";

            // requestJson is serialized a second time inside the script, so the JSON text is
            // embedded as a quoted JavaScript string for xhr.send. CefSharp awaits the returned
            // Promise and puts its resolved value in Result. onload resolves for any HTTP status,
            // and network errors resolve to an {error} object instead of rejecting, which then
            // parses without info and fails.
            var scriptResult = await browser.EvaluateScriptAsync(script);

            if (!scriptResult.Success || scriptResult.Result == null)
            {
                result.Message = "脚本执行失败";
                return result;
            }

            var responseJson = scriptResult.Result.ToString();
            if (string.IsNullOrEmpty(responseJson))
            {
                result.Message = "响应为空";
                return result;
            }

            // 解析响应
            using var doc = JsonDocument.Parse(responseJson);
            var root = doc.RootElement;

            // When info is present but ok is not true, the server message is returned as the
            // failure and data is not read.
            if (root.TryGetProperty("info", out var info) && info.ValueKind == JsonValueKind.Object)
            {
                if (info.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
                {
                    result.Success = true;
                }
                else
                {
                    if (info.TryGetProperty("message", out var msg))
                    {
                        result.Message = msg.GetString() ?? "服务器返回失败状态";
                    }
                    else
                    {
                        result.Message = "服务器返回失败状态";
                    }
                    return result;
                }
            }

            // A count that is present but not an integer makes GetInt32 throw, and the catch turns
            // the page into a failure.
            if (root.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Object)
            {
                // 获取count
                if (data.TryGetProperty("count", out var countProp))
                {
                    result.Count = countProp.GetInt32();
                }

                // 获取list
                if (data.TryGetProperty("list", out var listProp) && listProp.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in listProp.EnumerateArray())
                    {
                        var plan = ConvertToPlanData(item);
                        result.Plans.Add(plan);
                    }
                }
            }

            // 如果count > 0但list为空，说明解析失败
            if (result.Plans.Count == 0 && result.Count > 0)
            {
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
    /// Maps one list item to PlanData with every value already formatted as text. Money and ratios
    /// use F2, rates are multiplied by 100 and given a percent sign, and missing numbers read
    /// through the GetJson helpers become 0. Fields read directly with GetDecimal throw if present
    /// but not numeric, which fails the whole page in FetchPageAsync.
    /// </summary>
    private PlanData ConvertToPlanData(JsonElement item)
    {
        var plan = new PlanData();

        // 基本信息
        plan.PlanId = GetJsonLong(item, "campaignId").ToString();
        plan.CampaignId = plan.PlanId;
        plan.PlanName = GetJsonString(item, "campaignName");
        plan.GroupName = GetJsonString(item, "campaignGroupName");
        
        if (item.TryGetProperty("dayBudget", out var budgetProp))
        {
            plan.Budget = budgetProp.GetDecimal().ToString("F2");
        }

        // 限时折扣从 launchPeriodDiscount 获取
        plan.TimeDiscount = GetJsonString(item, "launchPeriodDiscount");

        // 状态映射
        var displayStatus = GetJsonString(item, "displayStatus");
        // Any displayStatus other than start, including a missing one, is shown as paused.
        plan.Status = displayStatus == "start" ? "启动" : "暂停";

        // bidType = "custom_bid" → 标准计划(手动出价)，否则 → 智能计划
        var bidType = GetJsonString(item, "bidType");
        plan.PlanType = bidType == "custom_bid" ? "standard" : "smart";
        plan.PlanTypeDisplay = ConvertBidTypeToDisplay(bidType, item);

        // 投放时间 - 从launchTime.startTime和endTime提取日期（只提取YYYY-MM-DD部分）
        if (item.TryGetProperty("launchTime", out var launchTime))
        {
            var startTime = GetJsonString(launchTime, "startTime");
            var endTime = GetJsonString(launchTime, "endTime");
            if (!string.IsNullOrEmpty(startTime) && !string.IsNullOrEmpty(endTime))
            {
                // 只取日期部分 (YYYY-MM-DD)
                var startDate = startTime.Substring(0, 10);
                var endDate = endTime.Substring(0, 10);
                plan.LaunchDate = $"{startDate} ~ {endDate}";
            }
        }

        // 报表数据
        if (item.TryGetProperty("reportInfoList", out var reportList) && 
            reportList.ValueKind == JsonValueKind.Array && 
            reportList.GetArrayLength() > 0)
        {
            // Only the first report entry is used; with none, every metric field stays as PlanData
            // initialises it.
            var report = reportList[0];

            plan.Impressions = GetJsonLong(report, "adPv").ToString();
            plan.Clicks = GetJsonLong(report, "click").ToString();
            
            if (report.TryGetProperty("charge", out var charge))
            {
                plan.Cost = charge.GetDecimal().ToString("F2");
            }
            if (report.TryGetProperty("roi", out var roi))
            {
                plan.ROI = roi.GetDecimal().ToString("F2");
            }
            // ctr, cvr and successRatio arrive as fractions: 0.0345 becomes 3.45%.
            if (report.TryGetProperty("ctr", out var ctr))
            {
                plan.Ctr = (ctr.GetDecimal() * 100).ToString("F2") + "%";
            }

            plan.Orders = GetJsonInt(report, "alipayInshopNum").ToString();  // 使用 alipayInshopNum（支付订单数）
            if (report.TryGetProperty("alipayInshopAmt", out var gmv))
            {
                plan.GMV = gmv.GetDecimal().ToString("F2");
            }
            if (report.TryGetProperty("cvr", out var cvr))
            {
                plan.CVR = (cvr.GetDecimal() * 100).ToString("F2") + "%";
            }

            plan.CartCount = GetJsonInt(report, "cartInshopNum").ToString();
            // Cart rate is computed locally as cartInshopNum / click × 100. For example, 12 carts
            // over 400 clicks gives 3.00%. It is left unset when either value is zero, which also
            // keeps the division safe from zero.
            var clicks = GetJsonLong(report, "click");
            var cartCount = GetJsonInt(report, "cartInshopNum");
            if (clicks > 0 && cartCount > 0)
            {
                plan.CartRate = ((decimal)cartCount / clicks * 100).ToString("F2") + "%";
            }
            
            if (report.TryGetProperty("ecpc", out var cpc))
            {
                plan.Cpc = cpc.GetDecimal().ToString("F2");
            }
            if (report.TryGetProperty("ecpm", out var cpm))
            {
                plan.CPM = cpm.GetDecimal().ToString("F2");
            }

            plan.TotalFavorite = GetJsonInt(report, "colNum").ToString();
            plan.FavoriteCount = GetJsonInt(report, "itemColInshopNum").ToString();
            plan.ShopFavoriteCount = GetJsonInt(report, "shopColDirNum").ToString();

            // 命中率从 successRatio 获取
            if (report.TryGetProperty("successRatio", out var ratio))
            {
                plan.GrabSuccessRate = (ratio.GetDecimal() * 100).ToString("F2") + "%";
            }
        }

        return plan;
    }

    /// <summary>
    /// Chooses the bid label in order: manual for custom_bid, then the bidUnit text, then a guess
    /// from bidTypeV2, then a plain smart-bid label.
    /// </summary>
    private string ConvertBidTypeToDisplay(string bidType, JsonElement item)
    {
        if (bidType == "custom_bid")
        {
            return "手动出价";
        }

        // 从 bidUnit 获取智能出价描述
        var bidUnit = GetJsonString(item, "bidUnit");
        if (!string.IsNullOrEmpty(bidUnit))
        {
            // 尝试替换 constraintValue
            var result = bidUnit;
            // A numeric constraintValue of 3 replaces the ${constraintValue} placeholder with
            // 3.00, while a missing or non-numeric value leaves the placeholder in the text.
            if (item.TryGetProperty("constraintValue", out var constraintValue) && 
                constraintValue.ValueKind == JsonValueKind.Number)
            {
                var value = constraintValue.GetDecimal();
                result = result.Replace("${constraintValue}", value.ToString("F2"));
            }
            return $"智能出价：{result}";
        }

        // 根据 bidTypeV2 推断智能出价类型
        var bidTypeV2 = GetJsonString(item, "bidTypeV2");
        if (!string.IsNullOrEmpty(bidTypeV2))
        {
            // Checked in this order and case-sensitively, so a bidTypeV2 containing both roi and
            // click is labelled as input-output ratio.
            if (bidTypeV2.Contains("roi"))
                return "智能出价：投入产出比";
            if (bidTypeV2.Contains("click"))
                return "智能出价：点击量";
            if (bidTypeV2.Contains("conversion"))
                return "智能出价：转化";
        }

        return "智能出价";
    }

    /// <summary>
    /// Returns empty for a missing property or any non-string kind, including JSON null, so callers
    /// never get null.
    /// </summary>
    private string GetJsonString(JsonElement element, string propertyName)
    {
        if (element.TryGetProperty(propertyName, out var prop) && prop.ValueKind == JsonValueKind.String)
        {
            return prop.GetString() ?? string.Empty;
        }
        return string.Empty;
    }

    /// <summary>
    /// Missing or non-number values give 0, but a number with a fraction or outside the long range
    /// still throws from GetInt64.
    /// </summary>
    private long GetJsonLong(JsonElement element, string propertyName)
    {
        if (element.TryGetProperty(propertyName, out var prop) && prop.ValueKind == JsonValueKind.Number)
        {
            return prop.GetInt64();
        }
        return 0;
    }

    /// <summary>
    /// Same rule as GetJsonLong, with the int range, so a count above int.MaxValue throws.
    /// </summary>
    private int GetJsonInt(JsonElement element, string propertyName)
    {
        if (element.TryGetProperty(propertyName, out var prop) && prop.ValueKind == JsonValueKind.Number)
        {
            return prop.GetInt32();
        }
        return 0;
    }

    /// <summary>
    /// Inside PlanListApiService the name PlanCacheData resolves to this nested type, so this is
    /// the shape SaveToCache writes and LoadFromCache reads.
    /// </summary>
    public class PlanCacheData
    {
        [System.Text.Json.Serialization.JsonPropertyName("shopId")]
        public string ShopId { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("startDate")]
        public string StartDate { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("endDate")]
        public string EndDate { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("lastUpdate")]
        public string LastUpdate { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("data")]
        public List<PlanData> Data { get; set; } = new();
    }

    /// <summary>
    /// Plans is the filtered list and TotalCount the unfiltered total. Duration stays zero for
    /// cache hits, and FromCache is true only for them.
    /// </summary>
    public class FetchResult
    {
        public bool Success { get; set; }
        public List<PlanData> Plans { get; set; } = new();
        public int TotalCount { get; set; }
        public string Message { get; set; } = string.Empty;
        public TimeSpan Duration { get; set; }
        public bool FromCache { get; set; }
        public string PlanTypeFilter { get; set; } = string.Empty;
    }

    /// <summary>
    /// Count is the server's total across all pages, not the number of items in Plans.
    /// </summary>
    private class PageResult
    {
        public bool Success { get; set; }
        public int Count { get; set; }
        public List<PlanData> Plans { get; set; } = new();
        public string Message { get; set; } = string.Empty;
    }
}
