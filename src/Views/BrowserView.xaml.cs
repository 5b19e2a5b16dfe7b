/*
 * Hosts one embedded Chromium browser per shop account inside a WPF control, tying together
 * navigation, domain filtering, cookie persistence and login handling. InitializeBrowser loads the
 * account and decrypts its password, makes sure CEF is started, creates a per-account request
 * context and attaches event handlers; Navigate then checks the URL against the domain filter,
 * restores saved cookies if there are any, and sets the address once the browser is ready. Each
 * main-frame load end is routed by URL: login pages get delayed credential auto-fill with injected
 * prefix checks, the home page runs account verification, shop activation, cookie saving and
 * finally PageLoaded, and other logged-in pages are checked for a wrong account. ReadyStateChanged
 * tells listeners when data extraction may start or must stop. Browser callbacks arrive off the UI
 * thread, so every UI update goes through the Dispatcher.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CefSharp;
using CefSharp.Wpf;
using PelneFen.Services;
using PelneFen.Models;
using PelneFen.Utils;

namespace PelneFen.Views;

public partial class BrowserView : UserControl
{
    /// <summary>
    /// Returns whether a URL is allowed, along with the domain it extracted; an empty domain hides
    /// the status badge and never blocks navigation.
    /// </summary>
    private readonly DomainFilterService _domainFilterService;
    /// <summary>
    /// Used to read the account by id at initialization and to list same-prefix accounts in the
    /// account-switch popup.
    /// </summary>
    private readonly AccountService _accountService;
    /// <summary>
    /// Its only use here is RecordPageLoad, called when the home page finishes loading.
    /// </summary>
    private readonly OverviewDataService _overviewDataService;
    /// <summary>
    /// Set only at the end of a successful InitializeBrowser; Navigate calls InitializeBrowser with
    /// no account while this is still false.
    /// </summary>
    private bool _isInitialized;
    /// <summary>
    /// Changed only through SetReadyState: true once the home page loads, false on a login page; it
    /// also decides whether PageLoaded fires after the five second wait.
    /// </summary>
    private bool _isReadyForData;
    private bool _isWaitingForAlimama;
    /// <summary>
    /// Null until InitializeBrowser succeeds and null again after Cleanup, which is why most
    /// members use null-conditional access.
    /// </summary>
    private ChromiumWebBrowser? _browser;

    public ChromiumWebBrowser? Browser => _browser;

    /// <summary>
    /// Raised on the UI thread only after home-page handling, cookie saving and the five second
    /// wait, and only if the view is still ready at that point.
    /// </summary>
    public event EventHandler? PageLoaded;
    /// <summary>
    /// Carries the new ready value and is raised only when the value actually changes.
    /// </summary>
    public event EventHandler<bool>? ReadyStateChanged;

    public bool IsReadyForData => _isReadyForData;

    /// <summary>
    /// Chains to the full constructor, creating default instances of all three services.
    /// </summary>
    public BrowserView()
        : this(new DomainFilterService(), new AccountService(), new OverviewDataService())
    {
    }

    /// <summary>
    /// Chains to the full constructor with default account and overview services.
    /// </summary>
    public BrowserView(DomainFilterService domainFilterService)
        : this(domainFilterService, new AccountService(), new OverviewDataService())
    {
    }

    /// <summary>
    /// Chains to the full constructor with a default overview service.
    /// </summary>
    public BrowserView(DomainFilterService domainFilterService, AccountService accountService)
        : this(domainFilterService, accountService, new OverviewDataService())
    {
    }

    // Store account info for validation
    private string _accountId = string.Empty;
    private string _shopName = string.Empty;
    /// <summary>
    /// Example: a stored account "shop:sub1" gives the prefix "shop"; an account without a colon is
    /// used whole. Auto-fill scripts, CheckLoginAccount and the activation check compare against
    /// this value.
    /// </summary>
    private string _expectedAccountPrefix = string.Empty; // 期望的账号前缀，用于强制验证
    private string _fullTaobaoAccount = string.Empty; // 完整淘宝账号，用于自动填充
    /// <summary>
    /// Kept in memory because it is spliced into the auto-fill scripts as a JavaScript string
    /// literal.
    /// </summary>
    private string _password = string.Empty; // 解密后的密码

    /// <summary>
    /// Only stores the services and builds the XAML; the browser itself is created later by
    /// InitializeBrowser.
    /// </summary>
    public BrowserView(DomainFilterService domainFilterService, AccountService accountService, OverviewDataService overviewDataService)
    {
        _domainFilterService = domainFilterService;
        _accountService = accountService;
        _overviewDataService = overviewDataService;
        InitializeComponent();
    }

    /// <summary>
    /// Empty arguments mean no account: credentials stay empty, no request context is created, and
    /// the browser uses the default context.
    /// </summary>
    public void InitializeBrowser(string accountId = "", string shopName = "")
    {
        // A second call returns here without rereading any account; SetAccountInfo is the way to
        // change account data afterwards.
        if (_isInitialized) return;

        _accountId = accountId;
        _shopName = shopName;

        // 加载账户信息并解密密码
        if (!string.IsNullOrEmpty(accountId))
        {
            // If no account matches the id, the credential fields stay empty, so auto-fill returns
            // early and the prefix check is skipped.
            var account = _accountService.GetAccountById(accountId);
            if (account != null)
            {
                _fullTaobaoAccount = account.TaobaoAccount;
                // 提取原始前缀（去掉子账号后缀）
                _expectedAccountPrefix = account.TaobaoAccount.Contains(":")
                    ? account.TaobaoAccount.Split(':')[0]
                    : account.TaobaoAccount;
                // An empty stored password skips decryption, and _password keeps whatever value it
                // already had.
                if (!string.IsNullOrEmpty(account.Password))
                {
                    _password = SecurityHelper.Decrypt(account.Password);
                }
            }
        }

        // 统一在主线程初始化Cef
        if (!CefSharpService.IsInitialized)
        {
            // On failure _isInitialized stays false, so a later Navigate calls InitializeBrowser
            // again and retries the start.
            if (!CefSharpService.Initialize())
            {
                StatusTextBlock.Text = "浏览器初始化失败";
                return;
            }
        }

        // 初始化浏览器
        IRequestContext? requestContext = null;
        if (!string.IsNullOrEmpty(accountId))
        {
            // A per-account request context keeps cookies and cache separate between accounts;
            // with a null context the browser shares the default one.
            requestContext = CefSharpService.CreateRequestContext(accountId);
            CefSharpService.GetAccountCachePath(accountId);
        }

        // Address is deliberately left unset so creating the control loads nothing;
        // NavigateInternal sets it later.
        _browser = new ChromiumWebBrowser
        {
            RequestContext = requestContext
            // 不使用 Address 绑定，让 Default 状态不触发导航
        };

        // 添加生命周期处理程序以支持弹出窗口
        _browser.LifeSpanHandler = new CustomLifeSpanHandler();
        // 添加请求处理器以拦截对话框，传递账户ID以支持继承
        _browser.RequestHandler = new CustomRequestHandler(_accountId);

        // The control is placed into the layout before its handlers are attached; Cleanup detaches
        // the same five handlers and removes it from this container.
        BrowserContainer.Children.Add(_browser);

        // 设置浏览器事件处理程序
        _browser.LoadingStateChanged += Browser_LoadingStateChanged;
        _browser.TitleChanged += Browser_TitleChanged;
        _browser.ConsoleMessage += Browser_ConsoleMessage;
        _browser.AddressChanged += Browser_AddressChanged;
        _browser.FrameLoadEnd += Browser_FrameLoadEnd;

        // Reached only on the success path; the early return above leaves the flag false.
        _isInitialized = true;
        StatusTextBlock.Text = "浏览器已就绪";
    }

    /// <summary>
    /// FrameLoadEnd is raised on a CEF thread, which is why every UI touch below goes through the
    /// Dispatcher.
    /// </summary>
    private void Browser_FrameLoadEnd(object? sender, FrameLoadEndEventArgs e)
    {
        // Iframe loads are ignored, so the routing below runs once per page rather than once per
        // frame.
        if (!e.Frame.IsMain) return;

        var url = e.Url;
        if (string.IsNullOrEmpty(url)) return;

        // 记录更新提示按钮显示逻辑
        Dispatcher.Invoke(() =>
        {
            // Dispatcher.Invoke blocks this CEF thread until the button visibility has been
            // updated on the UI thread.
            UpdateAccountSelectButtonVisibility(url);
        });

        // 处理 /login/ 路径
        if (url.Contains("one.alimama.com") && url.Contains("#!/login/"))
        {
            Dispatcher.Invoke(() =>
            {
                StatusTextBlock.Text = "跳转到淘宝登录页...";
                _browser?.Load("https://login.taobao.com/havanaone/login/login.htm?bizName=taobao&redirectURL=https://one.alimama.com/index.html#!/home/index");
            });
            return;
        }

        // 检查是否是登录页面
        if (CefSharpService.IsLoginPage(url))
        {
            // 自动填充登录信息
            AutoFillLoginInfo(url);
            // Leaving the home page for a login page stops data extraction until the home page
            // loads again.
            SetReadyState(false);
        }
        else if (CefSharpService.IsAlimamaHome(url))
        {
            // 检查URL是否是 index.html 但没有 #!/home（说明登录完成但还没进入home）
            if (url.Contains("one.alimama.com/index.html") && !url.Contains("#!/home"))
            {
                // 监听URL变化，等待hash路由加载home组件
                _browser?.ExecuteScriptAsync("window.location.hash = '#!/home/index';");
            }

            // 记录页面加载并等待完成
            HandleAlimamaHomeLoadedAsync();
        }
        else if (CefSharpService.IsLoggedInPage(url))
        {
            // 检查是否登录到了错误的账号
            CheckLoginAccount();
        }
    }

    /// <summary>
    /// Order of steps: mark ready, show the shop name, check the logged-in account, handle
    /// activation, save cookies, wait five seconds, then raise PageLoaded if the view is still
    /// ready.
    /// </summary>
    private async Task HandleAlimamaHomeLoadedAsync()
    {
        _isWaitingForAlimama = false;
        // Recorded under the current _accountId, which SetAccountInfo may have replaced since the
        // view was created.
        _overviewDataService.RecordPageLoad(_accountId);

        // 先标记页面已就绪，让JS脚本开始执行
        SetReadyState(true);

        // 更新状态
        await Dispatcher.InvokeAsync(() =>
        {
            StatusTextBlock.Text = $"已登录：{_shopName}";
        });

        // CheckLoginAccount returns before its script result arrives, so the activation check
        // below starts before any mismatch is detected.
        CheckLoginAccount();

        // 检查店铺激活状态
        // IMPORTANT: Check activation BEFORE saving cookies, so invalid accounts don't pollute cache
        await CheckAndHandleActivationAsync();

        // 保存 Cookie（带重试，因为 JS 数据请求会延长页面活跃状态）
        for (int i = 0; i < 3; i++)
        {
            try
            {
                var cookieManager = _browser?.RequestContext?.GetCookieManager(null);
                if (cookieManager != null)
                {
                    await CookieManagerService.SaveCookiesAsync(_accountId, cookieManager);
                    // Flushing makes CEF write its own cookie store to disk, in addition to the
                    // copy kept by CookieManagerService.
                    await cookieManager.FlushStoreAsync();
                    break;
                }
            }
            catch (Exception ex)
            {
                await Task.Delay(1000);
            }
        }

        // 等待5秒让页面数据加载完成
        await Task.Delay(5000);

        // 实锤数据获取完成后再开始监控
        if (_isReadyForData)
        {
            await Dispatcher.InvokeAsync(() =>
            {
                PageLoaded?.Invoke(this, EventArgs.Empty);
            });
        }
    }

    /// <summary>
    /// Calls that repeat the current value raise nothing; the Invoke is synchronous, so handlers
    /// have finished on the UI thread before this returns.
    /// </summary>
    private void SetReadyState(bool isReady)
    {
        if (_isReadyForData != isReady)
        {
            _isReadyForData = isReady;
            Dispatcher.Invoke(() =>
            {
                ReadyStateChanged?.Invoke(this, isReady);
            });
        }
    }

    /// <summary>
    /// Touches a WPF element, so it must run on the UI thread; both callers invoke it through the
    /// Dispatcher.
    /// </summary>
    private void UpdateAccountSelectButtonVisibility(string url)
    {
        // 在登录页面显示"更新提示"按钮
        AccountSelectButton.Visibility = CefSharpService.IsLoginPage(url)
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>
    /// Does nothing if either the account or the password is empty. The URL captured now, not the
    /// URL three seconds later, decides which script runs.
    /// </summary>
    private void AutoFillLoginInfo(string currentUrl)
    {
        // 从数据库获取解密后的账号密码
        if (string.IsNullOrEmpty(_fullTaobaoAccount) || string.IsNullOrEmpty(_password))
        {
            return;
        }

        // 延迟3秒执行自动填充（让页面完全加载）
        Task.Delay(3000).ContinueWith(_ =>
        {
            Dispatcher.Invoke(() =>
            {
                // A URL containing both "alimama.com" and "login" gets the polling script; the
                // "login.taobao.com" script runs only when the first test fails.
                if (currentUrl.Contains("alimama.com") && currentUrl.Contains("login"))
                {
                    AutoFillAlimamaLogin();
                }
                else if (currentUrl.Contains("login.taobao.com"))
                {
                    AutoFillTaobaoLogin();
                }
            });
        });
    }

    /// <summary>
    /// Makes a value fit inside a single-quoted JavaScript literal. Backslashes are doubled first
    /// so the backslashes added by the later replacements are not doubled again; for example O'Neil
    /// becomes O\'Neil.
    /// </summary>
    private static string EscapeJs(string? value)
    {
        return (value ?? string.Empty)
            .Replace("\\", "\\\\")
            .Replace("'", "\\'")
            .Replace("\r", "\\r")
            .Replace("\n", "\\n");
    }

    /// <summary>
    /// The injected script retries the field lookup up to 20 more times, 500 ms apart (about ten
    /// seconds), also searching iframes it can read. It fills the username, fills the password 200
    /// ms later, and then installs a prefix check on the login buttons.
    /// </summary>
    private void AutoFillAlimamaLogin()
    {
        var script = $@"
(function() {{
    console.log('[AutoFill] 开始执行自动填充');

    // 账号验证前缀
    var expectedPrefix = '{EscapeJs(_expectedAccountPrefix)}';
    var accountValue = '{EscapeJs(_fullTaobaoAccount)}';
    var passwordValue = '{EscapeJs(_password)}';

    // 模拟鼠标移动到元素上
    function simulateMouseEvents(element) {{
        var rect = element.getBoundingClientRect();
        var centerX = rect.left + rect.width / 2;
        var centerY = rect.top + rect.height / 2;

        var events = ['mouseenter', 'mouseover', 'mousemove', 'mousedown', 'mouseup', 'click'];
        events.forEach(function(eventType) {{
            var event = new MouseEvent(eventType, {{
                view: window,
                bubbles: true,
                cancelable: true,
                clientX: centerX,
                clientY: centerY
            }});
            element.dispatchEvent(event);
        }});
    }}

    // React/Vue 兼容的值设置方法
    function setNativeValue(element, value) {{
        element.focus();
        element.select();

        var nativeInputValueSetter = Object.getOwnPropertyDescriptor(
            window.HTMLInputElement.prototype, 'value'
        ).set;
        nativeInputValueSetter.call(element, value);

        element.dispatchEvent(new Event('input', {{ bubbles: true }}));
        element.dispatchEvent(new Event('change', {{ bubbles: true }}));

        console.log('[AutoFill] 设置值: ' + element.id);
    }}

    // 注入账号验证监听
    function injectValidation(usernameInput) {{
        usernameInput.setAttribute('data-expected-prefix', expectedPrefix);

        usernameInput.addEventListener('input', function(e) {{
            var currentValue = this.value.trim();
            if (currentValue && expectedPrefix && !currentValue.startsWith(expectedPrefix)) {{
                window.__accountMismatch = true;
                window.__mismatchValue = currentValue;
            }} else {{
                window.__accountMismatch = false;
                window.__mismatchValue = null;
            }}
        }});

        // 拦截登录按钮点击
        var loginButtons = document.querySelectorAll('button[type=""submit""], input[type=""submit""], .fm-button, #fm-login-submit');
        loginButtons.forEach(function(btn) {{
            btn.addEventListener('click', function(e) {{
                var currentValue = usernameInput.value.trim();
                if (currentValue && expectedPrefix && !currentValue.startsWith(expectedPrefix)) {{
                    e.preventDefault();
                    e.stopPropagation();
                    alert('仅可登录 ' + expectedPrefix + ' 店铺及子账号！\\n当前输入的账号不符合要求。');
                    return false;
                }}
            }});
        }});
    }}

    // 执行填充
    function doFill(usernameInput, passwordInput) {{
        console.log('[AutoFill] 找到输入框，开始填充');

        simulateMouseEvents(usernameInput);
        setNativeValue(usernameInput, accountValue);

        setTimeout(function() {{
            simulateMouseEvents(passwordInput);
            setNativeValue(passwordInput, passwordValue);
            injectValidation(usernameInput);
            console.log('[AutoFill] 自动填充完成');
        }}, 200);
    }}

    // 轮询查找输入框（最多尝试20次，每次间隔500ms）
    var attempts = 0;
    var maxAttempts = 20;

    function tryFindInputs() {{
        var usernameInput = document.getElementById('fm-login-id');
        var passwordInput = document.getElementById('fm-login-password');

        // 也在 iframe 中查找
        if (!usernameInput) {{
            var iframes = document.querySelectorAll('iframe');
            for (var i = 0; i < iframes.length; i++) {{
                try {{
                    var iframeDoc = iframes[i].contentDocument || iframes[i].contentWindow.document;
                    usernameInput = iframeDoc.getElementById('fm-login-id');
                    passwordInput = iframeDoc.getElementById('fm-login-password');
                    if (usernameInput) {{
                        console.log('[AutoFill] 在 iframe 中找到输入框');
                        break;
                    }}
                }} catch(e) {{
                    // 跨域 iframe 无法访问
                }}
            }}
        }}

        if (usernameInput && passwordInput) {{
            doFill(usernameInput, passwordInput);
        }} else if (attempts < maxAttempts) {{
            attempts++;
            console.log('[AutoFill] 输入框未找到，第 ' + attempts + ' 次重试...');
            setTimeout(tryFindInputs, 500);
        }} else {{
            console.log('[AutoFill] 超时：未能找到输入框');
        }}
    }}

    // 开始查找
    tryFindInputs();
}})();
";

        // ExecuteScriptAsync returns no result, so the status text changes even if the script
        // never finds the fields.
        _browser?.ExecuteScriptAsync(script);
        StatusTextBlock.Text = "已自动填充账号密码（已启用账号验证）";
    }

    /// <summary>
    /// A single pass with no polling: for each field the first selector that matches wins. Values
    /// are set directly and followed by input, change and blur events. Submit and click
    /// interceptors block login when the entered username does not start with the expected prefix.
    /// </summary>
    private void AutoFillTaobaoLogin()
    {
        var script = $@"
(function() {{
    // 尝试多种选择器查找输入框
    var usernameSelectors = [
        '#fm-login-id',
        'input[name=""username""]',
        'input[placeholder*=""账号""]',
        'input[placeholder*=""手机""]',
        '.fm-input input[type=""text""]',
        '#username'
    ];

    var passwordSelectors = [
        '#fm-login-password',
        'input[name=""password""]',
        'input[type=""password""]',
        '.fm-input input[type=""password""]',
        '#password'
    ];

    var usernameInput = null;
    var passwordInput = null;

    for (var i = 0; i < usernameSelectors.length; i++) {{
        usernameInput = document.querySelector(usernameSelectors[i]);
        if (usernameInput) break;
    }}

    for (var i = 0; i < passwordSelectors.length; i++) {{
        passwordInput = document.querySelector(passwordSelectors[i]);
        if (passwordInput) break;
    }}

    if (usernameInput) {{
        usernameInput.value = '{EscapeJs(_fullTaobaoAccount)}';
        usernameInput.dispatchEvent(new Event('input', {{ bubbles: true }}));
        usernameInput.dispatchEvent(new Event('change', {{ bubbles: true }}));
        usernameInput.dispatchEvent(new Event('blur', {{ bubbles: true }}));
    }}

    if (passwordInput) {{
        passwordInput.value = '{EscapeJs(_password)}';
        passwordInput.dispatchEvent(new Event('input', {{ bubbles: true }}));
        passwordInput.dispatchEvent(new Event('change', {{ bubbles: true }}));
        passwordInput.dispatchEvent(new Event('blur', {{ bubbles: true }}));
    }}

    // 注入账号验证监听
    var expectedPrefix = '{EscapeJs(_expectedAccountPrefix)}';

    // 监听账号输入框变化
    if (usernameInput) {{
        usernameInput.setAttribute('data-expected-prefix', expectedPrefix);

        // 监听输入事件
        usernameInput.addEventListener('input', function(e) {{
            var currentValue = this.value.trim();
            if (currentValue && expectedPrefix && !currentValue.startsWith(expectedPrefix)) {{
                // 账号不匹配，设置标记
                window.__accountMismatch = true;
                window.__mismatchValue = currentValue;
            }} else {{
                window.__accountMismatch = false;
                window.__mismatchValue = null;
            }}
        }});
    }}

    // 拦截表单提交
    var forms = document.querySelectorAll('form');
    forms.forEach(function(form) {{
        form.addEventListener('submit', function(e) {{
            if (window.__accountMismatch) {{
                e.preventDefault();
                e.stopPropagation();
                alert('仅可登录 {EscapeJs(_expectedAccountPrefix)} 店铺及子账号！\\n当前输入的账号不符合要求。');
                return false;
            }}
        }});
    }});

    // 拦截登录按钮点击
    var loginButtons = document.querySelectorAll('button[type=""submit""], input[type=""submit""], .fm-button, #fm-login-submit');
    loginButtons.forEach(function(btn) {{
        btn.addEventListener('click', function(e) {{
            // 检查当前输入框的值
            var usernameInput = document.querySelector('#fm-login-id, input[name=""username""], input[placeholder*=""账号""]');
            if (usernameInput) {{
                var currentValue = usernameInput.value.trim();
                if (currentValue && expectedPrefix && !currentValue.startsWith(expectedPrefix)) {{
                    e.preventDefault();
                    e.stopPropagation();
                    alert('仅可登录 {EscapeJs(_expectedAccountPrefix)} 店铺及子账号！\\n当前输入的账号不符合要求。');
                    return false;
                }}
            }}
        }});
    }});
}})();
";

        // As with the other fill script, the status reflects that the script was sent, not that
        // the fields were found.
        _browser?.ExecuteScriptAsync(script);
        StatusTextBlock.Text = "已自动填充账号密码（已启用账号验证）";
    }

    /// <summary>
    /// The script returns the trimmed text of the first element that matches a nickname-like
    /// selector, or an empty string; the prefix comparison happens in the continuation.
    /// </summary>
    private void CheckLoginAccount()
    {
        var script = @"
(function() {
    // 尝试获取登录账号名
    var selectors = [
        '.site-nav-user a',
        '.member-nick',
        '[class*=""username""]',
        '[class*=""nick""]',
        '.user-nick',
        '.seller-nick'
    ];

    for (var i = 0; i < selectors.length; i++) {
        var el = document.querySelector(selectors[i]);
        if (el && el.textContent) {
            return el.textContent.trim();
        }
    }
    return '';
})();
";

        // The continuation runs after the evaluation finishes, so reading task.Result does not
        // block; UI work is marshalled back through the Dispatcher.
        _browser?.EvaluateScriptAsync(script).ContinueWith(task =>
        {
            if (task.Result.Success && task.Result.Result != null)
            {
                var loggedInAccount = task.Result.Result.ToString() ?? string.Empty;
                Dispatcher.Invoke(() =>
                {
                    // 检查登录的账号是否匹配期望的账号前缀
                    if (!string.IsNullOrEmpty(_expectedAccountPrefix) &&
                        !string.IsNullOrEmpty(loggedInAccount))
                    {
                        if (!loggedInAccount.StartsWith(_expectedAccountPrefix))
                        {
                            // 强制弹出错误并退出
                            ForceLogout(loggedInAccount);
                        }
                        else
                        {
                            StatusTextBlock.Text = $"已登录：{loggedInAccount}";
                        }
                    }
                });
            }
        });
    }

    /// <summary>
    /// The modal message blocks the UI thread until it is dismissed; only then are the cookies
    /// cleared and the login page reloaded.
    /// </summary>
    private void ForceLogout(string loggedInAccount)
    {
        // 弹出验证失败对话框
        MessageBox.Show(
            $"检测到登录了错误的账号！\n\n" +
            $"期望账号前缀：{_expectedAccountPrefix}\n" +
            $"实际登录账号：{loggedInAccount}\n\n" +
            $"仅可登录 {_expectedAccountPrefix} 店铺及子账号！\n" +
            $"系统将自动退出并刷新登录页面。",
            "账号不匹配 - 强制退出",
            MessageBoxButton.OK,
            MessageBoxImage.Error);

        // 自动退出并刷新登录页面
        LogoutAndRedirect();
    }

    /// <summary>
    /// Activation is keyed by the account prefix, so sub-accounts share the main account's state.
    /// The steps are: no license service means return; already activated means return; otherwise
    /// try a trial; if that fails, show the modal activation window; if that is declined, close the
    /// tab.
    /// </summary>
    private async Task CheckAndHandleActivationAsync()
    {
        var license = App.LicenseService;
        if (license == null)
            return;

        // 先检查是否已激活，已激活则直接放行，不重复调用 API
        if (license.IsShopActivated(_expectedAccountPrefix))
        {
            return;
        }

        // 未激活：首次访问，自动领取试用激活码
        var trialResult = await license.RegisterTrialActivationAsync(_expectedAccountPrefix, _shopName);

        if (trialResult.Success)
        {
            await Dispatcher.InvokeAsync(() =>
            {
                MessageBox.Show(
                    $"恭喜！店铺 {_shopName} 已获得 {trialResult.RemainingDays} 天试用激活！\n\n" +
                    $"试用期至：{trialResult.ExpiresAt?.ToString("yyyy-MM-dd")}",
                    "试用激活成功",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            });
            return;
        }

        // 试用领取失败（已领取过或其他原因）：强制弹出激活码输入窗口
        await Dispatcher.InvokeAsync(() =>
        {
            var activationWindow = new PelneFen.Views.ShopActivationWindow(_expectedAccountPrefix, _shopName)
            {
                Owner = Application.Current.MainWindow
            };
            bool? dialogResult = activationWindow.ShowDialog();
            // Closing the window without a result (null) counts as not activated.
            bool shopActivated = dialogResult.HasValue && dialogResult.Value;

            if (!shopActivated)
            {
                MessageBox.Show(
                    $"店铺未激活，无法继续使用。\n请购买激活码后重新登录。",
                    "需要激活",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                // Already on the UI thread here; CloseCurrentTab uses Dispatcher.Invoke, which
                // then runs its work directly.
                CloseCurrentTab();
            }
            // 如果激活成功，不显示任何弹窗，用户无感知继续完成登录流程
        });
    }

    /// <summary>
    /// In CefSharp, empty URL and name arguments delete every cookie in this browser's context.
    /// ForgetCookies runs before Navigate, so HasSavedCookies is false there and the stale login is
    /// not loaded again.
    /// </summary>
    private void LogoutAndRedirect()
    {
        // 清除 cookies 及已保存的 Cookie（否则 Navigate 会重新载入错误账号的登录状态），并跳转到登录页面
        _browser?.GetCookieManager()?.DeleteCookies("", "", null);
        CookieManagerService.ForgetCookies(_accountId);
        Navigate("https://login.taobao.com/havanaone/login/login.htm?bizName=taobao&redirectURL=https://one.alimama.com/index.html#!/home/index");
        StatusTextBlock.Text = "请重新登录";
    }

    private void CloseCurrentTab()
    {
        Dispatcher.Invoke(() =>
        {
            // Quietly does nothing if the main window or its data context is not of the expected
            // type.
            if (Application.Current.MainWindow is not MainWindow mainWindow) return;
            if (mainWindow.DataContext is not ViewModels.MainViewModel viewModel) return;

            // 查找承载本浏览器的Tab（切换登录账号后 _accountId 已不是Tab的账号）
            var currentTab = mainWindow.GetTabForBrowserView(this);
            if (currentTab != null)
            {
                viewModel.CloseTabCommand.Execute(currentTab);
            }
        });
    }

    /// <summary>
    /// If the view was never initialized, it is initialized now without an account. An empty URL or
    /// a failed initialization means nothing happens; a URL is blocked only when it is disallowed
    /// and its domain is non-empty.
    /// </summary>
    public void Navigate(string url)
    {
        if (!_isInitialized)
        {
            InitializeBrowser();
        }

        if (!string.IsNullOrEmpty(url) && _browser != null)
        {
            // 检查域名是否允许
            var (isAllowed, domain) = _domainFilterService.CheckUrl(url);
            UpdateDomainStatus(isAllowed, domain);

            if (!isAllowed && !string.IsNullOrEmpty(domain))
            {
                // 域名被拦截，不跳转
                StatusTextBlock.Text = $"已拦截访问：{domain}";
                return;
            }

            StatusTextBlock.Text = "加载中...";

            // 先加载 Cookie，然后导航（确保请求携带正确的登录状态）
            if (CookieManagerService.HasSavedCookies(_accountId))
            {
                // Not awaited; the address is set after the saved cookies have been loaded into
                // the context.
                _ = LoadCookiesAndNavigateAsync(url);
            }
            else
            {
                NavigateInternal(url);
            }
        }
    }

    /// <summary>
    /// Any failure while loading cookies is swallowed, and navigation continues without them.
    /// </summary>
    private async Task LoadCookiesAndNavigateAsync(string url)
    {
        try
        {
            var cookieManager = _browser?.RequestContext?.GetCookieManager(null);
            if (cookieManager != null)
            {
                await CookieManagerService.LoadCookiesAsync(_accountId, cookieManager);
            }
        }
        catch (Exception ex)
        {
        }

        NavigateInternal(url);
    }

    /// <summary>
    /// If the browser is already created, the address is set at once; otherwise a handler sets it
    /// on the UI thread when IsBrowserInitialized turns true.
    /// </summary>
    private void NavigateInternal(string url)
    {
        if (_browser!.IsBrowserInitialized)
        {
            _browser.Address = url;
            return;
        }

        _browser.IsBrowserInitializedChanged += (s, e) =>
        {
            if (e.NewValue is bool isBrowserInitialized && isBrowserInitialized)
            {
                Dispatcher.Invoke(() =>
                {
                    _browser!.Address = url;
                });
            }
        };
    }

    /// <summary>
    /// Runs synchronously on the UI thread: an empty domain hides the badge, an allowed domain
    /// shows it with a check mark and green colors, and a blocked one with a cross and red colors.
    /// </summary>
    private void UpdateDomainStatus(bool isAllowed, string domain)
    {
        Dispatcher.Invoke(() =>
        {
            if (string.IsNullOrEmpty(domain))
            {
                DomainStatusBorder.Visibility = Visibility.Collapsed;
                return;
            }

            DomainStatusBorder.Visibility = Visibility.Visible;
            DomainStatusText.Text = domain;

            if (isAllowed)
            {
                DomainStatusBorder.Background = new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#E8F5E9"));
                DomainStatusIcon.Text = "✅";
                DomainStatusText.Foreground = new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#2E7D32"));
            }
            else
            {
                DomainStatusBorder.Background = new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FFEBEE"));
                DomainStatusIcon.Text = "❌";
                DomainStatusText.Foreground = new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#C62828"));
            }
        });
    }

    public ChromiumWebBrowser? GetBrowser()
    {
        return _browser;
    }

    public IRequestContext? GetRequestContext()
    {
        return _browser?.RequestContext;
    }

    public string GetAccountId()
    {
        return _accountId;
    }

    public string GetExpectedAccountPrefix()
    {
        return _expectedAccountPrefix;
    }

    /// <summary>
    /// Can be called at any time, unlike InitializeBrowser, but it does not replace the browser's
    /// request context; the prefix is derived the same way, for example "shop:sub1" gives "shop".
    /// </summary>
    public void SetAccountInfo(Account account)
    {
        _accountId = account.Id;
        _shopName = account.ShopName;
        _fullTaobaoAccount = account.TaobaoAccount;
        // 提取原始前缀（去掉子账号后缀）
        _expectedAccountPrefix = account.TaobaoAccount.Contains(":")
            ? account.TaobaoAccount.Split(':')[0]
            : account.TaobaoAccount;

        // 解密密码
        if (!string.IsNullOrEmpty(account.Password))
        {
            _password = SecurityHelper.Decrypt(account.Password);
        }
    }

    public void Back()
    {
        if (_browser != null && _browser.CanGoBack)
        {
            _browser.Back();
        }
    }

    public void Forward()
    {
        if (_browser != null && _browser.CanGoForward)
        {
            _browser.Forward();
        }
    }

    public void Refresh()
    {
        // Passing false to Reload lets the page load from cache rather than forcing a full
        // refetch.
        _browser?.GetBrowser()?.Reload(false);
    }

    public string GetCurrentUrl()
    {
        return _browser?.Address ?? string.Empty;
    }

    /// <summary>
    /// The flush blocks the calling thread until it finishes, and any failure is ignored.
    /// Afterwards the five handlers are detached and the browser is removed and disposed.
    /// _isInitialized stays true, so a later Navigate finds _browser null and does nothing.
    /// </summary>
    public void Cleanup()
    {
        if (_browser != null)
        {
            // 保存 Cookie（同步等待）
            try
            {
                var cookieManager = _browser.RequestContext?.GetCookieManager(null);
                if (cookieManager != null)
                {
                    // 同步等待 flush 完成
                    cookieManager.FlushStoreAsync().GetAwaiter().GetResult();
                }
            }
            catch
            {
                // Cookie flush may fail during shutdown, ignore
            }

            _browser.LoadingStateChanged -= Browser_LoadingStateChanged;
            _browser.TitleChanged -= Browser_TitleChanged;
            _browser.ConsoleMessage -= Browser_ConsoleMessage;
            _browser.AddressChanged -= Browser_AddressChanged;
            _browser.FrameLoadEnd -= Browser_FrameLoadEnd;
            BrowserContainer.Children.Remove(_browser);
            _browser.Dispose();
            _browser = null;
        }
    }

    /// <summary>
    /// 保存 Cookie
    /// </summary>
    public async Task SaveCookiesAsync()
    {
        try
        {
            var cookieManager = _browser?.GetCookieManager();
            if (cookieManager != null)
            {
                await cookieManager.FlushStoreAsync();
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// 手动测试数据提取（调试用）
    /// </summary>
    public async void TestDataExtraction()
    {
        var logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data_debug.log");
        try
        {
            File.AppendAllText(logPath, $"\n[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] ===== 手动测试数据提取 =====\n");

            // 测试1: 检查 Browser 是否存在
            File.AppendAllText(logPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] 当前URL: {_browser?.Address}\n");

            if (_browser == null)
            {
                File.AppendAllText(logPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Browser 为空\n");
                return;
            }

            // 测试2: 简单 JS 执行
            var simpleScript = "(function() { return 'test ok'; })();";
            var result = await _browser.EvaluateScriptAsync(simpleScript);
            File.AppendAllText(logPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] 简单测试: Success={result.Success}, Result={result.Result}\n");

            // 测试3: 检查全局变量
            var checkScript = @"(function() {
    var result = {
        hasWindow: typeof window !== 'undefined',
        hasInitialState: typeof window !== 'undefined' && typeof window.__INITIAL_STATE__ !== 'undefined',
        hasMx: typeof window !== 'undefined' && typeof window.Mx !== 'undefined'
    };
    return JSON.stringify(result);
})();";
            var checkResult = await _browser.EvaluateScriptAsync(checkScript);
            File.AppendAllText(logPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] 全局变量检查: {checkResult.Result}\n");

            // 测试4: 获取 __INITIAL_STATE__ 的详细信息
            if (checkResult.Success && checkResult.Result != null)
            {
                var detailScript = @"(function() {
    var result = {};
    if (typeof window !== 'undefined' && window.__INITIAL_STATE__) {
        result.hasShop = typeof window.__INITIAL_STATE__.shop !== 'undefined';
        result.hasPromotion = typeof window.__INITIAL_STATE__.promotion !== 'undefined';
        result.keys = Object.keys(window.__INITIAL_STATE__);
    }
    return JSON.stringify(result);
})();";
                var detailResult = await _browser.EvaluateScriptAsync(detailScript);
                File.AppendAllText(logPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] __INITIAL_STATE__ 详情: {detailResult.Result}\n");
            }

            File.AppendAllText(logPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] ===== 手动测试结束 =====\n\n");
        }
        catch (Exception ex)
        {
            File.AppendAllText(logPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] 异常: {ex.Message}\n");
            File.AppendAllText(logPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] 堆栈: {ex.StackTrace}\n");
        }
    }

    #region Event Handlers

    /// <summary>
    /// Refreshes the address box and the domain badge on every loading-state change, not just when
    /// navigation finishes.
    /// </summary>
    private void Browser_LoadingStateChanged(object? sender, LoadingStateChangedEventArgs e)
    {
        Dispatcher.Invoke(() =>
        {
            if (_browser != null)
            {
                AddressTextBox.Text = _browser.Address;
                var (isAllowed, domain) = _domainFilterService.CheckUrl(_browser.Address);
                UpdateDomainStatus(isAllowed, domain);
            }
            StatusTextBlock.Text = e.IsLoading ? "加载中..." : "加载完成";
        });
    }

    private void Browser_TitleChanged(object? sender, DependencyPropertyChangedEventArgs e)
    {
    }

    private void Browser_ConsoleMessage(object? sender, ConsoleMessageEventArgs e)
    {
    }

    /// <summary>
    /// Also toggles the account-switch button, so it appears as soon as the address becomes a login
    /// page.
    /// </summary>
    private void Browser_AddressChanged(object? sender, DependencyPropertyChangedEventArgs e)
    {
        Dispatcher.Invoke(() =>
        {
            var newUrl = e.NewValue?.ToString() ?? string.Empty;
            AddressTextBox.Text = newUrl;
            var (isAllowed, domain) = _domainFilterService.CheckUrl(newUrl);
            UpdateDomainStatus(isAllowed, domain);
            UpdateAccountSelectButtonVisibility(newUrl);
        });
    }

    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        Back();
    }

    private void ForwardButton_Click(object sender, RoutedEventArgs e)
    {
        Forward();
    }

    private void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        Refresh();
    }

    private void GoButton_Click(object sender, RoutedEventArgs e)
    {
        var url = AddressTextBox.Text.Trim();
        if (!string.IsNullOrEmpty(url))
        {
            if (!url.StartsWith("http://") && !url.StartsWith("https://"))
            {
                url = "https://" + url;
            }
            Navigate(url);
        }
    }

    private void AddressTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Enter reuses the Go handler; KeyEventArgs derives from RoutedEventArgs, so it can be
            // passed on.
            GoButton_Click(sender, e);
        }
    }

    /// <summary>
    /// 更新提示按钮点击事件 - 显示同前缀账号列表
    /// </summary>
    private void AccountSelectButton_Click(object sender, RoutedEventArgs e)
    {
        // 获取所有同前缀的账号
        var matchingAccounts = _accountService.GetAllAccounts()
            .Where(a => a.TaobaoAccount.StartsWith(_expectedAccountPrefix))
            .ToList();

        AccountListBox.ItemsSource = matchingAccounts;
        AccountSelectPopup.IsOpen = true;
    }

    /// <summary>
    /// 账号列表双击事件 - 切换账号
    /// </summary>
    private void AccountListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Switching only replaces the stored account data and reruns auto-fill on the current URL;
        // it does not navigate or change the request context.
        if (AccountListBox.SelectedItem is Account selectedAccount)
        {
            // 设置新账号信息
            SetAccountInfo(selectedAccount);

            // 关闭弹窗
            AccountSelectPopup.IsOpen = false;

            // 自动填充登录（由于切到了登录页面）
            var currentUrl = _browser?.Address ?? "";
            AutoFillLoginInfo(currentUrl);

            StatusTextBlock.Text = $"已切换账号：{selectedAccount.ShopName}";
        }
    }

    #endregion
}
