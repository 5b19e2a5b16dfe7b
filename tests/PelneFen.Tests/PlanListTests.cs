/*
 * Tests the standard/smart plan list service and the crowd plan list service against scripted
 * shops that record each request. Both services fetch pages of 40 by row offset until the reported
 * count is covered. They turn raw campaign JSON into display strings and write the full list to
 * one cache file per account and date range, which later calls read back while it is fresh and not
 * empty. The standard service filters the cached list by plan type, so one fetch serves both the
 * standard and smart views. A failed first page, a thrown script error and an empty list with a
 * nonzero count each end the fetch without writing a cache file.
 */
using PelneFen.Services;
using Xunit;

namespace PelneFen.Tests;

public class PlanListTests
{
    /// <summary>
    /// The single standard campaign. The first test traces the figures in its report row to display
    /// text.
    /// </summary>
    private const string StandardPlan = """
        {"campaignId":101,"campaignName":"标准A","campaignGroupName":"组1","dayBudget":300,"launchPeriodDiscount":"80%~120%",
         "displayStatus":"start","bidType":"custom_bid","launchTime":{"startTime":"2026-04-01 00:00:00","endTime":"2099-12-31 23:59:59"},
         "reportInfoList":[{"adPv":12345,"click":400,"charge":600.5,"roi":2.5,"ctr":0.0345,"alipayInshopNum":8,"alipayInshopAmt":1500,
           "cvr":0.02,"cartInshopNum":12,"ecpc":1.5,"ecpm":48.6,"colNum":7,"itemColInshopNum":5,"shopColDirNum":2,"successRatio":0.88}]}
        """;
    /// <summary>
    /// Two smart campaigns written as bare list items so they can be spliced into a list. The
    /// second has no status and a report with zero clicks.
    /// </summary>
    private const string SmartPlans = """
        {"campaignId":102,"campaignName":"智能B","displayStatus":"pause","bidType":"smart_bid","bidUnit":"目标投产比${constraintValue}","constraintValue":7},
        {"campaignId":103,"campaignName":"智能C","bidTypeV2":"click_control","reportInfoList":[{"click":0,"cartInshopNum":3}]}
        """;

    [Fact]
    public async Task StandardPlansComeFromAllPagesByRowOffsetWithAFailedPageRetriedAndTheFullListIsCachedForTheSmartView()
    {
        var offsets = new List<int>();
        var bodies = new List<System.Text.Json.JsonElement>();
        var (accountId, browser) = Platform.LoggedInShop(script =>
        {
            var body = Platform.Body(script);
            bodies.Add(body);
            // pageNo carries a row offset rather than a page number: 0, then 40.
            var offset = body.GetProperty("pageNo").GetInt32();
            offsets.Add(offset);
            if (offset == 0) return Platform.Ok("{\"count\":45,\"list\":[" + StandardPlan + "]}");
            // The second request is refused once, and the retry at the same offset gets the smart
            // plans.
            return offsets.Count == 2 ? Platform.Refused("访问频繁") : Platform.Ok("{\"count\":45,\"list\":[" + SmartPlans + "]}");
        });
        var today = DateTime.Today;
        var steps = new Steps();

        // As PlanListView's load button calls it for the standard view (PlanTypes[1]).
        var result = await new PlanListApiService().GetPlansAsync(accountId, browser, today, today, "standard", steps, CancellationToken.None);

        Assert.True(result.Success, result.Message);
        // A count of 45 at 40 per page needs two pages, and the refused second page is asked for
        // again at offset 40.
        Assert.Equal(new[] { 0, 40, 40 }, offsets);
        Assert.Contains("获取第 2 页失败: 访问频繁，重试中...", steps.Seen);
        Assert.Equal((45, false), (result.TotalCount, result.FromCache));
        // Only campaign 101 is standard. The smart rows from page two are left out of this result
        // but kept in the cache.
        var plan = Assert.Single(result.Plans);
        // Worked values: dayBudget 300 becomes "300.00", and launch times are cut to dates. ctr
        // 0.0345 becomes "3.45%", and the cart rate is 12 carts / 400 clicks = 3.00%. successRatio
        // 0.88 becomes "88.00%", and TotalFavorite takes colNum 7.
        Assert.Equal(
            new[] { "101", "标准A", "组1", "300.00", "80%~120%", "启动", "standard", "手动出价", "2026-04-01 ~ 2099-12-31", "12345", "400", "600.50", "2.50",
                    "3.45%", "8", "1500.00", "2.00%", "12", "3.00%", "1.50", "48.60", "7", "5", "2", "88.00%" },
            new[] { plan.PlanId, plan.PlanName, plan.GroupName, plan.Budget, plan.TimeDiscount, plan.Status, plan.PlanType, plan.PlanTypeDisplay, plan.LaunchDate,
                    plan.Impressions, plan.Clicks, plan.Cost, plan.ROI, plan.Ctr, plan.Orders, plan.GMV, plan.CVR, plan.CartCount, plan.CartRate, plan.Cpc,
                    plan.CPM, plan.TotalFavorite, plan.FavoriteCount, plan.ShopFavoriteCount, plan.GrabSuccessRate });

        var body = bodies[0];
        Assert.Equal((Platform.Csrf(accountId), Platform.LoginPoint(accountId), "onebpSearch", 40),
            (body.Str("csrfId"), body.Str("loginPointId"), body.Str("bizCode"), body.GetProperty("pageSize").GetInt32()));
        var change = body.GetProperty("queryInfo").GetProperty("changes")[0];
        // The first change entry holds the start and end dates at positions 1 and 2.
        Assert.Equal((today.ToString("yyyy-MM-dd"), today.ToString("yyyy-MM-dd")), (change[1].GetString(), change[2].GetString()));

        // The view's own cache read: one file holds every type of the range, within ten minutes.
        var cacheFile = PlanListApiService.GetCacheFilePath(accountId, today, today);
        Assert.True(PlanListApiService.IsCacheValid(cacheFile).IsValid);
        Assert.Equal(new[] { "101", "102", "103" }, PlanListApiService.LoadFromCache(cacheFile)!.Select(p => p.PlanId));

        // The smart view is served from the cache, so no further request goes out.
        var smart = await new PlanListApiService().GetPlansAsync(accountId, browser, today, today, "smart");
        Assert.True(smart.FromCache);
        Assert.Equal(3, offsets.Count);
        // 102's bid text fills ${constraintValue} with 7 as 7.00, and 103's text comes from
        // bidTypeV2 click_control. Both show the paused status, 103 without any displayStatus. The
        // cart rate stays empty for 102, which has no report, and for 103, whose clicks are zero.
        Assert.Equal(
            new[] { ("102", "智能出价：目标投产比7.00", "暂停", ""), ("103", "智能出价：点击量", "暂停", "") },
            smart.Plans.Select(p => (p.PlanId, p.PlanTypeDisplay, p.Status, p.CartRate)));

        // Backdating the file past ten minutes makes the cache stale.
        File.SetLastWriteTime(cacheFile, DateTime.Now.AddMinutes(-11));
        Assert.False(PlanListApiService.IsCacheValid(cacheFile).IsValid);
    }

    [Fact]
    public async Task AFailedFirstPageEndsTheFetchAndAnEmptyShopIsFetchedAgainInsteadOfReadFromItsCache()
    {
        // Each request takes the next answer, so an empty queue at the end proves that exactly
        // five requests were made.
        var answers = new Queue<Func<string>>(new Func<string>[]
        {
            () => Platform.Refused("登录已过期"),
            () => throw new InvalidOperationException("页面已关闭"),
            () => Platform.Ok("{\"count\":3,\"list\":[]}"),
            () => Platform.Ok("{\"count\":0,\"list\":[]}"),
            () => Platform.Ok("{\"count\":0,\"list\":[]}"),
        });
        var (accountId, browser) = Platform.LoggedInShop(_ => answers.Dequeue()());
        var today = DateTime.Today;
        var cacheFile = PlanListApiService.GetCacheFilePath(accountId, today, today);
        var service = new PlanListApiService();

        // Each failure uses up one answer, so a failed first page is not retried, and none of
        // these failures leaves a cache file.
        foreach (var expected in new[] { "登录已过期", "脚本执行失败", "返回数据为空但count不为0" })
        {
            var failed = await service.GetPlansAsync(accountId, browser, today, today, "standard");
            Assert.Equal((false, expected), (failed.Success, failed.Message));
            Assert.False(File.Exists(cacheFile));
        }

        // A truly empty shop, with count 0, succeeds and is cached.
        var empty = await service.GetPlansAsync(accountId, browser, today, today, "standard");
        Assert.Equal((true, 0), (empty.Success, empty.Plans.Count));
        Assert.True(PlanListApiService.IsCacheValid(cacheFile).IsValid);

        // An empty cache is not used: this call fetches again and takes the last answer.
        var again = await service.GetPlansAsync(accountId, browser, today, today, "standard");
        Assert.False(again.FromCache);
        Assert.Empty(answers);
    }

    [Fact]
    public async Task CrowdPlansComeFromAllPagesByOffsetAreParsedForTheCrowdViewAndReadBackFromTheirCache()
    {
        var offsets = new List<int>();
        System.Text.Json.JsonElement first = default;
        var (accountId, browser) = Platform.LoggedInShop(script =>
        {
            var body = Platform.Body(script);
            // The crowd service sends its position as an explicit offset field.
            offsets.Add(body.GetProperty("offset").GetInt32());
            if (offsets.Count == 1) first = body;
            // A count of 41 means a second page at offset 40. The first page carries the full set
            // of fields, while the second has a sparse campaign.
            return offsets.Count == 1
                ? Platform.Ok("""
                    {"count":41,"list":[{"campaignId":201,"campaignGroupId":31,"campaignName":"人群A","campaignGroupName":"拉新","dayBudget":100,
                      "displayStatus":"start","bidType":"roi_control","constraintValue":3,"optimizeTarget":"conv",
                      "launchPeriodList":[{"dayOfWeek":1,"timeSpanList":[{"time":"00:00-08:00","discount":80},{"time":"08:00-24:00","discount":120}]}],
                      "launchTime":{"startTime":"2026-04-01 00:00:00","launchForever":true},"adgroupList":[{"onlineStatus":1},{"onlineStatus":0}],
                      "reportInfoList":[{"adPv":1000,"click":50,"charge":25,"ctr":0.05,"cartInshopNum":5,"alipayInshopAmt":75,"roi":3}]}]}
                    """)
                : Platform.Ok("""
                    {"count":41,"list":[{"campaignId":202,"campaignName":"人群B","bidType":"custom_bid","promotionType":"item","optimizeTarget":"click",
                      "launchPeriodList":[{"timeSpanList":[{"discount":100}]}]}]}
                    """);
        });
        var today = DateTime.Today;

        // As DisplayPlanListView's load calls it.
        var result = await new DisplayPlanListApiService().GetPlansAsync(accountId, browser, today, today, new Steps());

        Assert.True(result.Success, result.Message);
        Assert.Equal(new[] { 0, 40 }, offsets);
        // This service sends the csrf as "token" and the login point as "feedbackId", with bizCode
        // onebpDisplay.
        Assert.Equal((Platform.Csrf(accountId), Platform.LoginPoint(accountId), "onebpDisplay", 40),
            (first.Str("token"), first.Str("feedbackId"), first.Str("bizCode"), first.GetProperty("pageSize").GetInt32()));
        Assert.Equal(today.ToString("yyyy-MM-dd"), first.GetProperty("search").GetProperty("searchScopeList")[0].Str("beginTime"));

        var a = result.Plans[0];
        Assert.Equal((31L, "人群A", "拉新", "100.00", "启动"), (a.CampaignGroupId, a.PlanName, a.GroupName, a.Budget, a.Status));
        // Worked values: roi_control with constraintValue 3 gives bid text ending in 3.00.
        // Discounts of 80 and 120 give the range "80%~120%". launchForever replaces the end date,
        // and one online adgroup out of two gives 1/2.
        Assert.Equal(("智能出价：稳定投产比 3.00", "促进成交", "80%~120%", "2026-04-01 ~ 长期", "宝贝：1/2"), (a.BidType, a.OptimizeTarget, a.TimeDiscount, a.LaunchDate, a.Subject));
        // The cart rate is 5 carts / 50 clicks = 10.00%, and ctr 0.05 becomes 5.00%.
        Assert.Equal(("1000", "25.00", "5.00%", "10.00%", "75.00", "3.00"), (a.Impressions, a.Cost, a.Ctr, a.CartRate, a.GMV, a.ROI));
        var b = result.Plans[1];
        // A single discount of 100 collapses the range to "100%". With no launchTime the date
        // shows "--", and with no adgroupList the subject has no counts.
        Assert.Equal(("202", "手动出价", "促进点击", "100%", "--", "宝贝"), (b.PlanId, b.BidType, b.OptimizeTarget, b.TimeDiscount, b.LaunchDate, b.Subject));

        var cacheFile = DisplayPlanListApiService.GetCacheFilePath(accountId, today, today);
        Assert.True(DisplayPlanListApiService.IsCacheValid(cacheFile).IsValid);
        Assert.Equal(new[] { "201", "202" }, DisplayPlanListApiService.LoadFromCache(cacheFile)!.Select(p => p.PlanId));
        // The second load reads the cache, so the offsets list stays at two entries.
        var cached = await new DisplayPlanListApiService().GetPlansAsync(accountId, browser, today, today);
        Assert.Equal((true, 2, 2), (cached.FromCache, cached.Plans.Count, offsets.Count));
    }
}
