// Stand-in for the CefSharp browser engine, which is not served by NuGet here. No engine is
// rebuilt: it keeps cookies in memory, records addresses and raises the load events the views
// listen to. Only the members PelneFen uses exist.
namespace CefSharp;

/// <summary>Engine start-up settings (the WPF ones are CefSharp.Wpf.CefSettings).</summary>
public abstract class CefSettingsBase
{
    public string RootCachePath { get; set; } = string.Empty;
    public string CachePath { get; set; } = string.Empty;
    public string Locale { get; set; } = string.Empty;
}

/// <summary>The engine as a whole: there is none, so starting it only records the state.</summary>
public static class Cef
{
    public static bool? IsInitialized { get; private set; }

    public static bool Initialize(CefSettingsBase settings)
    {
        IsInitialized = true;
        return true;
    }

    public static void Shutdown() => IsInitialized = false;
}

/// <summary>Result of a script run in the page.</summary>
public class JavascriptResponse
{
    public bool Success { get; set; }
    public object? Result { get; set; }
    public string? Message { get; set; }
}

/// <summary>One cookie of a cookie store.</summary>
public class Cookie
{
    public string Name { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
    public string Domain { get; set; } = string.Empty;
    public string Path { get; set; } = "/";
    public bool Secure { get; set; }
    public bool HttpOnly { get; set; }
    public DateTime? Expires { get; set; }
}

public interface ICookieManager
{
    Task<List<Cookie>> VisitAllCookiesAsync();
    Task<bool> SetCookieAsync(string url, Cookie cookie);
    bool DeleteCookies(string url = "", string name = "", IDeleteCookiesCallback? callback = null);
    Task<bool> FlushStoreAsync();
}

/// <summary>An in-memory cookie store.</summary>
public class CookieManager : ICookieManager
{
    private readonly List<Cookie> _cookies = new();

    public Task<List<Cookie>> VisitAllCookiesAsync()
    {
        lock (_cookies) return Task.FromResult(_cookies.ToList());
    }

    public Task<bool> SetCookieAsync(string url, Cookie cookie)
    {
        if (string.IsNullOrEmpty(cookie.Domain) && Uri.TryCreate(url, UriKind.Absolute, out var uri))
            cookie.Domain = uri.Host;
        lock (_cookies)
        {
            _cookies.RemoveAll(c => c.Name == cookie.Name && c.Domain == cookie.Domain && c.Path == cookie.Path);
            _cookies.Add(cookie);
        }
        return Task.FromResult(true);
    }

    public bool DeleteCookies(string url = "", string name = "", IDeleteCookiesCallback? callback = null)
    {
        var host = Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.Host : string.Empty;
        lock (_cookies)
            _cookies.RemoveAll(c => (host == "" || c.Domain.TrimStart('.').EndsWith(host)) && (name == "" || c.Name == name));
        return true;
    }

    public Task<bool> FlushStoreAsync() => Task.FromResult(true);
}

public interface ICompletionCallback
{
}

public interface IDeleteCookiesCallback
{
}

public interface IRequestContext
{
    ICookieManager? GetCookieManager(ICompletionCallback? callback);
}

/// <summary>Settings of a browser profile.</summary>
public class RequestContextSettings
{
    public string CachePath { get; set; } = string.Empty;
    public bool PersistSessionCookies { get; set; }
}

/// <summary>A browser profile: its cache folder and its own cookie store.</summary>
public class RequestContext : IRequestContext
{
    private readonly CookieManager _cookieManager = new();

    public RequestContext(RequestContextSettings settings) => CachePath = settings.CachePath;

    public string CachePath { get; }

    public ICookieManager? GetCookieManager(ICompletionCallback? callback) => _cookieManager;
}

/// <summary>A browser as the handlers see it.</summary>
public interface IWebBrowser
{
    void Load(string url);
}

/// <summary>The browser's methods that the real library gives as extension methods (they need using CefSharp).</summary>
public static class WebBrowserExtensions
{
    public static Task<JavascriptResponse> EvaluateScriptAsync(this IWebBrowser browser, string script, TimeSpan? timeout = null, bool useImmediatelyInvokedFuncExpression = false) =>
        ((Wpf.ChromiumWebBrowser)browser).EvaluateScriptAsync(script);

    public static void ExecuteScriptAsync(this IWebBrowser browser, string script) => _ = browser.EvaluateScriptAsync(script);

    public static void Stop(this IWebBrowser browser) { }

    public static void Back(this IWebBrowser browser) => ((Wpf.ChromiumWebBrowser)browser).Back();

    public static void Forward(this IWebBrowser browser) => ((Wpf.ChromiumWebBrowser)browser).Forward();

    public static void Reload(this IWebBrowser browser, bool ignoreCache = false) => ((Wpf.ChromiumWebBrowser)browser).Reload(ignoreCache);

    public static ICookieManager? GetCookieManager(this IWebBrowser browser, ICompletionCallback? callback = null) =>
        ((Wpf.ChromiumWebBrowser)browser).GetCookieManager(callback);
}

public interface IBrowser
{
    void Reload(bool ignoreCache = false);
}

public interface IFrame
{
    bool IsMain { get; }
}

/// <summary>One part of a request body.</summary>
public interface IPostDataElement
{
    byte[] Bytes { get; }
}

public class PostDataElement : IPostDataElement
{
    public byte[] Bytes { get; set; } = Array.Empty<byte>();
}

/// <summary>A request body.</summary>
public interface IPostData
{
    IList<IPostDataElement> Elements { get; }
}

public class PostData : IPostData
{
    public IList<IPostDataElement> Elements { get; } = new List<IPostDataElement>();
}

/// <summary>A request the browser is about to send.</summary>
public interface IRequest
{
    string Url { get; }
    string Method { get; }
    IPostData? PostData { get; }
}

public class Request : IRequest
{
    public string Url { get; set; } = string.Empty;
    public string Method { get; set; } = "GET";
    public IPostData? PostData { get; set; }
}

public interface IRequestCallback
{
}

public enum CefReturnValue
{
    Cancel,
    Continue
}

/// <summary>Sees one request before it is sent; Cancel cancels it.</summary>
public interface IResourceRequestHandler
{
    CefReturnValue OnBeforeResourceLoad(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, IRequestCallback callback);
}

/// <summary>Gives each request the handler that sees it; null lets it pass.</summary>
public interface IRequestHandler
{
    IResourceRequestHandler? GetResourceRequestHandler(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, bool isNavigation, bool isDownload, string requestInitiator, ref bool disableDefaultHandling);
}

public interface IPopupFeatures
{
}

public interface IWindowInfo
{
}

public interface IBrowserSettings
{
}

public enum WindowOpenDisposition
{
}

/// <summary>Decides about popups; true cancels the native popup window.</summary>
public interface ILifeSpanHandler
{
    bool OnBeforePopup(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, string targetUrl, string targetFrameName, WindowOpenDisposition targetDisposition, bool userGesture, IPopupFeatures popupFeatures, IWindowInfo windowInfo, IBrowserSettings browserSettings, ref bool noJavascriptAccess, out IWebBrowser? newBrowser);
    void OnAfterCreated(IWebBrowser chromiumWebBrowser, IBrowser browser);
    bool DoClose(IWebBrowser chromiumWebBrowser, IBrowser browser);
    void OnBeforeClose(IWebBrowser chromiumWebBrowser, IBrowser browser);
}

public class LoadingStateChangedEventArgs : EventArgs
{
    public LoadingStateChangedEventArgs(bool isLoading) => IsLoading = isLoading;
    public bool IsLoading { get; }
}

public class FrameLoadEndEventArgs : EventArgs
{
    public FrameLoadEndEventArgs(IFrame frame, string url) { Frame = frame; Url = url; }
    public IFrame Frame { get; }
    public string Url { get; }
}

public class ConsoleMessageEventArgs : EventArgs
{
}
