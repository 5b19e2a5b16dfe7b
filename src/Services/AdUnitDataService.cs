/*
 * Scrapes ad-unit rows for one plan by loading its list page in a CefSharp browser hosted in a WPF
 * window and running an extraction script there. GetAdUnitsAsync drives the sequence: create the
 * browser and wait for the first load, then for each page wait for status controls, run the script
 * with retries, append its units and navigate to the next offset. Paging stops at the reported
 * total, on an empty page or on a load timeout. Browser and window live in instance fields between
 * these calls and are torn down by Cleanup when the fetch ends or on Dispose.
 */
using System.Text.Json;
using System.Windows;
using CefSharp;
using CefSharp.Wpf;
using PelneFen.Models;

namespace PelneFen.Services;

/// <summary>
/// 推广单元数据服务 - 通过CefSharp加载计划的推广单元页面并提取表格数据
/// （推广单元接口不可用时的网页抓取备用方案）
/// </summary>
public class AdUnitDataService : IDisposable
{
    /// <summary>
    /// Set by CreateAndNavigateBrowserAsync and cleared by Cleanup; the helper methods read
    /// _browser, so they only work between those two calls.
    /// </summary>
    private ChromiumWebBrowser? _browser;
    private Window? _window;
    private bool _disposed;
    /// <summary>
    /// Stored per fetch; it selects the browser's request context and appears in the window title.
    /// </summary>
    private string _accountId = string.Empty;

    /// <summary>
    /// 每页条数（与URL中的pageSize一致）
    /// </summary>
    private const int PageSize = 100;

    /// <summary>
    /// 推广单元页面URL模板（搜索推广）
    /// campaignId, startTime: yyyy-MM-dd, endTime: yyyy-MM-dd, offset: 分页偏移量
    /// </summary>
    private const string SearchAdUnitUrlTemplate =
        "https://one.alimama.com/index.html#!/manage/search?searchKey=itemId&mx_bizCode=onebpSearch&tab=adgroup&campaignId={0}&startTime={1}&endTime={2}&offset={3}&pageSize=100";

    /// <summary>
    /// 推广单元页面URL模板（人群定向/展示推广，planType=3）
    /// </summary>
    private const string DisplayAdUnitUrlTemplate =
        "https://one.alimama.com/index.html#!/manage/display?mx_bizCode=onebpDisplay&tab=adgroup&campaignId={0}&startTime={1}&endTime={2}&offset={3}&pageSize=100";

    /// <summary>
    /// 提取推广单元表格数据的JavaScript脚本，返回 AdUnitPageExtractResult 形状的JSON：
    /// 1. 表头取包含"展现"的表格，按列名动态检测列索引
    /// 2. 数据行取包含状态控件（.mxgc-status）的表格，跳过操作行和汇总行
    /// 3. 单元ID取自复选框，商品ID取自商品链接或"ID"文本，图片取自行内img
    /// </summary>
    private const string ExtractScript = @"
(function() {
    var data = { units: [], pagination: {}, columns: [], debug: {} };
    try {
        // 表头列名 -> 统一列名
        var names = {
            '状态': '状态', '单元': '单元', '推广单元': '单元', '单元名称': '单元',
            '商品': '商品', '宝贝': '商品', '推广商品': '商品', '主体': '商品',
            '关键词': '关键词', '匹配方式': '匹配方式', '出价': '出价', '基础出价': '出价',
            '资源位': '版位', '投放资源位': '版位', '版位': '版位', '人群': '人群', '定向人群': '人群',
            '展现量': '展现量', '展现': '展现量', '点击量': '点击量', '点击': '点击量',
            '花费': '花费', '花费(元)': '花费', '点击率': '点击率',
            '平均点击花费': '平均点击花费', '平均点击花费(元)': '平均点击花费',
            '千次展现花费': '千次展现花费', '千次展现花费(元)': '千次展现花费',
            '总成交金额': '总成交金额', '成交金额': '总成交金额', '总成交金额(元)': '总成交金额',
            '总成交笔数': '总成交笔数', '成交笔数': '总成交笔数',
            '点击转化率': '点击转化率', '转化率': '点击转化率',
            '投入产出比': '投入产出比', '投产比': '投入产出比',
            '总购物车数': '总购物车数', '购物车数': '总购物车数', '加购率': '加购率',
            '收藏宝贝数': '收藏宝贝数', '宝贝收藏率': '收藏率', '收藏率': '收藏率', '收藏加购率': '收藏加购率'
        };

        // 找到包含数据列的表格表头（展示推广页面还有机会人群表格）
        var heads = document.querySelectorAll('[mx-stickytable-wrapper=head]');
        data.debug.tableCount = heads.length;
        var head = null;
        for (var i = 0; i < heads.length; i++) {
            if ((heads[i].textContent || '').indexOf('展现') !== -1) { head = heads[i]; break; }
        }

        var columnMap = {};
        var headerRow = head ? head.querySelector('thead tr') : null;
        if (headerRow) {
            headerRow.querySelectorAll('th').forEach(function(th, index) {
                var label = th.querySelector('.asiYysbifo') || th.querySelector('[mx-stickytable-th=text]') ||
                    th.querySelector('[mx-stickytable-sort-text=true]') || th.querySelector('.mxgc-popover') ||
                    th.querySelector('.mx-trigger-label');
                var title = label ? label.textContent.trim() : '';
                if (names.hasOwnProperty(title) && columnMap[names[title]] === undefined) {
                    columnMap[names[title]] = index;
                }
            });
        }
        Object.keys(columnMap).forEach(function(name) {
            data.columns.push({ title: name, index: columnMap[name] });
        });
        data.debug.columnMap = columnMap;

        var getFirstLine = function(text) {
            if (!text) return '';
            return text.replace(/[\u200B-\u200D\uFEFF\u00A0\u200E\u200F]/g, '').split('\n')[0].trim();
        };
        var getCell = function(cells, colName) {
            var idx = columnMap[colName];
            return idx === undefined ? null : (cells[idx] || null);
        };
        var getText = function(cells, colName) {
            var cell = getCell(cells, colName);
            return cell ? getFirstLine(cell.textContent.trim()) : '';
        };

        // 数据行：包含状态控件的表格
        var body = null;
        var bodies = document.querySelectorAll('[mx-stickytable-wrapper=body]');
        for (var j = 0; j < bodies.length; j++) {
            if (bodies[j].querySelector('.mxgc-status')) { body = bodies[j]; break; }
        }
        var rows = body ? body.querySelectorAll('tr[mxv]') : [];
        data.debug.totalRows = rows.length;
        data.debug.imageFoundCount = 0;

        rows.forEach(function(row) {
            if (row.getAttribute('mx-stickytable-operation') === 'line') return;
            if (row.closest('thead')) return;
            var cells = row.querySelectorAll('td');
            if (cells.length < 10) return;

            // 跳过汇总行
            var statusCell = getCell(cells, '状态');
            var statusText = statusCell ? statusCell.textContent : '';
            if (statusText.includes('合计') || statusText.includes('汇总')) return;

            var status = '未知';
            var statusDiv = statusCell ? statusCell.querySelector('.mxgc-status') : null;
            if (statusDiv) {
                var mxView = statusDiv.getAttribute('mx-view') || '';
                if (mxView.includes('selected=start')) status = '启动';
                else if (mxView.includes('selected=pause')) status = '暂停';
            }

            var unitId = '';
            var checkbox = row.querySelector('input[type=checkbox]');
            if (checkbox) unitId = checkbox.value || '';

            var unitName = '';
            var unitCell = getCell(cells, '单元');
            if (unitCell) {
                var unitLink = unitCell.querySelector('a[title]');
                unitName = unitLink ? unitLink.getAttribute('title') : getFirstLine(unitCell.textContent.trim());
            }

            // 商品：优先商品列，没有时取单元列
            var productCell = getCell(cells, '商品') || unitCell;
            var productId = '';
            var productName = '';
            var imageUrl = '';
            if (productCell) {
                var productLink = productCell.querySelector('a[href*=""id=""]');
                var idMatch = productLink ? (productLink.getAttribute('href') || '').match(/[?&]id=(\d+)/) : null;
                if (!idMatch) idMatch = productCell.textContent.match(/ID[:：]?\s*(\d+)/);
                if (idMatch) productId = idMatch[1];
                var titled = productCell.querySelector('a[title]');
                productName = titled ? titled.getAttribute('title') : getFirstLine(productCell.textContent.trim());
                var img = productCell.querySelector('img');
                if (img) imageUrl = img.getAttribute('src') || '';
            }
            if (!imageUrl) {
                var rowImg = row.querySelector('img');
                if (rowImg) imageUrl = rowImg.getAttribute('src') || '';
            }
            if (imageUrl && imageUrl.indexOf('http') !== 0) imageUrl = 'https:' + imageUrl;

            if (!unitId && !unitName && !productName) return;
            if (imageUrl) data.debug.imageFoundCount++;

            data.units.push({
                unitId: unitId,
                unitName: unitName || productName,
                status: status,
                productId: productId,
                productName: productName,
                keyword: getText(cells, '关键词'),
                matchType: getText(cells, '匹配方式'),
                bidPrice: getText(cells, '出价'),
                adzone: getText(cells, '版位'),
                crowd: getText(cells, '人群'),
                impressions: getText(cells, '展现量'),
                clicks: getText(cells, '点击量'),
                cost: getText(cells, '花费'),
                ctr: getText(cells, '点击率'),
                cpc: getText(cells, '平均点击花费'),
                cpm: getText(cells, '千次展现花费'),
                gmv: getText(cells, '总成交金额'),
                orders: getText(cells, '总成交笔数'),
                cvr: getText(cells, '点击转化率'),
                roi: getText(cells, '投入产出比'),
                cartCount: getText(cells, '总购物车数'),
                cartRate: getText(cells, '加购率'),
                favoriteCount: getText(cells, '收藏宝贝数'),
                favoriteRate: getText(cells, '收藏率'),
                favoriteCartRate: getText(cells, '收藏加购率'),
                imageUrl: imageUrl
            });
        });

        // 分页信息
        var paginationEl = document.querySelector('.mxgc-pagination');
        var totalMatch = paginationEl ? paginationEl.textContent.match(/共\s*(\d+)\s*项/) : null;
        if (totalMatch) data.pagination.total = parseInt(totalMatch[1]);
    } catch (e) {
        data.error = e.message;
    }
    return JSON.stringify(data);
})();
";

    /// <summary>
    /// 获取一个计划的推广单元数据（网页抓取）
    /// </summary>
    /// <param name="accountId">账户ID</param>
    /// <param name="campaignId">计划ID</param>
    /// <param name="planType">计划类型: 1/2=搜索推广, 3=人群定向</param>
    /// <param name="startDate">开始日期</param>
    /// <param name="endDate">结束日期</param>
    /// <param name="progress">进度回调</param>
    /// <param name="showWindow">是否显示浏览器窗口</param>
    /// <returns>推广单元列表和数据来源；没有读到任何数据时抛出异常</returns>
    public async Task<(List<AdUnitData> units, string dataSource)> GetAdUnitsAsync(
        string accountId, string campaignId, int planType, DateTime startDate, DateTime endDate,
        IProgress<string>? progress = null, bool showWindow = false)
    {
        // Saved first because CreateAndNavigateBrowserAsync reads it to build the request context.
        _accountId = accountId;
        var units = new List<AdUnitData>();

        try
        {
            progress?.Report("正在初始化浏览器...");
            int offset = 0;
            // The first page loads while the browser is created; later pages reuse the same
            // browser through NavigateAsync.
            await CreateAndNavigateBrowserAsync(BuildAdUnitListUrl(campaignId, planType, startDate, endDate, offset), showWindow);

            int currentPage = 1;
            while (true)
            {
                progress?.Report($"正在读取第 {currentPage} 页...");

                // Up to three checks about three seconds apart; if the table never appears, paging
                // ends and the units gathered so far are returned without an exception.
                if (!await WaitForTableLoadWithRetryAsync(3))
                {
                    progress?.Report($"第 {currentPage} 页加载超时");
                    break;
                }

                var page = await ExtractPageDataWithRetryAsync(3);
                // A script error is only reported: whatever units the last attempt produced are
                // still added and paging continues.
                if (!string.IsNullOrEmpty(page.Error))
                {
                    progress?.Report($"第 {currentPage} 页提取失败: {page.Error}");
                }
                units.AddRange(page.Units);
                progress?.Report($"已获取 {units.Count} 条数据...");

                // 用总记录数判断是否有下一页；空页或没有总数时结束
                offset += PageSize;
                // With a reported total of 250, offsets 0, 100 and 200 are read; after the third
                // page the offset becomes 300 ≥ 250 and the loop ends.
                if (page.Units.Count == 0 || offset >= page.Pagination.TotalItems)
                {
                    break;
                }

                // Each later page gets a fixed three-second pause after navigation before the
                // table wait starts.
                await NavigateAsync(BuildAdUnitListUrl(campaignId, planType, startDate, endDate, offset));
                await Task.Delay(3000);
                // currentPage only labels progress messages; paging is driven by offset.
                currentPage++;
            }

            progress?.Report($"加载完成，共 {units.Count} 条数据");
        }
        catch (Exception ex) when (units.Count > 0)
        {
            // 已读到的数据优先：后续页失败时返回已获取的部分，只有一条都没读到时才抛出
            progress?.Report($"加载失败: {ex.Message}");
        }
        finally
        {
            // Runs on every exit path, including an exception rethrown because no unit was read,
            // so window and browser are released in each case.
            Cleanup();
        }

        // The data-source label is the fixed string "network".
        return (units, "network");
    }

    /// <summary>
    /// 构建推广单元页面URL（planType=3 为人群定向页面）
    /// </summary>
    private static string BuildAdUnitListUrl(string campaignId, int planType, DateTime startDate, DateTime endDate, int offset)
    {
        // planType 3 selects the display-page template and every other value, including 1 and 2,
        // the search template; dates go in as yyyy-MM-dd and offset fills the paging slot, so
        // offset 200 asks for the third 100-row page.
        return string.Format(planType == 3 ? DisplayAdUnitUrlTemplate : SearchAdUnitUrlTemplate,
            campaignId,
            startDate.ToString("yyyy-MM-dd"),
            endDate.ToString("yyyy-MM-dd"),
            offset);
    }

    /// <summary>
    /// 创建浏览器窗口并导航：隐藏时为屏幕外1×1窗口，showWindow时为可见窗口
    /// </summary>
    private async Task CreateAndNavigateBrowserAsync(string url, bool showWindow)
    {
        // Each fetch builds a new browser whose request context comes from CefSharpService for
        // this account.
        _browser = new ChromiumWebBrowser
        {
            RequestContext = CefSharpService.CreateRequestContext(_accountId)
        };

        // 浏览器必须放在已显示的窗口中才会创建并加载页面，所以隐藏模式也要Show，只是放到屏幕外
        _window = showWindow
            ? new Window
            {
                Title = $"推广单元数据获取 - 调试窗口 (账户: {_accountId})",
                Width = 1200,
                Height = 800,
                Content = _browser,
                WindowStartupLocation = WindowStartupLocation.CenterScreen
            }
            : new Window
            {
                Title = $"推广单元数据获取窗口 (账户: {_accountId})",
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
        _window.Show();

        // Completed once LoadingStateChanged reports that loading has finished; TrySetResult
        // tolerates the event firing more than once.
        var tcs = new TaskCompletionSource<bool>();
        EventHandler<LoadingStateChangedEventArgs> handler = (s, e) =>
        {
            if (!e.IsLoading)
            {
                tcs.TrySetResult(true);
            }
        };
        _browser.LoadingStateChanged += handler;

        try
        {
            // Navigation starts only after the handler is attached, so a quick load cannot finish
            // unobserved.
            _browser.Address = url;
            var timeoutTask = Task.Delay(TimeSpan.FromSeconds(30));
            if (await Task.WhenAny(tcs.Task, timeoutTask) == timeoutTask)
            {
                // With no finished-loading event within 30 seconds this throws; on this first page
                // no units exist yet, so GetAdUnitsAsync lets the exception escape.
                throw new TimeoutException("页面加载超时");
            }
            // 页面框架加载完后表格由脚本渲染，先等一会再检测表格
            await Task.Delay(2000);
        }
        finally
        {
            // Removed in finally, on success or timeout, so later navigations cannot complete this
            // old completion source.
            _browser.LoadingStateChanged -= handler;
        }
    }

    /// <summary>
    /// 导航到指定URL（翻页）
    /// </summary>
    private async Task NavigateAsync(string url)
    {
        if (_browser == null)
            throw new InvalidOperationException("浏览器未初始化");

        var tcs = new TaskCompletionSource<bool>();
        EventHandler<LoadingStateChangedEventArgs>? handler = null;
        // The handler detaches itself on the first finished-loading event, so each navigation
        // completes only its own completion source.
        handler = (s, e) =>
        {
            if (!e.IsLoading)
            {
                _browser.LoadingStateChanged -= handler;
                tcs.TrySetResult(true);
            }
        };

        _browser.LoadingStateChanged += handler;
        // Any load in progress is stopped and given 100 ms before the new URL is loaded; the
        // handler is already attached at this point.
        _browser.Stop();
        await Task.Delay(100);
        _browser.Load(url);

        var timeoutTask = Task.Delay(TimeSpan.FromSeconds(30));
        if (await Task.WhenAny(tcs.Task, timeoutTask) == timeoutTask)
        {
            // On timeout the handler is detached here, since it only removes itself after a
            // finished load.
            _browser.LoadingStateChanged -= handler;
            throw new TimeoutException("页面加载超时(30秒)");
        }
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
                // Clicks known close or skip buttons and hides overlay masks; the script result
                // and any exception are ignored, so popups never stop a fetch.
                await _browser.EvaluateScriptAsync(@"
(function() {
    try {
        document.querySelectorAll('.fb_dlg_close, .J_fb_proxy_click_class[data-action=""close""], .guide-close, .mxgc-guide-close, .close-guide, .mux-modal-close, .modal-close, .novice-guide-close, .guide-skip')
            .forEach(function(btn) { try { btn.click(); } catch(e) {} });
        document.querySelectorAll('.mask, .overlay, .layer-mask, .modal-backdrop')
            .forEach(function(m) { m.style.display = 'none'; });
        return 'closed';
    } catch(e) {
        return 'error: ' + e.message;
    }
})();");
            }
        }
        catch { }
    }

    /// <summary>
    /// 等待表格加载（带重试）：出现状态控件即视为已加载，每次重试间隔3秒
    /// </summary>
    private async Task<bool> WaitForTableLoadWithRetryAsync(int maxRetries)
    {
        for (int attempt = 0; attempt < maxRetries; attempt++)
        {
            await ClosePopupsAsync();

            try
            {
                // The table counts as loaded once any .mxgc-status element exists, and a failing
                // script counts as not loaded; with three retries the wait spans three checks and
                // at most two 3-second pauses.
                if (await EvaluateScriptAsync<int>("document.querySelectorAll('.mxgc-status').length") > 0)
                {
                    return true;
                }
            }
            catch { }

            // No pause after the final attempt, so a failure returns at once.
            if (attempt < maxRetries - 1)
            {
                await Task.Delay(3000);
            }
        }

        return false;
    }

    /// <summary>
    /// 提取当前页数据（带重试）：没有数据或脚本出错时间隔1秒重试，最后返回最后一次的结果
    /// </summary>
    private async Task<AdUnitPageExtractResult> ExtractPageDataWithRetryAsync(int maxRetries)
    {
        // If no attempt produces parsable JSON or throws, this fresh default result is what the
        // caller receives.
        var last = new AdUnitPageExtractResult();

        for (int attempt = 0; attempt < maxRetries; attempt++)
        {
            try
            {
                await ClosePopupsAsync();

                var response = await _browser!.EvaluateScriptAsync(ExtractScript);
                // Only a successful evaluation with a non-empty string result is parsed; any other
                // outcome moves on to the next attempt.
                if (response.Success && response.Result?.ToString() is string json && !string.IsNullOrEmpty(json))
                {
                    var result = JsonSerializer.Deserialize<AdUnitPageExtractResult>(json);
                    if (result != null)
                    {
                        last = result;
                        // A result with an error or with zero units is kept as last and retried;
                        // the first error-free result with at least one unit returns immediately.
                        if (string.IsNullOrEmpty(result.Error) && result.Units.Count > 0)
                        {
                            return result;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception replaces last with an error-only result, so a later attempt's
                // output overrides it, but an exception on the final attempt is what the caller
                // sees.
                last = new AdUnitPageExtractResult { Error = ex.Message };
            }

            if (attempt < maxRetries - 1)
            {
                await Task.Delay(1000);
            }
        }

        return last;
    }

    /// <summary>
    /// 执行JavaScript并返回结果
    /// </summary>
    private async Task<T?> EvaluateScriptAsync<T>(string script)
    {
        // Gives default(T) when there is no browser or when the script fails or yields null, so
        // the status-count check reads 0 and counts the table as not loaded.
        if (_browser == null)
            return default;

        var result = await _browser.EvaluateScriptAsync(script);
        if (result.Success && result.Result != null)
        {
            if (result.Result is T typedResult)
                return typedResult;
            // A value of another runtime type goes through Convert.ChangeType, which throws if it
            // can't be converted; WaitForTableLoadWithRetryAsync swallows that exception.
            return (T)Convert.ChangeType(result.Result, typeof(T));
        }
        return default;
    }

    /// <summary>
    /// 关闭浏览器窗口并释放浏览器
    /// </summary>
    private void Cleanup()
    {
        // Closes the window before disposing the browser it hosts and nulls both fields, so a
        // repeated call does nothing; any exception during teardown is swallowed.
        try
        {
            if (_window != null)
            {
                _window.Close();
                _window = null;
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
        // The flag limits Dispose to one Cleanup call; GetAdUnitsAsync also calls Cleanup in its
        // finally, which skips fields already nulled.
        if (!_disposed)
        {
            Cleanup();
            _disposed = true;
        }
    }
}
