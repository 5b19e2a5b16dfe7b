/*
 * Shows a paged operation log. The window creates a LogViewModel over the given
 * OperationLogService and binds to it. Each button either adjusts the view model's CurrentPage or
 * clears the log, then calls LoadLogs to refresh the list.
 */
using System.Windows;
using PelneFen.Services;
using PelneFen.ViewModels;

namespace PelneFen.Views
{
    public partial class LogWindow : Window
    {
        private readonly LogViewModel _viewModel;

        public LogWindow(OperationLogService logService)
        {
            _viewModel = new LogViewModel(logService);
            // DataContext is set before InitializeComponent so bindings resolve against the view
            // model as soon as the XAML loads.
            DataContext = _viewModel;

            InitializeComponent();

            // 加载日志
            _viewModel.LoadLogs();
        }

        private void Search_Click(object sender, RoutedEventArgs e)
        {
            // A new search always starts again from page 1.
            _viewModel.CurrentPage = 1;
            _viewModel.LoadLogs();
        }

        private void Clear_Click(object sender, RoutedEventArgs e)
        {
            // The log is cleared only when the user answers Yes.
            var result = MessageBox.Show("确定要清空所有日志吗？此操作不可恢复！", "确认清空", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (result == MessageBoxResult.Yes)
            {
                _viewModel.ClearLogs();
            }
        }

        private void PrevPage_Click(object sender, RoutedEventArgs e)
        {
            // These bounds checks keep CurrentPage within 1..TotalPages; at either end the click
            // does nothing.
            if (_viewModel.CurrentPage > 1)
            {
                _viewModel.CurrentPage--;
                _viewModel.LoadLogs();
            }
        }

        private void NextPage_Click(object sender, RoutedEventArgs e)
        {
            if (_viewModel.CurrentPage < _viewModel.TotalPages)
            {
                _viewModel.CurrentPage++;
                _viewModel.LoadLogs();
            }
        }
    }
}
