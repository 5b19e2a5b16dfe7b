/*
 * Saves and restores an account's login cookies for the Taobao, Tmall, Alimama and Alicdn domains.
 * SaveCookiesAsync reads every cookie from the browser, keeps the unexpired ones from those
 * domains, and writes them to cookies.json inside the account's cache directory. It then copies
 * the same JSON into the account record through AccountService. LoadCookiesAsync and
 * HasSavedCookies both go through LoadSavedCookies, which drops cookies that have expired since
 * saving. ForgetCookies removes both the file and the copy on the account record.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using CefSharp;

namespace PelneFen.Services
{
    /// <summary>
    /// 账号 Cookie 保存/恢复 - 只保留淘宝、天猫、阿里妈妈、阿里CDN域名的未过期 Cookie，
    /// 存于账号缓存目录下的 cookies.json，并同步到 Account.CookieData
    /// </summary>
    public static class CookieManagerService
    {
        /// <summary>
        /// Matched exactly or as a parent domain: "g.alicdn.com" is kept, "notalicdn.com" is not.
        /// </summary>
        private static readonly string[] KeptDomains = { "taobao.com", "tmall.com", "alimama.com", "alicdn.com" };

        /// <summary>
        /// 是否有已保存且未过期的 Cookie
        /// </summary>
        public static bool HasSavedCookies(string accountId)
        {
            // A file whose cookies have all expired counts as having none.
            return LoadSavedCookies(accountId).Count > 0;
        }

        /// <summary>
        /// 保存浏览器当前的 Cookie
        /// </summary>
        public static async Task SaveCookiesAsync(string accountId, ICookieManager cookieManager)
        {
            if (string.IsNullOrEmpty(accountId)) return;

            // Session cookies have no Expires value, so IsExpired lets them through and they are
            // saved.
            var cookies = (await cookieManager.VisitAllCookiesAsync())
                .Where(c => IsKeptDomain(c.Domain) && !IsExpired(c))
                .ToList();
            var json = JsonSerializer.Serialize(cookies, new JsonSerializerOptions { WriteIndented = true });
            var filePath = GetCookieFilePath(accountId);
            // The account's cache folder may not exist yet if no browser has used it.
            Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
            await File.WriteAllTextAsync(filePath, json);

            var accountService = new AccountService();
            var account = accountService.GetAccountById(accountId);
            // The file is written even when no account record matches; only the CookieData copy is
            // skipped.
            if (account != null)
            {
                account.CookieData = json;
                accountService.UpdateAccount(account);
            }
        }

        /// <summary>
        /// 忘记已保存的 Cookie（删除 cookies.json 并清空 Account.CookieData）
        /// </summary>
        public static void ForgetCookies(string accountId)
        {
            if (string.IsNullOrEmpty(accountId)) return;

            var filePath = GetCookieFilePath(accountId);
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }

            var accountService = new AccountService();
            var account = accountService.GetAccountById(accountId);
            if (account != null)
            {
                account.CookieData = null;
                accountService.UpdateAccount(account);
            }
        }

        /// <summary>
        /// 将已保存的未过期 Cookie 写回浏览器
        /// </summary>
        public static async Task LoadCookiesAsync(string accountId, ICookieManager cookieManager)
        {
            foreach (var cookie in LoadSavedCookies(accountId))
            {
                await cookieManager.SetCookieAsync($"https://{cookie.Domain.TrimStart('.')}{cookie.Path}", cookie);
            }
        }

        private static string GetCookieFilePath(string accountId)
        {
            return Path.Combine(CefSharpService.GetAccountCachePath(accountId), "cookies.json");
        }

        private static List<Cookie> LoadSavedCookies(string accountId)
        {
            try
            {
                var filePath = GetCookieFilePath(accountId);
                if (!string.IsNullOrEmpty(accountId) && File.Exists(filePath))
                {
                    // A file containing JSON null is read as an empty list.
                    var cookies = JsonSerializer.Deserialize<List<Cookie>>(File.ReadAllText(filePath)) ?? new List<Cookie>();
                    return cookies.Where(c => !IsExpired(c)).ToList();
                }
            }
            catch (Exception ex)
            {
                // Read or parse errors are logged and treated as no saved cookies.
                Console.WriteLine($"读取 Cookie 失败：{ex.Message}");
            }
            return new List<Cookie>();
        }

        private static bool IsKeptDomain(string domain)
        {
            var host = domain.TrimStart('.').ToLowerInvariant();
            return KeptDomains.Any(d => host == d || host.EndsWith("." + d));
        }

        private static bool IsExpired(Cookie cookie)
        {
            // Compared with local time; a cookie without an expiry never counts as expired.
            return cookie.Expires.HasValue && cookie.Expires.Value < DateTime.Now;
        }
    }
}
