using System.Text.Json.Serialization;

namespace PelneFen.Models;

/// <summary>
/// 推广组列表API响应状态
/// </summary>
public class CampaignGroupApiInfo
{
    /// <summary>
    /// 是否成功
    /// </summary>
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    /// <summary>
    /// 错误信息
    /// </summary>
    [JsonPropertyName("message")]
    public string? Message { get; set; }

    /// <summary>
    /// 错误码
    /// </summary>
    [JsonPropertyName("errorCode")]
    public string? ErrorCode { get; set; }
}

/// <summary>
/// 推广组列表API响应数据
/// </summary>
public class CampaignGroupApiData
{
    /// <summary>
    /// 推广组列表
    /// </summary>
    [JsonPropertyName("list")]
    public List<CampaignGroupInfo>? List { get; set; }

    /// <summary>
    /// 总数
    /// </summary>
    [JsonPropertyName("count")]
    public int Count { get; set; }
}
