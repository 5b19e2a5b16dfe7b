/*
 * Checkable shop entry for a filter list: AccountId and ShopName are plain properties, and
 * IsSelected is the only member that raises PropertyChanged, and only when its value actually
 * changes.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace PelneFen.Models;

/// <summary>
/// 首页店铺筛选项
/// </summary>
public class ShopFilterItem : INotifyPropertyChanged
{
    private bool _isSelected;

    /// <summary>
    /// 账户ID
    /// </summary>
    public string AccountId { get; set; } = string.Empty;

    /// <summary>
    /// 店铺名称
    /// </summary>
    public string ShopName { get; set; } = string.Empty;

    /// <summary>
    /// 是否选中
    /// </summary>
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // The guard stops a binding that writes back the same value from raising another
            // notification.
            if (_isSelected != value)
            {
                _isSelected = value;
                OnPropertyChanged();
            }
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
