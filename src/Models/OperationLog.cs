/*
 * OperationLog is one log entry. Its computed properties format the timestamp, add the item count
 * to the summary and decide whether details can be shown. LogFilter gathers optional shop, module,
 * time range and keyword conditions, along with paging values.
 */
using System.Collections.Generic;

namespace PelneFen.Models;

/// <summary>
/// 操作日志记录
/// </summary>
public class OperationLog
{
    public long Id { get; set; }
    public DateTime Timestamp { get; set; }
    public string ShopName { get; set; } = string.Empty;
    public string Module { get; set; } = string.Empty;
    public string Action { get; set; } = string.Empty;
    /// <summary>
    /// DisplayText adds the count only when ItemCount is above 1. For example, Summary "X" with 3
    /// items shows "X (3项)", while 0 or 1 item shows "X" alone.
    /// </summary>
    public string Summary { get; set; } = string.Empty;

    /// <summary>
    /// 批量操作批次ID（用于详情下钻）
    /// </summary>
    public string? BatchId { get; set; }

    /// <summary>
    /// 影响项数
    /// </summary>
    public int ItemCount { get; set; }

    /// <summary>
    /// 格式化时间显示
    /// </summary>
    public string TimeString => Timestamp.ToString("HH:mm:ss");

    /// <summary>
    /// 格式化日期显示
    /// </summary>
    public string DateString => Timestamp.ToString("yyyy-MM-dd");

    /// <summary>
    /// 显示文本（带项数）
    /// </summary>
    public string DisplayText => ItemCount > 1
        ? $"{Summary} ({ItemCount}项)"
        : Summary;

    /// <summary>
    /// 是否有详情可查看
    /// </summary>
    public bool HasDetails => !string.IsNullOrEmpty(BatchId) && ItemCount > 0;
}

/// <summary>
/// 日志筛选条件
/// </summary>
public class LogFilter
{
    /// <summary>
    /// Every condition here is nullable, so a new filter sets none of them. Only the paging values
    /// have defaults.
    /// </summary>
    public List<string>? ShopIds { get; set; }
    public List<string>? Modules { get; set; }
    public DateTime? StartTime { get; set; }
    public DateTime? EndTime { get; set; }
    public string? Keyword { get; set; }
    /// <summary>
    /// New filters ask for page value 1 with 20 entries per page unless these are changed.
    /// </summary>
    public int PageIndex { get; set; } = 1;
    public int PageSize { get; set; } = 20;
}
