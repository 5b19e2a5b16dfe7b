using System.Text.Json.Serialization;

namespace PelneFen.Models;

/// <summary>
/// 搜索推广计划列表页面提取结果（分页、汇总、列和调试信息与万相台提取结果同形）
/// </summary>
public class PageExtractResult
{
    /// <summary>
    /// 计划列表
    /// </summary>
    [JsonPropertyName("plans")]
    public List<PlanData>? Plans { get; set; }

    /// <summary>
    /// 分页信息
    /// </summary>
    [JsonPropertyName("pagination")]
    public DisplayPaginationInfo Pagination { get; set; } = new();

    /// <summary>
    /// 汇总数据（合计行）
    /// </summary>
    [JsonPropertyName("summary")]
    public DisplaySummaryInfo Summary { get; set; } = new();

    /// <summary>
    /// 列配置
    /// </summary>
    [JsonPropertyName("columns")]
    public List<ColumnInfo> Columns { get; set; } = new();

    /// <summary>
    /// 调试信息
    /// </summary>
    [JsonPropertyName("debug")]
    public DisplayDebugInfo? Debug { get; set; }

    /// <summary>
    /// 错误信息
    /// </summary>
    [JsonPropertyName("error")]
    public string? Error { get; set; }
}
