/*
 * Stores and reads operation logs as SQLite files, with one folder per shop named "shop_" plus the
 * shop id under a Logs folder beside the application, and one database file per calendar day named
 * yyyy-MM-dd.db. Log and LogBatch run their writes on the thread pool and return at once; each
 * write creates the day's tables if needed and then inserts. Query, GetBatchDetails, ExportToCsv
 * and the clearing methods find the files to read or delete from the folder and file names. Every
 * public method that touches the files takes one shared lock, so on one instance writes, reads and
 * deletions run one at a time.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Dapper;
using PelneFen.Models;

namespace PelneFen.Services
{
    /// <summary>
    /// 操作日志服务 - 支持多店铺、按日期分库、高性能查询
    /// </summary>
    public class OperationLogService
    {
        /// <summary>
        /// Root folder for all shop folders, set once in the constructor to a Logs folder under the
        /// application base directory.
        /// </summary>
        private readonly string _baseLogPath;
        private const int MaxFileSizeMB = 50;
        /// <summary>
        /// Age in days beyond which CleanupOldLogs deletes day files; it is applied only when that
        /// method is called.
        /// </summary>
        private const int RetentionDays = 90;
        /// <summary>
        /// One monitor shared by every public operation, including the background bodies of Log,
        /// LogBatch and CleanupOldLogs, so within this instance no two of them open the files or
        /// delete a folder at the same time.
        /// </summary>
        private readonly object _lock = new object();

        /// <summary>
        /// Resolves the log root and makes sure it exists; a failure to create it is only printed,
        /// so later calls may fail and print their own errors.
        /// </summary>
        public OperationLogService()
        {
            _baseLogPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");
            InitializeBaseDirectory();
        }

        private void InitializeBaseDirectory()
        {
            try
            {
                if (!Directory.Exists(_baseLogPath))
                    Directory.CreateDirectory(_baseLogPath);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"初始化日志目录失败：{ex.Message}");
            }
        }

        /// <summary>
        /// 获取指定店铺的日志目录
        /// </summary>
        private string GetShopLogPath(string shopId)
        {
            // Maps a shop id straight into a folder name, e.g. id "12" gives "Logs/shop_12";
            // Query, Clear and GetAllShopIds rely on this "shop_" prefix to find shops again.
            return Path.Combine(_baseLogPath, $"shop_{shopId}");
        }

        /// <summary>
        /// 获取指定日期的日志数据库路径
        /// </summary>
        private string GetLogDbPath(string shopId, DateTime date)
        {
            // Creates the shop folder as a side effect, even when a read such as GetBatchDetails
            // calls it, so a lookup for an unknown shop leaves an empty folder behind.
            var shopPath = GetShopLogPath(shopId);
            if (!Directory.Exists(shopPath))
                Directory.CreateDirectory(shopPath);

            // The fixed yyyy-MM-dd pattern makes file names sort in date order as plain strings,
            // and lets the readers parse the date back out of the name.
            return Path.Combine(shopPath, $"{date:yyyy-MM-dd}.db");
        }

        /// <summary>
        /// 初始化日志数据库
        /// </summary>
        private void InitializeDatabase(string dbPath)
        {
            // Called before every write; CREATE ... IF NOT EXISTS makes repeated calls harmless on
            // an existing file, and opening the connection creates the file if it is missing.
            // Errors are only printed, so the insert that follows then fails and prints its own
            // message.
            try
            {
                using var conn = new SQLiteConnection($"Data Source={dbPath}");

                conn.Execute(@"
                CREATE TABLE IF NOT EXISTS OperationLogs (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    Timestamp DATETIME NOT NULL,
                    ShopName TEXT NOT NULL,
                    Module TEXT NOT NULL,
                    Action TEXT NOT NULL,
                    Summary TEXT NOT NULL,
                    BatchId TEXT,
                    ItemCount INTEGER DEFAULT 0
                )
            ");

                // Holds one row per item of a batch, linked to its OperationLogs row only by the
                // BatchId text.
                conn.Execute(@"
                CREATE TABLE IF NOT EXISTS BatchDetails (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    BatchId TEXT NOT NULL,
                    ItemId TEXT NOT NULL,
                    ItemTitle TEXT,
                    ExtraInfo TEXT
                )
            ");

                // The Timestamp index serves the ORDER BY in Query and ExportToCsv; the BatchId
                // index serves the lookup in GetBatchDetails.
                conn.Execute("CREATE INDEX IF NOT EXISTS idx_timestamp ON OperationLogs(Timestamp)");
                conn.Execute("CREATE INDEX IF NOT EXISTS idx_batchId ON BatchDetails(BatchId)");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"初始化日志数据库失败：{ex.Message}");
            }
        }

        /// <summary>
        /// 写入单条日志
        /// </summary>
        public void Log(string shopId, string shopName, string module, string action, string detail)
        {
            // The caller gets control back before the row is written, and any error is only
            // printed, so the caller cannot tell whether the entry was stored. The day file comes
            // from DateTime.Today at the moment the task runs, not when Log was called.
            Task.Run(() =>
            {
                lock (_lock)
                {
                    try
                    {
                        var dbPath = GetLogDbPath(shopId, DateTime.Today);
                        InitializeDatabase(dbPath);

                        using var conn = new SQLiteConnection($"Data Source={dbPath}");
                        // ItemCount is fixed at 1 and BatchId is left null, so a single entry has
                        // no rows in BatchDetails.
                        conn.Execute(@"
                        INSERT INTO OperationLogs (Timestamp, ShopName, Module, Action, Summary, ItemCount)
                        VALUES (@Timestamp, @ShopName, @Module, @Action, @Summary, 1)",
                            new { Timestamp = DateTime.Now, ShopName = shopName, Module = module, Action = action, Summary = detail });
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"写入日志失败：{ex.Message}");
                    }
                }
            });
        }

        /// <summary>
        /// 批量操作日志
        /// </summary>
        public void LogBatch(string shopId, string shopName, string module, string action,
            List<BatchDetailItem> items, string summary)
        {
            // Same background pattern as Log. A null items list throws inside the try before
            // anything is inserted, so nothing is stored and only a console message shows it.
            Task.Run(() =>
            {
                lock (_lock)
                {
                    try
                    {
                        var dbPath = GetLogDbPath(shopId, DateTime.Today);
                        InitializeDatabase(dbPath);

                        // A fresh 32-character hex id (format "N" drops the hyphens) links the
                        // summary row to its detail rows; GetBatchDetails needs this id together
                        // with the shop id and the log date.
                        var batchId = Guid.NewGuid().ToString("N");
                        using var conn = new SQLiteConnection($"Data Source={dbPath}");

                        var logParam = new
                        {
                            Timestamp = DateTime.Now,
                            ShopName = shopName,
                            Module = module,
                            Action = action,
                            Summary = summary,
                            BatchId = batchId,
                            ItemCount = items.Count
                        };

                        // The summary row and the detail rows are written as separate statements,
                        // so if the detail insert fails the summary row stays with its ItemCount.
                        conn.Execute(@"
                        INSERT INTO OperationLogs (Timestamp, ShopName, Module, Action, Summary, BatchId, ItemCount)
                        VALUES (@Timestamp, @ShopName, @Module, @Action, @Summary, @BatchId, @ItemCount)",
                            logParam);

                        // 批量插入详情
                        if (items.Count > 0)
                        {
                            const string batchSql = @"
                            INSERT INTO BatchDetails (BatchId, ItemId, ItemTitle, ExtraInfo)
                            VALUES (@BatchId, @ItemId, @ItemTitle, @ExtraInfo)";

                            // Dapper runs the INSERT once for each element of this sequence; a
                            // null ExtraInfo is stored as an empty string, so it comes back from
                            // GetBatchDetails as "" rather than null.
                            var parameters = items.Select(item => new
                            {
                                BatchId = batchId,
                                item.ItemId,
                                item.ItemTitle,
                                ExtraInfo = item.ExtraInfo ?? ""
                            });

                            conn.Execute(batchSql, parameters);
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"写入批量日志失败：{ex.Message}");
                    }
                }
            });
        }

        /// <summary>
        /// 查询日志（支持多店铺、多模块、关键词）
        /// </summary>
        public (List<OperationLog> Items, int TotalCount) Query(LogFilter filter)
        {
            // The whole scan over all matching files runs under the lock, so background writes
            // that are waiting on it start only after the scan ends.
            lock (_lock)
            {
                try
                {
                    var allLogs = new List<OperationLog>();
                    var totalCount = 0;

                    // 确定要查询的店铺列表
                    var shopPaths = new List<string>();
                    // A non-empty ShopIds list is used as given, with each id turned into a path;
                    // a null or empty list means every "shop_*" folder under the root.
                    if (filter.ShopIds != null && filter.ShopIds.Any())
                    {
                        shopPaths = filter.ShopIds.Select(id => GetShopLogPath(id)).ToList();
                    }
                    else
                    {
                        // 查询所有店铺
                        if (Directory.Exists(_baseLogPath))
                        {
                            shopPaths = Directory.GetDirectories(_baseLogPath, "shop_*").ToList();
                        }
                    }

                    // 遍历每个店铺
                    foreach (var shopPath in shopPaths)
                    {
                        // Shops that were asked for but have never logged anything are skipped
                        // here rather than causing an error.
                        if (!Directory.Exists(shopPath)) continue;

                        // 遍历该店铺的每个日期数据库
                        var dbFiles = Directory.GetFiles(shopPath, "*.db")
                            .Where(f =>
                            {
                                // 根据日期范围过滤文件
                                if (DateTime.TryParse(Path.GetFileNameWithoutExtension(f), out var fileDate))
                                {
                                    // Time filtering works on whole days: a file is kept if its
                                    // date lies between the start and end dates inclusive, and
                                    // every row in a kept file is considered whatever its time of
                                    // day. Files whose names do not parse as dates are ignored.
                                    if (filter.StartTime.HasValue && fileDate < filter.StartTime.Value.Date) return false;
                                    if (filter.EndTime.HasValue && fileDate > filter.EndTime.Value.Date) return false;
                                    return true;
                                }
                                return false;
                            })
                            .OrderByDescending(f => f)
                            .ToList();

                        // Files are visited newest day first, because yyyy-MM-dd names sort like
                        // dates, and shops in the order of shopPaths. A page therefore holds rows
                        // grouped by shop and then by day, not one timeline merged across shops.
                        foreach (var dbFile in dbFiles)
                        {
                            try
                            {
                                using var conn = new SQLiteConnection($"Data Source={dbFile}");

                                // 构建查询条件
                                var conditions = new List<string>();
                                var parameters = new Dictionary<string, object>();

                                // Dapper expands the Modules list into one parameter per value for
                                // the IN clause.
                                if (filter.Modules != null && filter.Modules.Any())
                                {
                                    conditions.Add("Module IN @Modules");
                                    parameters["Modules"] = filter.Modules;
                                }

                                if (!string.IsNullOrEmpty(filter.Keyword))
                                {
                                    conditions.Add("(ShopName LIKE @Keyword OR Module LIKE @Keyword OR Action LIKE @Keyword OR Summary LIKE @Keyword)");
                                    // The keyword is wrapped in % for a substring match over four
                                    // columns; any % or _ inside the keyword also acts as a LIKE
                                    // wildcard.
                                    parameters["Keyword"] = $"%{filter.Keyword}%";
                                }

                                var whereClause = conditions.Any() ? "WHERE " + string.Join(" AND ", conditions) : "";

                                // 查询总数
                                var countSql = $"SELECT COUNT(*) FROM OperationLogs {whereClause}";
                                // Every matching file is counted, even after the page is full, so
                                // totalCount is the number of matches over all scanned files.
                                var count = conn.ExecuteScalar<int>(countSql, parameters);
                                totalCount += count;

                                // 分页查询
                                var skip = Math.Max(0, (filter.PageIndex - 1) * filter.PageSize - (totalCount - count));
                                // In the offset above, totalCount - count is the number of matches
                                // in files already scanned, so the offset into this file is the
                                // page start minus those rows, never below 0. Take is the room
                                // left on the page. Example with PageIndex 2 and PageSize 20: a
                                // first file with 15 matches gets offset 20 and gives nothing; a
                                // second file with 30 matches gets offset 20 - 15 = 5 and take 20,
                                // which are overall matches 21 to 40.
                                var take = filter.PageSize - allLogs.Count;

                                // Once the page is full, the remaining databases are still
                                // counted but no longer read.
                                if (take <= 0) continue; // 已达到页大小

                                var querySql = $@"
                                SELECT Id, Timestamp, ShopName, Module, Action, Summary, BatchId, ItemCount
                                FROM OperationLogs
                                {whereClause}
                                ORDER BY Timestamp DESC
                                LIMIT @Limit OFFSET @Offset";

                                // Limit and Offset go into the dictionary only after the count has
                                // run, so the COUNT query binds just the filter values.
                                parameters["Limit"] = take;
                                parameters["Offset"] = skip;

                                // If a file fails to open or to be queried, the empty catch skips
                                // it; a failure after its count was added still leaves that count
                                // in totalCount.
                                var logs = conn.Query<OperationLog>(querySql, parameters).ToList();
                                allLogs.AddRange(logs);
                            }
                            catch
                            {
                                // 单个数据库查询失败时继续下一个
                            }
                        }
                    }

                    // At most PageSize rows are returned; an error outside the per-file loop
                    // returns an empty list with a total of 0.
                    return (allLogs.Take(filter.PageSize).ToList(), totalCount);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"查询日志失败：{ex.Message}");
                    return (new List<OperationLog>(), 0);
                }
            }
        }

        /// <summary>
        /// 获取批量操作详情
        /// </summary>
        public List<BatchDetailItem> GetBatchDetails(string shopId, string batchId, DateTime logDate)
        {
            lock (_lock)
            {
                try
                {
                    // Uses the same shop-and-day mapping as the writers, so logDate must fall on
                    // the day the batch was written (only its date part matters); any other day
                    // finds no file or no rows and returns an empty list.
                    var dbPath = GetLogDbPath(shopId, logDate);
                    if (!File.Exists(dbPath)) return new List<BatchDetailItem>();

                    using var conn = new SQLiteConnection($"Data Source={dbPath}");
                    var sql = "SELECT ItemId, ItemTitle, ExtraInfo FROM BatchDetails WHERE BatchId = @BatchId";
                    return conn.Query<BatchDetailItem>(sql, new { BatchId = batchId }).ToList();
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"获取批量详情失败：{ex.Message}");
                    return new List<BatchDetailItem>();
                }
            }
        }

        /// <summary>
        /// 清空指定店铺的日志
        /// </summary>
        public void ClearShopLogs(string shopId)
        {
            lock (_lock)
            {
                try
                {
                    // Deletes the shop's folder and every day file in it; the shop then drops out
                    // of GetAllShopIds and Query until it logs again.
                    var shopPath = GetShopLogPath(shopId);
                    if (Directory.Exists(shopPath))
                        Directory.Delete(shopPath, true);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"清空日志失败：{ex.Message}");
                }
            }
        }

        /// <summary>
        /// 清空所有日志
        /// </summary>
        public void Clear()
        {
            lock (_lock)
            {
                try
                {
                    if (Directory.Exists(_baseLogPath))
                    {
                        // Only "shop_*" folders are removed; the Logs root and anything else in it
                        // are kept.
                        var shopDirs = Directory.GetDirectories(_baseLogPath, "shop_*");
                        foreach (var dir in shopDirs)
                            Directory.Delete(dir, true);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"清空日志失败：{ex.Message}");
                }
            }
        }

        /// <summary>
        /// 获取所有店铺ID列表
        /// </summary>
        public List<string> GetAllShopIds()
        {
            lock (_lock)
            {
                try
                {
                    if (!Directory.Exists(_baseLogPath))
                        return new List<string>();

                    // Strips "shop_" from each folder name to get the id back; Replace removes
                    // every occurrence, not only the leading one. Ids sort as strings, so "10"
                    // comes before "9".
                    return Directory.GetDirectories(_baseLogPath, "shop_*")
                        .Select(path => Path.GetFileName(path).Replace("shop_", ""))
                        .OrderBy(id => id)
                        .ToList();
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"获取店铺列表失败：{ex.Message}");
                    return new List<string>();
                }
            }
        }

        /// <summary>
        /// 自动清理过期日志
        /// </summary>
        public void CleanupOldLogs()
        {
            Task.Run(() =>
            {
                lock (_lock)
                {
                    try
                    {
                        // With RetentionDays 90, a file dated 91 days before today is deleted,
                        // while one dated exactly 90 days before is kept, because the test below
                        // is strictly less than. Shop folders stay even when all their files are
                        // gone.
                        var cutoffDate = DateTime.Today.AddDays(-RetentionDays);

                        if (!Directory.Exists(_baseLogPath))
                            return;

                        var shopDirs = Directory.GetDirectories(_baseLogPath, "shop_*");
                        foreach (var shopDir in shopDirs)
                        {
                            var dbFiles = Directory.GetFiles(shopDir, "*.db");
                            foreach (var dbFile in dbFiles)
                            {
                                if (DateTime.TryParse(Path.GetFileNameWithoutExtension(dbFile), out var fileDate))
                                {
                                    if (fileDate < cutoffDate)
                                    {
                                        try
                                        {
                                            // A file that cannot be deleted is skipped without a
                                            // message and stays for the next cleanup.
                                            File.Delete(dbFile);
                                            Console.WriteLine($"删除过期日志: {dbFile}");
                                        }
                                        catch { }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"清理日志失败：{ex.Message}");
                    }
                }
            });
        }

        /// <summary>
        /// 导出日志为CSV
        /// </summary>
        public string ExportToCsv(string shopId, DateTime startDate, DateTime endDate)
        {
            lock (_lock)
            {
                try
                {
                    var csv = new StringBuilder();
                    // The header is added first, but a missing shop folder returns an empty string
                    // without it, so callers get "" both for an unknown shop and for an export
                    // error.
                    csv.AppendLine("时间,店铺,模块,操作,详情,数量");

                    var shopPath = GetShopLogPath(shopId);
                    if (!Directory.Exists(shopPath)) return string.Empty;

                    // The range is inclusive on whole days and files are read oldest first; unlike
                    // Query there is no per-file catch, so one unreadable file makes the whole
                    // export return an empty string.
                    var dbFiles = Directory.GetFiles(shopPath, "*.db")
                        .Where(f => DateTime.TryParse(Path.GetFileNameWithoutExtension(f), out var fileDate)
                            && fileDate >= startDate.Date && fileDate <= endDate.Date)
                        .OrderBy(f => f);

                    foreach (var dbFile in dbFiles)
                    {
                        using var conn = new SQLiteConnection($"Data Source={dbFile}");
                        var logs = conn.Query<OperationLog>(
                            "SELECT Timestamp, ShopName, Module, Action, Summary, ItemCount FROM OperationLogs ORDER BY Timestamp");

                        foreach (var log in logs)
                        {
                            // Each text field is wrapped in double quotes and the timestamp uses a
                            // fixed 24-hour format; ItemCount is written without quotes.
                            csv.AppendLine($"\"{log.Timestamp:yyyy-MM-dd HH:mm:ss}\",\"{log.ShopName}\",\"{log.Module}\",\"{log.Action}\",\"{log.Summary}\",{log.ItemCount}");
                        }
                    }

                    return csv.ToString();
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"导出日志失败：{ex.Message}");
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// 批量操作详情项
        /// </summary>
        public class BatchDetailItem
        {
            /// <summary>
            /// Shape shared by the LogBatch input and the GetBatchDetails result; ExtraInfo is the
            /// only property that may be null.
            /// </summary>
            public string ItemId { get; set; } = string.Empty;
            public string ItemTitle { get; set; } = string.Empty;
            public string? ExtraInfo { get; set; }
        }
    }
}
