/*
 * Keeps one account list for the whole process in static fields behind a single lock, backed by a
 * JSON file under the application directory. The first instance constructed loads the file, later
 * instances reuse the loaded list, and Reload replaces it from disk. Each mutating method changes
 * the list and rewrites the whole file while holding the lock, and reads return a copy of the list
 * or a single item taken under the same lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using PelneFen.Models;

namespace PelneFen.Services
{
    /// <summary>
    /// 账号管理服务 - 所有实例共用同一份账号列表（Config/accounts.json），
    /// 任一实例的修改立即对其他实例可见
    /// </summary>
    public class AccountService
    {
        private static readonly string _accountsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config", "accounts.json");
        private static readonly object _lock = new();
        /// <summary>
        /// Null until the first constructor runs; the null-forgiving accesses below rely on at
        /// least one instance having been created.
        /// </summary>
        private static List<Account>? _accounts;

        public AccountService()
        {
            lock (_lock)
            {
                _accounts ??= LoadAccounts();
            }
        }

        /// <summary>
        /// 从磁盘重新读取账号列表
        /// </summary>
        public void Reload()
        {
            lock (_lock)
            {
                _accounts = LoadAccounts();
            }
        }

        /// <summary>
        /// 获取全部账号（按添加顺序）
        /// </summary>
        public List<Account> GetAllAccounts()
        {
            lock (_lock)
            {
                // ToList returns a new list holding the same Account objects, so callers can add
                // or remove items without touching the shared list.
                return _accounts!.ToList();
            }
        }

        /// <summary>
        /// 按ID获取账号，不存在返回 null（密码为加密后的值）
        /// </summary>
        public Account? GetAccountById(string id)
        {
            lock (_lock)
            {
                return _accounts!.FirstOrDefault(a => a.Id == id);
            }
        }

        /// <summary>
        /// 添加账号；淘宝账号已存在时抛出异常（批量添加按"跳过"计数）
        /// </summary>
        public void AddAccount(Account account)
        {
            lock (_lock)
            {
                // Duplicates are found by exact, case-sensitive TaobaoAccount equality, not by Id.
                if (_accounts!.Any(a => a.TaobaoAccount == account.TaobaoAccount))
                {
                    throw new InvalidOperationException($"账号 {account.TaobaoAccount} 已存在");
                }
                _accounts!.Add(account);
                SaveAccounts();
            }
        }

        /// <summary>
        /// 更新账号（按ID匹配，对象可来自其他实例）
        /// </summary>
        public void UpdateAccount(Account account)
        {
            lock (_lock)
            {
                var index = _accounts!.FindIndex(a => a.Id == account.Id);
                // An unknown Id is ignored and nothing is written.
                if (index < 0) return;
                _accounts[index] = account;
                SaveAccounts();
            }
        }

        /// <summary>
        /// 删除账号
        /// </summary>
        public void DeleteAccount(string id)
        {
            lock (_lock)
            {
                // The file is rewritten only when at least one entry was removed.
                if (_accounts!.RemoveAll(a => a.Id == id) > 0)
                {
                    SaveAccounts();
                }
            }
        }

        private static List<Account> LoadAccounts()
        {
            try
            {
                if (File.Exists(_accountsPath))
                {
                    // A missing file, a JSON null, or any read or parse exception all give an
                    // empty list; a failure is only written to the console.
                    return JsonSerializer.Deserialize<List<Account>>(File.ReadAllText(_accountsPath)) ?? new List<Account>();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"加载账号失败：{ex.Message}");
            }
            return new List<Account>();
        }

        private static void SaveAccounts()
        {
            // The Config folder is created if needed, then the whole current list is written as
            // indented JSON.
            Directory.CreateDirectory(Path.GetDirectoryName(_accountsPath)!);
            File.WriteAllText(_accountsPath, JsonSerializer.Serialize(_accounts, new JsonSerializerOptions { WriteIndented = true }));
        }
    }
}
