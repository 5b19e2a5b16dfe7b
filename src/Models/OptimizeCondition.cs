/*
 * Holds one row of a rule: a metric field name, a comparison operator and a numeric threshold.
 * Field and Operator store the short internal forms, such as "Cost" and ">=", and only these and
 * Value go into JSON. The UI can instead bind the Chinese display forms. FieldDisplayName and
 * OperatorDisplay translate between the two forms in both directions through static lookup tables,
 * and the reverse tables are built from the forward ones.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using System.ComponentModel;

namespace PelneFen.Models
{
    /// <summary>
    /// 优化条件 - 一行数据模型
    /// </summary>
    public class OptimizeCondition : INotifyPropertyChanged
    {
        // 字段名 → 显示名映射
        private static readonly Dictionary<string, string> FieldNameToDisplay = new Dictionary<string, string>
        {
            { "Impressions", "展现量" },
            { "Clicks", "点击量" },
            { "Cost", "花费" },
            { "GMV", "成交金额" },
            { "Orders", "成交笔数" },
            { "Ctr", "点击率(%)" },
            { "Cvr", "转化率(%)" },
            { "ROI", "ROI投产比" },
            { "CartCount", "加购数" },
            { "FavoriteCount", "收藏数" },
            { "Cpc", "平均点击花费" },
            { "CPM", "千次展现花费" },
            { "CartRate", "加购率(%)" },
            { "LaunchDays", "投放天数" }
        };

        // 显示名 → 字段名映射（静态，避免重复创建）
        private static readonly Dictionary<string, string> DisplayToFieldName =
            FieldNameToDisplay.ToDictionary(x => x.Value, x => x.Key);

        // 运算符字符 → 显示名映射
        private static readonly Dictionary<string, string> OperatorToDisplay = new Dictionary<string, string>
        {
            { ">", "大于 (>)" },
            { "<", "小于 (<)" },
            { ">=", "大于等于 (>=)" },
            { "<=", "小于等于 (<=)" },
            { "==", "等于 (==)" },
            { "!=", "不等于 (!=)" }
        };

        // 显示名 → 字符映射（静态，避免重复创建）
        private static readonly Dictionary<string, string> DisplayToOperator =
            OperatorToDisplay.ToDictionary(x => x.Value, x => x.Key);

        private string _field = string.Empty;
        private string _operator = string.Empty;
        private double _value;

        /// <summary>
        /// 字段名（英文字段名，用于筛选逻辑）
        /// </summary>
        public string Field
        {
            get => _field;
            set
            {
                // There is no equality check, so every assignment raises events for both Field and
                // FieldDisplayName, and controls bound to either one refresh.
                _field = value;
                OnPropertyChanged(nameof(Field));
                OnPropertyChanged(nameof(FieldDisplayName));
            }
        }

        /// <summary>
        /// 运算符字符（如 &gt;、&lt;、&gt;= 等）
        /// </summary>
        public string Operator
        {
            get => _operator;
            set
            {
                // Like Field, this raises events for both the symbol and its display form on every
                // write.
                _operator = value;
                OnPropertyChanged(nameof(Operator));
                OnPropertyChanged(nameof(OperatorDisplay));
            }
        }

        /// <summary>
        /// 数值
        /// </summary>
        public double Value
        {
            get => _value;
            set
            {
                // Value also notifies on every write, even when the number is unchanged.
                _value = value;
                OnPropertyChanged(nameof(Value));
            }
        }

        /// <summary>
        /// 字段显示名（用于界面显示，序列化时忽略）
        /// </summary>
        [JsonIgnore]
        public string FieldDisplayName
        {
            // Unknown names pass through unchanged in both directions. Field "Foo" displays as
            // "Foo", and setting FieldDisplayName to "花费" stores "Cost".
            get => GetFieldDisplayName(Field);
            set => Field = GetFieldName(value);
        }

        /// <summary>
        /// 运算符显示名（用于界面显示，序列化时忽略）
        /// </summary>
        [JsonIgnore]
        public string OperatorDisplay
        {
            // Setting "大于等于 (>=)" stores ">=". A symbol missing from the table, such as "=", is
            // stored and shown exactly as given.
            get => GetOperatorDisplayName(Operator);
            set => Operator = GetOperatorSymbol(value);
        }

        private static string GetFieldDisplayName(string field) =>
            FieldNameToDisplay.TryGetValue(field, out var name) ? name : field;

        /// <summary>
        /// The reverse table comes from ToDictionary over the forward one, which would throw when
        /// the type loads if two fields shared a display name. The current display names are all
        /// distinct.
        /// </summary>
        private static string GetFieldName(string displayName) =>
            DisplayToFieldName.TryGetValue(displayName, out var field) ? field : displayName;

        private static string GetOperatorDisplayName(string op) =>
            OperatorToDisplay.TryGetValue(op, out var name) ? name : op;

        private static string GetOperatorSymbol(string displayName) =>
            DisplayToOperator.TryGetValue(displayName, out var op) ? op : displayName;

        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
