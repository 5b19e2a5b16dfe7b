/*
 * These classes describe the JSON result of extracting one page of plans: the plan rows, paging
 * figures, summary totals, column settings, optional debug details and an error text. Lists and
 * nested objects start out empty rather than null, so a payload that leaves them out still gives
 * usable objects. Debug and Error stay null unless the JSON supplies them.
 */
using System.Text.Json.Serialization;

namespace PelneFen.Models;

/// <summary>
/// C# 端分页计划提取结果
/// </summary>
public class DisplayPageExtractResult
{
    // 计划列表
    [JsonPropertyName("plans")]
    public List<DisplayPlanData> Plans { get; set; } = new();

    // 分页信息
    [JsonPropertyName("pagination")]
    public DisplayPaginationInfo Pagination { get; set; } = new();

    // 汇总数据（明细总计）
    [JsonPropertyName("summary")]
    public DisplaySummaryInfo Summary { get; set; } = new();

    // 列配置
    [JsonPropertyName("columns")]
    public List<ColumnInfo> Columns { get; set; } = new();

    // 调试信息
    [JsonPropertyName("debug")]
    public DisplayDebugInfo? Debug { get; set; }

    // 错误信息
    [JsonPropertyName("error")]
    public string? Error { get; set; }
}

/// <summary>
/// 分页信息（C#版）
/// </summary>
public class DisplayPaginationInfo
{
    [JsonPropertyName("currentPage")]
    public int CurrentPage { get; set; }

    [JsonPropertyName("totalPages")]
    public int TotalPages { get; set; }

    /// <summary>
    /// This property is named TotalItems in code, but it binds to the JSON key "total".
    /// </summary>
    [JsonPropertyName("total")]
    public int TotalItems { get; set; }

    [JsonPropertyName("pageSize")]
    public int PageSize { get; set; }
}

/// <summary>
/// 汇总数据（C#版）
/// </summary>
public class DisplaySummaryInfo
{
    /// <summary>
    /// Only the plan count is numeric here. The budget and metric totals stay as display strings,
    /// just like the per-plan values.
    /// </summary>
    [JsonPropertyName("totalPlans")]
    public int TotalPlans { get; set; }

    [JsonPropertyName("totalBudget")]
    public string TotalBudget { get; set; } = string.Empty;

    [JsonPropertyName("impressions")]
    public string Impressions { get; set; } = string.Empty;

    [JsonPropertyName("clicks")]
    public string Clicks { get; set; } = string.Empty;

    [JsonPropertyName("cost")]
    public string Cost { get; set; } = string.Empty;
}

/// <summary>
/// 调试信息（C#版）
/// </summary>
public class DisplayDebugInfo
{
    [JsonPropertyName("tableCount")]
    public int TableCount { get; set; }

    [JsonPropertyName("foundPlanTable")]
    public bool FoundPlanTable { get; set; }

    /// <summary>
    /// Maps a string key to an int position, and stays null when the payload has no column map.
    /// </summary>
    [JsonPropertyName("columnMap")]
    public Dictionary<string, int>? ColumnMap { get; set; }

    [JsonPropertyName("totalRows")]
    public int TotalRows { get; set; }

    [JsonPropertyName("plansExtracted")]
    public int PlansExtracted { get; set; }

    [JsonPropertyName("firstRowCells")]
    public List<FirstRowCell>? FirstRowCells { get; set; }
}

/// <summary>
/// Pairs a cell index with its text, and is used for the first-row cell list in the debug details.
/// </summary>
public class FirstRowCell
{
    [JsonPropertyName("index")]
    public int Index { get; set; }

    [JsonPropertyName("text")]
    public string Text { get; set; } = string.Empty;
}
