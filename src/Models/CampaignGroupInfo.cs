/*
 * Data types for campaign groups returned by an API: CampaignGroupInfo maps one group's JSON
 * fields through System.Text.Json property names and adds read-only display strings,
 * CampaignGroupApiResponse wraps the raw data and info sections, and CampaignGroupFetchResult
 * carries success, message, groups, business code and count back to a caller. DisplayName, for
 * instance, renders a group named X with ID 42 as "X (ID: 42)". The display properties have no
 * JsonPropertyName attribute and are derived purely from the mapped fields.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace PelneFen.Models
{
    /// <summary>
    /// 推广组信息
    /// </summary>
    public class CampaignGroupInfo
    {
        /// <summary>
        /// 推广组ID
        /// </summary>
        [JsonPropertyName("campaignGroupId")]
        public long CampaignGroupId { get; set; }

        /// <summary>
        /// 推广组名称
        /// </summary>
        [JsonPropertyName("campaignGroupName")]
        public string CampaignGroupName { get; set; } = string.Empty;

        /// <summary>
        /// 业务类型编码（来自API响应，如：onebpDisplay、onebpSearch、universalBP）
        /// </summary>
        [JsonPropertyName("bizCode")]
        public string BizCode { get; set; } = string.Empty;

        /// <summary>
        /// 推广组类型编码（如：CLASSIC_STD_SEARCH、CUSTOMIZE_STD_DISPLAY等）
        /// </summary>
        [JsonPropertyName("campaignGroupBizCode")]
        public string CampaignGroupBizCode { get; set; } = string.Empty;

        /// <summary>
        /// 推广组类型（业务类型，如：新口径标准推广、新口径智能推广等）
        /// </summary>
        [JsonPropertyName("type")]
        public string Type { get; set; } = string.Empty;

        /// <summary>
        /// 推广组原始类型
        /// </summary>
        [JsonPropertyName("originalType")]
        public int OriginalType { get; set; }

        /// <summary>
        /// 是否顶层推广组
        /// </summary>
        [JsonPropertyName("topStatus")]
        public bool TopStatus { get; set; }

        /// <summary>
        /// 显示名称（包含ID）
        /// </summary>
        public string DisplayName => $"{CampaignGroupName} (ID: {CampaignGroupId})";

        /// <summary>
        /// 业务类型中文描述（映射API响应中的bizCode）
        /// </summary>
        public string BizCodeDescription
        {
            get
            {
                // Three known bizCode values get Chinese labels; any other value, including an
                // empty string, is returned unchanged.
                return BizCode switch
                {
                    "onebpDisplay" => "人群定向",
                    "onebpSearch" => "标准/智能",
                    "universalBP" => "全部",
                    _ => BizCode
                };
            }
        }
    }

    /// <summary>
    /// 推广组列表API响应
    /// </summary>
    public class CampaignGroupApiResponse
    {
        /// <summary>
        /// Both sections are nullable, so a response missing either key deserializes with that
        /// property left null.
        /// </summary>
        [JsonPropertyName("data")]
        public CampaignGroupApiData? Data { get; set; }

        [JsonPropertyName("info")]
        public CampaignGroupApiInfo? Info { get; set; }
    }

    /// <summary>
    /// 推广组获取结果
    /// </summary>
    public class CampaignGroupFetchResult
    {
        /// <summary>
        /// 是否成功
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// 结果消息
        /// </summary>
        public string Message { get; set; } = string.Empty;

        /// <summary>
        /// 获取到的推广组列表
        /// </summary>
        public List<CampaignGroupInfo> Groups { get; set; } = new List<CampaignGroupInfo>();

        /// <summary>
        /// 业务类型编码
        /// </summary>
        public string BizCode { get; set; } = string.Empty;

        /// <summary>
        /// 总数量
        /// </summary>
        public int TotalCount { get; set; }
    }
}
