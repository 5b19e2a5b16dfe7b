using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace PelneFen.Models
{
    /// <summary>
    /// 列表类型（标准计划与智能推广共用 PlanList）
    /// </summary>
    public enum ListType
    {
        PlanList,
        DisplayPlanList,
        AdUnitList
    }

    /// <summary>
    /// 列数据类型（导出时决定单元格格式）
    /// </summary>
    public enum ColumnDataType
    {
        Currency,
        Number,
        Percent,
        Date,
        Text
    }

    /// <summary>
    /// 单列配置
    /// </summary>
    public class ColumnConfig
    {
        /// <summary>
        /// 绑定字段（属性名）
        /// </summary>
        public string Field { get; set; } = string.Empty;

        /// <summary>
        /// 列标题
        /// </summary>
        public string Header { get; set; } = string.Empty;

        /// <summary>
        /// 是否显示
        /// </summary>
        public bool IsVisible { get; set; } = true;

        /// <summary>
        /// 显示顺序
        /// </summary>
        public int SortIndex { get; set; }

        /// <summary>
        /// 列宽（像素）
        /// </summary>
        public double Width { get; set; }

        /// <summary>
        /// 数据类型
        /// </summary>
        public ColumnDataType DataType { get; set; } = ColumnDataType.Text;
    }

    /// <summary>
    /// 页面提取的列信息（列名与列索引）
    /// </summary>
    public class ColumnInfo
    {
        /// <summary>
        /// 列名
        /// </summary>
        [JsonPropertyName("title")]
        public string Title { get; set; } = string.Empty;

        /// <summary>
        /// 列索引
        /// </summary>
        [JsonPropertyName("index")]
        public int Index { get; set; }
    }

    /// <summary>
    /// 列筛选项（筛选弹窗中的一个值）
    /// </summary>
    public class ColumnFilterItem : INotifyPropertyChanged
    {
        private bool _isSelected;

        /// <summary>
        /// 值
        /// </summary>
        public string Value { get; set; } = string.Empty;

        /// <summary>
        /// 显示文本
        /// </summary>
        public string DisplayText { get; set; } = string.Empty;

        /// <summary>
        /// 是否选中
        /// </summary>
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected != value)
                {
                    _isSelected = value;
                    OnPropertyChanged();
                }
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

namespace PelneFen.Converters
{
    /// <summary>
    /// 命名空间占位：ListColumnConfig.cs 引用 PelneFen.Converters，但其中没有被使用的类型（实际转换器在 PelneFen.Views.Converters）
    /// </summary>
    internal static class ConvertersNamespace
    {
    }
}
