/*
 * Shows one account's advertising plans in a WPF grid with a one-row summary grid beneath it, and
 * runs batch actions on the selected plans through the main window's CefSharp browser. Initialize
 * must run first: its account id gates loading, column-layout persistence and every remote action,
 * and its function index picks the plan type and business code. A load fills _allItems from a
 * cache file, an API service or a scraping service. ApplyFilter then copies the passing rows into
 * PlanItems, and UpdateSummary rebuilds the summary columns and totals from PlanItems. Long
 * operations share the _isLoading flag and the loading overlay.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using CefSharp;
using CefSharp.Wpf;
using PelneFen.Helpers;
using PelneFen.Models;
using PelneFen.Services;
using System.Windows.Data;

namespace PelneFen.Views
{
    public partial class PlanListView : UserControl, INotifyPropertyChanged
    {
        // 功能列表标题数组（与 WorkspaceView 保持一致）
        private static readonly string[] FunctionListTitles = new string[]
        {
            "无界浏览",
            "标准计划列表",
            "智能推广列表", 
            "人群定向列表"
        };
        
        /// <summary>
        /// Plan type code for each function index. LoadButton_Click reads it as
        /// PlanTypes[_functionIndex], filters cached plans by it and passes it to the API and
        /// scraping services. The empty entries at indexes 0 and 3 make LoadButton_Click stop with
        /// an unsupported-type warning, so only indexes 1 and 2 can load data through this view.
        /// </summary>
        private static readonly string[] PlanTypes = new string[]
        {
            "",
            "standard",
            "smart",
            ""
        };
        
        /// <summary>
        /// Stays true until Loaded fires, so the date-picker and quick-range handlers ignore
        /// selection events raised while the XAML is still being built and the pickers get their
        /// first values.
        /// </summary>
        private bool _isInitializing = true;
        /// <summary>
        /// Set by QuickTimeComboBox_SelectionChanged while it writes both pickers. This stops their
        /// change handlers from treating a preset as a manual edit and switching the combo box to
        /// index 7.
        /// </summary>
        private bool _isUpdatingDateRange = false;
        /// <summary>
        /// Busy flag shared by loading, start/pause, delete and plan creation. LoadButton_Click
        /// returns at once while it is set. Each path that sets it clears it again, either in a
        /// finally block or just before an early return.
        /// </summary>
        private bool _isLoading = false;
        /// <summary>
        /// Selects the list kind. It indexes the title and plan-type tables, picks the
        /// column-config list type and the bizCode sent with status and delete calls, and decides
        /// which plan cache is invalidated: 3 means the display cache, anything else the standard
        /// one.
        /// </summary>
        private int _functionIndex = 0;
        /// <summary>
        /// Empty until Initialize runs. While it is empty, loading is refused and column configs
        /// are neither applied nor saved.
        /// </summary>
        private string _accountId = string.Empty;
        private string _shopName = string.Empty;

        /// <summary>
        /// One log service per view, used after successful status changes, deletions and plan
        /// creation.
        /// </summary>
        private readonly OperationLogService _logService = new OperationLogService();
        private readonly ColumnConfigService _columnConfigService = ColumnConfigService.Instance;

        /// <summary>
        /// Page-scraping service, created lazily on the first load that falls back to scraping and
        /// reused for later loads. SetDebugWindowVisible has nothing to act on before that, and
        /// Cleanup disposes it.
        /// </summary>
        private PlanDataService? _currentService;
        /// <summary>
        /// API service, created on the first load that finds a browser and reused by every later
        /// load.
        /// </summary>
        private PlanListApiService? _apiService;
        /// <summary>
        /// Token source for the LoadButton_Click run in progress, and null between loads.
        /// CancelLoad_Click cancels it, and the load's finally block disposes and clears it.
        /// </summary>
        private CancellationTokenSource? _loadCancellationTokenSource;
        /// <summary>
        /// Debounce timer for saving the column layout. ScheduleColumnConfigSave replaces it on
        /// every layout change, and the Elapsed handler clears it once the save is queued.
        /// </summary>
        private System.Timers.Timer? _columnConfigSaveTimer;
        /// <summary>
        /// Optional grid that shows the totals row. Every summary method returns early while it is
        /// null.
        /// </summary>
        private DataGrid? _summaryDataGrid;
        /// <summary>
        /// The single row object shown by the summary grid. UpdateSummaryData replaces it each time
        /// the totals change.
        /// </summary>
        private SummaryRowData? _summaryRow;
        /// <summary>
        /// Token source for the batch ad-unit count loop. Starting a load or a new batch cancels
        /// the previous loop through CancelAdUnitCountLoading.
        /// </summary>
        private CancellationTokenSource? _adUnitCountCancellationTokenSource;

        /// <summary>
        /// Every plan from the last load, unfiltered. PlanItems only ever holds a filtered and
        /// possibly re-sorted subset of it, so filtering always restarts from this list, and
        /// column-filter value lists and duplicate-name checks read it too.
        /// </summary>
        private List<PlanData> _allItems = new List<PlanData>();
        private string _filterText = string.Empty;
        /// <summary>
        /// Active per-column filters, keyed by the column header text. GetCellValue uses the same
        /// key to read the matching cell value.
        /// </summary>
        private Dictionary<string, ColumnFilterInfo> _columnFilters = new Dictionary<string, ColumnFilterInfo>();

        /// <summary>
        /// Rows shown in the main grid; Loaded assigns this collection to PlanDataGrid.ItemsSource
        /// directly. The summary, selection-based actions and export all work on this filtered view
        /// rather than on _allItems.
        /// </summary>
        public ObservableCollection<PlanData> PlanItems { get; set; }
        
        public string FilterText
        {
            get => _filterText;
            // Assigning the same text again does nothing. A different value refilters from
            // _allItems and then recomputes the summary, so the totals always match the rows on
            // screen.
            set
            {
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
        /// <summary>
        /// Label naming where the shown rows came from and at what time. Each successful load stage
        /// sets it.
        /// </summary>
        public string DataSourceText
        {
            get => _dataSourceText;
            set
            {
                _dataSourceText = value;
                OnPropertyChanged(nameof(DataSourceText));
            }
        }

        private void UpdateSelectedCount()
        {
        }

        private string _summaryText = "汇总: 0 条";
        public string SummaryText
        {
            get => _summaryText;
            set
            {
                _summaryText = value;
                OnPropertyChanged(nameof(SummaryText));
            }
        }

        private string _summaryImpressions = "--";
        public string SummaryImpressions
        {
            get => _summaryImpressions;
            set
            {
                _summaryImpressions = value;
                OnPropertyChanged(nameof(SummaryImpressions));
            }
        }

        private string _summaryClicks = "--";
        public string SummaryClicks
        {
            get => _summaryClicks;
            set
            {
                _summaryClicks = value;
                OnPropertyChanged(nameof(SummaryClicks));
            }
        }

        private string _summaryCost = "--";
        public string SummaryCost
        {
            get => _summaryCost;
            set
            {
                _summaryCost = value;
                OnPropertyChanged(nameof(SummaryCost));
            }
        }

        private string _summaryGMV = "--";
        public string SummaryGMV
        {
            get => _summaryGMV;
            set
            {
                _summaryGMV = value;
                OnPropertyChanged(nameof(SummaryGMV));
            }
        }

        private string _summaryROI = "--";
        public string SummaryROI
        {
            get => _summaryROI;
            set
            {
                _summaryROI = value;
                OnPropertyChanged(nameof(SummaryROI));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the name when the method is called without an argument; the
        /// setters here pass nameof explicitly.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Headers whose cells are compared as numbers. PlanDataGrid_Sorting sorts these columns by
        /// parsed value instead of by text, and ColumnFilterMenuItem_Click gives them a min/max
        /// filter instead of a value list. Entries must match the header text exactly to take
        /// effect.
        /// </summary>
        private static readonly HashSet<string> NumericColumns = new()
        {
            "展现", "点击", "花费", "投产比", "点击率", "加购率", "成交笔数", "成交金额",
            "平均点击花费", "转化率", "加购数", "收藏数", "千次展现花费", "投放天数", "盈亏"
        };

        /// <summary>
        /// DataContext is the control itself, so the XAML bindings resolve against the properties
        /// defined here. Work that needs the visual tree, such as grid wiring, column config and
        /// default dates, waits for Loaded.
        /// </summary>
        public PlanListView()
        {
            InitializeComponent();
            DataContext = this;
            
            PlanItems = new ObservableCollection<PlanData>();
            
            Loaded += PlanListView_Loaded;
        }

        /// <summary>
        /// Runs once the template exists. Column config is applied here only if Initialize has
        /// already supplied an account id; otherwise ApplyColumnConfig returns without changing the
        /// grid. The width-sync hooks attach only to the columns that exist at this moment.
        /// </summary>
        private void PlanListView_Loaded(object sender, RoutedEventArgs e)
        {
            // From this point on, the date and quick-range handlers react to changes.
            _isInitializing = false;
            
            // Looked up by name and kept in a field. If it is absent, every summary method returns
            // early.
            _summaryDataGrid = this.FindName("SummaryDataGrid") as DataGrid;
            
            if (PlanDataGrid != null)
            {
                PlanDataGrid.ItemsSource = PlanItems;
                ApplyColumnConfig();
                PlanDataGrid.ColumnReordered += PlanDataGrid_ColumnReordered;
                PlanDataGrid.SizeChanged += PlanDataGrid_SizeChanged;
                
                // 同步列宽到汇总行
                InitializeColumnWidthSync();
            }
            
            // Both pickers start on today, which gives a one-day range for the first load.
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

        #region 列宽同步

        /// <summary>
        /// 初始化列宽同步监听
        /// </summary>
        private void InitializeColumnWidthSync()
        {
            if (PlanDataGrid != null)
            {
                foreach (var column in PlanDataGrid.Columns)
                {
                    // Column Width is a dependency property with no per-column change event, so a
                    // DependencyPropertyDescriptor value-changed callback is attached to each
                    // column instead. Columns added after Loaded are not hooked.
                    var descriptor = System.ComponentModel.DependencyPropertyDescriptor.FromProperty(
                        DataGridColumn.WidthProperty, typeof(DataGridColumn));
                    descriptor.AddValueChanged(column, OnColumnWidthChanged);
                }
            }
        }
        
        /// <summary>
        /// 列宽变化时同步到汇总行
        /// </summary>
        private void OnColumnWidthChanged(object? sender, EventArgs e)
        {
            if (sender is DataGridColumn column && _summaryDataGrid != null)
            {
                // Matches columns by display position, which only lines up while every main column
                // has a summary column. SyncSummaryColumns skips template columns that
                // GetBindingPathFromHeader cannot map, and any skipped column shifts the positions.
                var columnIndex = column.DisplayIndex;
                if (columnIndex >= 0 && columnIndex < _summaryDataGrid.Columns.Count)
                {
                    // The DataGridLength is copied as it is, so star, auto and pixel widths carry
                    // over in the same unit.
                    _summaryDataGrid.Columns[columnIndex].Width = column.Width;
                }
            }
        }

        #endregion

        #region 列配置管理

        /// <summary>
        /// 列重新排序后保存配置
        /// </summary>
        private void PlanDataGrid_ColumnReordered(object? sender, DataGridColumnEventArgs e)
        {
            // Reordering changes display order only, which SyncSummaryColumns follows.
            ScheduleColumnConfigSave();
            // SyncSummaryColumns rebuilds the summary columns in the new display order.
            // UpdateSummaryData then assigns a fresh row so the new columns show its values.
            SyncSummaryColumns();
            UpdateSummaryData();
        }

        /// <summary>
        /// 列宽调整后保存配置
        /// </summary>
        private void PlanDataGrid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Only grid resizes that change the width schedule a save. A height-only resize leaves
            // the column layout as it was.
            if (e.HeightChanged) return;
            ScheduleColumnConfigSave();
        }

        /// <summary>
        /// 计划延迟保存列配置（防抖）
        /// </summary>
        private void ScheduleColumnConfigSave()
        {
            // Without an account id there is no key to save under, so nothing is scheduled.
            if (string.IsNullOrEmpty(_accountId)) return;

            // Disposing the previous timer before starting a new 3000 ms one makes this a
            // debounce. A burst of resizes or reorders produces a single save, 3 s after the last
            // change.
            _columnConfigSaveTimer?.Stop();
            _columnConfigSaveTimer?.Dispose();
            _columnConfigSaveTimer = new System.Timers.Timer(3000);
            // System.Timers.Timer raises Elapsed on a thread-pool thread, so the save is
            // marshalled back to the UI thread with Dispatcher.Invoke before it reads the grid.
            _columnConfigSaveTimer.Elapsed += (s, e) =>
            {
                _columnConfigSaveTimer?.Dispose();
                _columnConfigSaveTimer = null;
                Dispatcher.Invoke(() => SaveColumnConfig());
            };
            _columnConfigSaveTimer.Start();
        }

        /// <summary>
        /// 应用保存的列配置
        /// </summary>
        private void ApplyColumnConfig()
        {
            if (PlanDataGrid == null || string.IsNullOrEmpty(_accountId)) return;

            // Configs are stored per account and list type. Standard and smart lists both map to
            // PlanList, so they share one stored layout.
            var listType = GetListType();
            var configs = _columnConfigService.GetColumnConfigs(_accountId, listType);
            _columnConfigService.ApplyColumnConfig(PlanDataGrid, configs);
        }

        /// <summary>
        /// 保存当前列配置
        /// </summary>
        private void SaveColumnConfig()
        {
            if (PlanDataGrid == null || string.IsNullOrEmpty(_accountId)) return;

            var listType = GetListType();
            // Reads widths, order and visibility from the live grid and stores them under the same
            // account and list type that ApplyColumnConfig reads.
            var configs = _columnConfigService.ExtractColumnConfig(PlanDataGrid, listType);
            _columnConfigService.SaveColumnConfigs(_accountId, listType, configs);
        }

        /// <summary>
        /// 重置列配置为默认
        /// </summary>
        public void ResetColumnConfig()
        {
            if (string.IsNullOrEmpty(_accountId)) return;

            var listType = GetListType();
            // Resets the stored config and then applies it to the grid. UpdateSummary follows so
            // the summary columns are rebuilt with the restored order and widths.
            _columnConfigService.ResetToDefault(_accountId, listType);
            ApplyColumnConfig();
            UpdateSummary();
        }

        /// <summary>
        /// 获取当前列表类型
        /// </summary>
        private ListType GetListType()
        {
            // Index 3 gets its own stored layout. Indexes 1, 2 and any other value fall back to
            // PlanList.
            return _functionIndex switch
            {
                1 => ListType.PlanList,
                2 => ListType.PlanList,
                3 => ListType.DisplayPlanList,
                _ => ListType.PlanList
            };
        }

        #endregion

        /// <summary>
        /// Must be called before the control is used. It supplies the account id that loading,
        /// column config and every remote action require, and the function index that selects the
        /// plan type and bizCode. Index 0 and out-of-range indexes leave the XAML title text
        /// unchanged.
        /// </summary>
        public void Initialize(string accountId, string shopName, int functionIndex)
        {
            _accountId = accountId;
            _shopName = shopName;
            _functionIndex = functionIndex;
            
            if (ListTitleText != null && functionIndex > 0 && functionIndex < FunctionListTitles.Length)
            {
                ListTitleText.Text = FunctionListTitles[functionIndex];
            }
        }

        /// <summary>
        /// Loads plans in three stages and stops at the first that yields rows: a local cache file,
        /// then the API service through the main window's browser, then the page-scraping service.
        /// Whichever stage wins replaces _allItems, which then goes through ApplyFilter and
        /// UpdateSummary. Re-entry is blocked by _isLoading. The finally block restores the buttons
        /// and overlays on every exit, including the early returns on the cache and API paths.
        /// </summary>
        private async void LoadButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isLoading) return;
            // Starting a load stops any running batch ad-unit count, because those rows are about
            // to be replaced.
            CancelAdUnitCountLoading();
            if (string.IsNullOrEmpty(_accountId)) { System.Windows.MessageBox.Show("账户信息不完整，无法加载数据", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning); return; }
            if (StartDatePicker?.SelectedDate == null || EndDatePicker?.SelectedDate == null) { System.Windows.MessageBox.Show("请选择时间范围", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning); return; }
            
            // Index 0 or 3 yields an empty code, so the load stops at the check below.
            var planType = PlanTypes[_functionIndex];
            if (string.IsNullOrEmpty(planType)) { System.Windows.MessageBox.Show("不支持的功能类型", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning); return; }

            var startDate = StartDatePicker.SelectedDate.Value;
            var endDate = EndDatePicker.SelectedDate.Value;

            _isLoading = true;
            LoadButton.IsEnabled = false;
            LoadingOverlay.Visibility = Visibility.Visible;
            LoadingText.Text = "正在检查缓存...";
            CancelLoadButton.IsEnabled = true;
            EmptyOverlay.Visibility = Visibility.Collapsed;
            
            // A fresh token is made for this run and is checked between the stages below.
            _loadCancellationTokenSource?.Dispose();
            _loadCancellationTokenSource = new CancellationTokenSource();
            var cancellationToken = _loadCancellationTokenSource.Token;

            try
            {
                // 1. 首先尝试从本地缓存加载（1小时内有效）
                var cacheFile = PlanListApiService.GetCacheFilePath(_accountId, startDate, endDate);
                // The result carries both validity and the file's modification time. The
                // data-source label shows that time as HH:mm.
                var cacheValidResult = PlanListApiService.IsCacheValid(cacheFile);
                if (cacheValidResult.IsValid)
                {
                    LoadingText.Text = "正在加载缓存...";
                    var cachedPlans = PlanListApiService.LoadFromCache(cacheFile);
                    if (cachedPlans != null && cachedPlans.Count > 0)
                    {
                        // Cancellation is checked only after the cache has been read, so a cancel
                        // requested during the read takes effect here.
                        cancellationToken.ThrowIfCancellationRequested();
                        
                        // 根据当前功能类型过滤数据
                        var filteredPlans = cachedPlans.Where(p => p.PlanType == planType).ToList();
                        // A cache holding only other plan types counts as a miss, and the load
                        // continues with the network stages.
                        if (filteredPlans.Count > 0)
                        {
                            _allItems = filteredPlans;
                            ApplyFilter();
                            UpdateSummary();
                            DataSourceText = $"数据来源: 缓存 (更新于 {cacheValidResult.LastModified:HH:mm})";
                            // These resets repeat the finally block, which still runs after this
                            // return.
                            _isLoading = false;
                            LoadButton.IsEnabled = true;
                            LoadingOverlay.Visibility = Visibility.Collapsed;
                            EmptyOverlay.Visibility = PlanItems.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                            return;
                        }
                    }
                }

                cancellationToken.ThrowIfCancellationRequested();

                // 2. 缓存无效或无数据，从网络获取
                LoadingText.Text = "正在获取数据（API方式）...";
                
                // 优先使用API方式获取数据
                try
                {
                    // The API stage needs the browser of the application's main window. Without
                    // one it falls through to scraping.
                    var mainWindow = Application.Current.MainWindow as MainWindow;
                    var browser = mainWindow?.GetCurrentBrowser();
                    
                    if (browser != null)
                    {
                        // 创建API服务
                        if (_apiService == null)
                        {
                            _apiService = new PlanListApiService();
                        }
                        
                        // Progress messages are written through the Dispatcher with an [API] tag,
                        // so the overlay shows which stage is reporting.
                        var progress = new Progress<string>(msg => 
                        {
                            Dispatcher.Invoke(() => LoadingText.Text = $"[API] {msg}");
                        });
                        
                        var result = await _apiService.GetPlansAsync(
                            _accountId, browser, startDate, endDate, planType, progress, cancellationToken);
                        
                        cancellationToken.ThrowIfCancellationRequested();
                        
                        // An API call that succeeds but returns no plans is treated like a failure
                        // and falls back to scraping.
                        if (result.Success && result.Plans.Count > 0)
                        {
                            _allItems = result.Plans;
                            ApplyFilter();
                            UpdateSummary();
                            
                            // When the service reports FromCache, the label says cache; otherwise
                            // it says API. Either way it is stamped with the current time.
                            DataSourceText = result.FromCache 
                                ? $"数据来源: 缓存 ({DateTime.Now:HH:mm})" 
                                : $"数据来源: API获取 ({DateTime.Now:HH:mm})";
                            return;
                        }
                        else
                        {
                            // API方式失败，提示用户并回退到网页抓取
                            LoadingText.Text = $"API获取失败: {result.Message}，切换到网页抓取...";
                        }
                    }
                    else
                    {
                        LoadingText.Text = "无法获取浏览器实例，切换到网页抓取...";
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown so the outer handler reports a cancelled load.
                    // Otherwise the general catch below would turn it into a fallback to scraping.
                    throw;
                }
                catch (Exception ex)
                {
                    // Any other API error is shown on the overlay, and the load continues with
                    // scraping.
                    LoadingText.Text = $"API获取异常: {ex.Message}，切换到网页抓取...";
                }

                cancellationToken.ThrowIfCancellationRequested();

                // 3. 回退到网页抓取方式
                LoadingText.Text = "正在从网络获取数据（网页抓取）...";
                
                // 检查是否需要显示调试窗口
                var showDebugWindows = GetShowDebugWindowsState();

                // 使用缓存模式获取数据，支持调式窗口显示
                if (_currentService == null)
                {
                    _currentService = new PlanDataService();
                }
                
                var progressWeb = new Progress<string>(msg => 
                {
                    Dispatcher.Invoke(() => LoadingText.Text = $"[网页] {msg}");
                });

                // This call takes no cancellation token, so a cancel requested while it runs is
                // only seen by the check after it returns.
                var (plans, statusMessage) = await _currentService.GetPlansWithCacheAsync(
                    _accountId, startDate, endDate, planType, progressWeb, showDebugWindows);
                
                cancellationToken.ThrowIfCancellationRequested();

                // Unlike the earlier stages, this result is used even when it is empty. That
                // leaves an empty grid and shows the empty overlay.
                _allItems = plans;
                ApplyFilter();
                UpdateSummary();

                DataSourceText = $"数据来源: 网页抓取 ({_currentService.DataSourceInfo})";
            }
            catch (OperationCanceledException)
            {
                // The cancelled message stays on the overlay for 500 ms before the finally block
                // hides it.
                LoadingText.Text = "加载已取消";
                await Task.Delay(500);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"加载数据失败：{ex.Message}", "错误", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
            finally
            {
                _isLoading = false;
                LoadButton.IsEnabled = true;
                LoadingOverlay.Visibility = Visibility.Collapsed;
                // Re-enabled here because CancelLoad_Click disables the button after a cancel
                // request.
                CancelLoadButton.IsEnabled = true;
                // The token source is disposed and cleared, so CancelLoad_Click has nothing to
                // cancel between loads.
                _loadCancellationTokenSource?.Dispose();
                _loadCancellationTokenSource = null;
                
                // 更新空数据提示
                EmptyOverlay.Visibility = PlanItems.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            }
        }
        
        /// <summary>
        /// Requests cancellation of the batch ad-unit loop if one is running. The source is not
        /// disposed here: the loop keeps observing it, and a new batch replaces it.
        /// </summary>
        private void CancelAdUnitCountLoading()
        {
            if (_adUnitCountCancellationTokenSource != null && !_adUnitCountCancellationTokenSource.IsCancellationRequested)
            {
                _adUnitCountCancellationTokenSource.Cancel();
            }
        }
        
        /// <summary>
        /// Fetches ad-unit counts for the selected plans one at a time, skipping plans whose count
        /// is already loaded. Requests are spaced 300 ms apart. If a fetch fails, the plan gets 0
        /// and is marked loaded, so later clicks do not retry it. Only successful fetches count
        /// toward the final message.
        /// </summary>
        private async void LoadAdUnitCounts_Click(object sender, RoutedEventArgs e)
        {
            var selectedItems = GetSelectedItems();
            if (selectedItems.Count == 0)
            {
                System.Windows.MessageBox.Show("请先选择要获取推广单元数的计划（Ctrl+点击多选、Shift+点击范围选择）", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }
            
            var itemsToLoad = selectedItems.Where(p => !p.IsAdUnitCountLoaded).ToList();
            if (itemsToLoad.Count == 0)
            {
                System.Windows.MessageBox.Show("选中的计划都已获取过推广单元数", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }
            
            // The earlier batch is cancelled before its token source is replaced, so at most one
            // loop keeps writing counts.
            CancelAdUnitCountLoading();
            _adUnitCountCancellationTokenSource = new CancellationTokenSource();
            var cancellationToken = _adUnitCountCancellationTokenSource.Token;
            
            var browser = GetBrowserFromMainWindow();
            if (browser == null)
            {
                System.Windows.MessageBox.Show("无法获取浏览器实例", "错误", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                return;
            }
            
            try
            {
                // 使用公共服务
                var apiService = new AdUnitListApiService();
                var successCount = 0;
                
                for (int i = 0; i < itemsToLoad.Count; i++)
                {
                    if (cancellationToken.IsCancellationRequested) break;
                    var plan = itemsToLoad[i];
                    
                    try
                    {
                        // 使用公共服务获取推广单元数
                        var count = await apiService.GetAdUnitCountAsync(
                            _accountId, browser, plan.PlanId, _functionIndex, cancellationToken);
                        
                        // A result that arrives after cancellation is discarded, so the plan stays
                        // unloaded and can be fetched again later.
                        if (!cancellationToken.IsCancellationRequested)
                        {
                            plan.AdUnitCount = count;
                            plan.IsAdUnitCountLoaded = true;
                            successCount++;
                        }
                        
                        // There is no pause after the last plan. Task.Delay with the token ends
                        // early on cancel by throwing, and the handler below turns that into a
                        // break.
                        if (i < itemsToLoad.Count - 1 && !cancellationToken.IsCancellationRequested)
                            await Task.Delay(300, cancellationToken);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                    catch
                    {
                        plan.AdUnitCount = 0;
                        plan.IsAdUnitCountLoaded = true;
                    }
                }
                
                // No message appears when the run was cancelled or when every fetch failed.
                if (successCount > 0 && !cancellationToken.IsCancellationRequested)
                {
                    System.Windows.MessageBox.Show($"成功获取 {successCount} 个计划的推广单元数", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"获取推广单元数失败：{ex.Message}", "错误", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Fetches the count for one row when its count text is clicked. IsLoadingAdUnitCount
        /// blocks a second click while the request runs, and IsAdUnitCountLoaded blocks repeat
        /// fetches afterwards. On failure the count becomes 0 and is marked loaded. The request
        /// uses no cancellation token, so starting a new load does not stop it.
        /// </summary>
        private async void AdUnitCountText_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is System.Windows.Controls.TextBlock textBlock && textBlock.DataContext is PlanData plan)
            {
                if (plan.IsAdUnitCountLoaded || plan.IsLoadingAdUnitCount) return;
                
                var browser = GetBrowserFromMainWindow();
                if (browser == null) return;
                
                plan.IsLoadingAdUnitCount = true;
                try
                {
                    // 使用公共服务
                    var apiService = new AdUnitListApiService();
                    var count = await apiService.GetAdUnitCountAsync(
                        _accountId, browser, plan.PlanId, _functionIndex, CancellationToken.None);
                    
                    plan.AdUnitCount = count;
                    plan.IsAdUnitCountLoaded = true;
                }
                catch
                {
                    plan.AdUnitCount = 0;
                    plan.IsAdUnitCountLoaded = true;
                }
                finally
                {
                    plan.IsLoadingAdUnitCount = false;
                }
            }
        }
        
        /// <summary>
        /// Looks up the browser through the application's main window. Returns null when that
        /// window is not a MainWindow.
        /// </summary>
        private ChromiumWebBrowser? GetBrowserFromMainWindow()
        {
            if (Application.Current.MainWindow is MainWindow mainWindow)
                return mainWindow.GetCurrentBrowser();
            return null;
        }
        
        /// <summary>
        /// Reads the debug flag from the main window's view model and returns false whenever either
        /// one is missing.
        /// </summary>
        private static bool GetShowDebugWindowsState()
        {
            if (Application.Current.MainWindow is MainWindow mainWindow && 
                mainWindow.DataContext is ViewModels.MainViewModel viewModel)
                return viewModel.ShowDebugWindows;
            return false;
        }

        /// <summary>
        /// Only affects the scraping service, which exists once a load has reached the scraping
        /// stage. Before that the call does nothing.
        /// </summary>
        public void SetDebugWindowVisible(bool visible)
        {
            if (_currentService == null) return;
            
            if (visible)
            {
                _currentService.ShowDebugWindow();
            }
            else
            {
                _currentService.HideDebugWindow();
            }
        }

        /// <summary>
        /// False while no scraping service exists.
        /// </summary>
        public bool IsDebugWindowVisible => _currentService?.IsDebugWindowVisible ?? false;

        #region 筛选和汇总

        /// <summary>
        /// Rebuilds PlanItems from _allItems in loaded order, so any custom sort from
        /// PlanDataGrid_Sorting is lost. The free-text filter keeps a row when its plan name,
        /// status or group name contains the text, ignoring case. Each column filter with HasFilter
        /// adds another condition, so a row must pass all of them. Example: text 'abc' plus a
        /// minimum-cost filter of 100 keeps only rows that mention 'abc' and cost at least 100.
        /// </summary>
        private void ApplyFilter()
        {
            PlanItems.Clear();
            
            var filteredItems = _allItems.AsEnumerable();
            
            if (!string.IsNullOrWhiteSpace(_filterText))
            {
                filteredItems = filteredItems.Where(item =>
                    item.PlanName.Contains(_filterText, StringComparison.OrdinalIgnoreCase) ||
                    item.Status.Contains(_filterText, StringComparison.OrdinalIgnoreCase) ||
                    item.GroupName.Contains(_filterText, StringComparison.OrdinalIgnoreCase));
            }
            
            foreach (var filterInfo in _columnFilters)
            {
                var columnName = filterInfo.Key;
                var filter = filterInfo.Value;
                if (filter.HasFilter)
                {
                    // Each iteration captures its own column name and filter. The chained query
                    // runs once, when the loop below enumerates it.
                    filteredItems = filteredItems.Where(item => MatchesColumnFilter(item, columnName, filter));
                }
            }
            
            foreach (var item in filteredItems)
                PlanItems.Add(item);
            
            UpdateSelectedCount();
        }

        /// <summary>
        /// Decides one cell against one column filter. A header that GetCellValue does not map
        /// returns null and always passes. Numeric filters apply the min and max bounds
        /// inclusively, each only if it parses as a decimal, so an unparseable bound is ignored.
        /// Text filters use a case-insensitive contains match when fuzzy matching is on and has
        /// text. Otherwise the cell text must be among the selected values, so with nothing
        /// selected no row passes.
        /// </summary>
        private bool MatchesColumnFilter(PlanData item, string columnName, ColumnFilterInfo filterInfo)
        {
            var value = GetCellValue(item, columnName);
            if (value == null) return true;
            
            if (filterInfo.IsNumericColumn)
            {
                if (!string.IsNullOrEmpty(filterInfo.MinValue))
                {
                    if (decimal.TryParse(filterInfo.MinValue, out var min))
                    {
                        // The cell goes through ParseDecimal. Example: with a min of 10, a cell
                        // '¥12.50' parses to 12.50 and passes, while '--' parses to 0 and is
                        // rejected.
                        var itemValue = ParseDecimal(value.ToString());
                        if (itemValue < min) return false;
                    }
                }
                
                if (!string.IsNullOrEmpty(filterInfo.MaxValue))
                {
                    if (decimal.TryParse(filterInfo.MaxValue, out var max))
                    {
                        var itemValue = ParseDecimal(value.ToString());
                        if (itemValue > max) return false;
                    }
                }
                
                return true;
            }
            else
            {
                if (filterInfo.UseFuzzyMatch && !string.IsNullOrEmpty(filterInfo.FuzzyMatchText))
                {
                    return value.ToString()?.Contains(filterInfo.FuzzyMatchText, StringComparison.OrdinalIgnoreCase) == true;
                }
                else
                {
                    var selectedValues = filterInfo.Items
                        .Where(i => i.IsSelected)
                        .Select(i => i.Value)
                        .ToList();
                    
                    return selectedValues.Contains(value.ToString() ?? string.Empty);
                }
            }
        }

        /// <summary>
        /// Maps a header text to the raw PlanData value used by column filters and numeric sorting;
        /// unknown headers yield null. For the same headers it reads ProfitValue and PlanType,
        /// while the summary grid binds the display members Profit and PlanTypeDisplay.
        /// </summary>
        private object? GetCellValue(PlanData item, string columnName)
        {
            return columnName switch
            {
                "状态" => item.Status,
                "计划名称" => item.PlanName,
                "计划组" => item.GroupName,
                "预算" => item.Budget,
                "分时折扣" => item.TimeDiscount,
                "出价方式" => item.PlanType,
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

        private void UpdateSummary()
        {
            // Columns are rebuilt before the data, so the new summary row is shown against the
            // current column set and order.
            SyncSummaryColumns();
            UpdateSummaryData();
        }

        /// <summary>
        /// Mirrors the main grid's horizontal scrolling onto the summary grid's inner ScrollViewer,
        /// so summary cells stay under their columns. Vertical scrolling is ignored.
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
        /// 同步列结构到汇总行（只同步绑定数据的列）
        /// </summary>
        private void SyncSummaryColumns()
        {
            // Regenerates every summary column from the main grid's columns in display order. Text
            // columns copy their binding path and StringFormat. Template columns are added only
            // when GetBindingPathFromHeader maps their header to a path. All bindings resolve
            // against SummaryRowData, so each copied path must exist there to show a value.
            if (_summaryDataGrid == null || PlanDataGrid == null) return;

            // No summary column is kept between calls. Widths are copied at this moment, and later
            // width changes arrive through OnColumnWidthChanged.
            _summaryDataGrid.Columns.Clear();
            
            foreach (var column in PlanDataGrid.Columns.OrderBy(c => c.DisplayIndex))
            {
                // 跳过 TemplateColumn（如CheckBox列），只添加有Binding的列
                if (column is DataGridTextColumn textCol && textCol.Binding != null)
                {
                    // Only a plain Binding has a path to copy. A text column bound any other way
                    // gets no summary column.
                    var binding = textCol.Binding as System.Windows.Data.Binding;
                    if (binding != null)
                    {
                        // Colour is chosen by header text. Every summary cell is centred and
                        // medium-weight at 12 pt.
                        var textColor = SummaryRowColorHelper.GetColorByColumnName(textCol.Header?.ToString() ?? "");
                        
                        var summaryTextColumn = new DataGridTextColumn
                        {
                            Width = textCol.Width,
                            Binding = new System.Windows.Data.Binding(binding.Path.Path)
                            {
                                StringFormat = binding.StringFormat
                            },
                            ElementStyle = new Style(typeof(System.Windows.Controls.TextBlock))
                            {
                                Setters = 
                                {
                                    new Setter(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center),
                                    new Setter(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center),
                                    new Setter(System.Windows.Controls.TextBlock.FontWeightProperty, System.Windows.FontWeights.Medium),
                                    new Setter(System.Windows.Controls.TextBlock.ForegroundProperty, textColor),
                                    new Setter(System.Windows.Controls.TextBlock.FontSizeProperty, 12.0),
                                    new Setter(System.Windows.Controls.TextBlock.TextAlignmentProperty, System.Windows.TextAlignment.Center),
                                    new Setter(System.Windows.Controls.TextBlock.PaddingProperty, new Thickness(8, 0, 8, 0))
                                }
                            }
                        };
                        _summaryDataGrid.Columns.Add(summaryTextColumn);
                    }
                }
                // TemplateColumn 类型处理
                else if (column is DataGridTemplateColumn templateCol)
                {
                    // 根据列名判断绑定路径，使用与PlanData属性匹配的路径
                    var header = templateCol.Header?.ToString();
                    var bindingPath = GetBindingPathFromHeader(header);
                    if (!string.IsNullOrEmpty(bindingPath))
                    {
                        // The profit column uses the fixed label colour; every other template
                        // column uses the per-header colour.
                        var textColor = header == "盈亏" ? SummaryRowColorHelper.LabelColor : SummaryRowColorHelper.GetColorByColumnName(header ?? "");
                        
                        var summaryBinding = new System.Windows.Data.Binding(bindingPath);
                        
                        var summaryTextColumn = new DataGridTextColumn
                        {
                            Width = templateCol.Width,
                            Binding = summaryBinding,
                            ElementStyle = new Style(typeof(System.Windows.Controls.TextBlock))
                            {
                                Setters = 
                                {
                                    new Setter(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center),
                                    new Setter(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center),
                                    new Setter(System.Windows.Controls.TextBlock.FontWeightProperty, System.Windows.FontWeights.Medium),
                                    new Setter(System.Windows.Controls.TextBlock.ForegroundProperty, textColor),
                                    new Setter(System.Windows.Controls.TextBlock.FontSizeProperty, 12.0),
                                    new Setter(System.Windows.Controls.TextBlock.TextAlignmentProperty, System.Windows.TextAlignment.Center)
                                }
                            }
                        };
                        _summaryDataGrid.Columns.Add(summaryTextColumn);
                    }
                }
            }
        }
        
        /// <summary>
        /// 根据列标题获取对应的绑定路径（需匹配PlanData属性名）
        /// </summary>
        private static string? GetBindingPathFromHeader(string? header)
        {
            // Headers not listed here return null, and their columns get no summary column.
            // Example: '盈亏' maps to Profit, which UpdateSummaryData fills with the formatted
            // total.
            return header switch
            {
                "状态" => "Status",
                "计划名称" => "PlanName",
                "花费" => "Cost",
                "投产比" => "ROI",
                "成交金额" => "GMV",
                "盈亏" => "Profit",
                "成交笔数" => "Orders",
                "展现" => "Impressions",
                "点击" => "Clicks",
                "点击率" => "Ctr",
                "转化率" => "CVR",
                "平均点击花费" => "Cpc",
                "加购率" => "CartRate",
                "加购数" => "CartCount",
                "预算" => "Budget",
                "出价方式" => "PlanTypeDisplay",
                "收藏数" => "TotalFavorite",
                "千次展现花费" => "CPM",
                "投放天数" => "LaunchDays",
                "投放日期" => "LaunchDate",
                "分时折扣" => "TimeDiscount",
                "推广单元数" => "AdUnitCountDisplay",
                "计划组" => "GroupName",
                "计划ID" => "PlanId",
                _ => null
            };
        }

        /// <summary>
        /// 更新汇总行数据（直接赋值properties）
        /// </summary>
        private void UpdateSummaryData()
        {
            if (_summaryDataGrid == null) return;

            // With no rows shown, the summary grid is emptied rather than showing a row of zeros.
            if (PlanItems.Count == 0)
            {
                _summaryDataGrid.ItemsSource = null;
                return;
            }

            // 计算汇总值
            long totalImpressions = 0;
            long totalClicks = 0;
            decimal totalCost = 0;
            decimal totalGMV = 0;
            long totalOrders = 0;
            decimal totalProfit = 0;
            long totalCartCount = 0;
            long totalFavorite = 0;

            // Totals come from PlanItems, so they follow the active filters. Each text value goes
            // through ParseNumber or ParseDecimal, which count '--' and unparseable text as 0.
            // Profit is summed from the numeric ProfitValue instead.
            foreach (var item in PlanItems)
            {
                totalImpressions += ParseNumber(item.Impressions);
                totalClicks += ParseNumber(item.Clicks);
                totalCost += ParseDecimal(item.Cost);
                totalGMV += ParseDecimal(item.GMV);
                totalOrders += ParseNumber(item.Orders);
                totalProfit += item.ProfitValue;
                totalCartCount += ParseNumber(item.CartCount);
                totalFavorite += ParseNumber(item.TotalFavorite);
            }

            // Rates are recomputed from the totals instead of averaging each row's rate. Example:
            // impressions of 1,000 and 3,000 with clicks of 40 and 60 give 100 / 4,000 * 100 =
            // 2.50%, while zero impressions show '--'.
            var avgCtr = totalImpressions > 0 ? ((decimal)totalClicks / totalImpressions * 100).ToString("F2") + "%" : "--";
            var avgCvr = totalClicks > 0 ? ((decimal)totalOrders / totalClicks * 100).ToString("F2") + "%" : "--";
            var avgCartRate = totalClicks > 0 ? ((decimal)totalCartCount / totalClicks * 100).ToString("F2") + "%" : "--";
            // ROI needs both cost and GMV above zero: a GMV of ¥200 over a cost of ¥50 gives 4.00.
            // If either total is 0, it shows '--'.
            var avgROI = totalCost > 0 && totalGMV > 0 ? (totalGMV / totalCost).ToString("F2") : "--";
            // Profit is shown for any non-zero total, negative values included. Cost and GMV are
            // shown only when positive.
            var totalProfitDisplay = totalProfit != 0 ? $"¥{totalProfit:N2}" : "--";
            var totalCostDisplay = totalCost > 0 ? $"¥{totalCost:N2}" : "--";
            var totalGMVDisplay = totalGMV > 0 ? $"¥{totalGMV:N2}" : "--";
            // Example: a cost of ¥50 over 100 clicks gives a CPC of ¥0.50, and over 20,000
            // impressions a CPM of 50 / 20,000 * 1,000 = ¥2.50.
            var avgCpc = totalClicks > 0 ? $"¥{totalCost / totalClicks:F2}" : "--";
            var avgCpm = totalImpressions > 0 ? $"¥{totalCost / totalImpressions * 1000:F2}" : "--";

            // 创建SummaryRowData对象
            _summaryRow = new SummaryRowData
            {
                Status = $"{PlanItems.Count} 条",
                PlanName = "",
                Cost = totalCostDisplay,
                ROI = avgROI,
                GMV = totalGMVDisplay,
                Profit = totalProfitDisplay,
                ProfitValue = totalProfit,
                Orders = totalOrders > 0 ? totalOrders.ToString("N0") : "--",
                Impressions = totalImpressions > 0 ? totalImpressions.ToString("N0") : "--",
                Clicks = totalClicks > 0 ? totalClicks.ToString("N0") : "--",
                Ctr = avgCtr,
                CVR = avgCvr,
                Cpc = avgCpc,
                CartRate = avgCartRate,
                CartCount = totalCartCount > 0 ? totalCartCount.ToString("N0") : "--",
                Budget = "--",
                PlanTypeDisplay = "--",
                TotalFavorite = totalFavorite > 0 ? totalFavorite.ToString("N0") : "--",
                CPM = avgCpm,
                LaunchDays = "--",
                LaunchDate = "--",
                TimeDiscount = "--",
                AdUnitCountDisplay = "--",
                GroupName = "--",
                PlanId = "--"
            };
            
            // Columns without a meaningful total show '--', and the status cell shows the row
            // count, such as '12 条'. A new one-element array is assigned so the grid rebinds to
            // the new row.
            _summaryDataGrid.ItemsSource = new[] { _summaryRow };
        }

        private void SummaryDataGrid_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Marking the event handled stops clicks from selecting or editing the summary row.
            e.Handled = true;
        }

        /// <summary>
        /// Strips thousands separators and percent signs, then parses a whole number. Null, empty,
        /// '--' and anything else that does not parse give 0. Example: '12,345' gives 12345, while
        /// '3.5%' becomes '3.5', fails the whole-number parse and gives 0.
        /// </summary>
        private long ParseNumber(string value)
        {
            if (string.IsNullOrEmpty(value) || value == "--")
                return 0;
            if (long.TryParse(value.Replace(",", "").Replace("%", ""), out var result))
                return result;
            return 0;
        }

        /// <summary>
        /// Works like ParseNumber but also strips the yuan sign and keeps fractions. Example:
        /// '¥1,234.50' gives 1234.50 and '3.5%' gives 3.5. decimal.TryParse here uses the current
        /// culture.
        /// </summary>
        private decimal ParseDecimal(string value)
        {
            if (string.IsNullOrEmpty(value) || value == "--")
                return 0;
            if (decimal.TryParse(value.Replace("¥", "").Replace(",", "").Replace("%", ""), out var result))
                return result;
            return 0;
        }

        #endregion

        /// <summary>
        /// Prepares serialized JSON for embedding in a single-quoted JavaScript string literal in
        /// the XHR scripts. Backslashes are doubled first; if that came later, it would also double
        /// the backslashes added for the quotes. Quotes are escaped, and CR, LF and tab become \r,
        /// \n and \t, so the literal stays on one line. Example: {"n":"a'b"} becomes
        /// {\"n\":\"a\'b\"}.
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

        private void StartDatePicker_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            // A manual start date moves the quick-range box to index 7. No preset case handles
            // that index, so the chosen dates stay as picked. The change is ignored before Loaded
            // and while a preset is writing the dates.
            if (_isInitializing || _isUpdatingDateRange) return;
            if (QuickTimeComboBox != null)
                QuickTimeComboBox.SelectedIndex = 7;
        }

        private void EndDatePicker_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            // Same as the start picker: a manual end date selects index 7.
            if (_isInitializing || _isUpdatingDateRange) return;
            if (QuickTimeComboBox != null)
                QuickTimeComboBox.SelectedIndex = 7;
        }
        
        /// <summary>
        /// Turns a preset index into a date range. Index 0 is today and 1 is yesterday. Indexes 2
        /// to 6 start 3, 7, 14, 30 or 60 days back and end yesterday, so today is excluded.
        /// Example: index 2 on the 10th gives the 7th to the 9th, three whole days. Any other
        /// index, such as 7, leaves both pickers alone.
        /// </summary>
        private void QuickTimeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isInitializing) return;
            
            if (QuickTimeComboBox == null || StartDatePicker == null || EndDatePicker == null)
                return;

            var selectedTag = QuickTimeComboBox.SelectedIndex;
            var today = DateTime.Today;
            var yesterday = today.AddDays(-1);

            // The flag keeps the picker handlers from reacting to these writes, and the finally
            // block clears it even if a write throws.
            _isUpdatingDateRange = true;
            try
            {
                switch (selectedTag)
                {
                    case 0: // 今日
                        StartDatePicker.SelectedDate = today;
                        EndDatePicker.SelectedDate = today;
                        break;
                    case 1: // 昨日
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

        private void FilterTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // FilterText 属性会触发 ApplyFilter
        }

        /// <summary>
        /// Numeric columns are sorted here because their cells are text; compared as strings,
        /// '1,000' would come before '200' in ascending order. Values go through ParseDecimal, so
        /// '--' sorts as 0. Each click toggles the direction, starting with ascending when the
        /// column has none. PlanItems is reordered in place, and the order lasts until ApplyFilter
        /// rebuilds it. Other columns keep the grid's default sort.
        /// </summary>
        private void PlanDataGrid_Sorting(object sender, DataGridSortingEventArgs e)
        {
            var columnName = e.Column.Header.ToString() ?? string.Empty;
            if (NumericColumns.Contains(columnName))
            {
                e.Handled = true;
                var direction = e.Column.SortDirection != ListSortDirection.Ascending 
                    ? ListSortDirection.Ascending 
                    : ListSortDirection.Descending;
                e.Column.SortDirection = direction;
                
                var sortedItems = direction == ListSortDirection.Ascending
                    ? PlanItems.OrderBy(item => ParseDecimal(GetCellValue(item, columnName)?.ToString())).ToList()
                    : PlanItems.OrderByDescending(item => ParseDecimal(GetCellValue(item, columnName)?.ToString())).ToList();
                
                PlanItems.Clear();
                foreach (var item in sortedItems) PlanItems.Add(item);
            }
        }

        /// <summary>
        /// Releases what the control holds when it is discarded. It detaches the grid handlers,
        /// cancels and disposes both token sources, and disposes the pending column-save timer, so
        /// a scheduled save does not run. It then disposes the scraping service and empties both
        /// row lists.
        /// </summary>
        public void Cleanup()
        {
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
            
            if (_adUnitCountCancellationTokenSource != null)
            {
                _adUnitCountCancellationTokenSource.Cancel();
                _adUnitCountCancellationTokenSource.Dispose();
                _adUnitCountCancellationTokenSource = null;
            }
            
            _columnConfigSaveTimer?.Dispose();
            _columnConfigSaveTimer = null;
            
            _currentService?.Dispose();
            _currentService = null;
            PlanItems.Clear();
            _allItems.Clear();
        }

        private void PlanDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateSelectedCount();
        }

        private void PlanDataGrid_KeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+A selects every shown row and Escape clears the selection. Delete with a
            // selection goes to DeletePlans_Click, which still asks for confirmation before any
            // request is sent.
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
            else if (e.Key == Key.Delete && GetSelectedItems().Count > 0)
            {
                DeletePlans_Click(sender, e);
                e.Handled = true;
            }
        }

        #region 右键菜单功能

        /// <summary>
        /// Returns a snapshot list of the selected rows, so later selection changes do not alter
        /// it.
        /// </summary>
        public List<PlanData> GetSelectedItems()
        {
            return PlanDataGrid.SelectedItems.Cast<PlanData>().ToList();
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

        /// <summary>
        /// Takes a snapshot of the current selection, clears it, then selects every shown row that
        /// was not in the snapshot. Rows hidden by filters are never selected.
        /// </summary>
        private void InvertSelection_Click(object sender, RoutedEventArgs e)
        {
            var allItems = PlanItems.ToList();
            var selectedItems = PlanDataGrid.SelectedItems.Cast<PlanData>().ToList();
            
            PlanDataGrid.UnselectAll();
            
            foreach (var item in allItems)
            {
                if (!selectedItems.Contains(item))
                    PlanDataGrid.SelectedItems.Add(item);
            }
            
            UpdateSelectedCount();
        }

        /// <summary>
        /// Copies the selected rows as tab-separated text with a header line, so a paste into a
        /// spreadsheet lands in separate cells. The bid-method column carries the raw PlanType
        /// value. Any clipboard error shows a generic failure message.
        /// </summary>
        private void CopySelected_Click(object sender, RoutedEventArgs e)
        {
            var selectedItems = GetSelectedItems();
            if (selectedItems.Count == 0)
            {
                System.Windows.MessageBox.Show("请先选择要复制的行（Ctrl+点击多选、Shift+点击范围选择）", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }

            var sb = new StringBuilder();
            sb.AppendLine("计划名称\t计划组\t预算\t出价方式\t展现\t点击\t花费\t投产比\t点击率\t成交笔数\t成交金额\t计划ID");
            
            foreach (var item in selectedItems)
            {
                sb.AppendLine($"{item.PlanName}\t{item.GroupName}\t{item.Budget}\t{item.PlanType}\t{item.Impressions}\t{item.Clicks}\t{item.Cost}\t{item.ROI}\t{item.Ctr}\t{item.Orders}\t{item.GMV}\t{item.PlanId}");
            }

            try
            {
                System.Windows.Clipboard.SetText(sb.ToString());
                System.Windows.MessageBox.Show($"已复制 {selectedItems.Count} 条数据到剪贴板", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }
            catch
            {
                System.Windows.MessageBox.Show("复制失败", "错误", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }
        
        /// <summary>
        /// Opens nothing itself. It raises ManageAdUnitsRequested with the selected plans' ids and
        /// names, the function index as PlanType, and the picker range, using today for an unset
        /// date.
        /// </summary>
        private void ManageAdUnits_Click(object sender, RoutedEventArgs e)
        {
            var selectedItems = GetSelectedItems();
            if (selectedItems.Count == 0)
            {
                System.Windows.MessageBox.Show("请先选择要管理的计划（Ctrl+点击多选、Shift+点击范围选择）", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }
            
            var startDate = StartDatePicker.SelectedDate ?? DateTime.Today;
            var endDate = EndDatePicker.SelectedDate ?? DateTime.Today;
            
            ManageAdUnitsRequested?.Invoke(this, new ManageAdUnitsEventArgs
            {
                Plans = selectedItems.Select(p => new PlanSelectionInfo { PlanId = p.PlanId, PlanName = p.PlanName }).ToList(),
                PlanType = _functionIndex,
                StartDate = startDate,
                EndDate = endDate
            });
        }

        /// <summary>
        /// Raised only by ManageAdUnits_Click; the subscriber decides what to show.
        /// </summary>
        public event EventHandler<ManageAdUnitsEventArgs>? ManageAdUnitsRequested;

        /// <summary>
        /// Opens the batch add-items dialog for the selected plans of a standard or smart list. It
        /// needs a stored CSRF id for the account and a current browser. The dialog also receives
        /// every shown plan, not just the selection.
        /// </summary>
        private void BatchAddItems_Click(object sender, RoutedEventArgs e)
        {
            if (_functionIndex != 1 && _functionIndex != 2)
            {
                System.Windows.MessageBox.Show("批量推广商品功能仅支持标准计划和智能推广", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            var selectedPlans = GetSelectedItems();
            if (selectedPlans.Count == 0)
            {
                System.Windows.MessageBox.Show("请先选择要添加商品的计划（Ctrl+点击多选、Shift+点击范围选择）", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }

            // 从全局缓存获取用户信息
            var tokenInfo = GlobalTokenService.Instance.GetToken(_accountId);
            if (tokenInfo == null || string.IsNullOrEmpty(tokenInfo.CsrfId))
            {
                System.Windows.MessageBox.Show(
                    "未获取到登录凭证\n\n请确保已在无界浏览中打开阿里妈妈页面",
                    "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            // 获取浏览器实例
            var mainWindow = Window.GetWindow(this) as MainWindow;
            var browser = mainWindow?.GetCurrentBrowser();
            if (browser == null)
            {
                System.Windows.MessageBox.Show("无法获取浏览器实例", "错误", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                return;
            }

            var dialog = new BatchAddItemsDialog(_accountId, _shopName, browser, selectedPlans, PlanItems.ToList(), _functionIndex)
            {
                Owner = mainWindow
            };
            dialog.ShowDialog();
        }

        /// <summary>
        /// Runs the same checks as BatchAddItems_Click, then opens the keyword dialog with only the
        /// selected plans.
        /// </summary>
        private void BatchAddKeywords_Click(object sender, RoutedEventArgs e)
        {
            if (_functionIndex != 1 && _functionIndex != 2)
            {
                System.Windows.MessageBox.Show("批量添加关键词功能仅支持标准计划和智能推广", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            var selectedPlans = GetSelectedItems();
            if (selectedPlans.Count == 0)
            {
                System.Windows.MessageBox.Show("请先选择要添加关键词的计划（Ctrl+点击多选、Shift+点击范围选择）", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }

            var tokenInfo = GlobalTokenService.Instance.GetToken(_accountId);
            if (tokenInfo == null || string.IsNullOrEmpty(tokenInfo.CsrfId))
            {
                System.Windows.MessageBox.Show(
                    "未获取到登录凭证\n\n请确保已在无界浏览中打开阿里妈妈页面",
                    "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            var mainWindow = Window.GetWindow(this) as MainWindow;
            var browser = mainWindow?.GetCurrentBrowser();
            if (browser == null)
            {
                System.Windows.MessageBox.Show("无法获取浏览器实例", "错误", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                return;
            }

            var dialog = new BatchAddKeywordsDialog(_accountId, _shopName, browser, selectedPlans, _functionIndex)
            {
                Owner = mainWindow
            };
            dialog.ShowDialog();
        }

        private async void StartPlans_Click(object sender, RoutedEventArgs e)
        {
            // Both buttons share UpdatePlansStatus. The first argument is the status code sent to
            // the server, and the second is the word used in prompts, progress text and logs.
            await UpdatePlansStatus("start", "启动");
        }

        private async void PausePlans_Click(object sender, RoutedEventArgs e)
        {
            await UpdatePlansStatus("pause", "暂停");
        }

        /// <summary>
        /// Starts or pauses the selected plans through a request posted from inside the browser
        /// page with credentials. Plans go in batches of 10 with 5 s between batches. A batch
        /// counts as done only when the response has info.ok set to true; otherwise every plan in
        /// it counts as failed. Only succeeded plans get their Status text changed locally, after
        /// which the plan cache is invalidated and the operation logged.
        /// </summary>
        private async Task UpdatePlansStatus(string status, string actionName)
        {
            if (PlanItems.Count == 0)
            {
                System.Windows.MessageBox.Show("没有数据，请先加载数据", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }

            var selectedItems = GetSelectedItems();
            if (selectedItems.Count == 0)
            {
                System.Windows.MessageBox.Show("请先选择要" + actionName + "的计划（Ctrl+点击多选、Shift+点击范围选择）", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }

            // 从全局缓存获取用户信息
            var tokenInfo = GlobalTokenService.Instance.GetToken(_accountId);
            if (tokenInfo == null || string.IsNullOrEmpty(tokenInfo.CsrfId))
            {
                System.Windows.MessageBox.Show(
                    "未获取到登录凭证\n\n请确保已在无界浏览中打开阿里妈妈页面",
                    "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            var confirm = System.Windows.MessageBox.Show($"确定要{actionName}选中的 {selectedItems.Count} 个计划吗？", "确认" + actionName, System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);
            if (confirm != System.Windows.MessageBoxResult.Yes) return;

            // The view is marked busy before the browser lookup, so the null-browser path below
            // must undo this itself before returning.
            _isLoading = true;
            LoadButton.IsEnabled = false;
            LoadingOverlay.Visibility = Visibility.Visible;

            var mainWindow = Window.GetWindow(this) as MainWindow;
            var browser = mainWindow?.GetCurrentBrowser();
            
            if (browser == null)
            {
                System.Windows.MessageBox.Show("无法获取浏览器实例", "错误", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                _isLoading = false;
                LoadButton.IsEnabled = true;
                LoadingOverlay.Visibility = Visibility.Collapsed;
                return;
            }

            try
            {
                // Index 3 lists use 'onebpDisplay' and all others 'onebpSearch'; DeletePlans_Click
                // follows the same rule.
                var bizCode = _functionIndex == 3 ? "onebpDisplay" : "onebpSearch";
                var totalCount = selectedItems.Count;
                var successCount = 0;
                var failCount = 0;
                const int batchSize = 10;

                // Example: 23 selected plans give ceil(23 / 10) = 3 batches of 10, 10 and 3, with
                // progress reported as 10/23, 20/23 and 23/23.
                var batches = (int)Math.Ceiling((double)totalCount / batchSize);
                var successItems = new List<PlanData>(); // 记录成功更新的项

                for (int i = 0; i < batches; i++)
                {
                    var batchItems = selectedItems.Skip(i * batchSize).Take(batchSize).ToList();
                    var currentBatch = i + 1;
                    var processedCount = Math.Min((i + 1) * batchSize, totalCount);
                    LoadingText.Text = $"正在{actionName} {processedCount}/{totalCount}（第{currentBatch}/{batches}批）...";

                    // Each entry pairs a numeric plan id with the target status, so PlanId must
                    // parse as a whole number.
                    var ids = batchItems.Select(item => new { id = long.Parse(item.PlanId), status = status }).ToList();
                    // The token's CSRF id and login point id go in the body. The CSRF id and the
                    // optional trace id also go in the query string, URL-escaped.
                    var forJs = new { bizCode = bizCode, ids = ids, csrfId = tokenInfo.CsrfId, logPointId = tokenInfo.LoginPointId };
                    var jsonPayload = System.Text.Json.JsonSerializer.Serialize(forJs);

                    var traceIdParam = !string.IsNullOrEmpty(tokenInfo.TraceId) ? "&traceId=" + System.Uri.EscapeDataString(tokenInfo.TraceId) : "";
                    var url = $"https://one.alimama.com/campaign/updatePart.json?csrfId={System.Uri.EscapeDataString(tokenInfo.CsrfId)}&bizCode={bizCode}{traceIdParam}";

                    // The script returns a Promise that always resolves with text: the raw
                    // response on load, or a small JSON error object on a network error. The C#
                    // side therefore only has to parse one string.
                    var script = @"
(function() {
    return new Promise(function(resolve, reject) {
        var xhr = new XMLHttpRequest();
        xhr.open('POST', '" + url + @"', true);
        xhr.setRequestHeader('Content-Type', 'application/json');
        xhr.setRequestHeader('Accept', 'application/json');
        xhr.setRequestHeader('Referer', window.location.href);
        xhr.setRequestHeader('Origin', 'https://one.alimama.com');
        xhr.withCredentials = true;
        xhr.onload = function() {
            try {
                resolve(xhr.responseText);
            } catch(e) {
                resolve(JSON.stringify({ error: e.message }));
            }
        };
        xhr.onerror = function() {
            resolve(JSON.stringify({ error: '请求失败', status: xhr.status }));
        };
        xhr.send('" + EscapeJsonForJs(jsonPayload) + @"');
    });
})();
";
                    // EvaluateScriptAsync waits for the Promise. A failed evaluation or a null
                    // result counts the whole batch as failed.
                    var response = await browser.EvaluateScriptAsync(script);
                    
                    if (response.Success && response.Result != null)
                    {
                        var resultJson = response.Result.ToString();
                        using var doc = System.Text.Json.JsonDocument.Parse(resultJson);
                        var root = doc.RootElement;
                        
                        bool isSuccess = false;
                        // Success is read only from info.ok being the JSON literal true. A string
                        // 'true', a missing or non-object info, or an error object all count as
                        // failure.
                        if (root.TryGetProperty("info", out var info))
                        {
                            if (info.ValueKind == System.Text.Json.JsonValueKind.Object &&
                                info.TryGetProperty("ok", out var ok) && ok.ValueKind == System.Text.Json.JsonValueKind.True)
                            {
                                isSuccess = true;
                            }
                        }

                        if (isSuccess)
                        {
                            successCount += batchItems.Count;
                            successItems.AddRange(batchItems);
                        }
                        else
                        {
                            failCount += batchItems.Count;
                        }
                    }
                    else
                    {
                        failCount += batchItems.Count;
                    }

                    // 每批之间延时5秒
                    if (i < batches - 1)
                    {
                        // The 5 s pause runs only between batches, not after the last one.
                        await Task.Delay(5000);
                    }
                }

                // 更新界面状态
                foreach (var item in successItems)
                {
                    // Only the local Status text changes; every other field stays as loaded until
                    // the next load.
                    item.Status = status == "start" ? "启动" : "暂停";
                }

                // 成功操作后刷新缓存
                if (successCount > 0)
                {
                    // Display lists clear the display-plan cache; standard and smart lists clear
                    // the standard one. Either way, the next load skips the stale cache file.
                    if (_functionIndex == 3)
                        PlanCacheHelper.InvalidateDisplayPlanCache(_accountId, actionName + "计划");
                    else
                        PlanCacheHelper.InvalidateStandardPlanCache(_accountId, actionName + "计划");
                }

                if (failCount == 0)
                {
                    System.Windows.MessageBox.Show($"成功{actionName} {successCount} 个计划", "成功", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                }
                else if (successCount == 0)
                {
                    System.Windows.MessageBox.Show($"{actionName}失败，共 {failCount} 个计划", actionName + "失败", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                }
                else
                {
                    System.Windows.MessageBox.Show($"{actionName}完成\n成功: {successCount} 个\n失败: {failCount} 个", "部分成功", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                }
                
                // 记录日志
                if (successCount > 0)
                {
                    var functionName = _functionIndex switch { 1 => "标准计划", 2 => "智能推广", 3 => "人群定向", _ => "计划" };
                    
                    // Up to 50 plans are logged with each id and name as batch detail. Above that,
                    // only a count is logged.
                    if (successCount <= 50)
                    {
                        var successPlans = successItems.Select(r => new OperationLogService.BatchDetailItem
                        {
                            ItemId = r.PlanId, ItemTitle = r.PlanName
                        }).ToList();
                        _logService.LogBatch(_accountId, _shopName, functionName, actionName, successPlans, $"{actionName}了 {successCount} 个计划");
                    }
                    else
                    {
                        _logService.Log(_accountId, _shopName, functionName, actionName, $"批量{actionName}了 {successCount} 个计划");
                    }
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
        /// Deletes the selected plans one request at a time after a warning confirmation, using the
        /// same in-page request and info.ok check as UpdatePlansStatus. Each deleted plan is
        /// removed from both PlanItems and _allItems at once, so it leaves the grid and later
        /// refilters; failed plans stay. Pauses are 1 s between plans and 5 s after every tenth,
        /// e.g. after plans 10 and 20 of 25.
        /// </summary>
        private async void DeletePlans_Click(object sender, RoutedEventArgs e)
        {
            if (PlanItems.Count == 0)
            {
                System.Windows.MessageBox.Show("没有数据，请先加载数据", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }

            var selectedItems = GetSelectedItems();
            if (selectedItems.Count == 0)
            {
                System.Windows.MessageBox.Show("请先选择要删除的计划（Ctrl+点击多选、Shift+点击范围选择）", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }

            // 从全局缓存获取用户信息
            var tokenInfo = GlobalTokenService.Instance.GetToken(_accountId);
            if (tokenInfo == null || string.IsNullOrEmpty(tokenInfo.CsrfId))
            {
                System.Windows.MessageBox.Show(
                    "未获取到登录凭证\n\n请确保已在无界浏览中打开阿里妈妈页面",
                    "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            var confirm = System.Windows.MessageBox.Show($"确定要删除选中的 {selectedItems.Count} 个计划吗？\n此操作不可撤销！", "确认删除", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning);
            if (confirm != System.Windows.MessageBoxResult.Yes) return;

            _isLoading = true;
            LoadButton.IsEnabled = false;
            LoadingOverlay.Visibility = Visibility.Visible;

            var mainWindow = Window.GetWindow(this) as MainWindow;
            var browser = mainWindow?.GetCurrentBrowser();
            
            if (browser == null)
            {
                System.Windows.MessageBox.Show("无法获取浏览器实例", "错误", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                _isLoading = false;
                LoadButton.IsEnabled = true;
                LoadingOverlay.Visibility = Visibility.Collapsed;
                return;
            }

            try
            {
                var bizCode = _functionIndex == 3 ? "onebpDisplay" : "onebpSearch";
                var totalCount = selectedItems.Count;
                var successCount = 0;
                var failCount = 0;

                for (int i = 0; i < totalCount; i++)
                {
                    var item = selectedItems[i];
                    LoadingText.Text = $"正在删除 {i + 1}/{totalCount}...";

                    // Each request carries a one-element id array.
                    var forJs = new { bizCode = bizCode, ids = new long[] { long.Parse(item.PlanId) }, csrfId = tokenInfo.CsrfId, logPointId = tokenInfo.LoginPointId };
                    var jsonPayload = System.Text.Json.JsonSerializer.Serialize(forJs);

                    var traceIdParam = !string.IsNullOrEmpty(tokenInfo.TraceId) ? "&traceId=" + System.Uri.EscapeDataString(tokenInfo.TraceId) : "";
                    var url = $"https://one.alimama.com/campaign/delete.json?csrfId={System.Uri.EscapeDataString(tokenInfo.CsrfId)}&bizCode={bizCode}{traceIdParam}";

                    var script = @"
(function() {
    return new Promise(function(resolve, reject) {
        var xhr = new XMLHttpRequest();
        xhr.open('POST', '" + url + @"', true);
        xhr.setRequestHeader('Content-Type', 'application/json');
        xhr.setRequestHeader('Accept', 'application/json');
        xhr.setRequestHeader('Referer', window.location.href);
        xhr.setRequestHeader('Origin', 'https://one.alimama.com');
        xhr.withCredentials = true;
        xhr.onload = function() {
            try {
                resolve(xhr.responseText);
            } catch(e) {
                resolve(JSON.stringify({ error: e.message }));
            }
        };
        xhr.onerror = function() {
            resolve(JSON.stringify({ error: '请求失败', status: xhr.status }));
        };
        xhr.send('" + EscapeJsonForJs(jsonPayload) + @"');
    });
})();
";
                    var response = await browser.EvaluateScriptAsync(script);
                    
                    if (response.Success && response.Result != null)
                    {
                        var resultJson = response.Result.ToString();
                        using var doc = System.Text.Json.JsonDocument.Parse(resultJson);
                        var root = doc.RootElement;
                        
                        bool isSuccess = false;
                        if (root.TryGetProperty("info", out var info))
                        {
                            if (info.ValueKind == System.Text.Json.JsonValueKind.Object &&
                                info.TryGetProperty("ok", out var ok) && ok.ValueKind == System.Text.Json.JsonValueKind.True)
                            {
                                isSuccess = true;
                            }
                        }

                        if (isSuccess)
                        {
                            successCount++;
                            // 从列表中移除
                            PlanItems.Remove(item);
                            _allItems.Remove(item);
                        }
                        else
                        {
                            failCount++;
                        }
                    }
                    else
                    {
                        failCount++;
                    }

                    if (i < totalCount - 1)
                    {
                        if ((i + 1) % 10 == 0)
                            await Task.Delay(5000);
                        else
                            await Task.Delay(1000);
                    }
                }

                // Totals are recomputed once, after all removals.
                UpdateSummary();

                // 成功删除后刷新缓存
                if (successCount > 0)
                {
                    if (_functionIndex == 3)
                        PlanCacheHelper.InvalidateDisplayPlanCache(_accountId, "删除计划");
                    else
                        PlanCacheHelper.InvalidateStandardPlanCache(_accountId, "删除计划");
                }

                if (failCount == 0)
                {
                    System.Windows.MessageBox.Show($"成功删除 {successCount} 个计划", "成功", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                }
                else if (successCount == 0)
                {
                    System.Windows.MessageBox.Show($"删除失败，共 {failCount} 个计划", "删除失败", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                }
                else
                {
                    System.Windows.MessageBox.Show($"删除完成\n成功: {successCount} 个\n失败: {failCount} 个", "部分成功", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                }
                
                if (successCount > 0)
                {
                    var functionName = _functionIndex switch { 1 => "标准计划", 2 => "智能推广", 3 => "人群定向", _ => "计划" };
                    // Deletions are logged as a single count line, without per-plan detail.
                    _logService.Log(_accountId, _shopName, functionName, "删除", $"批量删除了 {successCount} 个计划");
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
        /// Plan creation is offered only on standard (1) and smart (2) lists. Both need the account
        /// token and a browser before the matching dialog is prepared.
        /// </summary>
        private async void CreatePlan_Click(object sender, RoutedEventArgs e)
        {
            if (_functionIndex != 1 && _functionIndex != 2)
            {
                System.Windows.MessageBox.Show("新建计划功能仅支持标准计划和智能推广", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }

            var tokenInfo = GlobalTokenService.Instance.GetToken(_accountId);
            if (tokenInfo == null || string.IsNullOrEmpty(tokenInfo.CsrfId))
            {
                System.Windows.MessageBox.Show(
                    "未获取到登录凭证\n\n请确保已在无界浏览中打开阿里妈妈页面",
                    "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            var mainWindow = Window.GetWindow(this) as MainWindow;
            var browser = mainWindow?.GetCurrentBrowser();

            if (browser == null)
            {
                System.Windows.MessageBox.Show("无法获取浏览器实例", "错误", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                return;
            }

            if (_functionIndex == 1)
            {
                // mainWindow is non-null here because browser was obtained through it.
                await ShowStandardPlanDialogAsync(browser, mainWindow!);
            }
            else if (_functionIndex == 2)
            {
                await ShowSmartPlanDialogAsync(browser, mainWindow!);
            }
        }
        
        /// <summary>
        /// Fills the standard-plan dialog before showing it: existing plan names for duplicate
        /// checks, campaign groups, and shop and suggested area and time templates, each added only
        /// when its request succeeds. The first entry of each template list is preselected.
        /// Creation runs only when the dialog returns true with IsConfirmed set and yields at least
        /// one config. Any exception while preparing or creating is shown as a load error.
        /// </summary>
        private async Task ShowStandardPlanDialogAsync(ChromiumWebBrowser browser, MainWindow mainWindow)
        {
            try
            {
                var dialog = new CreateStandardPlanDialog();
                
                dialog.SetShopName(_shopName);

                // Names come from every loaded plan, including plans hidden by filters.
                var existingPlanNames = new HashSet<string>();
                if (_allItems != null && _allItems.Count > 0)
                {
                    foreach (var plan in _allItems)
                    {
                        if (!string.IsNullOrEmpty(plan.PlanName))
                            existingPlanNames.Add(plan.PlanName);
                    }
                }
                dialog.ExistingPlanNames = existingPlanNames;

                var campaignGroupService = new CampaignGroupApiService();
                var groupsResult = await campaignGroupService.GetCampaignGroupsAsync(
                    _accountId, 
                    browser, 
                    CampaignGroupApiService.BizCodeType.OnebpSearch);
                
                if (groupsResult.Success && groupsResult.Groups != null && groupsResult.Groups.Count > 0)
                {
                    dialog.CampaignGroups = groupsResult.Groups;
                }

                var templateService = new DeliveryTemplateService();
                
                var areaResult = await templateService.GetAreaTemplatesAsync(
                    _accountId,
                    browser,
                    DeliveryTemplateService.BizCodeType.OnebpSearch);
                if (areaResult.Success)
                {
                    foreach (var template in areaResult.Data)
                        dialog.ShopAreaTemplates.Add(template);
                }

                var suggestAreaResult = await templateService.GetSuggestAreaTemplatesAsync(
                    _accountId,
                    browser,
                    DeliveryTemplateService.BizCodeType.OnebpSearch);
                if (suggestAreaResult.Success)
                {
                    foreach (var display in SuggestAreaTemplateDisplay.FromSuggestTemplates(suggestAreaResult.Data))
                        dialog.SuggestAreaTemplates.Add(display);
                }

                // Standard plans request time templates of the Discount kind; the smart dialog
                // requests the Time kind.
                var timeResult = await templateService.GetTimeTemplatesAsync(
                    _accountId,
                    browser,
                    DeliveryTemplateService.BizCodeType.OnebpSearch,
                    DeliveryTemplateService.TimeConfigType.Discount);
                if (timeResult.Success)
                {
                    foreach (var template in timeResult.Data)
                        dialog.ShopTimeTemplates.Add(template);
                }

                var suggestTimeResult = await templateService.GetSuggestTimeTemplatesAsync(
                    _accountId,
                    browser,
                    DeliveryTemplateService.BizCodeType.OnebpSearch,
                    DeliveryTemplateService.TimeConfigType.Discount);
                if (suggestTimeResult.Success)
                {
                    foreach (var display in SuggestTimeTemplateDisplay.FromSuggestTemplates(suggestTimeResult.Data))
                        dialog.SuggestTimeTemplates.Add(display);
                }

                if (dialog.SuggestAreaTemplates.Count > 0)
                    dialog.SelectedSuggestAreaTemplate = dialog.SuggestAreaTemplates[0];
                if (dialog.ShopAreaTemplates.Count > 0)
                    dialog.SelectedShopAreaTemplate = dialog.ShopAreaTemplates[0];
                if (dialog.SuggestTimeTemplates.Count > 0)
                    dialog.SelectedSuggestTimeTemplate = dialog.SuggestTimeTemplates[0];
                if (dialog.ShopTimeTemplates.Count > 0)
                    dialog.SelectedShopTimeTemplate = dialog.ShopTimeTemplates[0];

                dialog.Owner = mainWindow;
                
                var dialogResult = dialog.ShowDialog();
                if (dialogResult != true || !dialog.IsConfirmed)
                    return;

                var configs = dialog.GetCreateConfigs();
                if (configs.Count == 0)
                {
                    System.Windows.MessageBox.Show("没有要创建的计划", "提示",
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                    return;
                }

                // The same group service instance is passed on, so any new group is created
                // through it.
                await ExecuteCreatePlansAsync(
                    browser, 
                    configs, 
                    dialog.NeedCreateCampaignGroup,
                    dialog.NewCampaignGroupName,
                    campaignGroupService);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"加载数据失败: {ex.Message}", "错误", 
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Prepares and shows the smart-plan dialog the same way as ShowStandardPlanDialogAsync.
        /// The differences are the dialog type, Time-kind time templates, and
        /// ExecuteCreateSmartPlansAsync as the creator.
        /// </summary>
        private async Task ShowSmartPlanDialogAsync(ChromiumWebBrowser browser, MainWindow mainWindow)
        {
            try
            {
                var dialog = new CreateSmartPlanDialog();
                
                dialog.SetShopName(_shopName);

                var existingPlanNames = new HashSet<string>();
                if (_allItems != null && _allItems.Count > 0)
                {
                    foreach (var plan in _allItems)
                    {
                        if (!string.IsNullOrEmpty(plan.PlanName))
                            existingPlanNames.Add(plan.PlanName);
                    }
                }
                dialog.ExistingPlanNames = existingPlanNames;

                var campaignGroupService = new CampaignGroupApiService();
                var groupsResult = await campaignGroupService.GetCampaignGroupsAsync(
                    _accountId,
                    browser,
                    CampaignGroupApiService.BizCodeType.OnebpSearch);
                
                if (groupsResult.Success && groupsResult.Groups != null && groupsResult.Groups.Count > 0)
                {
                    dialog.CampaignGroups = groupsResult.Groups;
                }

                var templateService = new DeliveryTemplateService();
                
                var areaResult = await templateService.GetAreaTemplatesAsync(
                    _accountId,
                    browser,
                    DeliveryTemplateService.BizCodeType.OnebpSearch);
                if (areaResult.Success)
                {
                    foreach (var template in areaResult.Data)
                        dialog.ShopAreaTemplates.Add(template);
                }

                var suggestAreaResult = await templateService.GetSuggestAreaTemplatesAsync(
                    _accountId,
                    browser,
                    DeliveryTemplateService.BizCodeType.OnebpSearch);
                if (suggestAreaResult.Success)
                {
                    foreach (var display in SuggestAreaTemplateDisplay.FromSuggestTemplates(suggestAreaResult.Data))
                        dialog.SuggestAreaTemplates.Add(display);
                }

                var timeResult = await templateService.GetTimeTemplatesAsync(
                    _accountId,
                    browser,
                    DeliveryTemplateService.BizCodeType.OnebpSearch,
                    DeliveryTemplateService.TimeConfigType.Time);
                if (timeResult.Success)
                {
                    foreach (var template in timeResult.Data)
                        dialog.ShopTimeTemplates.Add(template);
                }

                var suggestTimeResult = await templateService.GetSuggestTimeTemplatesAsync(
                    _accountId,
                    browser,
                    DeliveryTemplateService.BizCodeType.OnebpSearch,
                    DeliveryTemplateService.TimeConfigType.Time);
                if (suggestTimeResult.Success)
                {
                    foreach (var display in SuggestTimeTemplateDisplay.FromSuggestTemplates(suggestTimeResult.Data))
                        dialog.SuggestTimeTemplates.Add(display);
                }

                if (dialog.SuggestAreaTemplates.Count > 0)
                    dialog.SelectedSuggestAreaTemplate = dialog.SuggestAreaTemplates[0];
                if (dialog.ShopAreaTemplates.Count > 0)
                    dialog.SelectedShopAreaTemplate = dialog.ShopAreaTemplates[0];
                if (dialog.SuggestTimeTemplates.Count > 0)
                    dialog.SelectedSuggestTimeTemplate = dialog.SuggestTimeTemplates[0];
                if (dialog.ShopTimeTemplates.Count > 0)
                    dialog.SelectedShopTimeTemplate = dialog.ShopTimeTemplates[0];

                dialog.Owner = mainWindow;
                
                var dialogResult = dialog.ShowDialog();
                if (dialogResult != true || !dialog.IsConfirmed)
                    return;

                var configs = dialog.GetCreateConfigs();
                if (configs.Count == 0)
                {
                    System.Windows.MessageBox.Show("没有要创建的计划", "提示",
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                    return;
                }

                await ExecuteCreateSmartPlansAsync(
                    browser, 
                    configs, 
                    dialog.NeedCreateCampaignGroup,
                    dialog.NewCampaignGroupName,
                    campaignGroupService);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"加载数据失败: {ex.Message}", "错误", 
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Creates the confirmed smart plans one by one. If a new campaign group was requested, it
        /// is created first and its id is written into every config. If that fails, the user can
        /// continue with the group id and name cleared, or stop. Requests are spaced 2 s apart,
        /// with 5 s after every tenth, and each outcome is collected for the summary message and
        /// the log.
        /// </summary>
        private async Task ExecuteCreateSmartPlansAsync(ChromiumWebBrowser browser, List<SmartPlanCreateService.CreatePlanConfig> configs, 
            bool needCreateCampaignGroup, string? newCampaignGroupName, CampaignGroupApiService campaignGroupService)
        {
            var totalCount = configs.Count;
            var successCount = 0;
            var failCount = 0;
            var results = new List<(string Name, bool Success, string Message)>();

            _isLoading = true;
            LoadButton.IsEnabled = false;
            LoadingOverlay.Visibility = Visibility.Visible;

            var createService = new SmartPlanCreateService();

            try
            {
                long? campaignGroupId = null;
                if (needCreateCampaignGroup && !string.IsNullOrEmpty(newCampaignGroupName))
                {
                    LoadingText.Text = $"正在创建计划组: {newCampaignGroupName}...";
                    var groupResult = await campaignGroupService.CreateCampaignGroupAsync(
                        _accountId,
                        browser,
                        newCampaignGroupName,
                        CampaignGroupApiService.BizCodeType.OnebpSearch);
                    
                    if (groupResult.Success && groupResult.CampaignGroupId.HasValue)
                    {
                        campaignGroupId = groupResult.CampaignGroupId.Value;
                        foreach (var config in configs)
                            config.CampaignGroupId = campaignGroupId;
                    }
                    else
                    {
                        var continueResult = System.Windows.MessageBox.Show(
                            $"创建计划组失败: {groupResult.Message}\n\n是否继续创建计划（将不关联计划组）？",
                            "创建计划组失败",
                            System.Windows.MessageBoxButton.YesNo,
                            System.Windows.MessageBoxImage.Warning);
                        
                        // Choosing No returns before any plan is created, and the finally block
                        // still resets the overlay.
                        if (continueResult != System.Windows.MessageBoxResult.Yes)
                            return;

                        foreach (var config in configs)
                        {
                            config.CampaignGroupId = null;
                            config.CampaignGroupName = null;
                        }
                    }
                }

                for (int i = 0; i < totalCount; i++)
                {
                    var config = configs[i];
                    LoadingText.Text = $"正在创建智能推广计划 {i + 1}/{totalCount}...\n{config.CampaignName}";

                    var result = await createService.CreatePlanAsync(_accountId, browser, config);
                    
                    if (result.Success)
                    {
                        successCount++;
                        results.Add((config.CampaignName, true, "创建成功"));
                    }
                    else
                    {
                        failCount++;
                        results.Add((config.CampaignName, false, result.Message));
                    }

                    if (i < totalCount - 1)
                    {
                        if ((i + 1) % 10 == 0)
                        {
                            await Task.Delay(5000);
                        }
                        else
                        {
                            await Task.Delay(2000);
                        }
                    }
                }

                if (successCount > 0)
                {
                    // Smart plan creation invalidates the standard plan cache, as the standard
                    // creator does.
                    PlanCacheHelper.InvalidateStandardPlanCache(_accountId, "新建智能推广计划");
                    
                    if (successCount <= 50)
                    {
                        var successItems = results.Where(r => r.Success).Select(r => new OperationLogService.BatchDetailItem
                        {
                            ItemTitle = r.Name
                        }).ToList();
                        _logService.LogBatch(_accountId, _shopName, "智能推广", "新建计划", successItems,
                            $"成功新建了 {successCount} 个智能推广计划");
                    }
                    else
                    {
                        _logService.Log(_accountId, _shopName, "智能推广", "新建计划",
                            $"批量新建了 {successCount} 个智能推广计划");
                    }
                }

                var message = $"创建完成\n成功: {successCount} 个\n失败: {failCount} 个";
                if (failCount > 0)
                {
                    // Only the first five failures are named. Example: 8 failures list five and
                    // then add '... 还有 3 个'.
                    var failedItems = results.Where(r => !r.Success).Select(r => r.Name + ": " + r.Message).Take(5);
                    message += $"\n\n失败计划：\n{string.Join("\n", failedItems)}";
                    if (failCount > 5)
                        message += $"\n... 还有 {failCount - 5} 个";
                }

                System.Windows.MessageBox.Show(message, failCount == 0 ? "创建成功" : "创建完成",
                    System.Windows.MessageBoxButton.OK,
                    failCount == 0 ? System.Windows.MessageBoxImage.Information : System.Windows.MessageBoxImage.Warning);

                if (successCount > 0)
                {
                    // The reload is queued at Background priority, so it runs after this method's
                    // finally block has cleared _isLoading. Called directly here, LoadButton_Click
                    // would see the flag still set and return.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        LoadButton_Click(this, new RoutedEventArgs());
                    }), System.Windows.Threading.DispatcherPriority.Background);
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
        /// Follows the same flow as ExecuteCreateSmartPlansAsync for standard plans, using
        /// StandardPlanCreateService and standard labels in the progress text and logs. It keeps
        /// the same spacing, the five-failure message and the queued reload.
        /// </summary>
        private async Task ExecuteCreatePlansAsync(ChromiumWebBrowser browser, List<StandardPlanCreateService.CreatePlanConfig> configs, 
            bool needCreateCampaignGroup, string? newCampaignGroupName, CampaignGroupApiService campaignGroupService)
        {
            var totalCount = configs.Count;
            var successCount = 0;
            var failCount = 0;
            var results = new List<(string Name, bool Success, string Message)>();

            _isLoading = true;
            LoadButton.IsEnabled = false;
            LoadingOverlay.Visibility = Visibility.Visible;

            var createService = new StandardPlanCreateService();

            try
            {
                long? campaignGroupId = null;
                if (needCreateCampaignGroup && !string.IsNullOrEmpty(newCampaignGroupName))
                {
                    LoadingText.Text = $"正在创建计划组: {newCampaignGroupName}...";
                    var groupResult = await campaignGroupService.CreateCampaignGroupAsync(
                        _accountId,
                        browser,
                        newCampaignGroupName,
                        CampaignGroupApiService.BizCodeType.OnebpSearch);
                    
                    if (groupResult.Success && groupResult.CampaignGroupId.HasValue)
                    {
                        campaignGroupId = groupResult.CampaignGroupId.Value;
                        foreach (var config in configs)
                            config.CampaignGroupId = campaignGroupId;
                    }
                    else
                    {
                        var continueResult = System.Windows.MessageBox.Show(
                            $"创建计划组失败: {groupResult.Message}\n\n是否继续创建计划（将不关联计划组）？",
                            "创建计划组失败",
                            System.Windows.MessageBoxButton.YesNo,
                            System.Windows.MessageBoxImage.Warning);
                        
                        if (continueResult != System.Windows.MessageBoxResult.Yes)
                            return;

                        foreach (var config in configs)
                        {
                            config.CampaignGroupId = null;
                            config.CampaignGroupName = null;
                        }
                    }
                }

                for (int i = 0; i < totalCount; i++)
                {
                    var config = configs[i];
                    LoadingText.Text = $"正在创建计划 {i + 1}/{totalCount}...\n{config.CampaignName}";

                    var result = await createService.CreatePlanAsync(_accountId, browser, config);
                    
                    if (result.Success)
                    {
                        successCount++;
                        results.Add((config.CampaignName, true, "创建成功"));
                    }
                    else
                    {
                        failCount++;
                        results.Add((config.CampaignName, false, result.Message));
                    }

                    if (i < totalCount - 1)
                    {
                        // Example: with 25 configs, the pause after plans 10 and 20 is 5 s, after
                        // the others 2 s, and there is none after plan 25.
                        if ((i + 1) % 10 == 0)
                        {
                            await Task.Delay(5000);
                        }
                        else
                        {
                            await Task.Delay(2000);
                        }
                    }
                }

                if (successCount > 0)
                {
                    PlanCacheHelper.InvalidateStandardPlanCache(_accountId, "新建计划");
                    
                    if (successCount <= 50)
                    {
                        var successItems = results.Where(r => r.Success).Select(r => new OperationLogService.BatchDetailItem
                        {
                            ItemTitle = r.Name
                        }).ToList();
                        _logService.LogBatch(_accountId, _shopName, "标准计划", "新建计划", successItems,
                            $"成功新建了 {successCount} 个标准计划");
                    }
                    else
                    {
                        _logService.Log(_accountId, _shopName, "标准计划", "新建计划",
                            $"批量新建了 {successCount} 个标准计划");
                    }
                }

                var message = $"创建完成\n成功: {successCount} 个\n失败: {failCount} 个";
                if (failCount > 0)
                {
                    var failedItems = results.Where(r => !r.Success).Select(r => r.Name + ": " + r.Message).Take(5);
                    message += $"\n\n失败计划：\n{string.Join("\n", failedItems)}";
                    if (failCount > 5)
                        message += $"\n... 还有 {failCount - 5} 个";
                }

                System.Windows.MessageBox.Show(message, failCount == 0 ? "创建成功" : "创建完成",
                    System.Windows.MessageBoxButton.OK,
                    failCount == 0 ? System.Windows.MessageBoxImage.Information : System.Windows.MessageBoxImage.Warning);

                if (successCount > 0)
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        LoadButton_Click(this, new RoutedEventArgs());
                    }), System.Windows.Threading.DispatcherPriority.Background);
                }
            }
            finally
            {
                _isLoading = false;
                LoadButton.IsEnabled = true;
                LoadingOverlay.Visibility = Visibility.Collapsed;
            }
        }

        #endregion

        #region 列筛选菜单

        /// <summary>
        /// Wires the header context menu each time it opens. Menu items are matched by their header
        /// text, and all five handlers are removed before one is added, so reopening the menu never
        /// stacks a second subscription. The filter and clear-filter items get the clicked header
        /// in Tag, which tells their handlers which column was chosen.
        /// </summary>
        private void ColumnHeader_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            if (sender is System.Windows.Controls.Primitives.DataGridColumnHeader header)
            {
                if (header.ContextMenu != null)
                {
                    foreach (var item in header.ContextMenu.Items)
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
                                menuItem.Tag = header;
                            }
                            else if (menuItem.Header?.ToString() == "取消此列筛选")
                            {
                                menuItem.Click += ClearColumnFilterMenuItem_Click;
                                menuItem.Tag = header;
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
        }

        /// <summary>
        /// Opens the filter dialog for the clicked column, skipping the selection column. A column
        /// with no filter gets a new one. For text columns with no values yet, the value list is
        /// built from _allItems: distinct, non-empty, sorted and all selected, so rows hidden by
        /// other filters still appear as choices. The dialog's FilterInfo replaces the stored
        /// filter only when it returns true; after a cancel, a newly made filter is not kept.
        /// </summary>
        private void ColumnFilterMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem menuItem)
            {
                if (menuItem.Tag is System.Windows.Controls.Primitives.DataGridColumnHeader header)
                {
                    if (header?.Column == null) return;
                    
                    var columnName = header.Column.Header.ToString() ?? string.Empty;
                    if (columnName == "选择") return;
                    
                    var isNumeric = NumericColumns.Contains(columnName);
                    
                    if (!_columnFilters.TryGetValue(columnName, out var filterInfo))
                    {
                        filterInfo = new ColumnFilterInfo
                        {
                            ColumnName = columnName,
                            IsNumericColumn = isNumeric
                        };
                    }

                    if (!isNumeric && filterInfo.Items.Count == 0)
                    {
                        var uniqueValues = _allItems
                            .Select(item => GetCellValue(item, columnName)?.ToString() ?? "")
                            .Where(v => !string.IsNullOrEmpty(v))
                            .Distinct()
                            .OrderBy(v => v)
                            .ToList();

                        foreach (var value in uniqueValues)
                        {
                            filterInfo.Items.Add(new ColumnFilterItem
                            {
                                Value = value,
                                DisplayText = value,
                                IsSelected = true
                            });
                        }
                    }

                    var filterWindow = new ColumnFilterWindow(columnName, filterInfo, isNumeric);
                    filterWindow.Owner = Window.GetWindow(this);
                    
                    if (filterWindow.ShowDialog() == true)
                    {
                        _columnFilters[columnName] = filterWindow.FilterInfo;
                        ApplyFilter();
                        UpdateSummary();
                        UpdateColumnFilterIcons();
                    }
                }
            }
        }

        /// <summary>
        /// Removes one column's filter by header text, then refreshes the rows, the summary and the
        /// header markers. A column without a filter causes no refresh.
        /// </summary>
        private void ClearColumnFilterMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem menuItem && menuItem.Tag is System.Windows.Controls.Primitives.DataGridColumnHeader header)
            {
                if (header?.Column == null) return;
                
                var columnName = header.Column.Header.ToString() ?? string.Empty;
                
                if (_columnFilters.ContainsKey(columnName))
                {
                    _columnFilters.Remove(columnName);
                    ApplyFilter();
                    UpdateSummary();
                    UpdateColumnFilterIcons();
                }
            }
        }

        private void ClearAllColumnFilters_Click(object sender, RoutedEventArgs e)
        {
            // Refreshes only when at least one filter existed. The rows then go back to passing
            // only the free-text filter.
            if (_columnFilters.Count > 0)
            {
                _columnFilters.Clear();
                ApplyFilter();
                UpdateSummary();
                UpdateColumnFilterIcons();
            }
        }

        /// <summary>
        /// Writes into each header's Tag whether its column has an active filter. The work is
        /// queued at Loaded priority, so it runs after layout has created the header elements. If
        /// no header presenter is found, it falls back to UpdateColumnFilterIconsByColumns. Errors
        /// during the visual-tree walk are swallowed, leaving the markers unchanged.
        /// </summary>
        private void UpdateColumnFilterIcons()
        {
            if (PlanDataGrid == null) return;
            
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    var headersPresenter = FindVisualChild<System.Windows.Controls.Primitives.DataGridColumnHeadersPresenter>(PlanDataGrid);
                    if (headersPresenter == null) 
                    {
                        UpdateColumnFilterIconsByColumns();
                        return;
                    }
                    
                    var headers = FindVisualChildren<System.Windows.Controls.Primitives.DataGridColumnHeader>(headersPresenter);
                    foreach (var header in headers)
                    {
                        if (header?.Column != null)
                        {
                            var columnName = header.Column.Header.ToString() ?? string.Empty;
                            bool hasFilter = _columnFilters.TryGetValue(columnName, out var filterInfo) && filterInfo.HasFilter;
                            
                            header.Tag = hasFilter;
                        }
                    }
                }
                catch (Exception)
                {
                }
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Fallback that asks the grid's item container generator for each column's header and sets
        /// the same Tag flag.
        /// </summary>
        private void UpdateColumnFilterIconsByColumns()
        {
            for (int i = 0; i < PlanDataGrid.Columns.Count; i++)
            {
                var column = PlanDataGrid.Columns[i];
                var columnName = column.Header.ToString() ?? string.Empty;
                bool hasFilter = _columnFilters.TryGetValue(columnName, out var filterInfo) && filterInfo.HasFilter;
                
                var headerContainer = PlanDataGrid.ItemContainerGenerator.ContainerFromItem(column) as System.Windows.Controls.Primitives.DataGridColumnHeader;
                if (headerContainer != null)
                {
                    headerContainer.Tag = hasFilter;
                }
            }
        }

        /// <summary>
        /// Walks the visual tree depth-first and lazily yields every descendant of type T. A parent
        /// is yielded before its own descendants, and the search continues inside matches; a null
        /// parent yields nothing.
        /// </summary>
        private static IEnumerable<T> FindVisualChildren<T>(DependencyObject? parent) where T : DependencyObject
        {
            if (parent != null)
            {
                for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
                {
                    var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
                    if (child is T typedChild)
                    {
                        yield return typedChild;
                    }
                    
                    foreach (var descendant in FindVisualChildren<T>(child))
                    {
                        yield return descendant;
                    }
                }
            }
        }

        private static void SetColumnHasFilter(DataGridColumn column, bool hasFilter)
        {
        }

        private void SaveColumnConfig_Click(object sender, RoutedEventArgs e)
        {
            // Saves at once, without waiting for the debounce timer.
            SaveColumnConfig();
            System.Windows.MessageBox.Show("列配置已保存", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }

        private void ResetColumnConfig_Click(object sender, RoutedEventArgs e)
        {
            // Asks for confirmation because the reset discards the stored widths and order for
            // this account and list type.
            if (System.Windows.MessageBox.Show("确定要重置列配置为默认设置吗？\n这将清除您自定义的列宽和顺序。", "确认重置", 
                System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) == System.Windows.MessageBoxResult.Yes)
            {
                ResetColumnConfig();
            }
        }

        /// <summary>
        /// 导出当前显示的计划（按可见列）到 Excel
        /// </summary>
        private void Export_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Only columns marked visible in the layout read from the live grid are exported.
                var columns = _columnConfigService.ExtractColumnConfig(PlanDataGrid, GetListType()).Where(c => c.IsVisible).ToList();
                // PlanDataGrid.Items gives the rows as the grid presents them, so active filters
                // and sorting carry into the file. The list title text becomes the export title.
                var filePath = new ExportService().ExportPlans(PlanDataGrid.Items.OfType<PlanData>().ToList(), ListTitleText.Text, columns);
                System.Windows.MessageBox.Show($"已导出到：{filePath}", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"导出失败：{ex.Message}", "错误", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        #endregion

        /// <summary>
        /// Only requests cancellation; the running load notices at its next token check. The cancel
        /// button stays disabled until the load's finally block re-enables it.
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
        
        private void UpdateApiProgressText(string msg) { Dispatcher.Invoke(() => LoadingText.Text = $"[API] {msg}"); }
        private void UpdateWebProgressText(string msg) { Dispatcher.Invoke(() => LoadingText.Text = $"[网页] {msg}"); }
        
        private class PlanDataComparer : System.Collections.Generic.IEqualityComparer<PlanData>
        {
            public bool Equals(PlanData? x, PlanData? y)
            {
                if (x == null || y == null) return false;
                return x.PlanId == y.PlanId;
            }

            public int GetHashCode(PlanData obj)
            {
                return obj.PlanId?.GetHashCode() ?? 0;
            }
        }
    }
}
