/*
 * Runs auto-optimize scripts through ScriptExecutionService against a fake browser that answers
 * the plan list with canned rows and every other request with ok, recording each script it runs.
 * Each test adds real shops through AccountService, gives them a token in GlobalTokenService, and
 * deletes them again in finally. Results are checked from the returned summary and from the pause
 * requests read back out of the recorded scripts. A last test checks ScheduleService's due-time
 * window.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using CefSharp.Wpf;
using PelneFen.Models;
using PelneFen.Services;
using Xunit;

namespace PelneFen.Tests;

public class ScriptExecutionServiceTests
{
    /// <summary>A plan row as findPage.json lists it: id, standard or smart bidding, and its report.</summary>
    private static string Plan(long id, decimal charge, int click, decimal roi, string bidType = "custom_bid") =>
        $"{{\"campaignId\":{id},\"campaignName\":\"计划{id}\",\"bidType\":\"{bidType}\",\"displayStatus\":\"start\",\"reportInfoList\":[{{\"charge\":{charge},\"click\":{click},\"roi\":{roi}}}]}}";

    /// <summary>The platform: answers the plan list with the given rows and every pause/delete with ok.</summary>
    private static ChromiumWebBrowser Platform(List<string> scripts, params string[] plans) => new()
    {
        ScriptAnswer = script =>
        {
            // Each script is recorded so tests can read back which requests were sent and in what
            // order.
            scripts.Add(script);
            // The plan list gets the given rows with a matching count; every other request, pause
            // or delete, is answered as ok.
            if (script.Contains("/campaign/horizontal/findPage.json"))
                return $"{{\"info\":{{\"ok\":true}},\"data\":{{\"count\":{plans.Length},\"list\":[{string.Join(",", plans)}]}}}}";
            return "{\"info\":{\"ok\":true}}";
        }
    };

    /// <summary>A shop added through AccountService, with a fresh id (and so an empty plan cache) and its token.</summary>
    private static Account NewShop(List<Account> added)
    {
        // A new Guid in the login name gives a fresh account id on each run; the shop name is
        // numbered by its order among this test's shops.
        var account = new Account { TaobaoAccount = "tb_" + Guid.NewGuid().ToString("N"), ShopName = "店铺" + added.Count };
        new AccountService().AddAccount(account);
        // The token service appends "_1_1_1" to this csrf, which the pause URL assertion below
        // relies on.
        GlobalTokenService.Instance.UpdateToken(account.Id, "csrf-" + account.Id, "lp-1");
        added.Add(account);
        return account;
    }

    /// <summary>
    /// A standard-plan pause task with three conditions: cost above 100, fewer than 50 clicks, ROI
    /// below 1; MinConditionCount 2 is the threshold that Count logic applies.
    /// </summary>
    private static AutoOptimizeScript Script(ConditionLogic logic, params Account[] shops) => new()
    {
        Name = "测试任务",
        PlanType = 1,
        TargetShopIds = shops.Select(s => s.Id).ToList(),
        ConditionLogic = logic,
        MinConditionCount = 2,
        ActionType = OptimizeActionType.Pause,
        Conditions =
        {
            new OptimizeCondition { Field = "Cost", Operator = ">", Value = 100 },
            new OptimizeCondition { Field = "Clicks", Operator = "<", Value = 50 },
            new OptimizeCondition { Field = "ROI", Operator = "<", Value = 1 }
        }
    };

    /// <summary>
    /// Reads the planId of each pause entry from every updatePart.json script, in sending order.
    /// </summary>
    private static List<string> PausedIds(List<string> scripts) => scripts
        .Where(s => s.Contains("/campaign/updatePart.json"))
        .SelectMany(s => Regex.Matches(s, "\"planId\":(\\d+),\"opt\":\"pause\"").Select(m => m.Groups[1].Value))
        .ToList();

    [Fact]
    public async Task ScriptPausesTheMatchingStandardPlansThroughTheShopsOpenBrowser()
    {
        var added = new List<Account>();
        try
        {
            var shop = NewShop(added);
            var scripts = new List<string>();
            var browser = Platform(scripts,
                Plan(101, 200, 10, 0.5m),                      // matches every condition
                Plan(102, 50, 10, 0.5m),                       // cost too low
                Plan(103, 300, 5, 0.2m, bidType: "max_roi"));  // matches, but a smart plan
            var service = new ScriptExecutionService();
            var asked = new List<string>();
            // The provider is asked by shop id; recording the calls shows it is asked once, for
            // the only target shop.
            service.SetBrowserProvider(id => { asked.Add(id); return id == shop.Id ? browser : null; });
            var progress = new List<string>();
            service.ProgressChanged += (_, e) => progress.Add(e.Message);

            var result = await service.ExecuteAsync(Script(ConditionLogic.All, shop));

            Assert.True(result.Success, result.ErrorMessage);
            Assert.Equal("处理了 1 个计划，成功 1 个，失败 0 个", result.Message);
            Assert.Equal(new[] { shop.Id }, asked);
            Assert.Equal(new[] { "101" }, PausedIds(scripts));
            // The pause goes out in the last script, under the shop's suffixed csrf and the search
            // bizCode.
            Assert.Contains($"updatePart.json?csrfId=csrf-{shop.Id}_1_1_1&bizCode=onebpSearch", scripts.Last());
            Assert.Contains("找到 1 个符合条件的计划，正在执行操作...", progress);
        }
        finally { added.ForEach(a => new AccountService().DeleteAccount(a.Id)); }
    }

    [Theory]
    [InlineData(1, 0)]
    [InlineData(7, -6)]
    [InlineData(30, -29)]
    public async Task PlanListIsFetchedForTheScriptsDataDaysEndingToday(int dataDays, int startOffset)
    {
        var added = new List<Account>();
        try
        {
            var shop = NewShop(added);
            var scripts = new List<string>();
            var browser = Platform(scripts, Plan(101, 200, 10, 0.5m));
            var service = new ScriptExecutionService();
            service.SetBrowserProvider(_ => browser);
            var script = Script(ConditionLogic.All, shop);
            script.DataDays = dataDays;

            await service.ExecuteAsync(script);

            var today = DateTime.Today;
            var listScript = scripts.First(s => s.Contains("findPage.json"));
            // The body is a JavaScript double-quoted literal holding JSON; deserializing it as a
            // JSON string unescapes it back to the request text.
            var listRequest = JsonSerializer.Deserialize<string>(Regex.Match(listScript, "xhr\\.send\\((\".*\")\\);").Groups[1].Value)!;
            // The range ends today and spans dataDays days inclusive, so 7 days starts 6 days
            // back; the date pair is followed by true.
            Assert.Contains($"\"{today.AddDays(startOffset):yyyy-MM-dd}\",\"{today:yyyy-MM-dd}\",true", listRequest);
        }
        finally { added.ForEach(a => new AccountService().DeleteAccount(a.Id)); }
    }

    [Fact]
    public async Task ShopWithoutAnOpenBrowserIsReportedAndTheOtherShopStillRuns()
    {
        var added = new List<Account>();
        try
        {
            var closed = NewShop(added);
            var open = NewShop(added);
            var scripts = new List<string>();
            var browser = Platform(scripts, Plan(201, 200, 10, 0.5m));
            var service = new ScriptExecutionService();
            // The first shop gets no browser, so its error names it, while the second shop's plan
            // is still paused.
            service.SetBrowserProvider(id => id == open.Id ? browser : null);

            var result = await service.ExecuteAsync(Script(ConditionLogic.All, closed, open));

            Assert.False(result.Success);
            Assert.Equal($"{closed.ShopName}: 无法获取浏览器实例，请确保该店铺已在无界浏览中打开", result.ErrorMessage);
            // ProcessedCount counts only the open shop's one plan.
            Assert.Equal(1, result.ProcessedCount);
            Assert.Equal(new[] { "201" }, PausedIds(scripts));
        }
        finally { added.ForEach(a => new AccountService().DeleteAccount(a.Id)); }
    }

    [Fact]
    public async Task DeleteAnsweredWithAPageInsteadOfJsonFailsOnlyThatPlan()
    {
        var added = new List<Account>();
        try
        {
            var shop = NewShop(added);
            var scripts = new List<string>();
            var browser = Platform(scripts, Plan(301, 200, 10, 0.5m), Plan(302, 200, 10, 0.5m));
            var platform = browser.ScriptAnswer!;
            var deletes = 0;
            // Wraps the platform so only the second delete gets an HTML login page; the && keeps
            // non-delete scripts from bumping the counter.
            browser.ScriptAnswer = s => s.Contains("/campaign/delete.json") && ++deletes == 2 ? "<html>登录</html>" : platform(s);
            var service = new ScriptExecutionService();
            service.SetBrowserProvider(_ => browser);
            var script = Script(ConditionLogic.All, shop);
            script.ActionType = OptimizeActionType.Delete;

            var result = await service.ExecuteAsync(script);

            // The bad answer fails only the plan of the second delete; the other still counts as a
            // success.
            Assert.Equal("处理了 2 个计划，成功 1 个，失败 1 个", result.Message);
        }
        finally { added.ForEach(a => new AccountService().DeleteAccount(a.Id)); }
    }

    [Theory]
    [InlineData(ConditionLogic.And, "1")]
    [InlineData(ConditionLogic.All, "1")]
    [InlineData(ConditionLogic.Any, "1,2,3")]
    [InlineData(ConditionLogic.Count, "1,2")]
    public async Task EachConditionLogicSelectsItsPlans(ConditionLogic logic, string expected)
    {
        var added = new List<Account>();
        try
        {
            var shop = NewShop(added);
            var scripts = new List<string>();
            var browser = Platform(scripts,
                Plan(1, 200, 10, 0.5m),   // 3 of 3 conditions
                Plan(2, 200, 10, 2m),     // 2 of 3
                Plan(3, 200, 100, 2m),    // 1 of 3
                Plan(4, 50, 100, 2m));    // none
            var service = new ScriptExecutionService();
            service.SetBrowserProvider(_ => browser);

            await service.ExecuteAsync(Script(logic, shop));

            // The plans match 3, 2, 1 and 0 conditions: And and All need all three, Any needs one,
            // and Count needs MinConditionCount, which is 2.
            Assert.Equal(expected.Split(','), PausedIds(scripts));
        }
        finally { added.ForEach(a => new AccountService().DeleteAccount(a.Id)); }
    }

    [Fact]
    public void ScheduledTimeMatchesOnlyTheTickInTheMinuteAfterIt()
    {
        using var scheduler = new ScheduleService();
        var due = DateTime.Today.AddHours(10);
        var script = new AutoOptimizeScript { NextRunTime = due };

        // With the task due at 10:00, ticks 90 and 30 seconds before and after are tried; only the
        // tick 30 seconds after falls in the minute following the due time.
        var matched = new[] { -90, -30, 30, 90 }.Where(s => scheduler.ShouldExecute(script, due.AddSeconds(s)));

        Assert.Equal(new[] { 30 }, matched);
    }
}
