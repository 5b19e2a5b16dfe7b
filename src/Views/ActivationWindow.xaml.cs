/*
 * Modal window that takes an activation code, passes it to the license service and reports the
 * result through DialogResult: true after a successful activation, false when the user exits. The
 * activate button is enabled only once the trimmed code has at least 16 characters. It is disabled
 * for the whole awaited call, so the same code cannot be submitted twice at once.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using PelneFen.Services;

namespace PelneFen.Views
{
    public partial class ActivationWindow : System.Windows.Window
    {
        private readonly LicenseService _licenseService;

        public ActivationWindow(LicenseService licenseService)
        {
            InitializeComponent();
            _licenseService = licenseService;
        }

        private void ActivationCodeTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            var text = ActivationCodeTextBox.Text.Trim();
            ActivateButton.IsEnabled = text.Length >= 16;
        }

        private async void ActivateButton_Click(object sender, RoutedEventArgs e)
        {
            var code = ActivationCodeTextBox.Text.Trim();
            if (string.IsNullOrEmpty(code)) return;

            ActivateButton.IsEnabled = false;
            StatusText.Text = "正在激活...";

            var (success, message) = await _licenseService.ActivateAsync(code);

            if (success)
            {
                // On a window shown with ShowDialog, setting DialogResult is what returns true to
                // the caller.
                DialogResult = true;
                Close();
            }
            else
            {
                // On failure the service's message replaces the progress text and the button is
                // enabled again for a retry. The red foreground is not reset at the next attempt.
                StatusText.Text = message;
                StatusText.Foreground = System.Windows.Media.Brushes.Red;
                ActivateButton.IsEnabled = true;
            }
        }

        private void ExitButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
