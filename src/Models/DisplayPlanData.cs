/*
 * Holds one plan row read from JSON, whose keys map to properties through JsonPropertyName, and
 * lets a bound view react to edits through INotifyPropertyChanged. Most fields are plain strings,
 * and only Status, LaunchDate and IsSelected raise change notifications. LaunchDays, Profit and
 * ProfitValue are left out of JSON and are worked out again on every read from LaunchDate, Cost
 * and GMV. Because of that, Profit and ProfitValue send no notification of their own, while a
 * LaunchDate change also announces LaunchDays.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace PelneFen.Models;

/// <summary>
/// 万相台计划推广单元数据模型（用于 C# 提取）
/// </summary>
public class DisplayPlanData : INotifyPropertyChanged
{
    // 是否选中（用于批量操作）
    [JsonIgnore]
    private bool _isSelected;

    // 计划ID
    [JsonPropertyName("campaignGroupId")]
    public long CampaignGroupId { get; set; }

    /// <summary>
    /// PlanId is kept as a string, separate from the numeric CampaignGroupId above it.
    /// </summary>
    [JsonPropertyName("planId")]
    public string PlanId { get; set; } = string.Empty;

    // 计划名称
    [JsonPropertyName("planName")]
    public string PlanName { get; set; } = string.Empty;

    // 状态
    private string _status = string.Empty;
    [JsonPropertyName("status")]
    public string Status
    {
        get => _status;
        set
        {
            // The equality check skips the event when the same value is assigned again, so bound
            // views are not refreshed for nothing.
            if (_status != value)
            {
                _status = value;
                OnPropertyChanged();
            }
        }
    }

    [JsonPropertyName("groupName")]
    public string GroupName { get; set; } = string.Empty;

    [JsonPropertyName("subject")]
    public string Subject { get; set; } = string.Empty;

    [JsonPropertyName("optimizeTarget")]
    public string OptimizeTarget { get; set; } = string.Empty;

    [JsonPropertyName("budget")]
    public string Budget { get; set; } = string.Empty;

    [JsonPropertyName("timeDiscount")]
    public string TimeDiscount { get; set; } = string.Empty;

    [JsonPropertyName("adzone")]
    public string Adzone { get; set; } = string.Empty;

    [JsonPropertyName("region")]
    public string Region { get; set; } = string.Empty;

    // 投放日期
    private string _launchDate = string.Empty;
    [JsonPropertyName("launchDate")]
    public string LaunchDate
    {
        get => _launchDate;
        set
        {
            if (_launchDate != value)
            {
                _launchDate = value;
                // The caller name fills in "LaunchDate" here. LaunchDays has no setter, so the
                // explicit notice that follows is the only thing that makes bindings read it
                // again.
                OnPropertyChanged();
                // 通知 LaunchDays 也改变
                OnPropertyChanged(nameof(LaunchDays));
            }
        }
    }

    /// <summary>
    /// 投放天数（从投放日开始，含首日）
    /// 计算逻辑：today - launchDate + 1
    /// </summary>
    [JsonIgnore]
    public string LaunchDays
    {
        // Takes the text before the first '~' as the start date and parses it with the current
        // culture. It returns today minus start plus one, so a start two days before today gives 2
        // + 1 = 3. An empty date, or one that fails to parse, yields "--".
        get
        {
            // LaunchDate 格式: "2026-04-07~2099-08-27" 或 "2026-04-30"
            if (string.IsNullOrEmpty(LaunchDate))
                return "--";

            // 取波浪号前的投放开始日期
            var parts = LaunchDate.Split('~');
            if (parts.Length == 0)
                return "--";

            // 解析日期字符串 "2026-04-07"
            if (!System.DateTime.TryParse(parts[0].Trim(), out var launchDate))
                return "--";

            // 今天 - 投放日 + 1 = 投放天数（含首日）
            var days = (int)(System.DateTime.Today - launchDate).TotalDays + 1;

            // A start date of today gives 1, but any later start date gives 0 or less, and that
            // shows as "--" instead of a zero or negative count.
            if (days <= 0)
                return "--";

            return days.ToString();
        }
    }

    /// <summary>
    /// BidType and BidTypeExtra are two separate JSON strings, and this class does not combine
    /// them.
    /// </summary>
    [JsonPropertyName("bidType")]
    public string BidType { get; set; } = string.Empty;

    [JsonPropertyName("bidTypeExtra")]
    public string BidTypeExtra { get; set; } = string.Empty;

    [JsonPropertyName("impressions")]
    public string Impressions { get; set; } = string.Empty;

    [JsonPropertyName("clicks")]
    public string Clicks { get; set; } = string.Empty;

    [JsonPropertyName("cost")]
    public string Cost { get; set; } = string.Empty;

    [JsonPropertyName("ctr")]
    public string Ctr { get; set; } = string.Empty;

    [JsonPropertyName("cpc")]
    public string Cpc { get; set; } = string.Empty;

    [JsonPropertyName("cpm")]
    public string CPM { get; set; } = string.Empty;

    [JsonPropertyName("gmv")]
    public string GMV { get; set; } = string.Empty;

    [JsonPropertyName("orders")]
    public string Orders { get; set; } = string.Empty;

    [JsonPropertyName("cvr")]
    public string CVR { get; set; } = string.Empty;

    [JsonPropertyName("roi")]
    public string ROI { get; set; } = string.Empty;

    [JsonPropertyName("cartCount")]
    public string CartCount { get; set; } = string.Empty;

    [JsonPropertyName("cartRate")]
    public string CartRate { get; set; } = string.Empty;

    [JsonPropertyName("favoriteCount")]
    public string FavoriteCount { get; set; } = string.Empty;

    [JsonPropertyName("shopFavoriteCount")]
    public string ShopFavoriteCount { get; set; } = string.Empty;

    [JsonPropertyName("totalFavorite")]
    public string TotalFavorite { get; set; } = string.Empty;

    [JsonPropertyName("favoriteCost")]
    public string FavoriteCost { get; set; } = string.Empty;

    /// <summary>
    /// 利润（GMV - 消耗），带正负号
    /// XX.XX 或 +XX.XX 或 -XX.XX
    /// </summary>
    [JsonIgnore]
    public string Profit
    {
        // Strips "¥" and thousands commas, then subtracts Cost from GMV. For example, Cost
        // "¥1,200.50" and GMV "1500" give 299.50, which shows as "+299.50". A loss keeps its own
        // minus sign from F2, and an exact zero shows as "0.00" with no sign.
        get
        {
            if (string.IsNullOrEmpty(Cost) || string.IsNullOrEmpty(GMV))
                return "--";

            // 解析数值（去掉 ¥ 符号和逗号）
            var costStr = Cost.Replace("¥", "").Replace(",", "");
            var gmvStr = GMV.Replace("¥", "").Replace(",", "");

            // Parsing uses the current culture. If either value fails, the whole result is "--",
            // not a partial number.
            if (!decimal.TryParse(costStr, out var cost) || !decimal.TryParse(gmvStr, out var gmv))
                return "--";

            var profit = gmv - cost;

            // 零值直接显示 0.00
            if (profit == 0)
                return "0.00";

            // 正数加 +，负数会自动带 -
            return profit > 0 ? $"+{profit:F2}" : profit.ToString("F2");
        }
    }

    /// <summary>
    /// 利润数值（用于排序）
    /// 无数据或无法解析时为 0
    /// </summary>
    [JsonIgnore]
    public decimal ProfitValue
    {
        // Uses the same cleanup and parse as Profit but returns the raw decimal for sorting.
        // Missing or unparsable values give 0, so those rows sort together with plans that truly
        // broke even.
        get
        {
            if (string.IsNullOrEmpty(Cost) || string.IsNullOrEmpty(GMV))
                return decimal.Zero;

            var costStr = Cost.Replace("¥", "").Replace(",", "");
            var gmvStr = GMV.Replace("¥", "").Replace(",", "");

            if (!decimal.TryParse(costStr, out var cost) || !decimal.TryParse(gmvStr, out var gmv))
                return decimal.Zero;

            return gmv - cost;
        }
    }

    /// <summary>
    /// 是否选中（用于批量操作）
    /// </summary>
    [JsonIgnore]
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // As with Status, a repeated assignment of the same value raises no event.
            if (_isSelected != value)
            {
                _isSelected = value;
                OnPropertyChanged();
            }
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling property's name when no argument is given. The handler
    /// is read once through ?. so an unsubscribed event does nothing.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
