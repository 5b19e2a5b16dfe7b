using System.Collections.ObjectModel;
using System.Text.Json;
using System.Windows.Input;
using PelneFen.Models;

namespace PelneFen.ViewModels
{
    /// <summary>
    /// 设置视图模型：快捷键的读取、保存与恢复默认（Config/shortcuts.json，主窗口按键时读取同一文件）
    /// </summary>
    public class SettingsViewModel
    {
        private readonly string _configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config", "shortcuts.json");

        /// <summary>
        /// 快捷键列表（始终是同一个集合，只清空和添加）
        /// </summary>
        public ObservableCollection<ShortcutKey> Shortcuts { get; } = new ObservableCollection<ShortcutKey>();

        /// <summary>
        /// 读取快捷键配置，文件不存在、无法读取或为空时使用默认快捷键
        /// </summary>
        public void LoadShortcuts()
        {
            var shortcuts = GetDefaultShortcuts();
            try
            {
                if (File.Exists(_configPath))
                {
                    var config = JsonSerializer.Deserialize<ShortcutConfig>(File.ReadAllText(_configPath));
                    if (config?.Shortcuts != null && config.Shortcuts.Any())
                    {
                        shortcuts = config.Shortcuts;
                    }
                }
            }
            catch
            {
            }

            SetShortcuts(shortcuts);
        }

        /// <summary>
        /// 保存快捷键配置
        /// </summary>
        public void SaveShortcuts()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_configPath)!);
                var config = new ShortcutConfig { Shortcuts = Shortcuts.ToList() };
                File.WriteAllText(_configPath, JsonSerializer.Serialize(config, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"保存快捷键配置失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 恢复默认快捷键并保存
        /// </summary>
        public void RestoreDefaultShortcuts()
        {
            SetShortcuts(GetDefaultShortcuts());
            SaveShortcuts();
        }

        private void SetShortcuts(List<ShortcutKey> shortcuts)
        {
            Shortcuts.Clear();
            foreach (var shortcut in shortcuts)
            {
                Shortcuts.Add(shortcut);
            }
        }

        /// <summary>
        /// 默认快捷键（主窗口在没有配置文件时也使用这一份）
        /// </summary>
        public static List<ShortcutKey> GetDefaultShortcuts()
        {
            return new List<ShortcutKey>
            {
                new ShortcutKey { Action = "Minimize", Key = Key.M, Modifiers = ModifierKeys.Control },
                new ShortcutKey { Action = "Maximize", Key = Key.M, Modifiers = ModifierKeys.Control | ModifierKeys.Shift },
                new ShortcutKey { Action = "Close", Key = Key.W, Modifiers = ModifierKeys.Control },
                new ShortcutKey { Action = "NextShop", Key = Key.Tab, Modifiers = ModifierKeys.Control },
                new ShortcutKey { Action = "PrevShop", Key = Key.Tab, Modifiers = ModifierKeys.Control | ModifierKeys.Shift },
                new ShortcutKey { Action = "AddShop", Key = Key.N, Modifiers = ModifierKeys.Control },
                new ShortcutKey { Action = "Settings", Key = Key.OemComma, Modifiers = ModifierKeys.Control },
                new ShortcutKey { Action = "LogWindow", Key = Key.L, Modifiers = ModifierKeys.Control },
                new ShortcutKey { Action = "Tab1", Key = Key.D1, Modifiers = ModifierKeys.Control },
                new ShortcutKey { Action = "Tab2", Key = Key.D2, Modifiers = ModifierKeys.Control },
                new ShortcutKey { Action = "Tab3", Key = Key.D3, Modifiers = ModifierKeys.Control },
                new ShortcutKey { Action = "Tab4", Key = Key.D4, Modifiers = ModifierKeys.Control },
                new ShortcutKey { Action = "Tab5", Key = Key.D5, Modifiers = ModifierKeys.Control },
                new ShortcutKey { Action = "Refresh", Key = Key.F5, Modifiers = ModifierKeys.None },
                new ShortcutKey { Action = "Reload", Key = Key.F5, Modifiers = ModifierKeys.Control },
                new ShortcutKey { Action = "Escape", Key = Key.Escape, Modifiers = ModifierKeys.None }
            };
        }
    }
}
