/*
 * Dialog for adding a new account or editing an existing one. Its text boxes bind to the dialog's
 * own public properties. OK checks that the account and password are not blank, uses the account
 * as the shop name when that is blank, and encrypts the password. It then either updates the
 * passed account in place or adds a new one, after rejecting an account that already exists.
 * Callers read the outcome from DialogResult. When a check fails the dialog stays open.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using HandyControl.Controls;
using PelneFen.Models;
using PelneFen.Services;
using PelneFen.Utils;

namespace PelneFen.Views
{
    /// <summary>
    /// 添加/编辑账号弹窗
    /// </summary>
    public partial class AddAccountDialog : System.Windows.Window
    {
        private readonly AccountService _accountService;
        private readonly Account? _accountToEdit;

        /// <summary>
        /// 店铺名称
        /// </summary>
        public string ShopName { get; set; } = string.Empty;

        /// <summary>
        /// 淘宝账号
        /// </summary>
        public string TaobaoAccount { get; set; } = string.Empty;

        /// <summary>
        /// 密码
        /// </summary>
        public string Password { get; set; } = string.Empty;

        /// <summary>
        /// 是否记住密码
        /// </summary>
        public bool RememberPassword { get; set; } = false;

        public AddAccountDialog(AccountService accountService, Account? accountToEdit = null)
        {
            _accountService = accountService;
            InitializeComponent();
            
            // Password is not copied from the edited account, so the user must type it again
            // before OK passes validation.
            if (accountToEdit != null)
            {
                ShopName = accountToEdit.ShopName;
                TaobaoAccount = accountToEdit.TaobaoAccount;
                RememberPassword = accountToEdit.RememberPassword;
                _accountToEdit = accountToEdit;
            }
            
            // 属性无变更通知，须在赋值之后设置 DataContext，编辑时输入框才显示原值
            DataContext = this;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(TaobaoAccount))
            {
                Growl.Error("请输入淘宝账号", "");
                return;
            }

            if (string.IsNullOrWhiteSpace(Password))
            {
                Growl.Error("请输入密码", "");
                return;
            }

            // Example: a shop name of "   " with account "abc" gives "abc" as the shop name.
            string finalShopName = string.IsNullOrWhiteSpace(ShopName) ? TaobaoAccount : ShopName;

            if (_accountToEdit != null)
            {
                _accountToEdit.ShopName = finalShopName;
                _accountToEdit.TaobaoAccount = TaobaoAccount;
                // RememberPassword is saved as true in both branches, whatever value the dialog's
                // RememberPassword property holds.
                _accountToEdit.RememberPassword = true;
                _accountToEdit.Password = SecurityHelper.Encrypt(Password);
                _accountService.UpdateAccount(_accountToEdit);
                
                Growl.Info($"账号 {finalShopName} 已更新", "");
            }
            else
            {
                // 检查是否重复（淘宝账号重复则不允许添加）
                var existingAccounts = _accountService.GetAllAccounts();
                // Only new accounts are checked. The test is exact string equality, so "Abc" and
                // "abc" count as different accounts.
                if (existingAccounts.Any(a => a.TaobaoAccount == TaobaoAccount))
                {
                    Growl.Error($"账号 {TaobaoAccount} 已存在，不可重复添加", "");
                    return;
                }

                // Name joins the shop and the account. For example, shop "Store" and account "abc"
                // give "Store - abc".
                var account = new Account
                {
                    ShopName = finalShopName,
                    TaobaoAccount = TaobaoAccount,
                    Password = SecurityHelper.Encrypt(Password),
                    RememberPassword = true,
                    Name = $"{finalShopName} - {TaobaoAccount}"
                };

                _accountService.AddAccount(account);
                
                // 保存成功后提示
                Growl.Info($"账号 {finalShopName} 添加成功", "");
            }

            // Reached only after a successful update or add. Each early return above leaves the
            // dialog open with the entered values.
            DialogResult = true;
            Close();
        }
    }
}
