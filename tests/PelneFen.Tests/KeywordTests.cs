/*
 * Tests BatchAddKeywordsService end to end against a scripted shop whose browser answers two kinds
 * of request: the keyword suggestion list, answered by queryScene, and the add call, which by
 * default echoes back each word it was sent. Every request body is recorded in the test's lists.
 * The tests can therefore check the service's totals and also exactly what it sent, including
 * which suggestion scenes were asked and how often. The last test calls KeywordSuggestService
 * directly to show the refusal and the word count behind the batch outcome.
 */
using System.Text.Json;
using PelneFen.Services;
using Xunit;
using static PelneFen.Services.BatchAddKeywordsService;

namespace PelneFen.Tests;

public class KeywordTests
{
    /// <summary>
    /// The platform: suggestions per query scene, and the add endpoint answering with what it
    /// added, or with <paramref name="addAnswer"/> when given.
    /// </summary>
    private static (string AccountId, CefSharp.Wpf.ChromiumWebBrowser Browser) Shop(List<JsonElement> suggests, List<JsonElement> adds, Func<JsonElement, string?>? addAnswer = null) =>
        Platform.LoggedInShop(script =>
        {
            // Requests are told apart by URL. The suggest path gets an answer chosen by scene, and
            // anything else is treated as the add call.
            var body = Platform.Body(script);
            if (Platform.Url(script).Contains("/bidword/suggest/kr/list.json"))
            {
                suggests.Add(body);
                // Only the overall and flow scenes have suggestions, and any other scene, such as
                // the one behind KeywordType.Mta, is refused. The flow list opens with an empty
                // word, so its count of 3 is one more than its usable words.
                return body.Str("queryScene") switch
                {
                    "kr_new_overall" => Platform.Ok("{\"count\":2,\"list\":[{\"word\":\"连衣裙\",\"searchIndex\":900},{\"word\":\"夏季连衣裙\"}]}"),
                    "kr_new_flow" => Platform.Ok("{\"count\":3,\"list\":[{\"word\":\"\"},{\"word\":\"碎花裙\"},{\"word\":\"长裙\"}]}"),
                    _ => Platform.Refused("无推荐")
                };
            }
            adds.Add(body);
            var words = body.GetProperty("wordList").EnumerateArray().ToList();
            // A null from addAnswer falls through to the default success answer. That answer
            // reports one added row per submitted word, numbered 1, 2, 3 in order.
            return addAnswer?.Invoke(body) ?? Platform.Ok($"{{\"count\":{words.Count},\"list\":[" + string.Join(",", words.Select((w, i) =>
                $"{{\"campaignId\":{w.Str("campaignId")},\"adgroupId\":{w.Str("adgroupId")},\"word\":\"{w.Str("word")}\",\"bidwordId\":{i + 1}}}")) + "]}");
        });

    /// <summary>
    /// Every unit shares campaign 501 and material 7001, so suggestions fetched for one unit hold
    /// for all of them.
    /// </summary>
    private static List<AdUnitInfo> Units(params string[] adgroupIds) =>
        adgroupIds.Select(a => new AdUnitInfo { CampaignId = "501", CampaignName = "计划A", AdgroupId = a, MaterialId = 7001, ProductName = "裙子" }).ToList();

    [Fact]
    public async Task SuggestedKeywordsOfTheChosenTypesAreAddedToEveryUnitWithTheSuggestionsFetchedOncePerItem()
    {
        var suggests = new List<JsonElement>();
        var adds = new List<JsonElement>();
        var (accountId, browser) = Shop(suggests, adds);

        // As the batch keywords dialog builds it for a standard plan with two types ticked.
        var config = new BatchKeywordsConfig { PlanType = 1, BidPrice = 0.3, KeywordCount = 3, MatchScope = 4, UseSystemRecommend = true };
        config.KeywordTypes.Add(KeywordSuggestService.KeywordType.Overall);
        config.KeywordTypes.Add(KeywordSuggestService.KeywordType.Flow);
        // Worked case: overall gives two words, and flow gives an empty word and two more.
        // Dropping the empty one and keeping KeywordCount 3 leaves the two overall words plus the
        // first flow word, sent to each of the two units for 6 keywords added.
        var result = await new BatchAddKeywordsService().ExecuteAsync(accountId, browser, Units("801", "802"), config, new Steps(), CancellationToken.None);

        Assert.True(result.Success, result.Message);
        Assert.Equal((2, 2, 0, 6, 0), (result.TotalUnits, result.SuccessUnits, result.FailedUnits, result.TotalKeywordsAdded, result.TotalKeywordsFailed));
        Assert.Equal("完成：成功 2 个单元，添加 6 个关键词", result.Message);

        // Two units and two types make two suggest calls, one per type in the order ticked, not
        // repeated for the second unit.
        Assert.Equal(new[] { "kr_new_overall", "kr_new_flow" }, suggests.Select(s => s.Str("queryScene")));
        Assert.Equal(("7001", "501", Platform.Csrf(accountId), Platform.LoginPoint(accountId)),
            (suggests[0].Str("materialId"), suggests[0].Str("campaignId"), suggests[0].Str("csrfId"), suggests[0].Str("_loginPointId")));

        Assert.Equal(2, adds.Count);
        // The suggest body names the login point "_loginPointId", while the add body uses
        // "loginPointId".
        Assert.Equal((Platform.Csrf(accountId), Platform.LoginPoint(accountId)), (adds[0].Str("csrfId"), adds[0].Str("loginPointId")));
        // Adds go out in unit order, one request per unit. BidPrice 0.3 is sent as "0.30" and
        // MatchScope 4 as 4 on every word.
        foreach (var (add, adgroup) in adds.Zip(new[] { "801", "802" }))
            Assert.Equal(new[] { "501 连衣裙", "501 夏季连衣裙", "501 碎花裙" }.Select(w => $"{w} {adgroup} 0.30 4"),
                add.GetProperty("wordList").EnumerateArray().Select(w => $"{w.Str("campaignId")} {w.Str("word")} {w.Str("adgroupId")} {w.Str("price")} {w.Str("matchScope")}"));
    }

    [Fact]
    public async Task SmartPlanKeywordsGoWithoutPriceAndARefusedUnitIsCountedAsFailedWithItsKeywords()
    {
        var suggests = new List<JsonElement>();
        var adds = new List<JsonElement>();
        // Only the add for adgroup 802 is refused; the answer for 801 falls back to the default
        // echo.
        var (accountId, browser) = Shop(suggests, adds,
            body => body.GetProperty("wordList")[0].Str("adgroupId") == "802" ? Platform.Refused("单元已删除") : null);

        var config = new BatchKeywordsConfig { PlanType = 2, BidPrice = null, KeywordCount = 2, UseSystemRecommend = false, ManualKeywords = new() { "a", "b", "c" } };
        // No Steps or cancellation token are passed, so both parameters are optional.
        var result = await new BatchAddKeywordsService().ExecuteAsync(accountId, browser, Units("801", "802"), config);

        Assert.False(result.Success);
        Assert.Empty(suggests);
        // The refused unit counts both its keywords as failed, and a single failed unit makes the
        // whole result unsuccessful.
        Assert.Equal((1, 1, 2, 2), (result.SuccessUnits, result.FailedUnits, result.TotalKeywordsAdded, result.TotalKeywordsFailed));
        Assert.Equal(("单元已删除", 0, 2), (result.UnitResults[1].Message, result.UnitResults[1].AddedCount, result.UnitResults[1].FailedCount));
        // With system suggestions off, the manual list is cut to KeywordCount, so a, b, c becomes
        // a, b.
        Assert.Equal(new[] { "a", "b" }, adds[0].GetProperty("wordList").EnumerateArray().Select(w => w.Str("word")));
        // A smart plan (PlanType 2) sends price as an explicit JSON null rather than leaving it
        // out.
        Assert.Equal(JsonValueKind.Null, adds[0].GetProperty("wordList")[0].GetProperty("price").ValueKind);
    }

    [Fact]
    public async Task AnItemWithoutSuggestionsAddsNothingAndIsAskedAgainForTheNextUnit()
    {
        var suggests = new List<JsonElement>();
        var adds = new List<JsonElement>();
        var (accountId, browser) = Shop(suggests, adds);

        var config = new BatchKeywordsConfig { KeywordTypes = new() { KeywordSuggestService.KeywordType.Mta } };
        var result = await new BatchAddKeywordsService().ExecuteAsync(accountId, browser, Units("801", "802"), config);

        Assert.True(result.Success);
        // Unlike the per-type reuse in the first test, a refused scene is asked again for each
        // unit: two units make two calls.
        Assert.Equal((0, 2), (result.TotalKeywordsAdded, suggests.Count));
        // A unit with nothing to add still succeeds, with the no-keywords message, and no add
        // request is sent for it.
        Assert.All(result.UnitResults, u => Assert.Equal((true, "没有可添加的关键词"), (u.Success, u.Message)));
        Assert.Empty(adds);

        var refused = await new KeywordSuggestService().GetKeywordsAsync(accountId, browser, 7001, "501", KeywordSuggestService.KeywordType.Mta);
        Assert.Equal((false, "无推荐"), (refused.Success, refused.Message));
        var flow = await new KeywordSuggestService().GetKeywordsAsync(accountId, browser, 7001, "501", KeywordSuggestService.KeywordType.Flow);
        // TotalCount comes from the answer's count, 3. The message counts only the usable words,
        // 2, once the empty word is dropped.
        Assert.Equal((true, 3, "获取成功，共 2 个关键词"), (flow.Success, flow.TotalCount, flow.Message));
    }
}
