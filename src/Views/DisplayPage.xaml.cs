/*
 * Defines a plain row model for one line of a plan summary display. It is a property bag with no
 * logic of its own, holding one decimal and otherwise only display-ready strings.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using HandyControl.Controls;
using ClosedXML.Excel;
using Microsoft.Win32;

namespace PelneFen.Views
{
    public class DisplaySummaryRowData
    {
        /// <summary>
        /// The only numeric member: unlike the text fields it can be compared or summed directly,
        /// and it defaults to 0 rather than to a placeholder.
        /// </summary>
        public decimal ProfitValue { get; set; }
        /// <summary>
        /// Status and PlanName default to an empty string, while every field after them defaults to
        /// "--", so an unset metric shows a dash instead of a blank cell.
        /// </summary>
        public string Status { get; set; } = "";
        public string PlanName { get; set; } = "";
        public string Cost { get; set; } = "--";
        public string ROI { get; set; } = "--";
        public string GMV { get; set; } = "--";
        public string Profit { get; set; } = "--";
        public string Orders { get; set; } = "--";
        public string Impressions { get; set; } = "--";
        public string Clicks { get; set; } = "--";
        public string Ctr { get; set; } = "--";
        public string CVR { get; set; } = "--";
        public string Cpc { get; set; } = "--";
        public string CartRate { get; set; } = "--";
        public string CartCount { get; set; } = "--";
        public string Budget { get; set; } = "--";
        public string BidType { get; set; } = "--";
        public string OptimizeTarget { get; set; } = "--";
        public string Subject { get; set; } = "--";
        public string TotalFavorite { get; set; } = "--";
        public string CPM { get; set; } = "--";
        public string LaunchDays { get; set; } = "--";
        public string LaunchDate { get; set; } = "--";
        public string TimeDiscount { get; set; } = "--";
        public string GroupName { get; set; } = "--";
        public string PlanId { get; set; } = "--";
    }
}
