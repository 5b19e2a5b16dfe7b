/*
 * A WPF dialog that collects settings for adding products to the selected campaigns, then runs
 * them through BatchAddItemsService with live progress and cancellation. Start_Click drives the
 * flow: ValidateInput, then BuildConfig (which may first fetch every product in the shop), then
 * the service run, then ShowResult. ShowResult summarises the outcome, writes operation logs and
 * may close the dialog. _isRunning, _isClosing and the per-run cancellation source are shared by
 * the start, cancel and closing handlers. This lets the Start button double as a cancel control
 * and lets closing the window stop a run in progress.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using CefSharp.Wpf;
using PelneFen.Models;
using PelneFen.Services;

namespace PelneFen.Views
{
    public partial class BatchAddItemsDialog : Window, INotifyPropertyChanged
    {
        private readonly string _accountId;
        private readonly string _shopName;
        private readonly ChromiumWebBrowser _browser;
        /// <summary>
        /// Campaigns that receive the products; only their count is shown in the dialog, and the
        /// list is handed to the service unchanged.
        /// </summary>
        private readonly List<PlanData> _targetCampaigns;
        /// <summary>
        /// Full plan list, used only to seed the picker for dedup campaigns.
        /// </summary>
        private readonly List<PlanData> _allPlans;
        /// <summary>
        /// A value of 2 selects smart-promotion mode; any other value is treated as a standard plan
        /// for the title, labels, log names and which option panels are shown.
        /// </summary>
        private readonly int _planType;
        
        private bool _isRunning = false;
        /// <summary>
        /// Raised at the start of Window_Closing so progress callbacks and a pending Start_Click
        /// stop touching the UI; it is reset if the user declines to close.
        /// </summary>
        private bool _isClosing = false;
        /// <summary>
        /// Exists only while a run is active; it is disposed and nulled in Start_Click's finally
        /// block, which is why every Cancel call uses the null-conditional operator.
        /// </summary>
        private System.Threading.CancellationTokenSource? _cancellationTokenSource;
        private readonly OperationLogService _logService = new OperationLogService();
        /// <summary>
        /// Replaced wholesale by the picker's result and passed into the config, so the service
        /// sees whatever the last confirmed selection was.
        /// </summary>
        private List<string> _selectedDedupCampaignIds = new List<string>();

        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public bool IsSmartPlan => _planType == 2;

        /// <summary>
        /// For example, plan type 2 with shop "A" gives "智能推广-批量推广商品 - A"; an empty shop name
        /// leaves off the suffix.
        /// </summary>
        public string WindowTitle
        {
            get
            {
                var title = _planType == 2 ? "智能推广-批量推广商品" : "批量推广商品";
                if (!string.IsNullOrEmpty(_shopName))
                    title += $" - {_shopName}";
                return title;
            }
        }

        public bool IsRunning
        {
            get => _isRunning;
            set
            {
                // Change notification and the button refresh happen only on a real change, so
                // ShowResult and the finally block in Start_Click can both set false without
                // redoing the work.
                if (_isRunning != value)
                {
                    _isRunning = value;
                    OnPropertyChanged(nameof(IsRunning));
                    UpdateButtonStates();
                }
            }
        }

        public BatchAddItemsDialog(string accountId, string shopName, ChromiumWebBrowser browser, 
            List<PlanData> targetCampaigns, List<PlanData> allPlans, int planType = 1)
        {
            // The browser is checked before InitializeComponent, so an invalid instance throws
            // before any UI is built.
            if (browser == null || !browser.IsInitialized)
            {
                throw new ArgumentException("浏览器实例无效，请确保浏览器已正确初始化");
            }

            InitializeComponent();
            _accountId = accountId;
            _shopName = shopName;
            _browser = browser;
            _targetCampaigns = targetCampaigns;
            _allPlans = allPlans;
            _planType = planType;
            
            // Makes this dialog the binding source for its own XAML, so properties like
            // WindowTitle and IsSmartPlan can be bound.
            DataContext = this;
            PlanCountText.Text = targetCampaigns.Count.ToString();
            
            var planTypeName = _planType == 2 ? "智能推广" : "标准计划";
            SubtitleText.Text = $"向选中的 {targetCampaigns.Count} 个{planTypeName}批量添加推广商品";

            // Smart plans force flow-smart on and lock the checkbox, so ValidateInput always
            // checks the three flow-smart bids in this mode even though their panel is hidden.
            if (_planType == 2)
            {
                EnableFlowSmartCheckBox.IsChecked = true;
                EnableFlowSmartCheckBox.IsEnabled = false;
                FlowSmartPricePanel.Visibility = Visibility.Collapsed;
                KeywordBidPanel.Visibility = Visibility.Collapsed;
                
                EnableAllRoundPricingCheckBox.Visibility = Visibility.Collapsed;
                AllRoundPricingPanel.Visibility = Visibility.Collapsed;
            }
        }

        private void ItemIdsTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The null check covers TextChanged firing while InitializeComponent is still building
            // the tree, before the checkbox field is assigned.
            if (UseAllItemsCheckBox != null && !string.IsNullOrWhiteSpace(ItemIdsTextBox.Text))
            {
                UseAllItemsCheckBox.IsChecked = false;
            }
        }

        private void UseAllItemsCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            // Guards against the checkbox raising Checked during initialisation before the text
            // box exists.
            if (ItemIdsTextBox == null) return;
            
            // Checking "use all items" clears and locks the manual ID box, so the two item sources
            // are never both in effect.
            if (UseAllItemsCheckBox.IsChecked == true)
            {
                ItemIdsTextBox.Text = string.Empty;
                ItemIdsTextBox.IsEnabled = false;
            }
            else
            {
                ItemIdsTextBox.IsEnabled = true;
            }
        }

        private void EnableFlowSmartCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            if (FlowSmartPricePanel != null)
            {
                // Only enables or disables the bid panel; the values stay in place and BuildConfig
                // still reads them.
                FlowSmartPricePanel.IsEnabled = EnableFlowSmartCheckBox.IsChecked == true;
            }
        }

        private void EnableAllRoundPricingCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            if (AllRoundPricingPanel != null)
            {
                AllRoundPricingPanel.IsEnabled = EnableAllRoundPricingCheckBox.IsChecked == true;
            }
        }

        /// <summary>
        /// Opens the picker with the current selection; cancelling the picker leaves the earlier
        /// selection and label unchanged.
        /// </summary>
        private void SelectDedupPlans_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new PlanSelectDialog(_allPlans, _selectedDedupCampaignIds);
            dialog.Owner = this;
            
            if (dialog.ShowDialog() == true)
            {
                _selectedDedupCampaignIds = dialog.SelectedPlanIds;
                if (_selectedDedupCampaignIds.Count == 0)
                {
                    DedupPlansText.Text = "未选择去重计划";
                }
                else
                {
                    DedupPlansText.Text = $"已选择 {_selectedDedupCampaignIds.Count} 个去重计划";
                }
            }
        }

        /// <summary>
        /// While a run is active the Start button acts as an immediate cancel with no confirmation.
        /// </summary>
        private async void Start_Click(object sender, RoutedEventArgs e)
        {
            if (IsRunning)
            {
                _cancellationTokenSource?.Cancel();
                return;
            }
            
            if (!ValidateInput())
                return;

            var config = await BuildConfig();
            // BuildConfig can await a full-shop fetch, and the user may start closing the window
            // meanwhile; either a failed build or a closing window abandons the run here.
            if (config == null || _isClosing)
                return;

            ProgressPanel.Visibility = Visibility.Visible;
            BottomPanel.Visibility = Visibility.Collapsed;
            IsRunning = true;
            // A fresh source for each run, so a token cancelled in an earlier run never affects
            // this one.
            _cancellationTokenSource = new System.Threading.CancellationTokenSource();

            try
            {
                // The state checks run twice, before and inside the dispatcher call, because the
                // window may close between a report and its UI update. Dispose and
                // invalid-operation errors from late reports during shutdown are swallowed.
                var progress = new Progress<BatchAddItemsService.ProgressInfo>(info =>
                {
                    if (_isClosing || !IsLoaded) return;
                    try
                    {
                        Dispatcher.Invoke(() =>
                        {
                            if (_isClosing || !IsLoaded) return;
                            // Retry messages assume the service's limit of three attempts, e.g.
                            // "重试中(2/3), 5秒后重试...".
                            var status = info.IsRetrying 
                                ? $"重试中({info.RetryCount}/3), {info.RetryDelaySeconds}秒后重试..."
                                : info.Status;
                            
                            var campaignProgress = info.TotalCampaigns > 0 
                                ? $"计划 {info.CurrentCampaignIndex}/{info.TotalCampaigns}" 
                                : "准备中...";
                            var batchProgress = info.TotalBatches > 0
                                ? $"批次 {info.CurrentBatchIndex}/{info.TotalBatches}"
                                : "";
                            var itemProgress = info.TotalItems > 0
                                ? $"商品 {info.ItemsProcessed}/{info.TotalItems}"
                                : "";
                            
                            // Trim only strips the outer spaces left when both the batch and item
                            // parts are empty; the inner separators remain.
                            ProgressText.Text = $"{campaignProgress} ({info.CurrentCampaignName}) - {batchProgress} {itemProgress} - {status}".Trim();
                            
                            // Percent is based on items, not campaigns; for example 30 of 120
                            // items processed sets the bar to 25.
                            if (info.TotalItems > 0)
                                ProgressBar.Value = (double)info.ItemsProcessed / info.TotalItems * 100;
                            else
                                ProgressBar.Value = 0;
                        });
                    }
                    catch (ObjectDisposedException) { }
                    catch (InvalidOperationException) { }
                });
                
                var service = new BatchAddItemsService();
                var result = await service.ExecuteBatchAddAsync(_accountId, _browser, _targetCampaigns, config, progress, _cancellationTokenSource.Token);
                
                // ShowResult may close the window; the finally block below still runs afterwards.
                ShowResult(result);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is logged under the same plan-type label the success and failure
                // logs use.
                var planTypeName = _planType == 2 ? "智能推广" : "标准计划";
                _logService.Log(_accountId, _shopName, planTypeName, "批量推广商品-取消", "用户取消了操作");
                MessageBox.Show("操作已取消", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"执行失败: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // UI and cancellation state are restored on every exit path, including errors and
                // after ShowResult has closed the window.
                IsRunning = false;
                ProgressPanel.Visibility = Visibility.Collapsed;
                BottomPanel.Visibility = Visibility.Visible;
                _cancellationTokenSource?.Dispose();
                _cancellationTokenSource = null;
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // This branch asks for confirmation before cancelling and keeps the window open;
            // UpdateButtonStates disables this button while a run is active.
            if (IsRunning)
            {
                if (MessageBox.Show("正在执行中，确定要取消吗？", "确认取消", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    _cancellationTokenSource?.Cancel();
                }
                return;
            }
            
            // Only when idle does this button close the dialog with a false result.
            DialogResult = false;
            Close();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // The flag is raised before the prompt so progress callbacks stop updating the UI
            // while the question is shown.
            _isClosing = true;
            if (IsRunning)
            {
                var result = MessageBox.Show("正在执行中，确定要关闭吗？", "确认关闭", MessageBoxButton.YesNo, MessageBoxImage.Question);
                // Declining clears the flag and cancels the close, so the run and its progress
                // display carry on.
                if (result == MessageBoxResult.No)
                {
                    _isClosing = false;
                    e.Cancel = true;
                    return;
                }
                // Confirming cancels the run and lets the close go ahead; ShowResult sets
                // IsRunning false before calling Close, so its own close never reaches this
                // prompt.
                _cancellationTokenSource?.Cancel();
            }
        }

        /// <summary>
        /// Checks fields in order and stops at the first failure with a warning. Keyword bid is
        /// checked only when keyword count is above zero, flow-smart bids only when that option is
        /// checked, and the premium ratio only when all-round pricing is checked. Every other
        /// numeric field is always checked.
        /// </summary>
        private bool ValidateInput()
        {
            // Manual IDs are only checked for being non-blank here; whether any line parses as an
            // ID is decided later in BuildConfig.
            if (UseAllItemsCheckBox.IsChecked != true && string.IsNullOrWhiteSpace(ItemIdsTextBox.Text.Trim()))
            {
                MessageBox.Show("请输入商品ID或勾选使用全店商品", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            if (!int.TryParse(MaxItemsTextBox.Text, out int maxItems) || maxItems < 1 || maxItems > 500)
            {
                MessageBox.Show("每计划商品数必须在1-500之间", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            if (!int.TryParse(KeywordCountTextBox.Text, out int keywordCount) || keywordCount < 0 || keywordCount > 200)
            {
                MessageBox.Show("关键词数量必须在0-200之间", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            if (keywordCount > 0)
            {
                if (!double.TryParse(KeywordBidTextBox.Text, out double keywordBid) || keywordBid < 0.05 || keywordBid > 100)
                {
                    MessageBox.Show("关键词出价必须在0.05-100之间", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }
            }

            if (EnableFlowSmartCheckBox.IsChecked == true)
            {
                if (!double.TryParse(GoodWordBidTextBox.Text, out double good) || good < 0.05 || good > 100)
                {
                    MessageBox.Show("好词优选出价必须在0.05-100之间", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }
                if (!double.TryParse(PickLeakBidTextBox.Text, out double pick) || pick < 0.05 || pick > 100)
                {
                    MessageBox.Show("捡漏出价必须在0.05-100之间", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }
                if (!double.TryParse(CategoryBidTextBox.Text, out double cat) || cat < 0.05 || cat > 100)
                {
                    MessageBox.Show("类目优选出价必须在0.05-100之间", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }
            }

            if (!int.TryParse(IntervalTextBox.Text, out int interval) || interval < 1 || interval > 60)
            {
                MessageBox.Show("添加间隔必须在1-60秒之间", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            if (EnableAllRoundPricingCheckBox.IsChecked == true)
            {
                if (!int.TryParse(PremiumRatioTextBox.Text, out int ratio) || ratio < 30 || ratio > 300)
                {
                    MessageBox.Show("溢价比例必须在30%-300%之间", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Must run after ValidateInput: MaxItems and Interval are read with int.Parse on the
        /// assumption they already passed. Optional fields use TryParse and fall back to 0 when
        /// empty or unchecked. Returns null, after telling the user, when no product IDs can be
        /// obtained.
        /// </summary>
        private async System.Threading.Tasks.Task<BatchAddItemsService.BatchAddConfig?> BuildConfig()
        {
            // Combo index 1 maps to match scope 1; every other index, including none selected,
            // maps to 4.
            var matchScope = MatchScopeComboBox.SelectedIndex == 1 ? 1 : 4;
            int.TryParse(KeywordCountTextBox.Text, out int keywordCount);

            var config = new BatchAddItemsService.BatchAddConfig
            {
                PlanType = _planType,
                MaxItemsPerCampaign = int.Parse(MaxItemsTextBox.Text),
                AddKeywords = keywordCount > 0,
                KeywordCount = keywordCount,
                KeywordType = (KeywordSuggestService.KeywordType)KeywordTypeComboBox.SelectedIndex,
                KeywordBidPrice = double.TryParse(KeywordBidTextBox.Text, out double keywordBid) ? keywordBid : 0,
                MatchScope = matchScope,
                EnableFlowSmart = EnableFlowSmartCheckBox.IsChecked == true,
                GoodWordBidPrice = double.TryParse(GoodWordBidTextBox.Text, out double goodWordBid) ? goodWordBid : 0,
                PickLeakBidPrice = double.TryParse(PickLeakBidTextBox.Text, out double pickLeakBid) ? pickLeakBid : 0,
                CategoryBidPrice = double.TryParse(CategoryBidTextBox.Text, out double categoryBid) ? categoryBid : 0,
                EnableSmartCreative = EnableSmartCreativeCheckBox.IsChecked == true,
                DedupCampaignIds = _selectedDedupCampaignIds,
                IntervalSeconds = int.Parse(IntervalTextBox.Text),
                EnableAllRoundPricing = EnableAllRoundPricingCheckBox.IsChecked == true,
                AllRoundPricingGoal = ((ComboBoxItem)AllRoundPricingGoalComboBox.SelectedItem).Tag?.ToString() ?? "conv",
                EnablePremium = EnablePremiumCheckBox.IsChecked == true,
                PremiumRatio = int.TryParse(PremiumRatioTextBox.Text, out int premiumRatio) ? premiumRatio : 0
            };

            // The progress panel stands in for a busy indicator during the shop-wide fetch, and
            // both panels are restored on success and on failure.
            if (UseAllItemsCheckBox.IsChecked == true)
            {
                ProgressText.Text = "正在获取全店商品...";
                ProgressPanel.Visibility = Visibility.Visible;
                BottomPanel.Visibility = Visibility.Collapsed;

                var allItemService = new AllItemService();
                var result = await allItemService.GetAllItemIdsAsync(_accountId, _browser);
                
                // An empty product list counts as a failure just like an unsuccessful call, and
                // the service's message is shown.
                if (!result.Success || result.ItemIds.Count == 0)
                {
                    MessageBox.Show($"获取全店商品失败: {result.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                    ProgressPanel.Visibility = Visibility.Collapsed;
                    BottomPanel.Visibility = Visibility.Visible;
                    return null;
                }
                
                config.ItemIds = result.ItemIds;
                
                ProgressPanel.Visibility = Visibility.Collapsed;
                BottomPanel.Visibility = Visibility.Visible;
            }
            else
            {
                // Splits on CR and LF with empty entries removed; lines that don't parse as a long
                // are silently dropped and duplicates are kept. For example, "123\r\nabc\r\n456"
                // gives [123, 456].
                var itemLines = ItemIdsTextBox.Text.Trim().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                var itemIds = new List<long>();
                foreach (var line in itemLines)
                {
                    if (long.TryParse(line.Trim(), out long id))
                        itemIds.Add(id);
                }
                
                if (itemIds.Count == 0)
                {
                    MessageBox.Show("未能解析出有效的商品ID", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                    return null;
                }
                
                config.ItemIds = itemIds;
            }

            return config;
        }

        /// <summary>
        /// The summary and both logs are built only when per-campaign results exist; otherwise just
        /// the service message is shown. Up to five failed campaigns are listed by name, followed
        /// by the total count when there are more.
        /// </summary>
        private void ShowResult(BatchAddItemsService.BatchAddResult result)
        {
            var message = result.Message + "\n\n";
            
            if (result.CampaignResults.Count > 0)
            {
                var successCount = result.CampaignResults.Count(r => r.Success);
                var failCount = result.CampaignResults.Count(r => !r.Success);
                
                message += $"成功: {successCount} 个计划\n";
                message += $"失败: {failCount} 个计划\n";
                message += $"共添加: {result.TotalItemsAdded} 个商品\n";
                
                if (result.TotalItemsSkipped > 0)
                    message += $"跳过(已存在): {result.TotalItemsSkipped} 个商品\n";

                var failedCampaigns = result.CampaignResults.Where(r => !r.Success).ToList();
                if (failedCampaigns.Count > 0)
                {
                    message += "\n失败计划:\n";
                    foreach (var c in failedCampaigns.Take(5))
                    {
                        message += $"- {c.CampaignName}: {c.Message}\n";
                    }
                    if (failedCampaigns.Count > 5)
                        message += $"... 等共 {failedCampaigns.Count} 个\n";
                }

                var planTypeName = _planType == 2 ? "智能推广" : "标准计划";
                var operationName = "批量推广商品";
                
                if (result.TotalItemsAdded > 0)
                {
                    // A success entry is written only when at least one product was actually
                    // added, not merely when a campaign reported success.
                    _logService.Log(_accountId, _shopName, planTypeName, operationName,
                        $"向 {successCount} 个计划添加了 {result.TotalItemsAdded} 个商品");
                }
                
                if (failCount > 0)
                {
                    // Failed campaigns are logged as batch detail rows, with the campaign ID
                    // stored in the ItemId slot and the failure message as extra info.
                    var failedItems = failedCampaigns.Select(c => new OperationLogService.BatchDetailItem
                    {
                        ItemId = c.CampaignId,
                        ItemTitle = c.CampaignName,
                        ExtraInfo = c.Message
                    }).ToList();
                    _logService.LogBatch(_accountId, _shopName, planTypeName, operationName + "-失败",
                        failedItems, $"失败 {failCount} 个计划");
                }
            }

            // A result that is not fully successful is titled "部分完成" with a warning icon, even if
            // no campaign succeeded.
            MessageBox.Show(message, result.Success ? "完成" : "部分完成", MessageBoxButton.OK, result.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
            
            // The dialog closes with a true result if the run succeeded overall or at least one
            // campaign succeeded; otherwise it stays open so settings can be changed and the run
            // retried. IsRunning is cleared first so Window_Closing does not prompt.
            if (result.Success || result.SuccessCampaigns > 0)
            {
                IsRunning = false;
                DialogResult = true;
                Close();
            }
        }

        private void UpdateButtonStates()
        {
            // While running, Start becomes a red cancel control and the separate Cancel button is
            // disabled, so cancelling goes through Start_Click or the window close.
            if (IsRunning)
            {
                StartButton.Content = "取消操作";
                StartButton.Background = System.Windows.Media.Brushes.Red;
                CancelButton.IsEnabled = false;
            }
            else
            {
                StartButton.Content = "开始推广";
                // Restores the idle blue by parsing a hex colour each time the state returns to
                // idle.
                StartButton.Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#3B82F6");
                CancelButton.IsEnabled = true;
            }
        }
    }
}
