using System.Collections.Generic;

namespace PelneFen.Models
{
    /// <summary>
    /// 人群定向计划实体（继承标准计划）
    /// </summary>
    public class CrowdPlan : PlanItem
    {
        /// <summary>
        /// 计划类型标识
        /// </summary>
        public string PlanType { get; set; } = "Crowd";

        #region 人群定向特有字段

        /// <summary>
        /// 关联的人群包ID列表
        /// </summary>
        public List<string> CrowdIds { get; set; } = new List<string>();

        /// <summary>
        /// 定向类型：Crowd(人群) / Demographic(人口属性)
        /// </summary>
        public string TargetType { get; set; } = "Demographic";

        /// <summary>
        /// 性别定向：All / Male / Female
        /// </summary>
        public string Gender { get; set; } = "All";

        /// <summary>
        /// 年龄范围ID（平台固定枚举）
        /// </summary>
        public string? AgeRange { get; set; }

        /// <summary>
        /// 消费能力：All / Low / Medium / High
        /// </summary>
        public string SpendingPower { get; set; } = "All";

        /// <summary>
        /// 目标地域列表（精准定向地域ID）
        /// </summary>
        public List<string> TargetRegions { get; set; } = new List<string>();

        /// <summary>
        /// 天气条件：晴天/雨天等
        /// </summary>
        public List<string> WeatherConditions { get; set; } = new List<string>();

        /// <summary>
        /// 人群溢价百分比
        /// </summary>
        public int CrowdPremiumPercent { get; set; } = 0;

        /// <summary>
        /// 关联的店铺ID列表（支持多店铺）
        /// </summary>
        public List<string> ShopIds { get; set; } = new List<string>();

        #endregion
    }
}
