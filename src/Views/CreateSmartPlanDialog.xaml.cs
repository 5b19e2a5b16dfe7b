/*
 * Backs a WPF dialog that collects settings for creating a batch of smart promotion plans and
 * turns them into one service config per plan. The window is its own DataContext and raises
 * PropertyChanged itself. Setters for plan names, channels and area or time modes call
 * UpdateSummary and ValidateInput, which recount the names, refresh the summary labels and enable
 * or disable the create button. After the dialog closes with IsConfirmed true, the caller reads
 * GetCreateConfigs and NeedCreateCampaignGroup or NewCampaignGroupName.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using PelneFen.Models;
using PelneFen.Services;

namespace PelneFen.Views;

public partial class CreateSmartPlanDialog : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Campaign groups the user can pick from. Assigning a different list rebuilds the tooltip;
    /// assigning the same instance again does nothing.
    /// </summary>
    private List<CampaignGroupInfo> _campaignGroups = new();
    private string _campaignGroupToolTip = "选择计划组（可选）";
    
    public List<CampaignGroupInfo> CampaignGroups
    {
        get => _campaignGroups;
        set { if (_campaignGroups != value) { _campaignGroups = value; OnPropertyChanged(); UpdateCampaignGroupToolTip(); } }
    }
    
    public string CampaignGroupToolTip
    {
        get => _campaignGroupToolTip;
        set { if (_campaignGroupToolTip != value) { _campaignGroupToolTip = value; OnPropertyChanged(); } }
    }
    
    /// <summary>
    /// An empty or null group list leaves only typing a new name, and the tooltip text says so;
    /// otherwise it shows the number of groups.
    /// </summary>
    private void UpdateCampaignGroupToolTip()
    {
        if (_campaignGroups == null || _campaignGroups.Count == 0)
        {
            CampaignGroupToolTip = "可手动输入新计划组名称";
            return;
        }
        CampaignGroupToolTip = $"共 {_campaignGroups.Count} 个计划组可选，或手动输入新名称";
    }
    
    private CampaignGroupInfo? _selectedCampaignGroup;
    private PromotionTypeDisplay? _selectedPromotionType;
    private string _campaignGroupText = "";
    
    public ObservableCollection<PromotionTypeDisplay> PromotionTypes { get; set; } = new()
    {
        new PromotionTypeDisplay { Type = SmartPlanCreateService.SmartPromotionType.Click, DisplayName = "控点击", DefaultValue = 0.1m, Unit = "元", Hint = "建议范围: 0.1 ~ 99.99 元" },
        new PromotionTypeDisplay { Type = SmartPlanCreateService.SmartPromotionType.Conversion, DisplayName = "控成交", DefaultValue = 5m, Unit = "元", Hint = "建议范围: 5 ~ 9999.99 元" },
        new PromotionTypeDisplay { Type = SmartPlanCreateService.SmartPromotionType.ROI, DisplayName = "控投产", DefaultValue = 10m, Unit = "", Hint = "建议范围: 1 ~ 100 (投入产出比)" },
        new PromotionTypeDisplay { Type = SmartPlanCreateService.SmartPromotionType.CartCollection, DisplayName = "控收藏加购", DefaultValue = 5m, Unit = "元", Hint = "建议范围: 5 ~ 9999.99 元" }
    };
    
    public CampaignGroupInfo? SelectedCampaignGroup
    {
        get => _selectedCampaignGroup;
        // Writes the backing text field directly rather than CampaignGroupText, so the text
        // setter's matching does not run again. Setting null keeps whatever text is already there.
        set { if (_selectedCampaignGroup != value) { _selectedCampaignGroup = value; OnPropertyChanged(); if (value != null) { _campaignGroupText = value.CampaignGroupName; OnPropertyChanged(nameof(CampaignGroupText)); } } }
    }
    
    public string CampaignGroupText
    {
        get => _campaignGroupText;
        // Free text and selection are kept in step. Text equal to a group's name (exact,
        // case-sensitive, first match) selects that group, and text matching no group clears the
        // selection. GetCreateConfigs relies on this to tell an existing group from a new one.
        // Fields are written directly so the selection setter does not write the text back.
        set 
        { 
            if (_campaignGroupText != value) 
            { 
                _campaignGroupText = value; 
                OnPropertyChanged(); 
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
    
    public PromotionTypeDisplay? SelectedPromotionType
    {
        get => _selectedPromotionType;
        // UpdateConstraintUI already resets ConstraintValue to the type's default, so changing the
        // type always discards a value the user entered.
        set { if (_selectedPromotionType != value) { _selectedPromotionType = value; OnPropertyChanged(); if (value != null) { UpdateConstraintUI(); ConstraintValue = value.DefaultValue; } } }
    }
    
    private decimal _constraintValue = 0.1m;
    public decimal ConstraintValue
    {
        get => _constraintValue;
        set { if (_constraintValue != value) { _constraintValue = value; OnPropertyChanged(); } }
    }
    
    /// <summary>
    /// Names that repeat inside the list or already exist in ExistingPlanNames; rebuilt by
    /// UpdateSummary and used only for the warning text.
    /// </summary>
    private HashSet<string> _duplicateNames = new();
    /// <summary>
    /// Names of plans that already exist. The caller fills it before names are edited; it is read
    /// by duplicate detection and by suffixing in GetCreateConfigs.
    /// </summary>
    public HashSet<string> ExistingPlanNames { get; set; } = new();
    
    private string _planNamesText = "";
    public string PlanNamesText
    {
        get => _planNamesText;
        // Each edit recounts the names before validating, so the create button follows the text.
        set { if (_planNamesText != value) { _planNamesText = value; OnPropertyChanged(); UpdateSummary(); ValidateInput(); } }
    }
    
    private int _dayBudget = 50;
    public int DayBudget
    {
        get => _dayBudget;
        set { if (_dayBudget != value) { _dayBudget = value; OnPropertyChanged(); } }
    }
    
    private bool _isTaobaoSearch = true;
    public bool IsTaobaoSearch
    {
        get => _isTaobaoSearch;
        set { if (_isTaobaoSearch != value) { _isTaobaoSearch = value; OnPropertyChanged(); ValidateInput(); } }
    }
    
    private bool _isUniversalRetarget = false;
    public bool IsUniversalRetarget
    {
        get => _isUniversalRetarget;
        set { if (_isUniversalRetarget != value) { _isUniversalRetarget = value; OnPropertyChanged(); ValidateInput(); } }
    }
    
    private bool _isAreaAll = true;
    public bool IsAreaAll
    {
        get => _isAreaAll;
        set { if (_isAreaAll != value) { _isAreaAll = value; OnPropertyChanged(); ValidateInput(); } }
    }
    
    private bool _isAreaSuggest = false;
    public bool IsAreaSuggest
    {
        get => _isAreaSuggest;
        set { if (_isAreaSuggest != value) { _isAreaSuggest = value; OnPropertyChanged(); ValidateInput(); } }
    }
    
    public ObservableCollection<SuggestAreaTemplateDisplay> SuggestAreaTemplates { get; set; } = new();
    
    private SuggestAreaTemplateDisplay? _selectedSuggestAreaTemplate;
    public SuggestAreaTemplateDisplay? SelectedSuggestAreaTemplate
    {
        get => _selectedSuggestAreaTemplate;
        set { if (_selectedSuggestAreaTemplate != value) { _selectedSuggestAreaTemplate = value; OnPropertyChanged(); ValidateInput(); } }
    }
    
    private bool _isAreaShop = false;
    public bool IsAreaShop
    {
        get => _isAreaShop;
        set { if (_isAreaShop != value) { _isAreaShop = value; OnPropertyChanged(); ValidateInput(); } }
    }
    
    public ObservableCollection<DeliveryTemplateService.AreaTemplate> ShopAreaTemplates { get; set; } = new();
    
    private DeliveryTemplateService.AreaTemplate? _selectedShopAreaTemplate;
    public DeliveryTemplateService.AreaTemplate? SelectedShopAreaTemplate
    {
        get => _selectedShopAreaTemplate;
        set { if (_selectedShopAreaTemplate != value) { _selectedShopAreaTemplate = value; OnPropertyChanged(); ValidateInput(); } }
    }
    
    private bool _isTimeAll = true;
    public bool IsTimeAll
    {
        get => _isTimeAll;
        set { if (_isTimeAll != value) { _isTimeAll = value; OnPropertyChanged(); ValidateInput(); } }
    }
    
    private bool _isTimeSuggest = false;
    public bool IsTimeSuggest
    {
        get => _isTimeSuggest;
        set { if (_isTimeSuggest != value) { _isTimeSuggest = value; OnPropertyChanged(); ValidateInput(); } }
    }
    
    public ObservableCollection<SuggestTimeTemplateDisplay> SuggestTimeTemplates { get; set; } = new();
    
    private SuggestTimeTemplateDisplay? _selectedSuggestTimeTemplate;
    public SuggestTimeTemplateDisplay? SelectedSuggestTimeTemplate
    {
        get => _selectedSuggestTimeTemplate;
        set { if (_selectedSuggestTimeTemplate != value) { _selectedSuggestTimeTemplate = value; OnPropertyChanged(); ValidateInput(); } }
    }
    
    private bool _isTimeShop = false;
    public bool IsTimeShop
    {
        get => _isTimeShop;
        set { if (_isTimeShop != value) { _isTimeShop = value; OnPropertyChanged(); ValidateInput(); } }
    }
    
    public ObservableCollection<DeliveryTemplateService.TimeTemplate> ShopTimeTemplates { get; set; } = new();
    
    private DeliveryTemplateService.TimeTemplate? _selectedShopTimeTemplate;
    public DeliveryTemplateService.TimeTemplate? SelectedShopTimeTemplate
    {
        get => _selectedShopTimeTemplate;
        set { if (_selectedShopTimeTemplate != value) { _selectedShopTimeTemplate = value; OnPropertyChanged(); ValidateInput(); } }
    }
    
    public bool IsConfirmed { get; private set; }
    
    /// <summary>
    /// Trimmed names of 1 to 32 characters, in input order and including repeats. UpdateSummary
    /// fills it; validation, Create_Click and GetCreateConfigs read it.
    /// </summary>
    private List<string> _validPlanNames = new();
    
    public CreateSmartPlanDialog()
    {
        InitializeComponent();
        DataContext = this;
        
        // Runs after InitializeComponent because the setter writes to named controls through
        // UpdateSummary and ValidateInput. The default name uses the current month and day.
        PlanNamesText = $"智能推广_{DateTime.Now:MMdd}_01";
        // Sets the field, not the property, so the setter's side effects do not run before the
        // notification below.
        if (PromotionTypes.Count > 0) _selectedPromotionType = PromotionTypes[0];
        // The binding already read null when DataContext was set, so the combo box is told here.
        OnPropertyChanged(nameof(SelectedPromotionType));
        UpdateConstraintUI();
        ValidateInput();
    }
    
    public void SetShopName(string shopName)
    {
        if (!string.IsNullOrEmpty(shopName)) Title = $"[{shopName}] 新建智能计划";
    }
    
    /// <summary>
    /// Also resets ConstraintValue to the default, because UpdateConstraintUI does so.
    /// </summary>
    private void PromotionTypeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateConstraintUI();
    
    /// <summary>
    /// Fills the label, unit and hint controls for the chosen type and resets the value to that
    /// type's default. A type with no case leaves the labels as they were but still resets the
    /// value.
    /// </summary>
    private void UpdateConstraintUI()
    {
        if (SelectedPromotionType == null) return;
        switch (SelectedPromotionType.Type)
        {
            case SmartPlanCreateService.SmartPromotionType.Click:
                ConstraintLabel.Text = "平均点击成本"; ConstraintUnit.Text = "元"; ConstraintHintText.Text = "建议范围: 0.1 ~ 99.99 元"; break;
            case SmartPlanCreateService.SmartPromotionType.Conversion:
                ConstraintLabel.Text = "平均成交成本"; ConstraintUnit.Text = "元"; ConstraintHintText.Text = "建议范围: 5 ~ 9999.99 元"; break;
            case SmartPlanCreateService.SmartPromotionType.ROI:
                ConstraintLabel.Text = "投入产出比"; ConstraintUnit.Text = ""; ConstraintHintText.Text = "建议范围: 1 ~ 100 (投产比目标)"; break;
            case SmartPlanCreateService.SmartPromotionType.CartCollection:
                ConstraintLabel.Text = "平均收藏加购成本"; ConstraintUnit.Text = "元"; ConstraintHintText.Text = "建议范围: 5 ~ 9999.99 元"; break;
        }
        ConstraintValue = SelectedPromotionType.DefaultValue;
    }
    
    private void GenerateNames_Click(object sender, RoutedEventArgs e)
    {
        // Builds numbered names from a prefix. For prefix "A" and count 3 the text becomes A01,
        // A02, A03 on separate lines; the format pads to at least two digits, so 100 gives A100.
        string prefix = PrefixTextBox.Text.Trim();
        if (string.IsNullOrEmpty(prefix)) { MessageBox.Show("请输入计划名称前缀", "提示", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        if (!int.TryParse(CountTextBox.Text.Trim(), out int count) || count <= 0 || count > 100) { MessageBox.Show("请输入有效的数量（1-100）", "提示", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        List<string> lines = new();
        for (int i = 1; i <= count; i++) lines.Add($"{prefix}{i:00}");
        // Assigning through the property triggers the summary and validation.
        PlanNamesText = string.Join("\n", lines);
    }
    
    private void UpdateSummary()
    {
        _validPlanNames.Clear(); _duplicateNames.Clear();
        // Splitting on both CR and LF with empty entries removed handles Windows and Unix line
        // breaks.
        string[] lines = PlanNamesText.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        HashSet<string> seen = new();
        foreach (var line in lines)
        {
            string trimmed = line.Trim();
            // Names longer than 32 characters are skipped without a message and are not counted.
            if (string.IsNullOrEmpty(trimmed) || trimmed.Length > 32) continue;
            _validPlanNames.Add(trimmed);
            // A name repeated three times is listed once, since the set ignores further adds.
            if (seen.Contains(trimmed)) _duplicateNames.Add(trimmed); else seen.Add(trimmed);
            if (ExistingPlanNames.Contains(trimmed)) _duplicateNames.Add(trimmed);
        }
        PlanCountText.Text = _validPlanNames.Count.ToString();
        // The warning shows at most five names, then an ellipsis.
        if (_duplicateNames.Count > 0) { DuplicateWarningText.Text = $"发现 {_duplicateNames.Count} 个重复名称（将自动添加后缀）：{string.Join("、", _duplicateNames.Take(5))}{(_duplicateNames.Count > 5 ? "..." : "")}"; DuplicateWarningText.Visibility = Visibility.Visible; }
        else { DuplicateWarningText.Text = ""; DuplicateWarningText.Visibility = Visibility.Collapsed; }
        if (_validPlanNames.Count > 0)
        {
            // Estimate: 2 seconds between consecutive plans plus 3 seconds for every full ten
            // gaps. For 31 names: 30 × 2 = 60, 30 / 10 = 3 pauses × 3 = 9, total 69, shown as 1
            // minute 9 seconds.
            int delayBetween = (_validPlanNames.Count - 1) * 2, pauseCount = (_validPlanNames.Count - 1) / 10, pauseTime = pauseCount * 3, totalSeconds = delayBetween + pauseTime;
            EstimatedTimeText.Text = totalSeconds >= 60 ? $"预计 {totalSeconds / 60}分{totalSeconds % 60}秒" : $"预计 {totalSeconds}秒";
        }
        else EstimatedTimeText.Text = "";
    }
    
    /// <summary>
    /// Enables creation only when there is at least one valid name, each "suggested" or "shop" area
    /// and time mode has a template chosen, and at least one channel is on. All-area and all-time
    /// modes need nothing extra.
    /// </summary>
    private void ValidateInput()
    {
        // Recounts only when the list is empty, such as a call that comes before any text has been
        // summarized.
        if (_validPlanNames.Count == 0) UpdateSummary();
        if (_validPlanNames.Count == 0) { CreateButton.IsEnabled = false; return; }
        if (IsAreaSuggest && SelectedSuggestAreaTemplate == null) { CreateButton.IsEnabled = false; return; }
        if (IsAreaShop && SelectedShopAreaTemplate == null) { CreateButton.IsEnabled = false; return; }
        if (IsTimeSuggest && SelectedSuggestTimeTemplate == null) { CreateButton.IsEnabled = false; return; }
        if (IsTimeShop && SelectedShopTimeTemplate == null) { CreateButton.IsEnabled = false; return; }
        bool hasPromotion = IsTaobaoSearch || IsUniversalRetarget;
        if (!hasPromotion) { CreateButton.IsEnabled = false; return; }
        CreateButton.IsEnabled = true;
    }
    
    /// <summary>
    /// Setting DialogResult closes a window opened with ShowDialog and returns the value to the
    /// caller.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) { IsConfirmed = false; DialogResult = false; }
    
    private void Create_Click(object sender, RoutedEventArgs e)
    {
        if (_validPlanNames.Count == 0) { MessageBox.Show("请输入至少一个计划名称", "提示", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        // The null-forgiving operator relies on the constructor having selected the first
        // promotion type. Only a Yes answer closes the dialog; No leaves it open for editing.
        var result = MessageBox.Show($"将创建 {_validPlanNames.Count} 个智能推广计划\n推广类型: {SelectedPromotionType!.DisplayName}\n目标参数: {ConstraintValue}\n每个计划间隔2秒，每10个计划间隔5秒\n\n确认开始？", "确认创建", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (result == MessageBoxResult.Yes) { IsConfirmed = true; DialogResult = true; }
    }
    
    public List<SmartPlanCreateService.CreatePlanConfig> GetCreateConfigs()
    {
        var configs = new List<SmartPlanCreateService.CreatePlanConfig>();
        // Suggested templates take precedence over shop templates. A null list means neither was
        // chosen, which is the all-areas case.
        List<int>? areaIds = IsAreaSuggest && SelectedSuggestAreaTemplate != null ? SelectedSuggestAreaTemplate.AreaIds : IsAreaShop && SelectedShopAreaTemplate != null ? SelectedShopAreaTemplate.GetAreaIds() : null;
        // A suggested template is parsed from its string value; a shop template's days are copied
        // into DayTimeConfig items with each discount turned into a string. Null again means no
        // restriction.
        List<DayTimeConfig>? timeConfig = IsTimeSuggest && SelectedSuggestTimeTemplate != null ? SmartPlanCreateService.ParseTimeConfigFromTemplate(SelectedSuggestTimeTemplate.TemplateValue) : IsTimeShop && SelectedShopTimeTemplate != null ? SelectedShopTimeTemplate.GetTimeConfig()?.Select(d => new DayTimeConfig { DayOfWeek = d.DayOfWeek, TimeSpanList = d.TimeSpanList.Select(t => new TimeSpanItem { Time = t.Time, Discount = t.Discount.ToString() }).ToList() }).ToList() : null;
        List<SmartPlanCreateService.AdzoneConfig> adzoneList = new();
        // Fixed adzone ids, one per enabled channel.
        if (IsTaobaoSearch) adzoneList.Add(new SmartPlanCreateService.AdzoneConfig { AdzoneId = "114790550288", Discount = "", Status = "start" });
        if (IsUniversalRetarget) adzoneList.Add(new SmartPlanCreateService.AdzoneConfig { AdzoneId = "114786650498", Discount = "", Status = "start" });
        // Seeded with existing names so that new names avoid both those and each other.
        HashSet<string> usedNames = new(ExistingPlanNames);
        List<string> finalNames = new();
        foreach (var name in _validPlanNames)
        {
            string finalName = name; int suffix = 2;
            // A taken name gets _02, _03 and so on. With "A" existing and "A" entered twice, the
            // first becomes A_02 and the second A_03; with no existing "A", the second is A_02.
            while (usedNames.Contains(finalName)) { finalName = $"{name}_{suffix:00}"; suffix++; }
            usedNames.Add(finalName); finalNames.Add(finalName);
        }
        long? campaignGroupId = SelectedCampaignGroup?.CampaignGroupId;
        string? campaignGroupName = SelectedCampaignGroup?.CampaignGroupName;
        // Typed text matching no group means a new group: only the name is sent and the id is
        // null. A matched selection sends both id and name, and empty text with no selection sends
        // neither.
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
        foreach (var name in finalNames)
        {
            // Every config shares the same area list, time list and adzone list instances; only
            // the name differs.
            configs.Add(new SmartPlanCreateService.CreatePlanConfig 
            { 
                CampaignName = name, 
                PromotionType = SelectedPromotionType!.Type, 
                ConstraintValue = ConstraintValue, 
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
    /// True for exactly the typed-new-name case above, so the caller can create the group before
    /// the plans.
    /// </summary>
    public bool NeedCreateCampaignGroup => !string.IsNullOrEmpty(CampaignGroupText) && SelectedCampaignGroup == null;
    public string? NewCampaignGroupName => NeedCreateCampaignGroup ? CampaignGroupText : null;
    
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills in the calling property's name when no name is passed.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}

/// <summary>
/// One choice in the promotion type combo box. DefaultValue is what ConstraintValue resets to on
/// selection. Unit and Hint are kept here, while the on-screen unit and hint come from
/// UpdateConstraintUI.
/// </summary>
public class PromotionTypeDisplay
{
    public SmartPlanCreateService.SmartPromotionType Type { get; set; }
    public string DisplayName { get; set; } = string.Empty;
    public decimal DefaultValue { get; set; }
    public string Unit { get; set; } = string.Empty;
    public string Hint { get; set; } = string.Empty;
}
