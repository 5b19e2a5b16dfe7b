/*
 * Shows the display-ad plans of one account for a chosen date range, with filtering, a totals row
 * and batch actions on the selected plans. A load fills the master list `_allItems` from the first
 * source that works: a local cache file, then an API service that runs through the main window's
 * embedded browser, then a page-scraping service. ApplyFilter copies the rows that pass the text
 * and column filters into the bound `PlanItems`, and UpdateSummary rebuilds a one-row summary grid
 * whose columns mirror the main grid's display order. Start, pause and delete run POST requests as
 * scripts inside that browser with the account's stored token, pausing between requests, then
 * invalidate the plan cache and write an operation log. Copying goes through a dialog and a copy
 * service, offers one retry pass, then deletes the cache file and reloads from the API. While the
 * account id set by Initialize is empty, loading and the column-layout apply, save and reset
 * return early.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using CefSharp;
using PelneFen.Models;
using PelneFen.Services;
using System.IO;
using System.Text.Json;

namespace PelneFen.Views
{
    /// <summary>
    /// 展位推广计划列表视图
    /// </summary>
    public partial class DisplayPlanListView : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Stays true until the Loaded handler runs, so the date-picker and quick-range handlers
        /// ignore the value changes made while the XAML is being set up.
        /// </summary>
        private bool _isInitializing = true;
        /// <summary>
        /// Raised while QuickTimeComboBox_SelectionChanged writes both pickers, so their change
        /// handlers do not switch the quick-range box to the custom entry at index 7.
        /// </summary>
        private bool _isUpdatingDateRange;
        /// <summary>
        /// Empty until Initialize is called; loading and column-config methods return early while
        /// it is empty.
        /// </summary>
        private string _accountId = string.Empty;
        private string _shopName = string.Empty;
        /// <summary>
        /// Also raised by start/pause, delete, copy, retry and refresh, but only LoadButton_Click
        /// checks it, so a load click during those actions is ignored.
        /// </summary>
        private bool _isLoading; // 防止重复加载
        /// <summary>
        /// Created on the first fallback to page scraping, reused by later loads and disposed in
        /// Cleanup.
        /// </summary>
        private DisplayPlanDataService? _currentService; // 当前数据服务（支持取消）
        /// <summary>
        /// Created on first use and shared by LoadButton_Click and ForceRefreshListAsync.
        /// </summary>
        private DisplayPlanListApiService? _apiService; // API服务（优先使用）
        /// <summary>
        /// Writes the operation-log entries after successful start, pause, delete and copy actions.
        /// </summary>
        private readonly OperationLogService _logService = new();
        private readonly ColumnConfigService _columnConfigService = ColumnConfigService.Instance;
        /// <summary>
        /// Exists only while LoadButton_Click is running; CancelLoad_Click cancels it and the
        /// load's finally block disposes it and sets it back to null.
        /// </summary>
        private CancellationTokenSource? _loadCancellationTokenSource;
        /// <summary>
        /// Debounce timer for saving the column layout; replaced on each ScheduleColumnConfigSave
        /// call and cleared when it fires.
        /// </summary>
        private System.Timers.Timer? _columnConfigSaveTimer;

        // 汇总列DataGrid
        private DataGrid? _summaryDataGrid;
        /// <summary>
        /// The single totals row, rebuilt from scratch by every UpdateSummaryData call.
        /// </summary>
        private DisplaySummaryRowData? _summaryRow;

        /// <summary>
        /// Headers whose cells hold numbers stored as text; these columns get numeric sorting in
        /// PlanDataGrid_Sorting and min/max range filters instead of value lists.
        /// </summary>
        private static readonly HashSet<string> NumericColumns = new HashSet<string>
        {
            "展现", "点击", "花费", "投产比", "点击率", "加购率",
            "成交笔数", "成交金额", "平均点击花费", "转化率", "加购数", "收藏数",
            "千次展现花费", "投放天数", "盈亏"
        };

        private void ReportApiProgress(string msg)
        {
            Dispatcher.Invoke(() => LoadingText.Text = $"[API] {msg}");
        }

        private void ReportWebProgress(string msg)
        {
            Dispatcher.Invoke(() => LoadingText.Text = $"[网页] {msg}");
        }

        private void ReportProgress(string msg)
        {
            Dispatcher.Invoke(() => LoadingText.Text = msg);
        }
        #region 属性

        /// <summary>
        /// Bound to PlanDataGrid in the Loaded handler; its contents are replaced in place by
        /// ApplyFilter and by numeric sorting, never the instance itself.
        /// </summary>
        public ObservableCollection<DisplayPlanData> PlanItems { get; set; }

        /// <summary>
        /// Master list of the last load; every filter pass starts from it, and a successful delete
        /// removes the row here as well as from PlanItems.
        /// </summary>
        private List<DisplayPlanData> _allItems = new List<DisplayPlanData>();
        private string _filterText = string.Empty;
        /// <summary>
        /// Keyed by column header text; an entry counts only while its HasFilter is true.
        /// </summary>
        private Dictionary<string, ColumnFilterInfo> _columnFilters = new Dictionary<string, ColumnFilterInfo>();

        /// <summary>
        /// The text filter matches plan name, status or group name, case-insensitively.
        /// </summary>
        public string FilterText
        {
            get => _filterText;
            set
            {
                // Filtering and the summary are recomputed only when the text actually changes.
                if (_filterText != value)
                {
                    _filterText = value;
                    OnPropertyChanged(nameof(FilterText));
                    ApplyFilter();
                    UpdateSummary();
                }
            }
        }

        private string _dataSourceText = string.Empty;

        public string DataSourceText
        {
            get => _dataSourceText;
            set { _dataSourceText = value; OnPropertyChanged(nameof(DataSourceText)); }
        }

        private string _summaryText = "汇总: 0 条";

        public string SummaryText
        {
            get => _summaryText;
            set { _summaryText = value; OnPropertyChanged(nameof(SummaryText)); }
        }

        private string _summaryImpressions = "--";
        public string SummaryImpressions
        {
            get => _summaryImpressions;
            set { _summaryImpressions = value; OnPropertyChanged(nameof(SummaryImpressions)); }
        }

        private string _summaryClicks = "--";
        public string SummaryClicks
        {
            get => _summaryClicks;
            set { _summaryClicks = value; OnPropertyChanged(nameof(SummaryClicks)); }
        }

        private string _summaryCost = "--";
        public string SummaryCost
        {
            get => _summaryCost;
            set { _summaryCost = value; OnPropertyChanged(nameof(SummaryCost)); }
        }

        private string _summaryGMV = "--";
        public string SummaryGMV
        {
            get => _summaryGMV;
            set { _summaryGMV = value; OnPropertyChanged(nameof(SummaryGMV)); }
        }

        private string _summaryROI = "--";
        public string SummaryROI
        {
            get => _summaryROI;
            set { _summaryROI = value; OnPropertyChanged(nameof(SummaryROI)); }
        }

        private void UpdateSelectedCount()
        {
        }

        #endregion
        #region INotifyPropertyChanged

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Callers pass the name explicitly with nameof, so CallerMemberName only applies when it
        /// is called without an argument.
        /// </summary>
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        #endregion
        #region 构造函数

        /// <summary>
        /// Setting DataContext to the control itself lets the XAML bind directly to the summary and
        /// filter properties declared here.
        /// </summary>
        public DisplayPlanListView()
        {
            InitializeComponent();
            DataContext = this;
            // The grid's ItemsSource is assigned in the Loaded handler, after this collection
            // exists.
            PlanItems = new System.Collections.ObjectModel.ObservableCollection<DisplayPlanData>();

            // 窗口加载完成
            Loaded += DisplayPlanListView_Loaded;
        }

        /// <summary>
        /// _isInitializing is cleared before the pickers are set, so setting them to today goes
        /// through the date-change handlers, which move the quick-range box to index 7 whenever the
        /// date actually changes.
        /// </summary>
        private void DisplayPlanListView_Loaded(object sender, RoutedEventArgs e)
        {
            _isInitializing = false;

            // The summary grid is looked up by name; if it is missing, every summary method
            // returns early and the main grid still works.
            _summaryDataGrid = FindName("SummaryDataGrid") as DataGrid;

            if (PlanDataGrid != null)
            {
                PlanDataGrid.ItemsSource = PlanItems;
                // Restores this account's saved column order and widths; with no account id yet,
                // ApplyColumnConfig returns early and the XAML layout stays.
                ApplyColumnConfig();
                PlanDataGrid.ColumnReordered += PlanDataGrid_ColumnReordered;
                PlanDataGrid.SizeChanged += PlanDataGrid_SizeChanged;
                // Width sync starts after the saved layout is applied, so later width changes are
                // copied to the summary grid.
                InitializeColumnWidthSync();
            }

            var today = DateTime.Today;

            if (StartDatePicker != null)
            {
                StartDatePicker.SelectedDate = today;
            }

            if (EndDatePicker != null)
            {
                EndDatePicker.SelectedDate = today;
            }
        }

        /// <summary>
        /// Registers OnColumnWidthChanged on the Width property of each column present at this
        /// moment; columns added later are not tracked.
        /// </summary>
        private void InitializeColumnWidthSync()
        {
            if (PlanDataGrid == null) return;

            foreach (var column in PlanDataGrid.Columns)
            {
                var descriptor = DependencyPropertyDescriptor.FromProperty(
                    DataGridColumn.WidthProperty, typeof(DataGridColumn));
                descriptor?.AddValueChanged(column, OnColumnWidthChanged);
            }
        }

        /// <summary>
        /// Summary columns are matched to data columns by display position. This only holds while
        /// every data column produced a summary column.
        /// </summary>
        private void OnColumnWidthChanged(object? sender, EventArgs e)
        {
            // The summary column is picked by the data column's DisplayIndex because
            // SyncSummaryColumns builds summary columns in display order; for example, widening
            // the column shown third to 120 sets summary column 2 to 120, and an index past the
            // summary count is ignored.
            if (sender is DataGridColumn column && _summaryDataGrid != null)
            {
                int index = column.DisplayIndex;
                if (index >= 0 && index < _summaryDataGrid.Columns.Count)
                {
                    _summaryDataGrid.Columns[index].Width = column.Width;
                }
            }
        }

        /// <summary>
        /// A drag changes display order, so the layout save is scheduled, the summary columns are
        /// rebuilt in the new order, and the totals row is reassigned to the new columns.
        /// </summary>
        private void PlanDataGrid_ColumnReordered(object? sender, DataGridColumnEventArgs e)
        {
            ScheduleColumnConfigSave();
            SyncSummaryColumns();
            UpdateSummaryData();
        }

        /// <summary>
        /// Only width changes of the grid schedule a save; height-only changes are ignored.
        /// </summary>
        private void PlanDataGrid_SizeChanged(object? sender, SizeChangedEventArgs e)
        {
            if (!e.HeightChanged)
            {
                ScheduleColumnConfigSave();
            }
        }

        /// <summary>
        /// Debounce: each call drops any pending timer and starts a fresh 3-second one, so a
        /// reorder at 0 s followed by a resize at 1 s produces one save at about 4 s.
        /// </summary>
        private void ScheduleColumnConfigSave()
        {
            if (string.IsNullOrEmpty(_accountId)) return;

            // Stopping and disposing the old timer keeps an earlier pending save from firing.
            _columnConfigSaveTimer?.Stop();
            _columnConfigSaveTimer?.Dispose();

            _columnConfigSaveTimer = new System.Timers.Timer(3000);
            // System.Timers.Timer raises Elapsed on a thread-pool thread, so the save is sent back
            // to the UI thread through the Dispatcher.
            _columnConfigSaveTimer.Elapsed += (s, e) =>
            {
                // The handler disposes its own timer so the auto-reset interval does not fire a
                // second save.
                _columnConfigSaveTimer?.Dispose();
                _columnConfigSaveTimer = null;
                Dispatcher.Invoke(() => SaveColumnConfig());
            };
            _columnConfigSaveTimer.Start();
        }

        /// <summary>
        /// Reads the stored column settings for this account and the display-plan list and pushes
        /// them onto the grid.
        /// </summary>
        private void ApplyColumnConfig()
        {
            if (PlanDataGrid == null || string.IsNullOrEmpty(_accountId)) return;
            var configs = _columnConfigService.GetColumnConfigs(_accountId, ListType.DisplayPlanList);
            _columnConfigService.ApplyColumnConfig(PlanDataGrid, configs);
        }

        /// <summary>
        /// Captures the grid's current column order, widths and visibility and stores them under
        /// this account and list type.
        /// </summary>
        private void SaveColumnConfig()
        {
            if (PlanDataGrid == null || string.IsNullOrEmpty(_accountId)) return;
            var configs = _columnConfigService.ExtractColumnConfig(PlanDataGrid, ListType.DisplayPlanList);
            _columnConfigService.SaveColumnConfigs(_accountId, ListType.DisplayPlanList, configs);
        }

        /// <summary>
        /// Clears the stored layout, reapplies the defaults, then rebuilds the summary columns so
        /// they follow the new order and widths.
        /// </summary>
        public void ResetColumnConfig()
        {
            if (string.IsNullOrEmpty(_accountId)) return;
            _columnConfigService.ResetToDefault(_accountId, ListType.DisplayPlanList);
            ApplyColumnConfig();
            UpdateSummary();
        }

        private void SaveColumnConfig_Click(object sender, RoutedEventArgs e)
        {
            SaveColumnConfig();
            MessageBox.Show("列配置已保存", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void ResetColumnConfig_Click(object sender, RoutedEventArgs e)
        {
            // A confirmation is asked first because reset discards the saved widths and order.
            var result = MessageBox.Show("确定要重置列配置为默认设置吗？\n这将清除您自定义的列宽和顺序。",
                "确认重置", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result == MessageBoxResult.Yes)
            {
                ResetColumnConfig();
            }
        }

        /// <summary>
        /// 导出当前显示的计划（按可见列）到 Excel
        /// </summary>
        private void Export_Click(object sender, RoutedEventArgs e)
        {
            // Only the currently visible columns are exported, and the rows come from
            // PlanDataGrid.Items, so the file follows the active filters and sort order; any
            // failure is reported in a message box instead of propagating.
            try
            {
                var columns = _columnConfigService.ExtractColumnConfig(PlanDataGrid, ListType.DisplayPlanList).Where(c => c.IsVisible).ToList();
                var filePath = new ExportService().ExportPlans(PlanDataGrid.Items.OfType<DisplayPlanData>().ToList(), ListTitleText.Text, columns);
                MessageBox.Show($"已导出到：{filePath}", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"导出失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #endregion

        #region 方法

        /// <summary>
        /// Only stores the account and shop; it neither loads data nor applies the column layout,
        /// which happens only in the Loaded handler and on reset, so the account must be set before
        /// the view loads for the saved layout to be restored.
        /// </summary>
        public void Initialize(string accountId, string shopName)
        {
            _accountId = accountId;
            _shopName = shopName;
        }

        /// <summary>
        /// Loads plans for the picked range, trying the cache file first, then the browser-based
        /// API, then page scraping; each step returns as soon as it produces rows, and every exit
        /// passes through the finally block that clears the busy state.
        /// </summary>
        private async void LoadButton_Click(object sender, RoutedEventArgs e)
        {
            // 防止重复加载
            if (_isLoading)
            {
                return;
            }

            if (string.IsNullOrEmpty(_accountId))
            {
                MessageBox.Show("账户信息不完整，无法加载数据", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (StartDatePicker?.SelectedDate == null || EndDatePicker?.SelectedDate == null)
            {
                MessageBox.Show("请选择时间范围", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Both dates were checked above, so .Value cannot throw here.
            var startDate = StartDatePicker.SelectedDate.Value;
            var endDate = EndDatePicker.SelectedDate.Value;

            // The busy state is set before any await so a second click returns at the _isLoading
            // check.
            _isLoading = true;
            LoadButton.IsEnabled = false;
            LoadingOverlay.Visibility = Visibility.Visible;
            LoadingText.Text = "正在检查缓存...";
            CancelLoadButton.IsEnabled = true;

            // 隐藏空状态提示
            EmptyOverlay.Visibility = Visibility.Collapsed;

            // 创建取消令牌
            _loadCancellationTokenSource?.Dispose();
            // The previous source, if any, is disposed and replaced so CancelLoad_Click always
            // cancels the current load.
            _loadCancellationTokenSource = new CancellationTokenSource();

            try
            {
                // 尝试从缓存加载
                var cacheFilePath = DisplayPlanListApiService.GetCacheFilePath(_accountId, startDate, endDate);
                var (cacheValid, cacheTimestamp) = DisplayPlanListApiService.IsCacheValid(cacheFilePath);

                if (cacheValid)
                {
                    LoadingText.Text = "正在加载缓存...";
                    var cachedItems = DisplayPlanListApiService.LoadFromCache(cacheFilePath);
                    // An unreadable or empty cache counts as a miss and the code falls through to
                    // the API.
                    if (cachedItems != null && cachedItems.Count > 0)
                    {
                        // The token is not passed to the services; cancellation is only checked
                        // between steps, so a cancel takes effect when the current await returns
                        // and its result is discarded.
                        if (_loadCancellationTokenSource.Token.IsCancellationRequested)
                            throw new OperationCanceledException(_loadCancellationTokenSource.Token);

                        _allItems = cachedItems;
                        ApplyFilter();
                        UpdateSummary();
                        DataSourceText = $"数据来源: 缓存 (更新于 {cacheTimestamp:HH:mm})";

                        // 隐藏遮罩并重置状态
                        _isLoading = false;
                        LoadButton.IsEnabled = true;
                        LoadingOverlay.Visibility = Visibility.Collapsed;
                        EmptyOverlay.Visibility = PlanItems.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                        return;
                    }
                }

                // 检查取消
                if (_loadCancellationTokenSource.Token.IsCancellationRequested)
                    throw new OperationCanceledException(_loadCancellationTokenSource.Token);

                // 优先尝试API请求
                var browser = GetBrowserFromMainWindow();
                if (browser != null)
                {
                    LoadingText.Text = "[API] 正在获取数据...";

                    // The API service is kept between loads instead of being created per click.
                    if (_apiService == null)
                    {
                        _apiService = new DisplayPlanListApiService();
                    }

                    // Progress messages get an "[API]" prefix so the overlay shows which source is
                    // working.
                    var progress = new Progress<string>(msg => Dispatcher.Invoke(() => LoadingText.Text = $"[API] {msg}"));
                    var apiResult = await _apiService.GetPlansAsync(_accountId, browser, startDate, endDate, progress);

                    if (_loadCancellationTokenSource.Token.IsCancellationRequested)
                        throw new OperationCanceledException(_loadCancellationTokenSource.Token);

                    // A successful call that returns zero plans is treated like a failure and
                    // falls back to page scraping.
                    if (apiResult.Success && apiResult.Plans.Count > 0)
                    {
                        _allItems = apiResult.Plans;
                        ApplyFilter();
                        UpdateSummary();
                        // When the service reports a cache hit, the label shows the timestamp read
                        // by IsCacheValid before the API call.
                        DataSourceText = apiResult.FromCache
                            ? $"数据来源: 缓存 (更新于 {cacheTimestamp:HH:mm})"
                            : $"数据来源: API";

                        // 隐藏遮罩并重置状态
                        _isLoading = false;
                        LoadButton.IsEnabled = true;
                        LoadingOverlay.Visibility = Visibility.Collapsed;
                        EmptyOverlay.Visibility = PlanItems.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                        return; // API成功，直接返回
                    }

                    // API失败，继续尝试网页方式
                    LoadingText.Text = $"[API获取失败，尝试网页抓取...]";
                }

                // API失败或无浏览器，回退到网页抓取
                if (_loadCancellationTokenSource.Token.IsCancellationRequested)
                    throw new OperationCanceledException(_loadCancellationTokenSource.Token);

                LoadingText.Text = "[网页] 正在获取数据...";

                // The scraping service receives the main view model's debug-window setting, or
                // false when that view model cannot be found.
                var showWebDebugWindows = GetShowDebugWindowsState();

                if (_currentService == null)
                {
                    _currentService = new DisplayPlanDataService();
                }

                var webProgress = new Progress<string>(msg => Dispatcher.Invoke(() => LoadingText.Text = $"[网页] {msg}"));
                // The scraping service handles its own caching; the label below uses the service's
                // DataSourceInfo property.
                var (items, sourceInfo) = await _currentService.GetPlansWithCacheAsync(
                    _accountId, startDate, endDate, webProgress, showWebDebugWindows);

                if (_loadCancellationTokenSource.Token.IsCancellationRequested)
                    throw new OperationCanceledException(_loadCancellationTokenSource.Token);

                // Scraped results are applied even when empty; the finally block then shows the
                // empty-state overlay.
                _allItems = items;
                ApplyFilter();
                UpdateSummary();
                DataSourceText = $"数据来源: {_currentService.DataSourceInfo}";
            }
            catch (OperationCanceledException)
            {
                // The cancellation message stays visible for half a second before finally hides
                // the overlay.
                LoadingText.Text = "加载已取消";
                await Task.Delay(500);
            }
            catch (Exception ex)
            {
                // Any other failure from the cache, API or scraping step ends the load with a
                // message box; the rows already shown stay unchanged.
                MessageBox.Show($"加载数据失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Runs on every exit: clears the busy flag, re-enables the cancel button that
                // CancelLoad_Click disabled, and disposes the token source so later cancel clicks
                // find null.
                _isLoading = false;
                LoadButton.IsEnabled = true;
                LoadingOverlay.Visibility = Visibility.Collapsed;
                CancelLoadButton.IsEnabled = true;
                _loadCancellationTokenSource?.Dispose();
                _loadCancellationTokenSource = null;

                // 根据数据状态显示/隐藏空状态提示
                EmptyOverlay.Visibility = PlanItems.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Uses the application's main window, not the window that hosts this view; returns null
        /// when that window is not a MainWindow.
        /// </summary>
        private CefSharp.Wpf.ChromiumWebBrowser? GetBrowserFromMainWindow()
        {
            if (Application.Current.MainWindow is MainWindow mainWin)
            {
                return mainWin.GetCurrentBrowser();
            }
            return null;
        }

        /// <summary>
        /// Returns false when the main window or its view model is not of the expected type.
        /// </summary>
        private static bool GetShowDebugWindowsState()
        {
            if (Application.Current.MainWindow is MainWindow mainWin)
            {
                if (mainWin.DataContext is PelneFen.ViewModels.MainViewModel viewModel)
                {
                    return viewModel.ShowDebugWindows;
                }
            }
            return false;
        }

        /// <summary>
        /// Rebuilds PlanItems from the master list: the text filter keeps rows matching any of
        /// three fields, and each active column filter adds another condition that must also hold;
        /// for example, text "sale" with a status filter on one selected value keeps rows whose
        /// name, status or group contains "sale" and whose status is that value.
        /// </summary>
        private void ApplyFilter()
        {
            // Clearing and refilling resets any numeric sort applied by PlanDataGrid_Sorting,
            // since rows come back in master-list order.
            PlanItems.Clear();

            var filteredItems = _allItems.AsEnumerable();

            if (!string.IsNullOrWhiteSpace(_filterText))
            {
                filteredItems = filteredItems.Where(item =>
                    item.PlanName.Contains(_filterText, StringComparison.OrdinalIgnoreCase) ||
                    item.Status.Contains(_filterText, StringComparison.OrdinalIgnoreCase) ||
                    item.GroupName.Contains(_filterText, StringComparison.OrdinalIgnoreCase));
            }

            // foreach gives every lambda its own columnName and filterInfo, so each added Where
            // tests its own column.
            foreach (var filterPair in _columnFilters)
            {
                var columnName = filterPair.Key;
                var filterInfo = filterPair.Value;
                if (filterInfo.HasFilter)
                {
                    filteredItems = filteredItems.Where(item => MatchesColumnFilter(item, columnName, filterInfo));
                }
            }

            // The deferred query runs once here, applying all conditions per item.
            foreach (var item in filteredItems)
            {
                PlanItems.Add(item);
            }

            UpdateSelectedCount();
        }

        /// <summary>
        /// Decides whether one row passes one column filter; an unknown column (null cell) always
        /// passes.
        /// </summary>
        private bool MatchesColumnFilter(DisplayPlanData item, string columnName, ColumnFilterInfo filterInfo)
        {
            var cellValue = GetCellValue(item, columnName);
            if (cellValue == null) return true;

            // Numeric filters use inclusive bounds, and a bound that is empty or not a number is
            // ignored; with MinValue "100", a cell "1,234" parses to 1234 and passes, while "--"
            // parses to 0 and is rejected.
            if (filterInfo.IsNumericColumn)
            {
                if (!string.IsNullOrEmpty(filterInfo.MinValue))
                {
                    if (decimal.TryParse(filterInfo.MinValue, out var min))
                    {
                        if (ParseDecimal(cellValue.ToString()) < min) return false;
                    }
                }

                if (!string.IsNullOrEmpty(filterInfo.MaxValue))
                {
                    if (decimal.TryParse(filterInfo.MaxValue, out var max))
                    {
                        if (ParseDecimal(cellValue.ToString()) > max) return false;
                    }
                }

                return true;
            }
            else
            {
                // When fuzzy matching is on and has text, it replaces the value list: the row
                // passes if the cell contains the text, case-insensitively.
                if (filterInfo.UseFuzzyMatch && !string.IsNullOrEmpty(filterInfo.FuzzyMatchText))
                {
                    return cellValue.ToString()?.Contains(filterInfo.FuzzyMatchText, StringComparison.OrdinalIgnoreCase) == true;
                }

                // Otherwise the cell must equal one of the checked values exactly; if no value is
                // checked, every row is rejected.
                var selectedValues = filterInfo.Items.Where(i => i.IsSelected).Select(i => i.Value).ToList();
                return selectedValues.Contains(cellValue.ToString() ?? string.Empty);
            }
        }

        /// <summary>
        /// Maps a header caption to the row's raw field for filtering and numeric sorting; 盈亏 uses
        /// ProfitValue here, while the summary binding in GetBindingPathFromHeader uses Profit.
        /// </summary>
        private object? GetCellValue(DisplayPlanData item, string columnName)
        {
            return columnName switch
            {
                "状态" => item.Status,
                "计划名称" => item.PlanName,
                "计划组" => item.GroupName,
                "主体" => item.Subject,
                "推广目标" => item.OptimizeTarget,
                "预算" => item.Budget,
                "分时折扣" => item.TimeDiscount,
                "出价方式" => item.BidType,
                "投放日期" => item.LaunchDate,
                "投放天数" => item.LaunchDays,
                "展现" => item.Impressions,
                "点击" => item.Clicks,
                "花费" => item.Cost,
                "盈亏" => item.ProfitValue,
                "投产比" => item.ROI,
                "点击率" => item.Ctr,
                "加购率" => item.CartRate,
                "成交笔数" => item.Orders,
                "成交金额" => item.GMV,
                "平均点击花费" => item.Cpc,
                "转化率" => item.CVR,
                "加购数" => item.CartCount,
                "收藏数" => item.TotalFavorite,
                "千次展现花费" => item.CPM,
                "计划ID" => item.PlanId,
                _ => null
            };
        }

        /// <summary>
        /// Columns are rebuilt before data, because UpdateSummaryData assigns its row to whatever
        /// columns exist at that moment.
        /// </summary>
        private void UpdateSummary()
        {
            SyncSummaryColumns();
            UpdateSummaryData();
        }

        /// <summary>
        /// Copies the main grid's horizontal offset onto the summary grid's scroll viewer so the
        /// totals stay under their columns; vertical scrolling is ignored.
        /// </summary>
        private void PlanDataGrid_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (_summaryDataGrid != null && e.HorizontalChange != 0)
            {
                var summaryScrollViewer = FindVisualChild<ScrollViewer>(_summaryDataGrid);
                summaryScrollViewer?.ScrollToHorizontalOffset(e.HorizontalOffset);
            }
        }

        /// <summary>
        /// Rebuilds the summary grid's columns from scratch in display order, so the summary
        /// columns line up by position with the data columns they were made from.
        /// </summary>
        private void SyncSummaryColumns()
        {
            if (_summaryDataGrid == null || PlanDataGrid == null)
                return;

            _summaryDataGrid.Columns.Clear();

            foreach (var column in PlanDataGrid.Columns.OrderBy(c => c.DisplayIndex))
            {
                // Text columns reuse the source column's binding path, which DisplaySummaryRowData
                // must also expose for the total to appear.
                if (column is DataGridTextColumn textColumn && textColumn.Binding is System.Windows.Data.Binding originalBinding)
                {
                    var headerName = textColumn.Header?.ToString() ?? "";
                    var headerBrush = PelneFen.Helpers.SummaryRowColorHelper.GetColorByColumnName(headerName);

                    var newColumn = new DataGridTextColumn
                    {
                        Width = textColumn.Width
                    };

                    // Only Path and StringFormat are carried over to the new binding; any other
                    // setting on the source binding is not.
                    var newBinding = new System.Windows.Data.Binding(originalBinding.Path.Path);
                    newBinding.StringFormat = originalBinding.StringFormat;
                    newColumn.Binding = newBinding;

                    // Each summary cell gets a style colored by its column header through
                    // SummaryRowColorHelper.
                    var elementStyle = new Style(typeof(TextBlock));
                    elementStyle.Setters.Add(new Setter(HorizontalAlignmentProperty, HorizontalAlignment.Left));
                    elementStyle.Setters.Add(new Setter(VerticalAlignmentProperty, VerticalAlignment.Center));
                    elementStyle.Setters.Add(new Setter(TextBlock.FontWeightProperty, FontWeights.Medium));
                    elementStyle.Setters.Add(new Setter(TextBlock.ForegroundProperty, headerBrush));
                    elementStyle.Setters.Add(new Setter(TextBlock.FontSizeProperty, 12.0));
                    elementStyle.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Center));
                    elementStyle.Setters.Add(new Setter(TextBlock.PaddingProperty, new Thickness(8, 0, 8, 0)));
                    newColumn.ElementStyle = elementStyle;

                    _summaryDataGrid.Columns.Add(newColumn);
                }
                else if (column is DataGridTemplateColumn templateColumn)
                {
                    var headerName = templateColumn.Header?.ToString();
                    var bindingPath = GetBindingPathFromHeader(headerName);
                    if (!string.IsNullOrEmpty(bindingPath))
                    {
                        // The profit column uses the helper's label color instead of the
                        // per-column color.
                        var headerBrush = headerName == "盈亏"
                            ? PelneFen.Helpers.SummaryRowColorHelper.LabelColor
                            : PelneFen.Helpers.SummaryRowColorHelper.GetColorByColumnName(headerName ?? "");

                        var newColumn = new DataGridTextColumn
                        {
                            Width = templateColumn.Width,
                            Binding = new System.Windows.Data.Binding(bindingPath)
                        };

                        var elementStyle = new Style(typeof(TextBlock));
                        elementStyle.Setters.Add(new Setter(HorizontalAlignmentProperty, HorizontalAlignment.Left));
                        elementStyle.Setters.Add(new Setter(VerticalAlignmentProperty, VerticalAlignment.Center));
                        elementStyle.Setters.Add(new Setter(TextBlock.FontWeightProperty, FontWeights.Medium));
                        elementStyle.Setters.Add(new Setter(TextBlock.ForegroundProperty, headerBrush));
                        elementStyle.Setters.Add(new Setter(TextBlock.FontSizeProperty, 12.0));
                        elementStyle.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Center));
                        newColumn.ElementStyle = elementStyle;

                        _summaryDataGrid.Columns.Add(newColumn);
                    }
                }
            }
        }
        /// <summary>
        /// Gives the DisplayPlanData property name bound by the summary column for a
        /// template-column header, or null for an unknown header; 盈亏 maps to the formatted Profit
        /// text, not ProfitValue.
        /// </summary>
        private static string? GetBindingPathFromHeader(string? header)
        {
            return header switch
            {
                "状态" => nameof(DisplayPlanData.Status),
                "计划名称" => nameof(DisplayPlanData.PlanName),
                "花费" => nameof(DisplayPlanData.Cost),
                "投产比" => nameof(DisplayPlanData.ROI),
                "成交金额" => nameof(DisplayPlanData.GMV),
                "盈亏" => nameof(DisplayPlanData.Profit),
                "成交笔数" => nameof(DisplayPlanData.Orders),
                "展现" => nameof(DisplayPlanData.Impressions),
                "点击" => nameof(DisplayPlanData.Clicks),
                "点击率" => nameof(DisplayPlanData.Ctr),
                "转化率" => nameof(DisplayPlanData.CVR),
                "平均点击花费" => nameof(DisplayPlanData.Cpc),
                "加购率" => nameof(DisplayPlanData.CartRate),
                "加购数" => nameof(DisplayPlanData.CartCount),
                "预算" => nameof(DisplayPlanData.Budget),
                "出价方式" => nameof(DisplayPlanData.BidType),
                "推广目标" => nameof(DisplayPlanData.OptimizeTarget),
                "主体" => nameof(DisplayPlanData.Subject),
                "收藏数" => nameof(DisplayPlanData.TotalFavorite),
                "千次展现花费" => nameof(DisplayPlanData.CPM),
                "投放天数" => nameof(DisplayPlanData.LaunchDays),
                "投放日期" => nameof(DisplayPlanData.LaunchDate),
                "分时折扣" => nameof(DisplayPlanData.TimeDiscount),
                "计划组" => nameof(DisplayPlanData.GroupName),
                "计划ID" => nameof(DisplayPlanData.PlanId),
                _ => null
            };
        }

        /// <summary>
        /// Totals only the rows now in PlanItems, so filters change the totals; rates are computed
        /// from the totals, not averaged per row: 10,000 impressions, 250 clicks, 5 orders, cost
        /// 500 and GMV 1,500 give CTR 2.50%, CVR 2.00%, ROI 3.00, CPC ¥2.00 and CPM ¥50.00.
        /// </summary>
        private void UpdateSummaryData()
        {
            if (_summaryDataGrid == null)
                return;

            // With no rows the summary grid is emptied rather than showing a row of zeros.
            if (PlanItems.Count == 0)
            {
                _summaryDataGrid.ItemsSource = null;
                return;
            }

            long totalShowCount = 0;
            long totalClickCount = 0;
            decimal totalCost = 0;
            decimal totalGMV = 0;
            long totalOrders = 0;
            decimal totalProfitValue = 0;
            long totalCartCount = 0;
            long totalFavorite = 0;

            foreach (var item in PlanItems)
            {
                // Counts and amounts are stored as display text, so they are parsed back;
                // unparsable text adds 0.
                totalShowCount += ParseNumber(item.Impressions);
                totalClickCount += ParseNumber(item.Clicks);
                totalCost += ParseDecimal(item.Cost);
                totalGMV += ParseDecimal(item.GMV);
                totalOrders += ParseNumber(item.Orders);
                // Profit is already a decimal on each row and is summed without parsing.
                totalProfitValue += item.ProfitValue;
                totalCartCount += ParseNumber(item.CartCount);
                totalFavorite += ParseNumber(item.TotalFavorite);
            }

            // Each rate shows "--" when its denominator is zero.
            var ctr = totalShowCount > 0 ? ((decimal)totalClickCount / totalShowCount * 100).ToString("F2") + "%" : "--";
            var cvr = totalClickCount > 0 ? ((decimal)totalOrders / totalClickCount * 100).ToString("F2") + "%" : "--";
            var cartRate = totalClickCount > 0 ? ((decimal)totalCartCount / totalClickCount * 100).ToString("F2") + "%" : "--";
            // ROI needs both cost and GMV above zero, otherwise it shows "--".
            var roi = totalCost > 0 && totalGMV > 0 ? (totalGMV / totalCost).ToString("F2") : "--";
            // Profit shows "--" only at exactly zero; a loss is shown with its minus sign.
            var profit = totalProfitValue != 0 ? $"¥{totalProfitValue:N2}" : "--";
            var cost = totalCost > 0 ? $"¥{totalCost:N2}" : "--";
            var gmv = totalGMV > 0 ? $"¥{totalGMV:N2}" : "--";
            var cpc = totalClickCount > 0 ? $"¥{totalCost / totalClickCount:F2}" : "--";
            var cpm = totalShowCount > 0 ? $"¥{totalCost / totalShowCount * 1000:F2}" : "--";

            _summaryRow = new DisplaySummaryRowData
            {
                Status = $"{PlanItems.Count} 条",
                PlanName = "",
                Cost = cost,
                ROI = roi,
                GMV = gmv,
                Profit = profit,
                ProfitValue = totalProfitValue,
                Orders = totalOrders > 0 ? totalOrders.ToString("N0") : "--",
                Impressions = totalShowCount > 0 ? totalShowCount.ToString("N0") : "--",
                Clicks = totalClickCount > 0 ? totalClickCount.ToString("N0") : "--",
                Ctr = ctr,
                CVR = cvr,
                Cpc = cpc,
                CartRate = cartRate,
                CartCount = totalCartCount > 0 ? totalCartCount.ToString("N0") : "--",
                Budget = "--",
                BidType = "--",
                OptimizeTarget = "--",
                Subject = "--",
                TotalFavorite = totalFavorite > 0 ? totalFavorite.ToString("N0") : "--",
                CPM = cpm,
                LaunchDays = "--",
                LaunchDate = "--",
                TimeDiscount = "--",
                GroupName = "--",
                PlanId = "--"
            };

            // The grid needs a collection, so the single row is wrapped in a one-element array.
            _summaryDataGrid.ItemsSource = new DisplaySummaryRowData[] { _summaryRow };
        }

        private void SummaryDataGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Swallowing the click keeps the totals row from being selected or edited.
            e.Handled = true;
        }


        /// <summary>
        /// Parses count text after stripping commas and percent signs; "--" or empty gives 0,
        /// "12,345" gives 12345, and text with a decimal point fails to parse and gives 0.
        /// </summary>
        private long ParseNumber(string? value)
        {
            if (string.IsNullOrEmpty(value) || value == "--") return 0;
            return long.TryParse(value.Replace(",", "").Replace("%", ""), out var result) ? result : 0;
        }

        /// <summary>
        /// Parses amount text after stripping ¥, commas and percent signs using the current
        /// culture; "¥1,234.50" gives 1234.50 and "2.5%" gives 2.5, while "--", empty or unparsable
        /// text gives 0.
        /// </summary>
        private decimal ParseDecimal(string? value)
        {
            if (string.IsNullOrEmpty(value) || value == "--") return 0;
            return decimal.TryParse(value.Replace("¥", "").Replace(",", "").Replace("%", ""), out var result) ? result : 0;
        }

        /// <summary>
        /// Escapes JSON for a single-quoted JavaScript string literal; backslashes are doubled
        /// first so the backslashes added later are not doubled again, turning {"a":"x'y"} into
        /// {\"a\":\"x\'y\"}.
        /// </summary>
        private static string EscapeJsonForJs(string json)
        {
            return json
                .Replace("\\", "\\\\")
                .Replace("'", "\\'")
                .Replace("\"", "\\\"")
                .Replace("\r", "\\r")
                .Replace("\n", "\\n")
                .Replace("\t", "\\t");
        }

        /// <summary>
        /// A manual start-date change switches the quick-range box to index 7, the entry after the
        /// seven presets; the change is ignored during setup or while a preset is writing the
        /// dates.
        /// </summary>
        private void StartDatePicker_SelectedDateChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (_isInitializing || _isUpdatingDateRange)
                return;

            if (QuickTimeComboBox != null)
            {
                QuickTimeComboBox.SelectedIndex = 7;
            }
        }

        /// <summary>
        /// Same rule as the start date: a manual end-date change switches the quick-range box to
        /// index 7.
        /// </summary>
        private void EndDatePicker_SelectedDateChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (_isInitializing || _isUpdatingDateRange)
                return;

            if (QuickTimeComboBox != null)
            {
                QuickTimeComboBox.SelectedIndex = 7;
            }
        }

        /// <summary>
        /// Writes a preset range into both pickers; apart from today and yesterday, every range
        /// ends yesterday and spans the stated number of days, so 近7天 on day D gives D-7 to D-1,
        /// and index 7 or any other value leaves the dates alone; it does not start a load.
        /// </summary>
        private void QuickTimeComboBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (_isInitializing) return;

            if (QuickTimeComboBox == null || StartDatePicker == null || EndDatePicker == null)
                return;

            int selectedIndex = QuickTimeComboBox.SelectedIndex;
            var today = DateTime.Today;
            var yesterday = today.AddDays(-1);

            // The flag keeps the picker handlers from switching the box to index 7 while the
            // preset sets the dates; finally clears it even if a setter throws.
            _isUpdatingDateRange = true;
            try
            {
                switch (selectedIndex)
                {
                    case 0: // 今天
                        StartDatePicker.SelectedDate = today;
                        EndDatePicker.SelectedDate = today;
                        break;
                    case 1: // 昨天
                        StartDatePicker.SelectedDate = yesterday;
                        EndDatePicker.SelectedDate = yesterday;
                        break;
                    case 2: // 近3天
                        StartDatePicker.SelectedDate = today.AddDays(-3);
                        EndDatePicker.SelectedDate = yesterday;
                        break;
                    case 3: // 近7天
                        StartDatePicker.SelectedDate = today.AddDays(-7);
                        EndDatePicker.SelectedDate = yesterday;
                        break;
                    case 4: // 近14天
                        StartDatePicker.SelectedDate = today.AddDays(-14);
                        EndDatePicker.SelectedDate = yesterday;
                        break;
                    case 5: // 近30天
                        StartDatePicker.SelectedDate = today.AddDays(-30);
                        EndDatePicker.SelectedDate = yesterday;
                        break;
                    case 6: // 近60天
                        StartDatePicker.SelectedDate = today.AddDays(-60);
                        EndDatePicker.SelectedDate = yesterday;
                        break;
                }
            }
            finally
            {
                _isUpdatingDateRange = false;
            }
        }

        private void FilterTextBox_TextChanged(object? sender, System.Windows.Controls.TextChangedEventArgs e)
        {
        }

        /// <summary>
        /// Numeric columns hold text, so the default string sort would put "1,200" before "980";
        /// these are sorted by parsed value instead, and other columns keep the default sort.
        /// </summary>
        private void PlanDataGrid_Sorting(object sender, DataGridSortingEventArgs e)
        {
            var columnName = e.Column.Header.ToString() ?? string.Empty;

            if (NumericColumns.Contains(columnName))
            {
                e.Handled = true;

                // The first click on an unsorted column sorts ascending; later clicks alternate.
                var direction = e.Column.SortDirection == System.ComponentModel.ListSortDirection.Ascending
                    ? System.ComponentModel.ListSortDirection.Descending
                    : System.ComponentModel.ListSortDirection.Ascending;

                e.Column.SortDirection = direction;

                var sortedItems = direction == System.ComponentModel.ListSortDirection.Ascending
                    ? PlanItems.OrderBy(item => ParseDecimal(GetCellValue(item, columnName)?.ToString())).ToList()
                    : PlanItems.OrderByDescending(item => ParseDecimal(GetCellValue(item, columnName)?.ToString())).ToList();

                // The sorted rows are written back into PlanItems; the next ApplyFilter restores
                // master-list order.
                PlanItems.Clear();
                foreach (var item in sortedItems)
                {
                    PlanItems.Add(item);
                }
            }
        }

        /// <summary>
        /// Returns a snapshot list, so later changes to the selection or to PlanItems do not change
        /// it.
        /// </summary>
        public List<DisplayPlanData> GetSelectedItems()
        {
            return PlanDataGrid.SelectedItems.Cast<DisplayPlanData>().ToList();
        }

        /// <summary>
        /// Raised by ManageAdUnits_Click with the selected plans and the current date range.
        /// </summary>
        public event EventHandler<ManageAdUnitsEventArgs>? ManageAdUnitsRequested;

        private async void StartPlans_Click(object sender, RoutedEventArgs e)
        {
            // "start" is the status value sent in the request; the second argument is only used in
            // messages and logs.
            await UpdatePlansStatus("start", "启动");
        }

        private async void PausePlans_Click(object sender, RoutedEventArgs e)
        {
            await UpdatePlansStatus("pause", "暂停");
        }

        /// <summary>
        /// Sets the selected plans to the given status in batches of 10, one request per batch; all
        /// plans in a batch succeed or fail together, and 23 plans go as 10, 10 and 3 with 5-second
        /// pauses between batches.
        /// </summary>
        private async Task UpdatePlansStatus(string status, string actionName)
        {
            if (PlanItems.Count == 0)
            {
                MessageBox.Show("没有数据，请先加载数据", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var selectedItems = GetSelectedItems();
            if (selectedItems.Count == 0)
            {
                MessageBox.Show($"请先选择要{actionName}的计划（Ctrl+点击多选、Shift+点击范围选择）", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The stored token must have a CSRF id, which is sent in both the request body and the
            // query string.
            var tokenInfo = Services.GlobalTokenService.Instance.GetToken(_accountId);
            if (tokenInfo == null || string.IsNullOrEmpty(tokenInfo.CsrfId))
            {
                MessageBox.Show("未获取到登录凭证\n\n请确保已在无界浏览中打开阿里妈妈页面", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var result = MessageBox.Show($"确定要{actionName}选中的 {selectedItems.Count} 个计划吗？", $"确认{actionName}", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result != MessageBoxResult.Yes) return;

            // No cancellation source is created here, so the cancel button has no effect on this
            // action.
            _isLoading = true;
            LoadButton.IsEnabled = false;
            LoadingOverlay.Visibility = Visibility.Visible;

            // The browser comes from the window hosting this view; its page context sends the
            // request.
            var window = Window.GetWindow(this) as MainWindow;
            var browser = window?.GetCurrentBrowser();

            if (browser == null)
            {
                MessageBox.Show("无法获取浏览器实例", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                _isLoading = false;
                LoadButton.IsEnabled = true;
                LoadingOverlay.Visibility = Visibility.Collapsed;
                return;
            }

            try
            {
                var bizCode = "onebpDisplay";
                var totalCount = selectedItems.Count;
                var successCount = 0;
                var failCount = 0;

                var batchSize = 10;
                var batches = (int)Math.Ceiling((double)totalCount / batchSize);
                var successItems = new List<DisplayPlanData>();

                for (int batchIndex = 0; batchIndex < batches; batchIndex++)
                {
                    var batchItems = selectedItems.Skip(batchIndex * batchSize).Take(batchSize).ToList();
                    // processedCount is the 1-based batch number and endCount the plans covered so
                    // far, so the second of three batches for 23 plans shows 20/23 and 2/3.
                    var processedCount = batchIndex + 1;
                    var endCount = Math.Min((batchIndex + 1) * batchSize, totalCount);

                    LoadingText.Text = $"正在{actionName} {endCount}/{totalCount}（第{processedCount}/{batches}批）...";

                    // Plan ids are parsed as numbers for the campaignId field of each entry.
                    var requestData = batchItems.Select(item => new { campaignId = long.Parse(item.PlanId), optStatus = status }).ToList();

                    var updateData = new
                    {
                        bizCode = bizCode,
                        data = requestData,
                        csrfId = tokenInfo.CsrfId,
                        loginPointId = tokenInfo.LoginPointId
                    };

                    var jsonData = JsonSerializer.Serialize(updateData);

                    // traceId is added only when the token has one, and every query value is
                    // URL-escaped.
                    var traceIdParam = !string.IsNullOrEmpty(tokenInfo.TraceId) ? $"&traceId={Uri.EscapeDataString(tokenInfo.TraceId)}" : "";
                    var targetUrl = $"https://one.alimama.com/campaign/updatePart.json?csrfId={Uri.EscapeDataString(tokenInfo.CsrfId)}&bizCode={bizCode}{traceIdParam}";

                    // The script runs inside the loaded page so the request carries that page's
                    // cookies and origin; it returns a Promise that EvaluateScriptAsync waits for.
                    var script = $@"
(function() {{
    return new Promise(function(resolve, reject) {{
        var xhr = new XMLHttpRequest();
        xhr.open('POST', '{targetUrl}', true);
        xhr.setRequestHeader('Content-Type', 'application/json');
        xhr.setRequestHeader('Accept', 'application/json');
        xhr.setRequestHeader('Referer', window.location.href);
        xhr.setRequestHeader('Origin', 'https://one.alimama.com');
        xhr.withCredentials = true;
        xhr.onload = function() {{
            try {{
                resolve(xhr.responseText);
            }} catch(e) {{
                resolve(JSON.stringify({{ error: e.message }}));
            }}
        }};
        xhr.onerror = function() {{
            resolve(JSON.stringify({{ error: '请求失败', status: xhr.status }}));
        }};
        xhr.send('{EscapeJsonForJs(jsonData)}');
    }});
}})();
";

                    var jsResult = await browser.EvaluateScriptAsync(script);
                    if (jsResult.Success && jsResult.Result != null)
                    {
                        var jsonResult = System.Text.Json.JsonDocument.Parse(jsResult.Result.ToString()!);
                        try
                        {
                            var root = jsonResult.RootElement;
                            bool success = false;
                            // A batch counts as successful only when the response has an "info"
                            // object whose "ok" is JSON true; any other shape, including HTTP
                            // error pages parsed as JSON, counts as failed.
                            if (root.TryGetProperty("info", out var infoEl) && infoEl.ValueKind == System.Text.Json.JsonValueKind.Object)
                            {
                                if (infoEl.TryGetProperty("ok", out var okEl) && okEl.ValueKind == System.Text.Json.JsonValueKind.True)
                                {
                                    success = true;
                                }
                            }
                            if (success)
                            {
                                successCount += batchItems.Count;
                                successItems.AddRange(batchItems);
                            }
                            else
                            {
                                failCount += batchItems.Count;
                            }
                        }
                        finally { jsonResult.Dispose(); }
                    }
                    else
                    {
                        failCount += batchItems.Count;
                    }

                    // The pause comes only between batches, so a single batch finishes without
                    // waiting.
                    if (batchIndex < batches - 1)
                    {
                        await Task.Delay(5000);
                    }
                }

                // Only plans in successful batches get their local status text changed; the list
                // is not refiltered.
                foreach (var item in successItems)
                {
                    item.Status = status == "start" ? "启动" : "暂停";
                }

                if (successCount > 0)
                {
                    // Invalidating the cache makes the next load fetch fresh data instead of the
                    // pre-change cache.
                    PlanCacheHelper.InvalidateDisplayPlanCache(_accountId, $"{actionName}计划");
                    // Up to 50 successes are logged with each plan's id and name; beyond that only
                    // a count is logged.
                    if (successCount <= 50)
                    {
                        var successDetails = successItems.Select(r => new OperationLogService.BatchDetailItem { ItemId = r.PlanId, ItemTitle = r.PlanName }).ToList();
                        _logService.LogBatch(_accountId, _shopName, "人群定向", actionName, successDetails, $"{actionName}了 {successCount} 个计划");
                    }
                    else
                    {
                        _logService.Log(_accountId, _shopName, "人群定向", actionName, $"批量{actionName}了 {successCount} 个计划");
                    }
                }

                // The result message depends on the counts: all succeeded, all failed, or mixed.
                if (failCount == 0)
                {
                    MessageBox.Show($"成功{actionName} {successCount} 个计划", "成功", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else if (successCount == 0)
                {
                    MessageBox.Show($"{actionName}失败，共 {failCount} 个计划", $"{actionName}失败", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                {
                    MessageBox.Show($"{actionName}完成\n成功: {successCount} 个\n失败: {failCount} 个", "部分成功", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            finally
            {
                // Clears the busy state even when a request or JSON parse throws.
                _isLoading = false;
                LoadButton.IsEnabled = true;
                LoadingOverlay.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Deletes selected plans one request per plan, pausing 1 second between requests and 5
        /// seconds after every tenth; 25 plans wait 2×5 + 22×1 = 32 seconds in all.
        /// </summary>
        private async void DeletePlans_Click(object sender, RoutedEventArgs e)
        {
            if (PlanItems.Count == 0)
            {
                MessageBox.Show("没有数据，请先加载数据", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var selectedItems = GetSelectedItems();
            if (selectedItems.Count == 0)
            {
                MessageBox.Show("请先选择要删除的计划（Ctrl+点击多选、Shift+点击范围选择）", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var tokenInfo = Services.GlobalTokenService.Instance.GetToken(_accountId);
            if (tokenInfo == null || string.IsNullOrEmpty(tokenInfo.CsrfId))
            {
                MessageBox.Show("未获取到登录凭证\n\n请确保已在无界浏览中打开阿里妈妈页面", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The warning icon and text reflect that deletion cannot be undone.
            var result = MessageBox.Show($"确定要删除选中的 {selectedItems.Count} 个计划吗？\n此操作不可撤销！", "确认删除", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (result != MessageBoxResult.Yes) return;

            _isLoading = true;
            LoadButton.IsEnabled = false;
            LoadingOverlay.Visibility = Visibility.Visible;

            var window = Window.GetWindow(this) as MainWindow;
            var browser = window?.GetCurrentBrowser();

            // Busy state set just above is reset before returning because this exit comes before
            // the try/finally.
            if (browser == null)
            {
                MessageBox.Show("无法获取浏览器实例", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                _isLoading = false;
                LoadButton.IsEnabled = true;
                LoadingOverlay.Visibility = Visibility.Collapsed;
                return;
            }

            try
            {
                var bizCode = "onebpDisplay";
                var totalCount = selectedItems.Count;
                var successCount = 0;
                var failCount = 0;

                for (int i = 0; i < totalCount; i++)
                {
                    var item = selectedItems[i];
                    var processedCount = i + 1;

                    LoadingText.Text = $"正在删除 {processedCount}/{totalCount}...";

                    var deleteData = new
                    {
                        bizCode = bizCode,
                        campaignIds = new long[] { long.Parse(item.PlanId) },
                        csrfId = tokenInfo.CsrfId,
                        loginPointId = tokenInfo.LoginPointId
                    };

                    var jsonData = JsonSerializer.Serialize(deleteData);

                    var traceIdParam = !string.IsNullOrEmpty(tokenInfo.TraceId) ? $"&traceId={Uri.EscapeDataString(tokenInfo.TraceId)}" : "";
                    var targetUrl = $"https://one.alimama.com/campaign/delete.json?csrfId={Uri.EscapeDataString(tokenInfo.CsrfId)}&bizCode={bizCode}{traceIdParam}";

                    // Same request pattern as start/pause: sent from the page with its cookies,
                    // and the promise always resolves.
                    var script = $@"
(function() {{
    return new Promise(function(resolve, reject) {{
        var xhr = new XMLHttpRequest();
        xhr.open('POST', '{targetUrl}', true);
        xhr.setRequestHeader('Content-Type', 'application/json');
        xhr.setRequestHeader('Accept', 'application/json');
        xhr.setRequestHeader('Referer', window.location.href);
        xhr.setRequestHeader('Origin', 'https://one.alimama.com');
        xhr.withCredentials = true;
        xhr.onload = function() {{
            try {{
                resolve(xhr.responseText);
            }} catch(e) {{
                resolve(JSON.stringify({{ error: e.message }}));
            }}
        }};
        xhr.onerror = function() {{
            resolve(JSON.stringify({{ error: '请求失败', status: xhr.status }}));
        }};
        xhr.send('{jsonData.Replace("'", "\\'")}');
    }});
}})();
";

                    var jsResult = await browser.EvaluateScriptAsync(script);
                    if (jsResult.Success && jsResult.Result != null)
                    {
                        var jsonResult = System.Text.Json.JsonDocument.Parse(jsResult.Result.ToString()!);
                        try
                        {
                            var root = jsonResult.RootElement;
                            bool success = false;
                            // Success uses the same rule as start/pause: "info.ok" must be JSON
                            // true.
                            if (root.TryGetProperty("info", out var infoEl) && infoEl.ValueKind == System.Text.Json.JsonValueKind.Object)
                            {
                                if (infoEl.TryGetProperty("ok", out var okEl) && okEl.ValueKind == System.Text.Json.JsonValueKind.True)
                                {
                                    success = true;
                                }
                            }
                            if (success)
                            {
                                successCount++;
                                // A deleted row leaves both the bound list and the master list at
                                // once, so a later refilter cannot bring it back.
                                PlanItems.Remove(item);
                                _allItems.Remove(item);
                            }
                            else
                            {
                                failCount++;
                            }
                        }
                        finally { jsonResult.Dispose(); }
                    }
                    else
                    {
                        failCount++;
                    }

                    // (i + 1) % 10 == 0 after the 10th, 20th and so on, where the longer pause
                    // applies; nothing is waited after the last plan.
                    if (i < totalCount - 1)
                    {
                        if ((i + 1) % 10 == 0)
                        {
                            await Task.Delay(5000);
                        }
                        else
                        {
                            await Task.Delay(1000);
                        }
                    }
                }

                // Totals are recomputed because rows were removed.
                UpdateSummary();

                if (successCount > 0)
                {
                    // The cache is invalidated only if something was actually deleted.
                    PlanCacheHelper.InvalidateDisplayPlanCache(_accountId, "删除计划");
                    _logService.Log(_accountId, _shopName, "人群定向", "删除", $"批量删除了 {successCount} 个计划");
                }

                if (failCount == 0)
                {
                    MessageBox.Show($"成功删除 {successCount} 个计划", "成功", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else if (successCount == 0)
                {
                    MessageBox.Show($"删除失败，共 {failCount} 个计划", "删除失败", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                {
                    MessageBox.Show($"删除完成\n成功: {successCount} 个\n失败: {failCount} 个", "部分成功", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            finally
            {
                _isLoading = false;
                LoadButton.IsEnabled = true;
                LoadingOverlay.Visibility = Visibility.Collapsed;
            }
        }

        private void SelectAll_Click(object sender, RoutedEventArgs e)
        {
            PlanDataGrid.SelectAll();
            UpdateSelectedCount();
        }

        private void DeselectAll_Click(object sender, RoutedEventArgs e)
        {
            PlanDataGrid.UnselectAll();
            UpdateSelectedCount();
        }

        private void InvertSelection_Click(object sender, RoutedEventArgs e)
        {
            // The current selection is copied before UnselectAll clears it; every row not in that
            // copy is then selected.
            var allItems = PlanItems.ToList();
            var selectedItems = PlanDataGrid.SelectedItems.Cast<DisplayPlanData>().ToList();

            PlanDataGrid.UnselectAll();

            foreach (var item in allItems)
            {
                if (!selectedItems.Contains(item))
                {
                    PlanDataGrid.SelectedItems.Add(item);
                }
            }

            UpdateSelectedCount();
        }

        /// <summary>
        /// Hands the selected plans to whoever handles ManageAdUnitsRequested, with a fixed
        /// PlanType of 3 and today for any unset date.
        /// </summary>
        private void ManageAdUnits_Click(object sender, RoutedEventArgs e)
        {
            var selectedItems = GetSelectedItems();
            if (selectedItems.Count == 0)
            {
                MessageBox.Show("请先选择要管理的计划（Ctrl+点击多选、Shift+点击范围选择）", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            ManageAdUnitsRequested?.Invoke(this, new ManageAdUnitsEventArgs
            {
                Plans = selectedItems.Select(p => new PlanSelectionInfo
                {
                    PlanId = p.PlanId,
                    PlanName = p.PlanName
                }).ToList(),
                PlanType = 3,
                StartDate = StartDatePicker.SelectedDate ?? DateTime.Today,
                EndDate = EndDatePicker.SelectedDate ?? DateTime.Today
            });
        }

        /// <summary>
        /// Copies selected rows as tab-separated text with a header line for pasting into a
        /// spreadsheet; the column set and order are fixed and do not follow the grid layout.
        /// </summary>
        private void CopySelected_Click(object sender, RoutedEventArgs e)
        {
            var selectedItems = GetSelectedItems();
            if (selectedItems.Count == 0)
            {
                MessageBox.Show("请先选择要复制的行（Ctrl+点击多选、Shift+点击范围选择）", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var sb = new System.Text.StringBuilder();
            sb.AppendLine("计划名称\t计划组\t主体\t推广目标\t预算\t出价方式\t展现\t点击\t花费\t投产比\t成交金额\t计划ID");

            foreach (var item in selectedItems)
            {
                sb.AppendLine($"{item.PlanName}\t{item.GroupName}\t{item.Subject}\t{item.OptimizeTarget}\t{item.Budget}\t{item.BidType}\t{item.Impressions}\t{item.Clicks}\t{item.Cost}\t{item.ROI}\t{item.GMV}\t{item.PlanId}");
            }

            try
            {
                // Clipboard.SetText can throw when another process holds the clipboard; that is
                // reported as a copy failure.
                Clipboard.SetText(sb.ToString());
                MessageBox.Show($"已复制 {selectedItems.Count} 条数据到剪贴板", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch
            {
                MessageBox.Show("复制失败", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Copies plans into campaign groups chosen in a dialog, one copy every 10 seconds, offers
        /// one retry pass for failures, and finally reloads the list from the API without using the
        /// cache.
        /// </summary>
        private async void CopyPlans_Click(object sender, RoutedEventArgs e)
        {
            if (PlanItems.Count == 0)
            {
                MessageBox.Show("没有数据，请先加载数据", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var selectedItems = GetSelectedItems();
            if (selectedItems.Count == 0)
            {
                MessageBox.Show("请先选择要复制的计划（Ctrl+点击多选、Shift+点击范围选择）", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var tokenInfo = Services.GlobalTokenService.Instance.GetToken(_accountId);
            if (tokenInfo == null || string.IsNullOrEmpty(tokenInfo.CsrfId))
            {
                MessageBox.Show("未获取到登录凭证\n\n请确保已在无界浏览中打开阿里妈妈页面", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var mainWindow = Window.GetWindow(this) as MainWindow;
            var browser = mainWindow?.GetCurrentBrowser();

            if (browser == null)
            {
                MessageBox.Show("无法获取浏览器实例", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Group lists are fetched first; with none available the dialog is not opened.
            var groupService = new CampaignGroupApiService();
            var groupResult = await groupService.GetCampaignGroupsAsync(
                _accountId, browser, CampaignGroupApiService.BizCodeType.OnebpDisplay);

            if (!groupResult.Success || groupResult.Groups.Count == 0)
            {
                MessageBox.Show($"获取计划组列表失败：{groupResult.Message}", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Names come from the full master list, not the filtered view, and are compared
            // ignoring case, so the dialog can check new names against every loaded plan.
            var existingPlanNames = new HashSet<string>(
                _allItems.Select(p => p.PlanName),
                StringComparer.OrdinalIgnoreCase);

            var dialog = new CopyPlanDialog();
            dialog.SetShopName(_shopName);
            dialog.Owner = mainWindow;
            dialog.Initialize(selectedItems, groupResult.Groups, existingPlanNames);

            dialog.ShowDialog();

            // Closing or cancelling the dialog ends the action without any request.
            if (!dialog.IsConfirmed) return;

            var copyTasks = dialog.GetCopyTasks();
            if (copyTasks.Count == 0)
            {
                MessageBox.Show("没有有效的复制任务", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            _isLoading = true;
            LoadButton.IsEnabled = false;
            LoadingOverlay.Visibility = Visibility.Visible;

            try
            {
                var copyService = new DisplayPlanCopyService();
                var successCount = 0;
                var failedItems = new List<DisplayPlanCopyService.FailedCopyInfo>();
                var totalCount = copyTasks.Count;

                for (int i = 0; i < totalCount; i++)
                {
                    var task = copyTasks[i];
                    var processedCount = i + 1;

                    LoadingText.Text = $"正在复制 {processedCount}/{totalCount}：{task.NewCampaignName}...";

                    // The copy service gets the page browser and token values; each task names the
                    // source plan, the new name and the target group.
                    var result = await copyService.CopyPlanAsync(
                        browser,
                        task.OriginalCampaignId,
                        task.NewCampaignName,
                        task.TargetCampaignGroupId,
                        task.TargetCampaignGroupName,
                        tokenInfo.CsrfId,
                        tokenInfo.LoginPointId);

                    if (result.Success)
                    {
                        successCount++;
                    }
                    else
                    {
                        failedItems.Add(new DisplayPlanCopyService.FailedCopyInfo
                        {
                            OriginalCampaignId = task.OriginalCampaignId,
                            OriginalCampaignName = task.OriginalCampaignName,
                            NewCampaignName = task.NewCampaignName,
                            TargetCampaignGroupId = task.TargetCampaignGroupId,
                            TargetCampaignGroupName = task.TargetCampaignGroupName,
                            Reason = result.Message
                        });
                    }

                    // The 10-second wait comes only between copies, not after the last one.
                    if (i < totalCount - 1)
                    {
                        LoadingText.Text = $"复制完成 {processedCount}/{totalCount}，等待10秒...";
                        await Task.Delay(10000);
                    }
                }

                // The overlay is hidden so the result box is visible; retry and refresh show it
                // again.
                LoadingOverlay.Visibility = Visibility.Collapsed;

                if (successCount > 0)
                {
                    PlanCacheHelper.InvalidateDisplayPlanCache(_accountId, "复制计划");
                    _logService.Log(_accountId, _shopName, "人群定向", "复制", $"成功复制了 {successCount} 个计划");
                }

                if (failedItems.Count == 0)
                {
                    MessageBox.Show($"成功复制 {successCount} 个计划", "复制完成", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    var failedNames = failedItems.Select(f => f.NewCampaignName).ToList();
                    // The message lists at most the first three failures with their reasons.
                    var result2 = MessageBox.Show($"复制完成\n成功: {successCount} 个\n失败: {failedItems.Count} 个\n\n失败原因:\n{string.Join("\n", failedItems.Take(3).Select(f => f.NewCampaignName + ": " + f.Reason))}\n\n是否重试失败的复制？",
                        "复制结果", MessageBoxButton.YesNo, MessageBoxImage.Warning);

                    if (result2 == MessageBoxResult.Yes)
                    {
                        await RetryFailedCopies(copyService, browser, tokenInfo, failedItems);
                    }
                }

                // Runs whether or not a retry happened; each nested helper clears the busy state
                // on its own exit, and the refresh sets it again before loading.
                await ForceRefreshListAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"复制过程出错：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                _isLoading = false;
                LoadButton.IsEnabled = true;
                LoadingOverlay.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// One extra pass over failed copies with the same 10-second spacing; names shorter than 30
        /// characters get "_重试" appended, so "Plan A" is retried as "Plan A_重试", while a
        /// 30-character name is sent unchanged.
        /// </summary>
        private async Task RetryFailedCopies(DisplayPlanCopyService copyService, CefSharp.Wpf.ChromiumWebBrowser browser,
            GlobalTokenService.ShopTokenInfo tokenInfo, List<DisplayPlanCopyService.FailedCopyInfo> failedItems)
        {
            var retryCount = failedItems.Count;
            var retrySuccess = 0;
            var stillFailed = new List<DisplayPlanCopyService.FailedCopyInfo>();

            _isLoading = true;
            LoadButton.IsEnabled = false;
            LoadingOverlay.Visibility = Visibility.Visible;

            try
            {
                var parentWindow = Window.GetWindow(this) as MainWindow;

                for (int i = 0; i < retryCount; i++)
                {
                    var item = failedItems[i];
                    LoadingText.Text = $"重试复制 {i + 1}/{retryCount}：{item.NewCampaignName}...";
                    var retryName = item.NewCampaignName;
                    if (retryName.Length < 30) retryName += "_重试";

                    var result = await copyService.CopyPlanAsync(
                        browser,
                        item.OriginalCampaignId,
                        retryName,
                        item.TargetCampaignGroupId,
                        item.TargetCampaignGroupName,
                        tokenInfo.CsrfId,
                        tokenInfo.LoginPointId);

                    if (result.Success)
                    {
                        retrySuccess++;
                    }
                    else
                    {
                        stillFailed.Add(new DisplayPlanCopyService.FailedCopyInfo
                        {
                            OriginalCampaignId = item.OriginalCampaignId,
                            OriginalCampaignName = item.OriginalCampaignName,
                            NewCampaignName = retryName,
                            Reason = result.Message
                        });
                    }

                    if (i < retryCount - 1)
                    {
                        await Task.Delay(10000);
                    }
                }

                LoadingOverlay.Visibility = Visibility.Collapsed;

                if (stillFailed.Count == 0)
                {
                    MessageBox.Show($"重试成功，共复制 {retrySuccess} 个计划", "重试完成", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    MessageBox.Show($"重试完成\n成功: {retrySuccess}\n仍然失败: {stillFailed.Count}\n\n建议手动复制这些计划", "重试结果", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            finally
            {
                _isLoading = false;
                LoadButton.IsEnabled = true;
                LoadingOverlay.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Deletes the cache file for the current range, ignoring delete errors, and loads straight
        /// from the API with no scraping fallback and no cancellation; on failure or zero plans the
        /// current rows stay and a message is shown.
        /// </summary>
        private async Task ForceRefreshListAsync()
        {
            if (StartDatePicker?.SelectedDate == null || EndDatePicker?.SelectedDate == null)
                return;

            var startDate = StartDatePicker.SelectedDate.Value;
            var endDate = EndDatePicker.SelectedDate.Value;

            var cacheFilePath = DisplayPlanListApiService.GetCacheFilePath(_accountId, startDate, endDate);
            if (File.Exists(cacheFilePath))
            {
                // Removing the file makes sure a later normal load cannot pick up data from before
                // the copy.
                try { System.IO.File.Delete(cacheFilePath); } catch { }
            }

            _isLoading = true;
            LoadButton.IsEnabled = false;
            LoadingOverlay.Visibility = Visibility.Visible;
            LoadingText.Text = "正在刷新列表...";

            try
            {
                var browser = GetBrowserFromMainWindow();
                if (browser == null)
                {
                    MessageBox.Show("无法获取浏览器实例", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                    // This return still runs the finally block, which clears the busy state.
                    return;
                }

                if (_apiService == null)
                    _apiService = new DisplayPlanListApiService();

                // Progress messages are shown without a source prefix here.
                var progress = new Progress<string>(msg => Dispatcher.Invoke(() => LoadingText.Text = msg));
                var apiResult = await _apiService.GetPlansAsync(_accountId, browser, startDate, endDate, progress);

                if (apiResult.Success && apiResult.Plans.Count > 0)
                {
                    _allItems = apiResult.Plans;
                    ApplyFilter();
                    UpdateSummary();
                    DataSourceText = "数据来源: API（已刷新）";
                }
                else
                {
                    MessageBox.Show($"刷新列表失败：{apiResult.Message}", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            finally
            {
                _isLoading = false;
                LoadButton.IsEnabled = true;
                LoadingOverlay.Visibility = Visibility.Collapsed;
                EmptyOverlay.Visibility = PlanItems.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Wires the header menu each time it opens: every handler is detached first so repeated
        /// openings do not stack subscriptions, then items are matched by caption, and Tag carries
        /// the header that opened the menu so the filter handlers know which column to act on.
        /// </summary>
        private void ColumnHeader_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            if (sender is DataGridColumnHeader columnHeader && columnHeader.ContextMenu != null)
            {
                foreach (var item in columnHeader.ContextMenu.Items)
                {
                    if (item is MenuItem menuItem)
                    {
                        menuItem.Click -= ColumnFilterMenuItem_Click;
                        menuItem.Click -= ClearColumnFilterMenuItem_Click;
                        menuItem.Click -= ClearAllColumnFilters_Click;
                        menuItem.Click -= SaveColumnConfig_Click;
                        menuItem.Click -= ResetColumnConfig_Click;
                        if (menuItem.Header?.ToString() == "筛选...")
                        {
                            menuItem.Click += ColumnFilterMenuItem_Click;
                            menuItem.Tag = columnHeader;
                        }
                        else if (menuItem.Header?.ToString() == "取消此列筛选")
                        {
                            menuItem.Click += ClearColumnFilterMenuItem_Click;
                            menuItem.Tag = columnHeader;
                        }
                        else if (menuItem.Header?.ToString() == "取消全部筛选")
                        {
                            menuItem.Click += ClearAllColumnFilters_Click;
                        }
                        else if (menuItem.Header?.ToString() == "保存列配置")
                        {
                            menuItem.Click += SaveColumnConfig_Click;
                        }
                        else if (menuItem.Header?.ToString() == "重置列配置")
                        {
                            menuItem.Click += ResetColumnConfig_Click;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Opens the filter dialog for the column whose header opened the menu; the 选择 column
        /// cannot be filtered.
        /// </summary>
        private void ColumnFilterMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem menuItem && menuItem.Tag is DataGridColumnHeader columnHeader)
            {
                if (columnHeader?.Column == null)
                    return;

                var columnName = columnHeader.Column.Header.ToString() ?? string.Empty;
                if (columnName == "选择") return;

                var isNumeric = NumericColumns.Contains(columnName);
                // An existing filter for the column is reused so the dialog opens with the
                // previous settings.
                var filterInfo = _columnFilters.TryGetValue(columnName, out var existing) ? existing : new ColumnFilterInfo { ColumnName = columnName, IsNumericColumn = isNumeric };

                // A new text filter is filled with the distinct non-empty values of the full
                // master list, sorted and all checked, so it starts by letting every row through.
                if (!isNumeric && filterInfo.Items.Count == 0)
                {
                    var distinctValues = _allItems.Select(item => GetCellValue(item, columnName)?.ToString() ?? "")
                        .Where(v => !string.IsNullOrEmpty(v))
                        .Distinct()
                        .OrderBy(v => v)
                        .ToList();

                    foreach (var val in distinctValues)
                    {
                        filterInfo.Items.Add(new ColumnFilterItem { Value = val, DisplayText = val, IsSelected = true });
                    }
                }

                var filterWindow = new ColumnFilterWindow(columnName, filterInfo, isNumeric);
                filterWindow.Owner = Window.GetWindow(this);

                // Only on OK is the edited filter stored, applied and the header marker refreshed;
                // cancelling leaves the stored filter as it was.
                if (filterWindow.ShowDialog() == true)
                {
                    _columnFilters[columnName] = filterWindow.FilterInfo;
                    ApplyFilter();
                    UpdateSummary();
                    UpdateColumnFilterIcons();
                }
            }
        }

        /// <summary>
        /// Removes the filter of one column and refreshes rows, totals and header markers; a column
        /// without a filter changes nothing.
        /// </summary>
        private void ClearColumnFilterMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem menuItem && menuItem.Tag is DataGridColumnHeader columnHeader)
            {
                if (columnHeader?.Column == null)
                    return;

                var columnName = columnHeader.Column.Header.ToString() ?? string.Empty;
                if (_columnFilters.ContainsKey(columnName))
                {
                    _columnFilters.Remove(columnName);
                    ApplyFilter();
                    UpdateSummary();
                    UpdateColumnFilterIcons();
                }
            }
        }

        /// <summary>
        /// Clears every column filter; the text filter in FilterText is kept.
        /// </summary>
        private void ClearAllColumnFilters_Click(object sender, RoutedEventArgs e)
        {
            if (_columnFilters.Count > 0)
            {
                _columnFilters.Clear();
                ApplyFilter();
                UpdateSummary();
                UpdateColumnFilterIcons();
            }
        }

        /// <summary>
        /// Sets each header's Tag to whether its column has an active filter; posted at Loaded
        /// priority so the header visuals exist, and any exception in the walk is swallowed.
        /// </summary>
        private void UpdateColumnFilterIcons()
        {
            if (PlanDataGrid == null) return;

            Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    var columnHeadersPresenter = FindVisualChild<DataGridColumnHeadersPresenter>(PlanDataGrid);
                    // When the header presenter cannot be found, the column-based lookup is tried
                    // instead.
                    if (columnHeadersPresenter == null)
                    {
                        UpdateColumnFilterIconsByColumns();
                        return;
                    }

                    var headers = FindVisualChildren<DataGridColumnHeader>(columnHeadersPresenter);

                    foreach (var header in headers)
                    {
                        if (header?.Column != null)
                        {
                            var columnName = header.Column.Header.ToString() ?? string.Empty;
                            var hasFilter = _columnFilters.TryGetValue(columnName, out var filterInfo) && filterInfo.HasFilter;

                            header.Tag = hasFilter;
                        }
                    }
                }
                catch { }
            }, System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Tries to reach each column's header through the item container generator; headers it
        /// cannot find are left unchanged.
        /// </summary>
        private void UpdateColumnFilterIconsByColumns()
        {
            for (int i = 0; i < PlanDataGrid.Columns.Count; i++)
            {
                var column = PlanDataGrid.Columns[i];
                var columnName = column.Header.ToString() ?? string.Empty;
                var hasFilter = _columnFilters.TryGetValue(columnName, out var filterInfo) && filterInfo.HasFilter;

                var header = PlanDataGrid.ItemContainerGenerator.ContainerFromItem(column) as DataGridColumnHeader;
                if (header != null)
                {
                    header.Tag = hasFilter;
                }
            }
        }

        /// <summary>
        /// Depth-first walk of the visual tree that yields every descendant of type T, including
        /// matches nested inside other matches.
        /// </summary>
        private static IEnumerable<T> FindVisualChildren<T>(DependencyObject parent) where T : DependencyObject
        {
            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T t)
                    yield return t;

                foreach (var descendant in FindVisualChildren<T>(child))
                    yield return descendant;
            }
        }

        private void PlanDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateSelectedCount();
        }

        /// <summary>
        /// Ctrl+A selects all rows and Escape clears the selection; Delete runs the full delete
        /// flow with its confirmation, and is left unhandled when nothing is selected.
        /// </summary>
        private void PlanDataGrid_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.A && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                PlanDataGrid.SelectAll();
                UpdateSelectedCount();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                PlanDataGrid.UnselectAll();
                UpdateSelectedCount();
                e.Handled = true;
            }
            else if (e.Key == Key.Delete)
            {
                if (GetSelectedItems().Count > 0)
                {
                    DeletePlans_Click(sender, e);
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Acts only while a load is running and not yet cancelled; the button stays disabled until
        /// the load's finally block enables it again.
        /// </summary>
        private void CancelLoad_Click(object sender, RoutedEventArgs e)
        {
            if (_loadCancellationTokenSource != null && !_loadCancellationTokenSource.IsCancellationRequested)
            {
                _loadCancellationTokenSource.Cancel();
                LoadingText.Text = "正在取消...";
                CancelLoadButton.IsEnabled = false;
            }
        }

        /// <summary>
        /// 清理资源
        /// </summary>
        public void Cleanup()
        {
            // Detaches the reorder and size handlers, cancels any running load, drops a pending
            // layout save, disposes the scraping service and empties both row lists.
            if (PlanDataGrid != null)
            {
                PlanDataGrid.ColumnReordered -= PlanDataGrid_ColumnReordered;
                PlanDataGrid.SizeChanged -= PlanDataGrid_SizeChanged;
            }

            if (_loadCancellationTokenSource != null)
            {
                _loadCancellationTokenSource.Cancel();
                _loadCancellationTokenSource.Dispose();
                _loadCancellationTokenSource = null;
            }
            _columnConfigSaveTimer?.Dispose();
            _columnConfigSaveTimer = null;
            _currentService?.Dispose();
            _currentService = null;
            PlanItems.Clear();
            _allItems.Clear();
        }

        #endregion
    }
}
