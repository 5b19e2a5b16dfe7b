/*
 * Fetches per-account ad overview figures through an embedded Chromium browser and keeps them in a
 * five-minute cache keyed by account ID, shared by every instance through static fields.
 * GetDataAsync is the entry point. It serves a fresh cached entry when allowed; otherwise it takes
 * a static one-slot semaphore, spaces fetches at least three seconds apart, and picks a route from
 * the browser's current address and whether a request context was given. The same-page and
 * separate-window routes ask OverviewApiService first and fall back to TryDomParseAsync, while the
 * third route goes straight to TryDomParseAsync. TryDomParseAsync injects a script whose JSON
 * output ParseDomData turns into an OverviewData.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using CefSharp;
using CefSharp.Wpf;
using PelneFen.Models;
namespace PelneFen.Services
{
    /// <summary>
    /// 概览数据服务
    /// 数据获取优先级: API → DOM解析
    /// </summary>
    public class OverviewDataService
    {
        // 静态信号量，确保所有店铺实例共享，防止并发冲突
        private static readonly System.Threading.SemaphoreSlim _globalDataSemaphore = new(1, 1);
        /// <summary>
        /// Read and written only while the semaphore is held, so the spacing calculation always
        /// sees the end time of the previous guarded fetch. The MinValue start makes the first call
        /// wait nothing.
        /// </summary>
        private static DateTime _lastDataFetchTime = DateTime.MinValue;
        /// <summary>
        /// Also reused as the fixed settle delay after a separate window finishes loading.
        /// </summary>
        private const int MinIntervalBetweenShopsMs = 3000; // 店铺间最小3秒间隔，防止请求过快
        /// <summary>
        /// GetDataAsync skips entries older than this, but GetCachedData still returns them.
        /// </summary>
        private const int CacheExpirationMinutes = 5; // 缓存5分钟

        // 静态缓存，确保所有OverviewDataService实例共享
        private static readonly ConcurrentDictionary<string, (OverviewData Data, DateTime FetchTime)> _cache = new();
        /// <summary>
        /// Written by RecordPageLoad, one entry per account ID, and a later call for the same
        /// account replaces the earlier time.
        /// </summary>
        private static readonly ConcurrentDictionary<string, DateTime> _pageLoadTimes = new();

        // URL 常量
        private const string AlimamaHomeUrl = "https://one.alimama.com/index.html?#!/home/index";

        /// <summary>
        /// 获取概览数据（带缓存）
        /// </summary>
        /// <param name="browser">浏览器</param>
        /// <param name="accountId">账户ID</param>
        /// <param name="shopName">店铺名称（用于日志）</param>
        /// <param name="forceRefresh">是否强制刷新</param>
        /// <param name="requestContext">请求上下文（隔离模式下需要，用于独立窗口获取）</param>
        /// <param name="showWindow">是否显示独立窗口（默认false隐藏）</param>
        public async Task<OverviewData?> GetDataAsync(
            ChromiumWebBrowser? browser, 
            string accountId, 
            string shopName,
            bool forceRefresh = false,
            IRequestContext? requestContext = null,
            bool showWindow = false)
        {
            // Each method appends to data_debug.log in the application base directory, and each
            // AppendAllText call opens and closes the file for that single line.
            var logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data_debug.log");
            File.AppendAllText(logPath, $"[{DateTime.Now:HH:mm:ss}] GetDataAsync: {shopName}, forceRefresh={forceRefresh}\n");
            
            // 1. 检查缓存
            if (!forceRefresh && _cache.TryGetValue(accountId, out var cached))
            {
                // An entry fetched at 10:00:00 is served until just before 10:05:00. At exactly
                // five minutes the difference is no longer less than the limit, so the call falls
                // through and fetches again. The stale entry is not removed here; a successful
                // fetch overwrites it.
                if (DateTime.Now - cached.FetchTime < TimeSpan.FromMinutes(CacheExpirationMinutes))
                {
                    File.AppendAllText(logPath, $"[{DateTime.Now:HH:mm:ss}] 使用缓存数据\n");
                    return cached.Data;
                }
            }
            
            // 2. 使用静态信号量+间隔延迟，确保连续请求之间有足够时间完成DOM渲染
            OverviewData? result = null;
            // Only one fetch runs at a time across all instances and accounts, and callers queue
            // here. The cache check above runs before this wait, so callers that queued together
            // for the same account each fetch in turn.
            await _globalDataSemaphore.WaitAsync();
            
            try
            {
                // 等待上一个请求完成后的间隔时间（确保DOM充分渲染）
                var timeSinceLast = DateTime.Now - _lastDataFetchTime;
                // If the last fetch ended 1200 ms ago, waitTime is 3000 - 1200 = 1800 ms. At 3000
                // ms or more there is no delay.
                if (timeSinceLast.TotalMilliseconds < MinIntervalBetweenShopsMs)
                {
                    var waitTime = MinIntervalBetweenShopsMs - (int)timeSinceLast.TotalMilliseconds;
                    await Task.Delay(waitTime);
                }
                
                // 在信号量保护内执行实际请求
                string currentUrl = browser?.Address ?? "";
                // A null browser gives an empty address, which IsAlimamaHome treats as false.
                bool isAlimamaHome = IsAlimamaHome(currentUrl);
                
                // Math.Min keeps Substring within range, so empty or short addresses are logged
                // whole instead of throwing.
                File.AppendAllText(logPath, $"[{DateTime.Now:HH:mm:ss}] 当前URL: {currentUrl.Substring(0, Math.Min(60, currentUrl.Length))}...\n");
                File.AppendAllText(logPath, $"[{DateTime.Now:HH:mm:ss}] 是否万象台首页: {isAlimamaHome}\n");
                
                // Route priority: a home-page address with a browser uses the same page. Otherwise
                // a request context opens a separate window. Otherwise a browser is parsed
                // directly. With neither, result stays null and is logged as a failure.
                if (isAlimamaHome && browser != null)
                {
                    // 与万象台同页 → 使用同页方案
                    result = await FetchFromMainWindowAsync(browser, accountId, shopName);
                }
                else if (requestContext != null)
                {
                    // 隔离模式 → 使用独立窗口方案
                    result = await FetchFromSeparateWindowAsync(requestContext, accountId, shopName, showWindow);
                }
                else if (browser != null)
                {
                    // 非万象台首页且无RequestContext → 直接获取
                    File.AppendAllText(logPath, $"[{DateTime.Now:HH:mm:ss}] 无RequestContext，尝试直接获取\n");
                    // No API attempt on this route; the returned object carries the "DOM" source
                    // set inside TryDomParseAsync.
                    result = await TryDomParseAsync(browser, accountId, shopName);
                }
                
                // 更新时间戳（无论成功失败都要更新，确保下次等待足够时间）
                _lastDataFetchTime = DateTime.Now;
                
                // 缓存结果
                if (result != null)
                {
                    // The time stored in the cache tuple, not CachedAt, is what the expiry check
                    // above compares against.
                    result.CachedAt = DateTime.Now;
                    // The indexer replaces any earlier entry. A failed fetch skips this, so the
                    // previous entry stays available to GetCachedData.
                    _cache[accountId] = (result, DateTime.Now);
                    File.AppendAllText(logPath, $"[{DateTime.Now:HH:mm:ss}] 数据获取成功: {result.DataSource}, Balance={result.AccountBalance}\n");
                }
                else
                {
                    File.AppendAllText(logPath, $"[{DateTime.Now:HH:mm:ss}] 数据获取失败\n");
                }
            }
            finally
            {
                // Released in finally so that an exception from a route or a log write does not
                // leave the slot held and block every later caller.
                _globalDataSemaphore.Release();
            }
            
            return result;
        }

        /// <summary>
        /// 判断浏览器是否在万象台首页（未退出登录状态）
        /// </summary>
        private bool IsAlimamaHome(string url)
        {
            // Null or empty addresses return false before the substring checks.
            if (string.IsNullOrEmpty(url))
                return false;
            
            // 使用正式URL判断: https://one.alimama.com/index.html?#!/home/index
            // 只要是 one.alimama.com 域名就认为是万象台区域（不包括登录页）
            return url.Contains("one.alimama.com") && !url.Contains("login");
        }
        
        /// <summary>
        /// 从万象台首页获取数据
        /// 优先使用API，失败则回退DOM解析
        /// </summary>
        private async Task<OverviewData?> FetchFromMainWindowAsync(ChromiumWebBrowser browser, string accountId, string shopName)
        {
            var logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data_debug.log");
            File.AppendAllText(logPath, $"[{DateTime.Now:HH:mm:ss}] 开始获取数据（优先API）\n");
            
            // 1. 尝试使用API获取数据
            OverviewData? result = null;
            if (browser != null)
            {
                try
                {
                    // A new API service is created for each attempt. A null result and an
                    // exception both lead to the DOM fallback below.
                    var apiService = new OverviewApiService();
                    result = await apiService.GetOverviewAsync(accountId, browser);
                    if (result != null)
                    {
                        result.DataSource = "API";
                        File.AppendAllText(logPath, $"[{DateTime.Now:HH:mm:ss}] API获取成功\n");
                        return result;
                    }
                }
                catch (Exception ex)
                {
                    // The exception is logged and swallowed so that the DOM fallback still runs.
                    File.AppendAllText(logPath, $"[{DateTime.Now:HH:mm:ss}] API获取异常: {ex.Message}\n");
                }
            }
            
            // 2. API失败，回退到DOM解析
            File.AppendAllText(logPath, $"[{DateTime.Now:HH:mm:ss}] API获取失败，回退到DOM解析\n");
            // TryDomParseAsync already marks its result as "DOM", so the assignment below repeats
            // that value.
            result = await TryDomParseAsync(browser, accountId, shopName);
            if (result != null)
                result.DataSource = "DOM";
                
            return result;
        }
        
        /// <summary>
        /// 使用独立窗口获取数据（隔离模式下无法iframe跨域访问）
        /// </summary>
        /// <param name="requestContext">请求上下文（用于Cookie隔离）</param>
        /// <param name="accountId">账户ID</param>
        /// <param name="shopName">店铺名称</param>
        /// <param name="showWindow">是否显示窗口（false=隐藏，true=显示用于调试）</param>
        private async Task<OverviewData?> FetchFromSeparateWindowAsync(IRequestContext requestContext, string accountId, string shopName, bool showWindow)
        {
            var logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data_debug.log");
            File.AppendAllText(logPath, $"[{DateTime.Now:HH:mm:ss}] 使用{(showWindow ? "显示" : "隐藏")}窗口获取数据\n");
            
            // Declared outside try so that finally can reach the browser for disposal whatever
            // path exits the method.
            ChromiumWebBrowser? separateBrowser = null;
            // Set only in hidden mode. In visible mode the window lives only in the local variable
            // below, and finally does not close it.
            System.Windows.Window? hostWindow = null;
            try
            {
                // 创建独立浏览器
                separateBrowser = new ChromiumWebBrowser
                {
                    RequestContext = requestContext,
                    Visibility = showWindow ? Visibility.Visible : Visibility.Hidden,
                    Width = showWindow ? 1200 : 1,
                    Height = showWindow ? 800 : 1
                };
                
                // 如果显示窗口，需要创建一个Window来承载
                if (showWindow)
                {
                    // The debug window holds the browser as its content and remains open after the
                    // method returns, because finally disposes only in hidden mode.
                    var debugWindow = new System.Windows.Window
                    {
                        Title = $"概览数据获取 - 调试窗口 (店铺: {shopName})",
                        Width = 1200,
                        Height = 800,
                        Content = separateBrowser,
                        WindowStartupLocation = WindowStartupLocation.CenterScreen
                    };
                    debugWindow.Show();
                }
                else
                {
                    // 隐藏模式下放入屏幕外的宿主窗口，使浏览器进入可视树
                    hostWindow = new System.Windows.Window
                    {
                        Width = 1,
                        Height = 1,
                        Left = -10000,
                        Top = -10000,
                        WindowStyle = WindowStyle.None,
                        ShowInTaskbar = false,
                        ShowActivated = false,
                        Content = separateBrowser
                    };
                    // A 1x1 borderless window placed off screen, kept out of the taskbar and not
                    // activated, puts the browser into a shown visual tree so that it can load
                    // without appearing to the user.
                    hostWindow.Show();
                }
                
                // 等待页面加载
                var tcs = new TaskCompletionSource<bool>();
                EventHandler<LoadingStateChangedEventArgs>? handler = null;
                // Completes tcs on the first state report that is not loading. TrySetResult
                // ignores any later reports instead of throwing.
                handler = (s, e) =>
                {
                    if (!e.IsLoading)
                        tcs.TrySetResult(true);
                };
                // The handler is attached before Address is set so that the load-finished report
                // cannot arrive before anyone is listening.
                separateBrowser.LoadingStateChanged += handler;
                separateBrowser.Address = AlimamaHomeUrl;
                
                // If the 20 s delay wins the race, the method returns null and finally still tears
                // down the hidden browser.
                var timeout = Task.Delay(20000);
                if (await Task.WhenAny(tcs.Task, timeout) != tcs.Task)
                {
                    File.AppendAllText(logPath, $"[{DateTime.Now:HH:mm:ss}] 窗口加载超时\n");
                    return null;
                }
                
                // Load completion does not mean the page's own data has arrived, so the method
                // waits a fixed 3000 ms before reading.
                await Task.Delay(MinIntervalBetweenShopsMs); // 固定延迟确保数据加载
                
                // 1. 优先尝试使用API获取数据
                OverviewData? result = null;
                try
                {
                    var apiService = new OverviewApiService();
                    // The API service receives the isolated browser, so any request it makes
                    // through that browser uses the given request context.
                    result = await apiService.GetOverviewAsync(accountId, separateBrowser);
                    if (result != null)
                    {
                        result.DataSource = "API";
                        File.AppendAllText(logPath, $"[{DateTime.Now:HH:mm:ss}] 独立窗口API获取成功\n");
                        return result;
                    }
                }
                catch (Exception ex)
                {
                    File.AppendAllText(logPath, $"[{DateTime.Now:HH:mm:ss}] 独立窗口API获取异常: {ex.Message}\n");
                }
                
                // 2. API失败，回退DOM解析
                File.AppendAllText(logPath, $"[{DateTime.Now:HH:mm:ss}] 独立窗口API失败，回退DOM解析\n");
                // The fallback parses the separate browser's page, not the caller's browser.
                result = await TryDomParseAsync(separateBrowser, accountId, shopName);
                if (result != null)
                    result.DataSource = "DOM";
                    
                return result;
            }
            catch (Exception ex)
            {
                // Failures while building windows or loading are logged, and the method returns
                // null; finally still runs.
                File.AppendAllText(logPath, $"[{DateTime.Now:HH:mm:ss}] 窗口获取异常: {ex.Message}\n");
                return null;
            }
            finally
            {
                // 隐藏模式下清理独立浏览器实例（需要在UI线程上dispose，显示模式由调试窗口承载）
                if (!showWindow && separateBrowser != null)
                {
                    // Windows and the browser are UI objects, so they are closed and disposed
                    // through the dispatcher's synchronous Invoke. The host is closed before its
                    // content is disposed. If Application.Current is null, nothing is torn down.
                    System.Windows.Application.Current?.Dispatcher.Invoke(new Action(() =>
                    {
                        hostWindow?.Close();
                        separateBrowser.Dispose();
                    }));
                }
            }
        }
        
        /// <summary>
        /// 使用隐藏窗口获取数据（隔离模式下无法iframe跨域访问）
        /// </summary>
        /// <param name="requestContext">请求上下文（用于Cookie隔离）</param>
        /// <param name="accountId">账户ID</param>
        /// <param name="shopName">店铺名称</param>
        [Obsolete("Use FetchFromSeparateWindowAsync instead")]
        private async Task<OverviewData?> FetchFromHiddenWindowAsync(IRequestContext requestContext, string accountId, string shopName)
        {
            // Same load-and-wait sequence as FetchFromSeparateWindowAsync, but the browser is
            // never placed in a window and no API attempt is made.
            var logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data_debug.log");
            File.AppendAllText(logPath, $"[{DateTime.Now:HH:mm:ss}] 使用隐藏窗口获取数据\n");
            
            ChromiumWebBrowser? hiddenBrowser = null;
            try
            {
                // 创建隐藏浏览器
                hiddenBrowser = new ChromiumWebBrowser
                {
                    RequestContext = requestContext,
                    Visibility = Visibility.Hidden, // 对用户不可见
                    Width = 1,
                    Height = 1
                };
                
                // 等待页面加载
                var tcs = new TaskCompletionSource<bool>();
                EventHandler<LoadingStateChangedEventArgs>? handler = null;
                handler = (s, e) =>
                {
                    if (!e.IsLoading)
                        tcs.TrySetResult(true);
                };
                hiddenBrowser.LoadingStateChanged += handler;
                hiddenBrowser.Address = AlimamaHomeUrl;
                
                var timeout = Task.Delay(20000);
                if (await Task.WhenAny(tcs.Task, timeout) != tcs.Task)
                {
                    File.AppendAllText(logPath, $"[{DateTime.Now:HH:mm:ss}] 隐藏窗口加载超时\n");
                    return null;
                }
                
                await Task.Delay(MinIntervalBetweenShopsMs); // 固定延迟确保数据加载
                
                // Returns the DOM result directly; DataSource is whatever TryDomParseAsync set.
                return await TryDomParseAsync(hiddenBrowser, accountId, shopName);
            }
            catch (Exception ex)
            {
                File.AppendAllText(logPath, $"[{DateTime.Now:HH:mm:ss}] 隐藏窗口获取异常: {ex.Message}\n");
                return null;
            }
            finally
            {
                // 清理隐藏浏览器实例（需要在UI线程上dispose）
                if (hiddenBrowser != null)
                {
                    System.Windows.Application.Current?.Dispatcher.Invoke(new Action(() =>
                    {
                        hiddenBrowser.Dispose();
                    }));
                }
            }
        }

        /// <summary>
        /// 记录页面加载时间
        /// </summary>
        public void RecordPageLoad(string accountId)
        {
            // Overwrites the earlier time for the same account.
            _pageLoadTimes[accountId] = DateTime.Now;
        }

        /// <summary>
        /// 尝试 DOM 解析（匹配新的万象台概览页结构）
        /// </summary>
        private async Task<OverviewData?> TryDomParseAsync(ChromiumWebBrowser browser, string accountId, string shopName)
        {
            var logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data_debug.log");
            try
            {
                // 万象台概览页DOM解析：
                //
                // 账户余额：
                //   通过.mxgc-grid-title文本匹配"账户余额"定位容器，
                //   然后在.clearfix内按字体大小（20px整数/14px小数）组合span.font-number数值
                //
                // 其他数据区：
                //   选择`.asiYysbixh`数据项，通过`.ellipsis`读取标签文本，
                //   通过`.asiYysbixk`读取数值，构建名称→值映射
                //   数据不足时回退到页面文本匹配

                string script = @"(function() {
    var data = {};
    var debug = [];

    // ========== 1. 账户余额 - 通过标题'账户余额'定位容器 ==========
    var gridTitles = document.querySelectorAll('.mxgc-grid-title');
    for (var i = 0; i < gridTitles.length; i++) {
        var titleText = (gridTitles[i].innerText || '').trim();
        if (titleText === '账户余额') {
            // 找到账户余额卡片容器
            var grid = gridTitles[i].closest('.mxgc-grid') || gridTitles[i].parentElement;
            var clearfix = grid ? grid.querySelector('.clearfix') : null;
            if (clearfix) {
                // 查找字体大小不同的两个数字span（整数和小数）
                var fontNums = clearfix.querySelectorAll('span.font-number');
                var intPart = '', decPart = '';
                for (var j = 0; j < fontNums.length; j++) {
                    var style = fontNums[j].getAttribute('style') || '';
                    if (style.indexOf('font-size: 20px') !== -1 || style.indexOf('font-size:20px') !== -1) {
                        intPart = (fontNums[j].innerText || '').trim();
                    } else if (style.indexOf('font-size: 14px') !== -1 || style.indexOf('font-size:14px') !== -1) {
                        decPart = (fontNums[j].innerText || '').trim();
                    }
                }
                if (intPart) {
                    data.AccountBalance = intPart + decPart;
                    debug.push('余额找到(标题定位): ' + data.AccountBalance);
                }
            }
            break;
        }
    }

    // 余额备用方案：直接查找'账户总余额'标签
    if (!data.AccountBalance) {
        var allDivs = document.querySelectorAll('div');
        for (var i = 0; i < allDivs.length; i++) {
            var text = (allDivs[i].innerText || '').trim();
            if (text.indexOf('账户总余额') !== -1 && text.indexOf('元') !== -1) {
                // 只取最内层包含标签的div
                var innerDivs = allDivs[i].querySelectorAll('div');
                var hasInner = false;
                for (var k = 0; k < innerDivs.length; k++) {
                    var innerText = innerDivs[k].innerText || '';
                    if (innerText.indexOf('账户总余额') !== -1 && innerText.indexOf('元') !== -1) { hasInner = true; break; }
                }
                if (hasInner) continue;
                // 找到标签容器，查找相邻的值容器
                var parent = allDivs[i].parentElement;
                if (parent) {
                    var valueSpans = parent.querySelectorAll('span.font-number');
                    var intPart = '', decPart = '';
                    for (var j = 0; j < valueSpans.length; j++) {
                        var style = valueSpans[j].getAttribute('style') || '';
                        if (style.indexOf('font-size: 20px') !== -1 || style.indexOf('font-size:20px') !== -1) {
                            intPart = (valueSpans[j].innerText || '').trim();
                        } else if (style.indexOf('font-size: 14px') !== -1 || style.indexOf('font-size:14px') !== -1) {
                            decPart = (valueSpans[j].innerText || '').trim();
                        }
                    }
                    if (intPart) {
                        data.AccountBalance = intPart + decPart;
                        debug.push('余额找到(文本定位): ' + data.AccountBalance);
                        break;
                    }
                }
            }
        }
    }

    // 2. 其他数据 - 使用固定的CSS类 .asiYysbixh/.asiYysbixk
    var dataItems = document.querySelectorAll('.asiYysbixh');
    var labels = {
        '展现量': 'Impressions',
        '点击量': 'Clicks',
        '花费(元)': 'Cost',
        '花费（元）': 'Cost',
        '点击率': 'Ctr',
        '总成交金额(元)': 'PromotionSales',
        '总成交金额（元）': 'PromotionSales',
        '总购物车数': 'CartCount',
        '总收藏数': 'FavoriteCount',
        '总成交笔数': 'TransactionCount',
        '点击转化率': 'ConversionRate'
    };

    for (var i = 0; i < dataItems.length; i++) {
        var item = dataItems[i];
        var labelEl = item.querySelector('.ellipsis');
        var valueEl = item.querySelector('.asiYysbixk');

        if (labelEl && valueEl) {
            var label = (labelEl.innerText || '').trim();
            var value = (valueEl.innerText || '').trim().replace(/[,，%]/g, '');

            if (labels[label] && /^[\d.]+$/.test(value)) {
                data[labels[label]] = value;
                debug.push('CSS找到: ' + label + '=' + value);
            }
        }
    }

    // ========== 方案2: 文本匹配回退（如果CSS选择器没找到足够数据）==========

    var foundCount = Object.keys(data).length;
    if (foundCount < 5) {
        debug.push('CSS找到' + foundCount + '项，回退到文本匹配');
        var text = document.body.innerText;
        var lines = text.split('\n').map(l => l.trim()).filter(l => l);

        var textLabels = {
            '展现量': 'Impressions',
            '点击量': 'Clicks',
            '花费(元)': 'Cost',
            '花费（元）': 'Cost',
            '点击率': 'Ctr',
            '总成交金额(元)': 'PromotionSales',
            '总成交金额（元）': 'PromotionSales',
            '总购物车数': 'CartCount',
            '总收藏数': 'FavoriteCount',
            '总成交笔数': 'TransactionCount',
            '点击转化率': 'ConversionRate'
        };

        for (var i = 0; i < lines.length - 1; i++) {
            var label = lines[i];
            var value = lines[i + 1];

            if (!value) continue;
            // 跳过对比数据行
            if (value.includes('对比') || value.match(/^[\+\-]/) || value.match(/^\d+\.?\d*%$/)) continue;

            for (var key in textLabels) {
                if (label === key && !data[textLabels[key]]) {
                    var cleanValue = value.replace(/[,，%¥￥]/g, '').trim();
                    if (/^[\d.]+$/.test(cleanValue)) {
                        data[textLabels[key]] = cleanValue;
                        debug.push('文本找到: ' + label + '=' + cleanValue);
                    }
                }
            }
        }

        // 账户余额回退
        if (!data.AccountBalance) {
            var balanceMatch = text.match(/账户可用预算[（(]元[)）][\s\S]*?(\d[\d,.]*)/);
            if (balanceMatch) {
                data.AccountBalance = balanceMatch[1].replace(/,/g, '');
                debug.push('余额文本找到: ' + data.AccountBalance);
            }
        }
    }

    // ========== ROI（单独处理）==========
    if (!data.ROI) {
        var text = document.body.innerText;
        var roiMatch = text.match(/ROI[：:\s]*(\d+\.?\d*)/);
        if (roiMatch) {
            data.ROI = roiMatch[1];
            debug.push('ROI找到: ' + data.ROI);
        }
    }

    data._debug = debug.join('; ');
    return JSON.stringify(data);
})();";

                // The script returns a JSON string that maps OverviewData property names to
                // numeric text, plus a _debug trace. The balance joins the 20px and 14px
                // font-number spans as text, so "1,234" and ".56" give "1,234.56", and
                // GetDecimalFromString strips the comma later. Card values are kept only if they
                // are digits and dots once commas and percent signs are removed. If fewer than
                // five keys are found, with the balance counted, it pairs adjacent body-text lines
                // as label then value. ROI is always regex-matched from the body text.
                var response = await browser.EvaluateScriptAsync(script);
                File.AppendAllText(logPath, $"[{DateTime.Now:HH:mm:ss}] DOM脚本执行: Success={response.Success}\n");
                
                // A failed evaluation or a null result returns null without throwing.
                if (response.Success && response.Result != null)
                {
                    var json = response.Result.ToString();
                    File.AppendAllText(logPath, $"[{DateTime.Now:HH:mm:ss}] DOM返回JSON: {json}\n");
                    
                    // The script always adds a _debug key, so a page with no matching fields still
                    // reaches ParseDomData and yields an object with none of its figures set from
                    // the page.
                    if (!string.IsNullOrEmpty(json) && json != "{}")
                    {
                        // ParseDomData returns null only when the JSON cannot be parsed, because
                        // each field reader below turns a bad value into 0.
                        var result = ParseDomData(json, accountId, shopName);
                        if (result != null)
                        {
                            File.AppendAllText(logPath, $"[{DateTime.Now:HH:mm:ss}] 解析成功: Balance={result.AccountBalance}, Cost={result.Cost}, Clicks={result.Clicks}\n");
                            result.DataSource = "DOM";
                            return result;
                        }
                    }
                    else
                    {
                        File.AppendAllText(logPath, $"[{DateTime.Now:HH:mm:ss}] DOM返回空对象\n");
                    }
                }
                return null;
            }
            catch (Exception ex)
            {
                File.AppendAllText(logPath, $"[{DateTime.Now:HH:mm:ss}] DOM解析异常: {ex.Message}\n");
                return null;
            }
        }

        /// <summary>
        /// 解析DOM返回的JSON数据
        /// </summary>
        private OverviewData? ParseDomData(string json, string accountId, string shopName)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                
                // DataDate is the local current date, whatever period the page shows.
                var data = new OverviewData
                {
                    AccountId = accountId,
                    ShopName = shopName,
                    DataDate = DateTime.Today,
                    DataSource = "DOM"
                };

                // Each figure is assigned only when its key is present. Missing keys leave the
                // value that OverviewData was constructed with.
                if (root.TryGetProperty("AccountBalance", out var balance))
                    data.AccountBalance = GetDecimalFromString(balance);

                if (root.TryGetProperty("Cost", out var cost))
                    data.Cost = GetDecimalFromString(cost);

                if (root.TryGetProperty("PromotionSales", out var sales))
                    data.PromotionSales = GetDecimalFromString(sales);

                if (root.TryGetProperty("Impressions", out var impressions))
                    data.Impressions = GetLongFromString(impressions);

                if (root.TryGetProperty("Clicks", out var clicks))
                    data.Clicks = GetIntFromString(clicks);

                if (root.TryGetProperty("Ctr", out var ctr))
                    data.Ctr = GetDecimalFromString(ctr);

                if (root.TryGetProperty("ConversionRate", out var conv))
                    data.ConversionRate = GetDecimalFromString(conv);

                if (root.TryGetProperty("CartCount", out var cart))
                    data.CartCount = GetIntFromString(cart);

                if (root.TryGetProperty("FavoriteCount", out var fav))
                    data.FavoriteCount = GetIntFromString(fav);

                if (root.TryGetProperty("TransactionCount", out var trans))
                    data.TransactionCount = GetIntFromString(trans);

                if (root.TryGetProperty("ROI", out var roi))
                    data.ROI = GetDecimalFromString(roi);

                // Called after every parsed field has been assigned, so it sees the final values.
                data.CalculateDerivedFields();
                return data;
            }
            catch (Exception ex)
            {
                var logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data_debug.log");
                File.AppendAllText(logPath, $"[{DateTime.Now:HH:mm:ss}] ParseDomData异常: {ex.Message}\n");
                return null;
            }
        }

        private decimal GetDecimalFromString(JsonElement element)
        {
            try
            {
                // Strings are used as-is and other JSON kinds fall back to their raw text. ASCII
                // and full-width commas and both currency signs are removed before parsing, so
                // "1,234.56" gives 1234.56. Text that still fails to parse under the current
                // culture gives 0.
                var str = element.ValueKind == JsonValueKind.String ? (element.GetString() ?? "0") : element.ToString();
                if (decimal.TryParse(str.Replace(",", "").Replace("，", "").Replace("¥", "").Replace("￥", ""), out var val))
                    return val;
                return 0;
            }
            catch { return 0; }
        }

        private long GetLongFromString(JsonElement element)
        {
            try
            {
                var str = element.ValueKind == JsonValueKind.String ? (element.GetString() ?? "0") : element.ToString();
                
                // 检查是否有单位（万、亿）
                decimal multiplier = 1;
                // Only one unit is applied, and 万 is checked first. "1.5万" becomes 1.5 × 10000 =
                // 15000.
                if (str.Contains("万"))
                {
                    multiplier = 10000;
                    str = str.Replace("万", "");
                }
                else if (str.Contains("亿"))
                {
                    multiplier = 100000000;
                    str = str.Replace("亿", "");
                }
                
                str = str.Replace(",", "").Replace("，", "");
                if (decimal.TryParse(str, out var val))
                    return (long)(val * multiplier);
                return 0;
            }
            catch { return 0; }
        }

        private int GetIntFromString(JsonElement element)
        {
            try
            {
                var str = element.ValueKind == JsonValueKind.String ? (element.GetString() ?? "0") : element.ToString();
                // int.TryParse rejects decimals such as "12.0" and values beyond int range, so
                // both give 0.
                if (int.TryParse(str.Replace(",", "").Replace("，", ""), out var val))
                    return val;
                return 0;
            }
            catch { return 0; }
        }

        /// <summary>
        /// 清除账户的缓存数据
        /// </summary>
        public void ClearCache(string accountId)
        {
            // Removing an account that has no entry does nothing.
            _cache.TryRemove(accountId, out _);
        }
        
        /// <summary>
        /// 清除所有缓存数据
        /// </summary>
        public void ClearAllCache()
        {
            _cache.Clear();
        }
        
        /// <summary>
        /// 获取缓存的数据（如果存在）
        /// </summary>
        public OverviewData? GetCachedData(string accountId)
        {
            // Returns the entry whatever its age, unlike the expiry check in GetDataAsync.
            if (_cache.TryGetValue(accountId, out var cached))
                return cached.Data;
            return null;
        }
    }
}
