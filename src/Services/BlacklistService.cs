/*
 * Keeps a per-account list of blocked item IDs in a blacklist.json file under the account's
 * CefSharp cache directory, along with titles, add times and a free-text source. Every read goes
 * through LoadData, which serves a cached BlacklistData for up to five minutes before rereading
 * the file. Every write goes through SaveData, which rewrites the whole file and refreshes the
 * cache. Mutating methods change the object LoadData returned, which is the cached instance, and
 * then save it, so the cache already holds the change before the write. Batch variants save once,
 * and only if something changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Encodings.Web;

namespace PelneFen.Services
{
    public class BlacklistService
    {
        private readonly string _accountId;
        private readonly string _blacklistPath;
        /// <summary>
        /// The instance handed out by LoadData. Null forces the next load to read the file.
        /// </summary>
        private BlacklistData? _cachedData;
        private readonly object _lock = new object();
        /// <summary>
        /// MinValue makes the first LoadData see an expired cache.
        /// </summary>
        private DateTime _cacheTime = DateTime.MinValue;
        /// <summary>
        /// Data read again four minutes after loading comes from memory. After five minutes or more
        /// it is read from disk, which picks up changes written by other instances.
        /// </summary>
        private readonly TimeSpan _cacheExpiry = TimeSpan.FromMinutes(5);

        public BlacklistService(string accountId)
        {
            _accountId = accountId;
            _blacklistPath = GetBlacklistPath(accountId);
        }

        private static string GetBlacklistPath(string accountId)
        {
            // Each account has its own file.
            var cachePath = CefSharpService.GetAccountCachePath(accountId);
            return Path.Combine(cachePath, "blacklist.json");
        }

        private BlacklistData LoadData()
        {
            lock (_lock)
            {
                // A fresh cache is returned as-is without touching the disk.
                if (_cachedData != null && DateTime.Now - _cacheTime < _cacheExpiry)
                {
                    return _cachedData;
                }

                try
                {
                    if (File.Exists(_blacklistPath))
                    {
                        var json = File.ReadAllText(_blacklistPath);
                        // A file containing the JSON literal null deserializes to null and is
                        // replaced by an empty list.
                        _cachedData = JsonSerializer.Deserialize<BlacklistData>(json) ?? new BlacklistData();
                    }
                    else
                    {
                        _cachedData = new BlacklistData();
                    }
                    _cacheTime = DateTime.Now;
                    return _cachedData;
                }
                catch (Exception) when (!File.Exists(_blacklistPath))
                {
                    // Reached only when the file no longer exists after the exception. If the file
                    // exists but cannot be read or parsed, the exception propagates to the caller.
                    _cachedData = new BlacklistData();
                    _cacheTime = DateTime.Now;
                    return _cachedData;
                }
            }
        }

        private void SaveData(BlacklistData data)
        {
            lock (_lock)
            {
                try
                {
                    // UpdatedAt is stamped on the object being saved, which is also the cached
                    // instance when it came from LoadData.
                    data.UpdatedAt = DateTime.Now;
                    var directory = Path.GetDirectoryName(_blacklistPath);
                    if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                    {
                        Directory.CreateDirectory(directory);
                    }

                    var options = new JsonSerializerOptions
                    {
                        WriteIndented = true,
                        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
                    };
                    var json = JsonSerializer.Serialize(data, options);
                    File.WriteAllText(_blacklistPath, json);
                    // The cache is replaced only after the write succeeds. If the write throws,
                    // the cache is dropped so the next load rereads the file, and the exception
                    // reaches the caller.
                    _cachedData = data;
                    _cacheTime = DateTime.Now;
                }
                catch (Exception)
                {
                    _cachedData = null;
                    throw;
                }
            }
        }

        public HashSet<long> GetBlacklistedIds()
        {
            var data = LoadData();
            // Duplicate IDs collapse into one entry, and a set gives quick membership checks to
            // callers filtering many items.
            return data.Items.Select(i => i.ItemId).ToHashSet();
        }

        public List<BlacklistItem> GetBlacklist()
        {
            var data = LoadData();
            // Newest first. The list is new, but its items are the cached objects.
            return data.Items.OrderByDescending(i => i.AddedAt).ToList();
        }

        public bool AddToBlacklist(long itemId, string title, string addedFrom = "")
        {
            var data = LoadData();
            // An existing ID returns false without writing, so adds through this class keep one
            // entry per ID.
            if (data.Items.Any(i => i.ItemId == itemId))
            {
                return false;
            }

            data.Items.Add(new BlacklistItem
            {
                ItemId = itemId,
                Title = title,
                AddedAt = DateTime.Now,
                AddedFrom = addedFrom
            });

            SaveData(data);
            return true;
        }

        public int AddToBlacklistBatch(List<(long ItemId, string Title, string? AddedFrom)> items)
        {
            var data = LoadData();
            var addedCount = 0;

            // Items added earlier in the same loop are already in data.Items, so a repeated ID
            // within the batch is skipped as well. For example, [(1,"a"),(1,"b"),(2,"c")] on an
            // empty list adds IDs 1 and 2, keeps title "a" for 1 and returns 2.
            foreach (var item in items)
            {
                if (!data.Items.Any(i => i.ItemId == item.ItemId))
                {
                    data.Items.Add(new BlacklistItem
                    {
                        ItemId = item.ItemId,
                        Title = item.Title,
                        AddedAt = DateTime.Now,
                        AddedFrom = item.AddedFrom ?? ""
                    });
                    addedCount++;
                }
            }

            // No write when nothing was new, which leaves the file and UpdatedAt untouched.
            if (addedCount > 0)
            {
                SaveData(data);
            }

            return addedCount;
        }

        public bool RemoveFromBlacklist(long itemId)
        {
            var data = LoadData();
            // Removes only the first match.
            var item = data.Items.FirstOrDefault(i => i.ItemId == itemId);
            if (item == null)
            {
                return false;
            }

            data.Items.Remove(item);
            SaveData(data);
            return true;
        }

        public int RemoveFromBlacklistBatch(List<long> itemIds)
        {
            var data = LoadData();
            var removedCount = 0;

            // A repeated ID in itemIds is counted once, because the second lookup finds nothing.
            foreach (var itemId in itemIds)
            {
                var item = data.Items.FirstOrDefault(i => i.ItemId == itemId);
                if (item != null)
                {
                    data.Items.Remove(item);
                    removedCount++;
                }
            }

            if (removedCount > 0)
            {
                SaveData(data);
            }

            return removedCount;
        }

        public bool IsBlacklisted(long itemId)
        {
            var data = LoadData();
            return data.Items.Any(i => i.ItemId == itemId);
        }

        public void ClearBlacklist()
        {
            // Does not load the existing data. The file is overwritten with an empty list, and the
            // cache becomes that empty object.
            var data = new BlacklistData();
            SaveData(data);
        }

        public int GetBlacklistCount()
        {
            var data = LoadData();
            return data.Items.Count;
        }

        public List<BlacklistItem> SearchBlacklist(string keyword)
        {
            var data = LoadData();
            if (string.IsNullOrWhiteSpace(keyword))
            {
                return data.Items.OrderByDescending(i => i.AddedAt).ToList();
            }

            // The ID matches as a digit substring, so "123" matches 41234. The title match ignores
            // case. An empty or whitespace keyword returns everything, newest first.
            return data.Items
                .Where(i => i.ItemId.ToString().Contains(keyword) || 
                           i.Title.Contains(keyword, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(i => i.AddedAt)
                .ToList();
        }

        public void ClearCache()
        {
            lock (_lock)
            {
                // Forces the next LoadData to reread the file, whatever the cache's age.
                _cachedData = null;
                _cacheTime = DateTime.MinValue;
            }
        }

        /// <summary>
        /// Creates a fresh service per account, so each count is read from that account's file
        /// instead of from another instance's cache. Any exception, such as an unreadable file,
        /// records 0 for that account. A repeated account ID simply overwrites the same key.
        /// </summary>
        public static Dictionary<string, int> GetAllShopBlacklistCounts(List<string> accountIds)
        {
            var result = new Dictionary<string, int>();
            foreach (var accountId in accountIds)
            {
                try
                {
                    var service = new BlacklistService(accountId);
                    result[accountId] = service.GetBlacklistCount();
                }
                catch
                {
                    result[accountId] = 0;
                }
            }
            return result;
        }

        public class BlacklistData
        {
            public List<BlacklistItem> Items { get; set; } = new List<BlacklistItem>();
            /// <summary>
            /// Set by SaveData on every write.
            /// </summary>
            public DateTime UpdatedAt { get; set; }
        }

        public class BlacklistItem
        {
            public long ItemId { get; set; }
            public string Title { get; set; } = string.Empty;
            public DateTime AddedAt { get; set; }
            public string AddedFrom { get; set; } = string.Empty;
        }
    }
}
