/*
 * Modal dialog that activates one shop through the shared App.LicenseService, either with a typed
 * activation code or by claiming a one-time trial. Each handler disables its button and shows a
 * progress label while the async call runs. On success it sets DialogResult to true and closes; on
 * failure or exception it shows the message in MessageText and restores the button. Cancel sets
 * DialogResult to false, letting a ShowDialog caller tell activation apart from dismissal.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PelneFen.Services;

namespace PelneFen.Views
{
    /// <summary>
    /// ShopActivationWindow.xaml 的交互逻辑
    /// </summary>
    public partial class ShopActivationWindow : Window
    {
        /// <summary>
        /// The ID and name given by the caller are sent with every license call.
        /// </summary>
        private readonly string _shopId;
        private readonly string _shopName;

        public ShopActivationWindow(string shopId, string shopName)
        {
            InitializeComponent();
            _shopId = shopId;
            _shopName = shopName;

            ShopNameText.Text = $"{shopName} ({shopId})";

            // Trial eligibility is checked here only to grey out the button; Trial_Click checks
            // again before calling the service.
            if (!App.LicenseService.CanGetTrialActivation(shopId))
            {
                TrialButton.IsEnabled = false;
                TrialButton.Content = "已领取试用";
                TrialButton.Background = Brushes.Gray;
            }

            // Focus waits for Loaded so the text box is in a shown window when it is focused.
            this.Loaded += (s, e) => ActivationCodeTextBox.Focus();
        }

        private async void Activate_Click(object sender, RoutedEventArgs e)
        {
            // Trimmed first, so spaces around a pasted code neither count toward the length check
            // nor reach the service.
            string activationCode = ActivationCodeTextBox.Text.Trim();

            if (string.IsNullOrEmpty(activationCode))
            {
                MessageText.Text = "请输入激活码";
                return;
            }

            // A local check only: any code shorter than 8 characters is rejected without
            // contacting the service.
            if (activationCode.Length < 8)
            {
                MessageText.Text = "激活码长度不正确";
                return;
            }

            // The button comes from sender, so this handler expects to be wired only to a Button.
            var activateButton = (Button)sender;
            activateButton.IsEnabled = false;
            activateButton.Content = "激活中...";
            MessageText.Text = "";

            try
            {
                var result = await App.LicenseService.ActivateShopAsync(_shopId, _shopName, activationCode);

                if (result.Success)
                {
                    DialogResult = true;
                    Close();
                }
                else
                {
                    MessageText.Text = result.Message;
                    activateButton.IsEnabled = true;
                    activateButton.Content = "激活";
                }
            }
            catch (Exception ex)
            {
                MessageText.Text = "激活失败：" + ex.Message;
                activateButton.IsEnabled = true;
                activateButton.Content = "激活";
            }
        }

        private async void Trial_Click(object sender, RoutedEventArgs e)
        {
            // Guards the service call in case the button was still enabled.
            if (!App.LicenseService.CanGetTrialActivation(_shopId))
            {
                MessageText.Text = "该店铺已领取过试用";
                return;
            }

            TrialButton.IsEnabled = false;
            TrialButton.Content = "领取中...";
            MessageText.Text = "";

            try
            {
                var result = await App.LicenseService.RegisterTrialActivationAsync(_shopId, _shopName);

                if (result.Success)
                {
                    // Unlike code activation, a trial shows the service's message in a box before
                    // the dialog closes.
                    MessageBox.Show(result.Message ?? "", "成功", MessageBoxButton.OK, MessageBoxImage.Information);
                    DialogResult = true;
                    Close();
                }
                else
                {
                    MessageText.Text = result.Message;
                    TrialButton.IsEnabled = true;
                    TrialButton.Content = "试用15天";
                }
            }
            catch (Exception ex)
            {
                MessageText.Text = "领取试用失败：" + ex.Message;
                TrialButton.IsEnabled = true;
                TrialButton.Content = "试用15天";
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // False tells the caller the shop was not activated.
            DialogResult = false;
            Close();
        }
    }
}
