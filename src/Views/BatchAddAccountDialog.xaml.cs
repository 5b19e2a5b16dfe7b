/*
 * A dialog that takes pasted lines of the form account||password and validates the whole text
 * again on every edit. The preview shows the valid count and up to five error lines. Parsing fills
 * two lists that OK_Click later consumes. Valid entries become Account records whose password is
 * passed through SecurityHelper.Encrypt, while invalid lines are only counted in the closing
 * message. AddedCount tells the caller how many accounts were stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using HandyControl.Controls;
using PelneFen.Models;
using PelneFen.Services;
using PelneFen.Utils;

namespace PelneFen.Views
{
    public partial class BatchAddAccountDialog : System.Windows.Window
    {
        /// <summary>
        /// Set only in OK_Click, so it stays 0 when the dialog is cancelled.
        /// </summary>
        public int AddedCount { get; private set; }

        private readonly AccountService _accountService;
        /// <summary>
        /// Both lists are cleared and refilled on each parse, so they always describe the current
        /// text.
        /// </summary>
        private readonly List<(string account, string password, int lineNum)> _validAccounts = new();
        private readonly List<(int lineNum, string content, string error)> _invalidLines = new();

        public BatchAddAccountDialog(AccountService accountService)
        {
            _accountService = accountService;
            InitializeComponent();
        }

        private void InputTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            ParseInput();
        }

        private void ParseInput()
        {
            _validAccounts.Clear();
            _invalidLines.Clear();

            var text = InputTextBox.Text;
            if (string.IsNullOrWhiteSpace(text))
            {
                UpdatePreview();
                return;
            }

            var lines = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            // Existing accounts are read once per parse and compared by TaobaoAccount with the
            // default case-sensitive string comparison.
            var existingAccounts = _accountService.GetAllAccounts().Select(a => a.TaobaoAccount).ToHashSet();

            for (int i = 0; i < lines.Length; i++)
            {
                var line = lines[i].Trim();
                int lineNum = i + 1;

                // A whitespace-only line is skipped but still uses up a line number.
                if (string.IsNullOrWhiteSpace(line))
                    continue;

                // Exactly one "||" is required: "a|b" gives one part and "a||b||c" gives three, so
                // both are rejected, as is any password that contains "||".
                var parts = line.Split(new[] { "||" }, StringSplitOptions.None);
                if (parts.Length != 2)
                {
                    _invalidLines.Add((lineNum, line, "格式错误，应为 账号||密码"));
                    continue;
                }

                var account = parts[0].Trim();
                var password = parts[1].Trim();

                if (string.IsNullOrWhiteSpace(account))
                {
                    _invalidLines.Add((lineNum, line, "账号为空"));
                    continue;
                }

                if (string.IsNullOrWhiteSpace(password))
                {
                    _invalidLines.Add((lineNum, line, "密码为空"));
                    continue;
                }

                // Stored accounts are checked before input duplicates, so an account that already
                // exists is reported as existing at every occurrence.
                if (existingAccounts.Contains(account))
                {
                    _invalidLines.Add((lineNum, line, $"账号 {account} 已存在"));
                    continue;
                }

                // The first occurrence in the input is kept and each later one is marked as a
                // duplicate.
                if (_validAccounts.Any(v => v.account == account))
                {
                    _invalidLines.Add((lineNum, line, $"账号 {account} 在输入中重复"));
                    continue;
                }

                _validAccounts.Add((account, password, lineNum));
            }

            UpdatePreview();
        }

        private void UpdatePreview()
        {
            ValidCountText.Text = _validAccounts.Count.ToString();
            if (_invalidLines.Count > 0)
            {
                InvalidCountText.Text = _invalidLines.Count.ToString();
                InvalidLabel.Text = " 个格式错误（将被跳过）";
                var sb = new System.Text.StringBuilder();
                sb.Append("错误行：");
                // At most five errors are listed. Example: seven errors give five entries and then
                // "...共7个错误".
                foreach (var (lineNum, content, error) in _invalidLines.Take(5))
                {
                    sb.Append($"第{lineNum}行({error})；");
                }
                if (_invalidLines.Count > 5)
                    sb.Append($"...共{_invalidLines.Count}个错误");
                ErrorLinesText.Text = sb.ToString();
                ErrorLinesText.Visibility = Visibility.Visible;
            }
            else
            {
                InvalidCountText.Text = "";
                InvalidLabel.Text = "";
                ErrorLinesText.Text = "";
                ErrorLinesText.Visibility = Visibility.Collapsed;
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            // With nothing valid, a warning is shown and the dialog stays open.
            if (_validAccounts.Count == 0)
            {
                Growl.Warning("没有可添加的有效账号", "");
                return;
            }

            int added = 0;
            int skipped = 0;

            // Each account is added on its own: an exception from AddAccount counts it as skipped
            // and the loop moves on to the next.
            foreach (var (account, password, lineNum) in _validAccounts)
            {
                try
                {
                    // The account text fills ShopName, TaobaoAccount and both halves of Name; only
                    // the encrypted password is stored.
                    var acc = new Models.Account
                    {
                        ShopName = account,
                        TaobaoAccount = account,
                        Password = SecurityHelper.Encrypt(password),
                        RememberPassword = true,
                        Name = $"{account} - {account}"
                    };
                    _accountService.AddAccount(acc);
                    added++;
                }
                catch
                {
                    skipped++;
                }
            }

            AddedCount = added;
            var msg = $"成功添加 {added} 个账号";
            if (skipped > 0)
                msg += $"，跳过 {skipped} 个";
            if (_invalidLines.Count > 0)
                msg += $"，{_invalidLines.Count} 个格式错误已跳过";

            Growl.Success(msg, "");
            // The dialog closes with true even when every add failed and AddedCount is 0.
            DialogResult = true;
            Close();
        }
    }
}
