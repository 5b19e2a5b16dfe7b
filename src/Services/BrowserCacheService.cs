/*
 * Keeps a registry of per-account browser profile folders under a BrowserCache directory beside
 * the executable, stored as indented JSON in cache_config.json. The constructor creates the base
 * directory and loads the registry once. After that, every public method works on the in-memory
 * list under one lock and rewrites the whole file after each change. The first time
 * GetOrCreateCachePath sees an account, the account gets a folder and a remote-debugging port;
 * later calls reuse them and refresh the last-used time. Load and save failures are written to the
 * console and otherwise swallowed, so an unreadable file yields an empty registry.
 */
using System.Text.Json;
using PelneFen.Models;

namespace PelneFen.Services;

public class BrowserCacheService
{
    private readonly string _cacheConfigPath;
    private readonly string _baseCachePath;
    private readonly List<BrowserCacheConfig> _cacheConfigs;
    /// <summary>
    /// Guards _cacheConfigs and the config file. SaveCacheConfigs and FindAvailablePort take no
    /// lock of their own and are only called from inside it.
    /// </summary>
    private readonly object _lock = new object();
    
    public BrowserCacheService()
    {
        _baseCachePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BrowserCache");
        _cacheConfigPath = Path.Combine(_baseCachePath, "cache_config.json");
        
        if (!Directory.Exists(_baseCachePath))
        {
            Directory.CreateDirectory(_baseCachePath);
        }
        
        _cacheConfigs = LoadCacheConfigs();
    }
    
    public string GetOrCreateCachePath(Account account)
    {
        lock (_lock)
        {
            // Accounts are matched by Id only; if the list ever held duplicates, the first match
            // would win.
            var config = _cacheConfigs.FirstOrDefault(c => c.AccountId == account.Id);
            if (config != null)
            {
                // Refreshing LastUsedAt rewrites the file on every lookup, even when nothing else
                // changed.
                config.LastUsedAt = DateTime.Now;
                SaveCacheConfigs();
                
                var existingPath = Path.Combine(_baseCachePath, config.CacheFolderName);
                // A folder removed outside this service is recreated under the stored name, so the
                // registry entry stays usable.
                if (!Directory.Exists(existingPath))
                {
                    Directory.CreateDirectory(existingPath);
                }
                return existingPath;
            }
            
            // Folder names come from the local time to the millisecond, e.g. 20240101093015123;
            // a numeric suffix is appended when that name is already taken.
            var folderName = DateTime.Now.ToString("yyyyMMddHHmmssfff");
            var baseFolderName = folderName;
            var suffix = 1;
            // Both the registry and the disk are checked. If 20240101093015123 is taken, the loop
            // tries 20240101093015123_1, then _2, and so on.
            while (_cacheConfigs.Any(c => c.CacheFolderName == folderName) ||
                   Directory.Exists(Path.Combine(_baseCachePath, folderName)))
            {
                folderName = $"{baseFolderName}_{suffix++}";
            }
            var newConfig = new BrowserCacheConfig
            {
                AccountId = account.Id,
                TaobaoAccount = account.TaobaoAccount,
                ShopName = account.ShopName,
                CacheFolderName = folderName,
                CreatedAt = DateTime.Now,
                LastUsedAt = DateTime.Now,
                RemoteDebugPort = FindAvailablePort()
            };
            
            _cacheConfigs.Add(newConfig);
            // The registry is written before the folder exists; if creation fails, later calls go
            // through the existing-entry path, which creates the folder.
            SaveCacheConfigs();
            
            var newPath = Path.Combine(_baseCachePath, folderName);
            Directory.CreateDirectory(newPath);
            
            return newPath;
        }
    }
    
    public BrowserCacheConfig? GetCacheConfig(string accountId)
    {
        lock (_lock)
        {
            return _cacheConfigs.FirstOrDefault(c => c.AccountId == accountId);
        }
    }
    
    public void UpdateCacheConfig(BrowserCacheConfig config)
    {
        lock (_lock)
        {
            // Only these four fields are copied; CacheFolderName and CreatedAt stay as stored. An
            // unknown AccountId changes nothing.
            var existing = _cacheConfigs.FirstOrDefault(c => c.AccountId == config.AccountId);
            if (existing != null)
            {
                existing.TaobaoAccount = config.TaobaoAccount;
                existing.ShopName = config.ShopName;
                existing.LastUsedAt = DateTime.Now;
                existing.RemoteDebugPort = config.RemoteDebugPort;
                SaveCacheConfigs();
            }
        }
    }
    
    public void DeleteCache(string accountId)
    {
        lock (_lock)
        {
            var config = _cacheConfigs.FirstOrDefault(c => c.AccountId == accountId);
            if (config != null)
            {
                var cachePath = Path.Combine(_baseCachePath, config.CacheFolderName);
                try
                {
                    if (Directory.Exists(cachePath))
                    {
                        Directory.Delete(cachePath, true);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"删除缓存目录失败：{ex.Message}");
                }
                
                _cacheConfigs.Remove(config);
                SaveCacheConfigs();
            }
        }
    }
    
    public List<BrowserCacheConfig> GetAllCacheConfigs()
    {
        lock (_lock)
        {
            // Returns a new list, but its entries are the same objects the registry holds.
            return _cacheConfigs.ToList();
        }
    }
    
    private int FindAvailablePort()
    {
        // Starts at 9222 and steps past ports already assigned in the registry; for example, with
        // 9222 and 9223 taken it returns 9224. Ports held by other processes are not checked.
        var usedPorts = _cacheConfigs.Select(c => c.RemoteDebugPort).ToHashSet();
        var port = 9222;
        while (usedPorts.Contains(port) && port < 10000)
        {
            port++;
        }
        return port;
    }
    
    private List<BrowserCacheConfig> LoadCacheConfigs()
    {
        try
        {
            if (File.Exists(_cacheConfigPath))
            {
                var json = File.ReadAllText(_cacheConfigPath);
                // A file containing the JSON literal null deserializes to null and becomes an
                // empty list.
                return JsonSerializer.Deserialize<List<BrowserCacheConfig>>(json) ?? new List<BrowserCacheConfig>();
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"加载缓存配置失败：{ex.Message}");
        }
        return new List<BrowserCacheConfig>();
    }
    
    private void SaveCacheConfigs()
    {
        try
        {
            var options = new JsonSerializerOptions
            {
                WriteIndented = true,
                Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            };
            var json = JsonSerializer.Serialize(_cacheConfigs, options);
            File.WriteAllText(_cacheConfigPath, json);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"保存缓存配置失败：{ex.Message}");
        }
    }
}
