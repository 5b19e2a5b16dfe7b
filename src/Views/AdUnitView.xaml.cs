/*
 * Shows the ad units of chosen plans, one tab per load, each tab with its own item list, a one-row
 * summary grid kept aligned with the main grid, per-tab column filters and a short-lived JSON file
 * cache. LoadAdUnitsForPlans creates and selects a tab, then starts LoadDataAsync without awaiting
 * it. LoadDataAsync tries the cache first, then a browser-backed API service, then a per-plan
 * page-scrape service. Bulk delete, delete-and-blacklist and start/pause read a CSRF token from
 * GlobalTokenService and send batches of 20 units as XHR POSTs run inside the main window's
 * Chromium browser. Main-grid events rebuild or realign the summary grid and schedule a debounced
 * column-config save. Initialize must supply the account id first: caching, column config and the
 * image cache all return early while it is empty.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CefSharp;
using WpfApp = System.Windows.Application;
using WpfBinding = System.Windows.Data.Binding;
using WpfBorder = System.Windows.Controls.Border;
using WpfButton = System.Windows.Controls.Button;
using WpfComboBox = System.Windows.Controls.ComboBox;
using WpfContentControl = System.Windows.Controls.ContentControl;
using WpfDataGrid = System.Windows.Controls.DataGrid;
using WpfDataGridColumn = System.Windows.Controls.DataGridColumn;
using WpfDataGridColumnEventArgs = System.Windows.Controls.DataGridColumnEventArgs;
using WpfDataGridColumnHeader = System.Windows.Controls.Primitives.DataGridColumnHeader;
using WpfDataGridSortingEventArgs = System.Windows.Controls.DataGridSortingEventArgs;
using WpfDataGridTemplateColumn = System.Windows.Controls.DataGridTemplateColumn;
using WpfDataGridTextColumn = System.Windows.Controls.DataGridTextColumn;
using WpfDependencyObject = System.Windows.DependencyObject;
using WpfDispatcherPriority = System.Windows.Threading.DispatcherPriority;
using WpfMenuItem = System.Windows.Controls.MenuItem;
using WpfScrollChangedEventArgs = System.Windows.Controls.ScrollChangedEventArgs;
using WpfScrollViewer = System.Windows.Controls.ScrollViewer;
using WpfSelectionChangedEventArgs = System.Windows.Controls.SelectionChangedEventArgs;
using WpfSizeChangedEventArgs = System.Windows.SizeChangedEventArgs;
using WpfTextBlock = System.Windows.Controls.TextBlock;
using WpfTextChangedEventArgs = System.Windows.Controls.TextChangedEventArgs;
using WpfUserControl = System.Windows.Controls.UserControl;
using WpfVisualTreeHelper = System.Windows.Media.VisualTreeHelper;
using WfBorder = System.Windows.Controls.Border;
using WfContextMenuEventArgs = System.Windows.Controls.ContextMenuEventArgs;
using WfFolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
using WfFontWeights = System.Windows.FontWeights;
using WfMouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using WfWindow = System.Windows.Window;
using Wf = System.Windows.Forms;
using PelneFen.Models;
using PelneFen.Services;
using PelneFen.Helpers;

namespace PelneFen.Views;

/// <summary>
/// 推广单元视图
/// </summary>
public partial class AdUnitView : WpfUserControl, INotifyPropertyChanged
{
    #region 静态字段
    
    /// <summary>
    /// 共享的 HttpClient 实例（避免频繁创建/销毁导致端口耗尽）
    /// </summary>
    private static readonly HttpClient _sharedHttpClient = new HttpClient
    {
        Timeout = TimeSpan.FromSeconds(30)
    };
    
    /// <summary>
    /// 数值列名称集合（用于列筛选弹窗）
    /// </summary>
    private static readonly HashSet<string> NumericColumns = new HashSet<string>
    {
        "展现", "点击", "花费", "投产比", "点击率", "加购率", "成交笔数", "成交金额",
        "平均点击花费", "转化率", "加购数", "收藏数", "千次展现花费", "出价",
        "收藏率", "收藏加购率", "盈亏"
    };
    
    #endregion

    #region 属性

    /// <summary>
    /// 选项卡列表
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<AdUnitTabInfo> Tabs { get; set; }

    /// <summary>
    /// 选中的选项卡
    /// </summary>
    private AdUnitTabInfo? _selectedTab;
    public AdUnitTabInfo? SelectedTab
    {
        get => _selectedTab;
        set
        {
            // Reference comparison, so assigning the tab that is already selected raises no
            // notification and does not rebuild the summary.
            if (_selectedTab != value)
            {
                _selectedTab = value;
                OnPropertyChanged(nameof(SelectedTab));
                // Runs after the field is assigned because UpdateSummaryData reads SelectedTab;
                // the summary grid and the tab's Summary* properties therefore always describe the
                // newly selected tab.
                UpdateSummary();
            }
        }
    }

    /// <summary>
    /// 是否显示空状态提示
    /// </summary>
    public Visibility EmptyStateVisibility => Tabs.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

    #endregion

    #region 字段

    /// <summary>
    /// Empty until Initialize runs; while empty, column config load and save, the data cache and
    /// the image cache all return early, and the cache directory methods return an empty string.
    /// </summary>
    private string _accountId = string.Empty;
    private string _shopName = string.Empty;
    /// <summary>
    /// Created lazily by the first load that finds a browser, then reused by every later load in
    /// every tab.
    /// </summary>
    private AdUnitListApiService? _apiService;
    /// <summary>
    /// One source for all tabs. CancelLoad_Click and Cleanup cancel it; LoadDataAsync replaces it
    /// only when it is missing or already cancelled; RefreshData_Click always replaces it.
    /// </summary>
    private CancellationTokenSource? _loadCancellationTokenSource;
    private readonly OperationLogService _logService = new OperationLogService();
    /// <summary>
    /// Shared singleton, so stored configs are keyed by account id and list type rather than by
    /// this view instance.
    /// </summary>
    private readonly ColumnConfigService _columnConfigService = ColumnConfigService.Instance;
    /// <summary>
    /// Debounce timer for column-config saves; ScheduleColumnConfigSave stops and replaces it on
    /// every call, and its own Elapsed handler clears it.
    /// </summary>
    private System.Timers.Timer? _columnConfigSaveTimer;
    /// <summary>
    /// Stays true until the first Loaded event, so QuickTimeComboBox_SelectionChanged ignores
    /// selection changes raised while the XAML is still being built.
    /// </summary>
    private bool _isInitializing = true;
    /// <summary>
    /// Set only while QuickTimeComboBox_SelectionChanged writes the tab's dates, so a
    /// SelectionChanged raised again during those writes returns at once.
    /// </summary>
    private bool _isUpdatingDateRange = false; // 防止日期变更重复加载
    
    // DataGrid 引用
    private WpfDataGrid? _currentDataGrid;
    /// <summary>
    /// Assigned by SummaryDataGrid_Loaded; until then SyncSummaryColumns, UpdateSummaryData,
    /// OnColumnWidthChanged and the scroll sync all do nothing.
    /// </summary>
    private WpfDataGrid? _currentSummaryDataGrid;
    /// <summary>
    /// Replaced with a new object on every UpdateSummaryData call and shown as the summary grid's
    /// only row.
    /// </summary>
    private AdUnitSummaryRowData? _summaryRow;
    
    // 各选项卡独立的列筛选条件
    private Dictionary<string, Dictionary<string, ColumnFilterInfo>> _tabColumnFilters = new();

    #endregion

    #region 初始化方法

    /// <summary>
    /// Tabs is created before DataContext is set, so bindings and EmptyStateVisibility (which reads
    /// Tabs.Count) never see a null collection.
    /// </summary>
    public AdUnitView()
    {
        InitializeComponent();
        Tabs = new System.Collections.ObjectModel.ObservableCollection<AdUnitTabInfo>();
        DataContext = this;
        // The Loaded hook is what clears _isInitializing; LoadAdUnitsForPlans also waits for
        // Loaded before adding a tab.
        Loaded += AdUnitView_Loaded;
    }
    
    /// <summary>
    /// May run more than once if the control is reloaded, but it only clears the flag, so repeats
    /// are harmless.
    /// </summary>
    private void AdUnitView_Loaded(object sender, RoutedEventArgs e)
    {
        // 初始化完成，允许日期变更
        _isInitializing = false;
    }

    /// <summary>
    /// 初始化视图
    /// </summary>
    public void Initialize(string accountId, string shopName)
    {
        // No validation is done; an empty account id leaves caching, column config and image
        // saving disabled rather than failing.
        _accountId = accountId;
        _shopName = shopName;
    }

    #endregion

    #region 数据网格事件处理

    /// <summary>
    /// DataGrid 加载完成事件
    /// </summary>
    private void DataGrid_Loaded(object sender, RoutedEventArgs e)
    {
        // The most recently loaded main grid becomes _currentDataGrid; every selection, sorting,
        // filter, config and summary operation targets only that grid.
        if (sender is WpfDataGrid dataGrid)
        {
            _currentDataGrid = dataGrid;
            // Removing before adding keeps a single Sorting subscription even when Loaded fires
            // again for the same grid.
            dataGrid.Sorting -= DataGrid_Sorting;
            dataGrid.Sorting += DataGrid_Sorting;
            // Stored widths and order are applied before the width listeners attach and before
            // UpdateSummary, so the summary columns are built from the restored layout.
            ApplyColumnConfig(dataGrid);
            // Reordering and width-affecting resizes lead to a debounced column-config save.
            dataGrid.ColumnReordered += DataGrid_ColumnReordered;
            dataGrid.SizeChanged += DataGrid_SizeChanged;
            // Hooks each column's width so later manual resizes are copied to the matching summary
            // column.
            InitializeColumnWidthSync(dataGrid);
            // Rebuilds the summary now, because the summary grid may have loaded before this grid
            // and skipped its own rebuild.
            UpdateSummary();
        }
    }
    
    /// <summary>
    /// 初始化列宽同步
    /// </summary>
    private void InitializeColumnWidthSync(WpfDataGrid? dataGrid)
    {
        // A null grid is tolerated so callers can pass the nullable field directly.
        if (dataGrid == null) return;
        
        // Only the columns present now get a listener; columns added later are not tracked.
        foreach (var col in dataGrid.Columns)
        {
            // DataGridColumn has no width-changed event, so a DependencyPropertyDescriptor
            // value-changed callback on WidthProperty is registered per column instead.
            System.ComponentModel.DependencyPropertyDescriptor
                .FromProperty(WpfDataGridColumn.WidthProperty, typeof(WpfDataGridColumn))
                .AddValueChanged(col, OnColumnWidthChanged);
        }
    }
    
    /// <summary>
    /// 处理列宽变化
    /// </summary>
    private void OnColumnWidthChanged(object? sender, EventArgs e)
    {
        // Needs both grids: the sender column comes from the main grid and the width goes to the
        // summary grid.
        if (sender is not WpfDataGridColumn column || _currentSummaryDataGrid == null || _currentDataGrid == null)
            return;
        
        // Widths are matched by display position. This relies on the summary grid having one
        // column per main-grid column in the same display order.
        int columnIndex = column.DisplayIndex;
        // An index outside the summary grid's column range is ignored. Example: a resize of the
        // column at display index 3 sets summary column 3 to the same width.
        if (columnIndex >= 0 && columnIndex < _currentSummaryDataGrid.Columns.Count)
        {
            _currentSummaryDataGrid.Columns[columnIndex].Width = column.Width;
        }
    }
    
    /// <summary>
    /// SummaryDataGrid 加载完成事件
    /// </summary>
    private void SummaryDataGrid_Loaded(object sender, RoutedEventArgs e)
    {
        // The summary grid registers itself here and rebuilds at once, so it shows data as soon as
        // both grids exist.
        if (sender is WpfDataGrid dataGrid)
        {
            _currentSummaryDataGrid = dataGrid;
            UpdateSummary();
        }
    }

    /// <summary>
    /// 列重新排序事件
    /// </summary>
    private void DataGrid_ColumnReordered(object? sender, WpfDataGridColumnEventArgs e)
    {
        // A new display order means the summary columns must be rebuilt in that order as well as
        // saving the layout.
        ScheduleColumnConfigSave();
        UpdateSummary();
    }
    
    /// <summary>
    /// 数据网格大小变化事件
    /// </summary>
    private void DataGrid_SizeChanged(object sender, WpfSizeChangedEventArgs e)
    {
        // Height-only resizes are ignored; any resize that changes the width schedules a save.
        if (!e.HeightChanged)
        {
            ScheduleColumnConfigSave();
        }
    }

    /// <summary>
    /// 数据网格滚动变化事件
    /// </summary>
    private void DataGrid_ScrollChanged(object? sender, WpfScrollChangedEventArgs e)
    {
        // Only horizontal movement is mirrored. The summary grid's ScrollViewer is looked up and
        // moved to the same offset so its columns stay under the main grid's columns.
        if (_currentSummaryDataGrid != null && e.HorizontalChange != 0)
        {
            var summaryScrollViewer = FindVisualChild<WpfScrollViewer>(_currentSummaryDataGrid);
            summaryScrollViewer?.ScrollToHorizontalOffset(e.HorizontalOffset);
        }
    }

    #endregion

    #region 汇总行方法

    /// <summary>
    /// 更新汇总行
    /// </summary>
    private void UpdateSummary()
    {
        // Columns are rebuilt first and the row data second, on every call: after tab switches,
        // grid loads, reorders, resets, filtering, loads and deletes.
        SyncSummaryColumns();
        UpdateSummaryData();
    }

    /// <summary>
    /// 同步汇总行的列与主数据网格的列
    /// </summary>
    private void SyncSummaryColumns()
    {
        // Both grids must exist; whichever grid loads second triggers the first real build.
        if (_currentSummaryDataGrid == null || _currentDataGrid == null)
            return;

        // The summary columns are cleared and rebuilt from scratch each time rather than patched,
        // so order, width and color always follow the main grid.
        _currentSummaryDataGrid.Columns.Clear();

        // Walking in display order makes summary column index n match main-grid DisplayIndex n,
        // which is what OnColumnWidthChanged relies on.
        foreach (var sourceColumn in _currentDataGrid.Columns.OrderBy(c => c.DisplayIndex))
        {
            // Text columns copy the binding path and StringFormat of the main column; a text
            // column without a Binding gets no summary column.
            if (sourceColumn is WpfDataGridTextColumn dataGridTextColumn)
            {
                var originalBinding = dataGridTextColumn.Binding as WpfBinding;
                if (originalBinding != null)
                {
                    // The header text is used only to choose the text color; the data path comes
                    // from the original binding.
                    string propertyName = ((WpfDataGridColumn)dataGridTextColumn).Header?.ToString() ?? "";
                    
                    // The color is looked up from the header name, so the summary cell color
                    // follows the column name.
                    var textColor = SummaryRowColorHelper.GetColorByColumnName(propertyName);
                    
                    // The same property path is bound against AdUnitSummaryRowData, so that type
                    // must expose properties with the same names as the main row type. The width
                    // is copied once; later changes arrive through OnColumnWidthChanged.
                    var newColumn = new WpfDataGridTextColumn
                    {
                        Width = ((WpfDataGridColumn)dataGridTextColumn).Width,
                        Binding = new WpfBinding(originalBinding.Path.Path) 
                        { 
                            StringFormat = originalBinding.StringFormat 
                        }
                    };
                    
                    // Centered, medium-weight, 12-point text with 8-unit horizontal padding,
                    // colored per column.
                    newColumn.ElementStyle = new System.Windows.Style(typeof(WpfTextBlock))
                    {
                        Setters =
                        {
                            new Setter(WpfTextBlock.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center),
                            new Setter(WpfTextBlock.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center),
                            new Setter(WpfTextBlock.FontWeightProperty, WfFontWeights.Medium),
                            new Setter(WpfTextBlock.ForegroundProperty, textColor),
                            new Setter(WpfTextBlock.FontSizeProperty, 12.0),
                            new Setter(WpfTextBlock.TextAlignmentProperty, System.Windows.TextAlignment.Center),
                            new Setter(WpfTextBlock.PaddingProperty, new Thickness(8, 0, 8, 0))
                        }
                    };
                    
                    _currentSummaryDataGrid.Columns.Add(newColumn);
                }
            }
            else if (sourceColumn is WpfDataGridTemplateColumn templateColumn)
            {
                // Template columns have no binding to copy, so the header text is mapped to a
                // summary property; a header with no mapping gets no summary column.
                var header = templateColumn.Header?.ToString();
                var bindingPath = GetBindingPathFromHeader(header);
                
                if (!string.IsNullOrEmpty(bindingPath))
                {
                    // The 盈亏 column uses the label color instead of the per-column color.
                    var textColor = header == "盈亏" 
                        ? SummaryRowColorHelper.LabelColor 
                        : SummaryRowColorHelper.GetColorByColumnName(header ?? "");
                    
                    // No StringFormat is set because the summary row already holds preformatted
                    // strings.
                    var newColumn = new WpfDataGridTextColumn
                    {
                        Width = templateColumn.Width,
                        Binding = new WpfBinding(bindingPath)
                    };
                    
                    // Same style as the text-column case but without the padding setter.
                    newColumn.ElementStyle = new System.Windows.Style(typeof(WpfTextBlock))
                    {
                        Setters =
                        {
                            new Setter(WpfTextBlock.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center),
                            new Setter(WpfTextBlock.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center),
                            new Setter(WpfTextBlock.FontWeightProperty, WfFontWeights.Medium),
                            new Setter(WpfTextBlock.ForegroundProperty, textColor),
                            new Setter(WpfTextBlock.FontSizeProperty, 12.0),
                            new Setter(WpfTextBlock.TextAlignmentProperty, System.Windows.TextAlignment.Center)
                        }
                    };
                    
                    _currentSummaryDataGrid.Columns.Add(newColumn);
                }
            }
        }
    }
    
    /// <summary>
    /// 从列标题获取绑定路径
    /// </summary>
    private static string? GetBindingPathFromHeader(string? header)
    {
        // Maps a template column header to a property name on AdUnitSummaryRowData, for example
        // "投产比" to ROI and "盈亏" to Profit; unknown headers return null, and SyncSummaryColumns
        // then skips the column.
        return header switch
        {
            "主图" => "ImagePlaceholder",
            "所属计划" => "CampaignName",
            "状态" => "Status",
            "商品ID" => "ProductId",
            "商品标题" => "ProductName",
            "花费" => "Cost",
            "投产比" => "ROI",
            "成交金额" => "GMV",
            "盈亏" => "Profit",
            "成交笔数" => "Orders",
            "展现" => "Impressions",
            "点击" => "Clicks",
            "点击率" => "Ctr",
            "转化率" => "CVR",
            "加购数" => "CartCount",
            "加购率" => "CartRate",
            "收藏数" => "FavoriteCount",
            "收藏率" => "FavoriteRate",
            "收藏加购率" => "FavoriteCartRate",
            "单元ID" => "UnitId",
            "计划ID" => "CampaignId",
            _ => null
        };
    }
    
    /// <summary>
    /// 更新汇总行数据
    /// </summary>
    private void UpdateSummaryData()
    {
        // Without a summary grid or selected tab nothing is computed, so the tab's Summary*
        // properties keep their previous values too.
        if (_currentSummaryDataGrid == null || SelectedTab == null)
            return;

        // 计算汇总数据
        long totalImpressions = 0;
        long totalClicks = 0;
        decimal totalCost = 0;
        decimal totalGmv = 0;
        long totalOrders = 0;
        decimal totalProfitValue = 0;
        long totalCartCount = 0;
        long totalFavoriteCount = 0;

        // Totals cover only the items currently in Items, so after any filter they describe just
        // the visible rows. Text such as "--", empty or unparsable values count as 0.
        foreach (var item in SelectedTab.Items)
        {
            totalImpressions += ParseNumber(item.Impressions);
            totalClicks += ParseNumber(item.Clicks);
            totalCost += ParseDecimal(item.Cost);
            totalGmv += ParseDecimal(item.GMV);
            totalOrders += ParseNumber(item.Orders);
            // ProfitValue is already numeric, so it is added directly without parsing.
            totalProfitValue += item.ProfitValue;
            totalCartCount += ParseNumber(item.CartCount);
            totalFavoriteCount += ParseNumber(item.FavoriteCount);
        }

        // 计算百分比指标
        string totalCtr = totalImpressions > 0
            ? $"{(totalClicks / (decimal)totalImpressions * 100):F2}%"
            : "--";

        // Rates divide summed counts rather than averaging per-row rates. Example: 30 clicks over
        // 1,200 impressions give CTR 2.50%, and 3 orders over those 30 clicks give CVR 10.00%. A
        // zero denominator yields "--".
        string totalCvr = totalClicks > 0
            ? $"{(totalOrders / (decimal)totalClicks * 100):F2}%"
            : "--";

        string totalCartRate = totalClicks > 0
            ? $"{(totalCartCount / (decimal)totalClicks * 100):F2}%"
            : "--";

        string totalFavoriteRate = totalClicks > 0
            ? $"{(totalFavoriteCount / (decimal)totalClicks * 100):F2}%"
            : "--";

        // Favorites and cart adds are summed before dividing: 4 favorites plus 6 cart adds over 50
        // clicks give 20.00%.
        string totalFavoriteCartRate = totalClicks > 0
            ? $"{((totalFavoriteCount + totalCartCount) / (decimal)totalClicks * 100):F2}%"
            : "--";

        // Both cost and GMV must be positive. Example: GMV 1,500 over cost 600 gives 2.50 with no
        // percent sign.
        string totalRoi = totalCost > 0 && totalGmv > 0
            ? $"{(totalGmv / totalCost):F2}"
            : "--";

        // Any non-zero profit is shown, so a loss prints with a minus sign after the currency
        // symbol, for example ¥-12.50; exactly zero shows "--".
        string totalProfit = totalProfitValue != 0
            ? $"¥{totalProfitValue:N2}"
            : "--";

        // Cost and GMV show "--" when the total is zero, so a tab whose items all lack these
        // values looks the same as one that spent nothing.
        string totalCost_formatted = totalCost > 0
            ? $"¥{totalCost:N2}"
            : "--";

        string totalGmv_formatted = totalGmv > 0
            ? $"¥{totalGmv:N2}"
            : "--";

        // 创建汇总行
        _summaryRow = new AdUnitSummaryRowData
        {
            ImagePlaceholder = "",
            CampaignName = "",
            Status = $"{SelectedTab.Items.Count} 条",
            ProductId = "",
            ProductName = "",
            Cost = totalCost_formatted,
            ROI = totalRoi,
            GMV = totalGmv_formatted,
            Profit = totalProfit,
            ProfitValue = totalProfitValue,
            Orders = totalOrders > 0 ? totalOrders.ToString("N0") : "--",
            Impressions = totalImpressions > 0 ? totalImpressions.ToString("N0") : "--",
            Clicks = totalClicks > 0 ? totalClicks.ToString("N0") : "--",
            Ctr = totalCtr,
            CVR = totalCvr,
            CartCount = totalCartCount > 0 ? totalCartCount.ToString("N0") : "--",
            CartRate = totalCartRate,
            FavoriteCount = totalFavoriteCount > 0 ? totalFavoriteCount.ToString("N0") : "--",
            FavoriteRate = totalFavoriteRate,
            FavoriteCartRate = totalFavoriteCartRate,
            UnitId = "--",
            CampaignId = "--"
        };

        // A one-element array, so the summary grid always shows exactly one row, with the item
        // count written in the status column.
        _currentSummaryDataGrid.ItemsSource = new[] { _summaryRow };

        // 更新 AdUnitTabInfo 的汇总属性（同步到 UI 顶部汇总栏）
        SelectedTab.SummaryImpressions = totalImpressions > 0 ? totalImpressions.ToString("N0") : "--";
        // Copies the same formatted totals to the tab's Summary* properties; the favorite rate and
        // favorite-cart rate appear only in the summary grid row, not on the tab.
        SelectedTab.SummaryClicks = totalClicks > 0 ? totalClicks.ToString("N0") : "--";
        SelectedTab.SummaryCost = totalCost_formatted;
        SelectedTab.SummaryGMV = totalGmv_formatted;
        SelectedTab.SummaryROI = totalRoi;
        SelectedTab.SummaryOrders = totalOrders > 0 ? totalOrders.ToString("N0") : "--";
        SelectedTab.SummaryProfit = totalProfit;
        SelectedTab.SummaryCartCount = totalCartCount > 0 ? totalCartCount.ToString("N0") : "--";
        SelectedTab.SummaryFavoriteCount = totalFavoriteCount > 0 ? totalFavoriteCount.ToString("N0") : "--";
        SelectedTab.SummaryCtr = totalCtr;
        SelectedTab.SummaryCvr = totalCvr;
        SelectedTab.SummaryCartRate = totalCartRate;
    }
    
    /// <summary>
    /// 汇总行鼠标点击事件 - 阻止点击
    /// </summary>
    private void SummaryDataGrid_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Handling the preview event stops the click from reaching the summary grid, so its single
        // row cannot be selected or edited.
        e.Handled = true;
    }

    #endregion

    #region 列配置方法

    /// <summary>
    /// 安排列配置保存
    /// </summary>
    private void ScheduleColumnConfigSave()
    {
        // Without an account id there is no key to save under, so nothing is scheduled.
        if (string.IsNullOrEmpty(_accountId))
            return;
        
        // Debounce: each call throws away the pending timer and starts a new 3-second one.
        // Dragging a column edge fires many width changes, but only one save runs, 3 seconds after
        // the last change.
        _columnConfigSaveTimer?.Stop();
        _columnConfigSaveTimer?.Dispose();
        
        _columnConfigSaveTimer = new System.Timers.Timer(3000);
        // Elapsed fires on a thread-pool thread; the save is marshalled to the UI thread with
        // Dispatcher.Invoke because it reads the grid's columns.
        _columnConfigSaveTimer.Elapsed += (s, e) =>
        {
            _columnConfigSaveTimer?.Dispose();
            _columnConfigSaveTimer = null;
            Dispatcher.Invoke(() => SaveColumnConfig());
        };
        _columnConfigSaveTimer.Start();
    }
    
    /// <summary>
    /// 应用列配置
    /// </summary>
    private void ApplyColumnConfig(WpfDataGrid? dataGrid)
    {
        if (dataGrid == null || string.IsNullOrEmpty(_accountId))
            return;

        // Stored configs for this account and the ad-unit list type are read and applied to the
        // grid's columns.
        var configs = _columnConfigService.GetColumnConfigs(_accountId, ListType.AdUnitList);
        _columnConfigService.ApplyColumnConfig(dataGrid, configs);
    }
    
    /// <summary>
    /// 保存列配置
    /// </summary>
    private void SaveColumnConfig()
    {
        if (_currentDataGrid == null || string.IsNullOrEmpty(_accountId))
            return;

        // The current widths and order are read back from the live grid and stored under the
        // account and list type.
        var configs = _columnConfigService.ExtractColumnConfig(_currentDataGrid, ListType.AdUnitList);
        _columnConfigService.SaveColumnConfigs(_accountId, ListType.AdUnitList, configs);
    }
    
    /// <summary>
    /// 重置列配置
    /// </summary>
    public void ResetColumnConfig()
    {
        if (string.IsNullOrEmpty(_accountId) || _currentDataGrid == null)
            return;

        // The stored config is reset, the defaults are applied to the live grid, and the summary
        // is rebuilt so its columns follow the new layout.
        _columnConfigService.ResetToDefault(_accountId, ListType.AdUnitList);
        ApplyColumnConfig(_currentDataGrid);
        UpdateSummary();
    }
    
    /// <summary>
    /// 保存列配置按钮点击
    /// </summary>
    private void SaveColumnConfig_Click(object sender, RoutedEventArgs e)
    {
        SaveColumnConfig();
        // The confirmation is shown after SaveColumnConfig returns.
        System.Windows.MessageBox.Show("列配置已保存", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
    }
    
    /// <summary>
    /// 重置列配置按钮点击
    /// </summary>
    private void ResetColumnConfig_Click(object sender, RoutedEventArgs e)
    {
        var result = System.Windows.MessageBox.Show(
            "确定要重置列配置为默认设置吗？\n这将清除您自定义的列宽和顺序。",
            "确认重置",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        
        // Any answer other than Yes leaves the layout unchanged.
        if (result == MessageBoxResult.Yes)
        {
            ResetColumnConfig();
        }
    }

    #endregion

    #region 数据网格交互事件

    /// <summary>
    /// 数据网格选择改变事件
    /// </summary>
    private void DataGrid_SelectionChanged(object sender, WpfSelectionChangedEventArgs e)
    {
        if (sender is WpfDataGrid dataGrid && SelectedTab != null)
        {
            // The count is read from the grid that raised the event and stored on the selected tab
            // for display.
            SelectedTab.SelectedCount = dataGrid.SelectedItems.Count;
        }
    }

    /// <summary>
    /// 数据网格按键按下事件
    /// </summary>
    private void DataGrid_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (SelectedTab == null) return;

        // The modifier test uses a bit mask, so Ctrl+A also matches when Shift or Alt is held.
        // Marking the event handled keeps the grid from running its own select-all as well.
        if (e.Key == System.Windows.Input.Key.A && (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) == System.Windows.Input.ModifierKeys.Control)
        {
            SelectAllInCurrentDataGrid();
            e.Handled = true;
        }
        else if (e.Key == System.Windows.Input.Key.Escape)
        {
            // Escape clears the selection and refreshes the selected count.
            UnselectAllInCurrentDataGrid();
            e.Handled = true;
        }
        else if (e.Key == System.Windows.Input.Key.Delete && GetSelectedAdUnits().Count > 0)
        {
            // Delete runs the same flow as the context-menu delete, including the token checks and
            // the confirmation dialog, and only when at least one row is selected.
            DeleteAdUnits_Click(sender, e);
            e.Handled = true;
        }
    }

    /// <summary>
    /// 选择当前数据网格中的所有项
    /// </summary>
    private void SelectAllInCurrentDataGrid()
    {
        // SelectAll selects only the rows currently in Items, so rows hidden by a filter stay
        // unselected.
        var currentDataGrid = GetCurrentDataGrid();
        if (currentDataGrid != null)
        {
            currentDataGrid.SelectAll();
            UpdateSelectedCount();
        }
    }

    /// <summary>
    /// 取消选择当前数据网格中的所有项
    /// </summary>
    private void UnselectAllInCurrentDataGrid()
    {
        var currentDataGrid = GetCurrentDataGrid();
        if (currentDataGrid != null)
        {
            currentDataGrid.UnselectAll();
            UpdateSelectedCount();
        }
    }

    /// <summary>
    /// 获取当前活动的数据网格
    /// </summary>
    private WpfDataGrid? GetCurrentDataGrid()
    {
        // Only one grid reference is kept, so the "current" grid is always the last main grid that
        // loaded.
        return _currentDataGrid;
    }

    /// <summary>
    /// 更新已选项数量统计
    /// </summary>
    private void UpdateSelectedCount()
    {
        if (SelectedTab != null)
        {
            var currentDataGrid = GetCurrentDataGrid();
            // A missing grid is reported as zero selected rows.
            SelectedTab.SelectedCount = currentDataGrid?.SelectedItems.Count ?? 0;
        }
    }

    /// <summary>
    /// 数据网格排序事件 - 接管排序逻辑
    /// </summary>
    private void DataGrid_Sorting(object sender, WpfDataGridSortingEventArgs e)
    {
        // Sorting is done on the tab's item collection instead of the grid view, so the new order
        // stays in Items for later operations.
        if (SelectedTab == null) return;
        
        var columnName = e.Column.Header.ToString() ?? string.Empty;
        // The image column returns before the event is marked handled, so the grid's built-in
        // sorting applies to it.
        if (columnName == "主图") return;
        
        e.Handled = true;
        
        // Ascending becomes descending and anything else becomes ascending, so the first click on
        // an unsorted column always sorts ascending.
        var newDirection = e.Column.SortDirection == System.ComponentModel.ListSortDirection.Ascending
            ? System.ComponentModel.ListSortDirection.Descending
            : System.ComponentModel.ListSortDirection.Ascending;
        
        e.Column.SortDirection = newDirection;
        
        List<AdUnitData> sortedItems;
        // Numeric columns sort by the parsed value of the cell text, so "¥1,200.50" sorts as
        // 1200.50 and "--" as 0; other columns sort by string with the default culture-sensitive
        // comparer, and a null cell sorts as an empty string.
        if (NumericColumns.Contains(columnName))
        {
            sortedItems = newDirection == System.ComponentModel.ListSortDirection.Ascending
                ? SelectedTab.Items.OrderBy(item => ParseDecimal(GetCellValue(item, columnName)?.ToString())).ToList()
                : SelectedTab.Items.OrderByDescending(item => ParseDecimal(GetCellValue(item, columnName)?.ToString())).ToList();
        }
        else
        {
            sortedItems = newDirection == System.ComponentModel.ListSortDirection.Ascending
                ? SelectedTab.Items.OrderBy(item => GetCellValue(item, columnName)?.ToString() ?? "").ToList()
                : SelectedTab.Items.OrderByDescending(item => GetCellValue(item, columnName)?.ToString() ?? "").ToList();
        }
        
        // Items is rewritten in place while AllItems keeps its order, so any later filter rebuild
        // brings back the unsorted load order.
        SelectedTab.Items.Clear();
        foreach (var item in sortedItems)
        {
            SelectedTab.Items.Add(item);
        }
    }
    
    /// <summary>
    /// 获取单元格值
    /// </summary>
    private static object? GetCellValue(AdUnitData item, string columnName)
    {
        // Maps a column header to the row property it shows; an unknown header returns null, which
        // sorts as 0 or empty and passes every column filter. The profit column returns the
        // numeric ProfitValue rather than text.
        return columnName switch
        {
            "所属计划" => item.CampaignName,
            "状态" => item.Status,
            "商品ID" => item.ProductId,
            "商品标题" => item.ProductName,
            "单元ID" => item.UnitId,
            "单元名称" => item.UnitName,
            "计划ID" => item.CampaignId,
            "展现" => item.Impressions,
            "点击" => item.Clicks,
            "花费" => item.Cost,
            "盈亏" => item.ProfitValue,
            "投产比" => item.ROI,
            "点击率" => item.Ctr,
            "成交笔数" => item.Orders,
            "成交金额" => item.GMV,
            "出价" => item.BidPrice,
            "平均点击花费" => item.Cpc,
            "转化率" => item.CVR,
            "加购率" => item.CartRate,
            "加购数" => item.CartCount,
            "收藏数" => item.FavoriteCount,
            "收藏率" => item.FavoriteRate,
            "收藏加购率" => item.FavoriteCartRate,
            "千次展现花费" => item.CPM,
            _ => null
        };
    }
    
    /// <summary>
    /// 解析数值
    /// </summary>
    private static decimal ParseDecimal(object? value)
    {
        // Turns display text into a number: "¥1,234.00" becomes 1234.00 and "12.5%" becomes 12.5.
        // Null, empty, "--" and anything decimal.TryParse rejects give 0, so bad cells never
        // throw.
        if (value == null) return 0;
        var str = value.ToString();
        if (string.IsNullOrEmpty(str) || str == "--") return 0;
        if (!decimal.TryParse(str.Replace("¥", "").Replace(",", "").Replace("%", ""), out var result))
            return 0;
        return result;
    }
    
    /// <summary>
    /// 解析数字
    /// </summary>
    private static long ParseNumber(string? value)
    {
        // Whole numbers only: "1,234" becomes 1234. The currency sign is not stripped and a value
        // with a decimal point fails to parse, so both count as 0.
        if (string.IsNullOrEmpty(value) || value == "--") return 0;
        if (!long.TryParse(value.Replace(",", "").Replace("%", ""), out var result))
            return 0;
        return result;
    }

    #endregion

    #region JSON转义辅助方法

    /// <summary>
    /// 转义 JSON 字符串用于嵌入 JavaScript 代码中
    /// </summary>
    private static string EscapeJsonForJs(string json)
    {
        // Escapes the JSON so it can sit inside a single-quoted JavaScript string. Backslashes are
        // doubled first, so the backslashes added by the later replacements are not doubled again.
        // Example: {"a":"x'y"} becomes {\"a\":\"x\'y\"}.
        return json
            .Replace("\\", "\\\\")   // 反斜杠
            .Replace("'", "\\'")      // 单引号
            .Replace("\"", "\\\"")    // 双引号
            .Replace("\r", "\\r")     // 回车
            .Replace("\n", "\\n")     // 换行
            .Replace("\t", "\\t");    // 制表符
    }

    #endregion

    #region 核心数据加载方法

    /// <summary>
    /// 加载指定计划的推广单元
    /// </summary>
    public async Task LoadAdUnitsForPlans(List<PlanSelectionInfo> plans, int planType, DateTime startDate, DateTime endDate)
    {
        // A null or empty plan list creates no tab.
        if (plans == null || plans.Count == 0)
            return;

        // If the control is not in the visual tree yet, this waits for Loaded with a one-shot
        // handler that removes itself; by then AdUnitView_Loaded has already cleared
        // _isInitializing.
        if (!this.IsLoaded)
        {
            var tcs = new TaskCompletionSource<bool>();
            RoutedEventHandler? handler = null;
            handler = (s, e) =>
            {
                this.Loaded -= handler;
                tcs.SetResult(true);
            };
            this.Loaded += handler;
            await tcs.Task;
        }

        // A single plan gives its own name; several plans give the first name plus a count, for
        // example three plans become "<first name> 等3个计划".
        var tabTitle = plans.Count == 1 ? plans[0].PlanName : $"{plans[0].PlanName} 等{plans.Count}个计划";

        // The new GUID also keys the cache file and the tab's column filters, so the cache lookup
        // in LoadDataAsync can only find files written earlier for this same tab.
        var tab = new AdUnitTabInfo
        {
            TabId = Guid.NewGuid().ToString(),
            TabTitle = tabTitle,
            Campaigns = plans.Select(p => new CampaignInfo
            {
                CampaignId = p.PlanId,
                CampaignName = p.PlanName
            }).ToList(),
            PlanType = planType,
            StartDate = startDate,
            EndDate = endDate,
            IsLoading = true,
            LoadingProgress = "正在初始化..."
        };

        // The handler is bound to this tab, and the filter is applied to the tab that raised the
        // event, not to whichever tab is selected.
        tab.FilterTextChanged += (s, args) =>
        {
            if (s is AdUnitTabInfo t)
            {
                ApplyFilter(t, t.FilterText);
            }
        };

        // Adding and selecting run on the dispatcher at Loaded priority. EmptyStateVisibility is
        // computed from Tabs.Count and raises no notification of its own, so it is raised here by
        // hand.
        await Dispatcher.InvokeAsync(() =>
        {
            Tabs.Add(tab);
            SelectedTab = tab;
            OnPropertyChanged(nameof(EmptyStateVisibility));
        }, WpfDispatcherPriority.Loaded);
        
        // Not awaited: the caller returns once the tab is shown. LoadDataAsync catches its own
        // errors and reports them through the tab's LoadingProgress.
        _ = LoadDataAsync(tab, plans, planType, startDate, endDate);
    }
    
    /// <summary>
    /// 异步加载数据
    /// </summary>
    private async Task LoadDataAsync(AdUnitTabInfo tab, List<PlanSelectionInfo> plans, int planType, DateTime startDate, DateTime endDate)
    {
        // One token source is shared by every tab. Cancelling stops all loads that hold its token,
        // and the next load replaces a cancelled source.
        if (_loadCancellationTokenSource == null || _loadCancellationTokenSource.IsCancellationRequested)
        {
            // A cancelled source is disposed and replaced, so a load started after a cancel gets a
            // live token.
            _loadCancellationTokenSource?.Dispose();
            _loadCancellationTokenSource = new CancellationTokenSource();
        }
        // The token is captured once, so replacing the source later does not affect this load's
        // token.
        var cancellationToken = _loadCancellationTokenSource.Token;
        // The page-scrape service belongs to this load, so loads in other tabs neither replace
        // nor dispose it.
        AdUnitDataService? currentService = null;
        
        try
        {
            // A fresh cache hit fills the tab and returns without any network call. AllItems stays
            // empty on this path; ApplyFilter and ApplyAllFilters copy Items into it the first
            // time they run.
            var cachedItems = LoadCache(tab.TabId, planType, startDate, endDate);
            if (cachedItems != null && cachedItems.Count > 0)
            {
                await Dispatcher.InvokeAsync(() =>
                {
                    foreach (var item in cachedItems)
                    {
                        tab.Items.Add(item);
                    }
                    tab.IsLoading = false;
                    tab.LoadingProgress = $"从缓存加载完成，共 {tab.Items.Count} 条数据";
                    UpdateSummary();
                });
                return;
            }
            
            // Cancellation is checked before any network work starts.
            if (cancellationToken.IsCancellationRequested)
            {
                await Dispatcher.InvokeAsync(() =>
                {
                    tab.IsLoading = false;
                    tab.LoadingProgress = "加载已取消";
                });
                return;
            }
            
            // The API path runs only when the main window can supply a browser; otherwise loading
            // goes straight to page scraping.
            var browser = GetBrowserFromMainWindow();
            if (browser != null)
            {
                try
                {
                    if (_apiService == null)
                    {
                        _apiService = new AdUnitListApiService();
                    }
                    // Each progress message is shown on the tab with an "[API]" prefix and written
                    // through the dispatcher.
                    var apiProgress = new Progress<string>(msg =>
                    {
                        _ = Dispatcher.InvokeAsync(() => tab.LoadingProgress = "[API] " + msg);
                    });
                    // The cancellation token is not passed to this call, so a cancel request is
                    // noticed only after it returns.
                    var result = await _apiService.GetBatchAdUnitsAsync(
                        _accountId,
                        browser,
                        plans.Select(p => p.PlanId).ToList(),
                        planType,
                        startDate,
                        endDate,
                        apiProgress,
                        default);
                    
                    if (cancellationToken.IsCancellationRequested)
                    {
                        await Dispatcher.InvokeAsync(() =>
                        {
                            tab.IsLoading = false;
                            tab.LoadingProgress = "加载已取消";
                        });
                        return;
                    }
                    
                    // A successful call that returns no units falls through to page scraping, just
                    // as a failure does.
                    if (result.Success && result.Units.Count > 0)
                    {
                        // Campaign names are filled from the selected plans by matching plan id; a
                        // unit whose campaign id matches no plan keeps its existing name.
                        foreach (var unit in result.Units)
                        {
                            var plan = plans.FirstOrDefault(p => p.PlanId == unit.CampaignId);
                            if (plan != null)
                            {
                                unit.CampaignName = plan.PlanName;
                            }
                        }
                        
                        // Items are added on the UI thread, then AllItems is replaced with a
                        // snapshot that later filters rebuild from.
                        await Dispatcher.InvokeAsync(() =>
                        {
                            foreach (var unit in result.Units)
                            {
                                tab.Items.Add(unit);
                            }
                            tab.AllItems = tab.Items.ToList();
                        });
                        
                        // The snapshot is written as JSON, so reopening within ten minutes can be
                        // served from the cache.
                        SaveCache(tab.TabId, tab.PlanType, tab.StartDate, tab.EndDate, tab.Items.ToList());
                        
                        await Dispatcher.InvokeAsync(() =>
                        {
                            tab.IsLoading = false;
                            var imageCount = tab.Items.Count(item => !string.IsNullOrEmpty(item.ImageUrl));
                            tab.LoadingProgress = $"[API] 加载完成，共 {tab.Items.Count} 条数据（{imageCount} 张图片）";
                            UpdateSummary();
                        });
                        return;
                    }
                    else
                    {
                        // The tab shows the fallback message and execution continues into page
                        // scraping.
                        await Dispatcher.InvokeAsync(() =>
                        {
                            tab.LoadingProgress = "[API获取失败，尝试网页抓取...]";
                        });
                    }
                }
                catch (Exception apiEx)
                {
                    // Exceptions from the API path do not end the load; the message is shown and
                    // page scraping follows.
                    await Dispatcher.InvokeAsync(() =>
                    {
                        tab.LoadingProgress = $"[API获取失败: {apiEx.Message}，尝试网页抓取...]";
                    });
                }
            }
            
            // Checked again because the API call may have taken a long time.
            if (cancellationToken.IsCancellationRequested)
            {
                await Dispatcher.InvokeAsync(() =>
                {
                    tab.IsLoading = false;
                    tab.LoadingProgress = "加载已取消";
                });
                return;
            }
            
            // The scrape service belongs to this load only and is disposed in the finally block.
            currentService = new AdUnitDataService();

            // Plans are fetched one after another; cancellation is checked before each plan.
            for (int i = 0; i < plans.Count; i++)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    await Dispatcher.InvokeAsync(() =>
                    {
                        tab.IsLoading = false;
                        tab.LoadingProgress = "加载已取消";
                    });
                    return;
                }
                
                var plan = plans[i];

                await Dispatcher.InvokeAsync(() =>
                {
                    // Shows 1-based progress, for example "2/5" for the second of five plans.
                    tab.LoadingProgress = $"[网页] 正在获取 {i + 1}/{plans.Count} 个计划 ({plan.PlanName})...";
                });

                try
                {
                    var progress = new Progress<string>(msg =>
                    {
                        _ = Dispatcher.InvokeAsync(() => tab.LoadingProgress = "[网页] " + msg);
                    });

                    // The second tuple element is discarded; only the unit list is used.
                    var (units, _) = await currentService.GetAdUnitsAsync(
                        _accountId,
                        plan.PlanId,
                        planType,
                        startDate,
                        endDate,
                        progress,
                        false
                    );
                    
                    // Each scraped unit is stamped with the id and name of the plan it was fetched
                    // for before being added.
                    await Dispatcher.InvokeAsync(() =>
                    {
                        foreach (var unit in units)
                        {
                            unit.CampaignId = plan.PlanId;
                            unit.CampaignName = plan.PlanName;
                            tab.Items.Add(unit);
                        }
                    });

                    // After every plan except the last, the load waits a random 3 to 5 seconds
                    // (Random.Next excludes its upper bound of 6). The delay takes the token, so a
                    // cancel during the wait throws and ends the load.
                    if (i < plans.Count - 1 && !cancellationToken.IsCancellationRequested)
                    {
                        int waitSeconds = new Random().Next(3, 6);
                        await Dispatcher.InvokeAsync(() =>
                        {
                            tab.LoadingProgress = $"[网页] 等待{waitSeconds}秒后获取下一个计划...";
                        });
                        await Task.Delay(waitSeconds * 1000, cancellationToken);
                    }
                }
                catch (OperationCanceledException)
                {
                    // A cancel during a plan or during the wait ends the whole load, not just the
                    // current plan.
                    await Dispatcher.InvokeAsync(() =>
                    {
                        tab.IsLoading = false;
                        tab.LoadingProgress = "加载已取消";
                    });
                    return;
                }
                catch (Exception ex)
                {
                    // Any other error for one plan is shown, followed by a one-second pause, and
                    // the loop moves to the next plan; units already loaded are kept.
                    await Dispatcher.InvokeAsync(() =>
                    {
                        tab.LoadingProgress = $"[网页] 获取 {plan.PlanName} 失败: {ex.Message}";
                    });
                    await Task.Delay(1000);
                }
            }
            
            // An empty result is neither snapshotted nor cached, so the next load tries the
            // network again.
            if (tab.Items.Count > 0)
            {
                tab.AllItems = tab.Items.ToList();
                SaveCache(tab.TabId, tab.PlanType, tab.StartDate, tab.EndDate, tab.Items.ToList());
            }
            
            // The final message counts rows and rows that have an image URL, for example "共 40
            // 条数据（35 张图片）".
            await Dispatcher.InvokeAsync(() =>
            {
                tab.IsLoading = false;
                var imageCount = tab.Items.Count(item => !string.IsNullOrEmpty(item.ImageUrl));
                tab.LoadingProgress = $"[网页] 加载完成，共 {tab.Items.Count} 条数据（{imageCount} 张图片）";
                UpdateSummary();
            });
        }
        catch (OperationCanceledException)
        {
            // Catches cancellation thrown outside the per-plan try, such as during cache or API
            // handling.
            await Dispatcher.InvokeAsync(() =>
            {
                tab.IsLoading = false;
                tab.LoadingProgress = "加载已取消";
            });
        }
        catch (Exception ex)
        {
            // Any other failure ends the load with its message on the tab.
            await Dispatcher.InvokeAsync(() =>
            {
                tab.IsLoading = false;
                tab.LoadingProgress = $"加载失败: {ex.Message}";
            });
        }
        finally
        {
            // Runs for every exit, including the cache hit and the early cancel returns, so the
            // scrape service is disposed and IsLoading ends up false.
            currentService?.Dispose();
            await Dispatcher.InvokeAsync(() => tab.IsLoading = false);
        }
    }

    #endregion

    #region 主窗口交互

    /// <summary>
    /// 从主窗口获取浏览器实例
    /// </summary>
    private CefSharp.Wpf.ChromiumWebBrowser? GetBrowserFromMainWindow()
    {
        // Returns null when the application's main window is not a MainWindow; GetCurrentBrowser
        // may also return null, and callers handle both.
        var mainWindow = WpfApp.Current.MainWindow as MainWindow;
        if (mainWindow != null)
        {
            return mainWindow.GetCurrentBrowser();
        }
        return null;
    }

    #endregion

    #region 缓存方法

    /// <summary>
    /// 获取缓存目录路径
    /// </summary>
    private string GetCacheDirectory()
    {
        // Data cache files live in an "adunits" folder under the account's cache path; an empty
        // result disables caching.
        if (string.IsNullOrEmpty(_accountId)) return string.Empty;
        return Path.Combine(PelneFen.Services.CefSharpService.GetAccountCachePath(_accountId), "adunits");
    }
    
    /// <summary>
    /// 获取缓存文件路径
    /// </summary>
    private string GetCacheFilePath(string tabId, int planType, DateTime startDate, DateTime endDate)
    {
        var cacheDir = GetCacheDirectory();
        if (string.IsNullOrEmpty(cacheDir)) return string.Empty;
        // Names have the form {tabId}_{planType}_{start yyyyMMdd}_{end yyyyMMdd}.json, so one tab
        // can hold a separate file for each plan type and date range.
        var fileName = $"{tabId}_{planType}_{startDate:yyyyMMdd}_{endDate:yyyyMMdd}.json";
        return Path.Combine(cacheDir, fileName);
    }
    
    /// <summary>
    /// 保存推广单元数据到缓存
    /// </summary>
    private void SaveCache(string tabId, int planType, DateTime startDate, DateTime endDate, List<AdUnitData> items)
    {
        // Best effort: any I/O or serialization error is swallowed, and the next load simply goes
        // to the network.
        try
        {
            var cacheDir = GetCacheDirectory();
            if (string.IsNullOrEmpty(cacheDir)) return;
            Directory.CreateDirectory(cacheDir);
            
            var cacheFile = GetCacheFilePath(tabId, planType, startDate, endDate);
            if (string.IsNullOrEmpty(cacheFile)) return;
            var json = System.Text.Json.JsonSerializer.Serialize(items);
            File.WriteAllText(cacheFile, json);
        }
        catch (Exception)
        {
        }
    }
    
    /// <summary>
    /// 从缓存加载推广单元数据
    /// </summary>
    private List<AdUnitData>? LoadCache(string tabId, int planType, DateTime startDate, DateTime endDate)
    {
        try
        {
            var cacheFile = GetCacheFilePath(tabId, planType, startDate, endDate);
            if (string.IsNullOrEmpty(cacheFile) || !File.Exists(cacheFile))
                return null;
            
            var lastWriteTime = File.GetLastWriteTime(cacheFile);
            // Files older than ten minutes by last write time are deleted and treated as a miss.
            if ((DateTime.Now - lastWriteTime).TotalMinutes > 10)
            {
                File.Delete(cacheFile);
                return null;
            }
            
            var json = File.ReadAllText(cacheFile);
            // A file that fails to read or deserialize throws into the catch and returns null,
            // which also means a miss.
            return System.Text.Json.JsonSerializer.Deserialize<List<AdUnitData>>(json);
        }
        catch (Exception)
        {
            return null;
        }
    }
    
    /// <summary>
    /// 删除缓存
    /// </summary>
    private void DeleteCache(string tabId)
    {
        try
        {
            var cacheDir = GetCacheDirectory();
            if (string.IsNullOrEmpty(cacheDir) || !Directory.Exists(cacheDir)) return;
            
            // Matches by the tab-id prefix, so every cached file of the tab is removed whatever
            // its plan type or dates.
            var files = Directory.GetFiles(cacheDir, tabId + "_*.json");
            foreach (var file in files)
            {
                File.Delete(file);
            }
        }
        catch (Exception)
        {
        }
    }

    #endregion

    #region 选项卡相关事件

    /// <summary>
    /// 选项卡鼠标左键点击事件
    /// </summary>
    private void Tab_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // The tab header's DataContext is the tab it represents.
        if (sender is WfBorder border && border.DataContext is AdUnitTabInfo tab)
        {
            SelectedTab = tab;
        }
    }

    /// <summary>
    /// 关闭选项卡按钮点击事件
    /// </summary>
    private void CloseTab_Click(object sender, RoutedEventArgs e)
    {
        if (sender is WpfButton button && button.Tag is AdUnitTabInfo tab)
        {
            // Only the tab's own flags are reset; the shared token source is not cancelled here.
            tab.IsLoading = false;
            tab.LoadingProgress = string.Empty;
            
            // The tab's cache files are removed with it.
            DeleteCache(tab.TabId);
            
            Tabs.Remove(tab);
            
            if (SelectedTab == tab)
            {
                // When the closed tab was selected, selection moves to the last remaining tab, or
                // to null when none is left.
                SelectedTab = Tabs.LastOrDefault();
            }
            // Raised by hand because EmptyStateVisibility depends on Tabs.Count.
            OnPropertyChanged(nameof(EmptyStateVisibility));
        }
    }
    
    /// <summary>
    /// 刷新数据按钮点击事件
    /// </summary>
    private async void RefreshData_Click(object sender, RoutedEventArgs e)
    {
        if (sender is WpfButton button && button.Tag is AdUnitTabInfo tab)
        {
            // A refresh is ignored while the tab is already loading or running a bulk action.
            if (tab.IsLoading) return;
            
            // Items is cleared at once; AllItems keeps the old rows until the reload replaces it
            // with new data.
            tab.Items.Clear();
            tab.IsLoading = true;
            tab.LoadingProgress = "正在刷新数据...";
            
            // The reload gets a fresh, uncancelled source, so an earlier cancel does not stop it.
            _loadCancellationTokenSource?.Dispose();
            _loadCancellationTokenSource = new CancellationTokenSource();
            
            // The cache is removed first so LoadDataAsync cannot serve stale rows and must go to
            // the network.
            DeleteCache(tab.TabId);
            
            // The plan list is rebuilt from the campaigns stored on the tab when it was created.
            var plans = tab.Campaigns.Select(c => new PlanSelectionInfo
            {
                PlanId = c.CampaignId,
                PlanName = c.CampaignName
            }).ToList();
            _ = LoadDataAsync(tab, plans, tab.PlanType, tab.StartDate, tab.EndDate);
        }
    }
    
    /// <summary>
    /// 取消加载按钮点击事件
    /// </summary>
    private void CancelLoad_Click(object sender, RoutedEventArgs e)
    {
        // Cancelling affects every load holding the shared token, not only the selected tab; the
        // final "加载已取消" message comes from the load itself once it notices.
        if (_loadCancellationTokenSource != null && !_loadCancellationTokenSource.IsCancellationRequested)
        {
            _loadCancellationTokenSource.Cancel();
            if (SelectedTab != null)
            {
                SelectedTab.LoadingProgress = "正在取消...";
            }
        }
        else if (SelectedTab != null && SelectedTab.IsLoading)
        {
            // When there is nothing live to cancel, the selected tab is just marked stopped.
            SelectedTab.IsLoading = false;
            SelectedTab.LoadingProgress = "已取消";
        }
    }

    /// <summary>
    /// 时间下拉框选择改变事件
    /// </summary>
    private void QuickTimeComboBox_SelectionChanged(object sender, WpfSelectionChangedEventArgs e)
    {
        // 初始化期间不执行
        if (_isInitializing) return;
        
        // 防止重复加载
        if (_isUpdatingDateRange) return;
        
        // Only the selected tab's dates change here; no reload is started.
        if (sender is WpfComboBox comboBox)
        {
            var selectedIndex = comboBox.SelectedIndex;
            var tab = SelectedTab;

            if (tab == null) return;

            var today = DateTime.Today;
            var yesterday = today.AddDays(-1);

            // The flag is raised before the dates are written and cleared in finally, even if a
            // write throws.
            _isUpdatingDateRange = true;
            try
            {
                // Ranges end yesterday except for today and yesterday. Example: index 3 sets start
                // to today minus 7 days and end to yesterday, which covers 7 days. An index
                // outside 0 to 6 leaves the dates unchanged.
                switch (selectedIndex)
                {
                    case 0:
                        tab.StartDate = today;
                        tab.EndDate = today;
                        break;
                    case 1:
                        tab.StartDate = yesterday;
                        tab.EndDate = yesterday;
                        break;
                    case 2:
                        tab.StartDate = today.AddDays(-3);
                        tab.EndDate = yesterday;
                        break;
                    case 3:
                        tab.StartDate = today.AddDays(-7);
                        tab.EndDate = yesterday;
                        break;
                    case 4:
                        tab.StartDate = today.AddDays(-14);
                        tab.EndDate = yesterday;
                        break;
                    case 5:
                        tab.StartDate = today.AddDays(-30);
                        tab.EndDate = yesterday;
                        break;
                    case 6:
                        tab.StartDate = today.AddDays(-60);
                        tab.EndDate = yesterday;
                        break;
                }
            }
            finally
            {
                _isUpdatingDateRange = false;
            }
        }
    }
    
    /// <summary>
    /// 筛选文本变化事件
    /// </summary>
    private void FilterTextBox_TextChanged(object sender, WpfTextChangedEventArgs e)
    {
    }
    
    /// <summary>
    /// 应用筛选
    /// </summary>
    private void ApplyFilter(AdUnitTabInfo tab, string filterText)
    {
        // AllItems is seeded from Items the first time, so clearing Items below never loses the
        // full list.
        if (tab.AllItems.Count == 0)
        {
            foreach (var item in tab.Items)
            {
                tab.AllItems.Add(item);
            }
        }
        
        // Items is rebuilt from AllItems; column filters are not reapplied here, and
        // ApplyAllFilters likewise ignores the text filter.
        tab.Items.Clear();
        
        var filteredItems = tab.AllItems.AsEnumerable();
        
        if (!string.IsNullOrWhiteSpace(filterText))
        {
            // A case-insensitive substring match on any of five fields keeps the row; blank or
            // whitespace-only text restores every row.
            filteredItems = filteredItems.Where(item =>
                item.CampaignName.Contains(filterText, StringComparison.OrdinalIgnoreCase) ||
                item.Keyword.Contains(filterText, StringComparison.OrdinalIgnoreCase) ||
                item.ProductId.Contains(filterText, StringComparison.OrdinalIgnoreCase) ||
                item.Adzone.Contains(filterText, StringComparison.OrdinalIgnoreCase) ||
                item.Crowd.Contains(filterText, StringComparison.OrdinalIgnoreCase));
        }
        
        foreach (var item in filteredItems)
        {
            tab.Items.Add(item);
        }
        // The summary follows the filtered rows.
        UpdateSummary();
    }

    #endregion

    #region 右键菜单事件

    /// <summary>
    /// 全选按钮点击事件
    /// </summary>
    private void SelectAll_Click(object sender, RoutedEventArgs e)
    {
        SelectAllInCurrentDataGrid();
    }

    /// <summary>
    /// 取消全选按钮点击事件
    /// </summary>
    private void DeselectAll_Click(object sender, RoutedEventArgs e)
    {
        UnselectAllInCurrentDataGrid();
    }

    /// <summary>
    /// 反选按钮点击事件
    /// </summary>
    private void InvertSelection_Click(object sender, RoutedEventArgs e)
    {
        // Inverts within the rows currently shown; hidden rows stay unselected.
        if (SelectedTab == null) return;

        var currentDataGrid = GetCurrentDataGrid();
        if (currentDataGrid == null) return;

        // The current selection is copied before UnselectAll clears it.
        var allItems = SelectedTab.Items.ToList();
        var currentSelected = currentDataGrid.SelectedItems.Cast<AdUnitData>().ToList();

        currentDataGrid.UnselectAll();

        foreach (var item in allItems)
        {
            if (!currentSelected.Contains(item))
            {
                // Every shown row that was not selected before is added, so the selection becomes
                // its complement.
                currentDataGrid.SelectedItems.Add(item);
            }
        }

        UpdateSelectedCount();
    }
    
    /// <summary>
    /// 复制选中项按钮点击事件
    /// </summary>
    private void CopySelected_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedTab == null) return;

        var selectedItems = GetSelectedAdUnits();
        if (selectedItems.Count == 0)
        {
            System.Windows.MessageBox.Show("请先选择要复制的行（Ctrl+点击多选、Shift+点击范围选择）", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Tab-separated with an 18-column header row, so a paste into a spreadsheet fills one
        // column per field in the header's order.
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("所属计划\t状态\t商品ID\t商品标题\t展现\t点击\t花费\t投产比\t点击率\t转化率\t成交笔数\t成交金额\t加购数\t收藏数\t加购率\t收藏率\t收藏加购率\t单元ID");

        foreach (var item in selectedItems)
        {
            sb.AppendLine($"{item.CampaignName}\t{item.Status}\t{item.ProductId}\t{item.ProductName}\t{item.Impressions}\t{item.Clicks}\t{item.Cost}\t{item.ROI}\t{item.Ctr}\t{item.CVR}\t{item.Orders}\t{item.GMV}\t{item.CartCount}\t{item.FavoriteCount}\t{item.CartRate}\t{item.FavoriteRate}\t{item.FavoriteCartRate}\t{item.UnitId}");
        }

        try
        {
            // Clipboard.SetText can throw when another process holds the clipboard; the error is
            // shown instead of escaping.
            System.Windows.Clipboard.SetText(sb.ToString());
            System.Windows.MessageBox.Show($"已复制 {selectedItems.Count} 条数据到剪贴板", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show($"复制失败: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
    
    /// <summary>
    /// 复制商品ID按钮点击事件
    /// </summary>
    private void CopyProductId_Click(object sender, RoutedEventArgs e)
    {
        // Copies the distinct, non-empty product ids of the selected rows.
        CopyToClipboard(item => item.ProductId, "商品ID");
    }

    /// <summary>
    /// 复制商品标题按钮点击事件
    /// </summary>
    private void CopyProductTitle_Click(object sender, RoutedEventArgs e)
    {
        CopyToClipboard(item => item.ProductName, "商品标题");
    }

    /// <summary>
    /// 复制计划ID按钮点击事件
    /// </summary>
    private void CopyCampaignId_Click(object sender, RoutedEventArgs e)
    {
        CopyToClipboard(item => item.CampaignId, "计划ID");
    }

    /// <summary>
    /// 复制计划名称按钮点击事件
    /// </summary>
    private void CopyCampaignName_Click(object sender, RoutedEventArgs e)
    {
        CopyToClipboard(item => item.CampaignName, "计划名称");
    }

    /// <summary>
    /// 复制商品ID和标题按钮点击事件
    /// </summary>
    private void CopyProductIdTitle_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedTab == null) return;

        var selectedItems = GetSelectedAdUnits();
        if (selectedItems.Count == 0)
        {
            System.Windows.MessageBox.Show("请先选择要复制的行（Ctrl+点击多选、Shift+点击范围选择）", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // One "id$title" line per selected row with a product id; unlike CopyToClipboard,
        // duplicates are kept.
        var idTitlePairs = selectedItems
            .Where(item => !string.IsNullOrEmpty(item.ProductId))
            .Select(item => $"{item.ProductId}${item.ProductName}")
            .ToList();

        if (idTitlePairs.Count == 0)
        {
            System.Windows.MessageBox.Show("选中的单元没有商品ID数据", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            System.Windows.Clipboard.SetText(string.Join("\n", idTitlePairs));
            System.Windows.MessageBox.Show($"已复制 {idTitlePairs.Count} 条商品ID$商品标题到剪贴板", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch
        {
            System.Windows.MessageBox.Show("复制失败", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
    
    /// <summary>
    /// 获取选中的推广单元
    /// </summary>
    private List<AdUnitData> GetSelectedAdUnits()
    {
        // Both a missing tab and a missing grid give an empty list, which callers treat as
        // "nothing selected".
        if (SelectedTab == null) return new List<AdUnitData>();
        
        var currentDataGrid = GetCurrentDataGrid();
        if (currentDataGrid == null) return new List<AdUnitData>();
        
        // The list follows the grid's SelectedItems order.
        return currentDataGrid.SelectedItems.Cast<AdUnitData>().ToList();
    }
    
    /// <summary>
    /// 复制到剪贴板的通用方法
    /// </summary>
    private void CopyToClipboard(Func<AdUnitData, string> selector, string fieldName)
    {
        var selectedItems = GetSelectedAdUnits();
        if (selectedItems.Count == 0)
        {
            System.Windows.MessageBox.Show("请先选择要复制的行（Ctrl+点击多选、Shift+点击范围选择）", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Empty values are dropped and duplicates removed. Example: three selected rows from two
        // products copy two product ids.
        var values = selectedItems.Select(selector).Where(v => !string.IsNullOrEmpty(v)).Distinct().ToList();
        
        if (values.Count == 0)
        {
            System.Windows.MessageBox.Show($"选中的单元没有{fieldName}数据", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            System.Windows.Clipboard.SetText(string.Join("\n", values));
            System.Windows.MessageBox.Show($"已复制 {values.Count} 条{fieldName}到剪贴板", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch
        {
            System.Windows.MessageBox.Show("复制失败", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
    
    #endregion

    #region 推广单元操作

    /// <summary>
    /// 删除推广单元
    /// </summary>
    private async void DeleteAdUnits_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedTab == null) return;
        var tab = SelectedTab;

        // An empty tab is reported before selection is checked.
        if (tab.Items.Count == 0)
        {
            System.Windows.MessageBox.Show("没有数据，请先加载数据", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var selectedItems = GetSelectedAdUnits();
        if (selectedItems.Count == 0)
        {
            System.Windows.MessageBox.Show("请先选择要删除的单元（Ctrl+点击多选、Shift+点击范围选择）", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The token is looked up by account id and must carry a CSRF id; it is obtained outside
        // this class.
        var tokenInfo = GlobalTokenService.Instance.GetToken(_accountId);
        if (tokenInfo == null || string.IsNullOrEmpty(tokenInfo.CsrfId))
        {
            System.Windows.MessageBox.Show($"未获取到登录凭证\n\n店铺ID: {_accountId}\n\n请确保：\n1. 已在无界浏览中打开阿里妈妈页面\n2. 等待几秒钟让请求被拦截\n3. 页面有发送 trace/report.json 请求", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var tokenAge = DateTime.Now - tokenInfo.LastUpdated;
        // A token older than five minutes is refused and no request is sent.
        if (tokenAge.TotalMinutes >= 5)
        {
            System.Windows.MessageBox.Show($"登录凭证已过期（{tokenAge.TotalMinutes:F1}分钟前获取）\n\n请刷新阿里妈妈页面后重试", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var result = System.Windows.MessageBox.Show(
            $"确定要删除选中的 {selectedItems.Count} 个推广单元吗？\n此操作不可撤销！",
            "确认删除",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (result != MessageBoxResult.Yes) return;

        // IsLoading is raised before the browser lookup and lowered again on the early return
        // below.
        tab.IsLoading = true;

        // The browser comes from the window that hosts this control.
        var mainWindow = System.Windows.Window.GetWindow(this) as MainWindow;
        var browser = mainWindow?.GetCurrentBrowser();

        if (browser == null)
        {
            System.Windows.MessageBox.Show("无法获取浏览器实例", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            tab.IsLoading = false;
            return;
        }

        try
        {
            // Plan type 3 selects the display biz code and any other value the search biz code;
            // the same value goes into both the body and the query string.
            var bizCode = tab.PlanType == 3 ? "onebpDisplay" : "onebpSearch";
            var totalCount = selectedItems.Count;
            var successCount = 0;
            var failCount = 0;
            var batchSize = 20;
            // Units go in batches of 20. Example: 45 selected units make ceil(45 / 20) = 3 batches
            // of 20, 20 and 5.
            var batches = (int)Math.Ceiling((double)totalCount / batchSize);

            for (int i = 0; i < batches; i++)
            {
                var batchItems = selectedItems.Skip(i * batchSize).Take(batchSize).ToList();

                var currentProgress = i + 1;
                // The progress shows the cumulative upper bound: for 45 units, batch 2 reads
                // "40/45（第2/3批）".
                var currentItems = Math.Min((i + 1) * batchSize, totalCount);
                tab.LoadingProgress = $"正在删除 {currentItems}/{totalCount}（第{currentProgress}/{batches}批）...";

                // Each entry holds the campaign id, unit id and product id parsed to long under
                // the keys f, b and pid.
                var deleteArray = batchItems.Select(item => new
                {
                    f = long.Parse(item.CampaignId),
                    b = long.Parse(item.UnitId),
                    pid = long.Parse(item.ProductId)
                }).ToList();

                var deleteData = new
                {
                    bizCode = bizCode,
                    deleteArray = deleteArray,
                    csrfId = tokenInfo.CsrfId,
                    loginPointId = tokenInfo.LoginPointId
                };

                // The CSRF id goes both in the body and, escaped, in the query string; the trace
                // id is added only when one is present.
                var jsonData = System.Text.Json.JsonSerializer.Serialize(deleteData);
                var traceIdParam = !string.IsNullOrEmpty(tokenInfo.TraceId) ? $"&traceId={Uri.EscapeDataString(tokenInfo.TraceId)}" : "";
                var deleteUrl = $"https://one.alimama.com/adgroup/delete.json?csrfId={Uri.EscapeDataString(tokenInfo.CsrfId)}&bizCode={bizCode}{traceIdParam}";

                // The request runs inside the page, so the browser's session cookies go with it.
                // The promise always resolves, with the response text or a JSON error object, and
                // never rejects.
                var script = $@"
(function() {{
    return new Promise(function(resolve, reject) {{
        var xhr = new XMLHttpRequest();
        xhr.open('POST', '{deleteUrl}', true);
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

                var response = await browser.EvaluateScriptAsync(script);

                // A failed script evaluation or an empty result marks the whole batch as failed.
                if (response.Success && response.Result != null)
                {
                    var result_json = response.Result.ToString() ?? "";

                    try
                    {
                        using var doc = System.Text.Json.JsonDocument.Parse(result_json);
                        var root = doc.RootElement;

                        // Success is a true "ok" inside an "info" object or a true top-level
                        // "success"; either one is enough. The onerror object has neither, so it
                        // counts as failure.
                        bool deleteSuccess = false;
                        if (root.TryGetProperty("info", out var info) && info.ValueKind == System.Text.Json.JsonValueKind.Object &&
                            info.TryGetProperty("ok", out var ok) && ok.ValueKind == System.Text.Json.JsonValueKind.True)
                        {
                            deleteSuccess = true;
                        }
                        if (root.TryGetProperty("success", out var success) && success.ValueKind == System.Text.Json.JsonValueKind.True)
                        {
                            deleteSuccess = true;
                        }

                        if (deleteSuccess)
                        {
                            successCount += batchItems.Count;

                            // Deleted units are removed from both Items and AllItems so a later
                            // filter cannot bring them back; the summary is rebuilt after each
                            // successful batch.
                            foreach (var item in batchItems)
                            {
                                tab.Items.Remove(item);
                                tab.AllItems.Remove(item);
                            }
                            UpdateSummary();
                        }
                        else
                        {
                            failCount += batchItems.Count;
                        }
                    }
                    catch (System.Text.Json.JsonException)
                    {
                        // A response that is not valid JSON fails the whole batch; results are
                        // all-or-nothing per batch.
                        failCount += batchItems.Count;
                    }
                }
                else
                {
                    failCount += batchItems.Count;
                }

                // Waits five seconds between batches but not after the last one.
                if (i < batches - 1)
                {
                    await Task.Delay(5000);
                }
            }

            // All succeeded, all failed, or a mixed result each get a different message.
            if (failCount == 0)
            {
                System.Windows.MessageBox.Show($"成功删除 {successCount} 个推广单元", "成功", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else if (successCount == 0)
            {
                System.Windows.MessageBox.Show($"删除失败，共 {failCount} 个单元", "删除失败", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else
            {
                System.Windows.MessageBox.Show($"删除完成\n成功: {successCount} 个\n失败: {failCount} 个", "部分成功", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            
            if (successCount > 0)
            {
                // An operation-log entry is written only when at least one unit was deleted.
                _logService.Log(_accountId, _shopName, "推广单元", "删除", $"批量删除了 {successCount} 个推广单元");
            }
        }
        finally
        {
            // Runs after every batch outcome, so the tab never stays in the loading state.
            tab.IsLoading = false;
            tab.LoadingProgress = string.Empty;
        }
    }
    
    /// <summary>
    /// 删除并拉黑推广单元
    /// </summary>
    private async void DeleteAndBlacklist_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedTab == null) return;
        var tab = SelectedTab;

        if (tab.Items.Count == 0)
        {
            System.Windows.MessageBox.Show("没有数据，请先加载数据", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var selectedItems = GetSelectedAdUnits();
        if (selectedItems.Count == 0)
        {
            System.Windows.MessageBox.Show("请先选择要删除的单元（Ctrl+点击多选、Shift+点击范围选择）", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // One entry per product id; this list is used only for the count in the confirmation text.
        var uniqueProducts = selectedItems
            .GroupBy(i => i.ProductId)
            .Select(g => g.First())
            .ToList();

        var tokenInfo = GlobalTokenService.Instance.GetToken(_accountId);
        // Same token presence check as DeleteAdUnits_Click, with a shorter message.
        if (tokenInfo == null || string.IsNullOrEmpty(tokenInfo.CsrfId))
        {
            System.Windows.MessageBox.Show("未获取到登录凭证，请确保已在无界浏览中打开阿里妈妈页面", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var tokenAge = DateTime.Now - tokenInfo.LastUpdated;
        // Same five-minute age limit as DeleteAdUnits_Click.
        if (tokenAge.TotalMinutes >= 5)
        {
            System.Windows.MessageBox.Show("登录凭证已过期，请刷新阿里妈妈页面后重试", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var result = System.Windows.MessageBox.Show(
            $"确定要删除选中的 {selectedItems.Count} 个推广单元并拉黑 {uniqueProducts.Count} 个商品吗？\n\n" +
            $"拉黑后，批量推广商品时将自动过滤这些商品。\n此操作不可撤销！",
            "确认删除并拉黑",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (result != MessageBoxResult.Yes) return;

        tab.IsLoading = true;

        var mainWindow = System.Windows.Window.GetWindow(this) as MainWindow;
        var browser = mainWindow?.GetCurrentBrowser();

        if (browser == null)
        {
            System.Windows.MessageBox.Show("无法获取浏览器实例", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            tab.IsLoading = false;
            return;
        }

        try
        {
            // The delete loop below matches DeleteAdUnits_Click: batches of 20, the same request
            // and success test, and five seconds between batches.
            var bizCode = tab.PlanType == 3 ? "onebpDisplay" : "onebpSearch";
            var totalCount = selectedItems.Count;
            var successCount = 0;
            var failCount = 0;
            var batchSize = 20;
            var batches = (int)Math.Ceiling((double)totalCount / batchSize);

            for (int i = 0; i < batches; i++)
            {
                var batchItems = selectedItems.Skip(i * batchSize).Take(batchSize).ToList();

                var currentProgress = i + 1;
                var currentItems = Math.Min((i + 1) * batchSize, totalCount);
                tab.LoadingProgress = $"正在删除 {currentItems}/{totalCount}（第{currentProgress}/{batches}批）...";

                var deleteArray = batchItems.Select(item => new
                {
                    f = long.Parse(item.CampaignId),
                    b = long.Parse(item.UnitId),
                    pid = long.Parse(item.ProductId)
                }).ToList();

                var deleteData = new
                {
                    bizCode = bizCode,
                    deleteArray = deleteArray,
                    csrfId = tokenInfo.CsrfId,
                    loginPointId = tokenInfo.LoginPointId
                };

                var jsonData = System.Text.Json.JsonSerializer.Serialize(deleteData);
                var traceIdParam = !string.IsNullOrEmpty(tokenInfo.TraceId) ? $"&traceId={Uri.EscapeDataString(tokenInfo.TraceId)}" : "";
                var deleteUrl = $"https://one.alimama.com/adgroup/delete.json?csrfId={Uri.EscapeDataString(tokenInfo.CsrfId)}&bizCode={bizCode}{traceIdParam}";

                var script = $@"
(function() {{
    return new Promise(function(resolve, reject) {{
        var xhr = new XMLHttpRequest();
        xhr.open('POST', '{deleteUrl}', true);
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

                var response = await browser.EvaluateScriptAsync(script);

                if (response.Success && response.Result != null)
                {
                    var result_json = response.Result.ToString() ?? "";

                    try
                    {
                        using var doc = System.Text.Json.JsonDocument.Parse(result_json);
                        var root = doc.RootElement;

                        bool deleteSuccess = false;
                        if (root.TryGetProperty("info", out var info) && info.ValueKind == System.Text.Json.JsonValueKind.Object &&
                            info.TryGetProperty("ok", out var ok) && ok.ValueKind == System.Text.Json.JsonValueKind.True)
                        {
                            deleteSuccess = true;
                        }
                        if (root.TryGetProperty("success", out var success) && success.ValueKind == System.Text.Json.JsonValueKind.True)
                        {
                            deleteSuccess = true;
                        }

                        if (deleteSuccess)
                        {
                            successCount += batchItems.Count;

                            foreach (var item in batchItems)
                            {
                                tab.Items.Remove(item);
                                tab.AllItems.Remove(item);
                            }
                            UpdateSummary();
                        }
                        else
                        {
                            failCount += batchItems.Count;
                        }
                    }
                    catch (System.Text.Json.JsonException)
                    {
                        failCount += batchItems.Count;
                    }
                }
                else
                {
                    failCount += batchItems.Count;
                }

                if (i < batches - 1)
                {
                    await Task.Delay(5000);
                }
            }

            // The blacklist step runs only when at least one batch was deleted.
            if (successCount > 0)
            {
                tab.LoadingProgress = "正在添加到黑名单...";
                var blacklistService = new BlacklistService(_accountId);
                // The list is built from every selected row with a product id, not only the rows
                // from successful batches, and is deduplicated by product id; the service returns
                // how many it added.
                var blacklistAdded = blacklistService.AddToBlacklistBatch(
                    selectedItems
                        .Where(w => !string.IsNullOrEmpty(w.ProductId))
                        .Select(x => (long.Parse(x.ProductId), x.ProductName, x.CampaignName))
                        .DistinctBy(y => y.Item1)
                        .ToList());

                // The log line records both the deleted count and the blacklisted count.
                _logService.Log(_accountId, _shopName, "推广单元", "删除并拉黑", $"删除了 {successCount} 个推广单元，添加 {blacklistAdded} 个商品到黑名单");

                if (failCount == 0)
                {
                    System.Windows.MessageBox.Show($"成功删除 {successCount} 个推广单元\n" + $"已添加 {blacklistAdded} 个商品到黑名单", "完成", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    System.Windows.MessageBox.Show($"删除完成\n成功: {successCount} 个\n失败: {failCount} 个\n" + $"已添加 {blacklistAdded} 个商品到黑名单", "部分成功", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            else
            {
                // When no batch succeeded, nothing is blacklisted.
                System.Windows.MessageBox.Show($"删除失败，共 {failCount} 个单元", "删除失败", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        finally
        {
            tab.IsLoading = false;
            tab.LoadingProgress = string.Empty;
        }
    }

    /// <summary>
    /// 启动推广单元
    /// </summary>
    private async void StartAdUnits_Click(object sender, RoutedEventArgs e)
    {
        // "start" is the status value sent in each request; "启动" is used in the messages and as
        // the local status text.
        await UpdateAdUnitsStatus("start", "启动");
    }

    /// <summary>
    /// 暂停推广单元
    /// </summary>
    private async void PauseAdUnits_Click(object sender, RoutedEventArgs e)
    {
        // "pause" is sent; "暂停" is shown.
        await UpdateAdUnitsStatus("pause", "暂停");
    }
    
    /// <summary>
    /// 更新推广单元状态
    /// </summary>
    private async Task UpdateAdUnitsStatus(string status, string actionName)
    {
        if (SelectedTab == null) return;
        var tab = SelectedTab;

        if (tab.Items.Count == 0)
        {
            System.Windows.MessageBox.Show("没有数据，请先加载数据", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var selectedItems = GetSelectedAdUnits();
        if (selectedItems.Count == 0)
        {
            System.Windows.MessageBox.Show($"请先选择要{actionName}的单元（Ctrl+点击多选、Shift+点击范围选择）", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Only the token's presence is checked here; unlike the delete flows, its age is not
        // checked.
        var tokenInfo = GlobalTokenService.Instance.GetToken(_accountId);
        if (tokenInfo == null || string.IsNullOrEmpty(tokenInfo.CsrfId))
        {
            System.Windows.MessageBox.Show($"未获取到登录凭证\n\n店铺ID: {_accountId}\n\n请确保：\n1. 已在无界浏览中打开阿里妈妈页面\n2. 等待几秒钟让请求被拦截", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var result = System.Windows.MessageBox.Show(
            $"确定要{actionName}选中的 {selectedItems.Count} 个推广单元吗？",
            $"确认{actionName}",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (result != MessageBoxResult.Yes) return;

        tab.IsLoading = true;
        var mainWindow = System.Windows.Window.GetWindow(this) as MainWindow;
        var browser = mainWindow?.GetCurrentBrowser();

        if (browser == null)
        {
            System.Windows.MessageBox.Show($"无法获取浏览器实例", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            tab.IsLoading = false;
            return;
        }

        try
        {
            var bizCode = tab.PlanType == 3 ? "onebpDisplay" : "onebpSearch";
            var totalCount = selectedItems.Count;
            var successCount = 0;
            var failCount = 0;
            var batchSize = 20;
            var batches = (int)Math.Ceiling((double)totalCount / batchSize);
            var successItems = new List<AdUnitData>();

            for (int i = 0; i < batches; i++)
            {
                var batchItems = selectedItems.Skip(i * batchSize).Take(batchSize).ToList();

                var currentProgress = i + 1;
                var currentItems = Math.Min((i + 1) * batchSize, totalCount);
                tab.LoadingProgress = $"正在{actionName} {currentItems}/{totalCount}（第{currentProgress}/{batches}批）...";

                // Each entry carries the campaign id and unit id parsed to long plus the status
                // string under p, and the list is sent under the key deleteArray to the
                // partial-update endpoint.
                var updateArray = batchItems.Select(item => new
                {
                    f = long.Parse(item.CampaignId),
                    b = long.Parse(item.UnitId),
                    p = status
                }).ToList();

                var updateData = new
                {
                    bizCode = bizCode,
                    deleteArray = updateArray,
                    csrfId = tokenInfo.CsrfId,
                    loginPointId = tokenInfo.LoginPointId
                };

                var jsonData = System.Text.Json.JsonSerializer.Serialize(updateData);
                var traceIdParam = !string.IsNullOrEmpty(tokenInfo.TraceId) ? $"&traceId={Uri.EscapeDataString(tokenInfo.TraceId)}" : "";
                var updateUrl = $"https://one.alimama.com/adgroup/updatePart.json?csrfId={Uri.EscapeDataString(tokenInfo.CsrfId)}&bizCode={bizCode}{traceIdParam}";

                var script = $@"
(function() {{
    return new Promise(function(resolve, reject) {{
        var xhr = new XMLHttpRequest();
        xhr.open('POST', '{updateUrl}', true);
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

                var response = await browser.EvaluateScriptAsync(script);

                if (response.Success && response.Result != null)
                {
                    var result_json = response.Result.ToString() ?? "";

                    try
                    {
                        using var doc = System.Text.Json.JsonDocument.Parse(result_json);
                        var root = doc.RootElement;

                        // Only a true "ok" inside "info" counts as success here; a top-level
                        // "success" is not checked.
                        bool actionSuccess = false;
                        if (root.TryGetProperty("info", out var info) && info.ValueKind == System.Text.Json.JsonValueKind.Object &&
                            info.TryGetProperty("ok", out var ok) && ok.ValueKind == System.Text.Json.JsonValueKind.True)
                        {
                            actionSuccess = true;
                        }

                        if (actionSuccess)
                        {
                            successCount += batchItems.Count;
                            // Successful items are kept so their status text can be updated
                            // locally after the loop.
                            successItems.AddRange(batchItems);
                        }
                        else
                        {
                            failCount += batchItems.Count;
                        }
                    }
                    catch (System.Text.Json.JsonException)
                    {
                        failCount += batchItems.Count;
                    }
                }
                else
                {
                    failCount += batchItems.Count;
                }

                if (i < batches - 1)
                {
                    // Waits three seconds between batches.
                    await Task.Delay(3000);
                }
            }

            // Only items from successful batches get the new status text; nothing is reloaded from
            // the server.
            foreach (var item in successItems)
            {
                item.Status = status == "start" ? "启动" : "暂停";
            }

            if (failCount == 0)
            {
                System.Windows.MessageBox.Show($"成功{actionName} {successCount} 个推广单元", "成功", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else if (successCount == 0)
            {
                System.Windows.MessageBox.Show($"{actionName}失败，共 {failCount} 个单元", $"{actionName}失败", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else
            {
                System.Windows.MessageBox.Show($"{actionName}完成\n成功: {successCount} 个\n失败: {failCount} 个", "部分成功", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            
            if (successCount > 0)
            {
                _logService.Log(_accountId, _shopName, "推广单元", actionName, $"批量{actionName}了 {successCount} 个推广单元");
            }
        }
        finally
        {
            tab.IsLoading = false;
            tab.LoadingProgress = string.Empty;
        }
    }

    #endregion

    #region 列头菜单事件

    /// <summary>
    /// 列头右键菜单打开事件
    /// </summary>
    private void ColumnHeader_ContextMenuOpening(object sender, WfContextMenuEventArgs e)
    {
        // Handlers are matched by the menu item's header text. All five are removed before the
        // matching one is added, so opening the menu again does not stack handlers.
        if (sender is WpfDataGridColumnHeader header && header.ContextMenu != null)
        {
            foreach (var item in header.ContextMenu.Items.OfType<WpfMenuItem>())
            {
                item.Click -= ColumnFilterMenuItem_Click;
                item.Click -= ClearColumnFilterMenuItem_Click;
                item.Click -= ClearAllColumnFilters_Click;
                item.Click -= SaveColumnConfig_Click;
                item.Click -= ResetColumnConfig_Click;
                
                if (item.Header?.ToString() == "筛选...")
                {
                    item.Click += ColumnFilterMenuItem_Click;
                    // The header is stored in Tag so the click handler knows which column the menu
                    // was opened on.
                    item.Tag = header;
                }
                else if (item.Header?.ToString() == "取消此列筛选")
                {
                    item.Click += ClearColumnFilterMenuItem_Click;
                    item.Tag = header;
                }
                else if (item.Header?.ToString() == "取消全部筛选")
                {
                    item.Click += ClearAllColumnFilters_Click;
                }
                else if (item.Header?.ToString() == "保存列配置")
                {
                    item.Click += SaveColumnConfig_Click;
                }
                else if (item.Header?.ToString() == "重置列配置")
                {
                    item.Click += ResetColumnConfig_Click;
                }
            }
        }
    }

    /// <summary>
    /// 列滤筛菜单项点击事件
    /// </summary>
    private void ColumnFilterMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is WpfMenuItem menuItem && menuItem.Tag is WpfDataGridColumnHeader header && header.Column != null)
        {
            var columnName = header.Column.Header.ToString() ?? string.Empty;
            
            // The selection and image columns cannot be filtered.
            if (columnName == "选择" || columnName == "主图") return;
            
            ShowColumnFilterDialog(columnName);
        }
    }

    /// <summary>
    /// 显示列筛选弹窗
    /// </summary>
    private void ShowColumnFilterDialog(string columnName)
    {
        // Filters are stored per tab id, so each tab keeps its own set.
        if (SelectedTab == null) return;
        
        var isNumericColumn = NumericColumns.Contains(columnName);
        var tabId = SelectedTab.TabId;
        
        if (!_tabColumnFilters.ContainsKey(tabId))
        {
            _tabColumnFilters[tabId] = new Dictionary<string, ColumnFilterInfo>();
        }
        
        ColumnFilterInfo? filterInfo;
        // An existing filter for the column is reused, so the dialog opens with its previous
        // settings.
        if (!_tabColumnFilters[tabId].TryGetValue(columnName, out filterInfo))
        {
            filterInfo = new ColumnFilterInfo
            {
                ColumnName = columnName,
                IsNumericColumn = isNumericColumn
            };
        }
        
        // For text columns, the checklist is built once from the distinct, non-empty values in the
        // current Items, sorted and all checked. Items may already be filtered by other columns,
        // and values that appear later are not added.
        if (!isNumericColumn && filterInfo.Items.Count == 0)
        {
            var distinctValues = SelectedTab.Items
                .Select(item => GetCellValue(item, columnName)?.ToString() ?? "")
                .Where(v => !string.IsNullOrEmpty(v))
                .Distinct()
                .OrderBy(v => v)
                .ToList();
            
            foreach (var value in distinctValues)
            {
                filterInfo.Items.Add(new ColumnFilterItem
                {
                    Value = value,
                    DisplayText = value,
                    IsSelected = true
                });
            }
        }
        
        // The dialog is owned by the window hosting this control.
        var filterWindow = new ColumnFilterWindow(columnName, filterInfo, isNumericColumn);
        filterWindow.Owner = WfWindow.GetWindow(this);
        
        // Only a confirmed dialog stores the result; a newly created filter that is cancelled is
        // not kept, so the checklist is rebuilt next time.
        if (filterWindow.ShowDialog() == true)
        {
            _tabColumnFilters[tabId][columnName] = filterWindow.FilterInfo;
            ApplyAllFilters();
            UpdateColumnFilterIcons();
        }
    }

    /// <summary>
    /// 应用所有列筛选
    /// </summary>
    private void ApplyAllFilters()
    {
        if (SelectedTab == null) return;
        
        // Seeds AllItems the same way as ApplyFilter, so the full list survives the Clear below.
        if (SelectedTab.AllItems.Count == 0)
        {
            foreach (var item in SelectedTab.Items)
            {
                SelectedTab.AllItems.Add(item);
            }
        }
        
        SelectedTab.Items.Clear();
        
        var filteredItems = SelectedTab.AllItems.AsEnumerable();
        
        var tabId = SelectedTab.TabId;
        if (_tabColumnFilters.ContainsKey(tabId))
        {
            // Filters combine with AND: each column with an active filter adds another Where, and
            // a row must pass every one.
            foreach (var (columnName, filterInfo) in _tabColumnFilters[tabId])
            {
                if (filterInfo.HasFilter)
                {
                    filteredItems = filteredItems.Where(item => MatchesColumnFilter(item, columnName, filterInfo));
                }
            }
        }
        
        foreach (var item in filteredItems)
        {
            SelectedTab.Items.Add(item);
        }
        UpdateSummary();
    }
    
    /// <summary>
    /// 判断推广单元是否符合列筛选条件
    /// </summary>
    private bool MatchesColumnFilter(AdUnitData item, string columnName, ColumnFilterInfo filterInfo)
    {
        // A column that GetCellValue does not know yields null, and the row passes.
        var cellValue = GetCellValue(item, columnName);
        if (cellValue == null) return true;
        
        if (filterInfo.IsNumericColumn)
        {
            // Bounds are inclusive and a bound that fails to parse is ignored. Example: with min
            // 100 and max 500, "¥80.00" is rejected, and "¥500" and "--" (as 0, rejected by the
            // min) are judged by their parsed values.
            var numericValue = ParseDecimal(cellValue.ToString());
            
            if (!string.IsNullOrEmpty(filterInfo.MinValue))
            {
                if (decimal.TryParse(filterInfo.MinValue, out var minVal) && numericValue < minVal)
                    return false;
            }
            
            if (!string.IsNullOrEmpty(filterInfo.MaxValue))
            {
                if (decimal.TryParse(filterInfo.MaxValue, out var maxVal) && numericValue > maxVal)
                    return false;
            }
            
            return true;
        }
        
        // When enabled with text, the fuzzy match decides alone and the checklist is not
        // consulted.
        if (filterInfo.UseFuzzyMatch && !string.IsNullOrEmpty(filterInfo.FuzzyMatchText))
        {
            return cellValue.ToString()?.Contains(filterInfo.FuzzyMatchText, StringComparison.OrdinalIgnoreCase) ?? false;
        }
        
        // Otherwise the cell text must equal one of the checked values exactly; a value missing
        // from the checklist never passes.
        var selectedValues = filterInfo.Items.Where(i => i.IsSelected).Select(i => i.Value).ToList();
        return selectedValues.Contains(cellValue.ToString() ?? string.Empty);
    }

    /// <summary>
    /// 清除此列筛选
    /// </summary>
    private void ClearColumnFilterMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // Nothing happens unless this tab has a stored filter for the column.
        if (sender is WpfMenuItem menuItem && menuItem.Tag is WpfDataGridColumnHeader header && header.Column != null && SelectedTab != null)
        {
            var columnName = header.Column.Header.ToString() ?? string.Empty;
            var tabId = SelectedTab.TabId;
            
            if (_tabColumnFilters.ContainsKey(tabId) && _tabColumnFilters[tabId].ContainsKey(columnName))
            {
                _tabColumnFilters[tabId].Remove(columnName);
                ApplyAllFilters();
                UpdateColumnFilterIcons();
            }
        }
    }

    /// <summary>
    /// 清除全部列筛选
    /// </summary>
    private void ClearAllColumnFilters_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedTab == null) return;
        
        var tabId = SelectedTab.TabId;
        // Only acts when the tab has at least one stored filter.
        if (_tabColumnFilters.ContainsKey(tabId) && _tabColumnFilters[tabId].Count > 0)
        {
            _tabColumnFilters[tabId].Clear();
            ApplyAllFilters();
            UpdateColumnFilterIcons();
        }
    }
    
    /// <summary>
    /// 更新列头筛选图标显示状态
    /// </summary>
    private void UpdateColumnFilterIcons()
    {
        if (SelectedTab == null) return;
        
        // The grid is found by searching the visual tree from this control rather than using
        // _currentDataGrid.
        var contentControl = FindVisualChild<WpfContentControl>(this);
        if (contentControl == null) return;
        
        var dataGrid = FindVisualChild<WpfDataGrid>(contentControl);
        if (dataGrid == null) return;
        
        // Deferred to Loaded priority so the headers exist after layout; SelectedTab is read again
        // when the callback runs.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            var tabId = SelectedTab.TabId;
            var hasTabFilters = _tabColumnFilters.ContainsKey(tabId);
            
            var headers = FindVisualChildren<WpfDataGridColumnHeader>(dataGrid);
            foreach (var header in headers)
            {
                if (header?.Column != null)
                {
                    var columnName = header.Column.Header.ToString() ?? string.Empty;
                    
                    bool hasFilter = hasTabFilters && 
                                     _tabColumnFilters[tabId].TryGetValue(columnName, out var filterInfo) && 
                                     filterInfo.HasFilter;
                    
                    // DataGridColumnHeader的Tag直接控制图标显示
                    header.Tag = hasFilter;
                }
            }
        }), WpfDispatcherPriority.Loaded);
    }
    
    /// <summary>
    /// 查找所有匹配类型的视觉子元素
    /// </summary>
    private static IEnumerable<T> FindVisualChildren<T>(WpfDependencyObject parent) where T : WpfDependencyObject
    {
        // Depth-first, pre-order and lazy; a match is yielded and its own descendants are still
        // searched, so nested matches are returned too.
        int childrenCount = WpfVisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < childrenCount; i++)
        {
            var child = WpfVisualTreeHelper.GetChild(parent, i);
            
            if (child is T typedChild)
            {
                yield return typedChild;
            }
            
            foreach (var grandChild in FindVisualChildren<T>(child))
            {
                yield return grandChild;
            }
        }
    }

    #endregion

    #region 辅助方法

    /// <summary>
    /// 获取图片缓存目录
    /// </summary>
    private string GetImageCacheDirectory()
    {
        // Downloaded images are cached in an "images" folder under the account's cache path.
        if (string.IsNullOrEmpty(_accountId)) return string.Empty;
        return Path.Combine(PelneFen.Services.CefSharpService.GetAccountCachePath(_accountId), "images");
    }
    
    #endregion
    
    #region 图片加载相关

    /// <summary>
    /// 占位符点击事件 - 用户点击时才加载图片
    /// </summary>
    private async void Placeholder_Click(object sender, WfMouseButtonEventArgs e)
    {
        if (sender is WpfBorder border)
        {
            // The placeholder's Tag carries the row item.
            var item = border.Tag as AdUnitData;
            if (item != null)
            {
                // A row whose image is already loaded or that has no URL is left as it is.
                if (item.IsImageLoaded || string.IsNullOrEmpty(item.ImageUrl))
                {
                    return;
                }
                if (SelectedTab == null) return;
                
                SelectedTab.IsLoading = true;
                SelectedTab.LoadingProgress = "正在加载主图...";
                
                var success = await DownloadAndSetImageAsync(item);
                if (success)
                {
                    item.IsImageLoaded = true;
                    SelectedTab.LoadingProgress = "加载完成";
                }
                else
                {
                    SelectedTab.LoadingProgress = "加载失败";
                }
                // The result stays visible for half a second before the progress text is cleared.
                await Task.Delay(500);
                SelectedTab.IsLoading = false;
                SelectedTab.LoadingProgress = string.Empty;
            }
        }
    }

    /// <summary>
    /// 加载选中行图片
    /// </summary>
    private async void LoadImage_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedTab == null) return;
        
        if (SelectedTab.Items.Count == 0)
        {
            System.Windows.MessageBox.Show("没有数据，请先加载数据", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        
        // Only selected rows with an image URL count.
        var selectedItems = GetSelectedAdUnits().Where(item => !string.IsNullOrEmpty(item.ImageUrl)).ToList();
        
        if (selectedItems.Count == 0)
        {
            // The message tells apart "no row has a URL at all" from "no selected row has one".
            var hasAnyImageUrl = SelectedTab.Items.Any(item => !string.IsNullOrEmpty(item.ImageUrl));
            
            if (!hasAnyImageUrl)
            {
                System.Windows.MessageBox.Show("图片URL未提取到，请点击「刷新」按钮重新获取数据", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else
            {
                System.Windows.MessageBox.Show("请先选择要加载图片的行（Ctrl+点击多选、Shift+点击范围选择）", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            return;
        }
        
        // Rows whose image is already loaded are skipped.
        var itemsToLoad = selectedItems.Where(item => !item.IsImageLoaded).ToList();
        
        if (itemsToLoad.Count == 0)
        {
            System.Windows.MessageBox.Show("选中的图片已全部加载", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        
        SelectedTab.IsLoading = true;
        SelectedTab.LoadingProgress = $"正在加载 {itemsToLoad.Count} 张主图...";
        
        await LoadImagesAsync(itemsToLoad);
        
        SelectedTab.IsLoading = false;
        SelectedTab.LoadingProgress = $"加载完成，共 {itemsToLoad.Count} 张主图";
    }
    
    /// <summary>
    /// 加载所有图片
    /// </summary>
    private async void LoadAllImages_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedTab == null) return;
        
        if (SelectedTab.Items.Count == 0)
        {
            System.Windows.MessageBox.Show("没有数据，请先加载数据", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var hasAnyImageUrl = SelectedTab.Items.Any(item => !string.IsNullOrEmpty(item.ImageUrl));
        if (!hasAnyImageUrl)
        {
            System.Windows.MessageBox.Show("图片URL未提取到，请点击「刷新」按钮重新获取数据", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        
        // Every row on the tab that still lacks its image and has a URL.
        var itemsToLoad = SelectedTab.Items.Where(item => !item.IsImageLoaded && !string.IsNullOrEmpty(item.ImageUrl)).ToList();
        
        if (itemsToLoad.Count == 0)
        {
            System.Windows.MessageBox.Show("所有图片已加载", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        
        SelectedTab.IsLoading = true;
        SelectedTab.LoadingProgress = $"正在加载 {itemsToLoad.Count} 张主图...";
        
        await LoadImagesAsync(itemsToLoad);
        
        SelectedTab.IsLoading = false;
        SelectedTab.LoadingProgress = $"加载完成，共 {itemsToLoad.Count} 张主图";
    }
    
    /// <summary>
    /// More than 1,000 images run 10 at a time, 51 to 1,000 run 5 at a time, and 50 or fewer run 3
    /// at a time. Example: 200 images give 5 concurrent downloads.
    /// </summary>
    private static int GetParallelCount(int total)
    {
        if (total > 1000) return 10;
        if (total > 50) return 5;
        return 3;
    }
    
    /// <summary>
    /// 批量加载图片
    /// </summary>
    private async Task LoadImagesAsync(IEnumerable<AdUnitData> items)
    {
        var itemList = items.ToList();
        var maxParallel = GetParallelCount(itemList.Count);
        // All tasks are created at once; the semaphore keeps at most maxParallel of them
        // downloading together.
        var semaphore = new SemaphoreSlim(maxParallel);
        
        int completed = 0;
        int total = itemList.Count;
        
        try
        {
            var tasks = itemList.Select(async item =>
            {
                await semaphore.WaitAsync();
                try
                {
                    // Checked again because the same item may have loaded after the list was
                    // built.
                    if (!item.IsImageLoaded && !string.IsNullOrEmpty(item.ImageUrl))
                    {
                        var success = await DownloadAndSetImageAsync(item);
                        if (success)
                        {
                            await Dispatcher.InvokeAsync(() => item.IsImageLoaded = true);
                        }
                    }
                    
                    // Interlocked keeps the counter exact while tasks finish concurrently.
                    int current = Interlocked.Increment(ref completed);
                    await Dispatcher.InvokeAsync(() =>
                    {
                        // Progress goes to whichever tab is selected when each download finishes.
                        SelectedTab!.LoadingProgress = $"正在加载... {current}/{total}";
                    });
                }
                finally
                {
                    semaphore.Release();
                }
            });

            await Task.WhenAll(tasks);
        }
        finally
        {
            // Disposed only after WhenAll, once every task has released its slot.
            semaphore?.Dispose();
        }
    }
    
    /// <summary>
    /// 下载并设置图片
    /// </summary>
    private async Task<bool> DownloadAndSetImageAsync(AdUnitData item)
    {
        // Returns false for a missing URL, an unusable path or any error; callers show that as a
        // failed load.
        if (string.IsNullOrEmpty(item.ImageUrl))
            return false;
            
        try
        {
            var cacheDir = GetImageCacheDirectory();
            if (string.IsNullOrEmpty(cacheDir)) return false;
            Directory.CreateDirectory(cacheDir);
            
            var originalPath = item.ImageUrl;
            var fileName = Path.GetFileName(originalPath);
            
            string imageUrl;
            // A relative path ("./name.jpg" or "/name.jpg") keeps only its file name and is
            // fetched from the image host; an absolute http or https URL is used as it is; any
            // other form is refused.
            if (originalPath.StartsWith("./") || originalPath.StartsWith("/"))
            {
                imageUrl = "https://img.alicdn.com/imgextra/" + fileName;
            }
            else if (originalPath.StartsWith("http://") || originalPath.StartsWith("https://"))
            {
                imageUrl = originalPath;
            }
            else
            {
                return false;
            }
            
            // The cache file name starts with the unit id and an underscore, which is what
            // SaveImages_Click searches for.
            var cacheFileName = item.UnitId + "_" + fileName;
            var cachePath = Path.Combine(cacheDir, cacheFileName);
            
            byte[] bytes;
            // A cached file is read from disk and no network request is made.
            if (File.Exists(cachePath))
            {
                bytes = await File.ReadAllBytesAsync(cachePath);
            }
            else
            {
                // A 30-second token bounds this download; the shared client has its own 30-second
                // timeout too.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                bytes = await _sharedHttpClient.GetByteArrayAsync(imageUrl, cts.Token);
                // The bytes are written to the cache only after the whole download succeeds.
                await File.WriteAllBytesAsync(cachePath, bytes);
            }
            
            // The bitmap is built on the UI thread. OnLoad makes EndInit read the whole stream, so
            // the MemoryStream can be disposed right after, and Freeze makes the image read-only
            // and usable from any thread.
            await Dispatcher.InvokeAsync(() =>
            {
                var bitmap = new BitmapImage();
                using (var ms = new System.IO.MemoryStream(bytes))
                {
                    bitmap.BeginInit();
                    bitmap.StreamSource = ms;
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.EndInit();
                    bitmap.Freeze();
                    item.LocalImage = bitmap;
                }
            });
            
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// 保存选中行主图
    /// </summary>
    private void SaveImages_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedTab == null) return;
        
        var selectedItems = GetSelectedAdUnits();
        if (selectedItems.Count == 0)
        {
            System.Windows.MessageBox.Show("请先选择要保存图片的单元（Ctrl+点击多选、Shift+点击范围选择）", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        
        // Saving needs every selected image loaded, because files are copied from the image cache.
        var unloadedCount = selectedItems.Count(item => !item.IsImageLoaded);
        if (unloadedCount > 0)
        {
            System.Windows.MessageBox.Show($"有 {unloadedCount} 个单元的图片未加载，请先加载图片", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        
        var dialog = new WfFolderBrowserDialog();
        dialog.Description = "选择保存图片的文件夹";
        dialog.ShowNewFolderButton = true;
        
        if (dialog.ShowDialog() == Wf.DialogResult.OK)
        {
            try
            {
                var cacheDir = GetImageCacheDirectory();
                if (string.IsNullOrEmpty(cacheDir))
                {
                    System.Windows.MessageBox.Show("缓存目录不可用", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                var savedCount = 0;
                
                foreach (var item in selectedItems)
                {
                    // The cache is searched by unit id prefix and the first match is used; rows
                    // with no cached file are skipped and not counted.
                    var cacheFiles = Directory.GetFiles(cacheDir, item.UnitId + "_*");
                    if (cacheFiles.Length > 0)
                    {
                        var cacheFileName = Path.GetFileName(cacheFiles[0]);
                        // Files are named productId_unitId plus the cached extension, and an
                        // existing file of that name is overwritten.
                        var destPath = Path.Combine(dialog.SelectedPath, item.ProductId + "_" + item.UnitId + Path.GetExtension(cacheFileName));
                        File.Copy(cacheFiles[0], destPath, true);
                        savedCount++;
                    }
                }
                
                System.Windows.MessageBox.Show($"已保存 {savedCount} 张图片到:\n{dialog.SelectedPath}", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"保存失败: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }

    #endregion
    
    #region INotifyPropertyChanged 实现

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// 属性改变通知
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        // CallerMemberName fills the name when called from a property with no argument.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    #endregion
    
    #region 清理方法

    /// <summary>
    /// 清理资源
    /// </summary>
    public void Cleanup()
    {
        // The three handlers added in DataGrid_Loaded are detached from the current grid.
        if (_currentDataGrid != null)
        {
            _currentDataGrid.Sorting -= DataGrid_Sorting;
            _currentDataGrid.ColumnReordered -= DataGrid_ColumnReordered;
            _currentDataGrid.SizeChanged -= DataGrid_SizeChanged;
        }
        
        // Cancels every load sharing the token so none keeps writing into tabs after cleanup.
        if (_loadCancellationTokenSource != null && !_loadCancellationTokenSource.IsCancellationRequested)
        {
            _loadCancellationTokenSource.Cancel();
        }

        // Disposing the timer keeps a pending debounced save from firing after cleanup.
        _columnConfigSaveTimer?.Dispose();
        _columnConfigSaveTimer = null;
        
        // Both lists of each tab are emptied before the tabs themselves are removed.
        foreach (var tab in Tabs)
        {
            tab.Items.Clear();
            tab.AllItems.Clear();
        }
        
        Tabs.Clear();
    }

    #endregion
}
