namespace PelneFen.Models;

/// <summary>
/// 计划实体基类（人群定向计划 CrowdPlan 继承自它）
/// </summary>
public class PlanItem
{
}
