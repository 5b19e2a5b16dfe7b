/*
 * Exercises DeliveryTemplateService's five template lookups against a ChromiumWebBrowser whose
 * ScriptAnswer records every script and answers by endpoint path. Chosen templates are then fed
 * into StandardPlanCreateService. Each test makes fresh accounts with NewAccount, so its tokens
 * never clash in the shared GlobalTokenService. AllMethods lets the failure test run the same
 * checks over every lookup, and requests are inspected as raw script text in call order.
 */
using CefSharp.Wpf;
using PelneFen.Services;
using Xunit;
using Svc = PelneFen.Services.DeliveryTemplateService;

namespace PelneFen.Tests;

public class DeliveryTemplateServiceTests
{
    /// <summary>
    /// A random GUID keeps each account apart in the process-wide token store. Without a token, the
    /// lookups must fail before anything is sent.
    /// </summary>
    private static string NewAccount(bool withToken)
    {
        var accountId = Guid.NewGuid().ToString("N");
        // The request checks later look for this csrf-<id> value and the login point lp-1.
        if (withToken) GlobalTokenService.Instance.UpdateToken(accountId, "csrf-" + accountId, "lp-1");
        return accountId;
    }

    /// <summary>
    /// Wraps a list in the success envelope; count is always 1, whatever the list holds.
    /// </summary>
    private static string Ok(string list) => "{\"info\":{\"ok\":true},\"data\":{\"list\":" + list + ",\"count\":1}}";

    /// <summary>The platform: answers each template endpoint with its list; the plan endpoint with ok.</summary>
    private static ChromiumWebBrowser Platform(List<string> scripts) => new()
    {
        ScriptAnswer = script =>
        {
            scripts.Add(script);
            // Matching is by substring of the whole script, so area and time endpoints differ by
            // their folder even where the file name, such as findSuggestList.json, is the same.
            if (script.Contains("/template/area/findList.json"))
                return Ok("[{\"templateId\":\"11\",\"templateName\":\"江浙沪\",\"templateValue\":\"310000,320000\",\"recType\":\"\"}]");
            if (script.Contains("/template/area/findAllArea.json"))
                return Ok("[{\"id\":110000,\"name\":\"北京\",\"cities\":[{\"id\":110100,\"name\":\"北京市\"}]}]");
            if (script.Contains("/template/area/findSuggestList.json"))
                return Ok("[{\"cateName\":\"女装\",\"templates\":[{\"templateName\":\"高转化地域\",\"recType\":\"系统推荐\",\"templateValue\":\"[440000,330000]\"}]}]");
            if (script.Contains("/template/time/findList.json"))
                return Ok("[{\"templateId\":\"21\",\"templateName\":\"夜间\",\"templateValue\":\"[{\\\"dayOfWeek\\\":2,\\\"timeSpanList\\\":[{\\\"time\\\":\\\"20:00-24:00\\\"}]}]\"}]");
            if (script.Contains("/template/time/findSuggestList.json"))
                return Ok("[{\"cateName\":\"女装\",\"templates\":[{\"templateName\":\"早间低价\",\"recType\":\"行业\",\"templateValue\":\"[{\\\"dayOfWeek\\\":1,\\\"timeSpanList\\\":[{\\\"time\\\":\\\"00:00-08:00\\\",\\\"discount\\\":\\\"30\\\"}]}]\"}]}]");
            // Any other script, the plan creation included, gets a bare ok.
            return "{\"info\":{\"ok\":true}}";
        }
    };

    /// <summary>
    /// Each entry calls one lookup and reduces its result to success, message and list length, so a
    /// single loop can compare them all.
    /// </summary>
    private static readonly Func<Svc, string, ChromiumWebBrowser, Task<(bool Success, string Message, int Count)>>[] AllMethods =
    {
        async (s, a, b) => { var r = await s.GetAreaTemplatesAsync(a, b, Svc.BizCodeType.OnebpSearch); return (r.Success, r.Message, r.Data.Count); },
        async (s, a, b) => { var r = await s.GetAllAreasAsync(a, b, Svc.BizCodeType.OnebpSearch); return (r.Success, r.Message, r.Data.Count); },
        async (s, a, b) => { var r = await s.GetSuggestAreaTemplatesAsync(a, b, Svc.BizCodeType.OnebpSearch); return (r.Success, r.Message, r.Data.Count); },
        async (s, a, b) => { var r = await s.GetTimeTemplatesAsync(a, b, Svc.BizCodeType.OnebpSearch, Svc.TimeConfigType.Time); return (r.Success, r.Message, r.Data.Count); },
        async (s, a, b) => { var r = await s.GetSuggestTimeTemplatesAsync(a, b, Svc.BizCodeType.OnebpSearch, Svc.TimeConfigType.Discount); return (r.Success, r.Message, r.Data.Count); },
    };

    [Fact]
    public async Task ChosenShopAreaAndSuggestedTimeTemplatesReachTheStandardPlanRequest()
    {
        var accountId = NewAccount(withToken: true);
        var scripts = new List<string>();
        var browser = Platform(scripts);
        var service = new Svc();

        var areas = await service.GetAreaTemplatesAsync(accountId, browser, Svc.BizCodeType.OnebpSearch);
        var times = await service.GetSuggestTimeTemplatesAsync(accountId, browser, Svc.BizCodeType.OnebpSearch, Svc.TimeConfigType.Discount);
        Assert.True(areas.Success && times.Success);
        // ToString returns the template's name.
        Assert.Equal("江浙沪", areas.Data[0].ToString());
        // The csrf in both query string and body carries the suffix _1_1_1 after the stored token,
        // and the body also names the biz code and timeConfigType discount.
        Assert.Contains($"findSuggestList.json?csrfId=csrf-{accountId}_1_1_1&bizCode=onebpSearch", scripts[1]);
        Assert.Contains($"{{\"bizCode\":\"onebpSearch\",\"csrfId\":\"csrf-{accountId}_1_1_1\",\"loginPointId\":\"lp-1\",\"timeConfigType\":\"discount\"}}", scripts[1]);

        // As the standard dialog's GetCreateConfigs takes them.
        var create = await new StandardPlanCreateService().CreatePlanAsync(accountId, browser, new StandardPlanCreateService.CreatePlanConfig
        {
            CampaignName = "计划A",
            AreaIds = areas.Data[0].GetAreaIds(),
            TimeConfig = StandardPlanCreateService.ParseTimeConfigFromTemplate(times.Data[0].Templates[0].TemplateValue)
        });

        Assert.True(create.Success);
        // GetAreaIds splits the comma list 310000,320000, and the plan sends each id as a string.
        Assert.Contains("\"launchAreaStrList\":[\"310000\",\"320000\"]", scripts[2]);
        // The suggested template's day 1 span with discount 30 is carried into the plan unchanged.
        Assert.Contains("\"launchPeriodList\":[{\"dayOfWeek\":1,\"timeSpanList\":[{\"time\":\"00:00-08:00\",\"discount\":\"30\"}]}]", scripts[2]);
    }

    [Fact]
    public async Task AllAreasSuggestedAreasAndShopTimeTemplatesAreParsed()
    {
        var accountId = NewAccount(withToken: true);
        var scripts = new List<string>();
        var browser = Platform(scripts);
        var service = new Svc();

        var provinces = await service.GetAllAreasAsync(accountId, browser, Svc.BizCodeType.OnebpSearch);
        // Cities is nullable, hence the !; here it holds one city.
        Assert.Equal((110000, "北京", 110100), (provinces.Data[0].Id, provinces.Data[0].Name, provinces.Data[0].Cities![0].Id));

        var suggest = await service.GetSuggestAreaTemplatesAsync(accountId, browser, Svc.BizCodeType.OnebpSearch);
        Assert.Equal("女装", suggest.Data[0].CateName);
        // The bracketed value [440000,330000] parses to the same kind of int list as the comma
        // form of the shop template.
        Assert.Equal(new List<int> { 440000, 330000 }, suggest.Data[0].Templates[0].GetAreaIds());

        // Smart-plan spans carry no discount: the day keeps DayTimeConfig's default "100".
        var time = await service.GetTimeTemplatesAsync(accountId, browser, Svc.BizCodeType.OnebpSearch, Svc.TimeConfigType.Time);
        // TimeConfigType.Time sends timeConfigType "time"; this is scripts[2] because two lookups
        // came first.
        Assert.Contains("\"timeConfigType\":\"time\"", scripts[2]);
        // GetTimeConfig can return null, hence the !; this template yields exactly one day.
        var day = Assert.Single(time.Data[0].GetTimeConfig()!);
        Assert.Equal((2, "20:00-24:00", "100"), (day.DayOfWeek, day.TimeSpanList[0].Time, day.TimeSpanList[0].Discount));
        Assert.Equal("夜间", time.Data[0].ToString());
    }

    [Fact]
    public async Task PlatformRefusalAndMissingLoginFailEveryMethodWithAnEmptyList()
    {
        var service = new Svc();
        // Every call made through this browser gets the same refusal.
        var refusing = new ChromiumWebBrowser { ScriptAnswer = _ => "{\"info\":{\"ok\":false,\"message\":\"权限不足\"}}" };
        var tokenless = new List<string>();
        // Records anything sent, so the final check can prove that tokenless calls never reach the
        // browser.
        var untouched = new ChromiumWebBrowser { ScriptAnswer = s => { tokenless.Add(s); return "{}"; } };

        foreach (var method in AllMethods)
        {
            var refused = await method(service, NewAccount(withToken: true), refusing);
            // Data stays an empty list rather than null, since its Count is read.
            Assert.Equal((false, "API返回错误: 权限不足", 0), refused);

            var noLogin = await method(service, NewAccount(withToken: false), untouched);
            Assert.False(noLogin.Success);
            // Checked with StartsWith, since the message may carry more text after this prefix.
            Assert.StartsWith("未获取到登录凭证", noLogin.Message);
            Assert.Equal(0, noLogin.Count);
        }
        Assert.Empty(tokenless);
    }
}
