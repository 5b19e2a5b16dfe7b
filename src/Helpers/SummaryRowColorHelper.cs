/*
 * Picks a summary-row text brush for a column by searching its header for keyword substrings, with
 * LabelColor reusing the gray brush. GetColorByColumnName tests the keyword groups in a fixed
 * order and returns on the first hit, so a header that matches several groups takes the earlier
 * group's color.
 */
using System.Windows.Media;

namespace PelneFen.Helpers
{
    /// <summary>
    /// 汇总行文字颜色 - 按列标题关键字取色（花费类红色，成交/收益类绿色，流量类蓝色，其余灰色）
    /// </summary>
    public static class SummaryRowColorHelper
    {
        /// <summary>
        /// Each brush is built once by CreateBrush and frozen, so the same instance can be shared
        /// by every cell and used directly as a style setter value.
        /// </summary>
        private static readonly Brush Green = CreateBrush(0x22, 0xC5, 0x5E);
        private static readonly Brush Red = CreateBrush(0xEF, 0x44, 0x44);
        private static readonly Brush Gray = CreateBrush(0x6B, 0x72, 0x80);
        private static readonly Brush Blue = CreateBrush(0x3B, 0x82, 0xF6);

        /// <summary>
        /// 标签颜色（盈亏合计可正可负，用中性色）
        /// </summary>
        public static Brush LabelColor => Gray;

        /// <summary>
        /// 按列标题取汇总行文字颜色（已冻结，可直接用作 Setter 值）
        /// </summary>
        public static Brush GetColorByColumnName(string header)
        {
            if (string.IsNullOrEmpty(header)) return Gray;
            // Order decides overlaps: a header such as "花费ROI" matches this group before the green
            // group's "ROI" and comes out red.
            if (ContainsAny(header, "花费", "消耗", "成本", "预算")) return Red;
            if (ContainsAny(header, "成交", "销售", "投产", "ROI", "转化", "加购", "收藏", "盈亏", "盈利", "利润")) return Green;
            if (ContainsAny(header, "展现", "点击", "曝光", "访客")) return Blue;
            return Gray;
        }

        private static bool ContainsAny(string header, params string[] keywords)
        {
            return keywords.Any(header.Contains);
        }

        private static Brush CreateBrush(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }
    }
}
