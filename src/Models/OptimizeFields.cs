/*
 * Static lookup tables for building optimisation conditions: metric property names mapped to their
 * Chinese display labels, and the six comparison operators offered.
 */
using System.Collections.Generic;

namespace PelneFen.Models
{
    /// <summary>
    /// 字段配置 - 字段名 -> 中文名称
    /// </summary>
    public static class OptimizeFields
    {
        /// <summary>
        /// Uses the default case-sensitive comparer, so lookups must match casing exactly, such as
        /// "ROI" or "Ctr".
        /// </summary>
        public static readonly Dictionary<string, string> AvailableFields = new Dictionary<string, string>
        {
            // 基础指标
            { "Impressions", "展现量" },
            { "Clicks", "点击量" },
            { "Cost", "花费" },
            { "GMV", "成交金额" },
            { "Orders", "成交笔数" },
            { "Ctr", "点击率(%)" },
            { "Cvr", "转化率(%)" },
            { "ROI", "ROI投产比" },
            
            // 扩展指标
            { "CartCount", "加购数" },
            { "FavoriteCount", "收藏数" },
            { "Cpc", "平均点击花费" },
            { "CPM", "千次展现花费" },
            { "CartRate", "加购率(%)" },
            
            // 投放指标
            { "LaunchDays", "投放天数" }
        };

        /// <summary>
        /// 支持的运算符
        /// </summary>
        public static readonly string[] Operators = new[] { ">", "<", ">=", "<=", "==", "!=" };
    }
}
