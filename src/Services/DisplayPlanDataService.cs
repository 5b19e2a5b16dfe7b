/*
 * Loads the display-promotion plan list in an embedded Chromium browser, scrapes the rendered
 * table with an injected script, and returns the rows as DisplayPlanData. GetPlansWithCacheAsync
 * goes straight to GetPlansFromNetworkAsync. That method hosts the browser either in a visible
 * debug window kept for later calls or in a 1×1 off-screen window destroyed afterwards. For each
 * page it polls until the status control appears and extracts rows with retries, and it
 * re-navigates with a larger offset while the page's reported total exceeds the rows collected.
 * The browser, its window, the hidden-mode flag and the last total are instance fields shared by
 * these steps, so one instance serves one fetch at a time. Non-empty results are written to a
 * per-account JSON file that the static helpers can locate, age-check and read back.
 */
using System.Text.Json;
using System.Windows;
using CefSharp;
using CefSharp.Wpf;
using PelneFen.Models;

namespace PelneFen.Services;

/// <summary>
/// 计划列表数据服务 - 通过CefSharp加载计划列表页面并提取表格数据
/// 数据源：https://one.alimama.com/index.html#!/manage/display (展示推广)
/// 对应人工流程中的"复制页面窗口"（直接输入链接打开的窗口）
/// </summary>
public class DisplayPlanDataService : IDisposable
{
    /// <summary>
    /// The one browser that every navigation and script call goes through; null before the first
    /// fetch, after a hidden fetch is torn down, and after the debug window closes, because its
    /// Closed handler clears it.
    /// </summary>
    private ChromiumWebBrowser? _browser;
    /// <summary>
    /// Despite the name, holds whichever window hosts _browser: the visible debug window or the 1×1
    /// off-screen window from hidden mode.
    /// </summary>
    private Window? _debugWindow;
    private bool _disposed;
    /// <summary>
    /// Read in the finally block of GetPlansFromNetworkAsync: only when true is the browser
    /// destroyed after the fetch, so a visible debug window survives for reuse by the next call.
    /// </summary>
    private bool _isHiddenMode = true;
    /// <summary>
    /// Total plan count from the page's pagination, set by the latest parsed extraction attempt; 0
    /// when absent, which ends paging after the current page.
    /// </summary>
    private int _lastTotalItems;
    /// <summary>
    /// Selects the request context for a new browser and appears in window titles; set by
    /// GetPlansWithCacheAsync before any browser is built.
    /// </summary>
    private string _accountId = string.Empty;
    
    /// <summary>
    /// 数据来源标识
    /// </summary>
    public string DataSourceInfo { get; private set; } = string.Empty;

    /// <summary>
    /// 计划列表页面URL模板
    /// startTime: yyyy-MM-dd, endTime: yyyy-MM-dd, offset: 分页偏移量
    /// </summary>
    private const string DisplayPlanListUrlTemplate =
        "https://one.alimama.com/index.html#!/manage/display?startTime={0}&endTime={1}&offset={2}&pageSize=100";

    /// <summary>
    /// 缓存有效期（10分钟，人群定向使用短期缓存）
    /// </summary>
    private static readonly TimeSpan CacheValidDuration = TimeSpan.FromMinutes(10);

    /// <summary>
    /// 提取表格数据的JavaScript脚本
    /// 使用原有的TablePageExtractor代码修复版本：
    /// 1. 从下拉菜单标签（.asiYysbifo）提取列名
    /// 2. 动态检测列索引
    /// 3. 提取状态、计划名称、计划组、预算、分时折扣等
    /// </summary>
    private const string ExtractScript = @"
(function() {
    var data = {
        plans: [],
        pagination: {},
        summary: {},
        columns: [],
        debug: {}
    };

    // 找到计划列表表格（包含mxgc-status状态控件的表格，而不是机会人群表格）
    // 页面有两个表格：第一个是机会人群表格，第二个是计划列表表格
    var allTables = document.querySelectorAll('[mx-stickytable-wrapper=head]');
    var planTableHead = null;
    
    // 遍历所有表格，找到包含数据列的计划列表表格
    for (var i = 0; i < allTables.length; i++) {
        var table = allTables[i];
        var headText = table.textContent || '';
        // 计划列表表格包含展现量等数据列
        if (headText.indexOf('展现量') !== -1 || headText.indexOf('展现') !== -1) {
            planTableHead = table;
            break;
        }
    }
    
    // 如果没找到，尝试使用第二个表格
    if (!planTableHead && allTables.length > 1) {
        planTableHead = allTables[allTables.length - 1];
    }

    // 动态检测列索引
    var columnMap = {};
    var headerRow = planTableHead ? planTableHead.querySelector('thead tr') : null;

    if (headerRow) {
        var headers = headerRow.querySelectorAll('th');
        headers.forEach(function(th, index) {
            var title = '';

            // 方式1: 从下拉菜单标签提取列名 (.asiYysbifo)
            var label = th.querySelector('.asiYysbifo');
            if (label) {
                title = label.textContent.trim();
            }

            // 方式2: 从 mx-stickytable-th=text 提取
            if (!title) {
                var textSpan = th.querySelector('[mx-stickytable-th=text]');
                if (textSpan) {
                    title = textSpan.textContent.trim();
                }
            }

            // 方式3: 从排序文本提取 (mx-stickytable-sort-text)
            if (!title) {
                var sortText = th.querySelector('[mx-stickytable-sort-text=true]');
                if (sortText) {
                    var textContent = sortText.textContent.trim();
                    title = textContent;
                }
            }

            // 方式4: 从 mxgc-popover 提取
            if (!title) {
                var popover = th.querySelector('.mxgc-popover');
                if (popover) {
                    title = popover.textContent.trim();
                }
            }

            // 方式5: 从下拉触发器标签提取 (mx-trigger-label) - 用于""全部出价方式""、""全部目标""
            if (!title) {
                var triggerLabel = th.querySelector('.mx-trigger-label');
                if (triggerLabel) {
                    title = triggerLabel.textContent.trim();
                }
            }

            // 映射列名到索引
            if (title === '状态') columnMap['状态'] = index;
            else if (title === '计划' || title === '计划名称') columnMap['计划'] = index;
            else if (title === '主体') columnMap['主体'] = index;
            else if (title === '预算') columnMap['预算'] = index;
            else if (title === '分时折扣') columnMap['分时折扣'] = index;
            else if (title === '推广目标' || title === '目标' || title === '全部目标') columnMap['推广目标'] = index;
            else if (title === '投放资源位' || title === '资源位') columnMap['投放资源位'] = index;
            else if (title === '投放地域' || title === '地域') columnMap['投放地域'] = index;
            else if (title === '投放日期') columnMap['投放日期'] = index;
            else if (title === '出价方式' || title === '全部出价方式') columnMap['出价方式'] = index;
            else if (title === '展现量' || title === '展现') columnMap['展现量'] = index;
            else if (title === '点击量' || title === '点击') columnMap['点击量'] = index;
            else if (title === '花费' || title === '花费(元)') columnMap['花费'] = index;
            else if (title === '投入产出比' || title === '投产比') columnMap['投入产出比'] = index;
            else if (title === '点击率') columnMap['点击率'] = index;
            else if (title === '加购率') columnMap['加购率'] = index;
            else if (title === '总成交笔数' || title === '成交笔数') columnMap['总成交笔数'] = index;
            else if (title === '平均点击花费' || title === '平均点击花费(元)') columnMap['平均点击花费'] = index;
            else if (title === '总成交金额' || title === '成交金额' || title === '总成交金额(元)') columnMap['总成交金额'] = index;
            else if (title === '点击转化率' || title === '转化率') columnMap['点击转化率'] = index;
            else if (title === '总购物车数' || title === '购物车数') columnMap['总购物车数'] = index;
            else if (title === '收藏宝贝数') columnMap['收藏宝贝数'] = index;
            else if (title === '收藏店铺数') columnMap['收藏店铺数'] = index;
            else if (title === '总收藏数') columnMap['总收藏数'] = index;
            else if (title === '宝贝收藏成本') columnMap['宝贝收藏成本'] = index;
            else if (title === '千次展现花费' || title === '千次展现花费(元)') columnMap['千次展现花费'] = index;
        });
    }

    // 输出列信息
    Object.keys(columnMap).forEach(function(name) {
        data.columns.push({ title: name, index: columnMap[name] });
    });
    data.debug.columnMap = columnMap;
    data.debug.tableCount = allTables.length;
    data.debug.foundPlanTable = planTableHead !== null;

    // 辅助函数：获取单元格文本
    var getCellText = function(row, colName) {
        var idx = columnMap[colName];
        if (idx === undefined) return '';
        var cells = row.querySelectorAll('td');
        var cell = cells[idx];
        if (!cell) return '';
        return cell.textContent.trim();
    };

    // 辅助函数：获取第一行文本（移除特殊字符）
    var getFirstLine = function(text) {
        if (!text) return '';
        var cleaned = text.replace(/[\u200B-\u200D\uFEFF\u00A0\u200E\u200F]/g, '');
        return cleaned.split('\n')[0].trim();
    };

    // 获取计划列表表格的数据行
    // 查找包含mxgc-status控件的表格body
    var planTableBody = null;
    var allBodies = document.querySelectorAll('[mx-stickytable-wrapper=body]');
    for (var j = 0; j < allBodies.length; j++) {
        var body = allBodies[j];
        if (body.querySelector('.mxgc-status')) {
            planTableBody = body;
            break;
        }
    }
    
    var allRows = planTableBody ? planTableBody.querySelectorAll('tr[mxv]') : [];
    data.debug.totalRows = allRows.length;
    var debugFirstRow = true;

    allRows.forEach(function(row) {
        if (row.getAttribute('mx-stickytable-operation') === 'line') return;
        if (row.closest('thead')) return;

        var cells = row.querySelectorAll('td');
        if (cells.length < 10) return;

        if (debugFirstRow) {
            data.debug.firstRowCells = [];
            cells.forEach(function(cell, idx) {
                data.debug.firstRowCells.push({
                    index: idx,
                    text: cell.textContent.trim().substring(0, 50)
                });
            });
            debugFirstRow = false;
        }

        // 跳过汇总行
        var statusText = getCellText(row, '状态');
        if (statusText.includes('合计') || statusText.includes('汇总')) {
            data.summary = {
                impressions: getFirstLine(getCellText(row, '展现量')),
                clicks: getFirstLine(getCellText(row, '点击量')),
                cost: getFirstLine(getCellText(row, '花费'))
            };
            return;
        }

        // 提取状态
        var status = '未知';
        var statusCell = cells[columnMap['状态']];
        if (statusCell) {
            var statusDiv = statusCell.querySelector('.mxgc-status');
            if (statusDiv) {
                var mxView = statusDiv.getAttribute('mx-view') || '';
                if (mxView.includes('selected=start')) {
                    status = '启动';
                } else if (mxView.includes('selected=pause')) {
                    status = '暂停';
                }
            }
        }

        // 提取计划名称和计划组
        var planName = '';
        var groupName = '';
        var planCell = cells[columnMap['计划']];
        if (planCell) {
            var planLink = planCell.querySelector('a.wO_WXlLamu');
            if (planLink) {
                planName = planLink.getAttribute('title') || planLink.textContent.trim();
            }
            var groupLink = planCell.querySelector('a.wO_WXlLe');
            if (groupLink) {
                groupName = groupLink.textContent.replace('计划组：', '').trim();
            }
            if (!planName) {
                planName = getFirstLine(planCell.textContent);
            }
        }

        // 提取计划ID
        var planId = '';
        var checkbox = row.querySelector('input[type=checkbox]');
        if (checkbox) {
            planId = checkbox.value || '';
        }

        // 提取主体信息
        var subject = '';
        var subjectCell = cells[columnMap['主体']];
        if (subjectCell) {
            var itemCount = subjectCell.querySelector('.asiYysbiAk');
            if (itemCount) {
                subject = itemCount.textContent.trim();
            }
        }

        // 提取推广目标
        var optimizeTarget = getFirstLine(getCellText(row, '推广目标'));

        // 提取预算
        var budget = '';
        var budgetCell = cells[columnMap['预算']];
        if (budgetCell) {
            var budgetDiv = budgetCell.querySelector('div');
            if (budgetDiv) {
                budget = getFirstLine(budgetDiv.textContent);
            }
        }

        // 提取分时折扣
        var timeDiscount = '';
        var discountCell = cells[columnMap['分时折扣']];
        if (discountCell) {
            var discountDiv = discountCell.querySelector('div');
            if (discountDiv) {
                timeDiscount = getFirstLine(discountDiv.textContent);
            }
        }

        // 提取出价方式（人群定向页面的出价方式列）
        var bidType = '';
        var bidTypeExtra = '';
        var bidTypeCell = cells[columnMap['出价方式']];
        if (bidTypeCell) {
            // 方式1: 直接获取第一个div中的span（智能出价/手动出价）
            var bidTypeSpan = bidTypeCell.querySelector('div > span');
            if (bidTypeSpan) {
                bidType = bidTypeSpan.textContent.trim();
            }
            
            // 方式2: 如果没找到，尝试从整个文本中提取
            if (!bidType) {
                var fullText = bidTypeCell.textContent.trim();
                if (fullText.includes('智能出价')) {
                    bidType = '智能出价';
                } else if (fullText.includes('手动出价')) {
                    bidType = '手动出价';
                }
            }
            
            // 提取附加信息（稳定投产比、10投入产出比等）- 使用 div.color-9
            var extraDivs = bidTypeCell.querySelectorAll('div.color-9');
            var extraTexts = [];
            extraDivs.forEach(function(div) {
                var txt = div.textContent.trim();
                if (txt) {
                    extraTexts.push(txt);
                }
            });
            bidTypeExtra = extraTexts.join(' ');
            
            // 合并 bidType 和 bidTypeExtra
            if (bidType && bidTypeExtra) {
                bidType = bidType + '：' + bidTypeExtra;
            }
        }

        // 提取投放资源位
        var adzone = getFirstLine(getCellText(row, '投放资源位'));

        // 提取投放地域
        var region = getFirstLine(getCellText(row, '投放地域'));

        // 提取投放日期
        var launchDate = '';
        var dateCell = cells[columnMap['投放日期']];
        if (dateCell) {
            var dateDivs = dateCell.querySelectorAll('div');
            if (dateDivs.length > 0) {
                launchDate = dateDivs[0].textContent.trim();
                if (dateDivs.length > 1) {
                    launchDate += ' ' + dateDivs[1].textContent.trim();
                }
            }
        }

        // 构建计划对象
        var plan = {
            planId: planId,
            planName: planName,
            status: status,
            groupName: groupName,
            subject: subject,
            optimizeTarget: optimizeTarget,
            budget: budget,
            timeDiscount: timeDiscount,
            adzone: adzone,
            region: region,
            launchDate: launchDate,
            bidType: bidType,
            bidTypeExtra: bidTypeExtra,
            impressions: getFirstLine(getCellText(row, '展现量')),
            clicks: getFirstLine(getCellText(row, '点击量')),
            cost: getFirstLine(getCellText(row, '花费')),
            roi: getFirstLine(getCellText(row, '投入产出比')),
            ctr: getFirstLine(getCellText(row, '点击率')),
            cartRate: getFirstLine(getCellText(row, '加购率')),
            orders: getFirstLine(getCellText(row, '总成交笔数')),
            cpc: getFirstLine(getCellText(row, '平均点击花费')),
            gmv: getFirstLine(getCellText(row, '总成交金额')),
            cvr: getFirstLine(getCellText(row, '点击转化率')),
            cartCount: getFirstLine(getCellText(row, '总购物车数')),
            favoriteCount: getFirstLine(getCellText(row, '收藏宝贝数')),
            shopFavoriteCount: getFirstLine(getCellText(row, '收藏店铺数')),
            totalFavorite: getFirstLine(getCellText(row, '总收藏数')),
            favoriteCost: getFirstLine(getCellText(row, '宝贝收藏成本')),
            cpm: getFirstLine(getCellText(row, '千次展现花费'))
        };

        // skip invalid rows
        if (!plan.planId || plan.planName === '' || plan.planName === '-') {
            return;
        }

        data.plans.push(plan);
    });

    // 提取分页信息
    var paginationEl = document.querySelector('.mxgc-pagination');
    if (paginationEl) {
        var totalMatch = paginationEl.textContent.match(/共\s*(\d+)\s*项/);
        if (totalMatch) {
            data.pagination.total = parseInt(totalMatch[1]);
        }
    }

    data.debug.plansExtracted = data.plans.length;
    return JSON.stringify(data);
})();
";

    /// <summary>
    /// 获取计划列表数据（带缓存）
    /// 注意：计划列表数据也是动态通过AJAX加载的，不能使用HTML缓存
    /// 缓存机制已禁用，每次都从网络获取以确保数据完整
    /// </summary>
    /// <param name="accountId">账户ID</param>
    /// <param name="startDate">开始日期</param>
    /// <param name="endDate">结束日期</param>
    /// <param name="progress">进度回调</param>
    /// <param name="showWindow">是否显示浏览器窗口</param>
    /// <returns>计划列表和数据来源</returns>
    public async Task<(List<DisplayPlanData> plans, string source)> GetPlansWithCacheAsync(
        string accountId, DateTime startDate, DateTime endDate,
        IProgress<string>? progress = null, bool showWindow = false)
    {
        // Set before fetching because CreateAndNavigateHiddenBrowserAsync reads _accountId from
        // this field rather than taking it as a parameter.
        _accountId = accountId;
        _isHiddenMode = !showWindow;

        // 计划列表数据依赖JavaScript动态加载，不能使用HTML缓存
        // 直接从网络获取，确保数据完整
        var plans = await GetPlansFromNetworkAsync(accountId, startDate, endDate, progress, showWindow);
        // The label records only the fetch time; the second tuple element is the literal "network"
        // on every return from this method.
        DataSourceInfo = $"实时获取 ({DateTime.Now:HH:mm})";
        return (plans, "network");
    }

    /// <summary>
    /// 缓存文件路径（静态方法供外部调用）
    /// </summary>
    public static string GetCacheFilePath(string accountId, DateTime startDate, DateTime endDate)
    {
        // The same folder and file name that SaveToCache writes, so callers can find the file: the
        // account's cache folder, a displayPlans subfolder, and a name built from both dates as
        // yyyyMMdd plus an _all.json suffix.
        var cachePath = Path.Combine(CefSharpService.GetAccountCachePath(accountId), "displayPlans");
        return Path.Combine(cachePath, $"{startDate:yyyyMMdd}_{endDate:yyyyMMdd}_all.json");
    }

    /// <summary>
    /// 检查缓存是否有效（静态方法供外部调用）
    /// </summary>
    public static (bool isValid, DateTime lastModified) IsCacheValid(string cacheFile)
    {
        if (!File.Exists(cacheFile))
            return (false, DateTime.MinValue);

        try
        {
            var lastModified = File.GetLastWriteTime(cacheFile);
            // Age is judged by the file's last write time against the 10-minute window: a file
            // written 9 minutes ago is valid, one written 11 minutes ago is not; the timestamp is
            // returned either way so callers can show it.
            var isValid = DateTime.Now - lastModified < CacheValidDuration;
            return (isValid, lastModified);
        }
        catch
        {
            // An unreadable timestamp is reported the same way as a missing file.
            return (false, DateTime.MinValue);
        }
    }

    /// <summary>
    /// 从缓存加载数据（静态方法供外部调用）
    /// </summary>
    public static List<DisplayPlanData>? LoadFromCache(string cacheFile)
    {
        // Null covers three cases (no file, unreadable or malformed JSON, a file whose Data is
        // null), so callers can tell no cache apart from an empty cached list.
        if (!File.Exists(cacheFile)) return null;

        try
        {
            var json = File.ReadAllText(cacheFile);
            var cacheData = JsonSerializer.Deserialize<DisplayPlanCacheData>(json);
            return cacheData?.Data;
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"读取计划列表缓存失败: {ex.Message}");
            return null;
        }
    }
    
    #region 隐藏窗口管理

    /// <summary>
    /// 创建并导航隐藏的浏览器窗口（32位CefSharp支持在屏幕外创建窗口进行数据加载）
    /// </summary>
    private async Task CreateAndNavigateHiddenBrowserAsync(string url, IProgress<string>? progress)
    {
        // Set first so the finally block in GetPlansFromNetworkAsync destroys this browser even if
        // creation or loading fails below.
        _isHiddenMode = true;

        // A debug window left from an earlier call is closed together with its browser before
        // the hidden one takes over the fields.
        DestroyHiddenBrowser();

        // The request context comes from CefSharpService keyed by the current _accountId, the same
        // way the debug-window path builds it.
        var requestContext = CefSharpService.CreateRequestContext(_accountId);
        _browser = new ChromiumWebBrowser
        {
            RequestContext = requestContext
        };

        // A borderless 1×1 window parked far off screen gives the WPF browser a shown host so it
        // can create its browser and load, without appearing on screen or in the taskbar.
        _debugWindow = new Window
        {
            Title = $"人群定向数据获取窗口 (账户: {_accountId})",
            Width = 1,
            Height = 1,
            Content = _browser,
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            Topmost = true,
            Left = -10000,
            Top = -10000
        };

        _debugWindow.Show();

        // Completes on the first LoadingStateChanged with IsLoading false; TrySetResult keeps any
        // later such event from throwing.
        var tcs = new TaskCompletionSource<bool>();
        EventHandler<LoadingStateChangedEventArgs>? handler = null;
        handler = (s, e) =>
        {
            if (!e.IsLoading)
            {
                tcs.TrySetResult(true);
            }
        };

        _browser.LoadingStateChanged += handler;

        try
        {
            // Setting Address starts navigation; the handler is already attached, so a fast finish
            // is not missed.
            _browser.Address = url;
            var timeoutTask = Task.Delay(TimeSpan.FromSeconds(30));
            var completedTask = await Task.WhenAny(tcs.Task, timeoutTask);
            if (completedTask == timeoutTask)
            {
                // The timeout propagates to GetPlansFromNetworkAsync, which reports it and still
                // destroys the browser in its finally block.
                throw new TimeoutException("页面加载超时");
            }

            // Load completion does not mean the table has rendered, so a fixed two-second pause
            // comes before the caller starts polling for the table.
            await Task.Delay(2000);
        }
        finally
        {
            // Detached in finally, on success or timeout, so later loading events no longer reach
            // this completion source.
            _browser.LoadingStateChanged -= handler;
        }
    }

    /// <summary>
    /// 销毁隐藏的浏览器窗口
    /// </summary>
    private void DestroyHiddenBrowser()
    {
        try
        {
            // Taken first: closing a debug window clears _browser.
            var browser = _browser;
            if (_debugWindow != null)
            {
                _debugWindow.Close();
                _debugWindow = null;
            }
            // The browser is disposed and the reference dropped so the finally check in
            // GetPlansFromNetworkAsync does not destroy it twice.
            browser?.Dispose();
            _browser = null;
        }
        catch (Exception ex)
        {
            // Failures are only logged, so cleanup never replaces the fetch's own result or
            // exception.
            System.Diagnostics.Debug.WriteLine($"关闭隐藏浏览器失败: {ex.Message}");
        }
    }
    
    #endregion
    
    #region 调试窗口管理
    
    /// <summary>
    /// 创建调试窗口
    /// </summary>
    /// <param name="accountId">账户ID</param>
    /// <param name="showByDefault">是否默认显示窗口</param>
    private void CreateDebugWindow(string accountId, bool showByDefault = false)
    {
        // Marks visible mode so the fetch's finally block leaves this window and its browser open
        // for the next call.
        _isHiddenMode = false;
        _accountId = accountId;

        // 检查窗口是否已存在且有效（窗口可能被意外关闭）
        if (_debugWindow != null && !_debugWindow.IsLoaded)
        {
            // A window that is not loaded, because it was closed or created but never shown, is
            // dropped together with its browser, and a new pair is built below.
            _debugWindow = null;
            _browser = null;
        }

        if (_debugWindow != null && _browser != null)
        {
            // 窗口已存在，根据参数决定是否显示
            if (showByDefault && _debugWindow.IsLoaded && !_debugWindow.IsVisible)
            {
                // On reuse the existing browser keeps whatever page it shows and is only brought
                // back into view; GetPlansFromNetworkAsync then navigates it to the requested
                // dates.
                _debugWindow.Show();
            }
            return;
        }
        
        // Built from the same per-account request context as the hidden path.
        var requestContext = CefSharpService.CreateRequestContext(accountId);
        _browser = new ChromiumWebBrowser
        {
            RequestContext = requestContext
        };
        
        _debugWindow = new Window
        {
            Title = $"人群定向数据获取 - 调试窗口 (账户: {accountId})",
            Width = 1200,
            Height = 800,
            Content = _browser,
            WindowStartupLocation = WindowStartupLocation.CenterScreen
        };
        
        // 窗口关闭时清理引用
        _debugWindow.Closed += (s, e) =>
        {
            // With both fields cleared after the user closes the window, the next call builds a
            // fresh browser instead of using a closed one.
            _debugWindow = null;
            _browser = null;
        };
        
        // Left unshown, the window stays unloaded, so the check at the top of the next call
        // discards it.
        if (showByDefault)
        {
            _debugWindow.Show();
        }
    }
    
    /// <summary>
    /// 等待浏览器初始化完成
    /// </summary>
    private async Task WaitForBrowserInitializedAsync()
    {
        // Throws instead of waiting when no browser exists, since there is nothing to subscribe
        // to.
        if (_browser == null)
            throw new InvalidOperationException("浏览器未创建");
        
        // An already initialized browser, such as one in a reused debug window, returns at once,
        // because the changed event would not fire again.
        if (_browser.IsBrowserInitialized)
            return;
        
        var tcs = new TaskCompletionSource<bool>();
        DependencyPropertyChangedEventHandler? handler = null;
        handler = (s, e) =>
        {
            // The event fires on any change of the property, so the value is rechecked before
            // completing.
            if (_browser.IsBrowserInitialized)
            {
                _browser.IsBrowserInitializedChanged -= handler;
                tcs.TrySetResult(true);
            }
        };
        _browser.IsBrowserInitializedChanged += handler;
        
        // Ten seconds are allowed; on timeout a TimeoutException goes up to
        // GetPlansFromNetworkAsync, which reports it.
        var timeoutTask = Task.Delay(TimeSpan.FromSeconds(10));
        var completedTask = await Task.WhenAny(tcs.Task, timeoutTask);
        
        if (completedTask == timeoutTask)
            throw new TimeoutException("浏览器初始化超时");
    }
    
    #endregion
    
    #region 导航和页面操作
    
    /// <summary>
    /// 构建计划列表页面URL
    /// </summary>
    private string BuildPlanListUrl(DateTime startDate, DateTime endDate, int offset = 0)
    {
        // Fills the template with both dates as yyyy-MM-dd and the row offset; the template fixes
        // pageSize at 100, so offsets 0, 100 and 200 select pages 1, 2 and 3.
        return string.Format(DisplayPlanListUrlTemplate,
            startDate.ToString("yyyy-MM-dd"),
            endDate.ToString("yyyy-MM-dd"),
            offset);
    }
    
    /// <summary>
    /// 导航到指定URL
    /// </summary>
    private async Task NavigateAsync(string url)
    {
        if (_browser == null)
            throw new InvalidOperationException("浏览器未初始化");
        
        // Same completion pattern as hidden navigation, except that this handler removes itself
        // once loading stops.
        var tcs = new TaskCompletionSource<bool>();
        EventHandler<LoadingStateChangedEventArgs>? handler = null;
        handler = (s, e) =>
        {
            if (!e.IsLoading)
            {
                _browser.LoadingStateChanged -= handler;
                tcs.TrySetResult(true);
            }
        };
        
        // Attached before Stop and Load so the end of this load cannot pass unobserved.
        _browser.LoadingStateChanged += handler;
        _browser.Stop();
        await Task.Delay(100);
        _browser.Load(url);
        
        var timeoutTask = Task.Delay(TimeSpan.FromSeconds(30));
        var completedTask = await Task.WhenAny(tcs.Task, timeoutTask);
        
        if (completedTask == timeoutTask)
        {
            // On timeout the handler is removed here, since it only unsubscribes itself after a
            // load finishes.
            _browser.LoadingStateChanged -= handler;
            throw new TimeoutException("页面加载超时(30秒)");
        }
    }
    
    /// <summary>
    /// 等待页面加载完成（优化版本，快速检测加载完成状态）
    /// </summary>
    private async Task WaitForPageLoadAsync()
    {
        // A fixed five-second wait takes the place of a ready signal; overlays that could cover
        // the table are dismissed afterwards.
        await Task.Delay(5000);
        await ClosePopupsAsync();
    }

    /// <summary>
    /// 关闭页面弹窗和引导
    /// </summary>
    private async Task ClosePopupsAsync()
    {
        try
        {
            if (_browser != null)
            {
                // Clicks known close buttons of dialogs, guides and modals and hides mask layers;
                // the returned text is ignored, and any failure, in the script or in the call, is
                // swallowed so popups never stop a fetch.
                await _browser.EvaluateScriptAsync(@"
(function() {
    try {
        var closeBtns = document.querySelectorAll('.fb_dlg_close, .J_fb_proxy_click_class[data-action=""close""]');
        closeBtns.forEach(function(btn) { try { btn.click(); } catch(e) {} });

        var guideClose = document.querySelector('.guide-close, .mxgc-guide-close, .close-guide');
        if (guideClose) guideClose.click();

        var modalClose = document.querySelector('.mux-modal-close, .modal-close');
        if (modalClose) modalClose.click();

        var noviceClose = document.querySelector('.novice-guide-close, .guide-skip');
        if (noviceClose) noviceClose.click();

        var masks = document.querySelectorAll('.mask, .overlay, .layer-mask, .modal-backdrop');
        masks.forEach(function(m) { m.style.display = 'none'; });

        return 'closed';
    } catch(e) {
        return 'error: ' + e.message;
    }
})();
");
            }
        }
        catch { }
    }

    /// <summary>
    /// 等待表格加载（带重试机制）
    /// </summary>
    private async Task<bool> WaitForTableLoadWithRetryAsync(int maxRetries, int timeoutSeconds)
    {
        // The status control sits in plan-list rows, and the extraction script uses the same
        // control to choose the body table, so its presence is the readiness signal.
        var primarySelector = ".mxgc-status";  // 状态选择器是最可靠的标准

        // With maxRetries 3 this polls up to three times, each after closing popups and waiting 2
        // s, so a table that never appears is given up on after roughly six seconds plus script
        // time.
        for (int attempt = 0; attempt < maxRetries; attempt++)
        {
            // 每次尝试前检查并关闭弹窗
            await ClosePopupsAsync();
            await Task.Delay(2000);

            try
            {
                // A count of 0 and a failed evaluation, for which EvaluateScriptAsync<T> yields 0,
                // both fall through to the next attempt.
                var foundSelector = await EvaluateScriptAsync<int>(
                    $"document.querySelectorAll('{primarySelector}').length"
                );

                if (foundSelector > 0)
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"等待表格加载失败(尝试{attempt+1}/{maxRetries}): {ex.Message}");
            }
        }

        // False tells the caller to stop paging; rows already collected are kept.
        return false;
    }
    
    /// <summary>
    /// 提取当前页数据（带重试）
    /// </summary>
    private async Task<List<DisplayPlanData>> ExtractPageDataWithRetryAsync(int maxRetries)
    {
        for (int attempt = 0; attempt < maxRetries; attempt++)
        {
            try
            {
                await ClosePopupsAsync();

                // The script picks the header table whose text contains an impressions title, else
                // the last one. It maps recognized column titles and their variants to canonical
                // keys by th position and reads the first body table that holds a status control.
                // Rows with under 10 cells are skipped, and total rows go into summary. Rows
                // lacking a checkbox value as planId, or whose name is empty or "-", are dropped.
                // All of it returns as a JSON string with the pagination total.
                var response = await _browser!.EvaluateScriptAsync(ExtractScript);

                // Only a successful, non-null, non-empty string result is parsed; anything else
                // counts as a failed attempt.
                if (response.Success && response.Result != null && response.Result.ToString() is string jsonStr && !string.IsNullOrEmpty(jsonStr))
                {
                    var result = JsonSerializer.Deserialize<DisplayPageExtractResult>(jsonStr);

                    // 保存总记录数（用于判断是否需要下一页）
                    if (result != null)
                    {
                        // Recorded on every parsed attempt, even when no plans came back, so the
                        // paging check sees the latest total.
                        _lastTotalItems = result.Pagination?.TotalItems ?? 0;

                        // A page that parses but yields no plans is retried the same way as an
                        // error.
                        if (result.Plans?.Count > 0)
                        {
                            return result.Plans;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"提取数据失败(尝试{attempt+1}/{maxRetries}): {ex.Message}");
            }

            // 等待后重试
            if (attempt < maxRetries - 1)
            {
                // Pauses only between attempts: three attempts wait twice, 1 s each, and after the
                // last one an empty list is returned instead of an exception.
                await Task.Delay(1000);
            }
        }

        return new List<DisplayPlanData>();
    }
    
    /// <summary>
    /// 检查是否有下一页
    /// </summary>
    private async Task<bool> HasNextPageAsync()
    {
        try
        {
            return await EvaluateScriptAsync<bool>(@"
                var nextBtn = document.querySelector('a[mx-click*=""next""], .mxgc-pagination a:last-child:not(.asiYysbixN)');
                return nextBtn && !nextBtn.className.includes('asiYysbixN');
            ");
        }
        catch
        {
            return false;
        }
    }
    
    /// <summary>
    /// 点击下一页
    /// </summary>
    private async Task ClickNextPageAsync()
    {
        try
        {
            await _browser!.EvaluateScriptAsync(@"
                var nextBtn = document.querySelector('a[mx-click*=""next""], .mxgc-pagination a:last-child:not(.asiYysbixN)');
                if (nextBtn) nextBtn.click();
            ");
        }
        catch { }
    }
    
    /// <summary>
    /// 执行JavaScript并返回结果
    /// </summary>
    private async Task<T?> EvaluateScriptAsync<T>(string script)
    {
        // Without a browser, or when the script fails or yields null, the default of T comes back
        // (0 for int, false for bool), so callers see nothing found rather than an exception.
        if (_browser == null)
            return default;

        var result = await _browser.EvaluateScriptAsync(script);
        if (result.Success && result.Result != null)
        {
            if (result.Result is T typedResult)
                return typedResult;
            // A result of another runtime type is converted, e.g. a numeric result to the int a
            // count query asks for; a value that cannot be converted throws here.
            return (T)Convert.ChangeType(result.Result, typeof(T));
        }
        return default;
    }
    
    #endregion
    
    #region 数据获取
    
    /// <summary>
    /// 从网络获取计划列表数据
    /// </summary>
    private async Task<List<DisplayPlanData>> GetPlansFromNetworkAsync(
        string accountId, DateTime startDate, DateTime endDate,
        IProgress<string>? progress = null, bool showWindow = false)
    {
        // Rows from every page accumulate here and are returned even if a later page fails.
        var allPlans = new List<DisplayPlanData>();
        // The exception is held instead of rethrown at once so the finally cleanup runs first and
        // partial results can still be returned.
        Exception? caughtException = null;
        
        try
        {
            progress?.Report("正在初始化浏览器...");
            
            if (showWindow)
            {
                // 正常模式：先创建窗口再加载页面
                CreateDebugWindow(accountId, showByDefault: true);
                // Visible mode initializes the browser (returning at once for a reused one),
                // navigates, then waits and closes popups.
                await WaitForBrowserInitializedAsync();
                
                var url = BuildPlanListUrl(startDate, endDate, 0);
                progress?.Report("正在加载页面...");
                await NavigateAsync(url);
                await WaitForPageLoadAsync();
            }
            else
            {
                // 隐藏模式：使用带URL参数的方式
                var hiddenUrl = BuildPlanListUrl(startDate, endDate, 0);
                System.Diagnostics.Debug.WriteLine($"[{accountId}] 隐藏模式URL: {hiddenUrl}");
                
                // Hidden mode builds a fresh off-screen browser that loads the first page
                // directly.
                await CreateAndNavigateHiddenBrowserAsync(hiddenUrl, progress);
            }
            
            // 提取数据（带分页）
            int currentPage = 1;
            int offset = 0;

            while (true)
            {
                progress?.Report($"正在读取第 {currentPage} 页...");

                // A page that never shows a status control ends paging; earlier pages stay in
                // allPlans.
                var tableLoaded = await WaitForTableLoadWithRetryAsync(maxRetries: 3, timeoutSeconds: 10);
                
                if (!tableLoaded)
                {
                    progress?.Report($"第 {currentPage} 页加载超时");
                    break;
                }
                
                // An empty result after all retries still goes on to the total check below.
                var pageData = await ExtractPageDataWithRetryAsync(maxRetries: 3);
                allPlans.AddRange(pageData);
                progress?.Report($"已获取 {allPlans.Count} 条数据...");

                // 检查是否需要下一页（用总记录数判断）
                if (_lastTotalItems > allPlans.Count)
                {
                    // Paging by total: with a total of 250, the pages bring the count to 100, 200
                    // and then 250 at offsets 0, 100 and 200, and the loop stops once the count
                    // reaches the total; a total of 0 stops after the first page.
                    offset += 100;
                    var nextPageUrl = BuildPlanListUrl(startDate, endDate, offset);
                    // Later pages are reached by loading the offset URL, followed by a
                    // three-second pause before the table is polled again.
                    await NavigateAsync(nextPageUrl);
                    await Task.Delay(3000);
                    currentPage++;
                }
                else
                {
                    break;
                }
            }

            // 保存缓存
            if (allPlans.Count > 0)
            {
                // Written only when rows exist, so an empty fetch leaves any earlier file for the
                // same dates untouched.
                SaveToCache(accountId, startDate, endDate, allPlans);
            }

            progress?.Report($"加载完成，共 {allPlans.Count} 条数据");
        }
        catch (TimeoutException ex)
        {
            progress?.Report($"加载超时: {ex.Message}");
            caughtException = ex;
        }
        catch (Exception ex)
        {
            progress?.Report($"加载失败: {ex.Message}");
            caughtException = ex;
        }
        finally
        {
            // Only the off-screen browser is destroyed here; a visible debug window stays up with
            // its browser for the next call or for Dispose.
            if (_isHiddenMode && _browser != null)
            {
                DestroyHiddenBrowser();
            }
        }
        
        // A failure is rethrown only when nothing was collected; with partial rows the error is
        // reported only through progress, and the rows are returned.
        if (caughtException != null && allPlans.Count == 0)
        {
            throw caughtException;
        }
        
        return allPlans;
    }
    
    /// <summary>
    /// 保存数据到缓存
    /// </summary>
    private void SaveToCache(string accountId, DateTime startDate, DateTime endDate, List<DisplayPlanData> plans)
    {
        try
        {
            // Matches GetCacheFilePath, so IsCacheValid and LoadFromCache find this file; the
            // folder is created if missing, and a file for the same account and dates is
            // overwritten.
            var cachePath = Path.Combine(CefSharpService.GetAccountCachePath(accountId), "displayPlans");
            Directory.CreateDirectory(cachePath);
            
            var cacheFile = Path.Combine(cachePath, $"{startDate:yyyyMMdd}_{endDate:yyyyMMdd}_all.json");
            // The wrapper stores the account, both dates as yyyy-MM-dd and the save time next to
            // the rows, which LoadFromCache reads back from Data.
            var cacheData = new DisplayPlanCacheData
            {
                ShopId = accountId,
                StartDate = startDate.ToString("yyyy-MM-dd"),
                EndDate = endDate.ToString("yyyy-MM-dd"),
                LastUpdate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                Data = plans
            };
            
            var json = JsonSerializer.Serialize(cacheData, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(cacheFile, json);
        }
        catch (Exception ex)
        {
            // Cache write failures are only logged; the fetched rows are still returned to the
            // caller.
            System.Diagnostics.Debug.WriteLine($"保存缓存失败: {ex.Message}");
        }
    }
    
    #endregion
    
    #region 资源清理
    
    /// <summary>
    /// 清理资源
    /// </summary>
    private void Cleanup()
    {
        try
        {
            // Closes the held window, visible or off-screen, then disposes the browser if it is
            // still referenced; any error is swallowed.
            if (_debugWindow != null)
            {
                _debugWindow.Close();
                _debugWindow = null;
            }
            
            if (_browser != null)
            {
                _browser.Dispose();
                _browser = null;
            }
        }
        catch { }
    }
    
    public void Dispose()
    {
        // The flag makes repeated Dispose calls do nothing after the first.
        if (!_disposed)
        {
            Cleanup();
            _disposed = true;
        }
    }
    
    #endregion
}
