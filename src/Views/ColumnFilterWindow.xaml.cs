/*
 * Runs a column filter dialog that edits a ColumnFilterInfo in place: numeric columns get a
 * min/max text range, and other columns get a checkable value list with select-all and an optional
 * substring search. The constructor snapshots the item list and each item's selection, the search
 * handler shrinks FilterInfo.Items to matching entries from that snapshot, and
 * RestoreOriginalItems puts the full list back. OK writes the range or search settings into
 * FilterInfo and restores the full list, while Cancel first resets every selection flag from the
 * snapshot. The select-all handlers are detached whenever the code sets that checkbox itself, so
 * syncing it never rewrites item selections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using PelneFen.Models;

namespace PelneFen.Views;

public partial class ColumnFilterWindow : Window
{
    /// <summary>
    /// Holds the caller's own filter object when one is passed, so item selection changes made here
    /// reach the caller through the same reference.
    /// </summary>
    public ColumnFilterInfo FilterInfo { get; private set; }
    private readonly bool _isNumericColumn;

    public ColumnFilterWindow(string columnName, ColumnFilterInfo? existingFilter, bool isNumericColumn)
    {
        InitializeComponent();

        if (string.IsNullOrEmpty(columnName))
        {
            columnName = "未知列";
        }

        _isNumericColumn = isNumericColumn;

        // A new filter is created only when none is passed; an existing filter keeps its own
        // ColumnName even if it differs from columnName.
        FilterInfo = existingFilter ?? new ColumnFilterInfo
        {
            ColumnName = columnName,
            IsNumericColumn = isNumericColumn
        };

        Title = $"筛选 - {columnName}";
        if (ColumnNameText != null)
        {
            ColumnNameText.Text = columnName;
        }

        if (isNumericColumn)
        {
            if (RangePanel != null) RangePanel.Visibility = Visibility.Visible;
            if (MultiSelectPanel != null) MultiSelectPanel.Visibility = Visibility.Collapsed;

            if (MinValueTextBox != null)
                MinValueTextBox.Text = FilterInfo.MinValue ?? string.Empty;
            if (MaxValueTextBox != null)
                MaxValueTextBox.Text = FilterInfo.MaxValue ?? string.Empty;
        }
        else
        {
            if (RangePanel != null) RangePanel.Visibility = Visibility.Collapsed;
            if (MultiSelectPanel != null) MultiSelectPanel.Visibility = Visibility.Visible;

            // 保存原始数据用于模糊匹配
            _originalItems = new List<ColumnFilterItem>(FilterInfo.Items);
            // Selection flags at open time, index-aligned with _originalItems, are what Cancel
            // restores.
            _originalSelection = _originalItems.Select(i => i.IsSelected).ToList();

            if (MultiSelectListBox != null)
                MultiSelectListBox.ItemsSource = FilterInfo.Items;

            if (UseFuzzyMatchCheckBox != null)
                UseFuzzyMatchCheckBox.IsChecked = FilterInfo.UseFuzzyMatch;
            if (FuzzyMatchTextBox != null)
            {
                FuzzyMatchTextBox.Text = FilterInfo.FuzzyMatchText ?? string.Empty;
                FuzzyMatchTextBox.IsEnabled = FilterInfo.UseFuzzyMatch;
            }

            // 设置全选和取消全选
            if (SelectAllCheckBox != null && FilterInfo.Items.Count > 0)
            {
                // Detached so that setting IsChecked below does not fire the handlers and force
                // every item to be selected or cleared.
                SelectAllCheckBox.Checked -= SelectAllCheckBox_Checked;
                SelectAllCheckBox.Unchecked -= SelectAllCheckBox_Unchecked;
                SelectAllCheckBox.IsChecked = FilterInfo.Items.All(i => i.IsSelected);
                SelectAllCheckBox.Checked += SelectAllCheckBox_Checked;
                SelectAllCheckBox.Unchecked += SelectAllCheckBox_Unchecked;
            }
        }
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isNumericColumn)
        {
            if (MinValueTextBox != null)
                FilterInfo.MinValue = string.IsNullOrWhiteSpace(MinValueTextBox.Text) ? null : MinValueTextBox.Text.Trim();
            if (MaxValueTextBox != null)
                FilterInfo.MaxValue = string.IsNullOrWhiteSpace(MaxValueTextBox.Text) ? null : MaxValueTextBox.Text.Trim();
        }
        else
        {
            // 保存模糊匹配状态
            if (UseFuzzyMatchCheckBox != null)
                FilterInfo.UseFuzzyMatch = UseFuzzyMatchCheckBox.IsChecked ?? false;
            if (FuzzyMatchTextBox != null)
                FilterInfo.FuzzyMatchText = string.IsNullOrWhiteSpace(FuzzyMatchTextBox.Text) ? null : FuzzyMatchTextBox.Text.Trim();
            // Puts the full list back so hidden items return to FilterInfo.Items; items picked by
            // the search keep IsSelected true.
            RestoreOriginalItems();
        }

        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        // Reverts every flag, including items the search auto-selected, before the full list
        // returns.
        for (int i = 0; i < _originalItems.Count && i < _originalSelection.Count; i++)
            _originalItems[i].IsSelected = _originalSelection[i];
        RestoreOriginalItems();
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Acts only on the currently listed Items, so while a search is active it changes only the
    /// matching entries.
    /// </summary>
    private void SelectAllCheckBox_Checked(object sender, RoutedEventArgs e)
    {
        if (FilterInfo?.Items == null) return;
        foreach (var item in FilterInfo.Items)
        {
            item.IsSelected = true;
        }
    }

    private void SelectAllCheckBox_Unchecked(object sender, RoutedEventArgs e)
    {
        if (FilterInfo?.Items == null) return;
        foreach (var item in FilterInfo.Items)
        {
            item.IsSelected = false;
        }
    }

    private void UseFuzzyMatchCheckBox_Checked(object sender, RoutedEventArgs e)
    {
        if (FuzzyMatchTextBox != null)
            FuzzyMatchTextBox.IsEnabled = true;
    }

    private void UseFuzzyMatchCheckBox_Unchecked(object sender, RoutedEventArgs e)
    {
        if (FuzzyMatchTextBox != null)
        {
            FuzzyMatchTextBox.IsEnabled = false;
            // The box is already unchecked when this runs, so TextChanged returns early and the
            // full list is restored on the next line instead.
            FuzzyMatchTextBox.Text = string.Empty;
        }
        RestoreOriginalItems();
    }

    private void FuzzyMatchTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Filters only while search mode is on and a snapshot exists; numeric columns never have
        // one.
        if (UseFuzzyMatchCheckBox?.IsChecked != true)
            return;

        if (_originalItems.Count == 0)
            return;

        var fuzzyText = FuzzyMatchTextBox?.Text ?? string.Empty;
        // Case-insensitive substring match: for "  Ab " the needle is "ab", which matches a Value
        // of "CAB" or a DisplayText of "abc".
        fuzzyText = fuzzyText.Trim().ToLower();

        FilterInfo.Items.Clear();

        if (string.IsNullOrEmpty(fuzzyText))
        {
            foreach (var item in _originalItems)
            {
                FilterInfo.Items.Add(item);
            }
        }
        else
        {
            foreach (var item in _originalItems)
            {
                if (item.Value.ToLower().Contains(fuzzyText) || item.DisplayText.ToLower().Contains(fuzzyText))
                {
                    // Each match is also selected, so searching and then pressing OK keeps the
                    // matches chosen; non-matches keep their earlier state.
                    item.IsSelected = true;
                    FilterInfo.Items.Add(item);
                }
            }
        }

        // 更新全选状态
        if (SelectAllCheckBox != null && FilterInfo.Items.Count > 0)
        {
            // Skipped when nothing matches, which leaves the select-all box in its previous state.
            SelectAllCheckBox.Checked -= SelectAllCheckBox_Checked;
            SelectAllCheckBox.Unchecked -= SelectAllCheckBox_Unchecked;
            SelectAllCheckBox.IsChecked = FilterInfo.Items.All(i => i.IsSelected);
            SelectAllCheckBox.Checked += SelectAllCheckBox_Checked;
            SelectAllCheckBox.Unchecked += SelectAllCheckBox_Unchecked;
        }
    }

    /// <summary>
    /// Empty by default, so the Cancel loop and RestoreOriginalItems do nothing for numeric
    /// columns.
    /// </summary>
    private List<ColumnFilterItem> _originalItems = new List<ColumnFilterItem>();
    private List<bool> _originalSelection = new List<bool>();

    private void RestoreOriginalItems()
    {
        // Nothing was snapshotted, so Items is left untouched.
        if (_originalItems.Count == 0)
            return;

        FilterInfo.Items.Clear();
        foreach (var item in _originalItems)
        {
            FilterInfo.Items.Add(item);
        }

        // 更新全选状态
        if (SelectAllCheckBox != null)
        {
            SelectAllCheckBox.Checked -= SelectAllCheckBox_Checked;
            SelectAllCheckBox.Unchecked -= SelectAllCheckBox_Unchecked;
            SelectAllCheckBox.IsChecked = FilterInfo.Items.All(i => i.IsSelected);
            SelectAllCheckBox.Checked += SelectAllCheckBox_Checked;
            SelectAllCheckBox.Unchecked += SelectAllCheckBox_Unchecked;
        }
    }
}
