/*
 * Defines a configurable keyboard shortcut, plus the container list that is serialized for the
 * config file. Key and Modifiers notify for themselves and for the derived DisplayText, which
 * builds a "Ctrl+Shift+M" style string. DisplayName falls back to a built-in label looked up from
 * Action when no explicit name is stored.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using System.Windows.Input;

namespace PelneFen.Models;

/// <summary>
/// 快捷键配置项
/// </summary>
public class ShortcutKey : INotifyPropertyChanged
{
    private Key _key;
    private ModifierKeys _modifiers;
    private string _displayName = string.Empty;

    /// <summary>
    /// 动作名称（Minimize、NextShop、Tab1 等）
    /// </summary>
    public string Action { get; set; } = string.Empty;

    /// <summary>
    /// 按键
    /// </summary>
    public Key Key
    {
        get => _key;
        set
        {
            if (_key != value)
            {
                _key = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(DisplayText));
            }
        }
    }

    /// <summary>
    /// 修饰键
    /// </summary>
    public ModifierKeys Modifiers
    {
        get => _modifiers;
        set
        {
            if (_modifiers != value)
            {
                _modifiers = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(DisplayText));
            }
        }
    }

    /// <summary>
    /// 功能名称（未设置时按 Action 得出）
    /// </summary>
    public string DisplayName
    {
        // A null or empty stored name falls back to GetActionName, and an action missing from that
        // table falls back to the Action text itself.
        get => string.IsNullOrEmpty(_displayName) ? GetActionName(Action) : _displayName;
        set => _displayName = value;
    }

    /// <summary>
    /// 快捷键显示文本（如 Ctrl+Shift+M）
    /// </summary>
    [JsonIgnore]
    public string DisplayText
    {
        get
        {
            var parts = new List<string>();
            // Modifier names always go in the order Ctrl, Shift, Alt, Win, however the flags were
            // combined.
            if (Modifiers.HasFlag(ModifierKeys.Control)) parts.Add("Ctrl");
            if (Modifiers.HasFlag(ModifierKeys.Shift)) parts.Add("Shift");
            if (Modifiers.HasFlag(ModifierKeys.Alt)) parts.Add("Alt");
            if (Modifiers.HasFlag(ModifierKeys.Windows)) parts.Add("Win");
            // Digit-row keys render as the bare digit, so Key.D5 with Control shows "Ctrl+5";
            // OemComma shows ","; any other key shows its enum name, such as "F5".
            parts.Add(Key >= Key.D0 && Key <= Key.D9 ? ((int)(Key - Key.D0)).ToString()
                : Key == Key.OemComma ? "," : Key.ToString());
            // With no modifiers the result is just the key text.
            return string.Join("+", parts);
        }
    }

    /// <summary>
    /// 动作对应的中文功能名称
    /// </summary>
    private static string GetActionName(string action) => action switch
    {
        "Minimize" => "最小化窗口",
        "Maximize" => "最大化/还原窗口",
        "Close" => "关闭窗口",
        "NextShop" => "下一个店铺",
        "PrevShop" => "上一个店铺",
        "AddShop" => "添加店铺",
        "Settings" => "打开设置",
        "LogWindow" => "打开操作日志",
        "Tab1" => "切换到无界浏览",
        "Tab2" => "切换到标准计划",
        "Tab3" => "切换到智能推广",
        "Tab4" => "切换到人群定向",
        "Tab5" => "切换到推广单元",
        "Refresh" => "刷新",
        "Reload" => "重新加载",
        "Escape" => "关闭当前子窗口",
        _ => action
    };

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

/// <summary>
/// 快捷键配置文件（Config/shortcuts.json）
/// </summary>
public class ShortcutConfig
{
    /// <summary>
    /// 快捷键列表
    /// </summary>
    public List<ShortcutKey> Shortcuts { get; set; } = new();
}
