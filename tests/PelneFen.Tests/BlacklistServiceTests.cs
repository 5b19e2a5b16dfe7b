/*
 * Checks a shop's blacklist, which is stored per account. It covers the batch add from the ad-unit
 * view, the counts and search used by the blacklist window, removal and clearing, and refusal to
 * overwrite a file it cannot read. A fresh instance after each change shows the change was written
 * to disk.
 */
using PelneFen.Services;
using Xunit;

namespace PelneFen.Tests;

public class BlacklistServiceTests
{
    [Fact]
    public void ItemsBlacklistedByTheAdUnitViewAreCountedFoundAndRemovedByTheWindow()
    {
        var shop = Guid.NewGuid().ToString("N");
        var other = Guid.NewGuid().ToString("N");

        // AdUnitView "删除并拉黑": (item id, product name, plan name); a repeated id is added once.
        var added = new BlacklistService(shop).AddToBlacklistBatch(new List<(long, string, string?)>
        {
            (1001, "红色连衣裙", "计划A"), (1002, "蓝色衬衫", "计划A"), (2003, "红色围巾", "计划B"), (1001, "红色连衣裙", "计划B")
        });
        // The repeated 1001 is counted once, so three of the four entries are added.
        Assert.Equal(3, added);

        // The window: counts per shop, search by title (any case) or id, remove selected, clear.
        var counts = BlacklistService.GetAllShopBlacklistCounts(new List<string> { shop, other });
        // A shop with no blacklist file counts as zero, not missing.
        Assert.Equal((3, 0), (counts[shop], counts[other]));

        var window = new BlacklistService(shop);
        Assert.Equal(new long[] { 1001, 2003 }, window.SearchBlacklist("红色").Select(i => i.ItemId).OrderBy(i => i));
        // Search matches ids as substrings too: 200 hits 2003 only, while 1002 does not contain
        // it.
        Assert.Equal(2003, Assert.Single(window.SearchBlacklist("200")).ItemId);
        // A whitespace-only query returns every item.
        Assert.Equal(3, window.SearchBlacklist(" ").Count);
        Assert.Equal("计划A", window.SearchBlacklist("1002")[0].AddedFrom);

        // The unknown id 9999 is ignored, so only one removal is counted.
        Assert.Equal(1, window.RemoveFromBlacklistBatch(new List<long> { 1002, 9999 }));
        Assert.False(new BlacklistService(shop).IsBlacklisted(1002));
        Assert.Equal(new long[] { 1001, 2003 }, new BlacklistService(shop).GetBlacklistedIds().OrderBy(i => i));

        window.ClearBlacklist();
        Assert.Equal(0, BlacklistService.GetAllShopBlacklistCounts(new List<string> { shop })[shop]);
    }

    [Fact]
    public void UnreadableBlacklistFileIsNotOverwrittenByTheNextAdd()
    {
        var shop = Guid.NewGuid().ToString("N");
        var path = Path.Combine(CefSharpService.GetAccountCachePath(shop), "blacklist.json");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Truncated JSON stands for a damaged file.
        File.WriteAllText(path, "{\"Items\":[{\"ItemId\":1001,");

        Assert.ThrowsAny<Exception>(() => new BlacklistService(shop).AddToBlacklist(1002, "蓝色衬衫"));
        // The add throws and leaves the damaged bytes in place instead of writing a list that has
        // only the new item.
        Assert.Equal("{\"Items\":[{\"ItemId\":1001,", File.ReadAllText(path));
    }
}
