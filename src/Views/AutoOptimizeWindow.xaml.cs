/*
 * A window that lists auto-optimize scripts and lets the user create, edit, delete, enable, run
 * now and reset them, with a timestamped log shown newest first. One static ScheduleService is
 * kept across openings, and the AutoOptimizeService and execution service are taken from it. After
 * every change the Scripts collection is rebuilt from the service rather than edited in place.
 * Scheduler events and execution progress, which scheduled runs raise from a background thread,
 * are written to the log, and these handlers are detached when the window closes. Two converters
 * at the end turn a script status string into a colour code and a built-in flag into a label or a
 * brush.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using PelneFen.Utils;
using PelneFen.Models;
using PelneFen.Services;
using PelneFen.ViewModels;

namespace PelneFen.Views
{
    public partial class AutoOptimizeWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// The program's one scheduler, created at the first opening and reused by every later
        /// one; the optimize service is taken from it so both work on the same script store.
        /// </summary>
        private static ScheduleService? _sharedScheduleService;
        private readonly ScheduleService _scheduleService;
        private readonly AutoOptimizeService _autoOptimizeService;
        private ObservableCollection<AutoOptimizeScript> _scripts;
        private AutoOptimizeScript? _selectedScript;
        /// <summary>
        /// The constructor writes this field directly, so opening the window never calls Start or
        /// Stop.
        /// </summary>
        private bool _isScheduleEnabled;
        private bool _isLoading;
        private string _logText = string.Empty;

        public ObservableCollection<AutoOptimizeScript> Scripts
        {
            get => _scripts;
            set { _scripts = value; OnPropertyChanged(nameof(Scripts)); }
        }

        public AutoOptimizeScript? SelectedScript
        {
            get => _selectedScript;
            set { _selectedScript = value; OnPropertyChanged(nameof(SelectedScript)); }
        }

        public string LogText
        {
            get => _logText;
            set { _logText = value; OnPropertyChanged(nameof(LogText)); }
        }

        /// <summary>
        /// The setter acts only on a real change: true starts the shared scheduler and false stops
        /// it, then one log line is written.
        /// </summary>
        public bool IsScheduleEnabled
        {
            get => _isScheduleEnabled;
            set
            {
                if (_isScheduleEnabled != value)
                {
                    _isScheduleEnabled = value;
                    OnPropertyChanged(nameof(IsScheduleEnabled));
                    if (value)
                    {
                        _scheduleService.Start();
                        AppendLog("定时调度服务已启动");
                    }
                    else
                    {
                        _scheduleService.Stop();
                        AppendLog("定时调度服务已停止");
                    }
                }
            }
        }

        public AutoOptimizeWindow()
        {
            InitializeComponent();
            DataContext = this;

            _scheduleService = _sharedScheduleService ??= new ScheduleService();
            _autoOptimizeService = _scheduleService.GetAutoOptimizeService();
            // 勾选框显示调度服务是否仍在运行（可能由上次打开的窗口启动）
            _isScheduleEnabled = _scheduleService.IsRunning;
            // The field was set without going through the setter, so the notification is raised
            // here by hand for the checkbox to show the seeded value.
            OnPropertyChanged(nameof(IsScheduleEnabled));
            // The collection is filled in place by LoadScripts, which clears and re-adds items, so
            // this one instance is kept for the window's whole life.
            _scripts = new ObservableCollection<AutoOptimizeScript>();

            // Both subscriptions are removed again in OnClosed.
            _scheduleService.ScriptStarted += ScheduleService_ScriptStarted;
            _scheduleService.ScriptExecuted += ScheduleService_ScriptExecuted;

            // GetExecutionService hands back the scheduler's executor, so its progress reaches the log.
            var executionService = GetExecutionService();
            if (executionService != null)
            {
                executionService.ProgressChanged += ExecutionService_ProgressChanged;
            }

            LoadScripts();
        }

        /// <summary>
        /// Each call installs a fresh browser provider on the scheduler's executor, and the
        /// constructor makes that call at every opening. The provider asks the main window for the
        /// browser of an account id and returns null when the main window is not a MainWindow.
        /// </summary>
        private ScriptExecutionService? GetExecutionService()
        {
            var executionService = _scheduleService.GetExecutionService();
            // 定时执行在后台线程调用，查找店铺标签的浏览器需回到UI线程
            executionService.SetBrowserProvider(accountId => Dispatcher.Invoke(() => (Application.Current.MainWindow as MainWindow)?.GetBrowserForAccount(accountId)));
            return executionService;
        }

        /// <summary>
        /// The list is always rebuilt from the service's stored scripts, and every handler that
        /// changes a script calls this afterwards so the grid shows stored state, not edited
        /// objects.
        /// </summary>
        private void LoadScripts()
        {
            var scripts = _autoOptimizeService.GetAllScripts();
            Scripts.Clear();
            foreach (var script in scripts)
            {
                Scripts.Add(script);
            }
            UpdateEmptyState();
        }

        private void UpdateEmptyState()
        {
            // With zero scripts the empty-state panel is shown and the grid hidden; with one or
            // more it is the other way round.
            EmptyStatePanel.Visibility = Scripts.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            ScriptDataGrid.Visibility = Scripts.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Each new entry goes in front, so when the text passes 5000 characters the cut drops the
        /// oldest tail, possibly mid-line. Example: 4990 characters plus a 30-character entry gives
        /// 5020, and the last 20 characters of the oldest entry are removed.
        /// </summary>
        private void AppendLog(string message)
        {
            var timestamp = DateTime.Now.ToString("HH:mm:ss");
            LogText = $"[{timestamp}] {message}\n{LogText}";
            if (LogText.Length > 5000)
            {
                LogText = LogText.Substring(0, 5000);
            }
        }

        /// <summary>
        /// The script is added only when the dialog returns true; cancelling or closing it stores
        /// nothing.
        /// </summary>
        private void CreateButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new ScriptEditDialog();
            dialog.Owner = this;
            dialog.SetWindowTitle("新建优化任务");
            if (dialog.ShowDialog() == true)
            {
                var newScript = dialog.GetScript();
                _autoOptimizeService.AddScript(newScript);
                LoadScripts();
                AppendLog($"创建了新任务: {newScript.Name}");
            }
        }

        private void EditButton_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedScript == null)
            {
                MessageBox.Show("请先选择要编辑的任务", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var dialog = new ScriptEditDialog();
            dialog.Owner = this;
            dialog.SetWindowTitle("编辑优化任务");
            // 编辑 JSON 往返得到的副本，取消时存储的脚本不变，保存时才由 UpdateScript 替换
            dialog.SetScript(JsonSerializer.Deserialize<AutoOptimizeScript>(JsonSerializer.Serialize(SelectedScript))!);
            if (dialog.ShowDialog() == true)
            {
                var updatedScript = dialog.GetScript();
                _autoOptimizeService.UpdateScript(updatedScript);
                LoadScripts();
                AppendLog($"更新了任务: {updatedScript.Name}");
            }
        }

        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedScript == null)
            {
                MessageBox.Show("请先选择要删除的任务", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var result = MessageBox.Show(
                SelectedScript.IsBuiltIn 
                    ? $"任务 \"{SelectedScript.Name}\" 是内置模板。\n\n确定要删除吗？删除后可以通过【重置内置】按钮恢复默认模板。"
                    : $"确定要删除任务 \"{SelectedScript.Name}\" 吗？",
                "确认删除",
                MessageBoxButton.YesNo,
                SelectedScript.IsBuiltIn ? MessageBoxImage.Warning : MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                // A false result from DeleteScript is taken to mean a built-in script that the
                // service refused to remove, and the list is then left as it is.
                if (!_autoOptimizeService.DeleteScript(SelectedScript.Id))
                {
                    MessageBox.Show($"任务 \"{SelectedScript.Name}\" 是内置模板，不能删除。\n\n内置模板可以禁用，或通过【重置内置】按钮恢复默认配置。", "无法删除", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                LoadScripts();
                AppendLog($"删除了任务: {SelectedScript.Name}");
            }
        }

        private void ToggleEnabledButton_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedScript == null)
            {
                MessageBox.Show("请先选择要启用/禁用的任务", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Name and id are read before the reload, so the log line uses the values from the
            // moment of the click.
            var name = SelectedScript.Name;
            var id = SelectedScript.Id;
            _autoOptimizeService.ToggleScriptEnabled(id);
            LoadScripts();
            
            // The new state is read back from the service after the toggle; if no script with that
            // id is found, the log says disabled.
            var updated = _autoOptimizeService.GetScriptById(id);
            var statusText = updated?.IsEnabled == true ? "启用" : "禁用";
            AppendLog($"任务 \"{name}\" 已{statusText}");
        }

        /// <summary>
        /// The loading overlay covers the window while the run is awaited, and the finally block
        /// hides it again whether the run succeeds, fails or throws.
        /// </summary>
        private async void ExecuteNowButton_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedScript == null)
            {
                MessageBox.Show("请先选择要执行的任务", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var result = MessageBox.Show($"确定要立即执行任务 \"{SelectedScript.Name}\" 吗？", "确认执行", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result != MessageBoxResult.Yes)
                return;

            _isLoading = true;
            LoadingOverlay.Visibility = Visibility.Visible;
            LoadingText.Text = $"正在执行: {SelectedScript.Name}...";

            try
            {
                AppendLog($"开始手动执行: {SelectedScript.Name}");
                var execResult = await _scheduleService.ExecuteNowAsync(SelectedScript.Id);
                
                // A successful result is reported with its Message, a failed one with its
                // ErrorMessage.
                if (execResult.Success)
                {
                    AppendLog($"执行完成: {SelectedScript.Name} - {execResult.Message}");
                    MessageBox.Show($"任务 \"{SelectedScript.Name}\" 执行完成\n\n{execResult.Message}", "执行完成", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    AppendLog($"执行失败: {SelectedScript.Name} - {execResult.ErrorMessage}");
                    MessageBox.Show($"任务 \"{SelectedScript.Name}\" 执行失败\n\n{execResult.ErrorMessage}", "执行失败", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                
                // Reloaded after the run so that anything the run stored shows in the grid.
                LoadScripts();
            }
            finally
            {
                _isLoading = false;
                LoadingOverlay.Visibility = Visibility.Collapsed;
            }
        }

        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            LoadScripts();
            AppendLog("已刷新任务列表");
        }

        private void ResetBuiltInButton_Click(object sender, RoutedEventArgs e)
        {
            var result = MessageBox.Show("确定要重置所有内置脚本吗？\n这将恢复内置脚本的默认配置，您的自定义修改将丢失。", "确认重置", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (result == MessageBoxResult.Yes)
            {
                _autoOptimizeService.ResetBuiltInScripts();
                LoadScripts();
                AppendLog("已重置内置脚本");
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Works like the toggle button but takes the script from the checkbox's row DataContext,
        /// so a row's checkbox can be ticked without that row being selected first.
        /// </summary>
        private void EnableCheckBox_Click(object sender, RoutedEventArgs e)
        {
            if (sender is CheckBox checkBox && checkBox.DataContext is AutoOptimizeScript script)
            {
                var name = script.Name;
                var id = script.Id;
                _autoOptimizeService.ToggleScriptEnabled(id);
                LoadScripts();
                
                var updated = _autoOptimizeService.GetScriptById(id);
                var statusText = updated?.IsEnabled == true ? "启用" : "禁用";
                AppendLog($"任务 \"{name}\" 已{statusText}");
            }
        }

        /// <summary>
        /// Runs in the tunnelling phase, before the row's own controls handle the click. It
        /// hit-tests the mouse point and walks up the visual tree to the enclosing DataGridRow,
        /// selecting it. A click with no hit, or one outside any row, leaves the selection
        /// unchanged.
        /// </summary>
        private void ScriptDataGrid_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            var hitTestResult = VisualTreeHelper.HitTest(ScriptDataGrid, e.GetPosition(ScriptDataGrid));
            if (hitTestResult == null)
                return;

            var dep = hitTestResult.VisualHit;
            while (dep != null)
            {
                if (dep is DataGridRow row)
                {
                    ScriptDataGrid.SelectedItem = row.Item;
                    SelectedScript = row.Item as AutoOptimizeScript;
                    return;
                }
                dep = VisualTreeHelper.GetParent(dep);
            }
        }

        private void ScheduleService_ScriptStarted(object sender, ScriptExecutionEventArgs e)
        {
            AppendLog($"[自动执行] 开始执行: {e.Script.Name}");
        }

        private void ScheduleService_ScriptExecuted(object sender, ScriptExecutionEventArgs e)
        {
            if (e.Success)
            {
                AppendLog($"[自动执行] 完成: {e.Script.Name} - 处理了 {e.ProcessedCount} 个计划");
            }
            else
            {
                AppendLog($"[自动执行] 失败: {e.Script.Name} - {e.ErrorMessage}");
            }
            // The reload goes through Dispatcher.Invoke because this event can arrive from the
            // scheduler's thread; Invoke waits until the UI thread has rebuilt the list.
            Dispatcher.Invoke(() => LoadScripts());
        }

        private void ExecutionService_ProgressChanged(object sender, ExecutionProgressEventArgs e)
        {
            // Progress is reported off the UI thread, so the whole append is marshalled; entries
            // read "[shop] message".
            Dispatcher.Invoke(() => AppendLog($"[{e.ShopName}] {e.Message}"));
        }

        /// <summary>
        /// The scheduler outlives the window, so its events are detached here and no longer reach
        /// a closed window's log.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            _scheduleService.ScriptStarted -= ScheduleService_ScriptStarted;
            _scheduleService.ScriptExecuted -= ScheduleService_ScriptExecuted;
            // This calls the scheduler's method directly, not the window's GetExecutionService, so
            // closing does not install a browser provider again.
            _scheduleService.GetExecutionService().ProgressChanged -= ExecutionService_ProgressChanged;
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// Maps the three known status strings to green, grey and red hex strings; any other string,
    /// and any non-string value, gets the same grey as a disabled script.
    /// </summary>
    public class ScriptStatusToColorConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is string status)
            {
                return status switch
                {
                    "正常" => "#22C55E",
                    "已禁用" => "#9CA3AF",
                    "有错误" => "#EF4444",
                    _ => "#9CA3AF"
                };
            }
            return "#9CA3AF";
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // One-way only: a binding that writes back through this converter throws.
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// The same converter feeds both Text and Foreground: a string target gets the label, any other
    /// target gets a colour brush. Non-bool input always yields the custom label text.
    /// </summary>
    public class BoolToTextConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is bool b)
            {
                if (targetType == typeof(string))
                {
                    return b ? "内置" : "自定义";
                }
                else
                {
                    // 绑定不会把转换器返回的字符串再转成 Brush，须直接返回画刷
                    return new BrushConverter().ConvertFromString(b ? "#3B82F6" : "#666666")!;
                }
            }
            return "自定义";
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
