/*
 * Runs one shared CefSharp engine whose root cache is the BrowserCache folder beside the
 * executable, and gives each account its own request context. Each account's cache path is a child
 * of that root, so cookies and storage are kept apart per account and persist across runs.
 * Initialize and CreateRequestContext share one lock, so only one thread at a time can start the
 * engine or create a context. The URL checks at the end decide whether a page is a login page, the
 * Alimama home, or a logged-in page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CefSharp;
using CefSharp.Wpf;

namespace PelneFen.Services
{
    /// <summary>
    /// CefSharp 浏览器引擎管理 - 初始化/关闭引擎，每个账号独立的缓存目录与请求上下文，登录页面判断
    /// </summary>
    public static class CefSharpService
    {
        /// <summary>
        /// Root for every per-account directory; CEF requires a request context's cache path to be
        /// this folder or a child of it, which GetAccountCachePath keeps.
        /// </summary>
        private static readonly string _cacheRootPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BrowserCache");
        /// <summary>
        /// Contexts keyed by account id; a repeat call returns the same instance, which is how
        /// several browsers of one account share cookies. Entries are never removed.
        /// </summary>
        private static readonly Dictionary<string, IRequestContext> _requestContexts = new();
        private static readonly object _lock = new();

        /// <summary>
        /// 引擎是否已初始化
        /// </summary>
        public static bool IsInitialized => Cef.IsInitialized == true;

        /// <summary>
        /// 初始化引擎（可重复调用，不抛异常），返回引擎是否可用
        /// </summary>
        public static bool Initialize()
        {
            lock (_lock)
            {
                // Repeated calls after a successful start return true without touching the engine
                // again.
                if (Cef.IsInitialized == true) return true;

                try
                {
                    var settings = new CefSettings
                    {
                        RootCachePath = _cacheRootPath,
                        Locale = "zh-CN"
                    };
                    // A false return from Cef.Initialize and a thrown exception both reach the
                    // caller as false.
                    return Cef.Initialize(settings);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"CefSharp 初始化失败：{ex.Message}");
                    return false;
                }
            }
        }

        /// <summary>
        /// 关闭引擎（初始化失败后调用也不抛异常）
        /// </summary>
        public static void Shutdown()
        {
            try
            {
                // The check lets Shutdown run after a failed or skipped Initialize without calling
                // into an engine that never started.
                if (Cef.IsInitialized == true) Cef.Shutdown();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"CefSharp 关闭失败：{ex.Message}");
            }
        }

        /// <summary>
        /// 账号的浏览器缓存目录（绝对路径，同时是该账号所有缓存数据的根目录）
        /// </summary>
        public static string GetAccountCachePath(string accountId)
        {
            // The account id becomes a folder name, e.g. "a1" gives <base>\BrowserCache\a1.
            return Path.Combine(_cacheRootPath, accountId);
        }

        /// <summary>
        /// 账号的请求上下文（每个账号一个，隐藏的数据浏览器与店铺浏览器共用登录 Cookie）
        /// </summary>
        public static IRequestContext CreateRequestContext(string accountId)
        {
            lock (_lock)
            {
                if (!_requestContexts.TryGetValue(accountId, out var context))
                {
                    // Created on first request only; PersistSessionCookies keeps cookies that have
                    // no expiry across restarts, so a login survives closing the app.
                    context = new RequestContext(new RequestContextSettings { CachePath = GetAccountCachePath(accountId), PersistSessionCookies = true });
                    _requestContexts[accountId] = context;
                }
                return context;
            }
        }

        /// <summary>
        /// 是否为登录页面（淘宝/天猫登录页，或带 login 的阿里妈妈页面）
        /// </summary>
        public static bool IsLoginPage(string url)
        {
            if (string.IsNullOrEmpty(url)) return false;
            return url.Contains("login.taobao.com")
                || url.Contains("login.tmall.com")
                || (url.Contains("alimama.com") && url.Contains("login"));
        }

        /// <summary>
        /// 是否为阿里妈妈首页（one.alimama.com/index.html，未带路由或路由为 #!/home）
        /// </summary>
        public static bool IsAlimamaHome(string url)
        {
            if (string.IsNullOrEmpty(url) || !url.Contains("one.alimama.com/index.html")) return false;
            // Examples: ".../index.html" and ".../index.html#!/home" are home;
            // ".../index.html#!/manage" is not.
            return !url.Contains("#!/") || url.Contains("#!/home");
        }

        /// <summary>
        /// 是否为登录后的淘宝/天猫/阿里妈妈页面（非登录页）
        /// </summary>
        public static bool IsLoggedInPage(string url)
        {
            if (string.IsNullOrEmpty(url) || IsLoginPage(url)) return false;
            // Relative or malformed URLs are never treated as logged in.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;
            var host = uri.Host.ToLowerInvariant();
            return host.EndsWith("taobao.com") || host.EndsWith("tmall.com") || host.EndsWith("alimama.com");
        }
    }
}
