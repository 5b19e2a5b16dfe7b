/*
 * Registers a fallback loader for CefSharp assemblies, then initializes CefSharp before anything
 * else and shuts down with an error dialog if that fails. Only after success does it create the
 * license, account and theme services exposed as static properties, and install handlers for
 * UI-thread and unobserved task exceptions. On exit it saves browser cookies from the main window
 * before shutting CefSharp down.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using PelneFen.Services;

namespace PelneFen
{
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// These are assigned only after CefSharp initializes successfully, so after an aborted
        /// startup they stay null despite the initializer.
        /// </summary>
        public static LicenseService LicenseService { get; private set; } = null!;
        public static AccountService AccountService { get; private set; } = null!;
        public static ThemeService ThemeService { get; private set; } = null!;

        protected override void OnStartup(System.Windows.StartupEventArgs e)
        {
            // 先设置程序集解析器，确保 CefSharp.Core 能被正确加载
            SetupCefSharpAssemblyResolution();

            base.OnStartup(e);

            // 首先初始化 CefSharp（必须在其他 UI 组件之前）
            if (!CefSharpService.Initialize())
            {
                MessageBox.Show(
                    "CefSharp 初始化失败，请检查是否缺少依赖文件。\n\n" +
                    "请确保以下文件存在于程序目录：\n" +
                    "- icudtl.dat\n" +
                    "- libcef.dll\n" +
                    "- CefSharp.Core.dll\n" +
                    "- CefSharp.Core.Runtime.dll\n" +
                    "- CefSharp.Wpf.dll\n" +
                    "- 以及 locales 文件夹",
                    "初始化错误",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                // Returning here means none of the services or exception handlers below are
                // created.
                Shutdown();
                return;
            }

            // 加载授权
            LicenseService = new LicenseService();
            LicenseService.LoadLicense();

            // 加载账号
            AccountService = new AccountService();

            // 应用已保存的主题
            ThemeService = new ThemeService();
            ThemeService.ApplySavedTheme();

            // 全局异常处理
            DispatcherUnhandledException += (sender, args) =>
            {
                MessageBox.Show(
                    $"发生错误：{args.Exception.Message}\n\n详细信息：\n{args.Exception.StackTrace}",
                    "错误",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                // Marking the exception handled keeps the application running after the dialog
                // instead of terminating it.
                args.Handled = true;
            };

            // 未观察到的异步异常处理
            TaskScheduler.UnobservedTaskException += (sender, args) =>
            {
                // This event is raised on the finalizer thread, so the dialog is marshalled to the
                // UI thread with a blocking Invoke.
                Dispatcher.Invoke(() =>
                {
                    MessageBox.Show(
                        $"未处理的异步错误：{args.Exception.Message}",
                        "异步错误",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                });
                args.SetObserved();
            };
        }

        /// <summary>
        /// 设置程序集解析器，确保 CefSharp 程序集能被正确加载
        /// </summary>
        private void SetupCefSharpAssemblyResolution()
        {
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
            {
                // The runtime calls this only after normal probing fails; names not starting with
                // CefSharp fall through to null.
                if (args.Name.StartsWith("CefSharp", StringComparison.OrdinalIgnoreCase))
                {
                    // 构建可能的程序集路径
                    var assemblyName = new AssemblyName(args.Name).Name + ".dll";
                    // For example, "CefSharp.Core, Version=…, Culture=neutral" becomes
                    // "CefSharp.Core.dll", looked up in the application base directory.
                    var appPath = AppDomain.CurrentDomain.BaseDirectory;
                    var assemblyPath = Path.Combine(appPath, assemblyName);

                    if (File.Exists(assemblyPath))
                    {
                        try
                        {
                            return Assembly.LoadFrom(assemblyPath);
                        }
                        catch
                        {
                            // 加载失败，让系统继续默认处理
                        }
                    }
                }
                // Null lets the runtime report the load failure as usual.
                return null;
            };
        }

        protected override void OnExit(System.Windows.ExitEventArgs e)
        {
            // 在关闭前保存 Cookie
            var mainWindow = Current.MainWindow as MainWindow;
            if (mainWindow != null)
            {
                // OnExit cannot await, so this blocks until cookies are saved; it must precede
                // CefSharp shutdown while the browsers still exist.
                mainWindow.SaveAllBrowserCookiesAsync().GetAwaiter().GetResult();
            }

            CefSharpService.Shutdown();
            base.OnExit(e);
        }
    }
}
