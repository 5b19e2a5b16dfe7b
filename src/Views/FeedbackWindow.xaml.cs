/*
 * Lets a user send a feedback report from a dialog. Submit_Click trims and checks the title,
 * description and optional contact, then consults a client-side rate limit before building a
 * FeedbackModel and handing it to FeedbackService. The rate limit is a JSON list of submission
 * timestamps in Feedback/rate_limit.json under the application base directory.
 * CheckSubmitRateLimit prunes and rewrites that list on every check, and RecordSubmission appends
 * to it only after the service reports success. Every file access swallows its errors, so an
 * unreadable cache lifts the limit instead of blocking a submission.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using HandyControl.Controls;
using PelneFen.Models;
using PelneFen.Services;

namespace PelneFen.Views
{
    /// <summary>
    /// 错误反馈窗口
    /// </summary>
    public partial class FeedbackWindow : System.Windows.Window
    {
        private readonly FeedbackService _feedbackService;
        /// <summary>
        /// Absolute path built once in the constructor; the folder itself is created on demand by
        /// SaveRateLimitTimes.
        /// </summary>
        private readonly string _rateLimitCachePath;
        /// <summary>
        /// Together with RateLimitWindow this allows at most 3 successful submissions in any
        /// rolling 5-minute window; a fourth is refused until the oldest entry ages out.
        /// </summary>
        private const int MaxSubmissionsInWindow = 3;
        private static readonly TimeSpan RateLimitWindow = TimeSpan.FromMinutes(5);

        public FeedbackWindow()
        {
            InitializeComponent();
            _feedbackService = new FeedbackService();
            _rateLimitCachePath = System.IO.Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory,
                "Feedback",
                "rate_limit.json"
            );
        }

        /// <summary>
        /// 检查提交频率限制
        /// 返回剩余等待时间，如果允许提交则返回null
        /// </summary>
        private TimeSpan? CheckSubmitRateLimit()
        {
            // Any exception here is treated as no limit, so the user can still submit.
            try
            {
                var times = LoadRateLimitTimes();
                // Timestamps are stored and compared as DateTime.Now, so the window is measured on
                // the local clock.
                var now = DateTime.Now;
                var cutoff = now - RateLimitWindow;

                // 移除过期的记录
                times = times.Where(t => t > cutoff).ToList();

                // 保存清理后的记录
                SaveRateLimitTimes(times);

                // Example: submissions at 10:00, 10:01 and 10:02 with now at 10:03 leave three
                // entries, so the wait is 10:00 + 5 min - 10:03 = 2 minutes.
                if (times.Count >= MaxSubmissionsInWindow)
                {
                    var oldestTime = times.Min();
                    var remainingTime = (oldestTime + RateLimitWindow) - now;
                    return remainingTime;
                }

                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 记录成功提交
        /// </summary>
        private void RecordSubmission()
        {
            try
            {
                var times = LoadRateLimitTimes();
                times.Add(DateTime.Now);

                // Caps the stored list at the newest 10 entries so the file stays small; the check
                // itself only ever needs the last 3.
                if (times.Count > 10)
                {
                    times = times.OrderByDescending(t => t).Take(10).ToList();
                }

                SaveRateLimitTimes(times);
            }
            catch
            {
                // 记录失败不影响正常流程
            }
        }

        /// <summary>
        /// 加载频率限制记录
        /// </summary>
        private List<DateTime> LoadRateLimitTimes()
        {
            try
            {
                // A missing file means no prior submissions; a read or parse failure, including a
                // single bad timestamp, also yields an empty list.
                if (!System.IO.File.Exists(_rateLimitCachePath))
                {
                    return new List<DateTime>();
                }

                var content = System.IO.File.ReadAllText(_rateLimitCachePath);
                var timeStrings = JsonSerializer.Deserialize<List<string>>(content);

                return timeStrings?.Select(s => DateTime.Parse(s)).ToList() ?? new List<DateTime>();
            }
            catch
            {
                return new List<DateTime>();
            }
        }

        /// <summary>
        /// 保存频率限制记录
        /// </summary>
        private void SaveRateLimitTimes(List<DateTime> times)
        {
            try
            {
                var dir = System.IO.Path.GetDirectoryName(_rateLimitCachePath);
                // Creates the Feedback folder on first save, because File.WriteAllText does not
                // create missing directories.
                if (!string.IsNullOrEmpty(dir) && !System.IO.Directory.Exists(dir))
                {
                    System.IO.Directory.CreateDirectory(dir);
                }

                // Each time is written in the round-trip "O" format, which keeps sub-second
                // precision and the offset for parsing back.
                var timeStrings = times.Select(t => t.ToString("O")).ToList();
                var json = JsonSerializer.Serialize(timeStrings, new JsonSerializerOptions
                {
                    WriteIndented = true
                });

                System.IO.File.WriteAllText(_rateLimitCachePath, json);
            }
            catch
            {
                // 保存失败不应影响正常流程
            }
        }

        /// <summary>
        /// 验证联系方式格式
        /// </summary>
        private (bool IsValid, string? Message) ValidateContact(string contact)
        {
            // A blank contact is valid; Submit_Click later sends it as null.
            if (string.IsNullOrWhiteSpace(contact))
            {
                // 联系方式可选，留空是允许的
                return (true, null);
            }

            // Trims again so the patterns below see no surrounding spaces even if a caller passes
            // raw input.
            contact = contact.Trim();

            // QQ号：5-11位纯数字
            if (Regex.IsMatch(contact, @"^\d{5,11}$"))
            {
                return (true, null);
            }

            // 手机号：11位，以1开头
            if (Regex.IsMatch(contact, @"^1[3-9]\d{9}$"))
            {
                return (true, null);
            }

            // 邮箱
            if (Regex.IsMatch(contact, @"^[\w\.-]+@[\w\.-]+\.\w+$"))
            {
                return (true, null);
            }

            return (false, "联系方式格式不正确\n支持：QQ号(5-11位数字)、手机号(11位)、邮箱");
        }

        /// <summary>
        /// Checks run in order and stop at the first failure, focusing the offending box: title
        /// 2-100 characters and description 10-5000 characters after trimming, then contact, then
        /// the rate limit. Only after all pass is the request built and sent.
        /// </summary>
        private async void Submit_Click(object sender, RoutedEventArgs e)
        {
            // 验证表单
            var title = TitleTextBox.Text.Trim();
            var description = DescriptionTextBox.Text.Trim();

            if (string.IsNullOrEmpty(title))
            {
                Growl.Warning("请填写标题", "");
                TitleTextBox.Focus();
                return;
            }

            if (title.Length < 2 || title.Length > 100)
            {
                Growl.Warning("标题长度需要在2-100字符之间", "");
                TitleTextBox.Focus();
                return;
            }

            if (string.IsNullOrEmpty(description))
            {
                Growl.Warning("请填写详细描述", "");
                DescriptionTextBox.Focus();
                return;
            }

            if (description.Length < 10 || description.Length > 5000)
            {
                Growl.Warning("详细描述长度需要在10-5000字符之间", "");
                DescriptionTextBox.Focus();
                return;
            }

            // 验证联系方式格式
            var contact = ContactTextBox.Text.Trim();
            var (isValidContact, contactError) = ValidateContact(contact);
            if (!isValidContact)
            {
                Growl.Warning(contactError!, "");
                ContactTextBox.Focus();
                return;
            }

            // 客户端频率限制检查
            var remainingTime = CheckSubmitRateLimit();
            if (remainingTime.HasValue)
            {
                // Minutes round up while seconds truncate: 150.4 s left shows 3 minutes, and 45.7
                // s left shows 45 seconds because it is under 60.
                int minutes = (int)Math.Ceiling(remainingTime.Value.TotalMinutes);
                int seconds = (int)(remainingTime.Value.TotalSeconds);

                string waitMessage = seconds < 60
                    ? $"{seconds}秒"
                    : $"{minutes}分钟";

                Growl.Warning($"提交过于频繁，请{waitMessage}后再试", "");
                return;
            }

            // 获取反馈类型
            var typeItem = (System.Windows.Controls.ComboBoxItem)TypeComboBox.SelectedItem;
            // The selected item's visible text maps to the codes bug, suggestion or other; any
            // unmatched text becomes other.
            var typeString = typeItem.Content.ToString() ?? "其他";
            var type = typeString switch
            {
                "问题反馈" => "bug",
                "功能建议" => "suggestion",
                _ => "other"
            };

            // 创建反馈模型
            var feedback = new FeedbackModel
            {
                Type = type,
                Title = title,
                Description = description,
                Contact = string.IsNullOrWhiteSpace(contact) ? null : contact
            };

            // 显示加载遮罩
            LoadingOverlay.Visibility = Visibility.Visible;
            // Disabling the whole window blocks a second click while the request is in flight; the
            // finally block restores it however the call ends.
            IsEnabled = false;

            try
            {
                // 提交反馈
                var result = await _feedbackService.SubmitFeedbackAsync(feedback);

                // Only a successful result is recorded for rate limiting, so rejected or failed
                // attempts do not count toward the three.
                if (result.Success)
                {
                    // 记录提交时间（用于频率限制）
                    RecordSubmission();

                    // The 1.5-second delay below lets this toast be seen before the dialog closes
                    // with a true result.
                    Growl.Success("反馈提交成功，感谢您的宝贵意见！", "");

                    // 延迟关闭窗口
                    await System.Threading.Tasks.Task.Delay(1500);

                    DialogResult = true;
                    Close();
                }
                else
                {
                    // A non-success result shows the service's own message and leaves the form
                    // open for another try.
                    Growl.Warning(result.Message, "");
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the service also leave the form filled in, so the user can retry
                // without retyping.
                Growl.Error("提交失败：" + ex.Message, "");
            }
            finally
            {
                LoadingOverlay.Visibility = Visibility.Collapsed;
                IsEnabled = true;
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Closing with a false result lets the caller tell a cancel apart from a successful
            // submit.
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// 获取应用程序版本
        /// </summary>
        private string GetAppVersion()
        {
            try
            {
                // Formats the version as major.minor.build, falling back to 1.0.0 when it is
                // absent or reading it throws.
                var version = Assembly.GetExecutingAssembly().GetName().Version;
                return version != null ? $"{version.Major}.{version.Minor}.{version.Build}" : "1.0.0";
            }
            catch
            {
                return "1.0.0";
            }
        }
    }
}
