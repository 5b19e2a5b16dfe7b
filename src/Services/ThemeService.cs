/*
 * Keeps the app's accent colour and theme mode and saves them to Config/theme.json under the
 * program's base directory. It also pushes the chosen colour into the application resource
 * dictionary. The constructor makes sure the folder exists and loads the saved settings, falling
 * back to defaults. SetThemeColor and SetThemeMode change a setting, save it and raise their
 * event, and ApplySavedTheme re-applies the stored colour. Colours come from five fixed presets,
 * each with four hex strings that are written under a fixed set of Color and SolidColorBrush keys.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Text.Json;

namespace PelneFen.Services
{
    /// <summary>
    /// 主题服务 - 管理应用程序的主题样式
    /// </summary>
    public class ThemeService
    {
        private readonly string _configPath;
        private ThemeConfig _config;

        /// <summary>
        /// 当前主题颜色
        /// </summary>
        public ThemeColorOption CurrentColor
        {
            // Looks up the saved name among the presets. A name that matches none, for example one
            // edited by hand in theme.json, falls back to the first preset.
            get => AvailableColors.FirstOrDefault(c => c.Name == _config.PrimaryColorName) 
                   ?? AvailableColors[0];
        }

        /// <summary>
        /// 当前主题模式
        /// </summary>
        public ThemeMode CurrentMode => _config.ThemeMode;

        /// <summary>
        /// 主题颜色变更事件
        /// </summary>
        public event EventHandler<ThemeColorChangedEventArgs>? ThemeColorChanged;

        /// <summary>
        /// 主题模式变更事件
        /// </summary>
        public event EventHandler<ThemeMode>? ThemeModeChanged;

        /// <summary>
        /// Guards file reads and writes. As a field initializer it is set before the constructor
        /// body calls LoadConfig.
        /// </summary>
        private readonly object _lock = new();

        /// <summary>
        /// 预设颜色选项
        /// </summary>
        public static readonly ThemeColorOption[] AvailableColors =
        {
            new ThemeColorOption("蓝色", "#3B82F6", "#2563EB", "#1E40AF", "#E8F4FD"),
            new ThemeColorOption("绿色", "#10B981", "#059669", "#047857", "#D1FAE5"),
            new ThemeColorOption("紫色", "#8B5CF6", "#7C3AED", "#6D28D9", "#EDE9FE"),
            new ThemeColorOption("橙色", "#F59E0B", "#D97706", "#B45309", "#FEF3C7"),
            new ThemeColorOption("红色", "#EF4444", "#DC2626", "#B91C1C", "#FEE2E2"),
        };

        public ThemeService()
        {
            // 程序根目录下的 Config 文件夹
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            // The config sits next to the running program rather than in a per-user folder.
            var configDir = Path.Combine(baseDir, "Config");
            if (!Directory.Exists(configDir))
            {
                Directory.CreateDirectory(configDir);
            }
            _configPath = Path.Combine(configDir, "theme.json");
            _config = LoadConfig();
        }

        /// <summary>
        /// 加载配置
        /// </summary>
        private ThemeConfig LoadConfig()
        {
            lock (_lock)
            {
                try
                {
                    if (File.Exists(_configPath))
                    {
                        var json = File.ReadAllText(_configPath);
                        // The camelCase naming matches what SaveConfig writes. A JSON literal
                        // null, a missing file, or any read or parse exception all yield a fresh
                        // ThemeConfig, with ThemeMode at its enum default and colour name "蓝色".
                        return JsonSerializer.Deserialize<ThemeConfig>(json, new JsonSerializerOptions
                        {
                            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
                        }) ?? new ThemeConfig();
                    }
                }
                catch
                {
                    // 读取失败则返回默认配置
                }
                return new ThemeConfig();
            }
        }

        /// <summary>
        /// 保存配置
        /// </summary>
        private void SaveConfig()
        {
            lock (_lock)
            {
                try
                {
                    var json = JsonSerializer.Serialize(_config, new JsonSerializerOptions
                    {
                        WriteIndented = true,
                        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
                    });
                    // A failed write only goes to debug output. _config has already been changed,
                    // so the new theme stays in effect for this run but is not persisted.
                    File.WriteAllText(_configPath, json);
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine($"保存主题配置失败: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// 设置主题颜色
        /// </summary>
        public void SetThemeColor(ThemeColorOption colorOption)
        {
            // The comparison is by name, so choosing the current preset again does nothing.
            if (_config.PrimaryColorName == colorOption.Name) return;

            // Order matters: the config is saved and the resources replaced before
            // ThemeColorChanged fires, so handlers already see the new brushes.
            _config.PrimaryColorName = colorOption.Name;
            SaveConfig();
            ApplyThemeColor(colorOption);
            ThemeColorChanged?.Invoke(this, new ThemeColorChangedEventArgs(colorOption));
        }

        /// <summary>
        /// 设置主题模式
        /// </summary>
        public void SetThemeMode(ThemeMode mode)
        {
            // Unlike SetThemeColor, this touches no resources; any visual change is left to
            // ThemeModeChanged handlers.
            if (_config.ThemeMode == mode) return;

            _config.ThemeMode = mode;
            SaveConfig();
            ThemeModeChanged?.Invoke(this, mode);
        }

        /// <summary>
        /// 应用主题颜色（直接更新资源，会自动触发所有绑定更新）
        /// </summary>
        public void ApplyThemeColor(ThemeColorOption colorOption)
        {
            var app = Application.Current;
            // Without a running Application there is no resource dictionary to update, so the call
            // does nothing.
            if (app == null) return;

            // 更新 Color 资源
            UpdateColorResource(app, "PrimaryColor", colorOption.Primary);
            UpdateColorResource(app, "PrimaryHoverColor", colorOption.PrimaryHover);
            UpdateColorResource(app, "PrimaryDarkColor", colorOption.PrimaryDark);
            UpdateColorResource(app, "PrimaryLightColor", colorOption.PrimaryLight);

            // 更新 SolidColorBrush 资源
            UpdateBrushResource(app, "PrimaryBrush", colorOption.Primary);
            UpdateBrushResource(app, "PrimaryHoverBrush", colorOption.PrimaryHover);
            UpdateBrushResource(app, "PrimaryDarkBrush", colorOption.PrimaryDark);
            UpdateBrushResource(app, "PrimaryLightBrush", colorOption.PrimaryLight);

            // 更新链接按钮资源
            UpdateColorResource(app, "LinkButtonColor", colorOption.Primary);
            UpdateColorResource(app, "LinkButtonHoverColor", colorOption.PrimaryHover);
            UpdateBrushResource(app, "LinkButtonBrush", colorOption.Primary);
            UpdateBrushResource(app, "LinkButtonHoverBrush", colorOption.PrimaryHover);

            // 更新焦点边框资源
            UpdateColorResource(app, "FocusBorderColor", colorOption.Primary);
            UpdateBrushResource(app, "FocusBorderBrush", colorOption.Primary);
        }

        /// <summary>
        /// 应用保存的主题颜色
        /// </summary>
        public void ApplySavedTheme()
        {
            // Goes through CurrentColor, so an unknown saved name applies the first preset.
            ApplyThemeColor(CurrentColor);
        }

        /// <summary>
        /// 更新 Color 资源
        /// </summary>
        private void UpdateColorResource(Application app, string key, string colorHex)
        {
            try
            {
                // Each key is replaced inside its own try block, so a hex string that
                // ColorConverter rejects only skips that key and logs to debug output.
                var color = (Color)ColorConverter.ConvertFromString(colorHex);
                app.Resources[key] = color;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"更新资源 {key} 失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 更新 SolidColorBrush 资源
        /// </summary>
        private void UpdateBrushResource(Application app, string key, string colorHex)
        {
            try
            {
                var color = (Color)ColorConverter.ConvertFromString(colorHex);
                // Assigning to the key replaces the dictionary entry, which is what
                // DynamicResource references react to.
                app.Resources[key] = new SolidColorBrush(color);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"更新资源 {key} 失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 获取颜色名称对应的颜色选项
        /// </summary>
        public ThemeColorOption GetColorByName(string name)
        {
            // Uses the same fallback as CurrentColor: an unmatched or null name returns the first
            // preset.
            return AvailableColors.FirstOrDefault(c => c.Name == name) ?? AvailableColors[0];
        }
    }

    /// <summary>
    /// 主题配置类
    /// </summary>
    public class ThemeConfig
    {
        /// <summary>
        /// ThemeMode has no initializer, so a new config holds the enum's default value.
        /// PrimaryColorName must equal a preset's Name to take effect.
        /// </summary>
        public ThemeMode ThemeMode { get; set; }
        public string PrimaryColorName { get; set; } = "蓝色";
    }

    /// <summary>
    /// 主题颜色选项
    /// </summary>
    public class ThemeColorOption
    {
        public string Name { get; }
        public string Primary { get; }
        public string PrimaryHover { get; }
        public string PrimaryDark { get; }
        public string PrimaryLight { get; }

        public ThemeColorOption(string name, string primary, string primaryHover, string primaryDark, string primaryLight)
        {
            Name = name;
            Primary = primary;
            PrimaryHover = primaryHover;
            PrimaryDark = primaryDark;
            PrimaryLight = primaryLight;
        }

        /// <summary>
        /// 获取主色SolidColorBrush（用于菜单）
        /// </summary>
        public SolidColorBrush PrimaryBrush
        {
            get
            {
                // A new brush is built on every read. If Primary cannot be parsed, the brush falls
                // back to the same hex string as the first preset's Primary.
                try
                {
                    return new SolidColorBrush((Color)ColorConverter.ConvertFromString(Primary));
                }
                catch
                {
                    return new SolidColorBrush((Color)ColorConverter.ConvertFromString("#3B82F6"));
                }
            }
        }
    }

    /// <summary>
    /// 主题颜色变更事件参数
    /// </summary>
    public class ThemeColorChangedEventArgs : EventArgs
    {
        public ThemeColorOption NewColor { get; }

        public ThemeColorChangedEventArgs(ThemeColorOption newColor)
        {
            NewColor = newColor;
        }
    }
}
