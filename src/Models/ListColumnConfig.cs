/*
 * Settings objects for list columns: ListColumnConfig stores the column setup of one list type
 * with a last-updated stamp, and ColumnFilterInfo holds the state of one column's filter popup,
 * which is a numeric range, a fuzzy text match or a checklist of values.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using PelneFen.Converters;

namespace PelneFen.Models
{
    /// <summary>
    /// 列表列配置
    /// </summary>
    public class ListColumnConfig
    {
        public ListType ListType { get; set; }
        public List<ColumnConfig> Columns { get; set; } = new List<ColumnConfig>();
        public System.DateTime LastUpdated { get; set; } = System.DateTime.Now;
    }

    /// <summary>
    /// 列筛选信息（用于筛选弹窗）
    /// </summary>
    public class ColumnFilterInfo
    {
        public string ColumnName { get; set; } = string.Empty;
        /// <summary>
        /// For text columns without fuzzy matching, any unselected entry marks the filter active
        /// and an empty collection means none; numeric columns count as filtered when either bound
        /// is non-empty, and enabling fuzzy match counts even without search text.
        /// </summary>
        public ObservableCollection<ColumnFilterItem> Items { get; set; } = new ObservableCollection<ColumnFilterItem>();
        
        /// <summary>
        /// 是否为数值列
        /// </summary>
        public bool IsNumericColumn { get; set; }
        
        /// <summary>
        /// 最小值（数值列范围选择）
        /// </summary>
        public string? MinValue { get; set; }
        
        /// <summary>
        /// 最大值（数值列范围选择）
        /// </summary>
        public string? MaxValue { get; set; }
        
        /// <summary>
        /// 模糊搜索文本
        /// </summary>
        public string? FuzzyMatchText { get; set; }
        
        /// <summary>
        /// 是否启用模糊匹配
        /// </summary>
        public bool UseFuzzyMatch { get; set; }
        
        /// <summary>
        /// 是否有筛选条件（不是全部选中）
        /// </summary>
        public bool HasFilter => IsNumericColumn 
            ? (!string.IsNullOrEmpty(MinValue) || !string.IsNullOrEmpty(MaxValue))
            : (UseFuzzyMatch ? true : Items.Any(i => !i.IsSelected));
    }
}
