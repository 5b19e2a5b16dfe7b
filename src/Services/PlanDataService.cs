/*
 * Collects a list of advertising plans by loading a campaign search page in a CefSharp
 * ChromiumWebBrowser hosted in a WPF window, injecting a script that reads the results table, and
 * paging through it with the page's own next link. The browser lives either in a visible debug
 * window that is kept for reuse or in a one-pixel offscreen window that is torn down after each
 * fetch. Both modes share the _browser and _debugWindow fields, and every script helper goes
 * through them, so navigation must finish before the table is waited on, extracted or paged. Rows
 * arrive as JSON, are deserialized into PlanData, and are written as one per-account JSON cache
 * file before an optional filter by bid type is applied. Static helpers build cache paths, check
 * cache age and read cache files without touching the browser.
 */
using CefSharp;
using CefSharp.Wpf;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using PelneFen.Models;

namespace PelneFen.Services
{
    /// <summary>
    /// 计划数据服务 - 通过 CefSharp 提取计划列表数据
    /// </summary>
    public class PlanDataService : IDisposable
    {
        /// <summary>
        /// Format slots {0} and {1} take the start and end dates as four-digit year, month and day
        /// joined by hyphens (see BuildPlanListUrl); offset=0 opens the first page, and
        /// pageSize=100 lets each page hold up to 100 rows before the paging loop must click next.
        /// </summary>
        private const string PlanListUrlTemplate = "https://one.alimama.com/index.html#!/manage/search?searchKey=itemId&mx_bizCode=onebpSearch&tab=campaign&startTime={0}&endTime={1}&offset=0&pageSize=100";

        /// <summary>
        /// The script runs inside the page and returns one JSON string. Header cells are matched by
        /// exact title to canonical keys, with alternate titles mapped onto the same key. Any row
        /// with fewer than 10 cells is skipped. A row whose status cell holds a total marker fills
        /// summary instead of plans. Every plan field is a string trimmed to its first line after
        /// zero-width and no-break characters are removed. Status stays the unknown text when no
        /// start or pause marker is present, and campaignId falls back to the plan ID column when
        /// the checkbox has no value.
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

    // 动态检测列索引 - 从主表格表头读取列名
    var columnMap = {};
    // 使用精确选择器定位主表格表头（避免匹配页面其他区域的thead）
    var headerRow = document.querySelector('[mx-stickytable-wrapper=""head""] thead tr');

    if (headerRow) {
        var headers = headerRow.querySelectorAll('th');
        headers.forEach(function(th, index) {
            // 优先从下拉菜单标签提取列名（如：状态、计划）
            var label = th.querySelector('.asiYysbifo');
            var title = '';
            if (label) {
                title = label.textContent.trim();
            } else {
                // 其次从 mx-stickytable-th 属性提取（如：预算、分时折扣）
                var textSpan = th.querySelector('[mx-stickytable-th=""text""]');
                if (textSpan) {
                    title = textSpan.textContent.trim();
                } else {
                    // 最后从 mxgc-popover 提取（如：展现量、点击量）
                    var popover = th.querySelector('.mxgc-popover');
                    if (popover) {
                        title = popover.textContent.trim();
                    }
                }
            }
            // 映射列名到索引 - 使用精确匹配避免覆盖问题
            // 固定列
            if (title === '状态') columnMap['状态'] = index;
            else if (title === '计划') columnMap['计划'] = index;
            else if (title === '预算') columnMap['预算'] = index;
            else if (title === '分时折扣') columnMap['分时折扣'] = index;
            else if (title === '出价方式') columnMap['出价方式'] = index;
            else if (title === '投放日期') columnMap['投放日期'] = index;
            // 数据列 - 精确匹配避免展现量被千次展现花费覆盖等问题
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
            else if (title === '计划ID') columnMap['计划ID'] = index;
            else if (title === '千次展现花费' || title === '千次展现花费(元)') columnMap['千次展现花费'] = index;
            else if (title === '抢位成功率') columnMap['抢位成功率'] = index;
        });
    }

    // 输出列信息
    Object.keys(columnMap).forEach(function(name) {
        data.columns.push({ title: name, index: columnMap[name] });
    });

    // 调试：输出原始列名列表
    data.debug.columnMap = columnMap;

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
        // 移除零宽字符、不间断空格等特殊字符
        var cleaned = text.replace(/[\u200B-\u200D\uFEFF\u00A0\u200E\u200F]/g, '');
        // 按换行分割，取第一行
        return cleaned.split('\n')[0].trim();
    };

    // 获取所有数据行 - 使用 tr[mxv] 选择器，跳过操作按钮行
    var allRows = document.querySelectorAll('tr[mxv]');
    data.debug.totalRows = allRows.length;

    // 调试：输出第一个有效数据行的内容
    var debugFirstRow = true;

    allRows.forEach(function(row) {
        // 跳过操作按钮行
        if (row.getAttribute('mx-stickytable-operation') === 'line') {
            return;
        }

        // 跳过 thead 中的行
        if (row.closest('thead')) {
            return;
        }

        // 检查是否有足够的数据单元格
        var cells = row.querySelectorAll('td');
        if (cells.length < 10) {
            return;
        }

        // 调试：输出第一个数据行的所有td内容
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

        // 提取状态 - 从 mx-view 属性中获取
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

        // 提取计划名称 - 从链接获取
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

        // 提取计划ID - 从复选框获取
        var planId = '';
        var checkbox = row.querySelector('input[type=""checkbox""]');
        if (checkbox) {
            planId = checkbox.value || '';
        }

        // 提取出价方式及附加信息
        var bidType = '';
        var bidTypeDisplay = '';
        var bidText = getCellText(row, '出价方式');
        if (bidText.includes('手动出价') || bidText.includes('手动')) {
            bidType = 'standard';
            bidTypeDisplay = '手动出价';
        } else if (bidText.includes('智能投放') || bidText.includes('智能')) {
            bidType = 'smart';
            bidTypeDisplay = '智能出价';
            // 提取附加信息（优化目标，如投入产出比7）
            var extraText = bidText.replace(/智能投放|智能/g, '').trim();
            if (extraText) {
                bidTypeDisplay += '：' + extraText;
            }
        }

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

        // 提取投放日期
        var launchDate = '';
        var dateCell = cells[columnMap['投放日期']];
        if (dateCell) {
            var dateDiv = dateCell.querySelectorAll('div');
            if (dateDiv.length > 0) {
                launchDate = dateDiv[0].textContent.trim();
            }
        }

        // 构建计划对象
        var plan = {
            planId: planId,
            planName: planName,
            planType: bidType,
            planTypeDisplay: bidTypeDisplay,
            status: status,
            budget: budget,
            timeDiscount: timeDiscount,
            launchDate: launchDate,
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
            campaignId: planId || getFirstLine(getCellText(row, '计划ID')),
            cpm: getFirstLine(getCellText(row, '千次展现花费')),
            grabSuccessRate: getFirstLine(getCellText(row, '抢位成功率')),
            groupName: groupName
        };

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
})();";

        /// <summary>
        /// The one browser every script helper talks to; null means no page is open and makes
        /// EvaluateScriptAsync return default.
        /// </summary>
        private ChromiumWebBrowser? _browser;
        /// <summary>
        /// Host window for _browser in both modes: a large visible debug window or a 1-by-1
        /// offscreen window in hidden mode.
        /// </summary>
        private Window? _debugWindow;
        /// <summary>
        /// Set by Dispose so that Cleanup runs only once.
        /// </summary>
        private bool _disposed;
        /// <summary>
        /// Tracks the last shown or hidden state reported through DebugWindowVisibilityChanged;
        /// IsDebugWindowVisible reads the window itself instead.
        /// </summary>
        private bool _isDebugVisible;
        /// <summary>
        /// Decides whether GetPlansFromNetworkAsync destroys the browser in its finally block;
        /// showWindow flips it to false for the fetch.
        /// </summary>
        private bool _isHiddenMode = true; // 默认隐藏模式
        /// <summary>
        /// Read by CreateAndNavigateHiddenBrowserAsync for the request context and window title, so
        /// it must be set before a hidden browser is built.
        /// </summary>
        private string _accountId = string.Empty; // 添加账户ID字段

        /// <summary>
        /// 调试窗口显示状态变化事件
        /// </summary>
        public event Action<bool>? DebugWindowVisibilityChanged;

        /// <summary>
        /// 数据来源信息 (如 "本地缓存", "实时获取")
        /// </summary>
        public string DataSourceInfo { get; private set; } = string.Empty;

        /// <summary>
        /// 获取缓存文件路径
        /// </summary>
        public static string GetCacheFilePath(string accountId, string planType, DateTime startDate, DateTime endDate)
        {
            // Produces <account cache>/plans/<start>_<end>_<planType>.json with compact yyyyMMdd
            // dates. SaveToCache always writes the "_all" variant, so this path names a written
            // file only when planType is "all".
            var cacheDir = Path.Combine(CefSharpService.GetAccountCachePath(accountId), "plans");
            return Path.Combine(cacheDir, $"{startDate:yyyyMMdd}_{endDate:yyyyMMdd}_{planType}.json");
        }

        /// <summary>
        /// 检查本地缓存是否有效 (10分钟内)
        /// </summary>
        private static readonly TimeSpan CacheValidDuration = TimeSpan.FromMinutes(10);

        /// <summary>
        /// A cache counts as valid only when its last write is strictly less than 10 minutes old: a
        /// file written 9 minutes ago gives true, and one written exactly 10 minutes ago gives
        /// false. The write time is returned even when stale, so callers can display it.
        /// </summary>
        public static (bool isValid, DateTime lastUpdate) IsCacheValid(string cacheFile)
        {
            if (!File.Exists(cacheFile))
            {
                // A missing file reports DateTime.MinValue as its update time, the same value as a
                // read failure below.
                return (false, DateTime.MinValue);
            }

            try
            {
                var fileInfo = File.GetLastWriteTime(cacheFile);
                var age = DateTime.Now - fileInfo;
                return (age < CacheValidDuration, fileInfo);
            }
            catch
            {
                // Any I/O error reading the timestamp is treated like a missing file, not thrown.
                return (false, DateTime.MinValue);
            }
        }

        /// <summary>
        /// 从缓存加载计划数据
        /// </summary>
        public static List<PlanData>? LoadFromCache(string cacheFile)
        {
            // Gives null both for a missing file and for unreadable or malformed JSON, so callers
            // cannot tell these apart; otherwise the stored Data list is returned, which may
            // itself be null.
            if (!File.Exists(cacheFile))
            {
                return null;
            }

            try
            {
                var json = File.ReadAllText(cacheFile);
                var cacheData = System.Text.Json.JsonSerializer.Deserialize<PlanCacheData>(json);
                return cacheData?.Data;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// 获取计划数据（实时获取）
        /// </summary>
        /// <param name="accountId">账户ID</param>
        /// <param name="startDate">开始日期</param>
        /// <param name="endDate">结束日期</param>
        /// <param name="planType">计划类型: all, standard, smart</param>
        /// <param name="progress">进度报告</param>
        /// <param name="showWindow">是否显示调试窗口</param>
        /// <returns>计划数据列表和数据来源</returns>
        public async Task<(List<PlanData> plans, string dataSource)> GetPlansWithCacheAsync(
            string accountId,
            DateTime startDate,
            DateTime endDate,
            string planType,
            IProgress<string>? progress = null,
            bool showWindow = false)
        {
            // Despite its name, this always fetches live and never reads the cache; it only
            // records the account and the window mode for the helpers that follow.
            _accountId = accountId;
            // showWindow false puts the fetch in hidden mode, which makes the browser get
            // destroyed when the fetch ends.
            _isHiddenMode = !showWindow;

            // 实时获取
            var plans = await GetPlansFromNetworkAsync(accountId, startDate, endDate, planType, progress, showWindow);
            // Updated only after the fetch returns; if GetPlansFromNetworkAsync throws,
            // DataSourceInfo keeps its earlier value.
            DataSourceInfo = $"实时获取 ({DateTime.Now:HH:mm})";
            return (plans, "network");
        }

        /// <summary>
        /// 从网络获取计划数据（实时）
        /// </summary>
        /// <param name="accountId">账户ID</param>
        /// <param name="startDate">开始日期</param>
        /// <param name="endDate">结束日期</param>
        /// <param name="planType">计划类型: all, standard, smart</param>
        /// <param name="progress">进度报告</param>
        /// <param name="showWindow">是否显示调试窗口（默认第一次为true，刷新时为false）</param>
        private async Task<List<PlanData>> GetPlansFromNetworkAsync(
            string accountId,
            DateTime startDate,
            DateTime endDate,
            string planType,
            IProgress<string>? progress = null,
            bool showWindow = false)
        {
            // Rows from every page collect here, so a failure on a later page still leaves the
            // earlier pages available to return.
            var allPlans = new List<PlanData>();
            // The exception is held rather than rethrown at once so the finally block can release
            // the hidden browser and partial data can still be returned.
            Exception? caughtException = null;

            try
            {
                // 1. 初始化浏览器
                progress?.Report("正在初始化浏览器...");
                // The visible path reuses or creates the debug window, waits for the browser to
                // initialize, and then navigates and waits 3 s plus popup closing. The hidden path
                // always builds a new offscreen browser, and its navigation wait already includes
                // a 2 s settle delay.
                if (showWindow)
                {
                    CreateDebugWindow(accountId, showByDefault: true);
                    await WaitForBrowserInitializedAsync();
                    var url = BuildPlanListUrl(startDate, endDate);
                    progress?.Report("正在加载页面...");
                    await NavigateAsync(url);
                    await WaitForPageLoadAsync();
                }
                else
                {
                    var url = BuildPlanListUrl(startDate, endDate);
                    await CreateAndNavigateHiddenBrowserAsync(url, progress);
                }

                // 3. 循环翻页提取数据
                int currentPage = 1;
                // Each pass reads one page; the loop ends when the table never appears, or when
                // HasNextPageAsync reports no next link, which it also does after any script
                // error.
                while (true)
                {
                    progress?.Report($"正在读取第 {currentPage} 页...");

                    // 4. 等待表格加载并验证数据
                    var tableLoaded = await WaitForTableLoadWithRetryAsync(3, 10);
                    // Up to three attempts with 3 s pauses between them; a miss ends paging but
                    // keeps the pages already read.
                    if (!tableLoaded)
                    {
                        progress?.Report($"第 {currentPage} 页加载超时");
                        break;
                    }

                    // 5. 提取当前页数据（带重试）
                    var pagePlans = await ExtractPageDataWithRetryAsync(3);
                    // After three failed attempts, ExtractPageDataWithRetryAsync gives an empty
                    // list rather than throwing, so an unreadable page adds nothing and paging
                    // still continues.
                    allPlans.AddRange(pagePlans);

                    progress?.Report($"已获取 {allPlans.Count} 条数据...");

                    // 6. 检查是否有下一页
                    var hasNextPage = await HasNextPageAsync();
                    if (!hasNextPage)
                    {
                        break;
                    }

                    // 7. 点击下一页
                    await ClickNextPageAsync();
                    // The table check only counts rows and cannot tell the old page from the new
                    // one, so this pause is what gives the next page time to replace the previous
                    // rows before they are read again.
                    await Task.Delay(3000);
                    currentPage++;
                }

                // 保存到缓存
                if (allPlans.Count > 0)
                {
                    // Saved before the bid-type filter, so the cache file always holds every
                    // extracted plan whatever planType was asked for.
                    SaveToCache(accountId, startDate, endDate, allPlans);
                }

                progress?.Report($"加载完成，共 {allPlans.Count} 条数据");
            }
            catch (TimeoutException ex)
            {
                // Timeouts from initialization or navigation land here; the message goes to
                // progress and the exception waits for the check below.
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
                // Only hidden-mode browsers are torn down; a visible debug window stays open with
                // its browser so a later call can reuse it.
                if (_isHiddenMode && _browser != null)
                {
                    DestroyHiddenBrowser();
                }
            }

            // 如果有异常且没有数据，抛出异常
            if (caughtException != null && allPlans.Count == 0)
            {
                // A failure is raised only when nothing was collected; if some pages succeeded
                // before the error, those rows are returned and the error is seen only through
                // progress.
                throw caughtException;
            }

            // 过滤数据 - 只在有实际数据时应用过滤
            var hasActualPlanType = allPlans.Any(p => !string.IsNullOrEmpty(p.PlanType));
            // Filtering is skipped when no extracted plan has a bid type or when planType is
            // empty or "all", so an unreadable bid column returns everything. Otherwise only plans whose
            // PlanType equals planType exactly are kept.
            if (hasActualPlanType && !string.IsNullOrEmpty(planType) && planType != "all")
            {
                // The comparison is exact and case-sensitive against the script's bid type
                // strings, so "standard" keeps manual-bid plans and "smart" keeps smart-bid plans,
                // while any other value keeps none.
                var filtered = allPlans.Where(p => p.PlanType == planType).ToList();
                return filtered;
            }

            return allPlans;
        }

        /// <summary>
        /// 获取计划列表数据（向后兼容旧版本）
        /// </summary>
        /// <param name="accountId">账户ID</param>
        /// <param name="startDate">开始日期</param>
        /// <param name="endDate">结束日期</param>
        /// <param name="planType">计划类型: all, standard, smart</param>
        /// <param name="progress">进度报告</param>
        /// <param name="showWindow">是否显示调试窗口（默认第一次为true，刷新时为false）</param>
        public async Task<List<PlanData>> GetPlansAsync(
            string accountId,
            DateTime startDate,
            DateTime endDate,
            string planType,
            IProgress<string>? progress = null,
            bool showWindow = false)
        {
            // A thin wrapper that drops the data source tag returned by GetPlansWithCacheAsync.
            var (plans, _) = await GetPlansWithCacheAsync(accountId, startDate, endDate, planType, progress, showWindow);
            return plans;
        }

        /// <summary>
        /// 创建隐藏浏览器并导航到指定URL
        /// </summary>
        private async Task CreateAndNavigateHiddenBrowserAsync(string url, IProgress<string>? progress)
        {
            // Hidden mode is set before anything else so the finally block in
            // GetPlansFromNetworkAsync destroys this browser even if navigation throws.
            _isHiddenMode = true;

            // A debug window left from an earlier call is closed together with its browser before
            // the hidden one takes over the fields.
            DestroyHiddenBrowser();

            // The request context is built from the stored account ID, so _accountId must already
            // be set by GetPlansWithCacheAsync.
            var requestContext = CefSharpService.CreateRequestContext(_accountId);

            _browser = new ChromiumWebBrowser
            {
                RequestContext = requestContext
            };

            // Showing the window gives the WPF browser control a live host, while the 1-by-1 size,
            // missing taskbar entry and position far off screen keep it out of view.
            _debugWindow = new Window
            {
                Title = "隐藏数据获取窗口 (账户: " + _accountId + ")",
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

            // The handler completes on the first report that loading has stopped; TrySetResult
            // makes later reports harmless.
            var loadTcs = new TaskCompletionSource<bool>();
            EventHandler<LoadingStateChangedEventArgs>? handler = (s, e) =>
            {
                if (!e.IsLoading)
                {
                    loadTcs.TrySetResult(true);
                }
            };
            _browser.LoadingStateChanged += handler;

            try
            {
                // Assigning Address starts the load; a 30 s timeout raises TimeoutException, which
                // the caller reports as a timeout.
                _browser.Address = url;
                var timeoutTask = Task.Delay(TimeSpan.FromSeconds(30));
                var completedTask = await Task.WhenAny(loadTcs.Task, timeoutTask);
                if (completedTask == timeoutTask)
                {
                    throw new TimeoutException("页面加载超时");
                }
                // The extra 2 s after loading stops gives the page's own scripts time to render
                // the table before it is waited on.
                await Task.Delay(2000);
            }
            finally
            {
                // The handler is detached on success and on timeout alike, so later navigations do
                // not hit a completed task source.
                _browser.LoadingStateChanged -= handler;
            }
        }

        /// <summary>
        /// 销毁隐藏浏览器资源
        /// </summary>
        private void DestroyHiddenBrowser()
        {
            // Any exception from closing or disposing is swallowed, so cleanup in a finally block
            // cannot replace the fetch result with a cleanup error.
            try
            {
                // Taken first: closing a debug window clears _browser.
                var browser = _browser;
                if (_debugWindow != null)
                {
                    _debugWindow.Close();
                    _debugWindow = null;
                }
                // The browser is disposed and the reference dropped once its window is closed.
                browser?.Dispose();
                _browser = null;
            }
            catch (Exception)
            {
                // 忽略清理异常
            }
        }

        /// <summary>
        /// Builds the visible browser window or reuses the existing one; showByDefault false leaves
        /// a newly built window created but not shown.
        /// </summary>
        private void CreateDebugWindow(string accountId, bool showByDefault = false)
        {
            _isHiddenMode = false;
            _accountId = accountId;

            // A window that was never shown or is no longer loaded is dropped together with its
            // browser reference, so a fresh pair is built below.
            if (_debugWindow != null && !_debugWindow.IsLoaded)
            {
                _debugWindow = null;
                _browser = null;
            }

            // Reuse path: a live window with a browser is kept, and if it is hidden it is shown
            // again only when showByDefault asks for it, raising the event just in that case.
            if (_debugWindow != null && _browser != null)
            {
                if (showByDefault && _debugWindow.IsLoaded && !_debugWindow.IsVisible)
                {
                    _debugWindow.Show();
                    _isDebugVisible = true;
                    DebugWindowVisibilityChanged?.Invoke(true);
                }
                return;
            }

            var requestContext = CefSharpService.CreateRequestContext(accountId);

            _browser = new ChromiumWebBrowser
            {
                RequestContext = requestContext
            };

            _debugWindow = new Window
            {
                Title = $"计划数据获取 - 调试窗口 (账户: {accountId})",
                Width = 1200,
                Height = 800,
                Content = _browser,
                WindowStartupLocation = WindowStartupLocation.CenterScreen
            };

            // When the user closes the window, both fields are cleared so the next fetch builds a
            // new pair, and listeners are told it is no longer visible.
            _debugWindow.Closed += (s, e) =>
            {
                _isDebugVisible = false;
                DebugWindowVisibilityChanged?.Invoke(false);
                _debugWindow = null;
                _browser = null;
            };

            if (showByDefault)
            {
                _debugWindow.Show();
                _isDebugVisible = true;
                DebugWindowVisibilityChanged?.Invoke(true);
            }
        }

        /// <summary>
        /// Without a live window, the fields are reset and no event fires. Otherwise visibility
        /// flips and the new state is always raised, even though Hide keeps the browser alive.
        /// </summary>
        public void ToggleDebugWindow()
        {
            if (_debugWindow == null || !_debugWindow.IsLoaded)
            {
                _isDebugVisible = false;
                _debugWindow = null;
                return;
            }

            if (_debugWindow.IsVisible)
            {
                _debugWindow.Hide();
                _isDebugVisible = false;
            }
            else
            {
                _debugWindow.Show();
                _isDebugVisible = true;
            }

            DebugWindowVisibilityChanged?.Invoke(_isDebugVisible);
        }

        /// <summary>
        /// Computed from the window itself, so it stays correct even if _isDebugVisible falls out
        /// of step.
        /// </summary>
        public bool IsDebugWindowVisible => _debugWindow != null && _debugWindow.IsLoaded && _debugWindow.IsVisible;

        /// <summary>
        /// Raises the event only when the window was actually hidden, so a repeated call on a
        /// visible window is silent.
        /// </summary>
        public void ShowDebugWindow()
        {
            if (_debugWindow == null || !_debugWindow.IsLoaded)
            {
                _isDebugVisible = false;
                _debugWindow = null;
                return;
            }

            if (!_debugWindow.IsVisible)
            {
                _debugWindow.Show();
                _isDebugVisible = true;
                DebugWindowVisibilityChanged?.Invoke(true);
            }
        }

        /// <summary>
        /// Hiding keeps both window and browser alive, unlike closing, so the next visible fetch
        /// can reuse them without reloading the session.
        /// </summary>
        public void HideDebugWindow()
        {
            if (_debugWindow == null || !_debugWindow.IsLoaded)
            {
                _isDebugVisible = false;
                _debugWindow = null;
                return;
            }

            if (_debugWindow.IsVisible)
            {
                _debugWindow.Hide();
                _isDebugVisible = false;
                DebugWindowVisibilityChanged?.Invoke(false);
            }
        }

        /// <summary>
        /// Returns at once when the browser is already initialized. Otherwise it waits up to 10 s
        /// for IsBrowserInitializedChanged to report true, and that handler detaches itself when it
        /// fires.
        /// </summary>
        private async Task WaitForBrowserInitializedAsync()
        {
            if (_browser == null)
                throw new InvalidOperationException("浏览器未创建");

            if (_browser.IsBrowserInitialized)
                return;

            var tcs = new TaskCompletionSource<bool>();

            DependencyPropertyChangedEventHandler? handler = null;
            handler = (s, e) =>
            {
                if (_browser.IsBrowserInitialized)
                {
                    _browser.IsBrowserInitializedChanged -= handler;
                    tcs.TrySetResult(true);
                }
            };

            _browser.IsBrowserInitializedChanged += handler;

            var timeoutTask = Task.Delay(TimeSpan.FromSeconds(10));
            var completedTask = await Task.WhenAny(tcs.Task, timeoutTask);

            if (completedTask == timeoutTask)
            {
                // TimeoutException here propagates to GetPlansFromNetworkAsync, which reports it
                // and rethrows only if no rows were collected.
                throw new TimeoutException("浏览器初始化超时");
            }
        }

        private string BuildPlanListUrl(DateTime startDate, DateTime endDate)
        {
            // Both dates use the yyyy-MM-dd pattern expected by the URL's startTime and endTime
            // parameters.
            return string.Format(PlanListUrlTemplate,
                startDate.ToString("yyyy-MM-dd"),
                endDate.ToString("yyyy-MM-dd"));
        }

        /// <summary>
        /// Any current load is stopped and, after a 100 ms pause, the new URL is loaded. The task
        /// completes when loading is next reported as stopped, or throws TimeoutException after 30
        /// s.
        /// </summary>
        private async Task NavigateAsync(string url)
        {
            if (_browser == null)
                throw new InvalidOperationException("浏览器未初始化");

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

            // Subscribed before Stop and Load so that no loading state change can be missed.
            _browser.LoadingStateChanged += handler;
            _browser.Stop();
            await Task.Delay(100);
            _browser.Load(url);

            var timeoutTask = Task.Delay(TimeSpan.FromSeconds(30));
            var completedTask = await Task.WhenAny(tcs.Task, timeoutTask);

            if (completedTask == timeoutTask)
            {
                // On timeout the handler is detached here, because it only detaches itself when
                // loading actually finishes.
                _browser.LoadingStateChanged -= handler;
                throw new TimeoutException("页面加载超时(30秒)");
            }
        }

        /// <summary>
        /// A fixed 3 s pause followed by popup closing, used only on the visible path; the hidden
        /// path has its own 2 s pause after loading.
        /// </summary>
        private async Task WaitForPageLoadAsync()
        {
            await Task.Delay(3000);
            await ClosePopupsAsync();
        }

        /// <summary>
        /// Clicks close buttons of feedback dialogs, guides and modals, and hides mask elements
        /// with display none so they do not cover the table. Errors inside the script come back as
        /// a string and are ignored, and a missing browser makes the whole step a no-op.
        /// </summary>
        private async Task ClosePopupsAsync()
        {
            try
            {
                if (_browser != null)
                {
                    await _browser.EvaluateScriptAsync(@"
(function() {
    try {
        // 关闭反馈弹窗
        var closeBtns = document.querySelectorAll('.fb_dlg_close, .J_fb_proxy_click_class[data-action=""close""]');
        closeBtns.forEach(function(btn) { try { btn.click(); } catch(e) {} });

        // 关闭引导层
        var guideClose = document.querySelector('.guide-close, .mxgc-guide-close, .close-guide');
        if (guideClose) guideClose.click();

        // 关闭模态框
        var modalClose = document.querySelector('.mux-modal-close, .modal-close');
        if (modalClose) modalClose.click();

        // 关闭新手指引
        var noviceClose = document.querySelector('.novice-guide-close, .guide-skip');
        if (noviceClose) noviceClose.click();

        // 隐藏遮罩层
        var masks = document.querySelectorAll('.mask, .overlay, .layer-mask, .modal-backdrop');
        masks.forEach(function(m) { m.style.display = 'none'; });

        return 'closed';
    } catch(e) {
        return 'error: ' + e.message;
    }
})();");
                }
            }
            catch (Exception)
            {
                // 忽略错误
            }
        }

        /// <summary>
        /// Each attempt closes popups and then tries the selectors in order, returning true as soon
        /// as one matches at least one element. Returns false only after every attempt finds
        /// nothing.
        /// </summary>
        private async Task<bool> WaitForTableLoadWithRetryAsync(int maxRetries, int timeoutSeconds)
        {
            // Ordered from the page-specific row attribute that ExtractScript also reads to more
            // generic table rows; any single match is enough to count the table as loaded.
            var tableSelectors = new[]
            {
                "tr[mxv]",
                "table tbody tr",
                ".mxgc-table tbody tr",
                "[mx-stickytable-shadow] tr",
                ".data-table tbody tr"
            };

            for (int retry = 0; retry < maxRetries; retry++)
            {
                await ClosePopupsAsync();

                try { await EvaluateScriptAsync<string>("window.location.href"); } catch { }
                try { await EvaluateScriptAsync<bool>("document.querySelector('.fb_dlg_close, .mux-modal-close, .modal') !== null"); } catch { }

                foreach (var selector in tableSelectors)
                {
                    try
                    {
                        var rowCount = await EvaluateScriptAsync<int>($"document.querySelectorAll('{selector}').length");
                        if (rowCount > 0)
                        {
                            return true;
                        }
                    }
                    catch { }
                }

                try { var noData = await EvaluateScriptAsync<string>("document.querySelector('.empty-data, .no-data, .no-result')?.innerText || ''"); var isEmpty = !string.IsNullOrEmpty(noData); } catch { }

                // No pause follows the last attempt, so three attempts add at most 6 s of waiting
                // beyond the script calls themselves.
                if (retry < maxRetries - 1)
                {
                    await Task.Delay(3000);
                }
            }

            return false;
        }

        /// <summary>
        /// Runs ExtractScript, deserializes its JSON, and returns the first non-empty plan list. An
        /// empty list counts as a failed attempt, so a truly empty page costs every attempt and the
        /// pauses between them before an empty list comes back.
        /// </summary>
        private async Task<List<PlanData>> ExtractPageDataWithRetryAsync(int maxRetries)
        {
            for (int i = 0; i < maxRetries; i++)
            {
                try
                {
                    await ClosePopupsAsync();

                    // The null-forgiving operator relies on navigation having created _browser; if
                    // it is null, the exception is caught below and counts as a failed attempt.
                    var result = await _browser!.EvaluateScriptAsync(ExtractScript);
                    if (result.Success && result.Result != null)
                    {
                        var json = result.Result.ToString();
                        if (!string.IsNullOrEmpty(json))
                        {
                            // Only the Plans part of the script's output is used here; summary,
                            // pagination and debug data are left unused.
                            var extractResult = System.Text.Json.JsonSerializer.Deserialize<PageExtractResult>(json);
                            if (extractResult != null && extractResult.Plans?.Count > 0)
                            {
                                return extractResult.Plans;
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // 忽略单次尝试失败，继续重试
                }

                // A 1 s pause separates attempts, but none follows the last one.
                if (i < maxRetries - 1) await Task.Delay(1000);
            }

            // 最后尝试：返回空列表
            return new List<PlanData>();
        }

        /// <summary>
        /// The script looks for a link whose mx-click contains "next", or else the last pagination
        /// link, and counts it only if it lacks one specific class name. A script failure or a
        /// missing browser gives false, which ends paging.
        /// </summary>
        private async Task<bool> HasNextPageAsync()
        {
            try
            {
                var hasNext = await EvaluateScriptAsync<bool>(
                    "(function() { var nextBtn = document.querySelector('a[mx-click*=\"next\"], .mxgc-pagination a:last-child:not(.asiYysbixN)'); return !!(nextBtn && !nextBtn.className.includes('asiYysbixN')); })();");
                return hasNext;
            }
            catch
            {
                return false;
            }
        }

        private async Task ClickNextPageAsync()
        {
            try
            {
                // Uses the same selector as HasNextPageAsync, so it clicks the link that method
                // found; failures are ignored, and the caller's 3 s pause follows.
                await _browser!.EvaluateScriptAsync(@"var nextBtn = document.querySelector('a[mx-click*=""next""], .mxgc-pagination a:last-child:not(.asiYysbixN)'); if (nextBtn) nextBtn.click();");
            }
            catch { }
        }

        /// <summary>
        /// Returns default when there is no browser, when the script fails, or when it yields null.
        /// A result of another type is converted with Convert.ChangeType, so a double 12.0 becomes
        /// 12 for T int, and a failed conversion throws to the caller, all of which wrap the call
        /// in try.
        /// </summary>
        private async Task<T?> EvaluateScriptAsync<T>(string script)
        {
            if (_browser == null) return default;
            var result = await _browser.EvaluateScriptAsync(script);
            if (result.Success && result.Result != null)
            {
                if (result.Result is T typed) return typed;
                return (T?)Convert.ChangeType(result.Result, typeof(T));
            }
            return default;
        }

        /// <summary>
        /// Writes every plan for the date range to a file named
        /// "&lt;start&gt;_&lt;end&gt;_all.json" in the account's plans folder, together with the
        /// account ID, the dates and a local timestamp. Any failure is ignored, so the fetch result
        /// never depends on disk access.
        /// </summary>
        private void SaveToCache(string accountId, DateTime startDate, DateTime endDate, List<PlanData> plans)
        {
            try
            {
                var cacheDir = Path.Combine(CefSharpService.GetAccountCachePath(accountId), "plans");
                // Creating the folder succeeds even when it already exists, so repeated saves need
                // no existence check.
                Directory.CreateDirectory(cacheDir);

                // 保存所有计划数据（不按类型区分，刷新时更新数据）
                var cacheFile = Path.Combine(cacheDir, $"{startDate:yyyyMMdd}_{endDate:yyyyMMdd}_all.json");
                var cacheData = new PlanCacheData
                {
                    ShopId = accountId,
                    StartDate = startDate.ToString("yyyy-MM-dd"),
                    EndDate = endDate.ToString("yyyy-MM-dd"),
                    LastUpdate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                    Data = plans
                };

                var json = System.Text.Json.JsonSerializer.Serialize(cacheData, new System.Text.Json.JsonSerializerOptions
                {
                    WriteIndented = true
                });
                // An earlier file for the same date range is overwritten, which also resets the
                // write time that IsCacheValid measures.
                File.WriteAllText(cacheFile, json);
            }
            catch (Exception)
            {
                // 缓存保存失败，静默忽略
            }
        }

        /// <summary>
        /// Closes the window before disposing the browser, and swallows any error so Dispose never
        /// throws.
        /// </summary>
        private void Cleanup()
        {
            try
            {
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

        /// <summary>
        /// The _disposed flag makes repeated Dispose calls do nothing after the first cleanup.
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                Cleanup();
                _disposed = true;
            }
        }
    }
}
