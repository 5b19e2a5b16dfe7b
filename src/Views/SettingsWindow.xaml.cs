/*
 * Backs a settings window whose side list switches between shortcut, theme, cache data, about and
 * feedback panels, with the window itself as the binding source. Clicking a shortcut button starts
 * a capture mode held in three fields; the window's KeyDown handler then takes the next
 * non-modifier key plus the modifiers currently held, rejects it if another shortcut already uses
 * that combination, and otherwise writes it into the shortcut and saves through the view model.
 * Cache entries are built per shop from the accounts, and checkbox handlers push selection changes
 * up to parent items and shops. The clear actions confirm first, then call the cache manager and
 * recompute the total size text.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using HandyControl.Data;
using HandyControl.Controls;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using PelneFen.Models;
using PelneFen.Services;
using PelneFen.ViewModels;
using Application = System.Windows.Application;
using RadioButton = System.Windows.Controls.RadioButton;

namespace PelneFen.Views
{
    /// <summary>
    /// Maps true to Visible and every other input, including false, null or a non-bool, to
    /// Collapsed.
    /// </summary>
    public class BooleanToVisibilityConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is bool b)
                return b ? Visibility.Visible : Visibility.Collapsed;
            return Visibility.Collapsed;
        }

        /// <summary>
        /// Only Visible maps back to true; Hidden, Collapsed and any non-Visibility value all give
        /// false.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is Visibility v)
                return v == Visibility.Visible;
            return false;
        }
    }

    public partial class SettingsWindow : Window, INotifyPropertyChanged
    {
        private readonly SettingsViewModel _viewModel;
        private readonly CacheManagerService _cacheManager;
        private readonly AccountService _accountService;
        private readonly FeedbackService _feedbackService;
        private readonly ThemeService _themeService;
        /// <summary>
        /// Capture state: set together in BeginShortcutCapture and cleared together in
        /// EndShortcutCapture; KeyDown does nothing unless the flag is set and a shortcut is held.
        /// </summary>
        private bool _isCapturingShortcut;
        private ShortcutKey? _capturingShortcutKey;
        private Button? _capturingButton;
        private int _offlineCacheCount;
        /// <summary>
        /// Starting values only; InitializeThemeSettings replaces the color name from the theme
        /// service during construction.
        /// </summary>
        private string _selectedColorName = "蓝色";
        private string _totalCacheText = "总缓存大小: 0 MB";

        /// <summary>
        /// The setter raises PropertyChanged only when the value differs, so choosing the color
        /// that is already selected triggers no binding update.
        /// </summary>
        public string SelectedColorName
        {
            get => _selectedColorName;
            set
            {
                if (_selectedColorName != value)
                {
                    _selectedColorName = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Exposes the view model's own collection, so shortcut edits and restored defaults reach
        /// the bindings without any copying here.
        /// </summary>
        public ObservableCollection<ShortcutKey> Shortcuts => _viewModel.Shortcuts;

        public string TotalCacheText
        {
            get => _totalCacheText;
            set
            {
                if (_totalCacheText != value)
                {
                    _totalCacheText = value;
                    OnPropertyChanged();
                }
            }
        }

        public string AppVersion => System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.0.0";

        public int OfflineCacheCount
        {
            get => _offlineCacheCount;
            set
            {
                if (_offlineCacheCount != value)
                {
                    _offlineCacheCount = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Refilled in place by LoadCacheInfo rather than replaced, because this setter raises no
        /// change notification and bindings keep the first instance.
        /// </summary>
        public ObservableCollection<ShopCacheInfo> ShopCaches { get; set; } = new ObservableCollection<ShopCacheInfo>();

        public ObservableCollection<FeedbackHistoryItem> FeedbackHistory { get; set; } = new ObservableCollection<FeedbackHistoryItem>();

        /// <summary>
        /// Order matters: Shortcuts reads _viewModel, so the view model and its shortcuts must
        /// exist before the bindings evaluate.
        /// </summary>
        public SettingsWindow()
        {
            _viewModel = new SettingsViewModel();
            _viewModel.LoadShortcuts();
            _cacheManager = new CacheManagerService();
            _accountService = new AccountService();
            _feedbackService = new FeedbackService();
            _themeService = new ThemeService();

            // Set before InitializeComponent so bindings in the markup resolve against this window
            // from the start.
            DataContext = this;

            InitializeComponent();
            // Named controls such as SettingsListBox only exist after InitializeComponent, so
            // wiring and theme setup must come after it.
            InitializeEvents();
            LoadCacheInfo();
            LoadFeedbackInfo();
            InitializeThemeSettings();
        }

        private void InitializeEvents()
        {
            SettingsListBox.SelectionChanged += SettingsListBox_SelectionChanged;
            KeyDown += SettingsWindow_KeyDown;
        }

        private void InitializeThemeSettings()
        {
            SelectedColorName = _themeService.CurrentColor.Name;

            // A mode outside the three cases leaves every radio as the markup defined it.
            switch (_themeService.CurrentMode)
            {
                case ThemeMode.Light:
                    LightModeRadio.IsChecked = true;
                    break;
                case ThemeMode.Dark:
                    DarkModeRadio.IsChecked = true;
                    break;
                case ThemeMode.System:
                    SystemModeRadio.IsChecked = true;
                    break;
            }
        }

        /// <summary>
        /// Each color border carries its color name in Tag. A non-Border sender, a missing tag or a
        /// name the theme service does not know all return without changing anything.
        /// </summary>
        private void ColorBorder_Click(object sender, MouseButtonEventArgs e)
        {
            var border = sender as Border;
            if (border is null) return;

            var colorName = border.Tag as string;
            if (colorName is null) return;

            var colorOption = _themeService.GetColorByName(colorName);
            if (colorOption is null) return;

            _themeService.SetThemeColor(colorOption);
            SelectedColorName = colorName;

            Growl.Success($"主题颜色已更改为 {colorName}");
        }

        /// <summary>
        /// The IsChecked test means only a radio that has just become checked applies its mode; an
        /// event raised for a radio being cleared is ignored.
        /// </summary>
        private void ThemeModeRadio_Changed(object sender, RoutedEventArgs e)
        {
            var radio = sender as RadioButton;
            if (radio is null) return;

            if (radio.IsChecked == true)
            {
                // Light is the fallback, so any radio other than the dark and system ones counts
                // as light.
                var mode = ThemeMode.Light;
                if (radio == DarkModeRadio)
                {
                    mode = ThemeMode.Dark;
                }
                else if (radio == SystemModeRadio)
                {
                    mode = ThemeMode.System;
                }

                _themeService.SetThemeMode(mode);

                if (mode == ThemeMode.Dark)
                {
                    Growl.Info("深色模式功能将在后续版本中提供");
                }
            }
        }

        /// <summary>
        /// Handles the key press that completes a capture started by BeginShortcutCapture.
        /// </summary>
        private void SettingsWindow_KeyDown(object sender, KeyEventArgs e)
        {
            if (!_isCapturingShortcut || _capturingShortcutKey is null)
                return;

            // With Alt held, WPF reports Key.System and puts the real key in SystemKey.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;

            // A lone modifier press returns without ending capture. For Ctrl+S, the Ctrl event is
            // ignored here and the S event records S with Control.
            if (key == Key.LeftCtrl || key == Key.RightCtrl ||
                key == Key.LeftAlt || key == Key.RightAlt ||
                key == Key.LeftShift || key == Key.RightShift ||
                key == Key.LWin || key == Key.RWin)
            {
                return;
            }

            // Modifiers come from the live keyboard state, so holding Ctrl and Shift while
            // pressing K gives Control|Shift. Windows keys are not added, so Win+K is stored as K
            // with no modifiers.
            var modifiers = ModifierKeys.None;
            if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                modifiers |= ModifierKeys.Control;
            if (Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt))
                modifiers |= ModifierKeys.Alt;
            if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                modifiers |= ModifierKeys.Shift;

            // On a conflict the capture ends and the shortcut stays unchanged;
            // CheckShortcutConflict has already shown the warning.
            if (CheckShortcutConflict(key, modifiers, _capturingShortcutKey))
            {
                EndShortcutCapture();
                e.Handled = true;
                return;
            }

            // Mutates the ShortcutKey object held in Shortcuts itself, then saves the whole set
            // through the view model.
            var shortcut = _capturingShortcutKey;
            shortcut.Key = key;
            shortcut.Modifiers = modifiers;

            _viewModel.SaveShortcuts();

            // Ending capture restores the button's binding, so it shows the new DisplayText.
            EndShortcutCapture();

            Growl.Success($"快捷键已设置为: {shortcut.DisplayText}");
            // Marks the key as consumed so the captured combination is not also handled elsewhere.
            e.Handled = true;
        }

        /// <summary>
        /// Replaces the button's bound content with a prompt literal and tints it. Focusing the
        /// window takes keyboard focus off the button while the next key is pressed.
        /// </summary>
        private void BeginShortcutCapture(ShortcutKey shortcut, Button button)
        {
            _isCapturingShortcut = true;
            _capturingShortcutKey = shortcut;
            _capturingButton = button;

            button.Content = "请按下快捷键...";
            button.Background = System.Windows.Media.Brushes.LightBlue;

            Focus();
        }

        private void EndShortcutCapture()
        {
            if (_capturingButton is not null)
            {
                // Resets to a fixed #F0F0F0 brush, not to whatever the button's style defined.
                _capturingButton.Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#F0F0F0")!;
                // BeginShortcutCapture replaced the DisplayText binding with a literal; put it back.
                _capturingButton.SetBinding(ContentProperty, nameof(ShortcutKey.DisplayText));
            }

            _isCapturingShortcut = false;
            _capturingShortcutKey = null;
            _capturingButton = null;
        }

        /// <summary>
        /// excludeItem is the shortcut being edited, so pressing its current combination again is
        /// not a conflict and just saves again. Modifiers must match exactly: Ctrl+K does not clash
        /// with Ctrl+Shift+K.
        /// </summary>
        private bool CheckShortcutConflict(Key key, ModifierKeys modifiers, ShortcutKey excludeItem)
        {
            var conflictItem = Shortcuts.FirstOrDefault(s => 
                s != excludeItem && s.Key == key && s.Modifiers == modifiers);

            if (conflictItem is not null)
            {
                Growl.Warning($"快捷键冲突：已被「{conflictItem.DisplayName}」占用");
                return true;
            }

            return false;
        }

        /// <summary>
        /// The button's Tag carries its ShortcutKey. Clicking another shortcut during a capture
        /// first ends the old one, restoring that button, before the new capture starts.
        /// </summary>
        private void ShortcutButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button) return;
            if (button.Tag is not ShortcutKey shortcut) return;

            if (_isCapturingShortcut)
            {
                EndShortcutCapture();
            }

            BeginShortcutCapture(shortcut, button);
        }

        /// <summary>
        /// The selected item's Tag picks one of five panels; a tag matching none of them hides all
        /// five. Feedback data is reloaded every time that panel is shown.
        /// </summary>
        private void SettingsListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (SettingsListBox.SelectedItem is ListBoxItem selectedItem)
            {
                var tag = selectedItem.Tag?.ToString();

                ShortcutsPanel.Visibility = tag == "Shortcuts" ? Visibility.Visible : Visibility.Collapsed;
                ThemePanel.Visibility = tag == "Theme" ? Visibility.Visible : Visibility.Collapsed;
                DataPanel.Visibility = tag == "Data" ? Visibility.Visible : Visibility.Collapsed;
                AboutPanel.Visibility = tag == "About" ? Visibility.Visible : Visibility.Collapsed;
                FeedbackPanel.Visibility = tag == "Feedback" ? Visibility.Visible : Visibility.Collapsed;

                if (tag == "Feedback")
                {
                    LoadFeedbackInfo();
                }
            }
        }

        /// <summary>
        /// Rebuilds the shop list from all accounts, clearing and refilling the existing
        /// collection, then recomputes the total text.
        /// </summary>
        private void LoadCacheInfo()
        {
            var accounts = _accountService.GetAllAccounts();
            var shopCacheInfos = _cacheManager.GetShopCacheInfos(accounts);

            ShopCaches.Clear();
            foreach (var info in shopCacheInfos)
            {
                ShopCaches.Add(info);
            }

            UpdateTotalCacheText();
        }

        /// <summary>
        /// The total is computed from the entries currently in ShopCaches, not from a fresh scan.
        /// </summary>
        private void UpdateTotalCacheText()
        {
            var totalSize = CacheManagerService.GetTotalCacheSize(ShopCaches.ToList());
            TotalCacheText = $"总缓存大小: {CacheItemInfo.FormatSize(totalSize)}";
        }

        /// <summary>
        /// Shortcuts are reset only when the user answers Yes; any other answer leaves them
        /// unchanged.
        /// </summary>
        private void RestoreDefaults_Click(object sender, RoutedEventArgs e)
        {
            var result = System.Windows.MessageBox.Show(
                "确定要恢复默认快捷键设置吗？",
                "确认操作",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                _viewModel.RestoreDefaultShortcuts();
                Growl.Info("已恢复默认快捷键设置");
            }
        }

        private void ShopCheckBox_Changed(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Finds the first shop whose items contain the toggled item and has it recompute its own
        /// selected state.
        /// </summary>
        private void CacheItemCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            if (sender is not CheckBox checkBox) return;
            if (checkBox.DataContext is not CacheItemInfo cacheItem) return;

            foreach (var shop in ShopCaches)
            {
                if (shop.CacheItems.Contains(cacheItem))
                {
                    shop.UpdateSelectedState();
                    break;
                }
            }
        }

        /// <summary>
        /// Updates two levels in order: the browser parent first, so the shop that contains that
        /// parent sees the parent's new state when it recomputes.
        /// </summary>
        private void BrowserSubItemCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            if (sender is not CheckBox checkBox) return;
            if (checkBox.DataContext is not CacheItemInfo cacheItem) return;
            if (cacheItem.Parent is not null)
            {
                cacheItem.Parent.UpdateSelectedState();
                foreach (var shop in ShopCaches)
                {
                    if (shop.CacheItems.Contains(cacheItem.Parent))
                    {
                        shop.UpdateSelectedState();
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Top-level items are left to the shop's IsSelected; sub-items of browser cache parents
        /// are selected here explicitly.
        /// </summary>
        private void SelectAll_Click(object sender, RoutedEventArgs e)
        {
            foreach (var shop in ShopCaches)
            {
                shop.IsSelected = true;
                foreach (var item in shop.CacheItems)
                {
                    if (item.IsBrowserCacheParent)
                    {
                        foreach (var subItem in item.SubItems)
                        {
                            subItem.IsSelected = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Flips each leaf. For a browser parent, each sub-item flips, for example [on, off]
        /// becomes [off, on], then the parent recomputes; each shop recomputes after all its items.
        /// </summary>
        private void InvertSelection_Click(object sender, RoutedEventArgs e)
        {
            foreach (var shop in ShopCaches)
            {
                foreach (var item in shop.CacheItems)
                {
                    if (item.IsBrowserCacheParent)
                    {
                        foreach (var subItem in item.SubItems)
                        {
                            subItem.IsSelected = !subItem.IsSelected;
                        }
                        item.UpdateSelectedState();
                    }
                    else
                    {
                        item.IsSelected = !item.IsSelected;
                    }
                }
                shop.UpdateSelectedState();
            }
        }

        private void RefreshCacheSize_Click(object sender, RoutedEventArgs e)
        {
            LoadCacheInfo();
            Growl.Info("缓存大小已刷新");
        }

        /// <summary>
        /// With nothing selected a warning is shown and no dialog appears. Count and size are taken
        /// before confirming, for the message.
        /// </summary>
        private void ClearSelected_Click(object sender, RoutedEventArgs e)
        {
            var selectedCount = CacheManagerService.GetSelectedCacheCount(ShopCaches.ToList());
            var selectedSize = CacheManagerService.GetSelectedCacheSize(ShopCaches.ToList());

            if (selectedCount == 0)
            {
                Growl.Warning("请先选择要清理的缓存项");
                return;
            }

            var result = System.Windows.MessageBox.Show(
                $"确定要清理选中的 {selectedCount} 个缓存项吗？\n\n将释放 {CacheItemInfo.FormatSize(selectedSize)} 空间。",
                "确认清理",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                var clearedSize = _cacheManager.ClearSelectedCaches(ShopCaches.ToList());
                // ShopCaches is not reloaded here; the total is recomputed from the same entries
                // passed to the clear call.
                UpdateTotalCacheText();
                Growl.Success($"已清理 {CacheItemInfo.FormatSize(clearedSize)} 缓存");
            }
        }

        /// <summary>
        /// No zero check: the confirmation appears even when the total is zero.
        /// </summary>
        private void ClearAll_Click(object sender, RoutedEventArgs e)
        {
            var totalSize = CacheManagerService.GetTotalCacheSize(ShopCaches.ToList());

            var result = System.Windows.MessageBox.Show(
                $"确定要清理所有缓存吗？\n\n将释放 {CacheItemInfo.FormatSize(totalSize)} 空间。",
                "确认清理",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                var clearedSize = _cacheManager.ClearAllCaches(ShopCaches.ToList());
                UpdateTotalCacheText();
                Growl.Success($"已清理 {CacheItemInfo.FormatSize(clearedSize)} 缓存");
            }
        }

        /// <summary>
        /// Called at construction, whenever the Feedback panel is selected, and after a feedback
        /// dialog closes with a true result.
        /// </summary>
        private void LoadFeedbackInfo()
        {
            var feedbackHistory = _feedbackService.GetFeedbackHistory();
            FeedbackHistory.Clear();
            foreach (var item in feedbackHistory)
            {
                FeedbackHistory.Add(item);
            }

            OfflineCacheCount = _feedbackService.GetOfflineCacheCount();
        }

        /// <summary>
        /// The dialog is modal and owned by this window; history reloads only on a true result, not
        /// on cancel or close.
        /// </summary>
        private void SubmitFeedback_Click(object sender, RoutedEventArgs e)
        {
            var feedbackWindow = new FeedbackWindow
            {
                Owner = this
            };

            if (feedbackWindow.ShowDialog() == true)
            {
                LoadFeedbackInfo();
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName supplies the calling property's name, so setters can call this with no
        /// argument.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
