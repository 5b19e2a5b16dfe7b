namespace PelneFen.Services
{
    /// <summary>
    /// 店铺激活状态
    /// </summary>
    public enum ShopActivationStatus
    {
        /// <summary>
        /// 未激活
        /// </summary>
        NotActivated,

        /// <summary>
        /// 已过期
        /// </summary>
        Expired,

        /// <summary>
        /// 已激活
        /// </summary>
        Active
    }
}
