/*
 * Runs a WPF dialog for copying ad plans. The user types one or more new names per source plan and
 * picks a target campaign group, and each PlanCopySetting turns its text into a list of accepted
 * names. Whenever a setting's names or group change, it raises SettingChanged, and the dialog then
 * refreshes its totals, time estimate and Copy button state. Callers create the dialog, optionally
 * call SetShopName, call Initialize before showing it, and after it closes with IsConfirmed true,
 * call GetCopyTasks to get one task per accepted name.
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

namespace PelneFen.Views;

/// <summary>
/// 复制计划对话框
/// </summary>
public partial class CopyPlanDialog : Window, INotifyPropertyChanged
{
    public bool IsConfirmed { get; private set; }
    public List<CampaignGroupInfo> CampaignGroups { get; set; } = new();
    public ObservableCollection<PlanCopySetting> PlanCopySettings { get; set; } = new();

    public CopyPlanDialog()
    {
        InitializeComponent();
        // Binding paths in the XAML resolve against the dialog itself, so CampaignGroups and
        // PlanCopySettings are reachable by name.
        DataContext = this;
    }

    public void SetShopName(string? shopName)
    {
        if (!string.IsNullOrEmpty(shopName))
        {
            Title = $"[{shopName}] 复制计划";
        }
    }

    /// <summary>
    /// The same existingPlanNames set is handed to every setting, so every plan checks its names
    /// against one shared collection of names already taken.
    /// </summary>
    public void Initialize(List<DisplayPlanData> sourcePlans, List<CampaignGroupInfo> campaignGroups,
        HashSet<string> existingPlanNames)
    {
        CampaignGroups = campaignGroups;

        foreach (var plan in sourcePlans)
        {
            // The plan's own group is preferred, with the first available group as a fallback;
            // with an empty list the group stays null and the Copy button stays disabled.
            var defaultGroup =
                campaignGroups.FirstOrDefault(g => g.CampaignGroupId == plan.CampaignGroupId)
                ?? campaignGroups.FirstOrDefault();

            // The initializer sets NewNamesText, which parses the default "_副本" name right away,
            // but the handler is not yet attached, so that first SettingChanged goes unheard.
            var setting = new PlanCopySetting(existingPlanNames)
            {
                OriginalPlanId = plan.PlanId,
                OriginalPlanName = plan.PlanName,
                OriginalCampaignGroupId = plan.CampaignGroupId,
                SelectedCampaignGroup = defaultGroup,
                NewNamesText = plan.PlanName + "_副本"
            };
            setting.SettingChanged += OnSettingChanged;
            PlanCopySettings.Add(setting);
        }

        // These explicit calls replace the events missed during construction, so the button and
        // summary are correct before the user edits anything.
        UpdateSummary();
        ValidateInput();
    }

    private void OnSettingChanged(object? sender, EventArgs e)
    {
        // Invoke marshals the refresh onto the dialog's UI thread, because it updates TextBlocks
        // and the button.
        Dispatcher.Invoke(() =>
        {
            UpdateSummary();
            ValidateInput();
        });
    }

    private void UpdateSummary()
    {
        var totalPlans = PlanCopySettings.Count;
        var totalCopies = PlanCopySettings.Sum(s => s.ValidCount);

        TotalPlansText.Text = totalPlans.ToString();
        TotalCopiesText.Text = totalCopies.ToString();

        // The estimate assumes 10 seconds between copies and none before the first, e.g. 7 copies
        // give (7-1)*10 = 60 s, shown as "1分0秒", and 4 copies give 30 s, shown as "30秒".
        if (totalCopies > 1)
        {
            var seconds = (totalCopies - 1) * 10;
            var minutes = seconds / 60;
            var remainSeconds = seconds % 60;
            if (minutes > 0)
                EstimatedTimeText.Text = $"预计 {minutes}分{remainSeconds}秒";
            else
                EstimatedTimeText.Text = $"预计 {remainSeconds}秒";
        }
        else
        {
            EstimatedTimeText.Text = "";
        }
    }

    /// <summary>
    /// The button is enabled only if every plan has no rejected lines and has a group, at least one
    /// name exists overall, and no name appears under two different plans.
    /// </summary>
    private void ValidateInput()
    {
        // 检查是否所有计划的名称都有效
        foreach (var setting in PlanCopySettings)
        {
            if (!setting.IsValid)
            {
                CopyButton.IsEnabled = false;
                return;
            }

            if (setting.SelectedCampaignGroup == null)
            {
                CopyButton.IsEnabled = false;
                return;
            }
        }

        // 检查是否有生成的新计划
        if (PlanCopySettings.Sum(s => s.ValidCount) == 0)
        {
            CopyButton.IsEnabled = false;
            return;
        }

        // 检查跨计划是否有重复名称
        var allNames = new HashSet<string>();
        foreach (var setting in PlanCopySettings)
        {
            foreach (var name in setting.GetValidNames())
            {
                if (allNames.Contains(name))
                {
                    CopyButton.IsEnabled = false;
                    return;
                }

                allNames.Add(name);
            }
        }

        CopyButton.IsEnabled = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        IsConfirmed = false;
        Close();
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        var totalCopies = PlanCopySettings.Sum(s => s.ValidCount);
        if (totalCopies == 0)
        {
            MessageBox.Show("请至少为一个计划设置新名称", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The null-forgiving access in GetCopyTasks depends on this check having passed before
        // IsConfirmed can become true.
        if (PlanCopySettings.Any(s => s.SelectedCampaignGroup == null))
        {
            MessageBox.Show("请为所有计划选择目标计划组", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var result = MessageBox.Show(
            $"将复制 {PlanCopySettings.Count} 个计划，共生成 {totalCopies} 个新计划\n每个复制间隔10秒执行\n\n确认开始？", "确认复制",
            MessageBoxButton.YesNo, MessageBoxImage.Question);

        if (result != MessageBoxResult.Yes)
            return;

        IsConfirmed = true;
        Close();
    }

    /// <summary>
    /// Tasks follow plan order, then line order within each plan's text, and OriginalPlanId must
    /// parse as a long.
    /// </summary>
    public List<CopyTaskInfo> GetCopyTasks()
    {
        var tasks = new List<CopyTaskInfo>();

        foreach (var setting in PlanCopySettings)
        {
            var newNames = setting.GetValidNames();
            foreach (var newName in newNames)
            {
                tasks.Add(new CopyTaskInfo
                {
                    OriginalCampaignId = long.Parse(setting.OriginalPlanId),
                    OriginalCampaignName = setting.OriginalPlanName,
                    NewCampaignName = newName,
                    TargetCampaignGroupId = setting.SelectedCampaignGroup!.CampaignGroupId,
                    TargetCampaignGroupName = setting.SelectedCampaignGroup.CampaignGroupName
                });
            }
        }

        return tasks;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

/// <summary>
/// 单个计划的复制设置
/// </summary>
public class PlanCopySetting : INotifyPropertyChanged
{
    /// <summary>
    /// This is the shared set from Initialize and is only read here.
    /// </summary>
    private readonly HashSet<string> _existingPlanNames;
    private CampaignGroupInfo? _selectedCampaignGroup;
    private int _validCount;

    public event EventHandler? SettingChanged;

    public PlanCopySetting(HashSet<string> existingPlanNames)
    {
        // With a null set, no name is ever rejected as already existing.
        _existingPlanNames = existingPlanNames ?? new HashSet<string>();
    }

    public string OriginalPlanId { get; set; } = string.Empty;
    public string OriginalPlanName { get; set; } = string.Empty;
    public long OriginalCampaignGroupId { get; set; }

    /// <summary>
    /// SettingChanged fires only when the value differs, so the dialog refreshes just on real
    /// changes.
    /// </summary>
    public CampaignGroupInfo? SelectedCampaignGroup
    {
        get => _selectedCampaignGroup;
        set
        {
            if (_selectedCampaignGroup != value)
            {
                _selectedCampaignGroup = value;
                OnPropertyChanged(nameof(SelectedCampaignGroup));
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    private string _newNamesText = string.Empty;

    /// <summary>
    /// Setting a new value reparses at once, so ValidCount, IsValid and the stored names always
    /// match the current text.
    /// </summary>
    public string NewNamesText
    {
        get => _newNamesText;
        set
        {
            if (_newNamesText != value)
            {
                _newNamesText = value;
                OnPropertyChanged(nameof(NewNamesText));
                ParseNames();
            }
        }
    }

    public int ValidCount
    {
        get => _validCount;
        set
        {
            if (_validCount != value)
            {
                _validCount = value;
                OnPropertyChanged(nameof(ValidCount));
            }
        }
    }

    private bool _isValid = true;

    public bool IsValid
    {
        get => _isValid;
        set
        {
            if (_isValid != value)
            {
                _isValid = value;
                OnPropertyChanged(nameof(IsValid));
            }
        }
    }

    private List<string> _validNames = new();

    /// <summary>
    /// ParseNames rebuilds the accepted names from scratch on each call. For the lines "A", "A" and
    /// a 40-character name, only the first "A" is kept, so ValidCount is 1 and IsValid is false
    /// because the repeat and the long name were rejected.
    /// </summary>
    private void ParseNames()
    {
        _validNames.Clear();
        var errors = new List<string>();

        // Empty or whitespace-only text counts as valid with zero names, so a plan with no new
        // names does not block the others.
        if (string.IsNullOrWhiteSpace(NewNamesText))
        {
            ValidCount = 0;
            IsValid = true;
            SettingChanged?.Invoke(this, EventArgs.Empty);
            return;
        }

        // Splitting on both '\r' and '\n' handles any line-ending style, since the empty pieces
        // between them are removed.
        var lines = NewNamesText.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        var seen = new HashSet<string>();

        foreach (var line in lines)
        {
            var name = line.Trim();
            // Lines holding only spaces survive the split and are skipped here after trimming.
            if (string.IsNullOrEmpty(name))
                continue;

            // The error text shows just the first 10 characters, which always exist because the
            // name is longer than 32.
            if (name.Length > 32)
            {
                errors.Add($"\"{name.Substring(0, 10)}...\" 超过32字符");
                continue;
            }

            // Rejected names are not added to seen, so a later identical line meets the same check
            // again.
            if (_existingPlanNames.Contains(name))
            {
                errors.Add($"\"{name}\" 已存在");
                continue;
            }

            if (seen.Contains(name))
            {
                errors.Add($"\"{name}\" 重复");
                continue;
            }

            seen.Add(name);
            _validNames.Add(name);
        }

        ValidCount = _validNames.Count;
        IsValid = errors.Count == 0;

        SettingChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// It returns a new list each time, so callers cannot change this setting's stored names.
    /// </summary>
    public List<string> GetValidNames() => new(_validNames);

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

/// <summary>
/// 复制任务信息
/// </summary>
public class CopyTaskInfo
{
    /// <summary>
    /// Each instance describes a single copy: one source campaign, one new name and one target
    /// group.
    /// </summary>
    public long OriginalCampaignId { get; set; }
    public string OriginalCampaignName { get; set; } = string.Empty;
    public string NewCampaignName { get; set; } = string.Empty;
    public long TargetCampaignGroupId { get; set; }
    public string TargetCampaignGroupName { get; set; } = string.Empty;
}
