/*
 * Represents a top-level tab, either the home tab or one shop, whose selection and last-refresh
 * text notify bindings. Each tab owns its own collection of overview cards, which starts empty and
 * is filled only by InitializeOverviewCards.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace PelneFen.Models;

/// <summary>
/// 标签页模型（首页或一个店铺）
/// </summary>
public class TabItemModel : INotifyPropertyChanged
{
    private bool _isSelected;
    /// <summary>
    /// Starts with the not-yet-refreshed label, so the tab has text to show before its first
    /// refresh.
    /// </summary>
    private string _lastRefreshText = "未刷新";

    /// <summary>
    /// 标签页唯一ID（视图缓存键 "{Id}_{功能索引}"），店铺页不设置时自动生成
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// 账户ID（首页为空）
    /// </summary>
    public string AccountId { get; set; } = string.Empty;

    /// <summary>
    /// 店铺名称（首页为 "首页"）
    /// </summary>
    public string ShopName { get; set; } = string.Empty;

    /// <summary>
    /// 是否首页（首页不可关闭）
    /// </summary>
    public bool IsHomeTab { get; set; }

    /// <summary>
    /// 是否已登录
    /// </summary>
    public bool IsLoggedIn { get; set; }

    /// <summary>
    /// 是否选中
    /// </summary>
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected != value)
            {
                _isSelected = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// 当前功能索引（0 浏览器，1 标准计划，2 智能推广，3 人群定向，4 推广单元）
    /// </summary>
    public int ActiveTabIndex { get; set; }

    /// <summary>
    /// 上次刷新文本
    /// </summary>
    public string LastRefreshText
    {
        get => _lastRefreshText;
        set
        {
            if (_lastRefreshText != value)
            {
                _lastRefreshText = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// 数据概览卡片
    /// </summary>
    public ObservableCollection<OverviewCard> OverviewCards { get; } = new();

    /// <summary>
    /// 创建概览卡片（键与 MainViewModel 读取的键一致，初始值 "--"）
    /// </summary>
    public void InitializeOverviewCards()
    {
        // Clearing first means a second call resets all thirteen cards to "--" instead of
        // appending duplicates.
        OverviewCards.Clear();
        // The keys use the same names as OverviewData's properties, and the array order is the
        // order in which cards are added.
        foreach (var (key, label) in new[]
        {
            ("AccountBalance", "账户余额"),
            ("Cost", "花费"),
            ("PromotionSales", "推广成交额"),
            ("PromotionProfit", "推广盈利"),
            ("Impressions", "展现量"),
            ("Clicks", "点击量"),
            ("CartCount", "加购数"),
            ("TransactionCount", "总成交笔数"),
            ("Ctr", "点击率"),
            ("FavoriteCount", "收藏数"),
            ("FavoriteCartRate", "收藏加购率"),
            ("ConversionRate", "转化率"),
            ("ROI", "ROI投产比")
        })
        {
            OverviewCards.Add(new OverviewCard { Key = key, Label = label, Value = "--" });
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
