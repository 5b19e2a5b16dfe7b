/*
 * Distributes a pool of item IDs across the chosen campaigns and adds each item as an ad unit,
 * using a request script run inside an embedded Chromium browser. ExecuteBatchAddAsync first reads
 * the ad units of every target and dedup campaign to build a set of already-promoted items, then
 * drops those and blacklisted items from the pool. Each campaign, in list order, receives the next
 * slice of at most MaxItemsPerCampaign items. Slices are posted in chunks of BatchSize through
 * PostAddAsync, whose bodies come from BuildAdgroup, with a fixed delay between requests and up to
 * MaxRetries retries. New ad units can then get suggested keywords through AddKeywordsAsync, while
 * progress and per-campaign results are collected along the way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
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
    /// 批量推广商品服务 - 把选中的商品分给选中的计划：一个商品池按计划顺序依次分配，每个计划最多
    /// MaxItemsPerCampaign 个；已在目标计划或去重计划中的商品、店铺黑名单中的商品跳过
    /// </summary>
    public class BatchAddItemsService
    {
        /// <summary>
        /// PostAddAsync appends csrfId and bizCode to this endpoint as query parameters.
        /// </summary>
        private const string ApiUrl = "https://one.alimama.com/adgroup/add.json";

        /// <summary>
        /// 每次添加请求的商品数
        /// </summary>
        private const int BatchSize = 20;

        /// <summary>
        /// 失败请求的最多重试次数（对话框显示 "/3"）
        /// </summary>
        private const int MaxRetries = 3;

        /// <summary>
        /// 执行批量推广。取消时抛出 OperationCanceledException，其余情况都返回结果。
        /// </summary>
        public async Task<BatchAddResult> ExecuteBatchAddAsync(
            string accountId,
            ChromiumWebBrowser browser,
            List<PlanData> targetCampaigns,
            BatchAddConfig config,
            IProgress<ProgressInfo>? progress,
            CancellationToken cancellationToken)
        {
            // Returned on every path except cancellation; Success stays false unless the summary
            // step at the end finds that every campaign succeeded.
            var result = new BatchAddResult();

            var tokenInfo = GlobalTokenService.Instance.GetToken(accountId);
            // The CsrfId is placed in both the query string and the request body, so without it
            // nothing is fetched or posted.
            if (tokenInfo == null || string.IsNullOrEmpty(tokenInfo.CsrfId))
            {
                result.Message = "未获取到登录凭证";
                return result;
            }

            // Any exception other than cancellation is turned into a failed result that keeps
            // whatever CampaignResults were collected before it.
            try
            {
                // 已推广商品：目标计划和去重计划中已有的商品
                progress?.Report(new ProgressInfo { Status = "正在读取已推广商品...", TotalCampaigns = targetCampaigns.Count });
                var promoted = new HashSet<long>();
                var adUnitService = new AdUnitListApiService();
                // Distinct means a campaign that is both a target and a dedup campaign is fetched
                // only once; for example, targets A,B and dedup B,C give A,B,C.
                var campaignIds = targetCampaigns.Select(p => p.PlanId).Concat(config.DedupCampaignIds).Distinct().ToList();
                foreach (var campaignId in campaignIds)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Only the product IDs of the returned units are used here, to fill the
                    // promoted set.
                    var fetch = await adUnitService.GetAdUnitsAsync(accountId, browser, campaignId, config.PlanType,
                        DateTime.Today, DateTime.Today, null, cancellationToken);
                    // GetAdUnitsAsync 把取消当作普通失败返回，这里重新抛出
                    cancellationToken.ThrowIfCancellationRequested();
                    // A single failed read aborts the run before any item is added, because
                    // continuing with a partial promoted set could add items twice.
                    if (!fetch.Success)
                    {
                        result.Message = $"读取计划 {campaignId} 的已推广商品失败: {fetch.Message}";
                        return result;
                    }
                    foreach (var unit in fetch.Units)
                    {
                        // Product IDs that are not numeric are ignored, so they can never match a
                        // pool item.
                        if (long.TryParse(unit.ProductId, out var productId))
                            promoted.Add(productId);
                    }
                }

                // 商品池：去掉已推广和黑名单中的商品
                var blacklisted = new BlacklistService(accountId).GetBlacklistedIds();
                var pool = new List<long>();
                // Distinct makes a repeated input ID count once, either into the pool or into
                // TotalItemsSkipped.
                foreach (var itemId in config.ItemIds.Distinct())
                {
                    if (promoted.Contains(itemId) || blacklisted.Contains(itemId))
                        result.TotalItemsSkipped++;
                    else
                        pool.Add(itemId);
                }

                // 按计划顺序依次分配，每个计划最多 MaxItemsPerCampaign 个
                var assignments = new List<List<long>>();
                // Running count of pool items handed out so far; after the loop it is also the
                // TotalItems shown in progress.
                var assigned = 0;
                foreach (var plan in targetCampaigns)
                {
                    // Example: with a pool of 250, a limit of 100 and three campaigns, the slices
                    // are items 0–99, 100–199 and 200–249; a fourth campaign would get an empty
                    // list. A limit of zero or less gives every campaign an empty list.
                    var items = pool.Skip(assigned).Take(config.MaxItemsPerCampaign).ToList();
                    assigned += items.Count;
                    assignments.Add(items);
                }

                // Counts items attempted across all campaigns, whether or not they were added, for
                // progress reporting only.
                var processed = 0;
                // Makes sure only the very first request of the whole run skips the interval, so
                // campaigns are also spaced apart.
                var firstRequest = true;
                for (int i = 0; i < targetCampaigns.Count; i++)
                {
                    var plan = targetCampaigns[i];
                    var items = assignments[i];
                    // Produces arrays of up to 20 items; an empty slice yields no batches, and the
                    // campaign still gets a result with the "no items" message.
                    var batches = items.Chunk(BatchSize).ToList();
                    var campaignResult = new CampaignResult { CampaignId = plan.PlanId, CampaignName = plan.PlanName, Success = true };
                    var added = 0;
                    var keywordsAdded = 0;
                    var keywordMessage = string.Empty;
                    // Remembered so processed can be set to the exact per-campaign total even when
                    // a failed batch ends this campaign early.
                    var planStart = processed;

                    for (int b = 0; b < batches.Count; b++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        // The local function reads i, b and processed at call time, so every
                        // report shows the current counters.
                        ProgressInfo Info(string status) => new ProgressInfo
                        {
                            Status = status,
                            CurrentCampaignName = plan.PlanName,
                            CurrentCampaignIndex = i + 1,
                            TotalCampaigns = targetCampaigns.Count,
                            CurrentBatchIndex = b + 1,
                            TotalBatches = batches.Count,
                            ItemsProcessed = processed,
                            TotalItems = assigned
                        };
                        progress?.Report(Info($"正在添加第 {b + 1}/{batches.Count} 批商品..."));

                        // The delay uses the token, so cancelling during the wait throws
                        // OperationCanceledException rather than sending another request.
                        if (!firstRequest)
                            await Task.Delay(TimeSpan.FromSeconds(config.IntervalSeconds), cancellationToken);
                        firstRequest = false;

                        var answer = await PostAddAsync(browser, tokenInfo, plan.PlanId, batches[b], config);
                        // One initial post plus up to three retries, so a batch is sent at most
                        // four times; each retry is reported with RetryCount 1 to 3 and preceded
                        // by the interval.
                        for (int retry = 1; !answer.Success && retry <= MaxRetries; retry++)
                        {
                            var retryInfo = Info(answer.Message);
                            retryInfo.IsRetrying = true;
                            retryInfo.RetryCount = retry;
                            retryInfo.RetryDelaySeconds = config.IntervalSeconds;
                            progress?.Report(retryInfo);
                            await Task.Delay(TimeSpan.FromSeconds(config.IntervalSeconds), cancellationToken);
                            answer = await PostAddAsync(browser, tokenInfo, plan.PlanId, batches[b], config);
                        }

                        // The batch counts as processed even when it ultimately failed.
                        processed += batches[b].Length;
                        // After retries are exhausted, the remaining batches of this campaign are
                        // skipped and its items are not handed to any other campaign, but the loop
                        // moves on to the next campaign.
                        if (!answer.Success)
                        {
                            campaignResult.Success = false;
                            campaignResult.Message = $"第 {b + 1} 批添加失败: {answer.Message}" + (added > 0 ? $"（已添加 {added} 个商品）" : "");
                            break;
                        }
                        // Counts the ad units listed in the response, not the batch length, so it
                        // can be lower than the number of items sent.
                        added += answer.Adgroups.Count;

                        // Keywords are only tried when the response listed new units. A keyword
                        // failure leaves the campaign marked successful and only adds text to its
                        // message, and the last failure message wins.
                        if (config.AddKeywords && answer.Adgroups.Count > 0)
                        {
                            progress?.Report(Info("正在添加关键词..."));
                            var keywordResult = await AddKeywordsAsync(accountId, browser, plan.PlanId, answer.Adgroups, config, cancellationToken);
                            keywordsAdded += keywordResult.AddedCount;
                            if (!keywordResult.Success)
                                keywordMessage = $"，关键词添加失败: {keywordResult.Message}";
                        }
                    }

                    // Resets to the start count plus the full slice size, so batches skipped after
                    // a failure still advance progress towards TotalItems.
                    processed = planStart + items.Count;
                    if (campaignResult.Success)
                    {
                        campaignResult.Message = items.Count == 0
                            ? "没有可添加的商品"
                            : $"添加 {added} 个商品" + (config.AddKeywords ? $"，{keywordsAdded} 个关键词" : "") + keywordMessage;
                    }
                    result.TotalItemsAdded += added;
                    result.CampaignResults.Add(campaignResult);
                }

                progress?.Report(new ProgressInfo
                {
                    Status = "完成",
                    CurrentCampaignIndex = targetCampaigns.Count,
                    TotalCampaigns = targetCampaigns.Count,
                    ItemsProcessed = processed,
                    TotalItems = assigned
                });

                // With no target campaigns, both counts are zero, so Success comes out true.
                result.SuccessCampaigns = result.CampaignResults.Count(r => r.Success);
                result.Success = result.SuccessCampaigns == result.CampaignResults.Count;
                // Items left in the pool because every campaign was full; for example, a pool of
                // 250 with two campaigns of 100 leaves 50.
                var left = pool.Count - assigned;
                result.Message = $"批量推广完成：{result.SuccessCampaigns}/{targetCampaigns.Count} 个计划成功，共添加 {result.TotalItemsAdded} 个商品"
                    + (left > 0 ? $"，{left} 个商品超出每计划商品数未添加" : "");
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Success is not set here, so it stays false after an unexpected exception.
                result.SuccessCampaigns = result.CampaignResults.Count(r => r.Success);
                result.Message = $"执行失败: {ex.Message}";
            }

            return result;
        }

        /// <summary>
        /// 为新建的推广单元取推荐关键词（每个商品最多 KeywordCount 个），一次添加到计划
        /// </summary>
        private async Task<BidwordService.BidwordResult> AddKeywordsAsync(
            string accountId,
            ChromiumWebBrowser browser,
            string campaignId,
            List<(long MaterialId, long AdgroupId)> adgroups,
            BatchAddConfig config,
            CancellationToken cancellationToken)
        {
            // For each new ad unit, the suggestions are fetched for its item. A failed fetch is
            // skipped silently, so the other units can still get keywords.
            var keywordService = new KeywordSuggestService();
            // (MaterialId, AdgroupId, Word)，BidwordService 从第二项读取推广单元ID
            var keywordTuples = new List<(long, long, string)>();
            foreach (var (materialId, adgroupId) in adgroups)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var fetch = await keywordService.GetKeywordsAsync(accountId, browser, materialId, campaignId, config.KeywordType);
                if (!fetch.Success) continue;
                // Duplicate words are removed before taking KeywordCount. A count of zero adds
                // nothing, which leads to the early "no keywords" success below.
                keywordTuples.AddRange(fetch.Keywords.Select(k => k.Word).Distinct().Take(config.KeywordCount)
                    .Select(word => (materialId, adgroupId, word)));
            }

            if (keywordTuples.Count == 0)
                return new BidwordService.BidwordResult { Success = true, Message = "没有可添加的关键词" };

            // Spaces the keyword request from the add request that came just before it, using the
            // same interval.
            await Task.Delay(TimeSpan.FromSeconds(config.IntervalSeconds), cancellationToken);
            // Keyword bids are sent only for standard campaigns; for PlanType 2 the bid is passed
            // as null.
            return await BidwordService.AddKeywordsBatchAsync(
                accountId, browser, campaignId, keywordTuples,
                config.PlanType == 2 ? null : config.KeywordBidPrice,
                config.MatchScope, null, cancellationToken);
        }

        /// <summary>
        /// 发送一次添加商品请求；成功时返回新建推广单元（商品ID、推广单元ID）
        /// </summary>
        private async Task<AddAnswer> PostAddAsync(
            ChromiumWebBrowser browser,
            GlobalTokenService.ShopTokenInfo tokenInfo,
            string campaignId,
            long[] itemIds,
            BatchAddConfig config)
        {
            var answer = new AddAnswer();
            try
            {
                // bizCode appears in both the body and the query string, and the CSRF values from
                // the token travel in the body as well.
                var requestBody = new
                {
                    bizCode = "onebpSearch",
                    campaignId = campaignId,
                    adgroupList = itemIds.Select(itemId => BuildAdgroup(itemId, config)).ToList(),
                    csrfId = tokenInfo.CsrfId,
                    loginPointId = tokenInfo.LoginPointId
                };
                var jsonBody = JsonSerializer.Serialize(requestBody);
                // The CSRF ID is URL-escaped because it goes into the query string.
                var url = $"{ApiUrl}?csrfId={Uri.EscapeDataString(tokenInfo.CsrfId)}&bizCode=onebpSearch";

                // The request runs inside the page with withCredentials, so the browser session's
                // cookies go with it. Both onload and onerror resolve the promise with a string,
                // and onload does this whatever the HTTP status. An error object has no "info"
                // field, so it is reported as "API返回失败". The JSON body is escaped because it sits
                // inside a single-quoted JavaScript string.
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
        xhr.send('{SecurityHelper.SafeJavaScriptEscape(jsonBody)}');
    }});
}})();
";

                var response = await browser.EvaluateScriptAsync(script);
                // A script error or an empty result becomes a failed answer without parsing
                // anything.
                if (!response.Success || response.Result == null)
                {
                    answer.Message = $"API请求失败: {response.Message ?? "未知错误"}";
                    return answer;
                }

                // Text that is not JSON makes Parse throw, and the catch below turns that into an
                // "添加失败" message.
                using var doc = JsonDocument.Parse(response.Result.ToString()!);
                var root = doc.RootElement;

                // Success requires info.ok to be the JSON literal true; a string "true" or a
                // missing info object counts as failure.
                if (root.TryGetProperty("info", out var info) && info.ValueKind == JsonValueKind.Object &&
                    info.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
                {
                    // data.list 中每一项是一个新建的推广单元
                    if (root.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Object &&
                        data.TryGetProperty("list", out var list) && list.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var item in list.EnumerateArray())
                        {
                            // A missing or unreadable ID is stored as 0 through ReadLong.
                            answer.Adgroups.Add((ReadLong(item, "materialId"), ReadLong(item, "adgroupId")));
                        }
                    }
                    // Success is set even when data.list is missing; then Adgroups stays empty, so
                    // nothing is counted and no keywords are requested.
                    answer.Success = true;
                }
                else
                {
                    // If info was never found its ValueKind is Undefined, so the object check
                    // avoids calling TryGetProperty on it. A message that is not a string throws,
                    // and the catch records that instead.
                    answer.Message = info.ValueKind == JsonValueKind.Object && info.TryGetProperty("message", out var msg)
                        ? msg.GetString() ?? "API返回失败"
                        : "API返回失败";
                }
            }
            catch (Exception ex)
            {
                answer.Message = $"添加失败: {ex.Message}";
            }

            return answer;
        }

        /// <summary>
        /// 一个商品的推广单元：字段名同 SmartPlanCreateService 的 adgroupList。智能推广的出价交给平台（null）。
        /// </summary>
        private static object BuildAdgroup(long itemId, BatchAddConfig config)
        {
            // Standard campaigns send the configured price, while PlanType 2 sends null so the
            // platform sets the bid.
            double? Bid(double price) => config.PlanType == 2 ? null : price;

            // When the feature is off, an empty array is sent instead of the package.
            object[] wordPackageList = config.EnableFlowSmart
                ? new object[]
                {
                    new
                    {
                        wordPackageName = "流量智选",
                        status = "1",
                        isDefault = 0,
                        switchStatus = 1,
                        schedulingEnabled = 1,
                        strategyList = new[]
                        {
                            new { strategyName = "好词优选", bidPrice = Bid(config.GoodWordBidPrice), status = "1", sortOrder = 1 },
                            new { strategyName = "捡漏", bidPrice = Bid(config.PickLeakBidPrice), status = "1", sortOrder = 2 },
                            new { strategyName = "类目优选", bidPrice = Bid(config.CategoryBidPrice), status = "1", sortOrder = 3 }
                        }
                    }
                }
                : new object[] { };

            // Serialized as JSON null when disabled; premium is null unless EnablePremium is set.
            object? allRoundPricing = config.EnableAllRoundPricing
                ? new { goal = config.AllRoundPricingGoal, premium = config.EnablePremium ? config.PremiumRatio : (int?)null }
                : null;

            // Properties declared as object are serialized by their runtime type, so the anonymous
            // objects above are written out field by field.
            return new
            {
                material = new { materialId = itemId },
                rightInfoList = new object[] { },
                wordList = new object[] { },
                wordPackageList,
                smartCreative = config.EnableSmartCreative ? 1 : 0,
                allRoundPricing,
                onlineStatus = 1
            };
        }

        /// <summary>
        /// 读取数字或数字字符串，读不到为 0
        /// </summary>
        private static long ReadLong(JsonElement element, string propertyName)
        {
            // A missing property reads as 0.
            if (!element.TryGetProperty(propertyName, out var prop)) return 0;
            if (prop.ValueKind == JsonValueKind.Number) return prop.GetInt64();
            // A numeric string such as "123" gives 123; any other string or value kind gives 0.
            return prop.ValueKind == JsonValueKind.String && long.TryParse(prop.GetString(), out var value) ? value : 0;
        }

        /// <summary>
        /// Outcome of one add request: Success starts false, Message stays empty on success, and
        /// Adgroups holds (item ID, ad unit ID) pairs from data.list.
        /// </summary>
        private class AddAnswer
        {
            public bool Success { get; set; }
            public string Message { get; set; } = string.Empty;
            public List<(long MaterialId, long AdgroupId)> Adgroups { get; set; } = new();
        }

        /// <summary>
        /// 批量推广配置
        /// </summary>
        public class BatchAddConfig
        {
            /// <summary>
            /// 计划类型：1标准计划 2智能推广
            /// </summary>
            public int PlanType { get; set; } = 1;

            /// <summary>
            /// 商品ID（手动输入或全店商品）
            /// </summary>
            public List<long> ItemIds { get; set; } = new();

            /// <summary>
            /// 每个计划最多添加的商品数
            /// </summary>
            public int MaxItemsPerCampaign { get; set; } = 100;

            /// <summary>
            /// When set, each batch's new ad units get suggested keywords after they are added.
            /// </summary>
            public bool AddKeywords { get; set; }

            /// <summary>
            /// 每个商品添加的关键词数
            /// </summary>
            public int KeywordCount { get; set; }

            /// <summary>
            /// Passed to the suggestion service for each item.
            /// </summary>
            public KeywordSuggestService.KeywordType KeywordType { get; set; } = KeywordSuggestService.KeywordType.Overall;

            /// <summary>
            /// 关键词出价（智能推广不出价）
            /// </summary>
            public double KeywordBidPrice { get; set; } = 0.5;

            /// <summary>
            /// 匹配方式：1精准 4广泛
            /// </summary>
            public int MatchScope { get; set; } = 4;

            /// <summary>
            /// 流量智选及其三个策略的出价
            /// </summary>
            public bool EnableFlowSmart { get; set; }
            /// <summary>
            /// These three prices are only sent when EnableFlowSmart is on and PlanType is not 2.
            /// </summary>
            public double GoodWordBidPrice { get; set; } = 0.5;
            public double PickLeakBidPrice { get; set; } = 0.3;
            public double CategoryBidPrice { get; set; } = 0.5;

            public bool EnableSmartCreative { get; set; }

            /// <summary>
            /// 去重计划：其中已有的商品不再添加
            /// </summary>
            public List<string> DedupCampaignIds { get; set; } = new();

            /// <summary>
            /// 两次请求之间（及重试前）等待的秒数
            /// </summary>
            public int IntervalSeconds { get; set; } = 3;

            /// <summary>
            /// 全域调价：目标与溢价比例（%）
            /// </summary>
            public bool EnableAllRoundPricing { get; set; }
            /// <summary>
            /// Sent unchanged as the goal of the allRoundPricing object.
            /// </summary>
            public string AllRoundPricingGoal { get; set; } = "conv";
            public bool EnablePremium { get; set; }
            /// <summary>
            /// A percentage that is only sent when EnablePremium is also on.
            /// </summary>
            public int PremiumRatio { get; set; } = 100;
        }

        /// <summary>
        /// 进度信息
        /// </summary>
        public class ProgressInfo
        {
            public string Status { get; set; } = string.Empty;
            public string CurrentCampaignName { get; set; } = string.Empty;
            /// <summary>
            /// IsRetrying, RetryCount and RetryDelaySeconds are only filled in on retry reports.
            /// </summary>
            public bool IsRetrying { get; set; }
            public int RetryCount { get; set; }
            public int RetryDelaySeconds { get; set; }
            public int CurrentCampaignIndex { get; set; }
            public int TotalCampaigns { get; set; }
            public int CurrentBatchIndex { get; set; }
            public int TotalBatches { get; set; }
            /// <summary>
            /// ItemsProcessed counts items attempted, and TotalItems is the number of pool items
            /// assigned to campaigns.
            /// </summary>
            public int ItemsProcessed { get; set; }
            public int TotalItems { get; set; }
        }

        /// <summary>
        /// 批量推广结果
        /// </summary>
        public class BatchAddResult
        {
            /// <summary>
            /// True only when every campaign succeeded; it stays false on a missing token, a failed
            /// read or an unexpected exception.
            /// </summary>
            public bool Success { get; set; }
            public string Message { get; set; } = string.Empty;
            public List<CampaignResult> CampaignResults { get; set; } = new();
            /// <summary>
            /// Sum of the ad units returned by successful requests across all campaigns.
            /// </summary>
            public int TotalItemsAdded { get; set; }

            /// <summary>
            /// 已推广（目标计划、去重计划）或在黑名单中而跳过的商品数
            /// </summary>
            public int TotalItemsSkipped { get; set; }
            /// <summary>
            /// Also filled in after an unexpected exception, from the campaigns finished before it.
            /// </summary>
            public int SuccessCampaigns { get; set; }
        }

        /// <summary>
        /// 单个计划的结果
        /// </summary>
        public class CampaignResult
        {
            /// <summary>
            /// Starts true and becomes false only when a batch still fails after its retries;
            /// keyword failures do not change it.
            /// </summary>
            public bool Success { get; set; }
            public string CampaignId { get; set; } = string.Empty;
            public string CampaignName { get; set; } = string.Empty;
            public string Message { get; set; } = string.Empty;
        }
    }
}
