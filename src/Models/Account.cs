namespace PelneFen.Models
{
    /// <summary>
    /// 账户数据模型
    /// </summary>
    public class Account
    {
        /// <summary>
        /// 账户唯一标识
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");

        /// <summary>
        /// 账户名称（用于显示标签页）
        /// </summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// 淘宝账号
        /// </summary>
        public string TaobaoAccount { get; set; } = string.Empty;

        /// <summary>
        /// 淘宝密码
        /// </summary>
        public string Password { get; set; } = string.Empty;

        /// <summary>
        /// 店铺名称
        /// </summary>
        public string ShopName { get; set; } = string.Empty;

        /// <summary>
        /// 是否勾选记住密码
        /// </summary>
        public bool RememberPassword { get; set; }

        /// <summary>
        /// 最后登录时间
        /// </summary>
        public DateTime? LastLoginTime { get; set; }

        /// <summary>
        /// 账户状态（如：正常、已过期等）
        /// </summary>
        public string Status { get; set; } = "Normal";

        /// <summary>
        /// 账户独立缓存文件夹路径（绝对路径）
        /// </summary>
        public string CachePath { get; set; } = string.Empty;

        /// <summary>
        /// 缓存的 Cookie 数据 (JSON格式)
        /// </summary>
        public string? CookieData { get; set; }
    }
}
