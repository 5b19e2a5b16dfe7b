namespace PelneFen.Services
{
    /// <summary>
    /// 数据缓存服务（主界面持有，暂无成员）
    /// </summary>
    public class DataCacheService
    {
    }
}
