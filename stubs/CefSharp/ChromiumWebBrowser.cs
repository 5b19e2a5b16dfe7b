// Stand-in for CefSharp's WPF browser control. There is no engine: Load records the address,
// passes it through the RequestHandler and raises the load events; scripts fail with "no engine"
// unless a test's own call has set ScriptAnswer, with which the test plays the web site.
namespace CefSharp.Wpf;

/// <summary>Engine start-up settings of the WPF browser.</summary>
public class CefSettings : CefSettingsBase
{
}

#if WINDOWS
public class ChromiumWebBrowser : System.Windows.Controls.Control, IWebBrowser, IDisposable
#else
public class ChromiumWebBrowser : IWebBrowser, IDisposable
#endif
{
    private sealed class MainFrame : IFrame
    {
        public bool IsMain => true;
    }

    private sealed class BrowserHost : IBrowser
    {
        private readonly ChromiumWebBrowser _owner;
        public BrowserHost(ChromiumWebBrowser owner) => _owner = owner;
        public void Reload(bool ignoreCache = false) => _owner.Reload(ignoreCache);
    }

    private readonly CookieManager _ownCookies = new();
    private readonly List<string> _history = new();
    private int _historyIndex = -1;

    public IRequestContext? RequestContext { get; set; }
    public ILifeSpanHandler? LifeSpanHandler { get; set; }
    public IRequestHandler? RequestHandler { get; set; }
    public bool IsBrowserInitialized => true;
    public bool CanGoBack => _historyIndex > 0;
    public bool CanGoForward => _historyIndex < _history.Count - 1;

    /// <summary>Set by a test: answers each script as the web site would; null means no engine.</summary>
    public Func<string, object?>? ScriptAnswer { get; set; }

    public event EventHandler<LoadingStateChangedEventArgs>? LoadingStateChanged;
    public event EventHandler<FrameLoadEndEventArgs>? FrameLoadEnd;
    public event EventHandler<ConsoleMessageEventArgs>? ConsoleMessage;

#if WINDOWS
    public static readonly System.Windows.DependencyProperty AddressProperty = System.Windows.DependencyProperty.Register(
        nameof(Address), typeof(string), typeof(ChromiumWebBrowser),
        new System.Windows.PropertyMetadata(string.Empty, (d, e) => ((ChromiumWebBrowser)d).AddressChanged?.Invoke(d, e)));

    public static readonly System.Windows.DependencyProperty TitleProperty = System.Windows.DependencyProperty.Register(
        "Title", typeof(string), typeof(ChromiumWebBrowser),
        new System.Windows.PropertyMetadata(string.Empty, (d, e) => ((ChromiumWebBrowser)d).TitleChanged?.Invoke(d, e)));

    public event System.Windows.DependencyPropertyChangedEventHandler? AddressChanged;
    public event System.Windows.DependencyPropertyChangedEventHandler? TitleChanged;
    public event System.Windows.DependencyPropertyChangedEventHandler? IsBrowserInitializedChanged;

    public string Address
    {
        get => (string)GetValue(AddressProperty);
        set => Load(value);
    }

    private void SetAddress(string url)
    {
        if (Dispatcher.CheckAccess()) { SetValue(AddressProperty, url); SetValue(TitleProperty, url); }
        else Dispatcher.Invoke(() => SetAddress(url));
    }
#else
    private string _address = string.Empty;

    public string Address
    {
        get => _address;
        set => Load(value);
    }

    private void SetAddress(string url) => _address = url;
#endif

    public void Load(string url) => Navigate(url, true);

    private void Navigate(string url, bool addToHistory)
    {
        if (string.IsNullOrEmpty(url)) return;
        var request = new Request { Url = url };
        var disableDefaultHandling = false;
        var resourceRequestHandler = RequestHandler?.GetResourceRequestHandler(this, new BrowserHost(this), new MainFrame(), request, true, false, string.Empty, ref disableDefaultHandling);
        if (resourceRequestHandler?.OnBeforeResourceLoad(this, new BrowserHost(this), new MainFrame(), request, null!) == CefReturnValue.Cancel) return;

        if (addToHistory)
        {
            _history.RemoveRange(_historyIndex + 1, _history.Count - _historyIndex - 1);
            _history.Add(url);
            _historyIndex = _history.Count - 1;
        }
        SetAddress(url);

        // An engine reports loading from its own thread; so does this stand-in.
        Task.Run(() =>
        {
            LoadingStateChanged?.Invoke(this, new LoadingStateChangedEventArgs(true));
            LoadingStateChanged?.Invoke(this, new LoadingStateChangedEventArgs(false));
            FrameLoadEnd?.Invoke(this, new FrameLoadEndEventArgs(new MainFrame(), url));
        });
    }

    internal void Reload(bool ignoreCache)
    {
        if (_historyIndex >= 0) Navigate(_history[_historyIndex], false);
    }

    internal void Back()
    {
        if (CanGoBack) Navigate(_history[--_historyIndex], false);
    }

    internal void Forward()
    {
        if (CanGoForward) Navigate(_history[++_historyIndex], false);
    }

    public IBrowser? GetBrowser() => new BrowserHost(this);

    internal ICookieManager? GetCookieManager(ICompletionCallback? callback) =>
        RequestContext?.GetCookieManager(callback) ?? _ownCookies;

    internal Task<JavascriptResponse> EvaluateScriptAsync(string script)
    {
        if (ScriptAnswer == null)
            return Task.FromResult(new JavascriptResponse { Success = false, Message = "没有浏览器引擎：脚本无法执行" });
        try
        {
            return Task.FromResult(new JavascriptResponse { Success = true, Result = ScriptAnswer(script) });
        }
        catch (Exception ex)
        {
            return Task.FromResult(new JavascriptResponse { Success = false, Message = ex.Message });
        }
    }

    public void Dispose()
    {
        LoadingStateChanged = null;
        FrameLoadEnd = null;
        ConsoleMessage = null;
    }
}
