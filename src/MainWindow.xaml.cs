using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

using CefSharp;
using CefSharp.Wpf;

using PelneFen.Models;
using PelneFen.Services;
using PelneFen.ViewModels;
using PelneFen.Views;
using PelneFen.Helpers;

namespace PelneFen
{
    public partial class MainWindow : Window
    {
        private readonly BrowserCacheService _browserCacheService;
        /// <summary>
        /// One filter instance is handed to every BrowserView this window creates, so all shop
        /// browsers share it.
        /// </summary>
        private readonly DomainFilterService _domainFilterService;
        /// <summary>
        /// Cache of function views keyed "tabId_functionIndex", for example "t7_0" for tab t7's
        /// browser and "t7_3" for its display plan list; an entry is added on the first visit to
        /// that function and kept until the tab closes, the window resets or closes.
        /// </summary>
        private readonly Dictionary<string, UserControl> _functionViews;
        /// <summary>
        /// Per tab id, whether that tab's browser has reported it is ready; set to false when the
        /// browser is created and read back when the tab is selected again.
        /// </summary>
        private readonly Dictionary<string, bool> _tabReadyStates;
        
        /// <summary>
        /// Indexed by function number 0–4, in the same order as the radio buttons BtnWujie,
        /// BtnStandard, BtnSmart, BtnCrowd and BtnAdUnit, so any index passed to
        /// UpdateFunctionIndicator must stay in that range.
        /// </summary>
        private static readonly string[] FunctionNames = { "无界浏览", "标准计划", "智能推广", "人群定向", "推广单元" };
        
        /// <summary>
        /// True while the window fills the work area through ToggleMaximize rather than through
        /// WindowState; resize thumbs and dragging are blocked in this state.
        /// </summary>
        private bool _isCustomMaximized = false;
        /// <summary>
        /// Bounds saved just before a custom maximize and put back when it is toggled off.
        /// </summary>
        private double _restoreTop, _restoreLeft, _restoreWidth, _restoreHeight;
        
        /// <summary>
        /// Named XAML elements looked up once in the constructor; each stays null if the element is
        /// absent, which is why later uses check them first.
        /// </summary>
        private ContentControl? _browserContainer;
        private StackPanel? _emptyStatePanel;
        private TextBlock? _functionIndicatorText;
        private DataGrid? _homeDataGrid;
        private DataGrid? _summaryDataGrid;
        /// <summary>
        /// Holds the single row shown in the summary grid; a new object replaces it on every
        /// UpdateSummaryData call.
        /// </summary>
        private HomeSummaryRowData? _summaryRow;
        private Grid? _emptyOverlay;
        private TextBlock? _emptyOverlayText;
        private RadioButton? _btnStandard;
        private RadioButton? _btnSmart;
        private RadioButton? _btnCrowd;
        private RadioButton? _btnAdUnit;

        /// <summary>
        /// Looks up named elements, sets the starting indicator and licence text, then wires the
        /// view model events; two steps are queued at Loaded priority because they need the loaded
        /// visual tree.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            
            _browserCacheService = new BrowserCacheService();
            _domainFilterService = new DomainFilterService();
            _functionViews = new Dictionary<string, UserControl>();
            _tabReadyStates = new Dictionary<string, bool>();
            // FindName resolves names from this window's XAML name scope; the "as" casts turn a
            // missing element or wrong type into null instead of an exception.
            _browserContainer = FindName("BrowserContainer") as ContentControl;
            _emptyStatePanel = FindName("EmptyStatePanel") as StackPanel;
            _functionIndicatorText = FindName("FunctionIndicatorText") as TextBlock;
            _homeDataGrid = FindName("HomeDataGrid") as DataGrid;
            _summaryDataGrid = FindName("SummaryDataGrid") as DataGrid;
            _emptyOverlay = FindName("EmptyOverlay") as Grid;
            _emptyOverlayText = FindName("EmptyOverlayText") as TextBlock;
            _btnStandard = FindName("BtnStandard") as RadioButton;
            _btnSmart = FindName("BtnSmart") as RadioButton;
            _btnCrowd = FindName("BtnCrowd") as RadioButton;
            _btnAdUnit = FindName("BtnAdUnit") as RadioButton;
            
            // Shows the first function's name before any shop tab exists.
            UpdateFunctionIndicator(0);
            // With no licence service the button content is set to null rather than throwing.
            LicenseStatusButton.Content = App.LicenseService?.GetLicenseStatusText();
            
            // Queued at Loaded priority so it runs after the window's initial layout and bindings;
            // the function buttons stay hidden until ShowShopTabContent shows them for a shop tab.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (FindName("FunctionButtonsPanel") is FrameworkElement panel)
                {
                    panel.Visibility = Visibility.Collapsed;
                }
            }), System.Windows.Threading.DispatcherPriority.Loaded);
            
            // Later DataContext assignments are handled by MainWindow_DataContextChanged; the
            // block below covers a view model that is already present now, for which that event
            // would not fire.
            DataContextChanged += MainWindow_DataContextChanged;
            
            if (DataContext is MainViewModel viewModel)
            {
                viewModel.PropertyChanged += ViewModel_PropertyChanged;
                viewModel.ShopTabs.CollectionChanged += ShopTabs_CollectionChanged;
                viewModel.FilteredShopDataList.CollectionChanged += FilteredShopDataList_CollectionChanged;
            }
            
            // Deferred to Loaded priority so the home grid's columns exist when the width
            // listeners are attached.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                InitializeColumnWidthSync();
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }
        
        /// <summary>
        /// Only the columns present when this runs get a listener, so a column added to the home
        /// grid later has its width changes left unmirrored.
        /// </summary>
        private void InitializeColumnWidthSync()
        {
            if (_homeDataGrid != null)
            {
                foreach (var column in _homeDataGrid.Columns)
                {
                    // DataGridColumn offers no width-changed event, so the dependency property
                    // descriptor is used to get a callback whenever a column's Width value
                    // changes.
                    var descriptor = System.ComponentModel.DependencyPropertyDescriptor.FromProperty(DataGridColumn.WidthProperty, typeof(DataGridColumn));
                    descriptor.AddValueChanged(column, OnColumnWidthChanged);
                }
            }
        }
        
        /// <summary>
        /// Copies a home grid column's new width to the summary column at the same position, e.g.
        /// widening home column 2 to 140 sets summary column 2 to 140 as well.
        /// </summary>
        private void OnColumnWidthChanged(object? sender, EventArgs e)
        {
            if (sender is DataGridColumn columnDG && _summaryDataGrid != null && _homeDataGrid != null)
            {
                var index = _homeDataGrid.Columns.IndexOf(columnDG);
                // The summary grid can hold fewer columns than the home grid, since
                // SyncSummaryColumns only copies text columns with a binding, and it is empty
                // before its first build; the bounds check skips those cases.
                if (index >= 0 && index < _summaryDataGrid.Columns.Count)
                {
                    _summaryDataGrid.Columns[index].Width = columnDG.Width;
                }
            }
        }
        
        /// <summary>
        /// Moves the three subscriptions from the old view model to the new one, so handlers
        /// neither keep firing for a discarded view model nor get attached twice to the same one.
        /// </summary>
        private void MainWindow_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue is MainViewModel oldViewModel)
            {
                oldViewModel.PropertyChanged -= ViewModel_PropertyChanged;
                oldViewModel.ShopTabs.CollectionChanged -= ShopTabs_CollectionChanged;
                oldViewModel.FilteredShopDataList.CollectionChanged -= FilteredShopDataList_CollectionChanged;
            }
            
            if (e.NewValue is MainViewModel newViewModel)
            {
                newViewModel.PropertyChanged += ViewModel_PropertyChanged;
                newViewModel.ShopTabs.CollectionChanged += ShopTabs_CollectionChanged;
                newViewModel.FilteredShopDataList.CollectionChanged += FilteredShopDataList_CollectionChanged;
            }
        }
        
        /// <summary>
        /// Toggles between the saved bounds and a window sized to the work area, without touching
        /// WindowState.
        /// </summary>
        public void ToggleMaximize()
        {
            if (_isCustomMaximized)
            {
                // Restores exactly the bounds recorded on the previous maximize; a first call
                // always takes the other branch because the flag starts false.
                Top = _restoreTop;
                Left = _restoreLeft;
                Width = _restoreWidth;
                Height = _restoreHeight;
                _isCustomMaximized = false;
                SetResizeThumbsEnabled(true);
            }
            else
            {
                _restoreTop = Top;
                _restoreLeft = Left;
                _restoreWidth = Width;
                _restoreHeight = Height;
                
                // SystemParameters.WorkArea is the primary screen area minus the taskbar, so the
                // maximized window leaves the taskbar visible.
                var workArea = SystemParameters.WorkArea;
                Top = workArea.Top;
                Left = workArea.Left;
                Width = workArea.Width;
                Height = workArea.Height;
                _isCustomMaximized = true;
                // Thumbs are turned off while maximized, and the DragDelta handlers return early
                // in this state too.
                SetResizeThumbsEnabled(false);
            }
        }
        
        /// <summary>
        /// Each thumb is null-checked before use.
        /// </summary>
        private void SetResizeThumbsEnabled(bool enabled)
        {
            if (ResizeTop != null) ResizeTop.IsEnabled = enabled;
            if (ResizeBottom != null) ResizeBottom.IsEnabled = enabled;
            if (ResizeLeft != null) ResizeLeft.IsEnabled = enabled;
            if (ResizeRight != null) ResizeRight.IsEnabled = enabled;
            if (ResizeTopLeft != null) ResizeTopLeft.IsEnabled = enabled;
            if (ResizeTopRight != null) ResizeTopRight.IsEnabled = enabled;
            if (ResizeBottomLeft != null) ResizeBottomLeft.IsEnabled = enabled;
            if (ResizeBottomRight != null) ResizeBottomRight.IsEnabled = enabled;
        }
        
        /// <summary>
        /// Queued at Loaded priority instead of running inline, so the overlay and summary are
        /// computed after the collection change has finished and bindings have caught up; every
        /// change queues its own update.
        /// </summary>
        private void FilteredShopDataList_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                UpdateEmptyOverlayAndFilterIndicators();
                UpdateSummaryData();
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }
        
        /// <summary>
        /// Keeps home data, cached views and the empty state in step with shop tabs being added or
        /// removed; other collection actions such as Reset or Replace are ignored.
        /// </summary>
        private void ShopTabs_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (DataContext is not MainViewModel viewModel) return;
            
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add)
            {
                // A new shop needs a fresh home grid row; the summary is rebuilt later at
                // ContextIdle, after the refreshed data has been bound.
                viewModel.RefreshHomeData();
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    UpdateSummaryData();
                }), System.Windows.Threading.DispatcherPriority.ContextIdle);
            }
            else if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Remove)
            {
                // A tab closed by CloseTabCommand alone (BrowserView.CloseCurrentTab) has its views
                // cleaned up here too, so its browser does not stay alive.
                foreach (var closedTab in e.OldItems?.OfType<TabItemModel>() ?? Enumerable.Empty<TabItemModel>())
                {
                    // Function indices run 0–4, so this visits every key a tab can own; whichever
                    // of this loop and CloseTabButton_Click runs first removes the keys, and the
                    // other then finds nothing, so no view is cleaned twice.
                    for (int i = 0; i <= 4; i++)
                    {
                        if (_functionViews.Remove(GetFunctionKey(closedTab.Id, i), out var closedView))
                        {
                            CleanupView(closedView);
                        }
                    }
                }
                
                // With no shop tabs left every cached view is disposed and the placeholder prompt
                // is shown; otherwise the home data and summary are refreshed.
                if (viewModel.ShopTabs.Count == 0)
                {
                    ResetToInitialState();
                }
                else
                {
                    viewModel.RefreshHomeData();
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        UpdateSummaryData();
                    }), System.Windows.Threading.DispatcherPriority.ContextIdle);
                }
            }
        }
        
        /// <summary>
        /// Reacts to a change of the selected tab or of the summary shop count; other property
        /// changes are ignored.
        /// </summary>
        private void ViewModel_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(MainViewModel.SelectedTab))
            {
                if (DataContext is MainViewModel viewModel && viewModel.SelectedTab != null)
                {
                    if (viewModel.SelectedTab.IsHomeTab)
                    {
                        ShowHomeTabContent();
                    }
                    else
                    {
                        // Each time a shop tab is selected it opens on function 0, the browser,
                        // whatever function was showing when the user left it.
                        viewModel.SelectedTab.ActiveTabIndex = 0;
                        LoadBrowserForTab(viewModel.SelectedTab);
                        UpdateFunctionRadioButton(0);
                        
                        var tabId = viewModel.SelectedTab.Id;
                        // A tab with no recorded state counts as not ready, so its function
                        // buttons stay disabled until its browser reports otherwise.
                        var isReady = _tabReadyStates.TryGetValue(tabId, out var ready) && ready;
                        UpdateFunctionButtonsEnabled(isReady);
                        
                        ShowShopTabContent();
                    }
                }
                else
                {
                    // A null selection resets the shop area to its empty state, the same as
                    // closing the last tab.
                    ResetToInitialState();
                }
            }
            else if (e.PropertyName == nameof(MainViewModel.SummaryShopCount))
            {
                // Queued so the summary row is rebuilt after the count change has been applied.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    UpdateSummaryData();
                }), System.Windows.Threading.DispatcherPriority.Loaded);
            }
        }
        
        /// <summary>
        /// Hides the shop browser area, its empty state and the function buttons, and shows the
        /// home content; nothing happens if the two core elements were not found.
        /// </summary>
        private void ShowHomeTabContent()
        {
            if (_browserContainer == null || _emptyStatePanel == null)
                return;
            
            _browserContainer.Visibility = Visibility.Collapsed;
            _emptyStatePanel.Visibility = Visibility.Collapsed;
            
            if (FindName("FunctionButtonsPanel") is FrameworkElement panel)
            {
                panel.Visibility = Visibility.Collapsed;
            }
            
            if (FindName("HomeContentPanel") is FrameworkElement homeContent)
            {
                homeContent.Visibility = Visibility.Visible;
            }
        }
        
        /// <summary>
        /// The reverse of ShowHomeTabContent for the panels it toggles; the browser container
        /// itself is made visible by LoadBrowserForTab.
        /// </summary>
        private void ShowShopTabContent()
        {
            if (FindName("FunctionButtonsPanel") is FrameworkElement panel)
            {
                panel.Visibility = Visibility.Visible;
            }
            
            if (FindName("HomeContentPanel") is FrameworkElement homeContent)
            {
                homeContent.Visibility = Visibility.Collapsed;
            }
        }
        
        /// <summary>
        /// Disposes every cached view, empties the browser area and shows the "add a shop" prompt,
        /// then returns the indicator and radio buttons to function 0.
        /// </summary>
        private void ResetToInitialState()
        {
            // Each view is cleaned before the dictionary is cleared, so browsers and list views
            // release their resources and event handlers here.
            foreach (var view in _functionViews.Values)
            {
                CleanupView(view);
            }
            _functionViews.Clear();
            
            if (_browserContainer != null)
            {
                _browserContainer.Content = null;
                _browserContainer.Visibility = Visibility.Collapsed;
            }
            
            if (_emptyStatePanel != null)
            {
                _emptyStatePanel.Visibility = Visibility.Visible;
                // The panel is emptied first so repeated resets, or an earlier ShowEmptyState
                // message, do not leave extra text blocks behind.
                _emptyStatePanel.Children.Clear();
                
                var emoji = new TextBlock
                {
                    Text = "☝\uFE0F",
                    FontSize = 48,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                
                var message = new TextBlock
                {
                    Text = "请点击右上角 + 按钮添加店铺",
                    FontSize = 16,
                    Foreground = Brushes.Gray,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 16, 0, 0)
                };
                
                _emptyStatePanel.Children.Add(emoji);
                _emptyStatePanel.Children.Add(message);
            }
            
            UpdateFunctionIndicator(0);
            UpdateFunctionRadioButton(0);
        }
        
        /// <summary>
        /// tabIndex must be 0–4 because it indexes FunctionNames directly.
        /// </summary>
        private void UpdateFunctionIndicator(int tabIndex)
        {
            if (_functionIndicatorText != null)
            {
                _functionIndicatorText.Text = "当前：" + FunctionNames[tabIndex];
            }
        }
        
        /// <summary>
        /// Leaves the event unhandled so it keeps routing to other handlers after selecting the tab
        /// whose model is the border's DataContext.
        /// </summary>
        private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = false;
            
            if (sender is Border border && border.DataContext is TabItemModel tab)
            {
                if (DataContext is MainViewModel viewModel)
                {
                    viewModel.SelectTab(tab);
                }
            }
        }
        
        /// <summary>
        /// Checks the radio button for the index and updates the indicator; an index outside 0–4 or
        /// a missing button leaves the radio buttons unchanged.
        /// </summary>
        private void UpdateFunctionRadioButton(int tabIndex)
        {
            RadioButton?[] radioButtons = new[] { BtnWujie, BtnStandard, BtnSmart, BtnCrowd, BtnAdUnit };
            
            if (tabIndex >= 0 && tabIndex < radioButtons.Length && radioButtons[tabIndex] != null)
            {
                radioButtons[tabIndex]!.IsChecked = true;
            }
            
            UpdateFunctionIndicator(tabIndex);
        }
        
        /// <summary>
        /// Builds the cache key, e.g. tab id "t7" and function 3 give "t7_3".
        /// </summary>
        private string GetFunctionKey(string tabId, int functionIndex) => $"{tabId}_{functionIndex}";
        
        /// <summary>
        /// Shows the view for the tab's ActiveTabIndex, creating and caching it on first use; a
        /// cached view is reused as is, so state such as a loaded page or list survives switching
        /// away and back.
        /// </summary>
        public void LoadBrowserForTab(TabItemModel tab)
        {
            if (_browserContainer == null || _emptyStatePanel == null)
                return;
            
            var activeTabIndex = tab.ActiveTabIndex;
            var functionKey = GetFunctionKey(tab.Id, activeTabIndex);
            
            if (!_functionViews.ContainsKey(functionKey))
            {
                // The account is only looked up when a view has to be created.
                var account = App.AccountService.GetAccountById(tab.AccountId);
                // Nothing is cached on this path, so the next call for the same key tries the
                // lookup again.
                if (account == null)
                {
                    ShowEmptyState("账号信息不存在");
                    return;
                }
                
                // Function 0 creates the browser, 3 the display plan list, 4 the ad-unit view, and
                // any other index (1 or 2) a plan list that receives the index to know its plan
                // type.
                if (activeTabIndex == 0)
                {
                    var browserView = new BrowserView(_domainFilterService);
                    _functionViews[functionKey] = browserView;
                    // The tab starts not ready; BrowserView_ReadyStateChanged flips it once the
                    // browser reports readiness.
                    _tabReadyStates[tab.Id] = false;
                    browserView.PageLoaded += BrowserView_PageLoaded;
                    browserView.ReadyStateChanged += BrowserView_ReadyStateChanged;
                    // Handlers are attached before InitializeBrowser and Navigate so no page-load
                    // or ready event is missed.
                    browserView.InitializeBrowser(account.Id, account.ShopName);
                    
                    // With a usable stored session the browser goes straight to the platform home
                    // page; otherwise it opens the login page, which redirects there after
                    // sign-in, and the function buttons are disabled meanwhile.
                    var hasValidCache = CheckValidCache(account.Id);
                    if (hasValidCache)
                    {
                        browserView.Navigate("https://one.alimama.com/index.html#!/home/index");
                    }
                    else
                    {
                        browserView.Navigate("https://login.taobao.com/havanaone/login/login.htm?bizName=taobao&redirectURL=https://one.alimama.com/index.html#!/home/index");
                        UpdateFunctionButtonsEnabled(false);
                    }
                }
else if (activeTabIndex == 3)
                {
                    // The display plan list raises ManageAdUnitsRequested, which is routed to the
                    // ad-unit function through HandleManageAdUnitsAsync.
                    var displayPlanListView = new DisplayPlanListView();
                    _functionViews[functionKey] = displayPlanListView;
                    displayPlanListView.ManageAdUnitsRequested += DisplayPlanListView_ManageAdUnitsRequested;
                    displayPlanListView.Initialize(account.Id, account.ShopName);
                }
                else if (activeTabIndex == 4)
                {
                    // The ad-unit view raises no event handled here, so nothing is subscribed and
                    // CleanupView does nothing for it.
                    var adUnitView = new PelneFen.Views.AdUnitView();
                    _functionViews[functionKey] = adUnitView;
                    adUnitView.Initialize(account.Id, account.ShopName);
                }
                else
                {
                    // Used for both function 1 and 2; Initialize receives activeTabIndex so the
                    // same view type can serve both.
                    var planListView = new PlanListView();
                    _functionViews[functionKey] = planListView;
                    planListView.ManageAdUnitsRequested += PlanListView_ManageAdUnitsRequested;
                    planListView.Initialize(account.Id, account.ShopName, activeTabIndex);
                }
            }
            
            // At this point the key is present, either cached earlier or added just above.
            var view = _functionViews[functionKey];
            _browserContainer.Content = view;
            _browserContainer.Visibility = Visibility.Visible;
            _emptyStatePanel.Visibility = Visibility.Collapsed;
        }
        
        /// <summary>
        /// Decides whether an account has a recent enough login session to skip the login page,
        /// checking in order: cookies saved by CookieManagerService, then the browser cache
        /// folder's cookie store, its journal, and finally the newest top-level file in that
        /// folder, each counting as valid if written less than 7 days ago.
        /// </summary>
        private bool CheckValidCache(string accountId)
        {
            if (Services.CookieManagerService.HasSavedCookies(accountId))
            {
                return true;
            }
            
            var accountCachePath = CefSharpService.GetAccountCachePath(accountId);
            
            // With no cache folder and no saved cookies there is nothing to reuse.
            if (!Directory.Exists(accountCachePath))
            {
                return false;
            }
            
            var cookieFilePath = Path.Combine(accountCachePath, "Cookies");
            if (File.Exists(cookieFilePath))
            {
                var cookieWriteTime = File.GetLastWriteTime(cookieFilePath);
                // TotalDays is fractional, e.g. a Cookies file written 6.9 days ago passes and one
                // written exactly 7 days ago does not; a stale file falls through to the journal
                // check.
                if ((DateTime.Now - cookieWriteTime).TotalDays < 7)
                {
                    return true;
                }
            }
            
            var cookieJournalPath = Path.Combine(accountCachePath, "Cookies-journal");
            if (File.Exists(cookieJournalPath))
            {
                var journalWriteTime = File.GetLastWriteTime(cookieJournalPath);
                if ((DateTime.Now - journalWriteTime).TotalDays < 7)
                {
                    return true;
                }
            }
            
            // Only the folder's top level is examined; files inside its subfolders are not
            // counted.
            var cacheFiles = Directory.GetFiles(accountCachePath, "*", SearchOption.TopDirectoryOnly);
            if (cacheFiles.Length > 0)
            {
                // Sorts the files newest first by last write time; the time is read again for the
                // chosen file.
                var latestCacheFile = cacheFiles.OrderByDescending(f => File.GetLastWriteTime(f)).First();
                var latestCacheTime = File.GetLastWriteTime(latestCacheFile);
                if ((DateTime.Now - latestCacheTime).TotalDays < 7)
                {
                    return true;
                }
            }
            
            return false;
        }
        
        /// <summary>
        /// Replaces the empty-state panel's contents with one grey message and hides the browser
        /// area.
        /// </summary>
        private void ShowEmptyState(string message)
        {
            if (_browserContainer != null && _emptyStatePanel != null)
            {
                _browserContainer.Visibility = Visibility.Collapsed;
                _emptyStatePanel.Visibility = Visibility.Visible;
                _emptyStatePanel.Children.Clear();
                
                var messageText = new TextBlock
                {
                    Text = message,
                    FontSize = 16,
                    Foreground = Brushes.Gray,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                
                _emptyStatePanel.Children.Add(messageText);
            }
        }
        
        /// <summary>
        /// The radio button's Tag must hold the function index as text, such as "2"; a missing or
        /// non-numeric Tag is ignored.
        /// </summary>
        private void FunctionButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is RadioButton radioButton)
            {
                if (int.TryParse(radioButton.Tag?.ToString(), out int tabIndex))
                {
                    SwitchToFunctionTab(tabIndex);
                }
            }
        }
        
        /// <summary>
        /// Switches the selected shop tab to another function, recording the choice on the tab so
        /// the right view is cached and shown.
        /// </summary>
        public void SwitchToFunctionTab(int tabIndex)
        {
            UpdateFunctionIndicator(tabIndex);
            UpdateFunctionRadioButton(tabIndex);
            
            if (DataContext is MainViewModel viewModel && viewModel.SelectedTab != null)
            {
                // ActiveTabIndex is stored before loading because LoadBrowserForTab reads it to
                // pick the view.
                viewModel.SelectedTab.ActiveTabIndex = tabIndex;
                LoadBrowserForTab(viewModel.SelectedTab);
            }
            else
            {
                // With no tab selected there is nothing to load, so a prompt to pick a shop is
                // shown instead.
                ShowEmptyState("请先选择店铺");
            }
        }
        
        /// <summary>
        /// Marks the click handled so it does not route to the tab header, then disposes and
        /// uncaches every function view of the tab whose model is the button's DataContext.
        /// </summary>
        private void CloseTabButton_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (sender is Button button && button.DataContext is TabItemModel tab)
            {
                for (int i = 0; i <= 4; i++)
                {
                    var functionKey = GetFunctionKey(tab.Id, i);
                    if (_functionViews.TryGetValue(functionKey, out var view))
                    {
                        CleanupView(view);
                        _functionViews.Remove(functionKey);
                    }
                }
            }
        }
        
        /// <summary>
        /// Stops the mouse release from routing further up past the close button.
        /// </summary>
        private void CloseTabButton_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }
        
        /// <summary>
        /// Detaches this window's handlers before asking the view to clean itself; views of other
        /// types, such as AdUnitView, are left as they are.
        /// </summary>
        private void CleanupView(UserControl view)
        {
            if (view is BrowserView browserView)
            {
                browserView.PageLoaded -= BrowserView_PageLoaded;
                browserView.ReadyStateChanged -= BrowserView_ReadyStateChanged;
                browserView.Cleanup();
            }
else if (view is PlanListView planListView)
            {
                planListView.ManageAdUnitsRequested -= PlanListView_ManageAdUnitsRequested;
                planListView.Cleanup();
            }
            else if (view is DisplayPlanListView displayPlanListView)
            {
                displayPlanListView.ManageAdUnitsRequested -= DisplayPlanListView_ManageAdUnitsRequested;
                displayPlanListView.Cleanup();
            }
        }
        
        /// <summary>
        /// The task is discarded; HandleManageAdUnitsAsync catches its own exceptions, so failures
        /// are reported in a message box rather than lost.
        /// </summary>
        private void PlanListView_ManageAdUnitsRequested(object? sender, ManageAdUnitsEventArgs e)
        {
            _ = HandleManageAdUnitsAsync(e, "标准计划/智能推广");
        }
        
        private void DisplayPlanListView_ManageAdUnitsRequested(object? sender, ManageAdUnitsEventArgs e)
        {
            _ = HandleManageAdUnitsAsync(e, "人群定向");
        }
        
        /// <summary>
        /// Opens the ad-unit function for the selected tab and loads the ad units of the plans
        /// carried by the event; any exception is shown to the user.
        /// </summary>
        private async Task HandleManageAdUnitsAsync(ManageAdUnitsEventArgs e, string source)
        {
            try
            {
                // Creates the ad-unit view if needed and shows it; the short delay follows before
                // the cached view is looked up and loaded.
                SwitchToFunctionTab(4);
                await Task.Delay(50);
                
                if (DataContext is MainViewModel viewModel && viewModel.SelectedTab != null)
                {
                    var functionKey = GetFunctionKey(viewModel.SelectedTab.Id, 4);
                    // If the selected tab changed or the view is missing, the request is dropped
                    // without a message.
                    if (_functionViews.TryGetValue(functionKey, out var view) && view is AdUnitView adUnitView)
                    {
                        // 传递所有 plan 信息
                        var plans = e.Plans.Select(p => new PelneFen.Models.PlanSelectionInfo 
                        { 
                            PlanId = p.PlanId, 
                            PlanName = p.PlanName 
                        }).ToList();
                        // Only each plan's id and name are passed on, together with the event's
                        // plan type and date range.
                        await adUnitView.LoadAdUnitsForPlans(plans, e.PlanType, e.StartDate, e.EndDate);
                    }
                }
            }
            catch (Exception ex)
            {
                // The message box is shown through the dispatcher with this window as owner.
                await Dispatcher.InvokeAsync(() =>
                {
                    MessageBox.Show(this, $"加载推广单元失败: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                });
            }
        }
        
        /// <summary>
        /// Yields the plan list views of functions 1 and 2 that have been created for the tab, so
        /// it can yield zero, one or two views.
        /// </summary>
        public IEnumerable<PlanListView> GetPlanListViewsForTab(string tabId)
        {
            for (int i = 1; i <= 2; i++)
            {
                var functionKey = $"{tabId}_{i}";
                if (_functionViews.TryGetValue(functionKey, out var view) && view is PlanListView planListView)
                {
                    yield return planListView;
                }
            }
        }
        
        /// <summary>
        /// Returns the tab's display plan list (function 3) only if it has been created.
        /// </summary>
        public DisplayPlanListView? GetDisplayPlanListViewForTab(string tabId)
        {
            var functionKey = $"{tabId}_3";
            if (_functionViews.TryGetValue(functionKey, out var view) && view is DisplayPlanListView displayPlanListView)
            {
                return displayPlanListView;
            }
            return null;
        }
        
        /// <summary>
        /// The state is stored under the tab that owns the sender; the buttons follow it only while
        /// that tab is selected.
        /// </summary>
        private void BrowserView_ReadyStateChanged(object sender, bool isReady)
        {
            // The tab is found by matching its function-0 view; an event from a browser whose tab
            // has already gone yields null and is ignored.
            if (sender is BrowserView browserView && DataContext is MainViewModel viewModel)
            {
                var tab = GetTabForBrowserView(browserView);
                if (tab != null)
                {
                    _tabReadyStates[tab.Id] = isReady;
                    if (tab == viewModel.SelectedTab) UpdateFunctionButtonsEnabled(isReady);
                }
            }
        }
        
        /// <summary>
        /// Enables or disables the standard, smart and crowd buttons together; the first and
        /// ad-unit buttons are left as they are.
        /// </summary>
        private void UpdateFunctionButtonsEnabled(bool isEnabled)
        {
            // Dispatcher.Invoke runs the update synchronously on the UI thread, so it can be
            // called from any thread.
            Dispatcher.Invoke(new Action(() =>
            {
                if (_btnStandard != null) _btnStandard.IsEnabled = isEnabled;
                if (_btnSmart != null) _btnSmart.IsEnabled = isEnabled;
                if (_btnCrowd != null) _btnCrowd.IsEnabled = isEnabled;
                
                if (DataContext is MainViewModel viewModel)
                {
                    // The view model is only told it can refresh when the browser is ready and a
                    // tab is selected.
                    viewModel.SetReadyForRefresh(isEnabled && viewModel.SelectedTab != null);
                }
            }));
        }
        
        /// <summary>
        /// After each page load of a ready browser, refreshes the home overview for the tab that
        /// owns that browser.
        /// </summary>
        private async void BrowserView_PageLoaded(object sender, EventArgs e)
        {
            if (sender is BrowserView browserView && DataContext is MainViewModel viewModel)
            {
                // Page loads before the browser is ready for data, such as the login page, are
                // skipped.
                if (!browserView.IsReadyForData)
                    return;
                
                var browser = browserView.GetBrowser();
                // The tab's own account id, not a login account picked in the browser toolbar.
                var accountId = GetTabForBrowserView(browserView)?.AccountId;
                
                // A browser whose tab is no longer listed gives a null account id and is skipped.
                if (browser != null && !string.IsNullOrEmpty(accountId))
                {
                    await viewModel.RefreshOverviewAsync(browser, accountId);
                }
            }
        }
        
        /// <summary>
        /// Double-click toggles the custom maximize; a single press drags the window, except while
        /// maximized so it stays fitted to the work area.
        /// </summary>
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 2)
            {
                ToggleMaximize();
            }
            else if (!_isCustomMaximized)
            {
                DragMove();
            }
        }
        
        /// <summary>
        /// Saves cookies of each created browser one after another; tabs whose browser was never
        /// opened have nothing to save.
        /// </summary>
        public async Task SaveAllBrowserCookiesAsync()
        {
            foreach (var view in _functionViews.Values)
            {
                if (view is BrowserView browserView)
                {
                    await browserView.SaveCookiesAsync();
                }
            }
        }
        
        /// <summary>
        /// Cleans every cached view after the base close handling, so browsers and list views do
        /// not outlive the window.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            
            foreach (var view in _functionViews.Values)
            {
                CleanupView(view);
            }
            _functionViews.Clear();
        }
        
        /// <summary>
        /// Looks up the pressed key combination in the shortcut configuration and runs its action,
        /// marking the key handled only when a shortcut matched.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            
            // Keys typed into text boxes and combo boxes are left alone so typing is not taken
            // over by shortcuts.
            if (Keyboard.FocusedElement is TextBox || Keyboard.FocusedElement is ComboBox)
            {
                return;
            }
            
            var modifiers = Keyboard.Modifiers;
            // With Alt held, WPF reports Key.System and puts the real key in SystemKey.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            
            // The configuration is read from disk on every key press, so edits to the file apply
            // without restarting.
            var shortcuts = LoadShortcutConfig();
            // Modifiers must match exactly, e.g. a shortcut for Ctrl+N does not fire on
            // Ctrl+Shift+N.
            var matchedShortcut = shortcuts.FirstOrDefault(s => s.Key == key && s.Modifiers == modifiers);
            
            if (matchedShortcut != null && DataContext is MainViewModel viewModel)
            {
                ExecuteShortcutAction(matchedShortcut.Action, viewModel);
                e.Handled = true;
            }
        }
        
        /// <summary>
        /// Reads Config/shortcuts.json beside the executable; a missing file, an unreadable or
        /// malformed file, or an empty list all fall back to the default shortcuts.
        /// </summary>
        private List<ShortcutKey> LoadShortcutConfig()
        {
            var configPath = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Config", "shortcuts.json");
            
            if (System.IO.File.Exists(configPath))
            {
                try
                {
                    var json = System.IO.File.ReadAllText(configPath);
                    var config = System.Text.Json.JsonSerializer.Deserialize<ShortcutConfig>(json);
                    if (config?.Shortcuts != null && config.Shortcuts.Any())
                    {
                        return config.Shortcuts;
                    }
                }
                catch
                {
                }
            }
            
            // Also reached when deserialization fails, because the catch above swallows the
            // exception.
            return SettingsViewModel.GetDefaultShortcuts();
        }
        
        /// <summary>
        /// Maps a configured action name to a window or view-model operation; an unknown name does
        /// nothing.
        /// </summary>
        private void ExecuteShortcutAction(string action, MainViewModel vm)
        {
            switch (action)
            {
                case "Minimize":
                    WindowState = WindowState.Minimized;
                    break;
                case "Maximize":
                    ToggleMaximize();
                    break;
                case "Close":
                    Close();
                    break;
                case "NextShop":
                    vm.NextShopCommand.Execute(null);
                    break;
                case "PrevShop":
                    vm.PrevShopCommand.Execute(null);
                    break;
                case "AddShop":
                    vm.ShowAccountManagerCommand.Execute(null);
                    break;
                case "Settings":
                    vm.OpenSettingsWindowCommand.Execute(null);
                    break;
                case "LogWindow":
                    vm.OpenLogWindowCommand.Execute(null);
                    break;
                // Tab1–Tab5 map to function indices 0–4.
                case "Tab1":
                    SwitchToFunction(0);
                    break;
                case "Tab2":
                    SwitchToFunction(1);
                    break;
                case "Tab3":
                    SwitchToFunction(2);
                    break;
                case "Tab4":
                    SwitchToFunction(3);
                    break;
                case "Tab5":
                    SwitchToFunction(4);
                    break;
                case "Refresh":
                    RefreshCurrentView();
                    break;
                case "Reload":
                    ReloadCurrentView();
                    break;
                case "Escape":
                    CloseActiveChildWindow();
                    break;
            }
        }
        
        /// <summary>
        /// Closes a loaded, active window other than this one, if any.
        /// </summary>
        private void CloseActiveChildWindow()
        {
            var childWindows = Application.Current.Windows
                .OfType<Window>()
                .Where(w => w != this && w.IsLoaded && w.IsActive)
                .ToList();
            
            if (childWindows.Any())
            {
                var topWindow = childWindows.OrderByDescending(w => w.IsActive).First();
                topWindow.Close();
            }
        }
        
        /// <summary>
        /// A shortcut acts like clicking the function's radio button: only on a shop tab and only
        /// while that button is enabled. The view is created on first use.
        /// </summary>
        private void SwitchToFunction(int functionIndex)
        {
            RadioButton?[] radioButtons = { BtnWujie, BtnStandard, BtnSmart, BtnCrowd, BtnAdUnit };
            // The shortcut is ignored on the home tab, with no selection, or when the target
            // button is disabled or missing; functionIndex comes from the Tab1–Tab5 actions, so it
            // stays within the five-button array.
            if (DataContext is MainViewModel vm && vm.SelectedTab is { IsHomeTab: false } && radioButtons[functionIndex]?.IsEnabled == true)
            {
                SwitchToFunctionTab(functionIndex);
            }
        }
        
        /// <summary>
        /// Reloads the page only when the function showing is the browser; other function views
        /// ignore the shortcut.
        /// </summary>
        private void RefreshCurrentView()
        {
            if (DataContext is MainViewModel vm && vm.SelectedTab != null)
            {
                var currentIndex = vm.SelectedTab.ActiveTabIndex;
                var functionKey = GetFunctionKey(vm.SelectedTab.Id, currentIndex);
                
                if (_functionViews.TryGetValue(functionKey, out var view))
                {
                    if (view is BrowserView browserView)
                    {
                        browserView.Browser.Reload();
                    }
                }
            }
        }
        
        /// <summary>
        /// Like RefreshCurrentView, but Reload(true) asks the browser to ignore its cache.
        /// </summary>
        private void ReloadCurrentView()
        {
            if (DataContext is MainViewModel vm && vm.SelectedTab != null)
            {
                var currentIndex = vm.SelectedTab.ActiveTabIndex;
                var functionKey = GetFunctionKey(vm.SelectedTab.Id, currentIndex);
                
                if (_functionViews.TryGetValue(functionKey, out var view))
                {
                    if (view is BrowserView browserView)
                    {
                        browserView.Browser.Reload(true);
                    }
                }
            }
        }
        
        /// <summary>
        /// Dragging the top edge: a downward drag of 20 gives VerticalChange 20, so Height drops by
        /// 20 and Top moves down 20, keeping the bottom edge still; a change that would reach
        /// MinHeight or below is skipped whole.
        /// </summary>
        private void ResizeTop_DragDelta(object sender, DragDeltaEventArgs e)
        {
            if (_isCustomMaximized) return;
            var newHeight = Height - e.VerticalChange;
            if (newHeight > MinHeight)
            {
                Height = newHeight;
                Top += e.VerticalChange;
            }
        }

        /// <summary>
        /// The bottom edge only changes Height, since Top stays put.
        /// </summary>
        private void ResizeBottom_DragDelta(object sender, DragDeltaEventArgs e)
        {
            if (_isCustomMaximized) return;
            var newHeight = Height + e.VerticalChange;
            if (newHeight > MinHeight)
            {
                Height = newHeight;
            }
        }

        /// <summary>
        /// Mirrors the top-edge rule horizontally: Width shrinks by the drag and Left moves by the
        /// same amount, so the right edge stays still.
        /// </summary>
        private void ResizeLeft_DragDelta(object sender, DragDeltaEventArgs e)
        {
            if (_isCustomMaximized) return;
            var newWidth = Width - e.HorizontalChange;
            if (newWidth > MinWidth)
            {
                Width = newWidth;
                Left += e.HorizontalChange;
            }
        }

        /// <summary>
        /// The right edge only changes Width.
        /// </summary>
        private void ResizeRight_DragDelta(object sender, DragDeltaEventArgs e)
        {
            if (_isCustomMaximized) return;
            var newWidth = Width + e.HorizontalChange;
            if (newWidth > MinWidth)
            {
                Width = newWidth;
            }
        }

        /// <summary>
        /// Corner thumbs apply the vertical and horizontal rules independently, so one axis can
        /// still change when the other is at its minimum.
        /// </summary>
        private void ResizeTopLeft_DragDelta(object sender, DragDeltaEventArgs e)
        {
            if (_isCustomMaximized) return;
            var newHeight = Height - e.VerticalChange;
            if (newHeight > MinHeight)
            {
                Height = newHeight;
                Top += e.VerticalChange;
            }
            var newWidth = Width - e.HorizontalChange;
            if (newWidth > MinWidth)
            {
                Width = newWidth;
                Left += e.HorizontalChange;
            }
        }

        private void ResizeTopRight_DragDelta(object sender, DragDeltaEventArgs e)
        {
            if (_isCustomMaximized) return;
            var newHeight = Height - e.VerticalChange;
            if (newHeight > MinHeight)
            {
                Height = newHeight;
                Top += e.VerticalChange;
            }
            var newWidth = Width + e.HorizontalChange;
            if (newWidth > MinWidth)
            {
                Width = newWidth;
            }
        }

        private void ResizeBottomLeft_DragDelta(object sender, DragDeltaEventArgs e)
        {
            if (_isCustomMaximized) return;
            var newHeight = Height + e.VerticalChange;
            if (newHeight > MinHeight)
            {
                Height = newHeight;
            }
            var newWidth = Width - e.HorizontalChange;
            if (newWidth > MinWidth)
            {
                Width = newWidth;
                Left += e.HorizontalChange;
            }
        }

        private void ResizeBottomRight_DragDelta(object sender, DragDeltaEventArgs e)
        {
            if (_isCustomMaximized) return;
            var newHeight = Height + e.VerticalChange;
            if (newHeight > MinHeight)
            {
                Height = newHeight;
            }
            var newWidth = Width + e.HorizontalChange;
            if (newWidth > MinWidth)
            {
                Width = newWidth;
            }
        }
        
        /// <summary>
        /// Always returns the selected tab's function-0 browser, even while another function view
        /// is showing, or null on the home tab or before that browser exists.
        /// </summary>
        public ChromiumWebBrowser? GetCurrentBrowser()
        {
            if (DataContext is MainViewModel vm && vm.SelectedTab != null)
            {
                var functionKey = $"{vm.SelectedTab.Id}_0";
                if (_functionViews.TryGetValue(functionKey, out var view) && view is BrowserView browserView)
                {
                    return browserView.Browser;
                }
            }
            return null;
        }

        /// <summary>
        /// 按账号ID返回已打开店铺标签的浏览器（功能0的BrowserView），未打开时返回null；需在UI线程调用
        /// </summary>
        public ChromiumWebBrowser? GetBrowserForAccount(string accountId)
        {
            if (DataContext is MainViewModel vm)
            {
                // The first tab with the account id is used.
                var tab = vm.ShopTabs.FirstOrDefault(t => t.AccountId == accountId);
                if (tab != null && _functionViews.TryGetValue(GetFunctionKey(tab.Id, 0), out var view) && view is BrowserView browserView)
                {
                    return browserView.GetBrowser();
                }
            }
            return null;
        }

        /// <summary>
        /// 返回功能0视图为该 BrowserView 的店铺标签，未找到时返回null
        /// </summary>
        public TabItemModel? GetTabForBrowserView(BrowserView browserView)
        {
            // Searches shop tabs in order for the one whose cached function-0 view is this exact
            // BrowserView instance.
            if (DataContext is MainViewModel vm)
            {
                return vm.ShopTabs.FirstOrDefault(t => _functionViews.TryGetValue(GetFunctionKey(t.Id, 0), out var view) && view == browserView);
            }
            return null;
        }

        /// <summary>
        /// Returns the selected tab's Id, not its AccountId, or null with no selection.
        /// </summary>
        public string? GetCurrentAccountId()
        {
            if (DataContext is MainViewModel vm && vm.SelectedTab != null)
            {
                return vm.SelectedTab.Id;
            }
            return null;
        }

        /// <summary>
        /// Returns the request context of the selected tab's function-0 browser, or null when there
        /// is no such browser.
        /// </summary>
        public CefSharp.IRequestContext? GetCurrentRequestContext()
        {
            if (DataContext is MainViewModel vm && vm.SelectedTab != null)
            {
                var functionKey = $"{vm.SelectedTab.Id}_0";
                if (_functionViews.TryGetValue(functionKey, out var view) && view is BrowserView browserView)
                {
                    return browserView.GetRequestContext();
                }
            }
            return null;
        }

        /// <summary>
        /// Each click flips the filter popup between open and closed.
        /// </summary>
        private void ShopFilterButton_Click(object sender, RoutedEventArgs e)
        {
            if (FindName("ShopFilterPopup") is System.Windows.Controls.Primitives.Popup popup)
            {
                popup.IsOpen = !popup.IsOpen;
            }
        }

        /// <summary>
        /// Keeps the "all shops" flag in step with the individual check boxes; with no filter items
        /// All returns true.
        /// </summary>
        private void ShopFilter_CheckChanged(object sender, RoutedEventArgs e)
        {
            if (DataContext is MainViewModel vm)
            {
                vm.AllShopsSelected = vm.ShopFilterItems.All(i => i.IsSelected);
            }
        }
        
        /// <summary>
        /// Dragging a header changes the column order, so the summary columns are rebuilt to match.
        /// </summary>
        private void HomeDataGrid_ColumnReordered(object? sender, DataGridColumnEventArgs e)
        {
            UpdateSummaryData();
        }
        
        /// <summary>
        /// Only horizontal scrolling is mirrored, so the summary row stays under the matching home
        /// columns; vertical-only scrolls are ignored.
        /// </summary>
        private void HomeDataGrid_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (_summaryDataGrid != null && e.HorizontalChange != 0)
            {
                var summaryScrollViewer = FindVisualChild<ScrollViewer>(_summaryDataGrid);
                summaryScrollViewer?.ScrollToHorizontalOffset(e.HorizontalOffset);
            }
        }
        
        /// <summary>
        /// Rebuilds the summary grid's columns from the home grid's text columns in on-screen
        /// order, copying binding path and width and colouring each by its header.
        /// </summary>
        private void SyncSummaryColumns()
        {
            if (_summaryDataGrid == null || _homeDataGrid == null)
                return;
            
            _summaryDataGrid.Columns.Clear();
            
            // Dragging a header changes DisplayIndex, not the order of Columns.
            foreach (var column in _homeDataGrid.Columns.OrderBy(c => c.DisplayIndex))
            {
                // Only text columns with a Binding get a summary column, so other columns are
                // skipped and the two grids can differ in column count.
                if (column is DataGridTextColumn textColumn && textColumn.Binding is System.Windows.Data.Binding binding)
                {
                    var headerText = column.Header?.ToString() ?? "";
                    // The header text picks the colour; a column with no header passes an empty
                    // string.
                    var color = SummaryRowColorHelper.GetColorByColumnName(headerText);
                    
                    var summaryColumn = new DataGridTextColumn
                    {
                        Binding = new Binding(binding.Path.Path),
                        Width = column.Width,
                        ElementStyle = new Style(typeof(TextBlock))
                        {
                            Setters = 
                            {
                                new Setter(HorizontalAlignmentProperty, HorizontalAlignment.Center),
                                new Setter(VerticalAlignmentProperty, VerticalAlignment.Center),
                                new Setter(TextBlock.FontWeightProperty, FontWeights.Medium),
                                new Setter(TextBlock.ForegroundProperty, color),
                                new Setter(TextBlock.FontSizeProperty, 12.0),
                                new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Center),
                                new Setter(TextBlock.PaddingProperty, new Thickness(8, 0, 8, 0))
                            }
                        }
                    };
                    
                    _summaryDataGrid.Columns.Add(summaryColumn);
                }
            }
        }
        
        /// <summary>
        /// Copies the view model's summary totals into one row object and shows it as the summary
        /// grid's only item, then rebuilds its columns; nothing happens without the grid or a
        /// MainViewModel.
        /// </summary>
        private void UpdateSummaryData()
        {
            if (_summaryDataGrid == null)
                return;
            
            if (DataContext is not MainViewModel vm)
                return;
            
            _summaryRow = new HomeSummaryRowData
            {
                ShopName = vm.SummaryShopCount,
                AccountBalance = vm.SummaryAccountBalance,
                Cost = vm.SummaryCost,
                PromotionSales = vm.SummaryPromotionSales,
                PromotionProfit = vm.SummaryPromotionProfit,
                Impressions = vm.SummaryImpressions,
                Clicks = vm.SummaryClicks,
                CartCount = vm.SummaryCartCount,
                TransactionCount = vm.SummaryTransactionCount,
                Ctr = vm.SummaryCtr,
                FavoriteCount = vm.SummaryFavoriteCount,
                FavoriteCartRate = vm.SummaryFavoriteCartRate,
                ConversionRate = vm.SummaryConversionRate,
                ROI = vm.SummaryROI
            };
            
            // A new one-element array is assigned each time, which makes the grid reload the row.
            _summaryDataGrid.ItemsSource = new[] { _summaryRow };
            
            SyncSummaryColumns();
        }
        
        public void RefreshSummaryRow()
        {
            UpdateSummaryData();
        }

        /// <summary>
        /// Swallows left clicks so the summary row cannot be selected or edited.
        /// </summary>
        private void SummaryDataGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Opens a filter menu when a column header of the home grid is right-clicked; clicks
        /// elsewhere, or on a header with no column or empty header text, pass through untouched.
        /// </summary>
        private void HomeDataGrid_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            var originalSource = e.OriginalSource as DependencyObject;
            if (originalSource == null) return;

            // The click may land on an inner element of the header, so the search walks up the
            // visual tree to the header.
            var columnHeader = FindParent<DataGridColumnHeader>(originalSource);
            if (columnHeader == null || columnHeader.Column == null) return;

            var columnName = columnHeader.Column.Header?.ToString();
            if (string.IsNullOrEmpty(columnName)) return;

            // Marked handled only once a header is found, so right clicks on grid rows keep their
            // normal handling.
            e.Handled = true;

            var contextMenu = new ContextMenu();
            
            var filterItem = new MenuItem { Header = "筛选..." };
            filterItem.Click += (s, args) => ShowColumnFilterDialog(columnName);
            contextMenu.Items.Add(filterItem);

            // The single-column clear entry appears only while that column has a filter; the
            // clear-all entry is always present.
            if (DataContext is MainViewModel vm && vm.HasColumnFilter(columnName))
            {
                var clearSingleItem = new MenuItem { Header = "清除该列筛选" };
                clearSingleItem.Click += (s, args) => ClearColumnFilter(columnName);
                contextMenu.Items.Add(clearSingleItem);
            }

            contextMenu.Items.Add(new Separator());
            var clearAllItem = new MenuItem { Header = "清除所有筛选" };
            clearAllItem.Click += (s, args) => ClearAllFilters();
            contextMenu.Items.Add(clearAllItem);

            // The menu is attached to the header and opened right away.
            columnHeader.ContextMenu = contextMenu;
            contextMenu.IsOpen = true;
        }

        /// <summary>
        /// Builds or updates the column's filter, shows the filter dialog, and applies the result
        /// only when the dialog is confirmed.
        /// </summary>
        private void ShowColumnFilterDialog(string columnName)
        {
            if (string.IsNullOrEmpty(columnName)) return;

            var vm = DataContext as MainViewModel;
            if (vm == null) return;

            // These thirteen headers get a numeric filter; every other column, such as the shop
            // name, gets a list of distinct values to tick.
            bool isNumericColumn = new[] { "账户余额", "花费", "推广成交额", "推广盈利", "展现量", 
                                           "点击量", "加购数", "总成交笔数", "点击率", 
                                           "收藏数", "收藏加购率", "转化率", "ROI投产比" }.Contains(columnName);
            
            // The view model keeps one filter per column, so earlier settings are the starting
            // point for the dialog.
            var filterInfo = vm.GetOrCreateColumnFilterInfo(columnName, isNumericColumn);

            if (!isNumericColumn)
            {
                // Distinct non-empty values of the column across all home rows, sorted; a null
                // list gives an empty one.
                var uniqueValues = vm.HomeShopDataList?
                    .Select(shop => GetColumnValue(shop, columnName))
                    .Where(v => !string.IsNullOrEmpty(v))
                    .Distinct()
                    .OrderBy(v => v)
                    .ToList() ?? new List<string>();

                // Earlier tick states are kept for values still present and new values start
                // ticked, e.g. previous {A: on, B: off} with values A, B, C gives A on, B off, C
                // on; values no longer present are dropped.
                var existingSelections = filterInfo.Items.ToDictionary(i => i.Value, i => i.IsSelected);
                
                filterInfo.Items.Clear();
                foreach (var value in uniqueValues)
                {
                    filterInfo.Items.Add(new ColumnFilterItem
                    {
                        Value = value,
                        DisplayText = value,
                        IsSelected = existingSelections.TryGetValue(value, out var selected) ? selected : true
                    });
                }
            }

            var dialog = new PelneFen.Views.ColumnFilterWindow(columnName, filterInfo, isNumericColumn)
            {
                Owner = this
            };

            // Cancelling the dialog leaves the filters, summary and indicators unchanged.
            if (dialog.ShowDialog() == true)
            {
                vm.SetColumnFilter(columnName, dialog.FilterInfo);
                vm.ApplyColumnFilters();
                UpdateSummaryData();
                UpdateEmptyOverlayAndFilterIndicators();
            }
        }

        /// <summary>
        /// Maps a home grid header to the matching shop field; an unknown header gives an empty
        /// string, which the distinct-value query then drops.
        /// </summary>
        private string GetColumnValue(HomeShopData shop, string columnName)
        {
            return columnName switch
            {
                "店铺名称" => shop.ShopName,
                "账户余额" => shop.AccountBalance,
                "花费" => shop.Cost,
                "推广成交额" => shop.PromotionSales,
                "推广盈利" => shop.PromotionProfit,
                "展现量" => shop.Impressions,
                "点击量" => shop.Clicks,
                "加购数" => shop.CartCount,
                "总成交笔数" => shop.TransactionCount,
                "点击率" => shop.Ctr,
                "收藏数" => shop.FavoriteCount,
                "收藏加购率" => shop.FavoriteCartRate,
                "转化率" => shop.ConversionRate,
                "ROI投产比" => shop.ROI,
                _ => string.Empty
            };
        }

        /// <summary>
        /// Removes one column's filter, reapplies the rest and refreshes the summary and header
        /// markers.
        /// </summary>
        private void ClearColumnFilter(string columnName)
        {
            if (DataContext is MainViewModel vm)
            {
                vm.ClearColumnFilter(columnName);
                vm.ApplyColumnFilters();
                UpdateSummaryData();
                UpdateEmptyOverlayAndFilterIndicators();
            }
        }

        /// <summary>
        /// Removes every column filter and refreshes the grid state in the same order as
        /// ClearColumnFilter.
        /// </summary>
        private void ClearAllFilters()
        {
            if (DataContext is MainViewModel vm)
            {
                vm.ClearAllColumnFilters();
                vm.ApplyColumnFilters();
                UpdateSummaryData();
                UpdateEmptyOverlayAndFilterIndicators();
            }
        }

        /// <summary>
        /// Shows the "no rows match" overlay and updates the header filter markers.
        /// </summary>
        private void UpdateEmptyOverlayAndFilterIndicators()
        {
            if (DataContext is not MainViewModel vm) return;
            
            if (_emptyOverlay != null)
            {
                var hasData = vm.HomeShopDataList.Count > 0;
                var hasFilteredData = vm.FilteredShopDataList.Count > 0;
                
                // The overlay appears only when there is data but the filters removed all of it;
                // with no data at all it stays hidden.
                _emptyOverlay.Visibility = (hasData && !hasFilteredData) ? Visibility.Visible : Visibility.Collapsed;
                
                if (_emptyOverlayText != null)
                {
                    _emptyOverlayText.Text = "暂无符合筛选条件的数据";
                }
            }
            
            UpdateColumnFilterIndicators();
        }

        /// <summary>
        /// Sets each home grid header's Tag to "Filtered" when its column has an active filter, and
        /// clears it otherwise, for header styling.
        /// </summary>
        private void UpdateColumnFilterIndicators()
        {
            if (_homeDataGrid == null) return;
            if (DataContext is not MainViewModel vm) return;
            
            var activeFilters = vm.GetActiveFilterColumns();

            // Deferred to ContextIdle so the header elements exist and have been laid out; any
            // exception while walking the visual tree is swallowed and the markers stay as they
            // were.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    var columnHeadersPresenter = FindVisualChild<DataGridColumnHeadersPresenter>(_homeDataGrid);
                    if (columnHeadersPresenter != null)
                    {
                        // First pass: the direct children of the headers presenter.
                        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(columnHeadersPresenter); i++)
                        {
                            if (VisualTreeHelper.GetChild(columnHeadersPresenter, i) is DataGridColumnHeader header)
                            {
                                var columnName = header.Column?.Header?.ToString() ?? "";
                                header.Tag = activeFilters.Contains(columnName) ? "Filtered" : null;
                            }
                        }
                    }

                    // Second pass: every header anywhere under the grid, found by the recursive
                    // search.
                    foreach (var header in FindVisualChildren<DataGridColumnHeader>(_homeDataGrid))
                    {
                        var columnName = header.Column?.Header?.ToString() ?? "";
                        header.Tag = activeFilters.Contains(columnName) ? "Filtered" : null;
                    }
                }
                catch
                {
                }
            }), System.Windows.Threading.DispatcherPriority.ContextIdle);
        }
        
        /// <summary>
        /// Depth-first, pre-order walk of the visual tree yielding every descendant of type T,
        /// including descendants of a match; a null parent yields nothing.
        /// </summary>
        private static IEnumerable<T> FindVisualChildren<T>(DependencyObject? parent) where T : DependencyObject
        {
            if (parent == null) yield break;

            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);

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
        
        /// <summary>
        /// Builds a drop-down under the test button with one entry per service test for the
        /// selected shop, plus live and cached item-id fetches; the account id and shop name are
        /// taken now, when the menu is built.
        /// </summary>
        private async void TestAllItemButton_Click(object sender, RoutedEventArgs e)
        {
            var vm = DataContext as MainViewModel;
            var selectedTab = vm?.SelectedTab;
            
            if (selectedTab == null)
            {
                MessageBox.Show("请先选择一个店铺", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var accountId = selectedTab.AccountId;
            var shopName = selectedTab.ShopName;

            var button = sender as Button;

            var contextMenu = new ContextMenu();

            // 一级菜单：全部计划列表
            var planListApiItem = new MenuItem { Header = "测试计划列表API获取" };
            planListApiItem.Click += async (s, args) =>
            {
                await TestPlanListApiAsync(accountId, shopName);
            };
            contextMenu.Items.Add(planListApiItem);

            var displayPlanListApiItem = new MenuItem { Header = "测试人群定向API获取" };
            displayPlanListApiItem.Click += async (s, args) =>
            {
                await TestDisplayPlanListApiAsync(accountId, shopName);
            };
            contextMenu.Items.Add(displayPlanListApiItem);

            var campaignGroupApiItem = new MenuItem { Header = "测试计划组API获取" };
            campaignGroupApiItem.Click += async (s, args) =>
            {
                await TestCampaignGroupApiAsync(accountId, shopName);
            };
            contextMenu.Items.Add(campaignGroupApiItem);

            var deliveryTemplateApiItem = new MenuItem { Header = "测试投放设置模板获取" };
            deliveryTemplateApiItem.Click += async (s, args) =>
            {
                await TestDeliveryTemplateApiAsync(accountId, shopName);
            };
            contextMenu.Items.Add(deliveryTemplateApiItem);

            // 关键词推荐测试
            var keywordSuggestApiItem = new MenuItem { Header = "测试关键词推荐API获取" };
            keywordSuggestApiItem.Click += async (s, args) =>
            {
                await TestKeywordSuggestApiAsync(accountId, shopName);
            };
            contextMenu.Items.Add(keywordSuggestApiItem);

            contextMenu.Items.Add(new Separator());

            // 一级菜单：全部商品ID
            var cachedInfo = AllItemService.LoadFromCache(accountId);
            // LoadFromCache returns a nullable tuple; its second element is the cache time shown
            // in the entry's header.
            string cachedHeader = cachedInfo.HasValue
                ? $"读取缓存数据 ({cachedInfo.Value.Item2:yyyy-MM-dd HH:mm:ss})"
                : "读取缓存数据 (无缓存)";

            var getIdsItem = new MenuItem { Header = "获取全部商品ID（实时）" };
            getIdsItem.Click += async (s, args) =>
            {
                await FetchAllItemsAsync(accountId, shopName);
            };

            // The cached-data entry is disabled when nothing is cached.
            var cachedItem = new MenuItem { Header = cachedHeader, IsEnabled = cachedInfo != null };
            cachedItem.Click += (s, args) =>
            {
                ShowCachedItems(accountId, shopName);
            };

            contextMenu.Items.Add(getIdsItem);
            contextMenu.Items.Add(cachedItem);

            // 显示菜单
            contextMenu.PlacementTarget = button;
            contextMenu.Placement = PlacementMode.Bottom;
            contextMenu.HorizontalOffset = 0;
            contextMenu.VerticalOffset = 0;
            contextMenu.IsOpen = true;
        }
        
        /// <summary>
        /// Offers three plan-list fetches for the current browser: all plans (empty type), standard
        /// or smart.
        /// </summary>
        private async Task TestPlanListApiAsync(string accountId, string shopName)
        {
            var browser = GetCurrentBrowser();
            if (browser == null)
            {
                MessageBox.Show("无法获取浏览器实例", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // 显示选项菜单
            var contextMenu = new ContextMenu();

            var getAllPlansItem = new MenuItem { Header = "获取全部计划" };
            getAllPlansItem.Click += async (s, args) =>
            {
                await FetchPlanListAsync(accountId, shopName, browser, "");
            };

            var getStandardPlansItem = new MenuItem { Header = "获取标准计划" };
            getStandardPlansItem.Click += async (s, args) =>
            {
                await FetchPlanListAsync(accountId, shopName, browser, "standard");
            };

            var getSmartPlansItem = new MenuItem { Header = "获取智能推广" };
            getSmartPlansItem.Click += async (s, args) =>
            {
                await FetchPlanListAsync(accountId, shopName, browser, "smart");
            };

            contextMenu.Items.Add(getAllPlansItem);
            contextMenu.Items.Add(getStandardPlansItem);
            contextMenu.Items.Add(getSmartPlansItem);

            // 显示菜单
            contextMenu.PlacementTarget = this;
            contextMenu.Placement = PlacementMode.Center;
            contextMenu.IsOpen = true;
        }

        /// <summary>
        /// Shows a modal progress window and fetches today's plans of the given type through that
        /// window's Loaded handler; cancelling or closing the window cancels the token.
        /// </summary>
        private async Task FetchPlanListAsync(string accountId, string shopName, ChromiumWebBrowser browser, string planType)
        {
            var today = DateTime.Today;
            var progressWindow = new Window
            {
                Title = $"获取计划列表 - {shopName} ({planType ?? "全部"})",
                Width = 400,
                Height = 150,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = Application.Current.MainWindow,
                ResizeMode = ResizeMode.NoResize
            };

            var panel = new StackPanel { Margin = new Thickness(20) };
            var progressText = new TextBlock { Text = "正在准备...", FontSize = 14, Margin = new Thickness(0, 0, 0, 15) };
            var cancelButton = new Button { Content = "取消", Width = 80, Height = 28, HorizontalAlignment = HorizontalAlignment.Center };
            
            panel.Children.Add(progressText);
            panel.Children.Add(cancelButton);
            progressWindow.Content = panel;

            var cts = new System.Threading.CancellationTokenSource();
            // Progress messages replace the progress text on the UI thread.
            var progress = new Progress<string>(msg => Dispatcher.Invoke(() => progressText.Text = msg));

            cancelButton.Click += (s, args) =>
            {
                cts.Cancel();
            };

            // The fetch starts once the window has loaded, because ShowDialog blocks this method
            // until the window closes.
            progressWindow.Loaded += async (s, args) =>
            {
                try
                {
                    var service = new PlanListApiService();
                    var result = await service.GetPlansAsync(accountId, browser, today, today, planType, progress, cts.Token);

                    // The window is closed before any result box appears; its Closed handler then
                    // cancels a token whose work has already finished.
                    progressWindow.Close();

                    if (result.Success)
                    {
                        // An empty type reads as all plans, "standard" as standard plans, and any
                        // other value as smart promotion.
                        var planTypeText = string.IsNullOrEmpty(planType) ? "全部" : 
                                          planType == "standard" ? "标准计划" : "智能推广";
                        var message = $"成功获取 {result.Plans.Count} 条{planTypeText}数据\n" +
                                    $"总数: {result.TotalCount}\n" +
                                    $"总耗时: {result.Duration.TotalSeconds:F1} 秒\n\n" +
                                    $"是否查看计划列表？";
                        
                        var viewResult = MessageBox.Show(message, "获取成功", MessageBoxButton.YesNo, MessageBoxImage.Information);
                        
                        if (viewResult == MessageBoxResult.Yes)
                        {
                            ShowPlansList(result.Plans, shopName, planTypeText);
                        }
                    }
                    else
                    {
                        MessageBox.Show(result.Message, "获取失败", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
                catch (Exception ex)
                {
                    progressWindow.Close();
                    MessageBox.Show($"获取失败: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            };

            // Closing the window by any means cancels an unfinished fetch.
            progressWindow.Closed += (s, args) =>
            {
                cts.Cancel();
            };

            progressWindow.ShowDialog();
        }
        
        /// <summary>
        /// 显示计划列表对话框
        /// </summary>
        private void ShowPlansList(List<PlanData> plans, string shopName, string typeText)
        {
            // A modal window listing the plans in a read-only grid with fixed column widths, plus
            // a button that copies them as indented JSON.
            var listWindow = new Window
            {
                Title = $"计划列表 - {shopName} ({typeText}) - {plans.Count}条",
                Width = 1200,
                Height = 600,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = Application.Current.MainWindow
            };

            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var dataGrid = new DataGrid
            {
                AutoGenerateColumns = false,
                IsReadOnly = true,
                Margin = new Thickness(10),
                ItemsSource = plans,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto
            };

            dataGrid.Columns.Add(new DataGridTextColumn { Header = "计划ID", Binding = new Binding("PlanId"), Width = 90 });
            dataGrid.Columns.Add(new DataGridTextColumn { Header = "计划名称", Binding = new Binding("PlanName"), Width = 180 });
            dataGrid.Columns.Add(new DataGridTextColumn { Header = "状态", Binding = new Binding("Status"), Width = 50 });
            dataGrid.Columns.Add(new DataGridTextColumn { Header = "计划组", Binding = new Binding("GroupName"), Width = 80 });
            dataGrid.Columns.Add(new DataGridTextColumn { Header = "出价方式", Binding = new Binding("PlanTypeDisplay"), Width = 100 });
            dataGrid.Columns.Add(new DataGridTextColumn { Header = "预算", Binding = new Binding("Budget"), Width = 60 });
            dataGrid.Columns.Add(new DataGridTextColumn { Header = "分时折扣", Binding = new Binding("TimeDiscount"), Width = 60 });
            dataGrid.Columns.Add(new DataGridTextColumn { Header = "投放日期", Binding = new Binding("LaunchDate"), Width = 100 });
            dataGrid.Columns.Add(new DataGridTextColumn { Header = "展现", Binding = new Binding("Impressions"), Width = 70 });
            dataGrid.Columns.Add(new DataGridTextColumn { Header = "点击", Binding = new Binding("Clicks"), Width = 60 });
            dataGrid.Columns.Add(new DataGridTextColumn { Header = "花费", Binding = new Binding("Cost"), Width = 60 });
            dataGrid.Columns.Add(new DataGridTextColumn { Header = "ROI", Binding = new Binding("ROI"), Width = 50 });
            dataGrid.Columns.Add(new DataGridTextColumn { Header = "点击率", Binding = new Binding("Ctr"), Width = 60 });
            dataGrid.Columns.Add(new DataGridTextColumn { Header = "CPC", Binding = new Binding("Cpc"), Width = 60 });
            dataGrid.Columns.Add(new DataGridTextColumn { Header = "CPM", Binding = new Binding("CPM"), Width = 60 });
            dataGrid.Columns.Add(new DataGridTextColumn { Header = "成交笔数", Binding = new Binding("Orders"), Width = 70 });
            dataGrid.Columns.Add(new DataGridTextColumn { Header = "成交金额", Binding = new Binding("GMV"), Width = 70 });
            dataGrid.Columns.Add(new DataGridTextColumn { Header = "转化率", Binding = new Binding("CVR"), Width = 60 });
            dataGrid.Columns.Add(new DataGridTextColumn { Header = "加购数", Binding = new Binding("CartCount"), Width = 60 });
            dataGrid.Columns.Add(new DataGridTextColumn { Header = "加购率", Binding = new Binding("CartRate"), Width = 60 });
            dataGrid.Columns.Add(new DataGridTextColumn { Header = "总收藏", Binding = new Binding("TotalFavorite"), Width = 60 });
            dataGrid.Columns.Add(new DataGridTextColumn { Header = "宝贝收藏", Binding = new Binding("FavoriteCount"), Width = 70 });
            dataGrid.Columns.Add(new DataGridTextColumn { Header = "店铺收藏", Binding = new Binding("ShopFavoriteCount"), Width = 70 });

            var exportButton = new Button
            {
                Content = "导出到JSON",
                Width = 100,
                Height = 30,
                Margin = new Thickness(10),
                HorizontalAlignment = HorizontalAlignment.Center
            };

            exportButton.Click += (s, args) =>
            {
                try
                {
                    // Serializes the full plan objects, not just the shown columns; a failure in
                    // serializing or in the clipboard shows an error box.
                    var json = JsonSerializer.Serialize(plans, new JsonSerializerOptions { WriteIndented = true });
                    System.Windows.Clipboard.SetText(json);
                    MessageBox.Show($"已导出 {plans.Count} 条计划数据到剪贴板", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch
                {
                    MessageBox.Show("导出失败", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            };

            Grid.SetRow(dataGrid, 0);
            Grid.SetRow(exportButton, 1);
            grid.Children.Add(dataGrid);
            grid.Children.Add(exportButton);
            listWindow.Content = grid;

            listWindow.ShowDialog();
        }

        /// <summary>
        /// Asks for an item id and a plan id, then fetches overall keyword suggestions for them and
        /// shows the result list.
        /// </summary>
        private async Task TestKeywordSuggestApiAsync(string accountId, string shopName)
        {
            var browser = GetCurrentBrowser();
            if (browser == null)
            {
                MessageBox.Show("无法获取浏览器实例", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            var inputWindow = new Window
            {
                Title = $"关键词推荐测试 - {shopName}",
                Width = 400,
                Height = 250,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = Application.Current.MainWindow,
                ResizeMode = ResizeMode.NoResize
            };

            var panel = new StackPanel { Margin = new Thickness(20) };
            
            var materialIdLabel = new TextBlock { Text = "商品ID:", Margin = new Thickness(0, 0, 0, 5) };
            var materialIdBox = new TextBox { Width = 200, Height = 28, VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 0, 15) };
            
            var campaignIdLabel = new TextBlock { Text = "计划ID:", Margin = new Thickness(0, 0, 0, 5) };
            var campaignIdBox = new TextBox { Width = 200, Height = 28, VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 0, 15) };
            
            var buttonPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            var confirmButton = new Button { Content = "获取", Width = 80, Height = 28, Margin = new Thickness(0, 0, 10, 0) };
            var cancelButton = new Button { Content = "取消", Width = 80, Height = 28 };
            
            panel.Children.Add(materialIdLabel);
            panel.Children.Add(materialIdBox);
            panel.Children.Add(campaignIdLabel);
            panel.Children.Add(campaignIdBox);
            buttonPanel.Children.Add(confirmButton);
            buttonPanel.Children.Add(cancelButton);
            panel.Children.Add(buttonPanel);
            inputWindow.Content = panel;

            confirmButton.Click += async (s, args) =>
            {
                var materialIdStr = materialIdBox.Text.Trim();
                var campaignIdStr = campaignIdBox.Text.Trim();
                
                // The item id must parse as a long; the plan id is only checked for being
                // non-empty and is passed on as text.
                if (string.IsNullOrEmpty(materialIdStr) || !long.TryParse(materialIdStr, out var materialId))
                {
                    MessageBox.Show("请输入有效的商品ID", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                
                if (string.IsNullOrEmpty(campaignIdStr))
                {
                    MessageBox.Show("请输入计划ID", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                
                // The input window closes before fetching; the progress window below is shown
                // non-modally and has no cancel button.
                inputWindow.Close();
                
                var progressWindow = new Window
                {
                    Title = $"正在获取关键词 - {shopName}",
                    Width = 400,
                    Height = 150,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Owner = Application.Current.MainWindow,
                    ResizeMode = ResizeMode.NoResize
                };

                var progressPanel = new StackPanel { Margin = new Thickness(20) };
                var progressText = new TextBlock { Text = "正在获取综合推荐词...", FontSize = 14 };
                progressPanel.Children.Add(progressText);
                progressWindow.Content = progressPanel;
                progressWindow.Show();

                try
                {
                    var service = new KeywordSuggestService();
                    var progress = new Progress<string>(msg => Dispatcher.Invoke(() => progressText.Text = msg));
                    
                    // No cancellation token is passed, so the request runs to completion.
                    var result = await service.GetKeywordsAsync(accountId, browser, materialId, campaignIdStr, PelneFen.Services.KeywordSuggestService.KeywordType.Overall, progress);
                    
                    progressWindow.Close();

                    if (result.Success)
                    {
                        ShowKeywordsList(result.Keywords, shopName);
                    }
                    else
                    {
                        MessageBox.Show($"获取失败: {result.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                catch (Exception ex)
                {
                    progressWindow.Close();
                    MessageBox.Show($"异常: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            };

            cancelButton.Click += (s, args) =>
            {
                inputWindow.Close();
            };

            inputWindow.ShowDialog();
        }

        /// <summary>
        /// A modal, read-only keyword grid; P2 shows fractions as percentages, e.g. 0.0345 appears
        /// as 3.45 %, while F2 and F4 fix the decimal places.
        /// </summary>
        private void ShowKeywordsList(List<PelneFen.Services.KeywordSuggestService.KeywordData> keywords, string shopName)
        {
            var listWindow = new Window
            {
                Title = $"关键词推荐 - {shopName} - {keywords.Count}条",
                Width = 1000,
                Height = 600,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = Application.Current.MainWindow
            };

            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var dataGrid = new DataGrid
            {
                AutoGenerateColumns = false,
                IsReadOnly = true,
                Margin = new Thickness(10),
                ItemsSource = keywords,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto
            };

            dataGrid.Columns.Add(new DataGridTextColumn { Header = "关键词", Binding = new Binding("Word"), Width = 150 });
            dataGrid.Columns.Add(new DataGridTextColumn { Header = "搜索指数", Binding = new Binding("SearchIndex"), Width = 80 });
            dataGrid.Columns.Add(new DataGridTextColumn { Header = "竞争指数", Binding = new Binding("CompetitionIndex") { StringFormat = "F2" }, Width = 80 });
            dataGrid.Columns.Add(new DataGridTextColumn { Header = "市场均价", Binding = new Binding("MarketAverageBid") { StringFormat = "F2" }, Width = 80 });
            dataGrid.Columns.Add(new DataGridTextColumn { Header = "市场点击率", Binding = new Binding("MarketClickRate") { StringFormat = "P2" }, Width = 90 });
            dataGrid.Columns.Add(new DataGridTextColumn { Header = "市场转化率", Binding = new Binding("MarketClickConversionRate") { StringFormat = "P2" }, Width = 90 });
            dataGrid.Columns.Add(new DataGridTextColumn { Header = "趋势指数", Binding = new Binding("TrendIndex") { StringFormat = "F4" }, Width = 80 });
            dataGrid.Columns.Add(new DataGridTextColumn { Header = "推荐出价", Binding = new Binding("BidPrice") { StringFormat = "F2" }, Width = 80 });
            dataGrid.Columns.Add(new DataGridTextColumn { Header = "预估点击", Binding = new Binding("PredictClick") { StringFormat = "F2" }, Width = 80 });
            dataGrid.Columns.Add(new DataGridTextColumn { Header = "展现范围", Binding = new Binding("Impression"), Width = 80 });

            var exportButton = new Button
            {
                Content = "导出到JSON",
                Width = 100,
                Height = 30,
                Margin = new Thickness(10),
                HorizontalAlignment = HorizontalAlignment.Center
            };

            exportButton.Click += (s, args) =>
            {
                try
                {
                    var json = JsonSerializer.Serialize(keywords, new JsonSerializerOptions { WriteIndented = true });
                    System.Windows.Clipboard.SetText(json);
                    MessageBox.Show($"已导出 {keywords.Count} 条关键词数据到剪贴板", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch
                {
                    MessageBox.Show("导出失败", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            };

            Grid.SetRow(dataGrid, 0);
            Grid.SetRow(exportButton, 1);
            grid.Children.Add(dataGrid);
            grid.Children.Add(exportButton);
            listWindow.Content = grid;

            listWindow.ShowDialog();
        }

        /// <summary>
        /// Fetches all item ids of the shop with the same modal progress window, Loaded-triggered
        /// start and cancellation as FetchPlanListAsync.
        /// </summary>
        private async Task FetchAllItemsAsync(string accountId, string shopName)
        {
            var browser = GetCurrentBrowser();
            if (browser == null)
            {
                MessageBox.Show("无法获取浏览器实例", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // 创建进度窗口
            var progressWindow = new Window
            {
                Title = $"获取商品ID - {shopName}",
                Width = 400,
                Height = 150,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = Application.Current.MainWindow,
                ResizeMode = ResizeMode.NoResize
            };

            var panel = new StackPanel { Margin = new Thickness(20) };
            var progressText = new TextBlock { Text = "正在准备...", FontSize = 14, Margin = new Thickness(0, 0, 0, 15) };
            var cancelButton = new Button { Content = "取消", Width = 80, Height = 28, HorizontalAlignment = HorizontalAlignment.Center };
            
            panel.Children.Add(progressText);
            panel.Children.Add(cancelButton);
            progressWindow.Content = panel;

            var cts = new System.Threading.CancellationTokenSource();
            var progress = new Progress<string>(msg => Dispatcher.Invoke(() => progressText.Text = msg));

            cancelButton.Click += (s, args) =>
            {
                cts.Cancel();
            };

            progressWindow.Loaded += async (s, args) =>
            {
                try
                {
                    // 调用服务层
                    var service = new AllItemService();
                    // The result's ItemIds count and duration go into the success message.
                    var result = await service.GetAllItemIdsAsync(accountId, browser, progress, cts.Token);

                    progressWindow.Close();

                    if (result.Success)
                    {
                        var message = $"成功获取 {result.ItemIds.Count} 个商品ID\n" +
                                    $"总耗时: {result.Duration.TotalSeconds:F1} 秒\n\n" +
                                    $"是否查看商品ID列表？";
                        
                        var viewResult = MessageBox.Show(message, "获取成功", MessageBoxButton.YesNo, MessageBoxImage.Information);
                        
                        if (viewResult == MessageBoxResult.Yes)
                        {
                            ShowItemsList(result.ItemIds, shopName);
                        }
                    }
                    else
                    {
                        MessageBox.Show(result.Message, "获取失败", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
                catch (Exception ex)
                {
                    progressWindow.Close();
                    MessageBox.Show($"获取失败: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            };

            progressWindow.Closed += (s, args) =>
            {
                cts.Cancel();
            };

            progressWindow.ShowDialog();
        }

        /// <summary>
        /// 显示缓存的商品ID
        /// </summary>
        private void ShowCachedItems(string accountId, string shopName)
        {
            // The cache is read again here rather than reusing the value used to build the menu,
            // so a cache cleared since then is reported.
            var cachedInfo = AllItemService.LoadFromCache(accountId);
            
            if (cachedInfo == null)
            {
                MessageBox.Show("没有缓存数据", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // A null id list counts as zero items and is shown as an empty list.
            var (itemIds, cachedTime) = cachedInfo.Value;
            var message = $"缓存时间: {cachedTime:yyyy-MM-dd HH:mm:ss}\n" +
                         $"商品数量: {itemIds?.Count ?? 0} 个\n\n" +
                         $"是否查看商品ID列表？";
            
            var result = MessageBox.Show(message, "缓存数据", MessageBoxButton.YesNo, MessageBoxImage.Information);
            
            if (result == MessageBoxResult.Yes)
            {
                ShowItemsList(itemIds ?? new List<long>(), shopName);
            }
        }

        /// <summary>
        /// 显示商品ID列表（可复制）
        /// </summary>
        private void ShowItemsList(List<long> itemIds, string shopName)
        {
            var listWindow = new Window
            {
                Title = $"商品ID列表 - {shopName}",
                Width = 500,
                Height = 600,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = Application.Current.MainWindow
            };

            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // One id per line in a read-only, wrapping text box so ids can be selected and copied
            // by hand.
            var textBox = new TextBox
            {
                IsReadOnly = true,
                TextWrapping = TextWrapping.Wrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Text = string.Join("\n", itemIds),
                Margin = new Thickness(10)
            };

            var copyButton = new Button
            {
                Content = "复制全部",
                Width = 100,
                Height = 30,
                Margin = new Thickness(10),
                HorizontalAlignment = HorizontalAlignment.Center
            };

            copyButton.Click += (s, args) =>
            {
                try
                {
                    System.Windows.Clipboard.SetText(string.Join("\n", itemIds));
                    MessageBox.Show($"已复制 {itemIds.Count} 个商品ID到剪贴板", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch
                {
                    MessageBox.Show("复制失败", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            };

            Grid.SetRow(textBox, 0);
            Grid.SetRow(copyButton, 1);
            grid.Children.Add(textBox);
            grid.Children.Add(copyButton);
            listWindow.Content = grid;

            listWindow.ShowDialog();
        }

        /// <summary>
        /// 打开授权激活窗口，关闭后刷新标题栏的授权状态
        /// </summary>
        private void LicenseStatusButton_Click(object sender, RoutedEventArgs e)
        {
            // ShowDialog blocks until the activation window closes, so the status text is
            // refreshed after any change made there.
            new ActivationWindow(App.LicenseService) { Owner = this }.ShowDialog();
            LicenseStatusButton.Content = App.LicenseService.GetLicenseStatusText();
        }

        /// <summary>
        /// Opens the auto-optimize window modally, owned by this window.
        /// </summary>
        private void OpenAutoOptimizeWindow_Click(object sender, RoutedEventArgs e)
        {
            var autoOptimizeWindow = new PelneFen.Views.AutoOptimizeWindow
            {
                Owner = this
            };
            autoOptimizeWindow.ShowDialog();
        }
        
        /// <summary>
        /// Checks there is a browser for the selected shop before fetching display plans.
        /// </summary>
        private async System.Threading.Tasks.Task TestDisplayPlanListApiAsync(string accountId, string shopName)
        {
            var browser = GetCurrentBrowser();
            if (browser == null)
            {
                MessageBox.Show("无法获取浏览器实例", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            await FetchDisplayPlanListAsync(accountId, shopName, browser);
        }

        /// <summary>
        /// Same progress-window pattern as FetchPlanListAsync, for today's display plans; the list
        /// title marks whether the data came from cache or the API.
        /// </summary>
        private async System.Threading.Tasks.Task FetchDisplayPlanListAsync(string accountId, string shopName, ChromiumWebBrowser browser)
        {
            var today = DateTime.Today;
            var progressWindow = new Window
            {
                Title = $"获取人群定向计划列表 - {shopName}",
                Width = 400,
                Height = 150,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = Application.Current.MainWindow,
                ResizeMode = ResizeMode.NoResize
            };

            var panel = new StackPanel { Margin = new Thickness(20) };
            var progressText = new TextBlock { Text = "正在准备...", FontSize = 14, Margin = new Thickness(0, 0, 0, 15) };
            var cancelButton = new Button { Content = "取消", Width = 80, Height = 28, HorizontalAlignment = HorizontalAlignment.Center };
            
            panel.Children.Add(progressText);
            panel.Children.Add(cancelButton);
            progressWindow.Content = panel;

            var cts = new System.Threading.CancellationTokenSource();
            var progress = new Progress<string>(msg => Dispatcher.Invoke(() => progressText.Text = msg));

            cancelButton.Click += (s, args) =>
            {
                cts.Cancel();
            };

            progressWindow.Loaded += async (s, args) =>
            {
                try
                {
                    var service = new DisplayPlanListApiService();
                    var result = await service.GetPlansAsync(accountId, browser, today, today, progress, cts.Token);

                    progressWindow.Close();

                    if (result.Success)
                    {
                        ShowDisplayPlansList(result.Plans, shopName, result.FromCache ? "缓存" : "API");
                    }
                    else
                    {
                        MessageBox.Show($"获取失败: {result.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                catch (Exception ex)
                {
                    progressWindow.Close();
                    MessageBox.Show($"获取失败: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            };

            progressWindow.Closed += (s, args) =>
            {
                cts.Cancel();
            };

            progressWindow.ShowDialog();
        }

        /// <summary>
        /// Offers three campaign-group fetches, one per business code, through the current browser.
        /// </summary>
        private async System.Threading.Tasks.Task TestCampaignGroupApiAsync(string accountId, string shopName)
        {
            var browser = GetCurrentBrowser();
            if (browser == null)
            {
                MessageBox.Show("无法获取浏览器实例", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // 显示选项菜单
            var contextMenu = new ContextMenu();

            var getAllGroupsItem = new MenuItem { Header = "获取全部计划组 (universalBP)" };
            getAllGroupsItem.Click += async (s, args) =>
            {
                await FetchCampaignGroupsAsync(accountId, shopName, browser, "universalBP");
            };

            var getDisplayGroupsItem = new MenuItem { Header = "获取人群定向计划组 (onebpDisplay)" };
            getDisplayGroupsItem.Click += async (s, args) =>
            {
                await FetchCampaignGroupsAsync(accountId, shopName, browser, "onebpDisplay");
            };

            var getSearchGroupsItem = new MenuItem { Header = "获取标准/智能计划组 (onebpSearch)" };
            getSearchGroupsItem.Click += async (s, args) =>
            {
                await FetchCampaignGroupsAsync(accountId, shopName, browser, "onebpSearch");
            };

            contextMenu.Items.Add(getAllGroupsItem);
            contextMenu.Items.Add(getDisplayGroupsItem);
            contextMenu.Items.Add(getSearchGroupsItem);

            // 显示菜单
            contextMenu.PlacementTarget = this;
            contextMenu.Placement = PlacementMode.Center;
            contextMenu.IsOpen = true;
        }

        /// <summary>
        /// Fetches campaign groups for one business code behind a progress window and caches them
        /// on success before showing them.
        /// </summary>
        private async System.Threading.Tasks.Task FetchCampaignGroupsAsync(string accountId, string shopName, ChromiumWebBrowser browser, string bizCode)
        {
            var progressWindow = new Window
            {
                Title = $"获取计划组列表 - {shopName}",
                Width = 400,
                Height = 150,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = Application.Current.MainWindow,
                ResizeMode = ResizeMode.NoResize
            };

            var panel = new StackPanel { Margin = new Thickness(20) };
            var progressText = new TextBlock { Text = "正在获取计划组...", FontSize = 14, Margin = new Thickness(0, 0, 0, 15) };
            var cancelButton = new Button { Content = "取消", Width = 80, Height = 28, HorizontalAlignment = HorizontalAlignment.Center };

            panel.Children.Add(progressText);
            panel.Children.Add(cancelButton);
            progressWindow.Content = panel;

            // The token is cancelled by the button or by closing the window, but it is not passed
            // to the service calls below.
            var cts = new System.Threading.CancellationTokenSource();

            cancelButton.Click += (s, args) =>
            {
                cts.Cancel();
            };

            progressWindow.Loaded += async (s, args) =>
            {
                try
                {
                    var apiService = new CampaignGroupApiService();
                    PelneFen.Models.CampaignGroupFetchResult result;

                    // "universalBP" fetches groups of every type; "onebpDisplay" selects the
                    // display type and any other code the search type.
                    if (bizCode == "universalBP")
                    {
                        result = await apiService.GetAllCampaignGroupsAsync(accountId, browser);
                    }
                    else
                    {
                        var bizType = bizCode == "onebpDisplay" ? CampaignGroupApiService.BizCodeType.OnebpDisplay : CampaignGroupApiService.BizCodeType.OnebpSearch;
                        result = await apiService.GetCampaignGroupsAsync(accountId, browser, bizType);
                    }

                    progressWindow.Close();

                    if (result.Success)
                    {
                        // Cached under the same business code string that chose the request.
                        apiService.SaveToCache(accountId, result.Groups, bizCode);
                        ShowCampaignGroupsList(result.Groups, shopName, bizCode);
                    }
                    else
                    {
                        MessageBox.Show($"获取失败: {result.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                catch (Exception ex)
                {
                    progressWindow.Close();
                    MessageBox.Show($"获取失败: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            };

            progressWindow.Closed += (s, args) =>
            {
                cts.Cancel();
            };

            progressWindow.ShowDialog();
        }

        /// <summary>
        /// Modal read-only grid; the name column takes the space the two fixed-width columns leave.
        /// </summary>
        private void ShowCampaignGroupsList(List<PelneFen.Models.CampaignGroupInfo> groups, string shopName, string bizCode)
        {
            var listWindow = new Window
            {
                Title = $"计划组列表 - {shopName} ({bizCode})",
                Width = 600,
                Height = 400,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = Application.Current.MainWindow
            };

            var dataGrid = new DataGrid
            {
                AutoGenerateColumns = false,
                IsReadOnly = true,
                ItemsSource = groups
            };

            dataGrid.Columns.Add(new DataGridTextColumn { Header = "计划组ID", Binding = new Binding("CampaignGroupId"), Width = 100 });
            dataGrid.Columns.Add(new DataGridTextColumn { Header = "计划组名称", Binding = new Binding("CampaignGroupName"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
            dataGrid.Columns.Add(new DataGridTextColumn { Header = "类型", Binding = new Binding("BizCodeDescription"), Width = 100 });

            listWindow.Content = dataGrid;
            listWindow.ShowDialog();
        }

        /// <summary>
        /// Builds a menu of delivery-template tests; each entry calls the service with the search
        /// business code, and the time-template entries choose between discount and time-slot
        /// configuration.
        /// </summary>
        private async System.Threading.Tasks.Task TestDeliveryTemplateApiAsync(string accountId, string shopName)
        {
            var browser = GetCurrentBrowser();
            if (browser == null)
            {
                MessageBox.Show("无法获取浏览器实例", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            var contextMenu = new ContextMenu();

            // 投放地域模板子菜单
            var areaTemplateItem = new MenuItem { Header = "获取投放地域模板" };
            areaTemplateItem.Click += async (s, args) => await FetchAreaTemplatesAsync(accountId, shopName, browser);
            contextMenu.Items.Add(areaTemplateItem);

            var allAreasItem = new MenuItem { Header = "获取全部地区配置" };
            allAreasItem.Click += async (s, args) => await FetchAllAreasAsync(accountId, shopName, browser);
            contextMenu.Items.Add(allAreasItem);

            // 推荐投放地域子菜单
            var suggestAreaItem = new MenuItem { Header = "获取推荐投放地域" };
            suggestAreaItem.Click += async (s, args) => await FetchSuggestAreaTemplatesAsync(accountId, shopName, browser);
            contextMenu.Items.Add(suggestAreaItem);

            contextMenu.Items.Add(new Separator());

            // 投放时间模板子菜单（二级菜单）
            var timeTemplateMenu = new MenuItem { Header = "获取投放时间模板" };
            
            var stdPlanItem = new MenuItem { Header = "标准计划（分时折扣）" };
            stdPlanItem.Click += async (s, args) => await FetchTimeTemplatesAsync(accountId, shopName, browser, PelneFen.Services.DeliveryTemplateService.TimeConfigType.Discount);
            
            var smartPlanItem = new MenuItem { Header = "智能计划（投放时段）" };
            smartPlanItem.Click += async (s, args) => await FetchTimeTemplatesAsync(accountId, shopName, browser, PelneFen.Services.DeliveryTemplateService.TimeConfigType.Time);
            
            timeTemplateMenu.Items.Add(stdPlanItem);
            timeTemplateMenu.Items.Add(smartPlanItem);
            contextMenu.Items.Add(timeTemplateMenu);

            // 推荐投放时间子菜单（二级菜单）
            var suggestTimeMenu = new MenuItem { Header = "获取推荐投放时间" };
            
            var suggestStdItem = new MenuItem { Header = "标准计划（分时折扣）" };
            suggestStdItem.Click += async (s, args) => await FetchSuggestTimeTemplatesAsync(accountId, shopName, browser, PelneFen.Services.DeliveryTemplateService.TimeConfigType.Discount);
            
            var suggestSmartItem = new MenuItem { Header = "智能计划（投放时段）" };
            suggestSmartItem.Click += async (s, args) => await FetchSuggestTimeTemplatesAsync(accountId, shopName, browser, PelneFen.Services.DeliveryTemplateService.TimeConfigType.Time);
            
            suggestTimeMenu.Items.Add(suggestStdItem);
            suggestTimeMenu.Items.Add(suggestSmartItem);
            contextMenu.Items.Add(suggestTimeMenu);

            contextMenu.PlacementTarget = this;
            contextMenu.Placement = PlacementMode.Center;
            contextMenu.IsOpen = true;
        }

        /// <summary>
        /// Fetches area templates and shows them in a modal grid; no progress window is shown while
        /// waiting.
        /// </summary>
        private async Task FetchAreaTemplatesAsync(string accountId, string shopName, ChromiumWebBrowser browser)
        {
            var apiService = new PelneFen.Services.DeliveryTemplateService();
            var result = await apiService.GetAreaTemplatesAsync(accountId, browser, PelneFen.Services.DeliveryTemplateService.BizCodeType.OnebpSearch);

            if (result.Success)
            {
                var listWindow = new Window
                {
                    Title = $"投放地域模板 - {shopName}",
                    Width = 600,
                    Height = 400,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Owner = Application.Current.MainWindow
                };

                var dataGrid = new DataGrid
                {
                    AutoGenerateColumns = false,
                    IsReadOnly = true,
                    ItemsSource = result.Data
                };

                dataGrid.Columns.Add(new DataGridTextColumn { Header = "模板ID", Binding = new Binding("TemplateId"), Width = 100 });
                dataGrid.Columns.Add(new DataGridTextColumn { Header = "模板名称", Binding = new Binding("TemplateName"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
                dataGrid.Columns.Add(new DataGridTextColumn { Header = "地域数量", Binding = new Binding("TemplateValue"), Width = 80 });

                listWindow.Content = dataGrid;
                listWindow.ShowDialog();
            }
            else
            {
                MessageBox.Show($"获取失败: {result.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Summarises the area configuration: the first 10 provinces with their city counts and a
        /// line for the rest, e.g. 34 provinces list 10 and report 24 more.
        /// </summary>
        private async Task FetchAllAreasAsync(string accountId, string shopName, ChromiumWebBrowser browser)
        {
            var apiService = new PelneFen.Services.DeliveryTemplateService();
            var result = await apiService.GetAllAreasAsync(accountId, browser, PelneFen.Services.DeliveryTemplateService.BizCodeType.OnebpSearch);

            if (result.Success)
            {
                var message = new System.Text.StringBuilder();
                message.AppendLine($"共 {result.Data.Count} 个省级行政区");
                
                foreach (var province in result.Data.Take(10))
                {
                    // A province without a city list counts as zero cities.
                    var cityCount = province.Cities?.Count ?? 0;
                    message.AppendLine($"  {province.Name} (ID: {province.Id}) - {cityCount} 个城市");
                }
                
                if (result.Data.Count > 10)
                {
                    message.AppendLine($"  ... 还有 {result.Data.Count - 10} 个省份");
                }
                
                MessageBox.Show(message.ToString(), $"全部地区配置 - {shopName}", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                MessageBox.Show($"获取失败: {result.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Summarises recommended area templates for the first 3 categories, with a line counting
        /// the rest.
        /// </summary>
        private async Task FetchSuggestAreaTemplatesAsync(string accountId, string shopName, ChromiumWebBrowser browser)
        {
            var apiService = new PelneFen.Services.DeliveryTemplateService();
            var result = await apiService.GetSuggestAreaTemplatesAsync(accountId, browser, PelneFen.Services.DeliveryTemplateService.BizCodeType.OnebpSearch);

            if (result.Success)
            {
                var message = new System.Text.StringBuilder();
                message.AppendLine($"共 {result.Data.Count} 个类目的推荐地域模板\n");
                
                foreach (var category in result.Data.Take(3))
                {
                    message.AppendLine($"【{category.CateName}】");
                    foreach (var template in category.Templates)
                    {
                        // The area count comes from the ids the template lists.
                        var areaCount = template.GetAreaIds().Count;
                        message.AppendLine($"  {template.TemplateName} ({template.RecType}) - {areaCount} 个地域");
                    }
                    message.AppendLine();
                }
                
                if (result.Data.Count > 3)
                {
                    message.AppendLine($"... 还有 {result.Data.Count - 3} 个类目");
                }
                
                MessageBox.Show(message.ToString(), $"推荐投放地域 - {shopName}", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                MessageBox.Show($"获取失败: {result.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Fetches time templates for the chosen configuration and shows them in a modal grid
        /// titled with its readable name.
        /// </summary>
        private async Task FetchTimeTemplatesAsync(string accountId, string shopName, ChromiumWebBrowser browser, PelneFen.Services.DeliveryTemplateService.TimeConfigType timeConfigType)
        {
            var configName = timeConfigType == PelneFen.Services.DeliveryTemplateService.TimeConfigType.Discount ? "标准计划（分时折扣）" : "智能计划（投放时段）";
            var apiService = new PelneFen.Services.DeliveryTemplateService();
            var result = await apiService.GetTimeTemplatesAsync(accountId, browser, PelneFen.Services.DeliveryTemplateService.BizCodeType.OnebpSearch, timeConfigType);

            if (result.Success)
            {
                var listWindow = new Window
                {
                    Title = $"投放时间模板 - {shopName} - {configName}",
                    Width = 600,
                    Height = 400,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Owner = Application.Current.MainWindow
                };

                var dataGrid = new DataGrid
                {
                    AutoGenerateColumns = false,
                    IsReadOnly = true,
                    ItemsSource = result.Data
                };

                dataGrid.Columns.Add(new DataGridTextColumn { Header = "模板ID", Binding = new Binding("TemplateId"), Width = 100 });
                dataGrid.Columns.Add(new DataGridTextColumn { Header = "模板名称", Binding = new Binding("TemplateName"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });

                listWindow.Content = dataGrid;
                listWindow.ShowDialog();
            }
            else
            {
                MessageBox.Show($"获取失败: {result.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Lists every category of recommended time templates and all templates in each, with no
        /// cap on length.
        /// </summary>
        private async Task FetchSuggestTimeTemplatesAsync(string accountId, string shopName, ChromiumWebBrowser browser, PelneFen.Services.DeliveryTemplateService.TimeConfigType timeConfigType)
        {
            var configName = timeConfigType == PelneFen.Services.DeliveryTemplateService.TimeConfigType.Discount ? "标准计划（分时折扣）" : "智能计划（投放时段）";
            var apiService = new PelneFen.Services.DeliveryTemplateService();
            var result = await apiService.GetSuggestTimeTemplatesAsync(accountId, browser, PelneFen.Services.DeliveryTemplateService.BizCodeType.OnebpSearch, timeConfigType);

            if (result.Success)
            {
                var message = new System.Text.StringBuilder();
                message.AppendLine($"共 {result.Data.Count} 个类目的推荐时间模板 ({configName})\n");
                
                foreach (var category in result.Data)
                {
                    message.AppendLine($"【{category.CateName}】- {category.Templates.Count} 个模板");
                    foreach (var template in category.Templates)
                    {
                        message.AppendLine($"  • {template.TemplateName} ({template.RecType})");
                    }
                    message.AppendLine();
                }
                
                MessageBox.Show(message.ToString(), $"推荐投放时间 - {shopName}", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                MessageBox.Show($"获取失败: {result.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        
        /// <summary>
        /// 显示人群定向计划列表
        /// </summary>
        private void ShowDisplayPlansList(List<DisplayPlanData> plans, string shopName, string source)
        {
            // Like ShowPlansList but for display plans, and shown with Show rather than
            // ShowDialog, so the window stays open without blocking the main window.
            var listWindow = new Window
            {
                Title = $"人群定向计划列表 - {shopName} ({source}) - {plans.Count}条",
                Width = 1200,
                Height = 600,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = Application.Current.MainWindow
            };

            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var dataGrid = new DataGrid
            {
                AutoGenerateColumns = false,
                IsReadOnly = true,
                Margin = new Thickness(10),
                ItemsSource = plans,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto
            };

            // 添加列
            dataGrid.Columns.Add(new DataGridTextColumn { Header = "计划ID", Binding = new Binding("PlanId"), Width = 90 });
            dataGrid.Columns.Add(new DataGridTextColumn { Header = "状态", Binding = new Binding("Status"), Width = 50 });
            dataGrid.Columns.Add(new DataGridTextColumn { Header = "计划名称", Binding = new Binding("PlanName"), Width = 180 });
            dataGrid.Columns.Add(new DataGridTextColumn { Header = "计划组", Binding = new Binding("GroupName"), Width = 100 });
            dataGrid.Columns.Add(new DataGridTextColumn { Header = "主体", Binding = new Binding("Subject"), Width = 80 });
            dataGrid.Columns.Add(new DataGridTextColumn { Header = "推广目标", Binding = new Binding("OptimizeTarget"), Width = 80 });
            dataGrid.Columns.Add(new DataGridTextColumn { Header = "预算", Binding = new Binding("Budget"), Width = 60 });
            dataGrid.Columns.Add(new DataGridTextColumn { Header = "分时折扣", Binding = new Binding("TimeDiscount"), Width = 60 });
            dataGrid.Columns.Add(new DataGridTextColumn { Header = "出价方式", Binding = new Binding("BidType"), Width = 140 });
            dataGrid.Columns.Add(new DataGridTextColumn { Header = "投放日期", Binding = new Binding("LaunchDate"), Width = 120 });
            dataGrid.Columns.Add(new DataGridTextColumn { Header = "展现", Binding = new Binding("Impressions"), Width = 70 });
            dataGrid.Columns.Add(new DataGridTextColumn { Header = "点击", Binding = new Binding("Clicks"), Width = 60 });
            dataGrid.Columns.Add(new DataGridTextColumn { Header = "花费", Binding = new Binding("Cost"), Width = 60 });
            dataGrid.Columns.Add(new DataGridTextColumn { Header = "投产比", Binding = new Binding("ROI"), Width = 50 });
            dataGrid.Columns.Add(new DataGridTextColumn { Header = "点击率", Binding = new Binding("Ctr"), Width = 60 });
            dataGrid.Columns.Add(new DataGridTextColumn { Header = "CPC", Binding = new Binding("Cpc"), Width = 60 });
            dataGrid.Columns.Add(new DataGridTextColumn { Header = "CPM", Binding = new Binding("CPM"), Width = 60 });
            dataGrid.Columns.Add(new DataGridTextColumn { Header = "成交笔数", Binding = new Binding("Orders"), Width = 70 });
            dataGrid.Columns.Add(new DataGridTextColumn { Header = "成交金额", Binding = new Binding("GMV"), Width = 70 });
            dataGrid.Columns.Add(new DataGridTextColumn { Header = "转化率", Binding = new Binding("CVR"), Width = 60 });
            dataGrid.Columns.Add(new DataGridTextColumn { Header = "加购数", Binding = new Binding("CartCount"), Width = 60 });
            dataGrid.Columns.Add(new DataGridTextColumn { Header = "加购率", Binding = new Binding("CartRate"), Width = 60 });
            dataGrid.Columns.Add(new DataGridTextColumn { Header = "宝贝收藏", Binding = new Binding("FavoriteCount"), Width = 70 });
            dataGrid.Columns.Add(new DataGridTextColumn { Header = "店铺收藏", Binding = new Binding("ShopFavoriteCount"), Width = 70 });
            dataGrid.Columns.Add(new DataGridTextColumn { Header = "总收藏", Binding = new Binding("TotalFavorite"), Width = 60 });

            // 导出按钮
            var exportButton = new Button
            {
                Content = "导出到JSON",
                Width = 100,
                Height = 30,
                Margin = new Thickness(10),
                HorizontalAlignment = HorizontalAlignment.Center
            };

            exportButton.Click += (s, args) =>
            {
                try
                {
                    var json = JsonSerializer.Serialize(plans, new JsonSerializerOptions { WriteIndented = true });
                    System.Windows.Clipboard.SetText(json);
                    MessageBox.Show($"已复制 {plans.Count} 条数据到剪贴板", "成功", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"复制失败: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            };

            grid.Children.Add(dataGrid);
            Grid.SetRow(dataGrid, 0);
            grid.Children.Add(exportButton);
            Grid.SetRow(exportButton, 1);
            listWindow.Content = grid;
            listWindow.Show();
        }
    }
}
