/*
 * Plain row object for an ad-unit summary table: identity and status text, metric columns held as
 * ready-formatted strings, and one numeric profit beside the Profit text.
 */
namespace PelneFen.Views
{
    public class AdUnitSummaryRowData
    {
        /// <summary>
        /// ProfitValue is the only numeric member, and nothing here links it to the Profit string,
        /// so a caller that sets one leaves the other at its old value.
        /// </summary>
        public decimal ProfitValue { get; set; }
        public string ImagePlaceholder { get; set; } = "";
        public string CampaignName { get; set; } = "";
        public string Status { get; set; } = "";
        public string ProductId { get; set; } = "";
        public string ProductName { get; set; } = "";
        /// <summary>
        /// Metric columns and the two ids default to "--", while the name, status, product and
        /// image fields default to an empty string.
        /// </summary>
        public string Cost { get; set; } = "--";
        public string ROI { get; set; } = "--";
        public string GMV { get; set; } = "--";
        public string Profit { get; set; } = "--";
        public string Orders { get; set; } = "--";
        public string Impressions { get; set; } = "--";
        public string Clicks { get; set; } = "--";
        public string Ctr { get; set; } = "--";
        public string CVR { get; set; } = "--";
        public string CartCount { get; set; } = "--";
        public string CartRate { get; set; } = "--";
        public string FavoriteCount { get; set; } = "--";
        public string FavoriteRate { get; set; } = "--";
        public string FavoriteCartRate { get; set; } = "--";
        public string UnitId { get; set; } = "--";
        public string CampaignId { get; set; } = "--";
    }
}
