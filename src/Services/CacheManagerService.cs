/*
 * Measures and clears the on-disk cache of each shop account, whose root folder comes from
 * CefSharpService.GetAccountCachePath. GetShopCacheInfo builds a tree of CacheItemInfo entries:
 * one per app data category folder, plus a browser parent whose children map to fixed paths inside
 * the browser profile. ClearSelectedCaches walks that tree, deletes what the IsSelected flags
 * pick, zeroes the sizes of cleared items and recomputes parent and shop totals. The static
 * helpers total the same selection without touching disk. Individual I/O errors are swallowed
 * throughout, so a failure shows up only as lower or unchanged byte counts.
 */
using System.Text.Json;
using PelneFen.Models;

namespace PelneFen.Services;

public class CacheManagerService
{
    /// <summary>
    /// Keys are folder names under the account cache root and are also stored as each item's
    /// Category; values are display names.
    /// </summary>
    private static readonly Dictionary<string, string> CacheCategories = new Dictionary<string, string>
    {
        { "plans", "计划列表缓存" },
        { "displayPlans", "人群定向缓存" },
        { "adunits", "推广单元缓存" },
        { "images", "图片缓存" }
    };
    
    /// <summary>
    /// Each key becomes a sub-item's Category and is how ClearBrowserCacheSubItem looks the
    /// relative path up again. Some entries, such as Default/Cookies, are single files rather than
    /// folders.
    /// </summary>
    private static readonly Dictionary<string, (string DisplayName, string RelativePath, string Description)> BrowserCacheSubItems = new()
    {
        { "browserCookies", ("Cookies", "Default/Cookies", "登录凭证，建议保留") },
        { "browserCookiesJournal", ("Cookies-journal", "Default/Cookies-journal", "Cookies日志文件") },
        { "browserCache", ("页面缓存", "Cache", "网页资源缓存") },
        { "browserCodeCache", ("代码缓存", "Code Cache", "JavaScript等代码缓存") },
        { "browserGpuCache", ("GPU缓存", "GPUCache", "图形渲染缓存") },
        { "browserShaderCache", ("着色器缓存", "ShaderCache", "WebGL着色器缓存") },
        { "browserLocalStorage", ("本地存储", "Default/Local Storage/leveldb", "localStorage数据") },
        { "browserSessionStorage", ("会话存储", "Default/Session Storage", "sessionStorage数据") },
        { "browserIndexedDB", ("IndexedDB", "Default/IndexedDB", "IndexedDB数据库") },
        { "browserFileSystem", ("文件系统", "Default/File System", "文件系统存储") }
    };
    
    public List<ShopCacheInfo> GetShopCacheInfos(List<Account> accounts)
    {
        var result = new List<ShopCacheInfo>();
        
        foreach (var account in accounts)
        {
            var cacheInfo = GetShopCacheInfo(account);
            if (cacheInfo != null)
            {
                result.Add(cacheInfo);
            }
        }
        
        return result;
    }
    
    public ShopCacheInfo? GetShopCacheInfo(Account account)
    {
        var cachePath = CefSharpService.GetAccountCachePath(account.Id);
        // A missing cache folder still produces an entry with zero size and no items, so the shop
        // stays in the list.
        if (string.IsNullOrEmpty(cachePath) || !Directory.Exists(cachePath))
        {
            return new ShopCacheInfo
            {
                ShopId = account.Id,
                ShopName = account.ShopName,
                CachePath = cachePath,
                TotalSizeBytes = 0
            };
        }
        
        var shopInfo = new ShopCacheInfo
        {
            ShopId = account.Id,
            ShopName = account.ShopName,
            CachePath = cachePath
        };
        
        foreach (var category in CacheCategories)
        {
            var categoryPath = Path.Combine(cachePath, category.Key);
            // A category folder that does not exist counts as 0 bytes.
            var size = CalculateDirectorySize(categoryPath);
            
            shopInfo.CacheItems.Add(new CacheItemInfo
            {
                Name = category.Value,
                Path = categoryPath,
                Category = category.Key,
                SizeBytes = size,
                IsCategory = true
            });
        }
        
        var browserCacheItem = CreateBrowserCacheItem(cachePath);
        shopInfo.CacheItems.Add(browserCacheItem);
        
        shopInfo.UpdateTotalSize();
        
        return shopInfo;
    }
    
    /// <summary>
    /// Every child stores the account root as its Path and its key as Category; clearing resolves
    /// the real location from the key, not from Path.
    /// </summary>
    private CacheItemInfo CreateBrowserCacheItem(string cachePath)
    {
        var browserItem = new CacheItemInfo
        {
            Name = "浏览器缓存",
            Path = cachePath,
            Category = "browser",
            IsCategory = true,
            IsBrowserCacheParent = true,
            IsExpanded = false
        };
        
        long totalBrowserSize = 0;
        
        foreach (var subType in BrowserCacheSubItems)
        {
            var itemPath = Path.Combine(cachePath, subType.Value.RelativePath);
            var size = CalculatePathSize(itemPath);
            // The parent size is the sum of its children; for example, Cookies 40960 plus Cache
            // 1048576, with the rest empty, gives 1089536.
            totalBrowserSize += size;
            
            browserItem.SubItems.Add(new CacheItemInfo
            {
                Name = subType.Value.DisplayName,
                Path = cachePath,
                Category = subType.Key,
                SizeBytes = size,
                IsCategory = true,
                Parent = browserItem
            });
        }
        
        browserItem.SizeBytes = totalBrowserSize;
        
        return browserItem;
    }
    
    private long CalculatePathSize(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return 0;
        }
        
        // Single-file entries are measured directly; anything else goes to the directory scan,
        // which returns 0 for a missing path.
        if (File.Exists(path))
        {
            try
            {
                var file = new FileInfo(path);
                return file.Length;
            }
            catch
            {
                return 0;
            }
        }
        
        return CalculateDirectorySize(path);
    }
    
    public long CalculateDirectorySize(string path)
    {
        if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
        {
            return 0;
        }
        
        long totalSize = 0;
        
        try
        {
            var dirInfo = new DirectoryInfo(path);
            
            // GetFiles collects the whole tree before summing. If that call throws, for example on
            // a folder that cannot be read, the result stays 0 rather than a partial sum.
            foreach (var file in dirInfo.GetFiles("*", SearchOption.AllDirectories))
            {
                try
                {
                    totalSize += file.Length;
                }
                catch
                {
                }
            }
        }
        catch (Exception ex)
        {
        }
        
        return totalSize;
    }
    
    public long ClearSelectedCaches(List<ShopCacheInfo> shopCaches)
    {
        long totalFreed = 0;
        
        foreach (var shop in shopCaches)
        {
            foreach (var cacheItem in shop.CacheItems)
            {
                // The browser parent's own IsSelected is not read; only its selected children are
                // cleared, each by its own relative path.
                if (cacheItem.IsBrowserCacheParent)
                {
                    foreach (var subItem in cacheItem.SubItems.Where(s => s.IsSelected))
                    {
                        try
                        {
                            var freed = ClearBrowserCacheSubItem(cacheItem.Path, subItem.Category);
                            totalFreed += freed;
                            subItem.SizeBytes = 0;
                        }
                        catch (Exception ex)
                        {
                        }
                    }
                    // The parent is recomputed from its children, so unselected sub-items keep
                    // their sizes in the total.
                    cacheItem.SizeBytes = cacheItem.SubItems.Sum(s => s.SizeBytes);
                }
                else if (cacheItem.IsSelected)
                {
                    try
                    {
                        var freed = ClearCache(cacheItem.Path, cacheItem.Category);
                        totalFreed += freed;
                        cacheItem.SizeBytes = 0;
                    }
                    catch (Exception ex)
                    {
                    }
                }
            }
            
            shop.UpdateTotalSize();
        }
        
        return totalFreed;
    }
    
    private long ClearBrowserCacheSubItem(string cachePath, string category)
    {
        // A Category that is not a browser sub-item key frees nothing.
        if (!BrowserCacheSubItems.TryGetValue(category, out var subItemInfo))
        {
            return 0;
        }
        
        var itemPath = Path.Combine(cachePath, subItemInfo.RelativePath);
        
        return ClearPath(itemPath);
    }
    
    private long ClearPath(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return 0;
        }
        
        if (File.Exists(path))
        {
            try
            {
                var file = new FileInfo(path);
                var size = file.Length;
                file.Delete();
                return size;
            }
            catch (Exception ex)
            {
                return 0;
            }
        }
        
        // Anything that is not a file goes to ClearDirectory, which also returns 0 when no
        // directory exists there.
        return ClearDirectory(path);
    }
    
    /// <summary>
    /// The "browser" category clears every browser sub-path under the given root; any other
    /// category empties the given directory. The path must already exist as a directory.
    /// </summary>
    public long ClearCache(string path, string category)
    {
        if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
        {
            return 0;
        }
        
        long totalFreed = 0;
        
        try
        {
            if (category == "browser")
            {
                totalFreed = ClearBrowserCache(path);
            }
            else
            {
                totalFreed = ClearDirectory(path);
            }
        }
        catch (Exception ex)
        {
        }
        
        return totalFreed;
    }
    
    private long ClearBrowserCache(string cachePath)
    {
        long totalFreed = 0;
        
        foreach (var subType in BrowserCacheSubItems)
        {
            var itemPath = Path.Combine(cachePath, subType.Value.RelativePath);
            totalFreed += ClearPath(itemPath);
        }
        
        return totalFreed;
    }
    
    /// <summary>
    /// Empties the folder but keeps the folder itself. The returned figure is the total size found
    /// before deletion; for example, a.bin of 100 bytes plus sub/b.bin of 50 bytes returns 150.
    /// </summary>
    private long ClearDirectory(string path)
    {
        if (!Directory.Exists(path))
        {
            return 0;
        }
        
        long totalFreed = 0;
        
        try
        {
            var dirInfo = new DirectoryInfo(path);
            
            foreach (var file in dirInfo.GetFiles("*", SearchOption.AllDirectories))
            {
                try
                {
                    totalFreed += file.Length;
                }
                catch
                {
                }
            }
            
            foreach (var file in dirInfo.GetFiles("*", SearchOption.AllDirectories))
            {
                try
                {
                    file.Delete();
                }
                catch
                {
                }
            }
            
            // AllDirectories also lists nested folders. Once a parent is deleted recursively,
            // deleting its already-removed children throws, and the empty catch absorbs that.
            foreach (var subDir in dirInfo.GetDirectories("*", SearchOption.AllDirectories))
            {
                try
                {
                    subDir.Delete(true);
                }
                catch
                {
                }
            }
        }
        catch (Exception ex)
        {
        }
        
        return totalFreed;
    }
    
    /// <summary>
    /// Sets each shop's IsSelected flag and then delegates. ClearSelectedCaches decides what to
    /// clear from item and sub-item flags, not from the shop flag.
    /// </summary>
    public long ClearAllCaches(List<ShopCacheInfo> shopCaches)
    {
        foreach (var shop in shopCaches)
        {
            shop.IsSelected = true;
        }
        
        return ClearSelectedCaches(shopCaches);
    }
    
    public static long GetTotalCacheSize(List<ShopCacheInfo> shopCaches)
    {
        // Uses each shop's TotalSizeBytes as last computed; no disk access.
        return shopCaches.Sum(s => s.TotalSizeBytes);
    }
    
    /// <summary>
    /// Follows the same selection rules as ClearSelectedCaches, so the size shown matches what a
    /// clear would target.
    /// </summary>
    public static long GetSelectedCacheSize(List<ShopCacheInfo> shopCaches)
    {
        long totalSize = 0;
        foreach (var shop in shopCaches)
        {
            foreach (var item in shop.CacheItems)
            {
                if (item.IsBrowserCacheParent)
                {
                    totalSize += item.SubItems.Where(s => s.IsSelected).Sum(s => s.SizeBytes);
                }
                else if (item.IsSelected)
                {
                    totalSize += item.SizeBytes;
                }
            }
        }
        return totalSize;
    }
    
    /// <summary>
    /// Each selected browser sub-item counts once; the browser parent itself never counts.
    /// </summary>
    public static int GetSelectedCacheCount(List<ShopCacheInfo> shopCaches)
    {
        int count = 0;
        foreach (var shop in shopCaches)
        {
            foreach (var item in shop.CacheItems)
            {
                if (item.IsBrowserCacheParent)
                {
                    count += item.SubItems.Count(s => s.IsSelected);
                }
                else if (item.IsSelected)
                {
                    count++;
                }
            }
        }
        return count;
    }
}
