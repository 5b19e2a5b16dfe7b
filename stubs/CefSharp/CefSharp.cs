// Stand-in for the CefSharp browser engine, which is not served by NuGet here. No engine is
// rebuilt: it keeps cookies in memory, records addresses and raises the load events the views
// listen to. Only the members PelneFen uses exist.
namespace CefSharp;

/// <summary>Engine start-up settings.</summary>
public class CefSettings
{
    public string RootCachePath { get; set; } = string.Empty;
    public string CachePath { get; set; } = string.Empty;
    public string Locale { get; set; } = string.Empty;
}

/// <summary>The engine as a whole: there is none, so starting it only records the state.</summary>
public static class Cef
{
    public static bool IsInitialized { get; private set; }

    public static bool Initialize(CefSettings settings)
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
    bool DeleteCookies(string url = "", string name = "", object? callback = null);
    Task FlushStoreAsync();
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

    public bool DeleteCookies(string url = "", string name = "", object? callback = null)
    {
        var host = Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.Host : string.Empty;
        lock (_cookies)
            _cookies.RemoveAll(c => (host == "" || c.Domain.TrimStart('.').EndsWith(host)) && (name == "" || c.Name == name));
        return true;
    }

    public Task FlushStoreAsync() => Task.CompletedTask;
}

public interface IRequestContext
{
    ICookieManager? GetCookieManager(object? callback);
}

/// <summary>A browser profile: its cache folder and its own cookie store.</summary>
public class RequestContext : IRequestContext
{
    private readonly CookieManager _cookieManager = new();

    public RequestContext(string cachePath) => CachePath = cachePath;

    public string CachePath { get; }

    public ICookieManager? GetCookieManager(object? callback) => _cookieManager;
}

public interface IBrowser
{
    void Reload(bool ignoreCache = false);
}

public interface IFrame
{
    bool IsMain { get; }
}

/// <summary>A request the browser is about to send.</summary>
public interface IRequest
{
    string Url { get; }
    string Method { get; }
    string? PostData { get; }
}

public class Request : IRequest
{
    public string Url { get; set; } = string.Empty;
    public string Method { get; set; } = "GET";
    public string? PostData { get; set; }
}

/// <summary>Sees each request before it is sent; true cancels it.</summary>
public interface IRequestHandler
{
    bool OnBeforeResourceLoad(Wpf.ChromiumWebBrowser browser, IRequest request);
}

/// <summary>Decides about popups; true cancels the native popup window.</summary>
public interface ILifeSpanHandler
{
    bool OnBeforePopup(Wpf.ChromiumWebBrowser browser, string targetUrl);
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
