/*
 * Holds one promotion plan row whose metrics stay as the display strings received from JSON, plus
 * computed columns and notifying state for the view. LaunchDays, Profit and ProfitValue are
 * recomputed from those strings on every read, and both profit properties share TryGetProfit for
 * parsing. Status and the three ad-unit-count members raise PropertyChanged; the count members
 * also raise it for AdUnitCountDisplay, so a bound cell refreshes whenever the count or its
 * loading state changes.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace PelneFen.Models;

/// <summary>
/// 搜索推广计划数据模型（标准计划 / 智能推广，来自接口、页面提取或本地缓存）
/// </summary>
public class PlanData : INotifyPropertyChanged
{
    /// <summary>
    /// Backing fields for the only members that notify; every other property changes silently.
    /// </summary>
    private string _status = string.Empty;
    private int _adUnitCount;
    private bool _isAdUnitCountLoaded;
    private bool _isLoadingAdUnitCount;

    /// <summary>
    /// 计划ID（campaignId 的字符串形式）
    /// </summary>
    [JsonPropertyName("planId")]
    public string PlanId { get; set; } = string.Empty;

    /// <summary>
    /// 推广计划ID（与 PlanId 相同）
    /// </summary>
    [JsonPropertyName("campaignId")]
    public string CampaignId { get; set; } = string.Empty;

    /// <summary>
    /// 计划名称
    /// </summary>
    [JsonPropertyName("planName")]
    public string PlanName { get; set; } = string.Empty;

    /// <summary>
    /// 计划组名称
    /// </summary>
    [JsonPropertyName("groupName")]
    public string GroupName { get; set; } = string.Empty;

    /// <summary>
    /// 日预算
    /// </summary>
    [JsonPropertyName("budget")]
    public string Budget { get; set; } = string.Empty;

    /// <summary>
    /// 分时折扣
    /// </summary>
    [JsonPropertyName("timeDiscount")]
    public string TimeDiscount { get; set; } = string.Empty;

    /// <summary>
    /// 状态（启动 / 暂停），启停操作后原地更新
    /// </summary>
    [JsonPropertyName("status")]
    public string Status
    {
        get => _status;
        set
        {
            // Setting the same status again raises nothing, so a repeated start/pause update
            // causes no rebinding.
            if (_status != value)
            {
                _status = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// 计划类型（standard / smart / 空）
    /// </summary>
    [JsonPropertyName("planType")]
    public string PlanType { get; set; } = string.Empty;

    /// <summary>
    /// 出价方式显示文本
    /// </summary>
    [JsonPropertyName("planTypeDisplay")]
    public string PlanTypeDisplay { get; set; } = string.Empty;

    /// <summary>
    /// 投放日期（如 "2026-04-07 ~ 2099-08-27"）
    /// </summary>
    [JsonPropertyName("launchDate")]
    public string LaunchDate { get; set; } = string.Empty;

    /// <summary>
    /// 投放天数（今天 - 投放开始日 + 1，无法计算时为 "--"）
    /// </summary>
    [JsonIgnore]
    public string LaunchDays
    {
        get
        {
            // Shows "--" when there is no date, when the text before the first '~' fails to parse,
            // or when the start lies in the future.
            if (string.IsNullOrEmpty(LaunchDate))
                return "--";

            // 取波浪号前的投放开始日期
            if (!System.DateTime.TryParse(LaunchDate.Split('~')[0].Trim(), out var launchDate))
                return "--";

            // The start day itself counts: a start of today gives 0 + 1 = 1, yesterday gives 2,
            // and tomorrow gives -1 + 1 = 0, which shows "--"; .Date drops any time part before
            // subtracting.
            var days = (int)(System.DateTime.Today - launchDate.Date).TotalDays + 1;
            return days <= 0 ? "--" : days.ToString();
        }
    }

    /// <summary>
    /// 展现量
    /// </summary>
    [JsonPropertyName("impressions")]
    public string Impressions { get; set; } = string.Empty;

    /// <summary>
    /// 点击量
    /// </summary>
    [JsonPropertyName("clicks")]
    public string Clicks { get; set; } = string.Empty;

    /// <summary>
    /// 花费
    /// </summary>
    [JsonPropertyName("cost")]
    public string Cost { get; set; } = string.Empty;

    /// <summary>
    /// 投入产出比
    /// </summary>
    [JsonPropertyName("roi")]
    public string ROI { get; set; } = string.Empty;

    /// <summary>
    /// 点击率（带 %）
    /// </summary>
    [JsonPropertyName("ctr")]
    public string Ctr { get; set; } = string.Empty;

    /// <summary>
    /// 成交笔数
    /// </summary>
    [JsonPropertyName("orders")]
    public string Orders { get; set; } = string.Empty;

    /// <summary>
    /// 成交金额
    /// </summary>
    [JsonPropertyName("gmv")]
    public string GMV { get; set; } = string.Empty;

    /// <summary>
    /// 点击转化率（带 %）
    /// </summary>
    [JsonPropertyName("cvr")]
    public string CVR { get; set; } = string.Empty;

    /// <summary>
    /// 加购数
    /// </summary>
    [JsonPropertyName("cartCount")]
    public string CartCount { get; set; } = string.Empty;

    /// <summary>
    /// 加购率（带 %）
    /// </summary>
    [JsonPropertyName("cartRate")]
    public string CartRate { get; set; } = string.Empty;

    /// <summary>
    /// 平均点击花费
    /// </summary>
    [JsonPropertyName("cpc")]
    public string Cpc { get; set; } = string.Empty;

    /// <summary>
    /// 千次展现花费
    /// </summary>
    [JsonPropertyName("cpm")]
    public string CPM { get; set; } = string.Empty;

    /// <summary>
    /// 总收藏数
    /// </summary>
    [JsonPropertyName("totalFavorite")]
    public string TotalFavorite { get; set; } = string.Empty;

    /// <summary>
    /// 收藏宝贝数
    /// </summary>
    [JsonPropertyName("favoriteCount")]
    public string FavoriteCount { get; set; } = string.Empty;

    /// <summary>
    /// 收藏店铺数
    /// </summary>
    [JsonPropertyName("shopFavoriteCount")]
    public string ShopFavoriteCount { get; set; } = string.Empty;

    /// <summary>
    /// 抢位成功率（带 %）
    /// </summary>
    [JsonPropertyName("grabSuccessRate")]
    public string GrabSuccessRate { get; set; } = string.Empty;

    /// <summary>
    /// 宝贝收藏成本（仅页面提取提供）
    /// </summary>
    [JsonPropertyName("favoriteCost")]
    public string FavoriteCost { get; set; } = string.Empty;

    /// <summary>
    /// 利润（成交金额 - 花费），带正负号：+XX.XX / -XX.XX / 0.00，缺数据时为 "--"
    /// </summary>
    [JsonIgnore]
    public string Profit
    {
        get
        {
            // "--" means Cost or GMV is missing or unparsable, which keeps missing data apart from
            // a real zero profit.
            if (!TryGetProfit(out var profit))
                return "--";

            if (profit == 0)
                return "0.00";

            // Positive values get an explicit plus sign and negatives keep the minus from
            // ToString: GMV "¥1,200.50" with Cost "800" gives "+400.50", and the two swapped give
            // "-400.50".
            return profit > 0 ? $"+{profit:F2}" : profit.ToString("F2");
        }
    }

    /// <summary>
    /// 利润数值（用于排序和汇总），无数据或无法解析时为 0
    /// </summary>
    [JsonIgnore]
    public decimal ProfitValue => TryGetProfit(out var profit) ? profit : decimal.Zero;

    /// <summary>
    /// 推广单元数
    /// </summary>
    [JsonIgnore]
    public int AdUnitCount
    {
        get => _adUnitCount;
        set
        {
            // The count is also announced as AdUnitCountDisplay because that text is derived from
            // it; the two flags below use the same pairing.
            if (_adUnitCount != value)
            {
                _adUnitCount = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(AdUnitCountDisplay));
            }
        }
    }

    /// <summary>
    /// 推广单元数是否已获取
    /// </summary>
    [JsonIgnore]
    public bool IsAdUnitCountLoaded
    {
        get => _isAdUnitCountLoaded;
        set
        {
            if (_isAdUnitCountLoaded != value)
            {
                _isAdUnitCountLoaded = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(AdUnitCountDisplay));
            }
        }
    }

    /// <summary>
    /// 推广单元数是否正在获取
    /// </summary>
    [JsonIgnore]
    public bool IsLoadingAdUnitCount
    {
        get => _isLoadingAdUnitCount;
        set
        {
            // While loading is true the display shows the loading text even if a count is already
            // loaded; otherwise IsAdUnitCountLoaded chooses between the number and the
            // click-to-fetch prompt.
            if (_isLoadingAdUnitCount != value)
            {
                _isLoadingAdUnitCount = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(AdUnitCountDisplay));
            }
        }
    }

    /// <summary>
    /// 推广单元数显示文本（加载中... / 数量 / 点击获取）
    /// </summary>
    [JsonIgnore]
    public string AdUnitCountDisplay =>
        IsLoadingAdUnitCount ? "加载中..." : IsAdUnitCountLoaded ? AdUnitCount.ToString() : "点击获取";

    /// <summary>
    /// 解析成交金额与花费（去掉 ¥ 和逗号），两者都有值时返回差值
    /// </summary>
    private bool TryGetProfit(out decimal profit)
    {
        profit = 0;
        if (string.IsNullOrEmpty(Cost) || string.IsNullOrEmpty(GMV))
            return false;

        // Only '¥' and ',' are stripped, so "¥1,234.50" parses as 1234.50, while "--" or text with
        // '%' fails and the method returns false.
        if (!decimal.TryParse(Cost.Replace("¥", "").Replace(",", ""), out var cost) ||
            !decimal.TryParse(GMV.Replace("¥", "").Replace(",", ""), out var gmv))
            return false;

        // GMV minus Cost: GMV "¥500" with Cost "¥650" gives -150.
        profit = gmv - cost;
        return true;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        // The name defaults to the calling property; setters pass nameof explicitly to announce a
        // derived property.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
