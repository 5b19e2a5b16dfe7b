namespace PelneFen
{
    /// <summary>
    /// 主题模式（以数字保存在 Config/theme.json 中，顺序不可改）
    /// </summary>
    public enum ThemeMode
    {
        /// <summary>
        /// 浅色
        /// </summary>
        Light,

        /// <summary>
        /// 深色
        /// </summary>
        Dark,

        /// <summary>
        /// 跟随系统
        /// </summary>
        System
    }
}
