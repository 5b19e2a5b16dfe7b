/*
 * Drives a WPF dialog that adds keywords to the ad units of the chosen plans. The constructor
 * fills labels and wires the source radio buttons. The Start button then validates the bid and
 * count, collects the ad units of each selected plan one request at a time, and builds a
 * BatchKeywordsConfig from either the recommended-word checkboxes or the cleaned manual list. It
 * runs BatchAddKeywordsService while the same button acts as Cancel, then logs and shows the
 * outcome. _isRunning, _isClosing and the per-run CancellationTokenSource are shared between the
 * click handlers, the Closing event and the progress callback.
 */
using System.Windows;
using System.Windows.Controls;
using CefSharp.Wpf;
using PelneFen.Models;
using PelneFen.Services;
using static PelneFen.Services.BatchAddKeywordsService;

namespace PelneFen.Views;

/// <summary>
/// 批量添加关键词对话框
/// </summary>
public partial class BatchAddKeywordsDialog : Window
{
    /// <summary>
    /// All readonly inputs are fixed in the constructor, so WindowTitle and the plan-type checks
    /// give the same answer for the dialog's whole life.
    /// </summary>
    private readonly string _accountId;
    private readonly string _shopName; // 添加店铺名称
    private readonly ChromiumWebBrowser _browser;
    private readonly List<PlanData> _selectedPlans;
    private readonly BatchAddKeywordsService _service;
    
    /// <summary>
    /// Created fresh for each run in StartButton_Click and disposed and set to null in its finally
    /// block, so it is non-null only while a run is in progress.
    /// </summary>
    private CancellationTokenSource? _cancellationTokenSource;
    /// <summary>
    /// While true, StartButton acts as a cancel button and closing the window cancels the run.
    /// </summary>
    private bool _isRunning;
    /// <summary>
    /// Set once by the Closing event and never cleared; the unit fetch loop and the progress
    /// callback check it so they stop touching the window after it starts closing.
    /// </summary>
    private bool _isClosing;

    /// <summary>
    /// 计划类型：1=标准计划，2=智能推广
    /// </summary>
    private readonly int _planType;
    
    /// <summary>
    /// True only for plan type 2; every other value, including the default 1, is treated as a
    /// standard plan here.
    /// </summary>
    public bool IsSmartPlan => _planType == 2;
    
    /// <summary>
    /// 窗口标题
    /// </summary>
    public string WindowTitle
    {
        // With plan type 2 and shop name S this yields "智能推广-批量添加关键词 - S"; with an empty shop name
        // the suffix is dropped.
        get
        {
            var baseTitle = _planType == 2 ? "智能推广-批量添加关键词" : "批量添加关键词";
            if (!string.IsNullOrEmpty(_shopName))
            {
                return $"{baseTitle} - {_shopName}";
            }
            return baseTitle;
        }
    }
    
    // 日志服务
    private readonly OperationLogService _logService = new();
    
    public BatchAddKeywordsDialog(string accountId, string shopName, 
        ChromiumWebBrowser browser, List<PlanData> selectedPlans, int planType = 1)
    {
        // Must run first, because the lines below read and change named controls that it creates.
        InitializeComponent();
        
        _accountId = accountId;
        _shopName = shopName;
        _browser = browser;
        _selectedPlans = selectedPlans;
        _planType = planType;
        _service = new BatchAddKeywordsService();
        
        // 绑定 DataContext 以支持 WindowTitle 绑定
        DataContext = this;
        
        // Runs before any run starts, so the info text shows only the plan count until
        // StartButton_Click replaces it with plan and unit counts.
        UpdateInfoDisplay();
        
        // 智能推广时隐藏出价区域
        if (_planType == 2)
        {
            // Only the panel is hidden; ValidateInput also skips the bid check for any type other
            // than 1, and the config gets a null bid for type 2.
            BidPricePanel.Visibility = Visibility.Collapsed;
        }
        
        // 绑定单选按钮事件
        SystemRecommendRadio.Checked += SourceRadio_Changed;
        // The handlers are attached after the XAML has set the initial checked state, so the
        // explicit UpdateSourceState call below is what applies that first state.
        ManualInputRadio.Checked += SourceRadio_Changed;
        
        // 窗口关闭事件
        this.Closing += Window_Closing;
        
        UpdateSourceState();
    }
    
    /// <summary>
    /// Does not veto the close; it only flags it and cancels a running batch so the awaited service
    /// call ends with OperationCanceledException.
    /// </summary>
    private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        _isClosing = true;
        if (_isRunning)
        {
            _cancellationTokenSource?.Cancel();
        }
    }

    /// <summary>
    /// 更新信息显示
    /// </summary>
    private void UpdateInfoDisplay()
    {
        var planNames = _selectedPlans.Select(p => p.PlanName).ToList();
        InfoText.Text = $"为 {_selectedPlans.Count} 个计划添加关键词";
        // With five plans A to E this shows "计划：A, B, C..."; the ellipsis appears only when there
        // are more than three names.
        PlansText.Text = $"计划：{string.Join(", ", planNames.Take(3))}{(planNames.Count > 3 ? "..." : "")}";
    }
    
    /// <summary>
    /// 关键词来源改变
    /// </summary>
    private void SourceRadio_Changed(object sender, RoutedEventArgs e)
    {
        UpdateSourceState();
    }
    
    /// <summary>
    /// 更新UI状态
    /// </summary>
    private void UpdateSourceState()
    {
        // IsChecked is a nullable bool, so comparing with true treats an indeterminate state as
        // manual input.
        var isSystemRecommend = SystemRecommendRadio.IsChecked == true;
        
        KeywordTypesPanel.IsEnabled = isSystemRecommend;
        ManualKeywordsTextBox.IsEnabled = !isSystemRecommend;
        
        // 视觉反馈
        if (isSystemRecommend)
        {
            KeywordTypesPanel.Opacity = 1;
            ManualKeywordsTextBox.Opacity = 0.5;
        }
        else
        {
            KeywordTypesPanel.Opacity = 0.5;
            ManualKeywordsTextBox.Opacity = 1;
        }
    }
    
    /// <summary>
    /// 开始添加按钮点击
    /// </summary>
    private async void StartButton_Click(object sender, RoutedEventArgs e)
    {
        // The same button starts and cancels; a click during a run only requests cancellation, and
        // the running handler does the cleanup in its finally block.
        if (_isRunning)
        {
            // 正在运行时点击按钮则取消
            _cancellationTokenSource?.Cancel();
            return;
        }
        
        // 验证输入
        if (!ValidateInput(out double bidPrice, out int keywordCount))
        {
            return;
        }
        
        // 获取推广单元列表
        StartButton.IsEnabled = false;
        // The button is disabled during the fetch so a second click cannot start another fetch;
        // _isRunning is still false here, so the window can still be closed, which is why
        // _isClosing is checked right after.
        var adUnits = await GetAdUnitsAsync();
        StartButton.IsEnabled = true;
        if (_isClosing)
        {
            return;
        }
        // GetAdUnitsAsync returns null when a request fails, otherwise a list, possibly empty.
        if (adUnits == null || adUnits.Count == 0)
        {
            MessageBox.Show("无法获取推广单元信息", "错误", 
                MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        
        // 构建配置
        var config = new BatchKeywordsConfig
        {
            PlanType = _planType,
            BidPrice = _planType == 2 ? null : bidPrice,
            KeywordCount = keywordCount,
            MatchScope = MatchScopeComboBox.SelectedIndex == 1 ? 1 : 4, // 1=精准, 4=广泛
            UseSystemRecommend = SystemRecommendRadio.IsChecked == true
        };
        
        if (config.UseSystemRecommend)
        {
            // 系统推荐词
            if (OverallCheck.IsChecked == true)
                config.KeywordTypes.Add(KeywordSuggestService.KeywordType.Overall);
            if (FlowCheck.IsChecked == true)
                config.KeywordTypes.Add(KeywordSuggestService.KeywordType.Flow);
            if (CategoryCheck.IsChecked == true)
                config.KeywordTypes.Add(KeywordSuggestService.KeywordType.Category);
            if (IndustryCheck.IsChecked == true)
                config.KeywordTypes.Add(KeywordSuggestService.KeywordType.Industry);
            if (MtaCheck.IsChecked == true)
                config.KeywordTypes.Add(KeywordSuggestService.KeywordType.Mta);
            
            if (config.KeywordTypes.Count == 0)
            {
                MessageBox.Show("请至少选择一种推荐词类型", "提示", 
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }
        else
        {
            // 手动输入
            var keywords = ManualKeywordsTextBox.Text
                .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(k => k.Trim())
                .Where(k => !string.IsNullOrEmpty(k))
                .ToList();
            
            if (keywords.Count == 0)
            {
                MessageBox.Show("请输入关键词", "提示", 
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            
            // 验证关键词合法性
            var validatedKeywords = ValidateKeywords(keywords, out string validateMsg);
            if (validatedKeywords == null)
            {
                MessageBox.Show(validateMsg, "关键词验证失败", 
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            
            // 如果有警告信息（如自动清理了空白），显示给用户
            if (!string.IsNullOrEmpty(validateMsg))
            {
                // The message can hold both rejected keywords and cleanup warnings, so the user
                // decides whether to go on with the keywords that passed.
                var result = MessageBox.Show(
                    validateMsg + "\n\n是否继续添加有效的关键词？",
                    "关键词验证提示",
                    MessageBoxButton.YesNo, MessageBoxImage.Information);
                if (result != MessageBoxResult.Yes)
                    return;
            }
            
            config.ManualKeywords = validatedKeywords;
        }
        
        // 开始执行
        _isRunning = true;
        // Created before the try block, so the finally block always has a source to dispose.
        _cancellationTokenSource = new CancellationTokenSource();
        
        StartButton.Content = "取消";
        // Disabled so the Cancel button cannot close the window in the middle of a run; cancelling
        // goes through StartButton or the window's Closing event.
        CancelButton.IsEnabled = false;
        ProgressPanel.Visibility = Visibility.Visible;
        
        try
        {
            // 带安全检查的进度回调（防止窗口关闭后仍然更新UI）
            var progress = new Progress<string>(msg =>
            {
                // 检查窗口是否已关闭或正在关闭
                if (_isClosing || !IsLoaded)
                    return;
                
                try
                {
                    Dispatcher.Invoke(() =>
                    {
                        // 双重检查
                        if (!_isClosing && IsLoaded)
                            ProgressText.Text = msg;
                    });
                }
                catch (ObjectDisposedException)
                {
                    // 窗口已关闭，忽略
                }
                catch (InvalidOperationException)
                {
                    // Dispatcher 已关闭，忽略
                }
            });
            
            InfoText.Text = $"为 {_selectedPlans.Count} 个计划的 {adUnits.Count} 个推广单元添加关键词";
            
            var result = await _service.ExecuteAsync(
                _accountId, _browser, adUnits, config,
                progress,
                _cancellationTokenSource.Token);
            
            // Progress messages only change ProgressText; the bar jumps to 100 once the service
            // returns.
            ProgressBar.Value = 100;
            
            var resultMessage = result.Message;
            if (result.TotalKeywordsFailed > 0)
            {
                resultMessage += $"\n失败：{result.TotalKeywordsFailed} 个关键词";
            }
            
            // 记录操作日志 - 显示实际计划类型
            var logPlanType = _planType == 2 ? "智能推广" : "标准计划";
            var logOperation = "批量添加关键词";
            // Success and failure are logged as separate entries, so a partly failed batch writes
            // two lines and a batch with nothing added or failed writes none.
            if (result.TotalKeywordsAdded > 0)
            {
                _logService.Log(_accountId, _shopName, logPlanType, logOperation,
                    $"为 {result.SuccessUnits} 个推广单元添加了 {result.TotalKeywordsAdded} 个关键词");
            }
            if (result.TotalKeywordsFailed > 0)
            {
                _logService.Log(_accountId, _shopName, logPlanType, logOperation + "-失败",
                    $"失败 {result.TotalKeywordsFailed} 个关键词");
            }
            
            MessageBox.Show(this, resultMessage, "完成", 
                MessageBoxButton.OK, 
                result.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
            
            // On failure the dialog stays open with its inputs intact so the user can retry.
            if (result.Success)
            {
                Close();
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation from StartButton or from closing the window both land here and are
            // logged the same way.
            var cancelPlanType = _planType == 2 ? "智能推广" : "标准计划";
            _logService.Log(_accountId, _shopName, cancelPlanType, "批量添加关键词-取消", "用户取消了操作");
            MessageBox.Show(this, "操作已取消", "提示", 
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"执行失败: {ex.Message}", "错误", 
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Runs on every path, including a successful run that has already called Close, and
            // puts the buttons back to their idle state.
            _isRunning = false;
            StartButton.Content = "开始添加";
            CancelButton.IsEnabled = true;
            _cancellationTokenSource?.Dispose();
            _cancellationTokenSource = null;
        }
    }
    
    /// <summary>
    /// 验证关键词合法性和长度
    /// 返回清理后的关键词列表，同时输出提示信息
    /// </summary>
    private List<string>? ValidateKeywords(List<string> keywords, out string message)
    {
        // Returns the accepted keywords in input order, or null when none pass; the message holds
        // rejections and warnings, and an empty message means everything passed unchanged.
        message = string.Empty;
        var invalidChars = new[] { '"', '\'', '\\', '/', '<', '>', '|', '*', '?', ':' };
        var cleaned = new List<string>();
        var warnings = new List<string>();
        var errors = new List<string>();
        
        // 去重
        var uniqueKeywords = keywords.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var duplicateCount = keywords.Count - uniqueKeywords.Count;
        if (duplicateCount > 0)
        {
            warnings.Add($"已去除 {duplicateCount} 个重复关键词");
        }
        
        foreach (var keyword in uniqueKeywords)
        {
            // 长度检查
            if (keyword.Length > 20)
            {
                errors.Add($"\"{keyword}\" 超过 {20} 字符限制（当前 {keyword.Length} 字符）");
                continue;
            }
            
            // 特殊字符检查
            var foundInvalid = keyword.Where(c => invalidChars.Contains(c)).Distinct().ToList();
            if (foundInvalid.Count > 0)
            {
                errors.Add($"\"{keyword}\" 包含非法字符：{string.Join(" ", foundInvalid.Select(c => $"'{c}'"))}");
                continue;
            }
            
            // 清理空白
            if (keyword != keyword.Trim() || keyword.Contains("  "))
            {
                warnings.Add($"\"{keyword}\" 已自动清理多余空白");
                // Replace works in one left-to-right pass, turning each pair of spaces into one,
                // so "a  b" becomes "a b".
                cleaned.Add(keyword.Trim().Replace("  ", " "));
            }
            else
            {
                cleaned.Add(keyword);
            }
        }
        
        // 构建提示信息
        var messageParts = new List<string>();
        if (errors.Count > 0)
        {
            // At most five rejections are listed; with eight rejections the list shows five and
            // adds a line for the other 3.
            messageParts.Add($"以下关键词被拒绝：\n{string.Join("\n", errors.Take(5))}");
            if (errors.Count > 5)
                messageParts.Add($"... 还有 {errors.Count - 5} 个关键词被拒绝");
        }
        if (warnings.Count > 0)
        {
            messageParts.Add(string.Join("\n", warnings));
        }
        
        message = string.Join("\n\n", messageParts);
        
        // 如果没有任何有效关键词，返回 null
        if (cleaned.Count == 0)
        {
            // The rejection details are kept after the header so the user sees why every keyword
            // failed.
            message = "没有有效的关键词可以添加。\n\n" + message;
            return null;
        }
        
        return cleaned;
    }
    
    /// <summary>
    /// 验证输入
    /// </summary>
    private bool ValidateInput(out double bidPrice, out int keywordCount)
    {
        // These defaults survive only where no parse overwrites them: a smart plan keeps bid 0.05,
        // but the keyword count is always taken from the text box.
        bidPrice = 0.05;
        keywordCount = 200;
        
        // 验证出价（智能推广不需要验证）
        if (_planType == 1)
        {
            if (!double.TryParse(BidPriceTextBox.Text, out bidPrice))
            {
                MessageBox.Show("请输入有效的出价", "提示", 
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            
            // Both ends are inclusive, so 0.05 and 999 are accepted.
            if (bidPrice < 0.05 || bidPrice > 999)
            {
                MessageBox.Show("出价范围为 0.05-999 元", 
                    "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
        }
        
        // 验证关键词数量
        if (!int.TryParse(KeywordCountTextBox.Text, out keywordCount))
        {
            MessageBox.Show("请输入有效的关键词数量", "提示", 
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        
        // Zero is accepted and passed on to the service as the keyword count.
        if (keywordCount < 0 || keywordCount > 200)
        {
            MessageBox.Show("关键词数量范围为 0-200", 
                "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        
        return true;
    }
    
    /// <summary>
    /// 获取推广单元列表
    /// </summary>
    private async Task<List<AdUnitInfo>?> GetAdUnitsAsync()
    {
        // Units are gathered one plan at a time into this single list, with each unit tagged with
        // its parent plan's id and name.
        var adUnits = new List<AdUnitInfo>();
        
        try
        {
            var adUnitService = new AdUnitListApiService();
            
            // 获取今天的日期范围
            var today = DateTime.Today;
            
            foreach (var plan in _selectedPlans)
            {
                // Breaking here returns the units gathered so far; the caller then sees _isClosing
                // and stops without using them.
                if (_isClosing)
                {
                    break;
                }
                
                // 获取计划下的推广单元
                var result = await adUnitService.GetAdUnitsAsync(
                    _accountId,
                    _browser,
                    plan.PlanId,
                    1,
                    today,
                    today,
                    null,
                    default(CancellationToken));
                
                // A plan whose request is unsuccessful or returns no units adds nothing and does
                // not stop the loop, so the list can end up empty.
                if (result.Success && result.Units.Count > 0)
                {
                    foreach (var unit in result.Units)
                    {
                        // 从 ProductId 解析 MaterialId，解析失败则为 0
                        long materialId = 0;
                        // A ProductId that is empty or not numeric leaves MaterialId at 0.
                        if (long.TryParse(unit.ProductId, out long pid))
                        {
                            materialId = pid;
                        }

                        adUnits.Add(new AdUnitInfo
                        {
                            CampaignId = plan.PlanId,
                            CampaignName = plan.PlanName,
                            AdgroupId = unit.UnitId,
                            MaterialId = materialId,
                            ProductName = unit.ProductName
                        });
                    }
                }
                
                // 间隔避免请求过快
                await Task.Delay(200);
            }
        }
        catch (Exception)
        {
            // 获取失败时返回 null，由调用方提示
            return null;
        }
        
        // Reached when the loop ends or is broken off; only an exception gives null, and any units
        // already gathered are dropped then.
        return adUnits;
    }
    
    /// <summary>
    /// 取消按钮点击
    /// </summary>
    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        // Same rule as StartButton: during a run this only requests cancellation, otherwise it
        // closes the dialog.
        if (_isRunning)
        {
            _cancellationTokenSource?.Cancel();
        }
        else
        {
            Close();
        }
    }
}
