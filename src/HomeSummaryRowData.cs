/*
 * Plain holder for one shop's summary figures, one string property per figure, with no logic of
 * its own.
 */
namespace PelneFen
{
    public class HomeSummaryRowData
    {
        /// <summary>
        /// Every property starts as "--", so a row that is never filled still shows a placeholder
        /// in each column instead of empty text. Figures are kept as strings, so rates such as CTR
        /// or ROI show exactly what the setter supplies, and nothing here parses or computes them.
        /// </summary>
        public string ShopName { get; set; } = "--";         // 店铺名称
        public string AccountBalance { get; set; } = "--";   // 账户余额
        public string Cost { get; set; } = "--";             // 花费
        public string PromotionSales { get; set; } = "--";   // 推广销售额
        public string PromotionProfit { get; set; } = "--";  // 推广利润
        public string Impressions { get; set; } = "--";      // 扣费展现
        public string Clicks { get; set; } = "--";           // 扣费点击
        public string CartCount { get; set; } = "--";        // 商品加购数
        public string TransactionCount { get; set; } = "--"; // 成交订单量
        public string Ctr { get; set; } = "--";              // 点击率(CTR)
        public string FavoriteCount { get; set; } = "--";    // 商品收藏数
        public string FavoriteCartRate { get; set; } = "--"; // 收藏加购率
        public string ConversionRate { get; set; } = "--";   // 成交转化率
        public string ROI { get; set; } = "--";              // 推广投入产出比
    }
}
