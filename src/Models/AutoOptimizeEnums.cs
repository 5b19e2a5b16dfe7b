namespace PelneFen.Models;

// 以下枚举以数字保存在 Config/autoscripts.json 中，值的顺序即文件格式，不可调整。

/// <summary>
/// 调度类型
/// </summary>
public enum ScheduleType
{
    /// <summary>
    /// 每天
    /// </summary>
    Daily,

    /// <summary>
    /// 每周指定星期
    /// </summary>
    Weekly,

    /// <summary>
    /// 隔N天
    /// </summary>
    Interval
}

/// <summary>
/// 优化操作类型
/// </summary>
public enum OptimizeActionType
{
    /// <summary>
    /// 暂停计划
    /// </summary>
    Pause,

    /// <summary>
    /// 删除计划
    /// </summary>
    Delete,

    /// <summary>
    /// 复制计划
    /// </summary>
    Copy
}

/// <summary>
/// 多条件组合方式
/// </summary>
public enum ConditionLogic
{
    /// <summary>
    /// 全部满足（新脚本的默认值，与 All 相同）
    /// </summary>
    And,

    /// <summary>
    /// 全部满足
    /// </summary>
    All,

    /// <summary>
    /// 任一满足
    /// </summary>
    Any,

    /// <summary>
    /// 至少满足 MinConditionCount 个
    /// </summary>
    Count
}
