/*
 * Drives ExecuteBatchAddAsync against a scripted platform whose ScriptAnswer records every script
 * the service runs and answers by endpoint. The login token reaches the service because
 * CustomRequestHandler sees the loaded page request, so each test needs its own account id. The
 * tests check five things: how items are filtered and split across plans and batches, how keywords
 * follow each new adgroup, which bid fields standard and smart plans send, the retry and refusal
 * paths, and cancellation. Assertions read campaign ids, material ids and prices back out of the
 * recorded scripts with regexes.
 */
using System.Text.RegularExpressions;
using CefSharp.Wpf;
using PelneFen.Models;
using PelneFen.Services;
using Xunit;
using Svc = PelneFen.Services.BatchAddItemsService;

namespace PelneFen.Tests;

public class BatchAddItemsServiceTests
{
    /// <summary>
    /// Records each progress report synchronously, in call order, so the tests can inspect the full
    /// sequence afterwards.
    /// </summary>
    private sealed class Recorder : IProgress<Svc.ProgressInfo>
    {
        public List<Svc.ProgressInfo> Reports { get; } = new();
        public void Report(Svc.ProgressInfo value) => Reports.Add(value);
    }

    /// <summary>
    /// The platform: ad-unit lists from <paramref name="existing"/> (campaign id → item ids), add-item
    /// answers with one new adgroup (id 1000 + item id) per item unless the campaign refuses,
    /// three suggested words per item, and bidword add counting the words sent.
    /// </summary>
    private static ChromiumWebBrowser Platform(string accountId, List<string> scripts,
        Dictionary<string, long[]>? existing = null, string? refusingCampaign = null, Action<string>? onScript = null)
    {
        var browser = new ChromiumWebBrowser { RequestHandler = new CustomRequestHandler(accountId) };
        // The shop page's own request hands the login token over, as in the program.
        browser.Load("https://one.alimama.com/report/query.json?csrfId=csrf1&loginPointId=lp1&bizCode=onebpSearch");
        browser.ScriptAnswer = script =>
        {
            scripts.Add(script);
            onScript?.Invoke(script);
            if (script.Contains("/adgroup/horizontal/findPage.json"))
            {
                // The scripts carry JSON escaped inside a JavaScript string, so the patterns match
                // backslash-quote pairs; this one takes the first campaign id of the list query.
                var campaignId = Regex.Match(script, @"campaignIdList\\"":\[\\""(\d+)").Groups[1].Value;
                var items = existing != null && existing.TryGetValue(campaignId, out var ids) ? ids : Array.Empty<long>();
                // Existing ad units get adgroup ids of 5000 plus the item id, which keeps them
                // apart from the 1000-plus ids of newly added ones.
                var list = string.Join(",", items.Select(id => $"{{\"adgroupId\":{5000 + id},\"campaignId\":{campaignId},\"material\":{{\"materialId\":{id}}}}}"));
                return $"{{\"info\":{{\"ok\":true}},\"data\":{{\"count\":{items.Length},\"list\":[{list}]}}}}";
            }
            if (script.Contains("/adgroup/add.json"))
            {
                // The refusing campaign fails every add request, which lets the retry path run to
                // exhaustion.
                if (Campaign(script) == refusingCampaign)
                    return "{\"info\":{\"ok\":false,\"message\":\"商品不可推广\"}}";
                var list = string.Join(",", Materials(script).Select(id => $"{{\"materialId\":{id},\"adgroupId\":{1000 + id}}}"));
                return $"{{\"info\":{{\"ok\":true}},\"data\":{{\"list\":[{list}]}}}}";
            }
            if (script.Contains("/bidword/suggest/kr/list.json"))
            {
                var id = Materials(script).Single();
                return $"{{\"info\":{{\"ok\":true}},\"data\":{{\"count\":3,\"list\":[{{\"word\":\"kw{id}a\"}},{{\"word\":\"kw{id}b\"}},{{\"word\":\"kw{id}c\"}}]}}}}";
            }
            if (script.Contains("/bidword/add.json"))
                return $"{{\"info\":{{\"ok\":true}},\"data\":{{\"count\":{Regex.Matches(script, @"word\\"":").Count}}}}}";
            return "{\"info\":{\"ok\":false}}";
        };
        return browser;
    }

    private static string Campaign(string script) => Regex.Match(script, @"campaignId\\"":\\""(\d+)").Groups[1].Value;
    private static List<long> Materials(string script) =>
        Regex.Matches(script, @"materialId\\"":(\d+)").Select(m => long.Parse(m.Groups[1].Value)).ToList();

    /// <summary>
    /// Captures each bidPrice value up to the next comma, so a missing bid reads back as the text
    /// null.
    /// </summary>
    private static IEnumerable<string> Bids(string script) =>
        Regex.Matches(script, @"bidPrice\\"":([^,]+)").Select(m => m.Groups[1].Value);

    /// <summary>
    /// PlanId and CampaignId are the same string, so assertions can use either.
    /// </summary>
    private static List<PlanData> Plans(params string[] ids) => ids.Select(id => new PlanData { PlanId = id, CampaignId = id, PlanName = "计划" + id }).ToList();

    [Fact]
    public async Task ItemsAreSplitAcrossPlansSkippingPromotedAndBlacklistedOnesWithKeywordsForTheNewAdgroups()
    {
        var accountId = Guid.NewGuid().ToString("N");
        // Item 5 is blacklisted for this account before the run, so it must drop out of the pool.
        new BlacklistService(accountId).AddToBlacklist(5, "拉黑商品", "推广单元");
        var scripts = new List<string>();
        // Item 1 is already in plan 101, item 3 in the dedup plan 900.
        var browser = Platform(accountId, scripts, new() { ["101"] = new long[] { 1 }, ["900"] = new long[] { 3 } });
        var progress = new Recorder();
        var config = new Svc.BatchAddConfig
        {
            ItemIds = Enumerable.Range(1, 60).Select(i => (long)i).Append(2).ToList(),
            MaxItemsPerCampaign = 25,
            DedupCampaignIds = new() { "900" },
            AddKeywords = true,
            KeywordCount = 2,
            KeywordBidPrice = 0.8,
            MatchScope = 1,
            IntervalSeconds = 0
        };

        var result = await new Svc().ExecuteBatchAddAsync(accountId, browser, Plans("101", "102"), config, progress, CancellationToken.None);

        Assert.True(result.Success);
        // Items 1, 3 and 5 are skipped: already in a target plan, in the dedup plan, and
        // blacklisted. Of the 57 left, 25 go to each of the two plans, so 50 are added and 7 are
        // over the per-plan cap.
        Assert.Equal((50, 3, 2), (result.TotalItemsAdded, result.TotalItemsSkipped, result.SuccessCampaigns));
        Assert.Equal("批量推广完成：2/2 个计划成功，共添加 50 个商品，7 个商品超出每计划商品数未添加", result.Message);
        Assert.Equal(new[] { "添加 25 个商品，50 个关键词", "添加 25 个商品，50 个关键词" }, result.CampaignResults.Select(r => r.Message));

        // The pool [2,4,6..60 minus 3,5] goes in order: 25 to plan 101 in batches of 20 and 5, the next 25 to 102.
        var adds = scripts.Where(s => s.Contains("/adgroup/add.json")).ToList();
        // Each plan takes two add requests, so a batch holds at most 20 items: 25 becomes 20 then
        // 5.
        Assert.Equal(new[] { "101", "101", "102", "102" }, adds.Select(Campaign));
        Assert.Equal(new long[] { 2, 4, 6, 7, 8 }, Materials(adds[0]).Take(5));
        Assert.Equal((20, 5), (Materials(adds[0]).Count, Materials(adds[1]).Count));
        // Plan 101 gets 2, 4 and then 6 through 28, which is 25 items; plan 102 gets 29 through
        // 53, and 54 through 60 are left over.
        Assert.Equal(28, Materials(adds[1]).Last());
        Assert.Equal(new long[] { 29, 53 }, new[] { Materials(adds[2]).First(), Materials(adds[3]).Last() });
        // The request URL carries the csrfId taken from the page request, with the _1_1_1 suffix
        // added.
        Assert.Contains("adgroup/add.json?csrfId=csrf1_1_1_1&bizCode=onebpSearch", adds[0]);

        // Keywords: the first two suggestions of each new adgroup, with the configured bid and match scope.
        var bidwords = scripts.Where(s => s.Contains("/bidword/add.json")).ToList();
        // One bidword request per add batch, four in all, each holding KeywordCount words for
        // every new adgroup in that batch.
        Assert.Equal(4, bidwords.Count);
        // Item 2's new adgroup is 1002; the bid is written with two decimals, so 0.8 becomes 0.80.
        Assert.Contains(@"{\""campaignId\"":\""101\"",\""adgroupId\"":\""1002\"",\""word\"":\""kw2a\"",\""price\"":\""0.80\"",\""matchScope\"":1", bidwords[0]);
        Assert.DoesNotContain("kw2c", bidwords[0]);

        // Campaign and batch indexes are one-based, and TotalItems counts the items actually
        // assigned (50), not the 61 ids given.
        Assert.Contains(progress.Reports, p => p.CurrentCampaignIndex == 2 && p.CurrentBatchIndex == 2 && p.TotalBatches == 2 && p.TotalItems == 50);
        Assert.Equal(50, progress.Reports.Last().ItemsProcessed);
    }

    [Fact]
    public async Task SmartPlansLeaveBidsToThePlatformWhileStandardPlansCarryTheConfiguredStrategiesAndPricing()
    {
        var accountId = Guid.NewGuid().ToString("N");
        var scripts = new List<string>();
        var browser = Platform(accountId, scripts);
        var config = new Svc.BatchAddConfig
        {
            ItemIds = new() { 7 }, MaxItemsPerCampaign = 10, IntervalSeconds = 0,
            AddKeywords = true, KeywordCount = 1, KeywordBidPrice = 0.6,
            EnableFlowSmart = true, GoodWordBidPrice = 0.7, PickLeakBidPrice = 0.3, CategoryBidPrice = 0.4,
            EnableSmartCreative = true, EnableAllRoundPricing = true, EnablePremium = true, PremiumRatio = 150
        };

        // Both runs share one browser and script list, so the first add and bidword scripts belong
        // to the standard plan and the second ones to plan type 2.
        await new Svc().ExecuteBatchAddAsync(accountId, browser, Plans("101"), config, null, CancellationToken.None);
        config.PlanType = 2;
        config.EnableAllRoundPricing = false;
        await new Svc().ExecuteBatchAddAsync(accountId, browser, Plans("201"), config, null, CancellationToken.None);

        var adds = scripts.Where(s => s.Contains("/adgroup/add.json")).ToList();
        var bidwords = scripts.Where(s => s.Contains("/bidword/add.json")).ToList();
        // The three strategy bids appear in this order: good word, pick leak, category.
        Assert.Equal(new[] { "0.7", "0.3", "0.4" }, Bids(adds[0]));
        // The premium ratio 150 is sent as given, inside the all-round pricing block with goal
        // conv.
        Assert.Contains(@"\""smartCreative\"":1,\""allRoundPricing\"":{\""goal\"":\""conv\"",\""premium\"":150}", adds[0]);
        Assert.Contains(@"\""price\"":\""0.60\""", bidwords[0]);

        // With PlanType 2 the strategy bids and the keyword price are sent as null, leaving them
        // to the platform; all-round pricing is also switched off for this run, so its null is
        // expected either way.
        Assert.Equal(new[] { "null", "null", "null" }, Bids(adds[1]));
        Assert.Contains(@"\""allRoundPricing\"":null", adds[1]);
        Assert.Contains(@"\""price\"":null", bidwords[1]);
    }

    [Fact]
    public async Task RefusedAddIsRetriedThreeTimesAndReportedForItsPlanAndNoLoginSendsNothing()
    {
        var accountId = Guid.NewGuid().ToString("N");
        var scripts = new List<string>();
        var browser = Platform(accountId, scripts, refusingCampaign: "101");
        var progress = new Recorder();
        // With a cap of 2, each plan's items fit in a single batch.
        var config = new Svc.BatchAddConfig { ItemIds = new() { 1, 2, 3, 4 }, MaxItemsPerCampaign = 2, IntervalSeconds = 0 };

        var result = await new Svc().ExecuteBatchAddAsync(accountId, browser, Plans("101", "102"), config, progress, CancellationToken.None);

        Assert.False(result.Success);
        Assert.Equal((1, 2), (result.SuccessCampaigns, result.TotalItemsAdded));
        // Plan 101 fails with the server's own message after its retries; the run still goes on to
        // plan 102.
        Assert.Equal((false, "第 1 批添加失败: 商品不可推广"), (result.CampaignResults[0].Success, result.CampaignResults[0].Message));
        Assert.Equal((true, "102"), (result.CampaignResults[1].Success, result.CampaignResults[1].CampaignId));
        // Four add attempts for plan 101, the first try plus three retries, then a single one for
        // 102.
        Assert.Equal(new[] { "101", "101", "101", "101", "102" }, scripts.Where(s => s.Contains("/adgroup/add.json")).Select(Campaign));
        // Each retry is reported with its attempt number, 1 to 3.
        Assert.Equal(new[] { 1, 2, 3 }, progress.Reports.Where(p => p.IsRetrying).Select(p => p.RetryCount));

        var noLogin = new List<string>();
        // No request handler and no page load means no token for this new account id.
        var tokenless = new ChromiumWebBrowser { ScriptAnswer = s => { noLogin.Add(s); return "{}"; } };
        var refused = await new Svc().ExecuteBatchAddAsync(Guid.NewGuid().ToString("N"), tokenless, Plans("101"), config, null, CancellationToken.None);
        Assert.Equal((false, "未获取到登录凭证", 0), (refused.Success, refused.Message, refused.CampaignResults.Count));
        // Without a token the service must refuse before it runs any script.
        Assert.Empty(noLogin);
    }

    [Fact]
    public async Task CancellingDuringTheRunThrowsAndSendsNoFurtherAddRequests()
    {
        var accountId = Guid.NewGuid().ToString("N");
        var scripts = new List<string>();
        using var cts = new CancellationTokenSource();
        // Cancellation is triggered from inside the first add request, so any further add would
        // show the token is not checked between requests.
        var browser = Platform(accountId, scripts, onScript: s => { if (s.Contains("/adgroup/add.json")) cts.Cancel(); });
        var config = new Svc.BatchAddConfig { ItemIds = Enumerable.Range(1, 30).Select(i => (long)i).ToList(), IntervalSeconds = 0 };

        // ThrowsAnyAsync also accepts subclasses such as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            new Svc().ExecuteBatchAddAsync(accountId, browser, Plans("101", "102"), config, null, cts.Token));

        Assert.Single(scripts, s => s.Contains("/adgroup/add.json"));
    }
}
