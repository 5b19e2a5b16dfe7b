using System.Text.Json.Serialization;

namespace PelneFen.Models;

/// <summary>
/// 反馈提交模型
/// </summary>
public class FeedbackModel
{
    /// <summary>
    /// 联系方式
    /// </summary>
    public string? Contact { get; set; }

    /// <summary>
    /// 项目ID
    /// </summary>
    public string ProjectId { get; set; } = "RenlevelAiWanXiang";

    /// <summary>
    /// 反馈类型
    /// </summary>
    public string Type { get; set; } = "bug";

    /// <summary>
    /// 标题
    /// </summary>
    public string Title { get; set; } = "";

    /// <summary>
    /// 描述
    /// </summary>
    [JsonPropertyName("content")]
    public string Description { get; set; } = "";
}

/// <summary>
/// 反馈结果
/// </summary>
public class FeedbackResult
{
    /// <summary>
    /// 是否成功
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// 反馈ID
    /// </summary>
    public long? FeedbackId { get; set; }

    /// <summary>
    /// 消息
    /// </summary>
    public string Message { get; set; } = "";
}

/// <summary>
/// 反馈历史项
/// </summary>
public class FeedbackHistoryItem
{
    /// <summary>
    /// 反馈ID
    /// </summary>
    public string Id { get; set; } = "";

    /// <summary>
    /// 类型
    /// </summary>
    public string Type { get; set; } = "";

    /// <summary>
    /// 标题
    /// </summary>
    public string Title { get; set; } = "";

    /// <summary>
    /// 状态
    /// </summary>
    public string Status { get; set; } = "待处理";

    /// <summary>
    /// 提交时间
    /// </summary>
    public DateTime SubmitTime { get; set; }

    /// <summary>
    /// 格式化时间
    /// </summary>
    public string FormattedTime => SubmitTime.ToString("yyyy-MM-dd HH:mm");
}
