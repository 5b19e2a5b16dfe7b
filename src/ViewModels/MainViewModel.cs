/*
 * Drives the main window. It keeps a list of shop tabs, with a home tab inserted first, and turns
 * overview data fetched through a browser into display strings on each tab's cards. After a shop's
 * cards change, the home cards are rebuilt by parsing every shop tab's card strings back into
 * numbers and summing them. The same strings are copied into HomeShopDataList rows, which pass
 * through the shop, cost, impressions and column filters into FilteredShopDataList; the Summary
 * properties are then computed from those filtered rows. The window, browsers and dialogs are
 * reached through Application.Current.MainWindow.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelneFen.Models;
using PelneFen.Services;

namespace PelneFen.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Each service is created once in the constructor. The account service is passed to
    /// AddAccountDialog and the log service to LogWindow, so those dialogs work on these same
    /// instances.
    /// </summary>
    private readonly AccountService _accountService;
    private readonly OperationLogService _operationLogService;
    private readonly DataCacheService _dataCacheService;
    private readonly OverviewDataService _overviewDataService;

    /// <summary>
    /// Changing the selection raises notifications for CanRefresh and the two Current properties,
    /// because all three read through SelectedTab.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanRefresh))]
    [NotifyPropertyChangedFor(nameof(CurrentOverviewCards))]
    [NotifyPropertyChangedFor(nameof(CurrentLastRefreshText))]
    private TabItemModel? _selectedTab;

    /// <summary>
    /// Passed to every overview data request, and pushed to the plan list views by
    /// ToggleDebugWindows.
    /// </summary>
    [ObservableProperty]
    private bool _showDebugWindows = false;

    /// <summary>
    /// After CreateHomeTab runs, index 0 holds the home tab. Every other entry is the tab of one
    /// opened account, found by its AccountId.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<TabItemModel> _shopTabs = new();

    /// <summary>
    /// Refilled from the account service by LoadAccounts. HasNoAccounts is computed from this list.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<Account> _accounts = new();

    [ObservableProperty]
    private Account? _selectedAccount;

    /// <summary>
    /// True only while Refresh runs. It stops a second refresh from starting while the first is
    /// still awaiting.
    /// </summary>
    [ObservableProperty]
    private bool _isRefreshing;

    // 标记首页数据是否已准备好开始刷新
    private bool _isReadyForRefresh = false;

    // 标记侧边栏是否显示
    [ObservableProperty]
    private bool _isAccountManagerVisible = true;

    [ObservableProperty]
    private string _windowTitle = "云帆淘宝直通车智能群控";

    /// <summary>
    /// The services are built before Initialize, because LoadAccounts uses the account service
    /// straight away.
    /// </summary>
    public MainViewModel()
    {
        _accountService = new AccountService();
        _operationLogService = new OperationLogService();
        _dataCacheService = new DataCacheService();
        _overviewDataService = new OverviewDataService();

        Initialize();
    }

    /// <summary>
    /// Computed from Accounts, so it raises no notification of its own. LoadAccounts raises it
    /// after refilling the list.
    /// </summary>
    public bool HasNoAccounts => !Accounts.Any();

    // 计算属性 - 刷新按钮状态
    public bool CanRefresh => !IsRefreshing && SelectedTab != null && _isReadyForRefresh;

    // 设置数据是否已准备好开始刷新的方法
    public void SetReadyForRefresh(bool isReady)
    {
        // Notifies only on an actual change, so reporting the same readiness again does not raise
        // CanRefresh.
        if (_isReadyForRefresh != isReady)
        {
            _isReadyForRefresh = isReady;
            OnPropertyChanged(nameof(CanRefresh));
        }
    }

    // 当前选中店铺的概览数据
    public ObservableCollection<OverviewCard> CurrentOverviewCards =>
        SelectedTab?.OverviewCards ?? new ObservableCollection<OverviewCard>();

    /// <summary>
    /// Falls back to the not-refreshed label when no tab is selected. A tab's LastRefreshText can
    /// change while SelectedTab stays the same, so UpdateOverviewCards raises this notification
    /// itself.
    /// </summary>
    public string CurrentLastRefreshText =>
        SelectedTab?.LastRefreshText ?? "未刷新";

    /// <summary>
    /// 更新概览卡片数据
    /// </summary>
    /// <param name="data">概览数据</param>
    /// <param name="targetAccountId">目标账号ID（用于异步刷新时指定账号），为null时使用当前选中的tab</param>
    private void UpdateOverviewCards(OverviewData? data, string? targetAccountId = null)
    {
        // Every call appends synchronous trace lines to data_debug.log in the application base
        // directory.
        var logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data_debug.log");
        File.AppendAllText(logPath, $"[{DateTime.Now:HH:mm:ss}] UpdateOverviewCards: data={(data != null ? "有数据" : "null")}, targetAccountId={targetAccountId}\n");

        TabItemModel? targetTab = null;
        // A non-null account ID targets that shop's tab even when another tab is selected, so
        // background refreshes land in the right shop. If no tab has that ID, nothing changes and
        // the home aggregation is skipped.
        if (targetAccountId != null)
        {
            targetTab = ShopTabs.FirstOrDefault(t => t.AccountId == targetAccountId);
            if (targetTab == null)
            {
                File.AppendAllText(logPath, $"[{DateTime.Now:HH:mm:ss}] 未找到目标店铺: {targetAccountId}\n");
                return;
            }
        }
        else
        {
            targetTab = SelectedTab;
        }

        if (targetTab == null) return;

        var cards = targetTab.OverviewCards;
        // Null data resets every card of the target tab to the placeholder and marks the tab as
        // not refreshed. It returns before the home tab is re-aggregated.
        if (data == null)
        {
            foreach (var card in cards)
            {
                card.Value = "--";
            }
            targetTab.LastRefreshText = "未刷新";
            return;
        }

        File.AppendAllText(logPath, $"[{DateTime.Now:HH:mm:ss}] 数据详情: Balance={data.AccountBalance}, Cost={data.Cost}, Clicks={data.Clicks}, Impressions={data.Impressions}\n");

        // Maps card keys to the data's preformatted strings. A card whose key is missing from this
        // map keeps its previous value.
        var valueMap = new Dictionary<string, string>
        {
            { "AccountBalance", data.FormattedAccountBalance },
            { "Cost", data.FormattedCost },
            { "PromotionSales", data.FormattedPromotionSales },
            { "PromotionProfit", data.FormattedPromotionProfit },
            { "Impressions", data.FormattedImpressions },
            { "Clicks", data.FormattedClicks },
            { "CartCount", data.FormattedCartCount },
            { "TransactionCount", data.FormattedTransactionCount },
            { "Ctr", data.FormattedCtr },
            { "FavoriteCount", data.FormattedFavoriteCount },
            { "FavoriteCartRate", data.FormattedFavoriteCartRate },
            { "ConversionRate", data.FormattedConversionRate },
            { "ROI", data.FormattedROI }
        };

        // Counts the cards that got a real value rather than a placeholder. The count is only
        // written to the trace log.
        int updatedCount = 0;
        foreach (var card in cards)
        {
            if (valueMap.TryGetValue(card.Key, out var value))
            {
                card.Value = value;
                if (value != "--" && value != "¥--") updatedCount++;
            }
        }

        File.AppendAllText(logPath, $"[{DateTime.Now:HH:mm:ss}] 更新了 {updatedCount} 个卡片\n");
        targetTab.LastRefreshText = $"上次刷新：{data.CacheAgeText}";
        // The Current getter reads LastRefreshText from the selected tab, so the view needs a
        // notification only when the target is that tab.
        if (SelectedTab == targetTab)
        {
            OnPropertyChanged(nameof(CurrentLastRefreshText));
        }

        // 更新个人概览卡片（聚合所有店铺数据）
        UpdateHomeOverviewCards();
    }

    /// <summary>
    /// 更新主页概览卡片（聚合所有店铺数据）
    /// </summary>
    private void UpdateHomeOverviewCards()
    {
        // Rebuilds the home cards from the shop tabs' display strings, not from raw data, so a tab
        // whose cards were reset to placeholders adds nothing. Returns at once if no home tab
        // exists.
        var homeTab = ShopTabs.FirstOrDefault(t => t.IsHomeTab);
        if (homeTab == null) return;

        // 遍历所有店铺TAB，聚合数据
        decimal totalCost = 0;
        decimal totalPromotionSales = 0;
        decimal totalPromotionProfit = 0;
        long totalImpressions = 0;
        int totalClicks = 0;
        int totalCartCount = 0;
        int totalFavoriteCount = 0;
        int totalTransactionCount = 0;
        // Counts only the shops whose Cost card parsed, and feeds the home status text. A shop
        // that has other values but no cost still adds to those totals, yet is not counted here.
        int shopCount = 0;

        foreach (var tab in ShopTabs.Where(t => !t.IsHomeTab))
        {
            // 从店铺TAB获取数据
            var costCard = tab.OverviewCards.FirstOrDefault(c => c.Key == "Cost");
            var promSalesCard = tab.OverviewCards.FirstOrDefault(c => c.Key == "PromotionSales");
            var promProfitCard = tab.OverviewCards.FirstOrDefault(c => c.Key == "PromotionProfit");
            var impCard = tab.OverviewCards.FirstOrDefault(c => c.Key == "Impressions");
            var clickCard = tab.OverviewCards.FirstOrDefault(c => c.Key == "Clicks");
            var cartCard = tab.OverviewCards.FirstOrDefault(c => c.Key == "CartCount");
            var favCard = tab.OverviewCards.FirstOrDefault(c => c.Key == "FavoriteCount");
            var transCard = tab.OverviewCards.FirstOrDefault(c => c.Key == "TransactionCount");

            // TryParseValue strips the currency sign, thousands separators, the unit suffix and
            // percent signs, so '¥1,234.50' adds 1234.50. Placeholders fail to parse and are
            // skipped.
            if (TryParseValue(costCard?.Value, out var c))
            {
                totalCost += c;
                shopCount++;
            }
            if (TryParseValue(promSalesCard?.Value, out var ps)) totalPromotionSales += ps;
            if (TryParseValue(promProfitCard?.Value, out var pp)) totalPromotionProfit += pp;
            if (TryParseLongValue(impCard?.Value, out var imp)) totalImpressions += imp;
            if (TryParseIntValue(clickCard?.Value, out var cl)) totalClicks += cl;
            if (TryParseIntValue(cartCard?.Value, out var cart)) totalCartCount += cart;
            if (TryParseIntValue(favCard?.Value, out var fav)) totalFavoriteCount += fav;
            if (TryParseIntValue(transCard?.Value, out var trans)) totalTransactionCount += trans;
        }

        // 计算比率
        decimal totalCtr = totalImpressions > 0 ? Math.Round((decimal)totalClicks / totalImpressions * 100, 2) : 0;
        // Ratios are recomputed from the summed counts, not averaged across shops. For example, 50
        // clicks over 2000 impressions gives 50 / 2000 * 100 = 2.50 percent, and 3 favorites plus
        // 7 cart adds over those 50 clicks give 20.00 percent. A zero denominator gives 0, which
        // is shown as a placeholder.
        decimal totalFavoriteCartRate = totalClicks > 0 ? Math.Round((decimal)(totalFavoriteCount + totalCartCount) / totalClicks * 100, 2) : 0;
        decimal totalConversionRate = totalClicks > 0 ? Math.Round((decimal)totalTransactionCount / totalClicks * 100, 2) : 0;
        // ROI is sales divided by cost as a plain multiple: 300 in sales over 120 in cost rounds
        // to 2.50.
        decimal totalROI = totalCost > 0 ? Math.Round(totalPromotionSales / totalCost, 2) : 0;

        // 更新首页卡片
        var cards = homeTab.OverviewCards;
        // A zero total shows a placeholder, so a real zero looks the same as missing data.
        UpdateCardValue(cards, "Cost", totalCost > 0 ? $"¥{totalCost:N2}" : "¥--");
        UpdateCardValue(cards, "PromotionSales", totalPromotionSales > 0 ? $"¥{totalPromotionSales:N2}" : "¥--");
        // Profit is tested for non-zero rather than positive, so a net loss still shows as a
        // negative amount.
        UpdateCardValue(cards, "PromotionProfit", totalPromotionProfit != 0 ? $"¥{totalPromotionProfit:N2}" : "¥--");
        UpdateCardValue(cards, "Impressions", totalImpressions > 0 ? $"{totalImpressions:N0}" : "--");
        UpdateCardValue(cards, "Clicks", totalClicks > 0 ? $"{totalClicks:N0}" : "--");
        UpdateCardValue(cards, "CartCount", totalCartCount > 0 ? $"{totalCartCount:N0}" : "--");
        UpdateCardValue(cards, "TransactionCount", totalTransactionCount > 0 ? $"{totalTransactionCount:N0}" : "--");
        UpdateCardValue(cards, "Ctr", totalCtr > 0 ? $"{totalCtr:N2}%" : "--%");
        UpdateCardValue(cards, "FavoriteCount", totalFavoriteCount > 0 ? $"{totalFavoriteCount:N0}" : "--");
        UpdateCardValue(cards, "FavoriteCartRate", totalFavoriteCartRate > 0 ? $"{totalFavoriteCartRate:N2}%" : "--%");
        UpdateCardValue(cards, "ConversionRate", totalConversionRate > 0 ? $"{totalConversionRate:N2}%" : "--%");
        UpdateCardValue(cards, "ROI", totalROI > 0 ? $"{totalROI:N2}" : "--");
        UpdateCardValue(cards, "AccountBalance", "--"); // 账户余额不聚合

        // 更新时间
        homeTab.LastRefreshText = shopCount > 0 ? $"已聚合 {shopCount} 个店铺数据" : "暂无店铺数据";

        // 同时更新店铺数据列表
        UpdateHomeShopDataList();
    }

    /// <summary>
    /// 更新店铺数据列表（供汇总表格显示）
    /// </summary>
    private void UpdateHomeShopDataList()
    {
        // The rows are rebuilt from scratch on every call: one row per non-home tab, in tab order,
        // holding the card strings copied unchanged.
        HomeShopDataList.Clear();

        foreach (var tab in ShopTabs.Where(t => !t.IsHomeTab))
        {
            var shopData = new HomeShopData
            {
                AccountId = tab.AccountId,
                ShopName = tab.ShopName
            };

            foreach (var card in tab.OverviewCards)
            {
                // Cards with keys outside this list are ignored. A row field whose card is missing
                // keeps whatever HomeShopData initializes it to.
                switch (card.Key)
                {
                    case "AccountBalance": shopData.AccountBalance = card.Value; break;
                    case "Cost": shopData.Cost = card.Value; break;
                    case "PromotionSales": shopData.PromotionSales = card.Value; break;
                    case "PromotionProfit": shopData.PromotionProfit = card.Value; break;
                    case "Impressions": shopData.Impressions = card.Value; break;
                    case "Clicks": shopData.Clicks = card.Value; break;
                    case "CartCount": shopData.CartCount = card.Value; break;
                    case "TransactionCount": shopData.TransactionCount = card.Value; break;
                    case "Ctr": shopData.Ctr = card.Value; break;
                    case "FavoriteCount": shopData.FavoriteCount = card.Value; break;
                    case "FavoriteCartRate": shopData.FavoriteCartRate = card.Value; break;
                    case "ConversionRate": shopData.ConversionRate = card.Value; break;
                    case "ROI": shopData.ROI = card.Value; break;
                }
            }

            HomeShopDataList.Add(shopData);
        }

        // 更新筛选项列表
        UpdateShopFilterItems();

        // 应用筛选
        ApplyFilter();
    }

    /// <summary>
    /// 更新店铺筛选项列表
    /// </summary>
    private void UpdateShopFilterItems()
    {
        // 保存当前选中状态
        var selectedStates = ShopFilterItems.ToDictionary(i => i.AccountId, i => i.IsSelected);

        // The previous selections were captured above, keyed by AccountId, before the list is
        // cleared. A shop therefore keeps its checkbox state across rebuilds, and a newly added
        // shop starts selected. Two old items with the same AccountId would make ToDictionary
        // throw.
        ShopFilterItems.Clear();

        // When there are no shop rows the list stays empty, and AllShopsSelected becomes true,
        // because All over no items is true.
        foreach (var shop in HomeShopDataList)
        {
            var item = new ShopFilterItem
            {
                AccountId = shop.AccountId,
                ShopName = shop.ShopName,
                IsSelected = selectedStates.TryGetValue(shop.AccountId, out var selected) ? selected : true
            };
            ShopFilterItems.Add(item);
        }

        // 更新全选状态
        AllShopsSelected = ShopFilterItems.All(i => i.IsSelected);
    }

    /// <summary>
    /// 应用筛选条件
    /// </summary>
    [RelayCommand]
    private void ApplyFilter()
    {
        // The RelayCommand attribute exposes this as a command. It only forwards to
        // ApplyColumnFilters.
        ApplyColumnFilters();
    }

    /// <summary>
    /// 清除筛选条件
    /// </summary>
    [RelayCommand]
    private void ClearFilter()
    {
        // 清除花费、展现量筛选条件
        FilterCostMin = string.Empty;
        FilterCostMax = string.Empty;
        FilterImpressionsMin = string.Empty;
        FilterImpressionsMax = string.Empty;

        // 全选店铺
        foreach (var item in ShopFilterItems)
        {
            // Reselecting every shop item clears the shop filter. The column filters are then
            // dropped entirely, and the rows are filtered again.
            item.IsSelected = true;
        }
        AllShopsSelected = true;

        // 清除列筛选
        _columnFilters.Clear();

        ApplyFilter();
    }

    /// <summary>
    /// 检查列是否有活动的筛选
    /// </summary>
    public bool HasColumnFilter(string columnName)
    {
        // A column that has a stored entry but no active criteria reports false.
        return _columnFilters.TryGetValue(columnName, out var filter) && filter.HasFilter;
    }

    /// <summary>
    /// 获取有活动筛选的列
    /// </summary>
    public HashSet<string> GetActiveFilterColumns()
    {
        return _columnFilters.Where(f => f.Value.HasFilter).Select(f => f.Key).ToHashSet();
    }

    /// <summary>
    /// 获取或创建列筛选信息
    /// </summary>
    public ColumnFilterInfo GetOrCreateColumnFilterInfo(string columnName, bool isNumericColumn)
    {
        // Creates and stores a filter on first request, so the caller can edit the returned
        // instance directly. IsNumericColumn is set only at creation; a later call with a
        // different flag gets the existing entry.
        if (!_columnFilters.TryGetValue(columnName, out var filter))
        {
            filter = new ColumnFilterInfo
            {
                ColumnName = columnName,
                IsNumericColumn = isNumericColumn
            };
            _columnFilters[columnName] = filter;
        }
        return filter;
    }

    /// <summary>
    /// 设置列筛选信息
    /// </summary>
    public void SetColumnFilter(string columnName, ColumnFilterInfo filterInfo)
    {
        // Replaces any filter stored for the column. Nothing is filtered again until
        // ApplyColumnFilters is called.
        _columnFilters[columnName] = filterInfo;
    }

    /// <summary>
    /// 清除列筛选
    /// </summary>
    public void ClearColumnFilter(string columnName)
    {
        // Like the other column filter setters, this does not refresh the table.
        _columnFilters.Remove(columnName);
    }

    /// <summary>
    /// 清除所有列筛选
    /// </summary>
    public void ClearAllColumnFilters()
    {
        _columnFilters.Clear();
    }

    /// <summary>
    /// 刷新汇总数据（供MainWindow调用）
    /// </summary>
    public void RefreshHomeData()
    {
        // Rebuilds the home cards too; UpdateHomeOverviewCards also rebuilds the rows.
        UpdateHomeOverviewCards();
        ApplyColumnFilters();
    }

    /// <summary>
    /// 应用列筛选
    /// </summary>
    public void ApplyColumnFilters()
    {
        // 获取选中的店铺ID
        var selectedShopIds = ShopFilterItems
            .Where(i => i.IsSelected)
            .Select(i => i.AccountId)
            .ToHashSet();

        // 筛选数据
        var filtered = HomeShopDataList.Where(shop => selectedShopIds.Contains(shop.AccountId));

        // 应用花费、展现量筛选条件
        if (!string.IsNullOrEmpty(FilterCostMin) || !string.IsNullOrEmpty(FilterCostMax))
        {
            // Cost strings lose the currency sign and separators, and a placeholder becomes 0. So
            // '¥--' counts as a cost of 0 and is dropped by a minimum of 100. A bound that is not
            // a number makes its check false and excludes every row, while a cost that does not
            // parse keeps its row.
            filtered = filtered.Where(shop =>
            {
                if (decimal.TryParse(shop.Cost.Replace("¥", "").Replace(",", "").Replace("--", "0"), out var cost))
                {
                    var minOk = string.IsNullOrEmpty(FilterCostMin) || (decimal.TryParse(FilterCostMin, out var min) && cost >= min);
                    var maxOk = string.IsNullOrEmpty(FilterCostMax) || (decimal.TryParse(FilterCostMax, out var max) && cost <= max);
                    return minOk && maxOk;
                }
                return true;
            });
        }

        if (!string.IsNullOrEmpty(FilterImpressionsMin) || !string.IsNullOrEmpty(FilterImpressionsMax))
        {
            // Same rules for impressions, parsed as a whole number: '12,345' becomes 12345, and a
            // placeholder counts as 0.
            filtered = filtered.Where(shop =>
            {
                if (long.TryParse(shop.Impressions.Replace(",", "").Replace("--", "0"), out var impressions))
                {
                    var minOk = string.IsNullOrEmpty(FilterImpressionsMin) || (long.TryParse(FilterImpressionsMin, out var min) && impressions >= min);
                    var maxOk = string.IsNullOrEmpty(FilterImpressionsMax) || (long.TryParse(FilterImpressionsMax, out var max) && impressions <= max);
                    return minOk && maxOk;
                }
                return true;
            });
        }

        // 应用列筛选
        var result = filtered.ToList();
        // Column filters run only when at least one is active, and a row must then pass every
        // stored filter.
        if (_columnFilters.Values.Any(f => f.HasFilter))
        {
            result = result.Where(shop => PassesColumnFilters(shop)).ToList();
        }

        // The filtered collection is cleared and refilled in place, so bindings keep the same
        // instance. The summary is computed from these visible rows only.
        FilteredShopDataList.Clear();
        foreach (var shop in result)
        {
            FilteredShopDataList.Add(shop);
        }

        // 更新汇总
        UpdateSummary(FilteredShopDataList.ToList());
    }

    /// <summary>
    /// 检查店铺是否通过所有列筛选
    /// </summary>
    private bool PassesColumnFilters(HomeShopData shop)
    {
        foreach (var filter in _columnFilters.Values)
        {
            if (!PassesColumnFilter(shop, filter))
                return false;
        }
        return true;
    }

    /// <summary>
    /// 检查店铺是否通过单个列筛选
    /// </summary>
    private bool PassesColumnFilter(HomeShopData shop, ColumnFilterInfo filter)
    {
        var value = GetColumnValue(shop, filter.ColumnName);

        // Numeric columns compare the parsed cell with the bounds. A cell that does not parse,
        // such as a placeholder, passes, and a bound that is not a number is ignored rather than
        // excluding rows. For example, '12.50%' parses to 12.50 and fails a maximum of 10.
        if (filter.IsNumericColumn)
        {
            // 数值范围筛选
            if (string.IsNullOrEmpty(filter.MinValue) && string.IsNullOrEmpty(filter.MaxValue))
                return true;

            if (!TryParseValue(value, out var numValue))
                return true; // 不是数值，不筛选

            if (!string.IsNullOrEmpty(filter.MinValue) && decimal.TryParse(filter.MinValue, out var min) && numValue < min)
                return false;

            if (!string.IsNullOrEmpty(filter.MaxValue) && decimal.TryParse(filter.MaxValue, out var max) && numValue > max)
                return false;

            return true;
        }
        else
        {
            // 模糊匹配优先（筛选窗口此时只保留匹配项，值列表无法排除其余值）
            if (filter.UseFuzzyMatch && !string.IsNullOrEmpty(filter.FuzzyMatchText))
                return value.Contains(filter.FuzzyMatchText, StringComparison.OrdinalIgnoreCase);

            // 值列表筛选
            if (!filter.Items.Any())
                return true;

            // A value missing from the item list passes, so only items explicitly unselected hide
            // rows. Matching is exact and case-sensitive.
            var item = filter.Items.FirstOrDefault(i => i.Value == value);
            return item?.IsSelected ?? true;
        }
    }

    /// <summary>
    /// 获取店铺数据的列值
    /// </summary>
    private string GetColumnValue(HomeShopData shop, string columnName)
    {
        // Maps the display column names to row fields. An unknown name gives an empty string,
        // which passes numeric filters and fails any fuzzy match.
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
    /// 更新汇总数据
    /// </summary>
    private void UpdateSummary(List<HomeShopData> shops)
    {
        // The count covers the rows passed in, which are the visible filtered rows.
        SummaryShopCount = $"汇总: {shops.Count} 家";

        // An empty list shows placeholders everywhere instead of zero totals.
        if (shops.Count == 0)
        {
            SummaryAccountBalance = "--";
            SummaryCost = "--";
            SummaryPromotionSales = "--";
            SummaryPromotionProfit = "--";
            SummaryImpressions = "--";
            SummaryClicks = "--";
            SummaryCartCount = "--";
            SummaryTransactionCount = "--";
            SummaryCtr = "--";
            SummaryFavoriteCount = "--";
            SummaryFavoriteCartRate = "--";
            SummaryConversionRate = "--";
            SummaryROI = "--";
            return;
        }

        // 解析并累加数值
        decimal totalCost = 0;
        decimal totalPromotionSales = 0;
        decimal totalPromotionProfit = 0;
        long totalImpressions = 0;
        int totalClicks = 0;
        int totalCartCount = 0;
        int totalFavoriteCount = 0;
        int totalTransactionCount = 0;

        // Same parsing and summing as the home cards, but over the filtered rows, so hiding a shop
        // removes it from these totals. The ratios below are again recomputed from the sums.
        foreach (var shop in shops)
        {
            if (TryParseValue(shop.Cost, out var cost)) totalCost += cost;
            if (TryParseValue(shop.PromotionSales, out var promSales)) totalPromotionSales += promSales;
            if (TryParseValue(shop.PromotionProfit, out var promProfit)) totalPromotionProfit += promProfit;
            if (TryParseLongValue(shop.Impressions, out var imp)) totalImpressions += imp;
            if (TryParseIntValue(shop.Clicks, out var clicks)) totalClicks += clicks;
            if (TryParseIntValue(shop.CartCount, out var cart)) totalCartCount += cart;
            if (TryParseIntValue(shop.FavoriteCount, out var fav)) totalFavoriteCount += fav;
            if (TryParseIntValue(shop.TransactionCount, out var trans)) totalTransactionCount += trans;
        }

        // 计算比率
        decimal totalCtr = totalImpressions > 0 ? Math.Round((decimal)totalClicks / totalImpressions * 100, 2) : 0;
        decimal totalFavoriteCartRate = totalClicks > 0 ? Math.Round((decimal)(totalFavoriteCount + totalCartCount) / totalClicks * 100, 2) : 0;
        decimal totalConversionRate = totalClicks > 0 ? Math.Round((decimal)totalTransactionCount / totalClicks * 100, 2) : 0;
        decimal totalROI = totalCost > 0 ? Math.Round(totalPromotionSales / totalCost, 2) : 0;

        // 更新显示
        SummaryCost = totalCost > 0 ? $"¥{totalCost:N2}" : "--";
        // Unlike on the home cards, every placeholder here is a plain '--' with no currency or
        // percent sign.
        SummaryPromotionSales = totalPromotionSales > 0 ? $"¥{totalPromotionSales:N2}" : "--";
        SummaryPromotionProfit = totalPromotionProfit != 0 ? $"¥{totalPromotionProfit:N2}" : "--";
        SummaryImpressions = totalImpressions > 0 ? $"{totalImpressions:N0}" : "--";
        SummaryClicks = totalClicks > 0 ? $"{totalClicks:N0}" : "--";
        SummaryCartCount = totalCartCount > 0 ? $"{totalCartCount:N0}" : "--";
        SummaryTransactionCount = totalTransactionCount > 0 ? $"{totalTransactionCount:N0}" : "--";
        SummaryCtr = totalCtr > 0 ? $"{totalCtr:N2}%" : "--";
        SummaryFavoriteCount = totalFavoriteCount > 0 ? $"{totalFavoriteCount:N0}" : "--";
        SummaryFavoriteCartRate = totalFavoriteCartRate > 0 ? $"{totalFavoriteCartRate:N2}%" : "--";
        SummaryConversionRate = totalConversionRate > 0 ? $"{totalConversionRate:N2}%" : "--";
        SummaryROI = totalROI > 0 ? $"{totalROI:N2}" : "--";

        // 账户余额不聚合
        SummaryAccountBalance = "--";
    }

    private void UpdateCardValue(ObservableCollection<OverviewCard> cards, string key, string value)
    {
        // A key that is missing from the collection is skipped without error.
        var card = cards.FirstOrDefault(c => c.Key == key);
        if (card != null)
        {
            card.Value = value;
        }
    }

    /// <summary>
    /// Null, empty and the two placeholders return false with a result of 0. Otherwise the unit and
    /// percent characters are removed, so both '¥1,234.50' and '2.50%' parse.
    /// </summary>
    private bool TryParseValue(string? value, out decimal result)
    {
        result = 0;
        if (string.IsNullOrEmpty(value) || value == "--" || value == "¥--")
            return false;
        return decimal.TryParse(value.Replace("¥", "").Replace(",", "").Replace("元", "").Replace("%", "").Trim(), out result);
    }

    /// <summary>
    /// Only thousands separators are stripped, so a value with a currency sign or a decimal point
    /// fails to parse and is left out of the totals.
    /// </summary>
    private bool TryParseLongValue(string? value, out long result)
    {
        result = 0;
        if (string.IsNullOrEmpty(value) || value == "--")
            return false;
        return long.TryParse(value.Replace(",", "").Trim(), out result);
    }

    /// <summary>
    /// Values outside the int range fail to parse and are skipped in the same way.
    /// </summary>
    private bool TryParseIntValue(string? value, out int result)
    {
        result = 0;
        if (string.IsNullOrEmpty(value) || value == "--")
            return false;
        return int.TryParse(value.Replace(",", "").Trim(), out result);
    }

    /// <summary>
    /// Re-run after account edits: LoadAccounts refills the list, and CreateHomeTab does nothing
    /// when the home tab exists, so no second home tab appears.
    /// </summary>
    public void Initialize()
    {
        LoadAccounts();
        CreateHomeTab();
    }

    /// <summary>
    /// 创建首页Tab（始终存在）
    /// </summary>
    private void CreateHomeTab()
    {
        var homeTab = ShopTabs.FirstOrDefault(t => t.IsHomeTab);
        if (homeTab != null) return; // 首页已存在

        // Marked by the fixed Id and IsHomeTab, with no AccountId assigned here. Selecting it at
        // once makes it the first SelectedTab at startup.
        var tabModel = new TabItemModel
        {
            Id = "home_tab",
            IsHomeTab = true,
            ShopName = "首页",
            IsLoggedIn = true
        };
        tabModel.InitializeOverviewCards();

        // 首页始终在第一位
        ShopTabs.Insert(0, tabModel);
        SelectTab(tabModel);
    }

    public void LoadAccounts()
    {
        // Reload is called before reading, so changes made through the dialogs are picked up. The
        // selected AccountId is captured before the list is cleared so its tab can be selected
        // again; open tabs are not added or removed here.
        _accountService.Reload();
        var allAccounts = _accountService.GetAllAccounts();
        var currentSelected = SelectedTab?.AccountId;

        Accounts.Clear();
        foreach (var account in allAccounts)
        {
            Accounts.Add(account);
        }

        OnPropertyChanged(nameof(HasNoAccounts));

        if (!string.IsNullOrEmpty(currentSelected))
        {
            var tab = ShopTabs.FirstOrDefault(t => t.AccountId == currentSelected);
            if (tab != null)
            {
                SelectedTab = tab;
            }
        }
    }

    [RelayCommand]
    public void SelectAccount(Account account)
    {
        // An existing tab for the account is reused. Only a new tab hides the account manager and
        // writes an operation log entry.
        if (account == null) return;

        var existingTab = ShopTabs.FirstOrDefault(t => t.AccountId == account.Id);
        if (existingTab != null)
        {
            SelectTab(existingTab);
            return;
        }

        // The tab counts as logged in when the account has any stored cookie data; the cookie
        // contents are not checked here.
        var tabModel = new TabItemModel
        {
            AccountId = account.Id,
            ShopName = account.ShopName,
            IsLoggedIn = !string.IsNullOrEmpty(account.CookieData)
        };
        tabModel.InitializeOverviewCards();
        ShopTabs.Add(tabModel);
        SelectTab(tabModel);

        IsAccountManagerVisible = false;
        _operationLogService.Log(account.Id, account.ShopName, "系统", "打开店铺", $"打开店铺 {account.ShopName}");
    }

    public void SelectTab(TabItemModel tab)
    {
        // IsSelected is kept in step with SelectedTab. Setting SelectedTab directly leaves the
        // IsSelected flags unchanged.
        foreach (var t in ShopTabs)
        {
            t.IsSelected = false;
        }
        tab.IsSelected = true;
        SelectedTab = tab;
    }

    [RelayCommand]
    private void CloseTab(TabItemModel tab)
    {
        if (tab == null) return;
        // 首页不能关闭
        if (tab.IsHomeTab) return;

        // Removing a tab that is not selected leaves the selection alone. When the selected tab is
        // removed, the selection moves to the first remaining tab, which is the home tab while it
        // exists.
        ShopTabs.Remove(tab);
        if (SelectedTab == tab)
        {
            foreach (var t in ShopTabs)
            {
                t.IsSelected = false;
            }
            var firstTab = ShopTabs.FirstOrDefault();
            if (firstTab != null)
            {
                firstTab.IsSelected = true;
                SelectedTab = firstTab;
            }
            else
            {
                SelectedTab = null;
            }
        }

        if (!ShopTabs.Any())
        {
            IsAccountManagerVisible = true;
        }
    }

    [RelayCommand]
    private void NextShop()
    {
        // Cycles through all tabs, home included. With three tabs and the last one selected, (2 +
        // 1) % 3 = 0 wraps to the home tab.
        if (!ShopTabs.Any() || SelectedTab == null) return;

        var currentIndex = ShopTabs.IndexOf(SelectedTab);
        var nextIndex = (currentIndex + 1) % ShopTabs.Count;
        SelectTab(ShopTabs[nextIndex]);
    }

    [RelayCommand]
    private void PrevShop()
    {
        if (!ShopTabs.Any() || SelectedTab == null) return;

        var currentIndex = ShopTabs.IndexOf(SelectedTab);
        // Wraps the other way: from index 0, -1 becomes Count - 1, the last tab.
        var prevIndex = currentIndex - 1;
        if (prevIndex < 0) prevIndex = ShopTabs.Count - 1;
        SelectTab(ShopTabs[prevIndex]);
    }

    [RelayCommand]
    private void SwitchToTab(object parameter)
    {
        // The parameter comes in as an object, so it is parsed from its string form. A missing or
        // non-numeric parameter changes nothing.
        if (SelectedTab != null && parameter != null && int.TryParse(parameter.ToString(), out var tabIndex))
        {
            SelectedTab.ActiveTabIndex = tabIndex;
        }
    }

    [RelayCommand]
    private async void Refresh()
    {
        // 防止重复调用
        if (IsRefreshing || SelectedTab == null)
        {
            return;
        }

        // The tab is captured before any await, so the result goes to the tab that started the
        // refresh even if the user switches tabs meanwhile. IsRefreshing has no
        // NotifyPropertyChangedFor for CanRefresh, so that notification is raised by hand here and
        // in finally.
        IsRefreshing = true;
        var refreshTab = SelectedTab;
        OnPropertyChanged(nameof(CanRefresh));

        try
        {
            var (browser, context) = await GetBrowserAndContextForCurrentTabAsync();
            if (browser != null)
            {
                // Passes true as the fourth argument, where RefreshOverviewAsync passes false,
                // together with the current debug window setting.
                var data = await _overviewDataService.GetDataAsync(browser, refreshTab.AccountId, refreshTab.ShopName, true, context, ShowDebugWindows);
                if (data != null)
                {
                    // If the tab is still selected, it is updated through SelectedTab. Otherwise
                    // it is looked up by AccountId, and a tab without an AccountId gets nothing.
                    if (ReferenceEquals(SelectedTab, refreshTab))
                        UpdateOverviewCards(data);
                    else if (!string.IsNullOrEmpty(refreshTab.AccountId))
                        UpdateOverviewCards(data, refreshTab.AccountId);
                }
            }

            // The log entry is written even when no browser was found or no data came back.
            _operationLogService.Log(refreshTab.AccountId, refreshTab.ShopName, "概览", "刷新", "手动刷新数据");
        }
        finally
        {
            // Runs whether the fetch succeeded or threw, so the refresh button is enabled again.
            IsRefreshing = false;
            OnPropertyChanged(nameof(CanRefresh));
        }
    }

    private Task<(CefSharp.Wpf.ChromiumWebBrowser? browser, CefSharp.IRequestContext? context)> GetBrowserAndContextForCurrentTabAsync()
    {
        // The browser and context come synchronously from the main window and are wrapped in a
        // completed task. When the main window is not a MainWindow both are null, and Refresh only
        // writes its log entry.
        if (Application.Current.MainWindow is MainWindow mainWindow)
        {
            var browser = mainWindow.GetCurrentBrowser();
            var context = mainWindow.GetCurrentRequestContext();
            return Task.FromResult<(CefSharp.Wpf.ChromiumWebBrowser? browser, CefSharp.IRequestContext? context)>((browser, context));
        }
        return Task.FromResult<(CefSharp.Wpf.ChromiumWebBrowser? browser, CefSharp.IRequestContext? context)>((null, null));
    }

    private Task<CefSharp.Wpf.ChromiumWebBrowser?> GetBrowserForCurrentTabAsync()
    {
        if (Application.Current.MainWindow is MainWindow mainWindow)
        {
            var browser = mainWindow.GetCurrentBrowser();
            return Task.FromResult<CefSharp.Wpf.ChromiumWebBrowser?>(browser);
        }
        return Task.FromResult<CefSharp.Wpf.ChromiumWebBrowser?>(null);
    }

    /// <summary>
    /// 异步刷新账号概览数据
    /// </summary>
    /// <param name="browser">浏览器实例</param>
    /// <param name="accountId">账户ID（可选，为null时默认使用当前选中店铺）</param>
    public async Task RefreshOverviewAsync(CefSharp.Wpf.ChromiumWebBrowser? browser, string? accountId = null)
    {
        // 确定要刷新的账号ID
        var targetAccountId = accountId ?? SelectedTab?.AccountId;
        // The account ID falls back to the selected tab's. With no browser or no ID, nothing is
        // fetched.
        if (browser == null || targetAccountId == null)
        {
            return;
        }

        // 获取对应的 RequestContext（关键：确保使用正确的账户上下文）
        // The context of the browser passed in, which belongs to targetAccountId.
        CefSharp.IRequestContext? context = browser.RequestContext;

        // 获取目标账号的shopName
        var targetTab = ShopTabs.FirstOrDefault(t => t.AccountId == targetAccountId);
        // A shop that is not open as a tab is fetched with an empty shop name, and
        // UpdateOverviewCards then drops the result because no tab matches the ID.
        var shopName = targetTab?.ShopName ?? "";

        var data = await _overviewDataService.GetDataAsync(browser, targetAccountId, shopName, false, context, ShowDebugWindows);

        // 传递accountId确保数据更新到正确的店铺
        if (data != null)
        {
            // Always routed by account ID, so a background refresh does not write into whichever
            // tab happens to be selected. Null data leaves the cards unchanged, whereas
            // UpdateOverviewCards with null would reset them.
            UpdateOverviewCards(data, targetAccountId);
        }
    }

    [RelayCommand]
    private void Minimize()
    {
        if (Application.Current.MainWindow != null)
        {
            Application.Current.MainWindow.WindowState = WindowState.Minimized;
        }
    }

    [RelayCommand]
    private void Maximize()
    {
        if (Application.Current.MainWindow is MainWindow mainWindow)
        {
            mainWindow.ToggleMaximize();
        }
    }

    [RelayCommand]
    private void Close()
    {
        Application.Current.MainWindow?.Close();
    }

    [RelayCommand]
    private void ShowAccountManager()
    {
        // The flag is set before the modal dialog opens; ShowDialog blocks until that window
        // closes.
        IsAccountManagerVisible = true;
        var dialog = new Views.AccountManagerWindow(this);
        dialog.Owner = Application.Current.MainWindow;
        dialog.ShowDialog();
    }

    [RelayCommand]
    private void EditAccount(Account account)
    {
        if (account == null) return;

        var dialog = new Views.AddAccountDialog(_accountService, account);
        dialog.Owner = Application.Current.MainWindow;
        dialog.ShowDialog();
        // Runs after the modal dialog closes, whatever its outcome, and reloads the accounts from
        // the shared service.
        Initialize();
    }

    [RelayCommand]
    private void DeleteAccount(Account account)
    {
        if (account == null) return;

        var result = MessageBox.Show($"确定要删除账号 {account.ShopName} 吗？", "确认删除",
            MessageBoxButton.YesNo, MessageBoxImage.Warning);

        // The account is deleted and the list reloaded only when the user answers Yes.
        if (result == MessageBoxResult.Yes)
        {
            _accountService.DeleteAccount(account.Id);
            Initialize();
        }
    }

    [RelayCommand]
    private void OpenLogWindow()
    {
        var dialog = new Views.LogWindow(_operationLogService);
        dialog.Owner = Application.Current.MainWindow;
        dialog.ShowDialog();
    }

    [RelayCommand]
    private void OpenSettingsWindow()
    {
        var dialog = new Views.SettingsWindow();
        dialog.Owner = Application.Current.MainWindow;
        dialog.ShowDialog();
    }

    [RelayCommand]
    private void OpenBlacklistWindow()
    {
        var dialog = new Views.BlacklistWindow();
        dialog.Owner = Application.Current.MainWindow;
        dialog.ShowDialog();
    }

    [RelayCommand]
    private void OpenFeedbackWindow()
    {
        var dialog = new Views.FeedbackWindow();
        dialog.Owner = Application.Current.MainWindow;
        dialog.ShowDialog();
    }

    [RelayCommand]
    private void ToggleDebugWindows()
    {
        if (Application.Current.MainWindow is MainWindow mainWindow && SelectedTab != null)
        {
            // Looks up the plan list views by the selected tab's Id and pushes the current
            // ShowDebugWindows value to each of them; the flag itself is not changed here.
            var listViews = mainWindow.GetPlanListViewsForTab(SelectedTab.Id);
            foreach (var listView in listViews)
            {
                listView.SetDebugWindowVisible(ShowDebugWindows);
            }
        }
    }

    #region 筛选相关属性

    /// <summary>
    /// One row per shop tab, rebuilt by UpdateHomeShopDataList. This is the unfiltered source for
    /// the summary table.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<HomeShopData> _homeShopDataList = new();

    /// <summary>
    /// The rows shown in the table after the shop, range and column filters.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<HomeShopData> _filteredShopDataList = new();

    /// <summary>
    /// One checkbox entry per shop row, rebuilt along with the rows while keeping earlier
    /// selections.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<ShopFilterItem> _shopFilterItems = new();

    /// <summary>
    /// Recomputed from the items after each rebuild, and set to true by ClearFilter.
    /// </summary>
    [ObservableProperty]
    private bool _allShopsSelected = true;

    /// <summary>
    /// Bound text from the view. An empty string means no bound, and the text is parsed again on
    /// every filter run.
    /// </summary>
    [ObservableProperty]
    private string _filterCostMin = string.Empty;

    [ObservableProperty]
    private string _filterCostMax = string.Empty;

    [ObservableProperty]
    private string _filterImpressionsMin = string.Empty;

    [ObservableProperty]
    private string _filterImpressionsMax = string.Empty;

    /// <summary>
    /// Keyed by column display name, matching the names in GetColumnValue. Entries persist across
    /// row rebuilds until they are removed or cleared.
    /// </summary>
    private readonly Dictionary<string, ColumnFilterInfo> _columnFilters = new();

    #endregion

    #region 汇总相关属性

    /// <summary>
    /// Summary values are display strings recomputed by UpdateSummary from the filtered rows, and
    /// they stay as placeholders until the first filter run.
    /// </summary>
    [ObservableProperty]
    private string _summaryShopCount = "汇总: 0 家";

    [ObservableProperty]
    private string _summaryAccountBalance = "--";

    [ObservableProperty]
    private string _summaryCost = "--";

    [ObservableProperty]
    private string _summaryPromotionSales = "--";

    [ObservableProperty]
    private string _summaryPromotionProfit = "--";

    [ObservableProperty]
    private string _summaryImpressions = "--";

    [ObservableProperty]
    private string _summaryClicks = "--";

    [ObservableProperty]
    private string _summaryCartCount = "--";

    [ObservableProperty]
    private string _summaryTransactionCount = "--";

    [ObservableProperty]
    private string _summaryCtr = "--";

    [ObservableProperty]
    private string _summaryFavoriteCount = "--";

    [ObservableProperty]
    private string _summaryFavoriteCartRate = "--";

    [ObservableProperty]
    private string _summaryConversionRate = "--";

    [ObservableProperty]
    private string _summaryROI = "--";

    #endregion
}
