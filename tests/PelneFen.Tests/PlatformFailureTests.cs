/*
 * Checks how the platform services fail: with no login token captured, each returns a
 * token-missing message (the overview returns null) without running any script; and the home
 * overview tolerates a refused balance call but returns null whenever its report call is refused,
 * empty or not JSON.
 */
using CefSharp.Wpf;
using PelneFen.Services;
using Xunit;

namespace PelneFen.Tests;

public class PlatformFailureTests
{
    [Fact]
    public async Task BeforeTheShopHasLoggedInNoServiceSendsAnythingAndEachSaysTheLoginTokenIsMissing()
    {
        var accountId = Guid.NewGuid().ToString("N");
        var scripts = new List<string>();
        // The tab only loads an HTML page, never a *.json request, so CustomRequestHandler has no
        // token to store; every script the tab would run is recorded so the test can show that
        // none ran.
        var browser = new ChromiumWebBrowser { RequestHandler = new CustomRequestHandler(accountId), ScriptAnswer = s => { scripts.Add(s); return "{}"; } };
        browser.Load("https://one.alimama.com/index.html#!/home/index");
        var today = DateTime.Today;

        var messages = new[]
        {
            (await new PlanListApiService().GetPlansAsync(accountId, browser, today, today, "standard")).Message,
            (await new DisplayPlanListApiService().GetPlansAsync(accountId, browser, today, today)).Message,
            (await new CampaignGroupApiService().GetCampaignGroupsAsync(accountId, browser, CampaignGroupApiService.BizCodeType.OnebpDisplay)).Message,
            (await new CampaignGroupApiService().CreateCampaignGroupAsync(accountId, browser, "g", CampaignGroupApiService.BizCodeType.OnebpSearch)).Message,
            (await new StandardPlanCreateService().CreatePlanAsync(accountId, browser, new() { CampaignName = "s" })).Message,
            (await new SmartPlanCreateService().CreatePlanAsync(accountId, browser, new() { CampaignName = "m" })).Message,
            (await new KeywordSuggestService().GetKeywordsAsync(accountId, browser, 1, "2", KeywordSuggestService.KeywordType.Overall)).Message,
            (await new BatchAddKeywordsService().ExecuteAsync(accountId, browser, new() { new() { CampaignId = "2", AdgroupId = "3" } },
                new() { UseSystemRecommend = false, ManualKeywords = new() { "k" } })).UnitResults[0].Message,
            (await new AllItemService().GetAllItemIdsAsync(accountId, browser)).Message,
            (await new ItemInfoService().GetItemInfoAsync(accountId, browser, new() { 1 })).Message,
        };

        Assert.All(messages, m => Assert.StartsWith("未获取到登录凭证", m));
        // The overview service signals the same missing token by returning null rather than a
        // message.
        Assert.Null(await new OverviewApiService().GetOverviewAsync(accountId, browser));
        Assert.Empty(scripts);
    }

    [Fact]
    public async Task TheHomeOverviewNeedsItsReportButNotItsBalance()
    {
        var report = "";
        var balance = "";
        // Answers by URL: the balance request gets balance and any other script gets report, and
        // both are reassigned between calls.
        var (accountId, browser) = Platform.LoggedInShop(script => Platform.Url(script).Contains("searchBalance.json") ? balance : report);
        var service = new OverviewApiService();

        report = Platform.Ok("{\"list\":[{\"adPv\":100,\"click\":10,\"charge\":5,\"alipayInshopAmt\":20}]}");
        balance = Platform.Refused("无权限");
        var data = await service.GetOverviewAsync(accountId, browser);
        // ROI is 20 of income over 5 of charge, giving 4; the refused balance call leaves
        // AccountBalance at 0 instead of failing the whole overview.
        Assert.Equal((100L, 0m, 4m, "API"), (data!.Impressions, data.AccountBalance, data.ROI, data.DataSource));

        balance = Platform.Ok("{\"balance\":123456}");
        // A refused answer, an empty list and an HTML page each make the overview null, even with
        // a good balance.
        foreach (var broken in new[] { Platform.Refused("登录失效"), Platform.Ok("{\"list\":[]}"), "<html>" })
        {
            report = broken;
            Assert.Null(await service.GetOverviewAsync(accountId, browser));
        }
    }
}
