using System;

namespace PelneFen.Models
{
    /// <summary>
    /// 店铺浏览器缓存配置
    /// </summary>
    public class BrowserCacheConfig
    {
        /// <summary>
        /// 对应的账号ID
        /// </summary>
        public string AccountId { get; set; } = string.Empty;

        /// <summary>
        /// 淘宝账号（维格表中的淘宝账号字段）
        /// </summary>
        public string TaobaoAccount { get; set; } = string.Empty;

        /// <summary>
        /// 店铺名称
        /// </summary>
        public string ShopName { get; set; } = string.Empty;

        /// <summary>
        /// 缓存文件夹名称（基于淘宝账号生成）
        /// </summary>
        public string CacheFolderName { get; set; } = string.Empty;

        /// <summary>
        /// 创建时间
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.Now;

        /// <summary>
        /// 最后使用时间
        /// </summary>
        public DateTime LastUsedAt { get; set; } = DateTime.Now;

        /// <summary>
        /// 远程调试端口（每个账号独立端口）
        /// </summary>
        public int RemoteDebugPort { get; set; } = 9222;
    }
}
