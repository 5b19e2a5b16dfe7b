/*
 * A shop entry for checkbox lists whose IsSelected setter raises PropertyChanged on every
 * assignment, so bound checkboxes update without the list being rebuilt.
 */
using System.ComponentModel;

namespace PelneFen.Views;

/// <summary>
/// 店铺选择项（支持多选复选框绑定）
/// </summary>
public class ShopSelectItem : INotifyPropertyChanged
{
    public string ShopId { get; set; } = string.Empty;
    public string ShopName { get; set; } = string.Empty;

    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        // Notifies even when the new value equals the old one.
        set { _isSelected = value; OnPropertyChanged(nameof(IsSelected)); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
