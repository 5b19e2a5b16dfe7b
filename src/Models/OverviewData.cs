namespace PelneFen.Models;

/// <summary>
/// 店铺当日概览数据（来自接口或页面解析）
/// </summary>
public class OverviewData
{
    /// <summary>
    /// 账户ID
    /// </summary>
    public string AccountId { get; set; } = string.Empty;

    /// <summary>
    /// 店铺名称
    /// </summary>
    public string ShopName { get; set; } = string.Empty;

    /// <summary>
    /// 数据来源（API / DOM）
    /// </summary>
    public string DataSource { get; set; } = string.Empty;

    /// <summary>
    /// 数据日期
    /// </summary>
    public DateTime DataDate { get; set; }

    /// <summary>
    /// 缓存时间
    /// </summary>
    public DateTime CachedAt { get; set; }

    /// <summary>
    /// 账户余额
    /// </summary>
    public decimal AccountBalance { get; set; }

    /// <summary>
    /// 花费
    /// </summary>
    public decimal Cost { get; set; }

    /// <summary>
    /// 推广成交额
    /// </summary>
    public decimal PromotionSales { get; set; }

    /// <summary>
    /// 推广盈利（成交额 - 花费，由 CalculateDerivedFields 计算）
    /// </summary>
    public decimal PromotionProfit { get; set; }

    /// <summary>
    /// 展现量
    /// </summary>
    public long Impressions { get; set; }

    /// <summary>
    /// 点击量
    /// </summary>
    public int Clicks { get; set; }

    /// <summary>
    /// 加购数
    /// </summary>
    public int CartCount { get; set; }

    /// <summary>
    /// 收藏数
    /// </summary>
    public int FavoriteCount { get; set; }

    /// <summary>
    /// 成交笔数
    /// </summary>
    public int TransactionCount { get; set; }

    /// <summary>
    /// 点击率（百分数，如 3.45 表示 3.45%）
    /// </summary>
    public decimal Ctr { get; set; }

    /// <summary>
    /// 转化率（百分数）
    /// </summary>
    public decimal ConversionRate { get; set; }

    /// <summary>
    /// 收藏加购率（(收藏 + 加购) / 点击 × 100，由 CalculateDerivedFields 计算）
    /// </summary>
    public decimal FavoriteCartRate { get; set; }

    /// <summary>
    /// 投入产出比
    /// </summary>
    public decimal ROI { get; set; }

    /// <summary>
    /// 计算派生指标（推广盈利、收藏加购率）
    /// </summary>
    public void CalculateDerivedFields()
    {
        PromotionProfit = PromotionSales - Cost;
        FavoriteCartRate = Clicks > 0 ? Math.Round((decimal)(FavoriteCount + CartCount) / Clicks * 100, 2) : 0;
    }

    /// <summary>
    /// 缓存时长文本（刚刚 / N分钟前）
    /// </summary>
    public string CacheAgeText
    {
        get
        {
            var minutes = (int)(DateTime.Now - CachedAt).TotalMinutes;
            return minutes < 1 ? "刚刚" : $"{minutes}分钟前";
        }
    }

    /// <summary>
    /// 账户余额显示文本
    /// </summary>
    public string FormattedAccountBalance => AccountBalance > 0 ? $"¥{AccountBalance:N2}" : "¥--";

    /// <summary>
    /// 花费显示文本
    /// </summary>
    public string FormattedCost => Cost > 0 ? $"¥{Cost:N2}" : "¥--";

    /// <summary>
    /// 推广成交额显示文本
    /// </summary>
    public string FormattedPromotionSales => PromotionSales > 0 ? $"¥{PromotionSales:N2}" : "¥--";

    /// <summary>
    /// 推广盈利显示文本（可为负）
    /// </summary>
    public string FormattedPromotionProfit => PromotionProfit != 0 ? $"¥{PromotionProfit:N2}" : "¥--";

    /// <summary>
    /// 展现量显示文本
    /// </summary>
    public string FormattedImpressions => Impressions > 0 ? $"{Impressions:N0}" : "--";

    /// <summary>
    /// 点击量显示文本
    /// </summary>
    public string FormattedClicks => Clicks > 0 ? $"{Clicks:N0}" : "--";

    /// <summary>
    /// 加购数显示文本
    /// </summary>
    public string FormattedCartCount => CartCount > 0 ? $"{CartCount:N0}" : "--";

    /// <summary>
    /// 成交笔数显示文本
    /// </summary>
    public string FormattedTransactionCount => TransactionCount > 0 ? $"{TransactionCount:N0}" : "--";

    /// <summary>
    /// 点击率显示文本
    /// </summary>
    public string FormattedCtr => Ctr > 0 ? $"{Ctr:N2}%" : "--";

    /// <summary>
    /// 收藏数显示文本
    /// </summary>
    public string FormattedFavoriteCount => FavoriteCount > 0 ? $"{FavoriteCount:N0}" : "--";

    /// <summary>
    /// 收藏加购率显示文本
    /// </summary>
    public string FormattedFavoriteCartRate => FavoriteCartRate > 0 ? $"{FavoriteCartRate:N2}%" : "--";

    /// <summary>
    /// 转化率显示文本
    /// </summary>
    public string FormattedConversionRate => ConversionRate > 0 ? $"{ConversionRate:N2}%" : "--";

    /// <summary>
    /// 投入产出比显示文本
    /// </summary>
    public string FormattedROI => ROI > 0 ? $"{ROI:N2}" : "--";
}
