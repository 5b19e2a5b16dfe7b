// Stand-in for the HandyControl WPF control library, which is not served by NuGet here: the
// controls PelneFen's XAML uses, as plain working WPF controls, and Growl showing its message.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("https://handyorg.github.io/handycontrol", "HandyControl.Controls")]

namespace HandyControl.Data
{
    /// <summary>The kind of a Growl message.</summary>
    public enum InfoType
    {
        Success,
        Info,
        Warning,
        Error
    }
}

namespace HandyControl.Controls
{
    using HandyControl.Data;

    /// <summary>Attached hint text and clear button of input controls.</summary>
    public static class InfoElement
    {
        public static readonly DependencyProperty PlaceholderProperty = DependencyProperty.RegisterAttached(
            "Placeholder", typeof(string), typeof(InfoElement), new PropertyMetadata(string.Empty, OnPlaceholderChanged));

        public static readonly DependencyProperty ShowClearButtonProperty = DependencyProperty.RegisterAttached(
            "ShowClearButton", typeof(bool), typeof(InfoElement), new PropertyMetadata(false));

        public static string GetPlaceholder(DependencyObject element) => (string)element.GetValue(PlaceholderProperty);
        public static void SetPlaceholder(DependencyObject element, string value) => element.SetValue(PlaceholderProperty, value);
        public static bool GetShowClearButton(DependencyObject element) => (bool)element.GetValue(ShowClearButtonProperty);
        public static void SetShowClearButton(DependencyObject element, bool value) => element.SetValue(ShowClearButtonProperty, value);

        // The hint shows as the tooltip of the box.
        private static void OnPlaceholderChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is FrameworkElement element) element.ToolTip = e.NewValue;
        }
    }

    /// <summary>A text box.</summary>
    public class TextBox : System.Windows.Controls.TextBox
    {
    }

    /// <summary>A busy indicator.</summary>
    public class LoadingCircle : ProgressBar
    {
        public LoadingCircle()
        {
            IsIndeterminate = true;
            Width = 40;
            Height = 6;
        }
    }

    /// <summary>A password box whose typed password is bindable through UnsafePassword.</summary>
    public class PasswordBox : ContentControl
    {
        public static readonly DependencyProperty UnsafePasswordProperty = DependencyProperty.Register(
            nameof(UnsafePassword), typeof(string), typeof(PasswordBox),
            new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnUnsafePasswordChanged));

        private readonly System.Windows.Controls.PasswordBox _input = new();

        public PasswordBox()
        {
            Content = _input;
            _input.PasswordChanged += (_, _) =>
            {
                if (IsSafeEnabled == false) UnsafePassword = _input.Password;
            };
        }

        public bool IsSafeEnabled { get; set; } = true;

        public string UnsafePassword
        {
            get => (string)GetValue(UnsafePasswordProperty);
            set => SetValue(UnsafePasswordProperty, value);
        }

        private static void OnUnsafePasswordChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var box = (PasswordBox)d;
            var value = e.NewValue as string ?? string.Empty;
            if (box._input.Password != value) box._input.Password = value;
        }
    }

    /// <summary>Short messages to the user: a small window that closes itself after a few seconds.</summary>
    public static class Growl
    {
        public static void Success(string message, string token = "") => Show(message, InfoType.Success);
        public static void Info(string message, string token = "") => Show(message, InfoType.Info);
        public static void Warning(string message, string token = "") => Show(message, InfoType.Warning);
        public static void Error(string message, string token = "") => Show(message, InfoType.Error);

        private static void Show(string message, InfoType type)
        {
            var app = Application.Current;
            if (app == null) return;
            app.Dispatcher.Invoke(() =>
            {
                var color = type switch
                {
                    InfoType.Success => "#22C55E",
                    InfoType.Warning => "#F59E0B",
                    InfoType.Error => "#EF4444",
                    _ => "#3B82F6"
                };
                var window = new Window
                {
                    WindowStyle = WindowStyle.None,
                    ResizeMode = ResizeMode.NoResize,
                    SizeToContent = SizeToContent.WidthAndHeight,
                    ShowInTaskbar = false,
                    Topmost = true,
                    ShowActivated = false,
                    WindowStartupLocation = WindowStartupLocation.CenterScreen,
                    Content = new Border
                    {
                        Background = (Brush)new BrushConverter().ConvertFromString(color)!,
                        Padding = new Thickness(16, 10, 16, 10),
                        Child = new TextBlock { Text = message, Foreground = Brushes.White, FontSize = 14, MaxWidth = 420, TextWrapping = TextWrapping.Wrap }
                    }
                };
                window.MouseLeftButtonUp += (_, _) => window.Close();
                var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(type == InfoType.Error ? 5 : 3) };
                timer.Tick += (_, _) => { timer.Stop(); window.Close(); };
                window.Show();
                timer.Start();
            });
        }
    }
}
