/*
 * Collects the inputs for creating a batch of standard plans in a WPF dialog bound to itself, then
 * turns them into one create config per plan name. Editing the plan-name text reruns
 * UpdateSummary, which rebuilds the valid-name list, the duplicate warning, the count and a time
 * estimate. Each option setter reruns ValidateInput, which enables the create button only when
 * names exist, every chosen template mode has a selection and at least one placement is ticked.
 * The group text and the selected group keep each other in step by exact name. Create_Click closes
 * the dialog with IsConfirmed true after a yes/no prompt, and GetCreateConfigs then gives clashing
 * names numeric suffixes and shares one set of area, time and placement settings across all
 * configs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Microsoft.Win32;

namespace PelneFen.Views
{
    public partial class CreateStandardPlanDialog : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Group list offered for choice; replacing it refreshes the tooltip, which reports the
        /// count. Assigning a new list does not re-match CampaignGroupText against it.
        /// </summary>
        private List<Models.CampaignGroupInfo> _campaignGroups = new();
        public List<Models.CampaignGroupInfo> CampaignGroups
        {
            get => _campaignGroups;
            set
            {
                if (_campaignGroups != value)
                {
                    _campaignGroups = value;
                    OnPropertyChanged(nameof(CampaignGroups));
                    UpdateCampaignGroupToolTip();
                }
            }
        }

        private string _campaignGroupToolTip = "选择计划组（可选）";
        public string CampaignGroupToolTip
        {
            get => _campaignGroupToolTip;
            set
            {
                if (_campaignGroupToolTip != value)
                {
                    _campaignGroupToolTip = value;
                    OnPropertyChanged(nameof(CampaignGroupToolTip));
                }
            }
        }

        /// <summary>
        /// Picks the tooltip from the group count. A null or empty list gives the manual-entry
        /// hint, and a list of 3 gives a text naming 3 choices plus manual entry.
        /// </summary>
        private void UpdateCampaignGroupToolTip()
        {
            if (_campaignGroups == null || _campaignGroups.Count == 0)
            {
                CampaignGroupToolTip = "可手动输入新计划组名称";
            }
            else
            {
                CampaignGroupToolTip = $"共 {_campaignGroups.Count} 个计划组可选，或手动输入新名称";
            }
        }

        /// <summary>
        /// Backing text of the group box. SelectedCampaignGroup writes it directly, so choosing a
        /// group does not run the name matching in the CampaignGroupText setter.
        /// </summary>
        private string _campaignGroupText = "";

        /// <summary>
        /// Names already in use. They are checked for the live duplicate warning and read again
        /// when GetCreateConfigs assigns suffixes.
        /// </summary>
        public HashSet<string> ExistingPlanNames { get; set; } = new HashSet<string>();
        /// <summary>
        /// Names that repeat within the input or clash with ExistingPlanNames. The set is rebuilt
        /// on each UpdateSummary and is used only for the warning text.
        /// </summary>
        private HashSet<string> _duplicateNames = new HashSet<string>();

        private Models.CampaignGroupInfo? _selectedCampaignGroup;
        public Models.CampaignGroupInfo? SelectedCampaignGroup
        {
            get => _selectedCampaignGroup;
            set
            {
                if (_selectedCampaignGroup != value)
                {
                    _selectedCampaignGroup = value;
                    OnPropertyChanged(nameof(SelectedCampaignGroup));
                    // Choosing a group copies its name into the text. Clearing the selection
                    // leaves the typed text as it is.
                    if (value != null)
                    {
                        _campaignGroupText = value.CampaignGroupName;
                        OnPropertyChanged(nameof(CampaignGroupText));
                    }
                }
            }
        }

        public string CampaignGroupText
        {
            get => _campaignGroupText;
            set
            {
                if (_campaignGroupText != value)
                {
                    _campaignGroupText = value;
                    OnPropertyChanged(nameof(CampaignGroupText));
                    // Exact, case-sensitive match against the loaded groups. A match selects that
                    // group, and no match drops any selection, so text that names no known group
                    // is later treated as a new group name.
                    var matchedGroup = _campaignGroups.FirstOrDefault(g => g.CampaignGroupName == value);
                    if (matchedGroup != null && _selectedCampaignGroup != matchedGroup)
                    {
                        _selectedCampaignGroup = matchedGroup;
                        OnPropertyChanged(nameof(SelectedCampaignGroup));
                    }
                    else if (matchedGroup == null && _selectedCampaignGroup != null)
                    {
                        _selectedCampaignGroup = null;
                        OnPropertyChanged(nameof(SelectedCampaignGroup));
                    }
                }
            }
        }

        private string _planNamesText = "";

        public string PlanNamesText
        {
            get => _planNamesText;
            set
            {
                if (_planNamesText != value)
                {
                    _planNamesText = value;
                    OnPropertyChanged(nameof(PlanNamesText));
                    // The summary runs before validation so that ValidateInput sees the freshly
                    // parsed names.
                    UpdateSummary();
                    ValidateInput();
                }
            }
        }

        /// <summary>
        /// Daily budget, copied unchanged into every config; no range check happens here.
        /// </summary>
        private int _dayBudget = 50;
        public int DayBudget
        {
            get => _dayBudget;
            set
            {
                if (_dayBudget != value)
                {
                    _dayBudget = value;
                    OnPropertyChanged(nameof(DayBudget));
                }
            }
        }

        /// <summary>
        /// Placement checkboxes. ValidateInput disables creation when both are cleared.
        /// </summary>
        private bool _isTaobaoSearch = true;
        public bool IsTaobaoSearch
        {
            get => _isTaobaoSearch;
            set
            {
                if (_isTaobaoSearch != value)
                {
                    _isTaobaoSearch = value;
                    OnPropertyChanged(nameof(IsTaobaoSearch));
                    ValidateInput();
                }
            }
        }

        private bool _isUniversalRetarget;
        public bool IsUniversalRetarget
        {
            get => _isUniversalRetarget;
            set
            {
                if (_isUniversalRetarget != value)
                {
                    _isUniversalRetarget = value;
                    OnPropertyChanged(nameof(IsUniversalRetarget));
                    ValidateInput();
                }
            }
        }

        /// <summary>
        /// Area mode flags. The setters keep no mutual exclusion, so GetCreateConfigs gives
        /// suggested templates priority over shop ones and otherwise uses no area list.
        /// </summary>
        private bool _isAreaAll = true;
        public bool IsAreaAll
        {
            get => _isAreaAll;
            set
            {
                if (_isAreaAll != value)
                {
                    _isAreaAll = value;
                    OnPropertyChanged(nameof(IsAreaAll));
                    ValidateInput();
                }
            }
        }

        private bool _isAreaSuggest;
        public bool IsAreaSuggest
        {
            get => _isAreaSuggest;
            set
            {
                if (_isAreaSuggest != value)
                {
                    _isAreaSuggest = value;
                    OnPropertyChanged(nameof(IsAreaSuggest));
                    ValidateInput();
                }
            }
        }

        private bool _isAreaShop;
        public bool IsAreaShop
        {
            get => _isAreaShop;
            set
            {
                if (_isAreaShop != value)
                {
                    _isAreaShop = value;
                    OnPropertyChanged(nameof(IsAreaShop));
                    ValidateInput();
                }
            }
        }

        /// <summary>
        /// Nothing in this class fills these lists; they are public for bindings and callers. The
        /// suggested ones use the display wrappers at the end of this file.
        /// </summary>
        public ObservableCollection<SuggestAreaTemplateDisplay> SuggestAreaTemplates { get; set; } = new ObservableCollection<SuggestAreaTemplateDisplay>();
        public ObservableCollection<Services.DeliveryTemplateService.AreaTemplate> ShopAreaTemplates { get; set; } = new ObservableCollection<Services.DeliveryTemplateService.AreaTemplate>();

        /// <summary>
        /// Changing a template selection revalidates, so choosing or clearing a template toggles
        /// the create button.
        /// </summary>
        private SuggestAreaTemplateDisplay? _selectedSuggestAreaTemplate;
        public SuggestAreaTemplateDisplay? SelectedSuggestAreaTemplate
        {
            get => _selectedSuggestAreaTemplate;
            set
            {
                if (_selectedSuggestAreaTemplate != value)
                {
                    _selectedSuggestAreaTemplate = value;
                    OnPropertyChanged(nameof(SelectedSuggestAreaTemplate));
                    ValidateInput();
                }
            }
        }

        private Services.DeliveryTemplateService.AreaTemplate? _selectedShopAreaTemplate;
        public Services.DeliveryTemplateService.AreaTemplate? SelectedShopAreaTemplate
        {
            get => _selectedShopAreaTemplate;
            set
            {
                if (_selectedShopAreaTemplate != value)
                {
                    _selectedShopAreaTemplate = value;
                    OnPropertyChanged(nameof(SelectedShopAreaTemplate));
                    ValidateInput();
                }
            }
        }

        /// <summary>
        /// Time mode flags, handled like the area flags: a suggested template wins over a shop one,
        /// and with neither there is no time config.
        /// </summary>
        private bool _isTimeAll = true;
        public bool IsTimeAll
        {
            get => _isTimeAll;
            set
            {
                if (_isTimeAll != value)
                {
                    _isTimeAll = value;
                    OnPropertyChanged(nameof(IsTimeAll));
                    ValidateInput();
                }
            }
        }

        private bool _isTimeSuggest;
        public bool IsTimeSuggest
        {
            get => _isTimeSuggest;
            set
            {
                if (_isTimeSuggest != value)
                {
                    _isTimeSuggest = value;
                    OnPropertyChanged(nameof(IsTimeSuggest));
                    ValidateInput();
                }
            }
        }

        private bool _isTimeShop;
        public bool IsTimeShop
        {
            get => _isTimeShop;
            set
            {
                if (_isTimeShop != value)
                {
                    _isTimeShop = value;
                    OnPropertyChanged(nameof(IsTimeShop));
                    ValidateInput();
                }
            }
        }

        public ObservableCollection<SuggestTimeTemplateDisplay> SuggestTimeTemplates { get; set; } = new ObservableCollection<SuggestTimeTemplateDisplay>();
        public ObservableCollection<Services.DeliveryTemplateService.TimeTemplate> ShopTimeTemplates { get; set; } = new ObservableCollection<Services.DeliveryTemplateService.TimeTemplate>();

        private SuggestTimeTemplateDisplay? _selectedSuggestTimeTemplate;
        public SuggestTimeTemplateDisplay? SelectedSuggestTimeTemplate
        {
            get => _selectedSuggestTimeTemplate;
            set
            {
                if (_selectedSuggestTimeTemplate != value)
                {
                    _selectedSuggestTimeTemplate = value;
                    OnPropertyChanged(nameof(SelectedSuggestTimeTemplate));
                    ValidateInput();
                }
            }
        }

        private Services.DeliveryTemplateService.TimeTemplate? _selectedShopTimeTemplate;
        public Services.DeliveryTemplateService.TimeTemplate? SelectedShopTimeTemplate
        {
            get => _selectedShopTimeTemplate;
            set
            {
                if (_selectedShopTimeTemplate != value)
                {
                    _selectedShopTimeTemplate = value;
                    OnPropertyChanged(nameof(SelectedShopTimeTemplate));
                    ValidateInput();
                }
            }
        }

        /// <summary>
        /// Set only by the two button handlers. It is true only after the user accepts the create
        /// prompt.
        /// </summary>
        public bool IsConfirmed { get; private set; }

        /// <summary>
        /// Trimmed, non-empty names of at most 32 characters, in input order with repeats kept.
        /// This list, not the raw text, drives the count, validation and configs.
        /// </summary>
        private List<string> _validPlanNames = new List<string>();

        public CreateStandardPlanDialog()
        {
            // InitializeComponent must come first, because setting PlanNamesText below runs
            // UpdateSummary and ValidateInput, and both write to named controls such as
            // PlanCountText and CreateButton.
            InitializeComponent();
            DataContext = this;

            var today = DateTime.Now;
            // Default single name: the month and day as four digits, then _01.
            PlanNamesText = $"新建标准计划_{today:MMdd}_01";
            ValidateInput();
        }

        public void SetShopName(string shopName)
        {
            // A null or empty shop name leaves the existing title unchanged.
            if (string.IsNullOrEmpty(shopName))
                return;

            Title = $"[{shopName}] 新建标准计划";
        }

        private void GenerateNames_Click(object sender, RoutedEventArgs e)
        {
            var prefix = PrefixTextBox.Text.Trim();
            if (string.IsNullOrEmpty(prefix))
            {
                MessageBox.Show("请输入计划名称前缀", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The count must parse and lie in 1..100. Anything else, including blank text, shows a
            // warning and keeps the current names.
            if (!int.TryParse(CountTextBox.Text.Trim(), out int count) || count <= 0 || count > 100)
            {
                MessageBox.Show("请输入有效的数量（1-100）", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var names = new List<string>();
            for (int i = 1; i <= count; i++)
            {
                // Index has at least two digits: prefix P with count 3 gives P01, P02 and P03, and
                // count 100 ends with P100. The result replaces the text box content rather than
                // appending to it.
                names.Add($"{prefix}{i:00}");
            }

            PlanNamesText = string.Join("\n", names);
        }

        private void UpdateSummary()
        {
            _validPlanNames.Clear();
            _duplicateNames.Clear();

            // Splitting on both CR and LF with empty entries removed handles either line ending,
            // and blank lines vanish.
            var lines = PlanNamesText.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            var seenNames = new HashSet<string>();

            foreach (var line in lines)
            {
                var name = line.Trim();
                // Names longer than 32 characters are dropped without a report, so they are
                // neither counted nor created.
                if (string.IsNullOrEmpty(name) || name.Length > 32)
                    continue;

                // Repeats are still added, so n copies of a name give n plans; GetCreateConfigs
                // later suffixes the extra copies.
                _validPlanNames.Add(name);

                if (seenNames.Contains(name))
                {
                    _duplicateNames.Add(name);
                }
                else
                {
                    seenNames.Add(name);
                }

                // A name that both repeats and already exists counts once, because _duplicateNames
                // is a set.
                if (ExistingPlanNames.Contains(name))
                {
                    _duplicateNames.Add(name);
                }
            }

            // The count includes repeats, matching the number of configs GetCreateConfigs will
            // build.
            PlanCountText.Text = _validPlanNames.Count.ToString();

            if (_duplicateNames.Count > 0)
            {
                // Shows at most five names, plus an ellipsis when there are more. The count is of
                // distinct names, not of lines.
                DuplicateWarningText.Text = $"发现 {_duplicateNames.Count} 个重复名称（将自动添加后缀）：{string.Join("、", _duplicateNames.Take(5))}{(_duplicateNames.Count > 5 ? "..." : "")}";
                DuplicateWarningText.Visibility = Visibility.Visible;
            }
            else
            {
                DuplicateWarningText.Text = "";
                DuplicateWarningText.Visibility = Visibility.Collapsed;
            }

            if (_validPlanNames.Count > 0)
            {
                // Estimate is 2 seconds per gap between plans plus 3 per completed block of ten
                // gaps. For 31 names: base 60, blocks 3, extra 9, total 69, shown as 1 minute 9
                // seconds. One name gives 0 seconds.
                int tenPlanBatches = (_validPlanNames.Count - 1) / 10;
                int baseSeconds = (_validPlanNames.Count - 1) * 2;
                int extraSeconds = tenPlanBatches * 3;
                int totalSeconds = baseSeconds + extraSeconds;

                if (totalSeconds >= 60)
                {
                    int minutes = totalSeconds / 60;
                    int seconds = totalSeconds % 60;
                    EstimatedTimeText.Text = $"预计 {minutes}分{seconds}秒";
                }
                else
                {
                    EstimatedTimeText.Text = $"预计 {totalSeconds}秒";
                }
            }
            else
            {
                EstimatedTimeText.Text = "";
            }
        }

        private void ValidateInput()
        {
            // Recomputes only when the list is empty, which covers calls that arrive before
            // PlanNamesText has been parsed. When names exist, the last summary is trusted.
            if (_validPlanNames.Count == 0)
            {
                UpdateSummary();
            }

            if (_validPlanNames.Count == 0)
            {
                CreateButton.IsEnabled = false;
                return;
            }

            // Each chosen template mode needs a selection. The checks run in order and stop at the
            // first failure with the button disabled.
            if (IsAreaSuggest && SelectedSuggestAreaTemplate == null)
            {
                CreateButton.IsEnabled = false;
                return;
            }

            if (IsAreaShop && SelectedShopAreaTemplate == null)
            {
                CreateButton.IsEnabled = false;
                return;
            }

            if (IsTimeSuggest && SelectedSuggestTimeTemplate == null)
            {
                CreateButton.IsEnabled = false;
                return;
            }

            if (IsTimeShop && SelectedShopTimeTemplate == null)
            {
                CreateButton.IsEnabled = false;
                return;
            }

            if (!IsTaobaoSearch && !IsUniversalRetarget)
            {
                CreateButton.IsEnabled = false;
                return;
            }

            CreateButton.IsEnabled = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the modal dialog, and IsConfirmed mirrors it for
            // callers.
            IsConfirmed = false;
            DialogResult = false;
        }

        private void Create_Click(object sender, RoutedEventArgs e)
        {
            // Repeats the empty-list check from validation before prompting.
            if (_validPlanNames.Count == 0)
            {
                MessageBox.Show("请输入至少一个计划名称", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Declining the prompt keeps the dialog open with all inputs intact.
            var result = MessageBox.Show($"将创建 {_validPlanNames.Count} 个标准计划\n每个计划间隔2秒，每10个计划间隔5秒\n\n确认开始？", "确认创建", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result != MessageBoxResult.Yes)
                return;

            IsConfirmed = true;
            DialogResult = true;
        }

        /// <summary>
        /// Builds one config per valid name from the dialog's current state; it is meant to be read
        /// after confirmation.
        /// </summary>
        public List<Services.StandardPlanCreateService.CreatePlanConfig> GetCreateConfigs()
        {
            var configs = new List<Services.StandardPlanCreateService.CreatePlanConfig>();

            // The area list stays null when all areas is chosen or the required template is
            // missing. A suggested template wins over a shop one if both flags are set.
            List<int>? areaIds = null;
            if (IsAreaSuggest && SelectedSuggestAreaTemplate != null)
            {
                areaIds = SelectedSuggestAreaTemplate.AreaIds;
            }
            else if (IsAreaShop && SelectedShopAreaTemplate != null)
            {
                areaIds = SelectedShopAreaTemplate.GetAreaIds();
            }

            List<Services.DayTimeConfig>? timeConfig = null;
            if (IsTimeSuggest && SelectedSuggestTimeTemplate != null)
            {
                timeConfig = Services.StandardPlanCreateService.ParseTimeConfigFromTemplate(SelectedSuggestTimeTemplate.TemplateValue);
            }
            else if (IsTimeShop && SelectedShopTimeTemplate != null)
            {
                // Shop time entries are copied into the service's DayTimeConfig shape, with each
                // discount turned into a string. A null result from GetTimeConfig leaves
                // timeConfig null.
                timeConfig = SelectedShopTimeTemplate.GetTimeConfig()?.Select(d => new Services.DayTimeConfig
                {
                    DayOfWeek = d.DayOfWeek,
                    TimeSpanList = d.TimeSpanList.Select(t => new Services.TimeSpanItem
                    {
                        Time = t.Time,
                        Discount = t.Discount.ToString()
                    }).ToList()
                }).ToList();
            }

            // One placement entry per ticked checkbox, each with status start. ValidateInput keeps
            // the button disabled unless at least one is ticked.
            var adzoneList = new List<Services.StandardPlanCreateService.AdzoneConfig>();
            if (IsTaobaoSearch)
            {
                adzoneList.Add(new Services.StandardPlanCreateService.AdzoneConfig { AdzoneId = "114790550288", Status = "start" });
            }
            if (IsUniversalRetarget)
            {
                adzoneList.Add(new Services.StandardPlanCreateService.AdzoneConfig { AdzoneId = "114786650498", Status = "start" });
            }

            // Copies the set so suffixing leaves ExistingPlanNames untouched. Each accepted name
            // joins the copy, so repeats in the input are suffixed too: input A, A with A existing
            // gives A_02 and A_03.
            var allExistingNames = new HashSet<string>(ExistingPlanNames);
            var uniqueNames = new List<string>();
            foreach (var originalName in _validPlanNames)
            {
                var uniqueName = originalName;
                int suffix = 2;
                while (allExistingNames.Contains(uniqueName))
                {
                    uniqueName = $"{originalName}_{suffix:00}";
                    suffix++;
                }
                allExistingNames.Add(uniqueName);
                uniqueNames.Add(uniqueName);
            }

            // A matched group supplies both id and name. Typed text with no match gives a name
            // without an id, the same condition as NeedCreateCampaignGroup, and empty text with no
            // selection gives neither.
            long? campaignGroupId = SelectedCampaignGroup?.CampaignGroupId;
            string? campaignGroupName = SelectedCampaignGroup?.CampaignGroupName;

            if (!string.IsNullOrEmpty(CampaignGroupText) && SelectedCampaignGroup == null)
            {
                campaignGroupName = CampaignGroupText;
                campaignGroupId = null;
            }
            else if (string.IsNullOrEmpty(CampaignGroupText) && SelectedCampaignGroup == null)
            {
                campaignGroupName = null;
                campaignGroupId = null;
            }

            // Every config refers to the same areaIds, timeConfig and adzoneList objects, so
            // changing one config's lists changes them for all.
            foreach (var name in uniqueNames)
            {
                configs.Add(new Services.StandardPlanCreateService.CreatePlanConfig
                {
                    CampaignName = name,
                    CampaignGroupId = campaignGroupId,
                    CampaignGroupName = campaignGroupName,
                    DayBudget = DayBudget,
                    AreaIds = areaIds,
                    TimeConfig = timeConfig,
                    AdzoneList = adzoneList
                });
            }

            return configs;
        }

        /// <summary>
        /// True when typed group text matched no loaded group, meaning a group with that name does
        /// not exist yet. NewCampaignGroupName returns that text, or null otherwise.
        /// </summary>
        public bool NeedCreateCampaignGroup => !string.IsNullOrEmpty(CampaignGroupText) && SelectedCampaignGroup == null;
        public string? NewCampaignGroupName => NeedCreateCampaignGroup ? CampaignGroupText : null;

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the name when it is omitted, though every call in this class
        /// passes nameof explicitly.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// Flattens suggested area categories into one selectable entry per template. Each label joins
    /// the category, the template name and its rec type, and the area ids are resolved once when
    /// the list is built.
    /// </summary>
    public class SuggestAreaTemplateDisplay
    {
        public string DisplayName { get; set; } = string.Empty;
        public List<int> AreaIds { get; set; } = new List<int>();

        public static List<SuggestAreaTemplateDisplay> FromSuggestTemplates(List<Services.DeliveryTemplateService.SuggestAreaTemplate> categories)
        {
            var templates = new List<SuggestAreaTemplateDisplay>();
            foreach (var cate in categories)
            {
                foreach (var template in cate.Templates)
                {
                    templates.Add(new SuggestAreaTemplateDisplay
                    {
                        DisplayName = $"【{cate.CateName}】{template.TemplateName} ({template.RecType})",
                        AreaIds = template.GetAreaIds()
                    });
                }
            }
            return templates;
        }
    }

    /// <summary>
    /// Flattens time templates the same way but keeps the raw TemplateValue, which GetCreateConfigs
    /// parses only when configs are built.
    /// </summary>
    public class SuggestTimeTemplateDisplay
    {
        public string DisplayName { get; set; } = string.Empty;
        public string TemplateValue { get; set; } = string.Empty;

        public static List<SuggestTimeTemplateDisplay> FromSuggestTemplates(List<Services.DeliveryTemplateService.SuggestTimeTemplateCategory> categories)
        {
            var templates = new List<SuggestTimeTemplateDisplay>();
            foreach (var cate in categories)
            {
                foreach (var template in cate.Templates)
                {
                    templates.Add(new SuggestTimeTemplateDisplay
                    {
                        DisplayName = $"【{cate.CateName}】{template.TemplateName} ({template.RecType})",
                        TemplateValue = template.TemplateValue
                    });
                }
            }
            return templates;
        }
    }
}
