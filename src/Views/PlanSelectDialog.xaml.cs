/*
 * Shows a modal checklist of plans and returns the ticked plan IDs. The constructor turns each
 * plan into a PlanSelectItem, pre-ticking those whose ID is in preSelectedIds. The select-all,
 * deselect-all and invert buttons change every item and then rebuild the bound collection so the
 * list shows the new state. Confirm copies the ticked IDs into SelectedPlanIds and sets
 * DialogResult to true; Cancel sets it to false and leaves SelectedPlanIds empty.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace PelneFen.Views;

/// <summary>
/// A row of display text in which each text column left unset shows "--"; ProfitValue holds the
/// numeric profit next to the formatted Profit string.
/// </summary>
public class SummaryRowData
{
    public string Status { get; set; } = "";
    public string PlanName { get; set; } = "";
    public string Cost { get; set; } = "--";
    public string ROI { get; set; } = "--";
    public string GMV { get; set; } = "--";
    public decimal ProfitValue { get; set; }
    public string Profit { get; set; } = "--";
    public string Orders { get; set; } = "--";
    public string Impressions { get; set; } = "--";
    public string Clicks { get; set; } = "--";
    public string Ctr { get; set; } = "--";
    public string CVR { get; set; } = "--";
    public string Cpc { get; set; } = "--";
    public string CartRate { get; set; } = "--";
    public string CartCount { get; set; } = "--";
    public string Budget { get; set; } = "--";
    // 计划组相关
    public string PlanTypeDisplay { get; set; } = "--"; // 推广类型
    public string TotalFavorite { get; set; } = "--"; // 心仪人数
    public string CPM { get; set; } = "--";
    public string LaunchDays { get; set; } = "--"; // 投放天数
    public string LaunchDate { get; set; } = "--"; // 投放日期
    public string TimeDiscount { get; set; } = "--"; // 时段调价
    public string AdUnitCountDisplay { get; set; } = "--"; // 单元数
    public string GroupName { get; set; } = "--"; // 计划组名
    public string PlanId { get; set; } = "--"; // 计划ID
}



/// <summary>
/// 计划选择弹窗
/// </summary>
public partial class PlanSelectDialog : Window
{
    /// <summary>
    /// Stays an empty list unless Confirm_Click runs, so read it only after ShowDialog returns
    /// true.
    /// </summary>
    public List<string> SelectedPlanIds { get; private set; } = new();

    private ObservableCollection<PlanSelectItem> _planItems = new();

    public PlanSelectDialog(List<Models.PlanData> allPlans, List<string> preSelectedIds)
    {
        InitializeComponent();

        // The set gives constant-time lookups per plan, and duplicate IDs in preSelectedIds
        // collapse into one entry.
        var preSelected = new HashSet<string>(preSelectedIds);

        foreach (var plan in allPlans)
        {
            _planItems.Add(new PlanSelectItem
            {
                PlanId = plan.PlanId,
                PlanName = plan.PlanName,
                IsSelected = preSelected.Contains(plan.PlanId)
            });
        }

        PlanListBox.ItemsSource = _planItems;
    }

    private void SelectAll_Click(object sender, RoutedEventArgs e)
    {
        foreach (var item in _planItems)
            item.IsSelected = true;
        RefreshListBox();
    }

    private void DeselectAll_Click(object sender, RoutedEventArgs e)
    {
        foreach (var item in _planItems)
            item.IsSelected = false;
        RefreshListBox();
    }

    private void InvertSelection_Click(object sender, RoutedEventArgs e)
    {
        foreach (var item in _planItems)
            item.IsSelected = !item.IsSelected;
        RefreshListBox();
    }

    /// <summary>
    /// PlanSelectItem raises no change events, so setting IsSelected alone would not update the
    /// bound checkboxes. Removing and re-adding every item makes the ObservableCollection notify
    /// the ListBox while keeping the original order.
    /// </summary>
    private void RefreshListBox()
    {
        // 简单刷新方式：清空集合后重新添加
        var items = _planItems.ToList();
        _planItems.Clear();
        foreach (var item in items)
            _planItems.Add(item);
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void Confirm_Click(object sender, RoutedEventArgs e)
    {
        // IDs come out in allPlans order, not in click order: if plans A then B are listed and B
        // is ticked before A, the result is [A, B].
        SelectedPlanIds = _planItems
            .Where(item => item.IsSelected)
            .Select(item => item.PlanId)
            .ToList();

        DialogResult = true;
        Close();
    }

    public class PlanSelectItem
    {
        public bool IsSelected { get; set; }
        public string PlanId { get; set; } = string.Empty;
        public string PlanName { get; set; } = string.Empty;
        /// <summary>
        /// For example, PlanName "X" with PlanId "7" gives "X (7)".
        /// </summary>
        public string DisplayText => $"{PlanName} ({PlanId})";
    }
}
