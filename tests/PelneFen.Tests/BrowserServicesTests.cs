/*
 * Checks the pieces around the embedded browser. The request handler takes the login token from
 * shop JSON requests, popups open in the same browser, and the per-account cache folder and
 * request context stay stable. The tests also cover the URL rules that class pages, and saving,
 * restoring and forgetting an account's cookies. The token ends up in GlobalTokenService under the
 * account id that was given to CustomRequestHandler, which is what later lets services reuse it.
 */
using System.Text;
using CefSharp;
using CefSharp.Wpf;
using PelneFen.Models;
using PelneFen.Services;
using Xunit;

namespace PelneFen.Tests;

public class BrowserServicesTests
{
    [Fact]
    public void PageRequestOfTheShopBrowserHandsItsLoginTokenToTheAccount()
    {
        var id = Guid.NewGuid().ToString("N");
        var browser = new ChromiumWebBrowser { RequestHandler = new CustomRequestHandler(id) };

        browser.Load("https://one.alimama.com/report/query.json?csrfId=abc123&loginPointId=lp1&bizCode=onebpSearch");

        var token = GlobalTokenService.Instance.GetToken(id);
        // The stored csrfId is the page's value with _1_1_1 appended.
        Assert.Equal("abc123_1_1_1", token?.CsrfId);
        Assert.Equal("lp1", token?.LoginPointId);
        Assert.Equal("https://one.alimama.com/report/query.json?csrfId=abc123&loginPointId=lp1&bizCode=onebpSearch", browser.Address);
    }

    [Fact]
    public void TokenIsTakenOnlyFromAlimamaJsonRequestsAndLoginPointIdAlsoFromTheBody()
    {
        var id = Guid.NewGuid().ToString("N");
        IRequestHandler handler = new CustomRequestHandler(id);
        var browser = new ChromiumWebBrowser();
        void Send(Request request)
        {
            var disableDefaultHandling = false;
            // Every request must continue whether or not a token is taken from it, so capture
            // never blocks page traffic.
            Assert.Equal(CefReturnValue.Continue, handler.GetResourceRequestHandler(browser, browser.GetBrowser(), null, request, false, false, "", ref disableDefaultHandling)!
                .OnBeforeResourceLoad(browser, browser.GetBrowser(), null, request, null));
        }

        // Rejected in turn: a non-JSON page, a foreign host, and a JSON request without csrfId.
        Send(new Request { Url = "https://one.alimama.com/index.html?csrfId=page" });
        Send(new Request { Url = "https://example.com/api.json?csrfId=foreign" });
        Send(new Request { Url = "https://one.alimama.com/a.json?bizCode=x" });
        Assert.Null(GlobalTokenService.Instance.GetToken(id));

        var body = new PostData { Elements = { new PostDataElement { Bytes = Encoding.UTF8.GetBytes("{\"loginPointId\":\"body\"}") } } };
        // When the query has no loginPointId, it is read from the JSON body of a POST request.
        Send(new Request { Url = "https://one.alimama.com/a.json?csrfId=c1", Method = "POST", PostData = body });
        Assert.Equal("body", GlobalTokenService.Instance.GetLoginPointId(id));

        // A later request without loginPointId keeps the one already known.
        Send(new Request { Url = "https://one.alimama.com/b.json?csrfId=c2" });
        Assert.Equal("c2_1_1_1", GlobalTokenService.Instance.GetCsrfId(id));
        Assert.Equal("body", GlobalTokenService.Instance.GetLoginPointId(id));
    }

    [Fact]
    public void PopupOpensInTheSameBrowserAndTheNativeWindowIsCancelled()
    {
        var browser = new ChromiumWebBrowser();
        var noJavascriptAccess = false;
        // True cancels the native popup window; the target URL is loaded in the calling browser
        // instead.
        Assert.True(new CustomLifeSpanHandler().OnBeforePopup(browser, browser.GetBrowser(), null, "https://one.alimama.com/index.html", "",
            default, true, null, null, null, ref noJavascriptAccess, out var newBrowser));
        Assert.Null(newBrowser);
        Assert.Equal("https://one.alimama.com/index.html", browser.Address);
    }

    [Fact]
    public void EachAccountHasOneStableAbsoluteCacheFolderAndOneRequestContext()
    {
        Assert.True(CefSharpService.Initialize());
        // A second Initialize call still returns true, so calling it repeatedly is harmless.
        Assert.True(CefSharpService.Initialize());
        Assert.True(CefSharpService.IsInitialized);

        var a = Guid.NewGuid().ToString("N");
        var b = Guid.NewGuid().ToString("N");
        var path = CefSharpService.GetAccountCachePath(a);
        Assert.True(Path.IsPathRooted(path));
        // The folder sits under the application base directory, independent of the current working
        // directory.
        Assert.Equal(Path.Combine(AppContext.BaseDirectory, "BrowserCache", a), path);
        Assert.Equal(path, CefSharpService.GetAccountCachePath(a));
        Assert.NotEqual(path, CefSharpService.GetAccountCachePath(b));

        var context = CefSharpService.CreateRequestContext(a);
        // The context is cached per account, so each account keeps a single cookie store.
        Assert.Same(context, CefSharpService.CreateRequestContext(a));
        Assert.NotSame(context, CefSharpService.CreateRequestContext(b));
        Assert.Equal(path, ((RequestContext)context).CachePath);
    }

    /// <summary>
    /// Every home page here also counts as logged in; the manage page and the seller home count as
    /// logged in but not as home.
    /// </summary>
    [Theory]
    [InlineData("https://login.taobao.com/havanaone/login/login.htm?bizName=taobao", true, false, false)]
    [InlineData("https://login.tmall.com/", true, false, false)]
    [InlineData("https://one.alimama.com/login.html", true, false, false)]
    [InlineData("https://one.alimama.com/index.html", false, true, true)]
    [InlineData("https://one.alimama.com/index.html#!/home/index", false, true, true)]
    [InlineData("https://one.alimama.com/index.html?#!/home/index", false, true, true)]
    [InlineData("https://one.alimama.com/index.html#!/manage/search", false, false, true)]
    [InlineData("https://myseller.taobao.com/home.htm", false, false, true)]
    [InlineData("https://www.example.com/", false, false, false)]
    public void PageKindsFollowTheBrowserViewRules(string url, bool login, bool home, bool loggedIn)
    {
        Assert.Equal(login, CefSharpService.IsLoginPage(url));
        Assert.Equal(home, CefSharpService.IsAlimamaHome(url));
        Assert.Equal(loggedIn, CefSharpService.IsLoggedInPage(url));
    }

    [Fact]
    public async Task SavedCookiesKeepOnlyLiveShopDomainsAndComeBackIntoAnotherStore()
    {
        var accounts = new AccountService();
        var account = new Account { TaobaoAccount = "tb_" + Guid.NewGuid().ToString("N") };
        // The account must be stored first, because saving writes the cookies into the account's
        // CookieData.
        accounts.AddAccount(account);
        var live = new CookieManager();
        await live.SetCookieAsync("https://www.taobao.com", new Cookie { Name = "tb", Value = "1", Domain = ".taobao.com", Expires = DateTime.Now.AddDays(1) });
        await live.SetCookieAsync("https://one.alimama.com", new Cookie { Name = "session", Value = "2" });
        await live.SetCookieAsync("https://www.tmall.com", new Cookie { Name = "old", Value = "3", Domain = ".tmall.com", Expires = DateTime.Now.AddDays(-1) });
        // Of these four, only the live Taobao and Alimama cookies should be kept; the expired
        // Tmall one and the foreign one are dropped.
        await live.SetCookieAsync("https://www.example.com", new Cookie { Name = "foreign", Value = "4" });

        Assert.False(CookieManagerService.HasSavedCookies(account.Id));
        await CookieManagerService.SaveCookiesAsync(account.Id, live);
        Assert.True(CookieManagerService.HasSavedCookies(account.Id));
        Assert.Contains("session", accounts.GetAccountById(account.Id)!.CookieData);

        var restored = new CookieManager();
        await CookieManagerService.LoadCookiesAsync(account.Id, restored);
        // The restored store holds exactly the two kept cookies.
        Assert.Equal(new[] { "session", "tb" }, (await restored.VisitAllCookiesAsync()).Select(c => c.Name).OrderBy(n => n));
        accounts.DeleteAccount(account.Id);
    }

    [Fact]
    public async Task ForgottenCookiesAreNoLongerSavedForTheAccount()
    {
        var accounts = new AccountService();
        var account = new Account { TaobaoAccount = "tb_" + Guid.NewGuid().ToString("N") };
        accounts.AddAccount(account);
        var live = new CookieManager();
        await live.SetCookieAsync("https://one.alimama.com", new Cookie { Name = "session", Value = "2" });
        await CookieManagerService.SaveCookiesAsync(account.Id, live);

        // Forgetting clears CookieData to null as well as the saved flag.
        CookieManagerService.ForgetCookies(account.Id);

        Assert.False(CookieManagerService.HasSavedCookies(account.Id));
        Assert.Null(accounts.GetAccountById(account.Id)!.CookieData);
        accounts.DeleteAccount(account.Id);
    }
}
