using CommunityToolkit.Mvvm.ComponentModel;

namespace PelneFen.Models;

/// <summary>
/// 首页店铺数据实体（纯数据模型，不包含 UI 相关逻辑）
/// </summary>
public partial class HomeShopData : ObservableObject
{
    /// <summary>
    /// 选中状态
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;

    /// <summary>
    /// 店铺名称
    /// </summary>
    [ObservableProperty]
    private string _shopName = string.Empty;

    /// <summary>
    /// 店铺ID（用于抓取时识别店铺）
    /// </summary>
    public string AccountId { get; set; } = string.Empty;

    /// <summary>
    /// 账户余额
    /// </summary>
    [ObservableProperty]
    private string _accountBalance = "--";

    /// <summary>
    /// 今日消耗
    /// </summary>
    [ObservableProperty]
    private string _cost = "--";

    /// <summary>
    /// 推广成交金额
    /// </summary>
    [ObservableProperty]
    private string _promotionSales = "--";

    /// <summary>
    /// 推广利润
    /// </summary>
    [ObservableProperty]
    private string _promotionProfit = "--";

    /// <summary>
    /// 首页总览数据: 展现
    /// </summary>
    [ObservableProperty]
    private string _impressions = "--";

    /// <summary>
    /// 首页总览数据: 点击
    /// </summary>
    [ObservableProperty]
    private string _clicks = "--";

    /// <summary>
    /// 首页总览数据: 购物车
    /// </summary>
    [ObservableProperty]
    private string _cartCount = "--";

    /// <summary>
    /// 首页总览数据: 成交笔数
    /// </summary>
    [ObservableProperty]
    private string _transactionCount = "--";

    /// <summary>
    /// 首页总览数据: 点击率
    /// </summary>
    [ObservableProperty]
    private string _ctr = "--";

    /// <summary>
    /// 收藏(首页总览数据)
    /// </summary>
    [ObservableProperty]
    private string _favoriteCount = "--";

    /// <summary>
    /// 收藏加购率(首页总览数据)
    /// </summary>
    [ObservableProperty]
    private string _favoriteCartRate = "--";

    /// <summary>
    /// 对话转化率(首页总览数据)
    /// </summary>
    [ObservableProperty]
    private string _conversionRate = "--";

    /// <summary>
    /// 总投入产出比(首页总览数据)
    /// </summary>
    [ObservableProperty]
    private string _rOI = "--";
}
