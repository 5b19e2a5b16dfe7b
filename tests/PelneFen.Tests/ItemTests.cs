/*
 * Checks AllItemService paging and caching, and ItemInfoService batching, through handlers that
 * read each request body and answer with records built by Item. The handlers record bodies or id
 * lists in call order, so the tests can check page offsets, page sizes and token fields. The last
 * test changes the handler's state between calls to show which failures lose one page and which
 * fail the whole call.
 */
using System.Text.Json;
using PelneFen.Services;
using Xunit;

namespace PelneFen.Tests;

public class ItemTests
{
    /// <summary>
    /// One item record; price 12900, bidCount 3 and one show tag give the parse checks exact values
    /// to compare.
    /// </summary>
    private static string Item(long id, string title = "连衣裙") =>
        $$"""{"itemId":{{id}},"title":"{{title}}","price":12900,"linkUrl":"https://item.taobao.com/item.htm?id={{id}}","categoryLevel1":"女装","bidCount":3,"status":1,"shopName":"店","showTagList":[{"code":"hot","name":"热销"}]}""";

    [Fact]
    public async Task AllItemsOfTheShopComeFromEveryPageByStartRowWithAFailedPageRetriedAndAreCached()
    {
        var bodies = new List<JsonElement>();
        var (accountId, browser) = Platform.LoggedInShop(script =>
        {
            Assert.Contains("/material/item/findPage.json?csrfId=", Platform.Url(script));
            var body = Platform.Body(script);
            bodies.Add(body);
            // startRow 0 returns 1001 and 1002 of 41; the second call gets an empty page, and any
            // later call gets 1002 and 1003.
            return body.GetProperty("startRow").GetInt32() == 0 ? Platform.Ok("{\"count\":41,\"list\":[" + Item(1001) + "," + Item(1002) + "]}")
                : bodies.Count == 2 ? Platform.Ok("{\"count\":41,\"list\":[]}")
                : Platform.Ok("{\"count\":41,\"list\":[" + Item(1002) + "," + Item(1003, "半身裙") + "]}");
        });

        // As the shop menu's "all item ids" calls it.
        var result = await new AllItemService().GetAllItemIdsAsync(accountId, browser, new Steps(), CancellationToken.None);

        Assert.True(result.Success, result.Message);
        // With page size 40 over 41 items the offsets are 0 and 40; the empty page at 40 is asked
        // again, hence 0, 40, 40.
        Assert.Equal(new[] { 0, 40, 40 }, bodies.Select(b => b.GetProperty("startRow").GetInt32()));
        Assert.Equal((40, "onebpSearch", Platform.Csrf(accountId), Platform.LoginPoint(accountId)),
            (bodies[0].GetProperty("pageSize").GetInt32(), bodies[0].Str("bizCode"), bodies[0].Str("csrfId"), bodies[0].Str("loginPointId")));
        Assert.Equal((41, "成功获取 3 个商品ID"), (result.TotalCount, result.Message));
        // ItemIds drops the repeated 1002, while Items keeps all four records; the message counts
        // the 3 ids.
        Assert.Equal(new long[] { 1001, 1002, 1003 }, result.ItemIds);
        Assert.Equal(4, result.Items.Count);
        var item = result.Items[3];
        Assert.Equal((1003L, "半身裙", 12900L, "女装", 3, "热销"), (item.ItemId, item.Title, item.Price, item.CategoryLevel1, item.BidCount, item.ShowTagList![0].Name));

        // The ids are cached per account, with UpdatedAt set to the time they were saved.
        var cached = AllItemService.LoadFromCache(accountId);
        Assert.Equal(new long[] { 1001, 1002, 1003 }, cached!.Value.Items);
        Assert.True(DateTime.Now - cached.Value.UpdatedAt < TimeSpan.FromMinutes(1));
    }

    [Fact]
    public async Task ItemDetailsAreAskedForFortyIdsAPageAndTheirFieldsParsed()
    {
        var requested = new List<List<string>>();
        JsonElement first = default;
        var (accountId, browser) = Platform.LoggedInShop(script =>
        {
            var body = Platform.Body(script);
            // Only the first request body is kept, for the token field checks.
            if (requested.Count == 0) first = body;
            var ids = body.GetProperty("itemIdList").EnumerateArray().Select(i => i.GetString()!).ToList();
            requested.Add(ids);
            // Answers with one item for each requested id, titled 商品 plus the id.
            return Platform.Ok($"{{\"count\":{ids.Count},\"list\":[" + string.Join(",", ids.Select(i => Item(long.Parse(i), "商品" + i))) + "]}");
        });
        // 41 ids make one page of 40 and one page of 1.
        var ids = Enumerable.Range(1, 41).Select(i => 5000L + i).ToList();

        var result = await new ItemInfoService().GetItemInfoAsync(accountId, browser, ids, new Steps());

        Assert.True(result.Success, result.Message);
        Assert.Equal(new[] { 40, 1 }, requested.Select(r => r.Count));
        // This service sends the login point as _loginPointId and the biz code as queryScene.
        Assert.Equal((Platform.Csrf(accountId), Platform.LoginPoint(accountId), "onebpSearch"), (first.Str("csrfId"), first.Str("_loginPointId"), first.Str("queryScene")));
        // Ids are sent as strings, in the order given.
        Assert.Equal(ids.Select(i => i.ToString()), requested.SelectMany(r => r));
        Assert.Equal(ids, result.Items.Select(i => i.ItemId));
        Assert.Equal(("商品5041", 12900L, "https://item.taobao.com/item.htm?id=5041"), (result.Items[40].Title, result.Items[40].Price, result.Items[40].LinkUrl));
        Assert.Equal("获取成功，共 41 个商品信息", result.Message);
        // The single lookup for 5001 goes through the same handler.
        Assert.Equal("商品5001", (await new ItemInfoService().GetSingleItemInfoAsync(accountId, browser, 5001))!.Title);
    }

    [Fact]
    public async Task AFailedDetailPageIsSkippedAndOnlyNoItemsAtAllIsAFailure()
    {
        // calls counts every request; loginPageAt picks one call to answer with HTML, and
        // refuseAll refuses all calls.
        var calls = 0;
        var refuseAll = false;
        var loginPageAt = -1;
        var (accountId, browser) = Platform.LoggedInShop(script =>
        {
            calls++;
            if (calls == loginPageAt) return "<html>登录</html>";
            // The very first request of the test is refused.
            if (refuseAll || calls == 1) return Platform.Refused("限流");
            var ids = Platform.Body(script).GetProperty("itemIdList").EnumerateArray().Select(i => long.Parse(i.GetString()!));
            return Platform.Ok("{\"count\":1,\"list\":[" + string.Join(",", ids.Select(i => Item(i))) + "]}");
        });
        var service = new ItemInfoService();

        var empty = await service.GetItemInfoAsync(accountId, browser, new List<long>());
        // An empty id list fails without sending any request, so calls stays 0.
        Assert.Equal((false, "商品ID列表为空", 0), (empty.Success, empty.Message, calls));

        var partly = await service.GetItemInfoAsync(accountId, browser, Enumerable.Range(1, 41).Select(i => (long)i).ToList());
        Assert.True(partly.Success);
        // The refused first page of 40 is skipped, leaving only id 41 from the second page.
        Assert.Equal(new long[] { 41 }, partly.Items.Select(i => i.ItemId));

        // A login page instead of JSON loses only its own page.
        loginPageAt = calls + 2;
        // The target is the second request of this call, so ids 1 to 40 survive and 41 is lost.
        var loggedOut = await service.GetItemInfoAsync(accountId, browser, Enumerable.Range(1, 41).Select(i => (long)i).ToList());
        Assert.Equal(Enumerable.Range(1, 40).Select(i => (long)i), loggedOut.Items.Select(i => i.ItemId));

        refuseAll = true;
        // With every page refused no items remain, and only then does the result fail.
        var none = await service.GetItemInfoAsync(accountId, browser, new List<long> { 1 });
        Assert.Equal((false, 0), (none.Success, none.Items.Count));
    }
}
