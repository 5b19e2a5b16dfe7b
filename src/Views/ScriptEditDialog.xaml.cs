/*
 * Backs a WPF dialog that edits one AutoOptimizeScript, with the window serving as its own binding
 * source. Each group of radio-style bool properties keeps one flag true and writes the matching
 * value straight into Script. SetScript loads an existing task by pushing its values through those
 * same setters; otherwise the constructor's new task is edited. Save_Click validates the inputs
 * and closes with DialogResult true, and GetScript then copies the edited conditions and chosen
 * shop ids into that same Script object. Schedule, weekday and time edits all lead to
 * UpdateNextRunPreview, so the next-run text follows every change.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using PelneFen.Models;
using PelneFen.Services;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace PelneFen.Views
{
    public partial class ScriptEditDialog : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// The object being edited. After SetScript it is the caller's own instance, so every
        /// setter below changes that object directly.
        /// </summary>
        private AutoOptimizeScript _script;
        /// <summary>
        /// Working list bound to the condition editor. It reaches Script.Conditions only when
        /// GetScript runs.
        /// </summary>
        private ObservableCollection<OptimizeCondition> _conditions;
        /// <summary>
        /// One entry per account from AccountService. The IsSelected flags here, not
        /// Script.TargetShopIds, hold the shop choice until GetScript.
        /// </summary>
        private ObservableCollection<ShopSelectItem> _availableShops;
        private string _windowTitle = "编辑优化任务";
        /// <summary>
        /// Each flag group below works as a radio group: one field starts true, and the setters
        /// only ever set one flag true and clear its siblings.
        /// </summary>
        private bool _planTypeStandard = true;
        private bool _planTypeSmart;
        private bool _planTypeDisplay;
        private bool _isAllShops = true;
        private bool _isSelectShops;
        private bool _logicAll = true;
        private bool _logicAny = false;
        private bool _logicCount = false;
        private bool _scheduleDaily = true;
        private bool _scheduleWeekly;
        private bool _scheduleInterval;
        /// <summary>
        /// Weekday flags all start false. Any change rebuilds Script.WeekDays from them through
        /// UpdateWeekDays.
        /// </summary>
        private bool _monday;
        private bool _tuesday;
        private bool _wednesday;
        private bool _thursday;
        private bool _friday;
        private bool _saturday;
        private bool _sunday;
        /// <summary>
        /// Hour and minute are kept as raw text from the input boxes. They are range-checked only
        /// in Save_Click.
        /// </summary>
        private string _hour = "10";
        private string _minute = "00";
        private bool _dataDaysToday;
        private bool _dataDays7 = true;
        private bool _dataDays15;
        private bool _dataDays30;
        private bool _actionPause = true;
        private bool _actionDelete;
        private bool _actionCopy;

        /// <summary>
        /// Replacing Script notifies only Script itself. SetScript relies on the setters it calls
        /// next to refresh the derived properties.
        /// </summary>
        public AutoOptimizeScript Script
        {
            get => _script;
            set { _script = value; OnPropertyChanged(); }
        }

        public ObservableCollection<OptimizeCondition> Conditions
        {
            get => _conditions;
            set { _conditions = value; OnPropertyChanged(); }
        }

        public ObservableCollection<ShopSelectItem> AvailableShops
        {
            get => _availableShops;
            set { _availableShops = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Recomputed on each read, but bindings refresh it only when its name is raised, as the
        /// loaders and bulk-select handlers do. This class does not raise it when a single shop's
        /// IsSelected changes.
        /// </summary>
        public int SelectedShopCount => AvailableShops?.Count(s => s.IsSelected) ?? 0;
        public string WindowTitle
        {
            get => _windowTitle;
            set 
            { 
                _windowTitle = value; 
                // Also sets Window.Title, so the title bar changes even without a binding on
                // WindowTitle.
                Title = value;  
                OnPropertyChanged(); 
            }
        }
        /// <summary>
        /// Maps to PlanType 1. A false value, such as an unchecked radio button or SetScript
        /// passing a non-matching type, changes nothing and only re-raises the notification. A flag
        /// is cleared only when a sibling is set true.
        /// </summary>
        public bool PlanTypeStandard
        {
            get => _planTypeStandard;
            set
            {
                if (value)
                {
                    _planTypeStandard = true;
                    _planTypeSmart = false;
                    _planTypeDisplay = false;
                    Script.PlanType = 1;
                    OnPropertyChanged(nameof(PlanTypeSmart));
                    OnPropertyChanged(nameof(PlanTypeDisplay));
                    OnPropertyChanged(nameof(IsPlanTypeDisplay));
                    // Switching to plan type 1 or 2 while Copy is chosen falls back to Pause,
                    // which also updates Script.ActionType and the description. PlanTypeDisplay
                    // has no such check, so type 3 keeps Copy.
                    if (ActionCopy)
                    {
                        ActionPause = true;
                    }
                }
                OnPropertyChanged();
            }
        }

        public bool PlanTypeSmart
        {
            get => _planTypeSmart;
            set
            {
                if (value)
                {
                    _planTypeStandard = false;
                    _planTypeSmart = true;
                    _planTypeDisplay = false;
                    Script.PlanType = 2;
                    OnPropertyChanged(nameof(PlanTypeStandard));
                    OnPropertyChanged(nameof(PlanTypeDisplay));
                    OnPropertyChanged(nameof(IsPlanTypeDisplay));
                    if (ActionCopy)
                    {
                        ActionPause = true;
                    }
                }
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Only type 3 makes IsPlanTypeDisplay true. All three setters notify it so that controls
        /// bound to it follow the type.
        /// </summary>
        public bool PlanTypeDisplay
        {
            get => _planTypeDisplay;
            set
            {
                if (value)
                {
                    _planTypeStandard = false;
                    _planTypeSmart = false;
                    _planTypeDisplay = true;
                    Script.PlanType = 3;
                    OnPropertyChanged(nameof(PlanTypeStandard));
                    OnPropertyChanged(nameof(PlanTypeSmart));
                    OnPropertyChanged(nameof(IsPlanTypeDisplay));
                }
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The four flags map to Script.DataDays values 1, 7, 15 and 30. A loaded value outside
        /// these matches no setter, so the flags keep their previous state and Script.DataDays is
        /// left as stored.
        /// </summary>
        public bool DataDaysToday
        {
            get => _dataDaysToday;
            set
            {
                if (value)
                {
                    _dataDaysToday = true;
                    _dataDays7 = false;
                    _dataDays15 = false;
                    _dataDays30 = false;
                    Script.DataDays = 1;
                    OnPropertyChanged(nameof(DataDays7));
                    OnPropertyChanged(nameof(DataDays15));
                    OnPropertyChanged(nameof(DataDays30));
                }
                OnPropertyChanged();
            }
        }

        public bool DataDays7
        {
            get => _dataDays7;
            set
            {
                if (value)
                {
                    _dataDaysToday = false;
                    _dataDays7 = true;
                    _dataDays15 = false;
                    _dataDays30 = false;
                    Script.DataDays = 7;
                    OnPropertyChanged(nameof(DataDaysToday));
                    OnPropertyChanged(nameof(DataDays15));
                    OnPropertyChanged(nameof(DataDays30));
                }
                OnPropertyChanged();
            }
        }

        public bool DataDays15
        {
            get => _dataDays15;
            set
            {
                if (value)
                {
                    _dataDaysToday = false;
                    _dataDays7 = false;
                    _dataDays15 = true;
                    _dataDays30 = false;
                    Script.DataDays = 15;
                    OnPropertyChanged(nameof(DataDaysToday));
                    OnPropertyChanged(nameof(DataDays7));
                    OnPropertyChanged(nameof(DataDays30));
                }
                OnPropertyChanged();
            }
        }

        public bool DataDays30
        {
            get => _dataDays30;
            set
            {
                if (value)
                {
                    _dataDaysToday = false;
                    _dataDays7 = false;
                    _dataDays15 = false;
                    _dataDays30 = true;
                    Script.DataDays = 30;
                    OnPropertyChanged(nameof(DataDaysToday));
                    OnPropertyChanged(nameof(DataDays7));
                    OnPropertyChanged(nameof(DataDays15));
                }
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Choosing all shops empties Script.TargetShopIds at once, including when SetScript loads
        /// a task whose IsAllShops is true. The per-shop IsSelected flags are left alone.
        /// </summary>
        public bool IsAllShops
        {
            get => _isAllShops;
            set
            {
                if (value)
                {
                    _isAllShops = true;
                    _isSelectShops = false;
                    Script.TargetShopIds.Clear();
                    OnPropertyChanged(nameof(IsSelectShops));
                }
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Does not touch Script.TargetShopIds. GetScript rebuilds that list from the ticked shops.
        /// </summary>
        public bool IsSelectShops
        {
            get => _isSelectShops;
            set
            {
                if (value)
                {
                    _isAllShops = false;
                    _isSelectShops = true;
                    OnPropertyChanged(nameof(IsAllShops));
                }
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The logic group maps to Script.ConditionLogic values All, Any and Count.
        /// </summary>
        public bool LogicAll
        {
            get => _logicAll;
            set
            {
                if (value)
                {
                    _logicAll = true;
                    _logicAny = false;
                    _logicCount = false;
                    Script.ConditionLogic = ConditionLogic.All;
                    OnPropertyChanged(nameof(LogicAny));
                    OnPropertyChanged(nameof(LogicCount));
                }
                OnPropertyChanged();
            }
        }

        public bool LogicAny
        {
            get => _logicAny;
            set
            {
                if (value)
                {
                    _logicAll = false;
                    _logicAny = true;
                    _logicCount = false;
                    Script.ConditionLogic = ConditionLogic.Any;
                    OnPropertyChanged(nameof(LogicAll));
                    OnPropertyChanged(nameof(LogicCount));
                }
                OnPropertyChanged();
            }
        }

        public bool LogicCount
        {
            get => _logicCount;
            set
            {
                if (value)
                {
                    _logicAll = false;
                    _logicAny = false;
                    _logicCount = true;
                    Script.ConditionLogic = ConditionLogic.Count;
                    OnPropertyChanged(nameof(LogicAll));
                    OnPropertyChanged(nameof(LogicAny));
                }
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Each schedule setter also recomputes the preview, because the next run depends on the
        /// schedule type.
        /// </summary>
        public bool ScheduleDaily
        {
            get => _scheduleDaily;
            set
            {
                if (value)
                {
                    _scheduleDaily = true;
                    _scheduleWeekly = false;
                    _scheduleInterval = false;
                    Script.ScheduleType = ScheduleType.Daily;
                    OnPropertyChanged(nameof(ScheduleWeekly));
                    OnPropertyChanged(nameof(ScheduleInterval));
                    UpdateNextRunPreview();
                }
                OnPropertyChanged();
            }
        }

        public bool ScheduleWeekly
        {
            get => _scheduleWeekly;
            set
            {
                if (value)
                {
                    _scheduleDaily = false;
                    _scheduleWeekly = true;
                    _scheduleInterval = false;
                    Script.ScheduleType = ScheduleType.Weekly;
                    OnPropertyChanged(nameof(ScheduleDaily));
                    OnPropertyChanged(nameof(ScheduleInterval));
                    UpdateNextRunPreview();
                }
                OnPropertyChanged();
            }
        }

        public bool ScheduleInterval
        {
            get => _scheduleInterval;
            set
            {
                if (value)
                {
                    _scheduleDaily = false;
                    _scheduleWeekly = false;
                    _scheduleInterval = true;
                    Script.ScheduleType = ScheduleType.Interval;
                    OnPropertyChanged(nameof(ScheduleDaily));
                    OnPropertyChanged(nameof(ScheduleWeekly));
                    UpdateNextRunPreview();
                }
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Each weekday setter rebuilds the whole Script.WeekDays list from all seven flags, rather
        /// than adding or removing only its own day.
        /// </summary>
        public bool Monday { get => _monday; set { _monday = value; UpdateWeekDays(); OnPropertyChanged(); } }
        public bool Tuesday { get => _tuesday; set { _tuesday = value; UpdateWeekDays(); OnPropertyChanged(); } }
        public bool Wednesday { get => _wednesday; set { _wednesday = value; UpdateWeekDays(); OnPropertyChanged(); } }
        public bool Thursday { get => _thursday; set { _thursday = value; UpdateWeekDays(); OnPropertyChanged(); } }
        public bool Friday { get => _friday; set { _friday = value; UpdateWeekDays(); OnPropertyChanged(); } }
        public bool Saturday { get => _saturday; set { _saturday = value; UpdateWeekDays(); OnPropertyChanged(); } }
        public bool Sunday { get => _sunday; set { _sunday = value; UpdateWeekDays(); OnPropertyChanged(); } }

        /// <summary>
        /// The rebuilt list runs Monday to Sunday whatever order the boxes were ticked in. For
        /// example, ticking Friday and then Monday gives [Monday, Friday].
        /// </summary>
        private void UpdateWeekDays()
        {
            Script.WeekDays.Clear();
            if (Monday) Script.WeekDays.Add(DayOfWeek.Monday);
            if (Tuesday) Script.WeekDays.Add(DayOfWeek.Tuesday);
            if (Wednesday) Script.WeekDays.Add(DayOfWeek.Wednesday);
            if (Thursday) Script.WeekDays.Add(DayOfWeek.Thursday);
            if (Friday) Script.WeekDays.Add(DayOfWeek.Friday);
            if (Saturday) Script.WeekDays.Add(DayOfWeek.Saturday);
            if (Sunday) Script.WeekDays.Add(DayOfWeek.Sunday);
            UpdateNextRunPreview();
        }

        /// <summary>
        /// Each edit rewrites Script.ExecutionTime as "Hour:Minute" without validation, so "7" and
        /// "5" give "7:5". Bad text shows up only as the preview's error text or as a Save_Click
        /// warning.
        /// </summary>
        public string Hour { get => _hour; set { _hour = value; UpdateExecutionTime(); OnPropertyChanged(); } }
        public string Minute { get => _minute; set { _minute = value; UpdateExecutionTime(); OnPropertyChanged(); } }

        private void UpdateExecutionTime()
        {
            Script.ExecutionTime = $"{Hour}:{Minute}";
            UpdateNextRunPreview();
        }

        private string _nextRunPreview = "";
        public string NextRunPreview
        {
            get => _nextRunPreview;
            set { _nextRunPreview = value; OnPropertyChanged(); }
        }
        /// <summary>
        /// Exceptions from CalculateNextRunTime, such as one caused by an unparsable execution
        /// time, are caught so that typing in the time boxes does not throw. The catch also
        /// restores IsEnabled, because the normal restore line is skipped when the call throws.
        /// </summary>
        private void UpdateNextRunPreview()
        {
            // 计算时临时启用，算完恢复原值（保存时写回的就是此对象，不能因预览改变启用状态）
            var wasEnabled = Script.IsEnabled;
            try
            {
                Script.IsEnabled = true;  
                var nextRun = Script.CalculateNextRunTime();
                Script.IsEnabled = wasEnabled; 
                // A null result is shown as a prompt to check the settings rather than as blank
                // text.
                if (nextRun.HasValue)
                {
                    NextRunPreview = $"下次执行时间: {nextRun.Value:yyyy-MM-dd HH:mm}";
                }
                else
                {
                    NextRunPreview = "无法计算下次执行时间（请检查设置）";
                }
            }
            catch
            {
                Script.IsEnabled = wasEnabled;
                NextRunPreview = "时间格式错误";
            }
        }

        /// <summary>
        /// The action group maps to Script.ActionType. Each of its setters also refreshes
        /// IsDeleteAction and ActionTypeDescription, which read Script directly.
        /// </summary>
        public bool ActionPause
        {
            get => _actionPause;
            set
            {
                if (value)
                {
                    _actionPause = true;
                    _actionDelete = false;
                    _actionCopy = false;
                    Script.ActionType = OptimizeActionType.Pause;
                    OnPropertyChanged(nameof(ActionDelete));
                    OnPropertyChanged(nameof(ActionCopy));
                    OnPropertyChanged(nameof(IsDeleteAction));
                    OnPropertyChanged(nameof(ActionTypeDescription));
                }
                OnPropertyChanged();
            }
        }

        public bool ActionDelete
        {
            get => _actionDelete;
            set
            {
                if (value)
                {
                    _actionPause = false;
                    _actionDelete = true;
                    _actionCopy = false;
                    Script.ActionType = OptimizeActionType.Delete;
                    OnPropertyChanged(nameof(ActionPause));
                    OnPropertyChanged(nameof(ActionCopy));
                    OnPropertyChanged(nameof(IsDeleteAction));
                    OnPropertyChanged(nameof(ActionTypeDescription));
                }
                OnPropertyChanged();
            }
        }

        public bool ActionCopy
        {
            get => _actionCopy;
            set
            {
                if (value)
                {
                    _actionPause = false;
                    _actionDelete = false;
                    _actionCopy = true;
                    Script.ActionType = OptimizeActionType.Copy;
                    OnPropertyChanged(nameof(ActionPause));
                    OnPropertyChanged(nameof(ActionDelete));
                    OnPropertyChanged(nameof(IsDeleteAction));
                    OnPropertyChanged(nameof(ActionTypeDescription));
                }
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// These read Script, not the flag fields, so they are correct right after Script is
        /// replaced. Bindings see a change only when the PlanType or ActionType setters raise these
        /// names.
        /// </summary>
        public bool IsPlanTypeDisplay => Script.PlanType == 3;
        public bool IsDeleteAction => Script.ActionType == OptimizeActionType.Delete;
        /// <summary>
        /// Any action value other than the three listed maps to an empty description.
        /// </summary>
        public string ActionTypeDescription => Script.ActionType switch
        {
            OptimizeActionType.Pause => "将符合条件的计划暂停，暂停后可以手动重新启用。",
            OptimizeActionType.Delete => "将符合条件的计划删除，删除后不可恢复！",
            OptimizeActionType.Copy => "将符合条件的计划复制一份，原计划保持不变。（仅人群定向计划支持）",
            _ => ""
        };

        /// <summary>
        /// Snapshot of the keys of OptimizeFields.AvailableFields, taken once when the class is
        /// first used. Later changes to that map do not appear here.
        /// </summary>
        public static readonly string[] FieldValues = OptimizeFields.AvailableFields.Keys.ToArray();

        /// <summary>
        /// The new task's defaults are assigned straight to the fields rather than through the
        /// setters, so no radio logic or notification runs during construction.
        /// </summary>
        public ScriptEditDialog()
        {
            InitializeComponent();
            _script = new AutoOptimizeScript
            {
                IsEnabled = true,
                PlanType = 1,
                ConditionLogic = ConditionLogic.All,
                ActionType = OptimizeActionType.Pause,
                ScheduleType = ScheduleType.Daily,
                ExecutionTime = "10:00",
                IntervalDays = 1,
                MinConditionCount = 1
            };
            _script.WeekDays = new List<DayOfWeek> { DayOfWeek.Monday };
            _conditions = new ObservableCollection<OptimizeCondition>();
            _availableShops = new ObservableCollection<ShopSelectItem>();
            // Shops are loaded before any task, so that a later SetScript can tick the shops
            // listed in its TargetShopIds.
            LoadAvailableShops();
            UpdateNextRunPreview();
            // The bindings read Script, Conditions and AvailableShops, which the fields above set
            // without notifications.
            DataContext = this;
        }
        /// <summary>
        /// Replaces the shop list with one unselected entry per account, using a fresh
        /// AccountService. Calling it again drops any selections made so far.
        /// </summary>
        private void LoadAvailableShops()
        {
            AvailableShops.Clear();
            var accountService = new AccountService();
            var accounts = accountService.GetAllAccounts();
            foreach (var account in accounts)
            {
                AvailableShops.Add(new ShopSelectItem
                {
                    ShopId = account.Id,
                    ShopName = account.ShopName,
                    IsSelected = false
                });
            }
            OnPropertyChanged(nameof(SelectedShopCount));
        }
        public void SetWindowTitle(string title)
        {
            WindowTitle = title;
        }

        /// <summary>
        /// Routes each stored value through the same setters the UI uses, so the flags, derived
        /// properties and Script stay in step. Script is assigned first because every setter writes
        /// into it. Within a group all options are set, but only the one receiving true has any
        /// effect.
        /// </summary>
        public void SetScript(AutoOptimizeScript script)
        {
            Script = script;
            PlanTypeStandard = script.PlanType == 1;
            PlanTypeSmart = script.PlanType == 2;
            PlanTypeDisplay = script.PlanType == 3;
            IsAllShops = script.IsAllShops;
            IsSelectShops = !script.IsAllShops;
            // Shop ticks are restored only for tasks limited to chosen shops. Otherwise the
            // IsAllShops setter has already emptied TargetShopIds.
            if (!script.IsAllShops && script.TargetShopIds != null)
            {
                foreach (var shop in AvailableShops)
                {
                    shop.IsSelected = script.TargetShopIds.Contains(shop.ShopId);
                }
            }
            OnPropertyChanged(nameof(SelectedShopCount));
            // Actions are applied after plan types, so the stored action is what remains in the
            // end. A Pause forced by a PlanType setter is overwritten here by the stored value.
            LogicAll = script.ConditionLogic == ConditionLogic.All;
            LogicAny = script.ConditionLogic == ConditionLogic.Any;
            LogicCount = script.ConditionLogic == ConditionLogic.Count;
            ActionPause = script.ActionType == OptimizeActionType.Pause;
            ActionDelete = script.ActionType == OptimizeActionType.Delete;
            ActionCopy = script.ActionType == OptimizeActionType.Copy;
            DataDaysToday = script.DataDays == 1;
            DataDays7 = script.DataDays == 7;
            DataDays15 = script.DataDays == 15;
            DataDays30 = script.DataDays == 30;
            ScheduleDaily = script.ScheduleType == ScheduleType.Daily;
            ScheduleWeekly = script.ScheduleType == ScheduleType.Weekly;
            ScheduleInterval = script.ScheduleType == ScheduleType.Interval;
            // This copy is needed because the first weekday setter clears Script.WeekDays and
            // rebuilds it from flags that still hold old values. With a stored [Wednesday] on a
            // fresh dialog, Monday = false would rebuild the list as empty before Wednesday is
            // checked.
            var weekDays = script.WeekDays.ToList();
            Monday = weekDays.Contains(DayOfWeek.Monday);
            Tuesday = weekDays.Contains(DayOfWeek.Tuesday);
            Wednesday = weekDays.Contains(DayOfWeek.Wednesday);
            Thursday = weekDays.Contains(DayOfWeek.Thursday);
            Friday = weekDays.Contains(DayOfWeek.Friday);
            Saturday = weekDays.Contains(DayOfWeek.Saturday);
            Sunday = weekDays.Contains(DayOfWeek.Sunday);
            // Hour is set before Minute, so loading "08:30" briefly leaves "08:" plus the old
            // minute in ExecutionTime until Minute completes it. Text without exactly one colon
            // leaves both boxes and Script.ExecutionTime unchanged.
            var timeParts = script.ExecutionTime.Split(':');
            if (timeParts.Length == 2)
            {
                Hour = timeParts[0];
                Minute = timeParts[1];
            }
            // A new collection is built, so adding or removing rows does not change
            // script.Conditions until GetScript copies the list back.
            Conditions = new ObservableCollection<OptimizeCondition>(script.Conditions);
            UpdateNextRunPreview();
        }
        /// <summary>
        /// Writes the edited conditions and shop choice into Script and returns that same object,
        /// which after SetScript is the caller's instance. Shop ids come from the ticked entries
        /// only when specific shops are chosen; otherwise the list is emptied.
        /// </summary>
        public AutoOptimizeScript GetScript()
        {
            Script.Conditions = Conditions.ToList();
            if (IsSelectShops)
            {
                Script.TargetShopIds = AvailableShops.Where(s => s.IsSelected).Select(s => s.ShopId).ToList();
            }
            else
            {
                Script.TargetShopIds.Clear();
            }
            return Script;
        }

        private void AddCondition_Click(object sender, RoutedEventArgs e)
        {
            // New rows start as ROI < 1.5 for the user to edit.
            Conditions.Add(new OptimizeCondition { Field = "ROI", Operator = "<", Value = 1.5 });
        }

        private void DeleteCondition_Click(object sender, RoutedEventArgs e)
        {
            // The delete button sits inside a row template, so its DataContext is that row's
            // condition. Any other sender is ignored.
            if (sender is Button btn && btn.DataContext is OptimizeCondition condition)
            {
                Conditions.Remove(condition);
            }
        }

        /// <summary>
        /// Item flags change one at a time, and the count is refreshed once at the end.
        /// </summary>
        private void SelectAllShops_Click(object sender, RoutedEventArgs e)
        {
            foreach (var shop in AvailableShops)
            {
                shop.IsSelected = true;
            }
            OnPropertyChanged(nameof(SelectedShopCount));
        }

        private void DeselectAllShops_Click(object sender, RoutedEventArgs e)
        {
            foreach (var shop in AvailableShops)
            {
                shop.IsSelected = false;
            }
            OnPropertyChanged(nameof(SelectedShopCount));
        }

        /// <summary>
        /// Checks run in this order and stop at the first failure, leaving the window open with a
        /// warning: name, at least one condition, at least one shop when specific shops are chosen,
        /// hour 0–23, minute 0–59, and at least one weekday for weekly runs. Setting DialogResult
        /// is allowed only on a window opened with ShowDialog.
        /// </summary>
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(Script.Name))
            {
                System.Windows.MessageBox.Show("请输入任务名称", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (Conditions.Count == 0)
            {
                System.Windows.MessageBox.Show("请至少添加一个筛选条件", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (IsSelectShops && SelectedShopCount == 0)
            {
                System.Windows.MessageBox.Show("请至少选择一个店铺", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // 验证时间
            if (!int.TryParse(Hour, out int h) || h < 0 || h > 23)
            {
                System.Windows.MessageBox.Show("小时必须是0-23之间的数字", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The parsed numbers are not written back, so Script.ExecutionTime keeps the text as
            // typed, such as "08" rather than "8".
            if (!int.TryParse(Minute, out int m) || m < 0 || m > 59)
            {
                System.Windows.MessageBox.Show("分钟必须是0-59之间的数字", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // 验证每周执行需要选择日期
            if (ScheduleWeekly && Script.WeekDays.Count == 0)
            {
                System.Windows.MessageBox.Show("每周执行需要至少选择一个执行日期", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancelling does not undo edits that the setters have already written into Script.
            DialogResult = false;
            Close();
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName supplies the calling property's name, so a bare OnPropertyChanged() in
        /// a setter notifies that property.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
