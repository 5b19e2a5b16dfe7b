/*
 * OverviewCard is a bindable card for the overview area: it has a key, icon, label, value text,
 * value brush, trend word and change percentage. Every setter raises PropertyChanged with the
 * property's own name. Only Value skips the event when the new value equals the old one, so the
 * other setters notify even when the value is unchanged.
 */
using System.ComponentModel;
using System.Windows.Media;

namespace PelneFen.Models;

/// <summary>
/// 数据概览卡片模型
/// </summary>
public class OverviewCard : INotifyPropertyChanged
{
    private string _key = string.Empty;
    private string _icon = string.Empty;
    private string _value = "--";
    private string _label = string.Empty;
    /// <summary>
    /// Brushes.Black is a shared, frozen WPF brush, so it is replaced here rather than changed in
    /// place.
    /// </summary>
    private Brush _valueColor = Brushes.Black;
    /// <summary>
    /// Trend is a free string starting at "Neutral", and the setter does not check it against any
    /// list of allowed values.
    /// </summary>
    private string _trend = "Neutral";
    private double _changePercent;

    /// <summary>
    /// 唯一标识：cost/impressions/clicks/ctr
    /// </summary>
    public string Key
    {
        get => _key;
        set
        {
            _key = value;
            OnPropertyChanged(nameof(Key));
        }
    }

    /// <summary>
    /// 图标标识（XAML 直接绑定）
    /// </summary>
    public string Icon
    {
        get => _icon;
        set
        {
            _icon = value;
            OnPropertyChanged(nameof(Icon));
        }
    }

    /// <summary>
    /// 数值
    /// </summary>
    public string Value
    {
        get => _value;
        set
        {
            // This is the only setter that compares before assigning. Writing the same text again
            // raises no event.
            if (_value != value)
            {
                _value = value;
                OnPropertyChanged(nameof(Value));
            }
        }
    }

    /// <summary>
    /// 标签文字
    /// </summary>
    public string Label
    {
        get => _label;
        set
        {
            _label = value;
            OnPropertyChanged(nameof(Label));
        }
    }

    /// <summary>
    /// 数值颜色
    /// </summary>
    public Brush ValueColor
    {
        get => _valueColor;
        set
        {
            _valueColor = value;
            OnPropertyChanged(nameof(ValueColor));
        }
    }

    /// <summary>
    /// 趋势方向：Up/Down/Neutral
    /// </summary>
    public string Trend
    {
        get => _trend;
        set
        {
            _trend = value;
            OnPropertyChanged(nameof(Trend));
        }
    }

    /// <summary>
    /// 变化百分比（正数增长，负数下降）
    /// </summary>
    public double ChangePercent
    {
        get => _changePercent;
        set
        {
            _changePercent = value;
            OnPropertyChanged(nameof(ChangePercent));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// The name must be passed in explicitly, because there is no CallerMemberName default. Each
    /// setter supplies nameof of its property.
    /// </summary>
    protected void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
