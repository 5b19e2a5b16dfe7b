/*
 * Checks the cache page of the settings window against real files in a shop's cache folder. Plan
 * and crowd-plan caches are written through their services, and the other caches as plain files.
 * GetShopCacheInfos sizes each category, and the browser category has its own sub-items. Selection
 * then drives the counts, the sizes and ClearSelectedCaches, which also lowers the totals held in
 * the info objects. ClearAllCaches removes the rest of the files but keeps the folders.
 */
using PelneFen.Models;
using PelneFen.Services;
using Xunit;

namespace PelneFen.Tests;

public class CacheManagerTests
{
    [Fact]
    public void TheSettingsCachePageSizesEachCacheOfAShopAndClearsOnlyWhatIsSelected()
    {
        var shop = new Account { ShopName = "店铺A" };
        var empty = new Account { ShopName = "新店" };
        var today = DateTime.Today;
        var root = CefSharpService.GetAccountCachePath(shop.Id);
        PlanListApiService.SaveToCache(shop.Id, today, today, new() { new() { PlanId = "101" } });
        DisplayPlanListApiService.SaveToCache(shop.Id, today, today, new() { new() { PlanId = "201" } });
        var files = new Dictionary<string, string>
        {
            ["adunits"] = Path.Combine(root, "adunits", "tab_1_20260401_20260401.json"),
            ["images"] = Path.Combine(root, "images", "sub", "1001.jpg"),
            ["browserCookies"] = Path.Combine(root, "Default", "Cookies"),
            ["browserCache"] = Path.Combine(root, "Cache", "data_0"),
        };
        foreach (var (name, file) in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            // Sizes of 100 plus the name length give each file a distinct size, so a mixed-up
            // category would fail the size asserts.
            File.WriteAllText(file, new string('x', 100 + name.Length));
        }
        long Size(string file) => new FileInfo(file).Length;
        var plansFile = PlanListApiService.GetCacheFilePath(shop.Id, today, today);
        var crowdFile = DisplayPlanListApiService.GetCacheFilePath(shop.Id, today, today);

        // As the settings window loads the cache page for all accounts.
        var service = new CacheManagerService();
        var infos = service.GetShopCacheInfos(new List<Account> { shop, empty });

        // An account with no cache folder still gets an entry, with zero size and no items.
        Assert.Equal((empty.Id, 0L, 0), (infos[1].ShopId, infos[1].TotalSizeBytes, infos[1].CacheItems.Count));
        var info = infos[0];
        var item = info.CacheItems.ToDictionary(i => i.Category);
        // Categories come in a fixed order, and files in nested folders such as images/sub count
        // toward their category.
        Assert.Equal(new[] { "plans", "displayPlans", "adunits", "images", "browser" }, info.CacheItems.Select(i => i.Category));
        Assert.Equal((Size(plansFile), Size(crowdFile), Size(files["adunits"]), Size(files["images"])),
            (item["plans"].SizeBytes, item["displayPlans"].SizeBytes, item["adunits"].SizeBytes, item["images"].SizeBytes));
        var browser = item["browser"].SubItems.ToDictionary(i => i.Category);
        // A browser sub-item with no files, here the GPU cache, reports zero rather than being
        // left out.
        Assert.Equal((Size(files["browserCookies"]), Size(files["browserCache"]), 0L), (browser["browserCookies"].SizeBytes, browser["browserCache"].SizeBytes, browser["browserGpuCache"].SizeBytes));
        Assert.Equal(Size(plansFile) + Size(crowdFile) + files.Values.Sum(Size), CacheManagerService.GetTotalCacheSize(infos));

        // Plans, crowd plans and the page cache chosen; the login cookies and other caches kept.
        item["plans"].IsSelected = item["displayPlans"].IsSelected = browser["browserCache"].IsSelected = true;
        // A selected browser sub-item counts as one selection, just like a top-level category.
        Assert.Equal((3, Size(plansFile) + Size(crowdFile) + Size(files["browserCache"])), (CacheManagerService.GetSelectedCacheCount(infos), CacheManagerService.GetSelectedCacheSize(infos)));
        var expectedFreed = CacheManagerService.GetSelectedCacheSize(infos);
        var rest = info.TotalSizeBytes - expectedFreed;

        Assert.Equal(expectedFreed, service.ClearSelectedCaches(infos));
        Assert.False(File.Exists(plansFile) || File.Exists(crowdFile) || File.Exists(files["browserCache"]));
        Assert.True(File.Exists(files["adunits"]) && File.Exists(files["images"]) && File.Exists(files["browserCookies"]));
        Assert.False(PlanListApiService.IsCacheValid(plansFile).IsValid);
        // Clearing lowers the info's total in place, by exactly the freed bytes.
        Assert.Equal(rest, info.TotalSizeBytes);

        // Fresh infos are needed here, since the earlier ones have already been changed by the
        // first clear.
        Assert.Equal(rest, service.ClearAllCaches(service.GetShopCacheInfos(new List<Account> { shop })));
        Assert.Empty(Directory.GetFiles(root, "*", SearchOption.AllDirectories));
        // Clearing all deletes the files but keeps the folders, such as images.
        Assert.True(Directory.Exists(Path.Combine(root, "images")));
        Assert.Equal(0L, service.GetShopCacheInfo(shop)!.TotalSizeBytes);
    }
}
