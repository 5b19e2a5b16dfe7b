/*
 * Drives the campaign-group, standard-plan, smart-plan and display-plan copy services through a
 * logged-in shop whose script handler records every script sent and answers by URL. It then checks
 * the requests those services built and the results they returned. Each test starts its own shop
 * through Shop, so the scripts list holds that test's requests in call order. Groups read from a
 * list call feed the later create or copy calls, in the same chain the dialogs use. The last test
 * changes the answer for each round to show how refusals, error codes, exceptions, non-JSON and
 * partial answers end up as messages.
 */
using PelneFen.Services;
using Xunit;
using Smart = PelneFen.Services.SmartPlanCreateService;
using Standard = PelneFen.Services.StandardPlanCreateService;

namespace PelneFen.Tests;

public class CampaignGroupAndCreateTests
{
    /// <summary>
    /// The first group carries every field the parser maps (group biz code, type, top status), the
    /// second only id, name and bizCode; list.Groups[1] is the group the copy test targets.
    /// </summary>
    private const string Groups = """
        {"count":2,"list":[{"campaignGroupId":11,"campaignGroupName":"默认组","bizCode":"onebpSearch","campaignGroupBizCode":"CLASSIC_STD_SEARCH","type":"新口径标准推广","topStatus":true},
                           {"campaignGroupId":12,"campaignGroupName":"拉新组","bizCode":"onebpDisplay"}]}
        """;

    /// <summary>The platform: group list, group creation (id 77), plan creation and copy (new id 9001).</summary>
    private static (string AccountId, CefSharp.Wpf.ChromiumWebBrowser Browser) Shop(List<string> scripts) => Platform.LoggedInShop(script =>
    {
        // The script is recorded before the answer is chosen, so even a call whose answer fails to
        // parse still takes the next index in scripts.
        scripts.Add(script);
        var url = Platform.Url(script);
        // Answers are picked by URL fragment, and any URL not matched, plan creation included,
        // gets a bare ok.
        if (url.Contains("/campaignGroup/findList.json")) return Platform.Ok(Groups);
        if (url.Contains("/campaignGroup/add.json")) return Platform.Ok("{\"campaignGroupId\":77}");
        // The copy answer has no Platform.Ok wrapper and carries the new id 9001 as info.message,
        // which the copy test expects to be parsed into NewCampaignId.
        if (url.Contains("/solution/copy.json")) return "{\"info\":{\"ok\":true,\"message\":\"9001\"}}";
        return "{\"info\":{\"ok\":true}}";
    });

    [Fact]
    public async Task GroupsAreListedForTheCreateDialogAndANewGroupTakesStandardPlansWithAllRegionsAndHours()
    {
        var scripts = new List<string>();
        var (accountId, browser) = Shop(scripts);
        var groups = new CampaignGroupApiService();

        // OnebpSearch goes out as the bizCode query parameter and comes back in list.BizCode.
        var list = await groups.GetCampaignGroupsAsync(accountId, browser, CampaignGroupApiService.BizCodeType.OnebpSearch);
        Assert.True(list.Success, list.Message);
        Assert.Equal((2, "onebpSearch"), (list.TotalCount, list.BizCode));
        // BizCodeDescription is not in the answer: it is derived from bizCode, so onebpSearch
        // becomes 标准/智能.
        Assert.Equal((11L, "默认组", "标准/智能", "CLASSIC_STD_SEARCH", true), (list.Groups[0].CampaignGroupId, list.Groups[0].CampaignGroupName,
            list.Groups[0].BizCodeDescription, list.Groups[0].CampaignGroupBizCode, list.Groups[0].TopStatus));
        // The csrf token appears URL-escaped in the query string and again, with the login point,
        // in the JSON body.
        Assert.Contains($"?csrfId={Uri.EscapeDataString(Platform.Csrf(accountId))}&bizCode=onebpSearch", Platform.Url(scripts[0]));
        Assert.Equal((Platform.Csrf(accountId), Platform.LoginPoint(accountId)), (Platform.Body(scripts[0]).Str("csrfId"), Platform.Body(scripts[0]).Str("loginPointId")));

        // As ExecuteCreatePlansAsync: the typed group is created first and its id given to every plan.
        var created = await groups.CreateCampaignGroupAsync(accountId, browser, "新组'1", CampaignGroupApiService.BizCodeType.OnebpSearch);
        // 77 comes from the add.json answer; 创建成功 is the service's own message, because the answer
        // has none.
        Assert.Equal((true, 77L, "创建成功"), (created.Success, created.CampaignGroupId, created.Message));
        // The apostrophe in the group name must reach the body unchanged.
        Assert.Equal(("新组'1", "onebpSearch"), (Platform.Body(scripts[1]).Str("campaignGroupName"), Platform.Body(scripts[1]).Str("bizCode")));

        var config = new Standard.CreatePlanConfig
        {
            CampaignName = "计划A", CampaignGroupName = "新组'1", DayBudget = 80,
            AdzoneList = new() { new() { AdzoneId = "114790550288" }, new() { AdzoneId = "114786650498" } }
        };
        // The id is assigned after the config is built, just as the create flow does once the
        // group exists; the request then sends 77 as a string.
        config.CampaignGroupId = created.CampaignGroupId;
        var plan = await new Standard().CreatePlanAsync(accountId, browser, config);

        Assert.Equal((true, "创建成功", "计划A"), (plan.Success, plan.Message, plan.PlanName));
        // scripts[2] is the plan request because the list and group calls took indexes 0 and 1.
        Assert.Contains("/solution/addList.json?csrfId=", Platform.Url(scripts[2]));
        var body = Platform.Body(scripts[2]);
        Assert.Equal((Platform.Csrf(accountId), Platform.LoginPoint(accountId)), (body.Str("csrfId"), body.Str("loginPointId")));
        var campaign = body.GetProperty("solutionList")[0].GetProperty("campaign");
        // dayBudget 80 is sent as the string "80", and this standard plan sends bidTargetV2
        // custom_bid.
        Assert.Equal(("计划A", "77", "新组'1", "80", "custom_bid"), (campaign.Str("campaignName"), campaign.Str("campaignGroupId"),
            campaign.Str("campaignGroupName"), campaign.Str("dayBudget"), campaign.Str("bidTargetV2")));
        // No AreaIds were set, so the plan falls back to the single region "all".
        Assert.Equal("[\"all\"]", campaign.Json("launchAreaStrList"));
        // No TimeConfig was set either, so every day from 1 to 7 gets one span 00:00-24:00 at
        // discount 100; day 3, for example, reads "3 00:00-24:00 100".
        Assert.Equal(Enumerable.Range(1, 7).Select(d => $"{d} 00:00-24:00 100"), campaign.GetProperty("launchPeriodList").EnumerateArray()
            .Select(d => $"{d.GetProperty("dayOfWeek")} {d.GetProperty("timeSpanList")[0].Str("time")} {d.GetProperty("timeSpanList")[0].Str("discount")}"));
        // Each placement is sent with status start, in the order given.
        Assert.Equal(new[] { "114790550288 start", "114786650498 start" },
            campaign.GetProperty("adzoneList").EnumerateArray().Select(a => $"{a.Str("adzoneId")} {a.Str("status")}"));
    }

    [Fact]
    public async Task SmartPlanAsTheSmartDialogBuildsItCarriesItsRegionsHoursPlacementsAndGroup()
    {
        var scripts = new List<string>();
        var (accountId, browser) = Shop(scripts);
        // This list call is scripts[0], so the smart plan's request lands at scripts[1].
        var list = await new CampaignGroupApiService().GetCampaignGroupsAsync(accountId, browser, CampaignGroupApiService.BizCodeType.OnebpSearch);
        var group = list.Groups[0];

        // The group id and name come from listed group 11, as the smart dialog passes them.
        var result = await new Smart().CreatePlanAsync(accountId, browser, new Smart.CreatePlanConfig
        {
            CampaignName = "智能A", PromotionType = Smart.SmartPromotionType.ROI, ConstraintValue = 10m, DayBudget = 200,
            CampaignGroupId = group.CampaignGroupId, CampaignGroupName = group.CampaignGroupName,
            AreaIds = new() { 310000, 320000 },
            TimeConfig = Smart.ParseTimeConfigFromTemplate("[{\"dayOfWeek\":6,\"timeSpanList\":[{\"time\":\"08:00-22:00\",\"discount\":\"100\"}]}]"),
            AdzoneList = new() { new() { AdzoneId = "114786650498" } }
        });

        Assert.Equal((true, "创建成功"), (result.Success, result.Message));
        var body = Platform.Body(scripts[1]);
        Assert.Equal((Platform.Csrf(accountId), Platform.LoginPoint(accountId)), (body.Str("csrfId"), body.Str("loginPointId")));
        var solution = body.GetProperty("solutionList")[0];
        var campaign = solution.GetProperty("campaign");
        // This smart plan sends bidTypeV2 smart_bid, and the group id 11 goes out as the string
        // "11".
        Assert.Equal(("智能A", "11", "默认组", "smart_bid", "200"), (campaign.Str("campaignName"), campaign.Str("campaignGroupId"),
            campaign.Str("campaignGroupName"), campaign.Str("bidTypeV2"), campaign.Str("dayBudget")));
        // Area ids given as ints are sent as strings.
        Assert.Equal("[\"310000\",\"320000\"]", campaign.Json("launchAreaStrList"));
        // The parsed template comes back out unchanged: only day 6, with its one span and its
        // discount.
        Assert.Equal("[{\"dayOfWeek\":6,\"timeSpanList\":[{\"time\":\"08:00-22:00\",\"discount\":\"100\"}]}]",
            campaign.Json("launchPeriodList"));
        Assert.Equal("114786650498", campaign.GetProperty("adzoneList")[0].Str("adzoneId"));
        // The first ad group carries a word package named 流量智选 even though the config never names
        // one.
        Assert.Equal("流量智选", solution.GetProperty("adgroupList")[0].GetProperty("wordPackageList")[0].Str("wordPackageName"));
    }

    /// <summary>
    /// Each row gives a goal, the bidTargetV2 and constraintType it must send, whether
    /// setSingleCostV2 is present, and the expected second rule item with its conditionRelation.
    /// The ROI rows show the threshold follows the constraint: 10 gives 7.00 and 3.5 gives 1.00.
    /// Conversion at 8 gives 1.95, and cart collection at 5 gives 3.5.
    /// </summary>
    [Theory]
    [InlineData(Smart.SmartPromotionType.Click, "0.5", "click", "click", true, null, null)]
    [InlineData(Smart.SmartPromotionType.Conversion, "8", "conv", "dir_conv", true, "roi GT_EQ 1.95", 6)]
    [InlineData(Smart.SmartPromotionType.ROI, "10", "roi", "roi", false, "roi GT_EQ 7.00", 6)]
    [InlineData(Smart.SmartPromotionType.ROI, "3.5", "roi", "roi", false, "roi GT_EQ 1.00", 6)]
    [InlineData(Smart.SmartPromotionType.CartCollection, "5", "coll_cart", "coll_cart", true, "colCartCost LT_EQ 3.5", 7)]
    public async Task EachSmartGoalSendsItsBidTargetAndBudgetRule(Smart.SmartPromotionType goal, string constraint, string bidTarget,
        string constraintType, bool singleCost, string? goalRule, int? relation)
    {
        var scripts = new List<string>();
        var (accountId, browser) = Shop(scripts);

        // No list call comes first, so the plan request is scripts[0]. The row's string is parsed
        // into the constraint so that the echo check compares against that same text.
        await new Smart().CreatePlanAsync(accountId, browser, new Smart.CreatePlanConfig { CampaignName = "x", PromotionType = goal, ConstraintValue = decimal.Parse(constraint) });

        var campaign = Platform.Body(scripts[0]).GetProperty("solutionList")[0].GetProperty("campaign");
        // constraintValue must come back formatted as it was given, e.g. "3.5" and "0.5".
        Assert.Equal((bidTarget, constraintType, constraint), (campaign.Str("bidTargetV2"), campaign.Str("constraintType"), campaign.Str("constraintValue")));
        // Click, conversion and cart collection send setSingleCostV2; ROI does not.
        Assert.Equal(singleCost, campaign.TryGetProperty("setSingleCostV2", out _));
        // Only click sends no ruleCommand; every other row checks one.
        Assert.Equal(goalRule != null, campaign.TryGetProperty("ruleCommand", out var rule));
        if (goalRule == null) return;
        var items = rule.GetProperty("lessThanRuleItemList");
        // The first rule item is the same in every row that has a rule: charge GT_EQ 70.
        Assert.Equal("charge GT_EQ 70", $"{items[0].Str("metricKey")} {items[0].Str("operationRule")} {items[0].Str("to")}");
        Assert.Equal(goalRule, $"{items[1].Str("metricKey")} {items[1].Str("operationRule")} {items[1].Str("to")}");
        Assert.Equal(relation, rule.GetProperty("conditionRelation").GetInt32());
    }

    [Fact]
    public async Task ACrowdPlanIsCopiedIntoAGroupOfTheCopyDialogAndItsListCacheIsDropped()
    {
        var scripts = new List<string>();
        var (accountId, browser) = Shop(scripts);
        // The cache is saved for today to today, the same range the copy's startTime and the later
        // validity check use.
        var today = DateTime.Today;
        DisplayPlanListApiService.SaveToCache(accountId, today, today, new() { new() { PlanId = "201", PlanName = "人群A" } });

        // As CopyPlans_Click: crowd groups for the dialog, then one copy per task with the shop's token.
        var list = await new CampaignGroupApiService().GetCampaignGroupsAsync(accountId, browser, CampaignGroupApiService.BizCodeType.OnebpDisplay);
        // OnebpDisplay switches the bizCode sent to onebpDisplay.
        Assert.Equal("onebpDisplay", Platform.Body(scripts[0]).Str("bizCode"));
        // Groups[1] is 拉新组, id 12.
        var target = list.Groups[1];
        // CopyPlanAsync takes no account id, so the shop's csrf and login point are read from the
        // global token store and passed in.
        var token = GlobalTokenService.Instance.GetToken(accountId)!;
        var copy = await new DisplayPlanCopyService().CopyPlanAsync(browser, 201, "人群A_02", target.CampaignGroupId, target.CampaignGroupName, token.CsrfId, token.LoginPointId);

        // 9001 is read from the copy answer's info.message and repeated in the success message.
        Assert.Equal((true, 9001L, "复制成功，新计划ID: 9001"), (copy.Success, copy.NewCampaignId, copy.Message));
        Assert.Contains($"/solution/copy.json?csrfId={Uri.EscapeDataString(Platform.Csrf(accountId))}&bizCode=onebpDisplay", Platform.Url(scripts[1]));
        var body = Platform.Body(scripts[1]);
        // Ids go out as strings, startTime is today as yyyy-MM-dd, and isEnableSchedule is true.
        Assert.Equal(("201", "人群A_02", "12", "拉新组", today.ToString("yyyy-MM-dd"), "True", Platform.Csrf(accountId), Platform.LoginPoint(accountId)),
            (body.Str("copyCampaignId"), body.Str("campaignName"), body.Str("campaignGroupId"), body.Str("campaignGroupName"), body.Str("startTime"),
             body.Str("isEnableSchedule"), body.Str("csrfId"), body.Str("loginPointId")));

        // Exactly one cache file, the one saved above, is dropped.
        Assert.Equal(1, PlanCacheHelper.InvalidateDisplayPlanCache(accountId, "复制计划"));
        Assert.False(DisplayPlanListApiService.IsCacheValid(DisplayPlanListApiService.GetCacheFilePath(accountId, today, today)).IsValid);
    }

    [Fact]
    public async Task RefusalsAndBrokenAnswersEndAsFailedResultsWithTheirReason()
    {
        // The handler captures answer, so each round of All sees the value set just before it;
        // "throw" makes the script itself fail.
        var answer = "";
        var (accountId, browser) = Platform.LoggedInShop(_ => answer == "throw" ? throw new InvalidOperationException() : answer);
        var groups = new CampaignGroupApiService();
        // The token is read once before the rounds, because only the answers change between them.
        var token = GlobalTokenService.Instance.GetToken(accountId)!;
        // Runs all five services against the current answer and returns their messages in a fixed
        // order: list, group, standard, smart, copy.
        async Task<string[]> All(string platformAnswer)
        {
            answer = platformAnswer;
            var list = await groups.GetCampaignGroupsAsync(accountId, browser, CampaignGroupApiService.BizCodeType.OnebpSearch);
            var group = await groups.CreateCampaignGroupAsync(accountId, browser, "g", CampaignGroupApiService.BizCodeType.OnebpSearch);
            var standard = await new Standard().CreatePlanAsync(accountId, browser, new Standard.CreatePlanConfig { CampaignName = "s" });
            var smart = await new Smart().CreatePlanAsync(accountId, browser, new Smart.CreatePlanConfig { CampaignName = "m" });
            var copy = await new DisplayPlanCopyService().CopyPlanAsync(browser, 1, "c", 2, "g", token.CsrfId, token.LoginPointId);
            // No service may succeed in any round.
            Assert.False(list.Success || group.Success || standard.Success || smart.Success || copy.Success);
            return new[] { list.Message, group.Message, standard.Message, smart.Message, copy.Message };
        }

        // A refusal's message reaches every service, and only the list call adds the prefix
        // API返回错误: to it.
        Assert.Equal(new[] { "API返回错误: 余额不足", "余额不足", "余额不足", "余额不足", "余额不足" }, await All(Platform.Refused("余额不足")));
        // An error code without a message: list and group report the code, both plan creators fall
        // back to 创建失败, and the copy reports 错误代码: E42.
        Assert.Equal(new[] { "API返回错误: E42", "E42", "创建失败", "创建失败", "错误代码: E42" }, await All("{\"info\":{\"ok\":false,\"errorCode\":\"E42\"}}"));
        // A throwing script gives all five services the same empty-response message.
        Assert.Equal("API请求返回空响应", Assert.Single((await All("throw")).Distinct()));
        // Non-JSON makes each service report a parse failure under its own prefix.
        var notJson = await All("<html>");
        Assert.StartsWith("获取计划组失败: ", notJson[0]);
        Assert.StartsWith("新建计划组失败: ", notJson[1]);
        Assert.StartsWith("创建异常: ", notJson[2]);
        Assert.StartsWith("创建异常: ", notJson[3]);
        Assert.StartsWith("复制失败: ", notJson[4]);

        // An answer without the group list is no list; a group created without an id still counts as created.
        answer = "{\"info\":{\"ok\":true},\"data\":{}}";
        // ok without a list is a format error for the list call.
        Assert.Equal("API返回数据格式异常", (await groups.GetCampaignGroupsAsync(accountId, browser, CampaignGroupApiService.BizCodeType.OnebpSearch)).Message);
        var noId = await groups.CreateCampaignGroupAsync(accountId, browser, "g", CampaignGroupApiService.BizCodeType.OnebpSearch);
        // The message tells the caller that no group id came back.
        Assert.Equal((true, (long?)null, "创建成功，但未返回计划组ID"), (noId.Success, noId.CampaignGroupId, noId.Message));
        answer = "{}";
        // "{}" has no info at all, which the copy service reports as a response-format error.
        Assert.Equal("API响应格式异常", (await new DisplayPlanCopyService().CopyPlanAsync(browser, 1, "c", 2, "g", token.CsrfId, token.LoginPointId)).Message);
    }
}
