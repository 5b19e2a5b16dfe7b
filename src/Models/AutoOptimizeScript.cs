/*
 * Holds one automatic optimisation rule: the plan type and shops it targets, the data period, the
 * trigger conditions, the action to take and when to run, plus run statistics. Properties marked
 * JsonIgnore are derived display values and are not serialised. CalculateNextRunTime works out the
 * next run from ExecutionTime, ScheduleType, WeekDays, IntervalDays and LastRunTime. It only
 * returns the value, so a caller assigns NextRunTime, whose setter also notifies NextRunTimeText.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System;
using System.Linq;
using System.Text.Json.Serialization;

namespace PelneFen.Models
{
    /// <summary>
    /// 自动优化脚本模型
    /// </summary>
    public class AutoOptimizeScript : INotifyPropertyChanged
    {
        private DateTime? _lastRunTime;
        private DateTime? _nextRunTime;
        private string? _lastError;

        public AutoOptimizeScript()
        {
            // A new instance gets a 32-character hex GUID without dashes (format "N") and empty
            // collections, so the lists and dictionary are non-null unless something later assigns
            // null.
            Id = Guid.NewGuid().ToString("N");
            Conditions = new List<OptimizeCondition>();
            TargetShopIds = new List<string>();
            WeekDays = new List<DayOfWeek>();
            ActionParams = new Dictionary<string, object>();
        }

        /// <summary>
        /// 脚本唯一ID
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// 脚本名称
        /// </summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// 脚本描述
        /// </summary>
        public string Description { get; set; } = string.Empty;

        /// <summary>
        /// Defaults to enabled; when disabled, CalculateNextRunTime returns null, NextRunTimeText
        /// shows "--" and StatusText shows the disabled label.
        /// </summary>
        private bool _isEnabled = true;
        /// <summary>
        /// 是否启用
        /// </summary>
        public bool IsEnabled
        {
            get => _isEnabled;
            set
            {
                if (_isEnabled != value)
                {
                    _isEnabled = value;
                    OnPropertyChanged(nameof(IsEnabled));
                }
            }
        }

        /// <summary>
        /// 是否内置脚本（不可删除）
        /// </summary>
        public bool IsBuiltIn { get; set; } = false;

        #region 计划类型筛选

        /// <summary>
        /// 计划类型筛选 (1=标准计划, 2=智能推广, 3=人群定向)
        /// </summary>
        public int PlanType { get; set; } = 1;

        #endregion

        #region 店铺筛选

        /// <summary>
        /// 目标店铺ID列表（空=全部店铺）
        /// </summary>
        public List<string> TargetShopIds { get; set; }

        /// <summary>
        /// 是否应用到全部店铺
        /// </summary>
        [JsonIgnore]
        public bool IsAllShops => TargetShopIds == null || TargetShopIds.Count == 0;

        #endregion

        #region 数据周期

        /// <summary>
        /// 数据统计周期 (1=当天, 7=7天, 15=15天, 30=30天)
        /// </summary>
        public int DataDays { get; set; } = 7;

        /// <summary>
        /// The four listed periods get fixed labels; any other count falls through to the generic
        /// form, e.g. DataDays 3 gives "近3天".
        /// </summary>
        [JsonIgnore]
        public string DataDaysText => DataDays switch
        {
            1 => "当天",
            7 => "近7天",
            15 => "近15天",
            30 => "近30天",
            _ => $"近{DataDays}天"
        };

        #endregion

        #region 触发条件

        /// <summary>
        /// 多条件组合方式
        /// </summary>
        public ConditionLogic ConditionLogic { get; set; } = ConditionLogic.And;

        /// <summary>
        /// 最小满足条件数（仅当ConditionLogic=NOf时使用）
        /// </summary>
        public int MinConditionCount { get; set; } = 1;

        /// <summary>
        /// 条件列表
        /// </summary>
        public List<OptimizeCondition> Conditions { get; set; }

        #endregion

        #region 触发执行操作

        /// <summary>
        /// 触发时执行的操作类型
        /// </summary>
        public OptimizeActionType ActionType { get; set; } = OptimizeActionType.Pause;

        /// <summary>
        /// 操作参数（JSON格式，如复制操作的延迟配置）
        /// </summary>
        public Dictionary<string, object> ActionParams { get; set; }

        #endregion

        #region 调度配置

        /// <summary>
        /// 调度类型
        /// </summary>
        public ScheduleType ScheduleType { get; set; } = ScheduleType.Daily;

        /// <summary>
        /// 执行时间 (HH:mm格式)
        /// </summary>
        public string ExecutionTime { get; set; } = "10:00";

        /// <summary>
        /// 每周执行的星期几
        /// </summary>
        public List<DayOfWeek> WeekDays { get; set; }

        /// <summary>
        /// 隔天数（用于Interval模式）
        /// </summary>
        public int IntervalDays { get; set; } = 1;

        #endregion

        #region 运行状态

        /// <summary>
        /// 上次执行时间
        /// </summary>
        public DateTime? LastRunTime
        {
            get => _lastRunTime;
            set
            {
                if (_lastRunTime != value)
                {
                    _lastRunTime = value;
                    OnPropertyChanged(nameof(LastRunTime));
                    // LastRunTimeText is derived from LastRunTime, so it is notified alongside it
                    // for bound views to refresh.
                    OnPropertyChanged(nameof(LastRunTimeText));
                }
            }
        }

        /// <summary>
        /// Month-day and hour:minute without the year; a null time gives the not-yet-run label.
        /// </summary>
        [JsonIgnore]
        public string LastRunTimeText => LastRunTime?.ToString("MM-dd HH:mm") ?? "未执行";

        /// <summary>
        /// 下次计划执行时间（启动时计算）
        /// </summary>
        [JsonIgnore]
        public DateTime? NextRunTime
        {
            get => _nextRunTime;
            set
            {
                if (_nextRunTime != value)
                {
                    _nextRunTime = value;
                    OnPropertyChanged(nameof(NextRunTime));
                    OnPropertyChanged(nameof(NextRunTimeText));
                }
            }
        }

        /// <summary>
        /// 下次执行时间文本显示
        /// </summary>
        [JsonIgnore]
        public string NextRunTimeText
        {
            get
            {
                if (!IsEnabled)
                    return "--";

                if (!NextRunTime.HasValue)
                    return "--";

                // Computed against the clock each time it is read, but change notifications fire
                // only when NextRunTime is set, so a bound view shows the text from its last
                // refresh.
                var now = DateTime.Now;
                var diff = NextRunTime.Value - now;

                // Remaining time is truncated to whole units: 45 seconds or an overdue time gives
                // the imminent label, 90 minutes gives TotalHours 1.5 and so "1小时后", 3.9 days
                // gives "3天后", and a week or more shows the absolute time.
                if (diff.TotalMinutes < 1)
                    return "即将执行";
                if (diff.TotalMinutes < 60)
                    return $"{(int)diff.TotalMinutes}分钟后";
                if (diff.TotalHours < 24)
                    return $"{(int)diff.TotalHours}小时后";
                if (diff.TotalDays < 7)
                    return $"{(int)diff.TotalDays}天后";

                return NextRunTime.Value.ToString("MM-dd HH:mm");
            }
        }

        /// <summary>
        /// 累计成功执行次数
        /// </summary>
        public int SuccessCount { get; set; } = 0;

        /// <summary>
        /// 累计失败执行次数
        /// </summary>
        public int FailCount { get; set; } = 0;

        /// <summary>
        /// 最后一次错误信息
        /// </summary>
        public string LastError
        {
            get => _lastError;
            set
            {
                if (_lastError != value)
                {
                    _lastError = value;
                    OnPropertyChanged(nameof(LastError));
                    OnPropertyChanged(nameof(HasError));
                }
            }
        }

        /// <summary>
        /// Any non-empty LastError counts as an error; assigning null or an empty string clears it.
        /// </summary>
        [JsonIgnore]
        public bool HasError => !string.IsNullOrEmpty(LastError);

        /// <summary>
        /// Disabled takes precedence, so a disabled script with an error still shows "已禁用".
        /// </summary>
        [JsonIgnore]
        public string StatusText => !IsEnabled ? "已禁用" : (HasError ? "有错误" : "正常");

        #endregion

        #region 辅助方法

        /// <summary>
        /// 获取计划类型名称
        /// </summary>
        [JsonIgnore]
        public string PlanTypeText => PlanType switch
        {
            1 => "标准计划",
            2 => "智能推广",
            3 => "人群定向",
            _ => "未知"
        };

        /// <summary>
        /// 获取调度说明文本
        /// </summary>
        [JsonIgnore]
        public string ScheduleText => ScheduleType switch
        {
            ScheduleType.Daily => "每天 " + ExecutionTime,
            ScheduleType.Weekly => "每周" + string.Join("、", WeekDays.Select(d => d.ToString())) + " " + ExecutionTime,
            ScheduleType.Interval => $"隔{IntervalDays}天 {ExecutionTime}",
            _ => "未知"
        };

        /// <summary>
        /// 获取操作类型名称
        /// </summary>
        [JsonIgnore]
        public string ActionTypeText => ActionType switch
        {
            OptimizeActionType.Pause => "暂停计划",
            OptimizeActionType.Delete => "删除计划",
            OptimizeActionType.Copy => "复制计划",
            _ => "未知"
        };

        #endregion

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName supplies the calling member's name when none is passed; the setters
        /// here pass names explicitly so they can also notify derived properties.
        /// </summary>
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        /// <summary>
        /// 计算下次运行时间
        /// </summary>
        public DateTime? CalculateNextRunTime()
        {
            if (!IsEnabled) return null;

            // 解析执行时间
            var parts = ExecutionTime.Split(':');
            // ExecutionTime must contain a colon with integer parts; without a colon parts[1]
            // throws, non-numeric parts make int.Parse throw, and an hour over 23 or minute over
            // 59 makes the DateTime constructor throw.
            var targetHour = int.Parse(parts[0]);
            var targetMinute = int.Parse(parts[1]);

            var now = DateTime.Now;
            // Today's date at the configured time with seconds zeroed is the reference every
            // schedule branch compares against now.
            var todayExecTime = new DateTime(now.Year, now.Month, now.Day, targetHour, targetMinute, 0);

            // An undefined ScheduleType value yields null.
            return ScheduleType switch
            {
                ScheduleType.Daily => CalculateNextDailyRun(now, todayExecTime),
                ScheduleType.Weekly => CalculateNextWeeklyRun(now, todayExecTime),
                ScheduleType.Interval => CalculateNextIntervalRun(now, todayExecTime),
                _ => null
            };
        }

        private DateTime? CalculateNextDailyRun(DateTime now, DateTime todayExecTime)
        {
            // Only a strictly later time runs today: with 10:00 configured and now 10:00:30, the
            // result is tomorrow at 10:00.
            if (todayExecTime > now)
                return todayExecTime;

            return todayExecTime.AddDays(1);
        }

        private DateTime? CalculateNextWeeklyRun(DateTime now, DateTime todayExecTime)
        {
            // No weekdays means no weekly run.
            if (WeekDays == null || WeekDays.Count == 0) return null;

            // 如果今天在设定日期列表中且执行时间未到
            if (WeekDays.Contains(now.DayOfWeek) && todayExecTime > now)
                return todayExecTime;

            // 查找下一个符合条件的日期
            for (int i = 1; i <= 7; i++)
            {
                // Days 1 to 7 ahead cover every weekday once, and day 7 is today's weekday next
                // week, which handles a single-weekday schedule whose time today has passed.
                var nextDate = now.AddDays(i);
                if (WeekDays.Contains(nextDate.DayOfWeek))
                    return new DateTime(nextDate.Year, nextDate.Month, nextDate.Day, todayExecTime.Hour, todayExecTime.Minute, 0);
            }

            return null;
        }

        private DateTime? CalculateNextIntervalRun(DateTime now, DateTime todayExecTime)
        {
            // With no previous run the interval is ignored and the schedule behaves like Daily.
            if (!LastRunTime.HasValue)
            {
                // 从未运行过，直接在配置时间执行
                if (todayExecTime > now)
                    return todayExecTime;
                return todayExecTime.AddDays(1);
            }

            // 基于上次执行时间计算下次执行
            var nextDate = LastRunTime.Value.AddDays(IntervalDays);
            // Only the date is kept and the configured time replaces the clock time: a run at
            // 10:05 on day D with IntervalDays 2 and ExecutionTime 10:00 gives day D+2 at 10:00.
            nextDate = new DateTime(nextDate.Year, nextDate.Month, nextDate.Day, todayExecTime.Hour, todayExecTime.Minute, 0);

            // 如果计算出的日期已经过去了，就在今天执行
            if (nextDate <= now)
            {
                // Missed intervals do not accumulate; an overdue date falls back to today's
                // configured time if still ahead, otherwise tomorrow's.
                if (todayExecTime > now)
                    return todayExecTime;
                return todayExecTime.AddDays(1);
            }

            return nextDate;
        }
    }
}
