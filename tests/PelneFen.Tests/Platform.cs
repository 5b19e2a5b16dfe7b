using System.Text;
using System.Text.Json;
using CefSharp.Wpf;
using PelneFen.Services;

namespace PelneFen.Tests;

/// <summary>
/// The ad platform as the tests play it: a shop's browser whose own page request handed its login
/// token to GlobalTokenService, and readers of what a service's script sends.
/// </summary>
internal static class Platform
{
    /// <summary>
    /// A logged-in shop tab: the page's own *.json request passes through the tab's
    /// CustomRequestHandler, which stores the token; scripts are then answered by <paramref name="answer"/>.
    /// </summary>
    public static (string AccountId, ChromiumWebBrowser Browser) LoggedInShop(Func<string, object?> answer)
    {
        var accountId = Guid.NewGuid().ToString("N");
        var browser = new ChromiumWebBrowser { RequestHandler = new CustomRequestHandler(accountId), ScriptAnswer = answer };
        browser.Load($"https://one.alimama.com/report/query.json?csrfId=c{accountId}&loginPointId=lp{accountId}&bizCode=universalBP");
        return (accountId, browser);
    }

    /// <summary>The csrfId a service must send for the shop (the token service adds the suffix).</summary>
    public static string Csrf(string accountId) => $"c{accountId}_1_1_1";

    public static string LoginPoint(string accountId) => $"lp{accountId}";

    public static string Ok(string data) => "{\"info\":{\"ok\":true},\"data\":" + data + "}";

    public static string Refused(string message) => "{\"info\":{\"ok\":false,\"message\":\"" + message + "\"}}";

    /// <summary>The URL the script opens.</summary>
    public static string Url(string script)
    {
        var start = script.IndexOf("xhr.open('", StringComparison.Ordinal);
        start = script.IndexOf("'", start + 10, StringComparison.Ordinal) + 1;
        start = script.IndexOf("'", start, StringComparison.Ordinal) + 1;
        return script[start..script.IndexOf("'", start, StringComparison.Ordinal)];
    }

    /// <summary>The JSON body the script passes to xhr.send, read back from its JavaScript string literal.</summary>
    public static JsonElement Body(string script)
    {
        var i = script.IndexOf("xhr.send(", StringComparison.Ordinal) + 9;
        var quote = script[i];
        var text = new StringBuilder();
        for (var j = i + 1; script[j] != quote; j++)
        {
            var c = script[j];
            if (c == '\\')
            {
                c = script[++j];
                if (c == 'u') { c = (char)Convert.ToInt32(script.Substring(j + 1, 4), 16); j += 4; }
                else c = c switch { 'n' => '\n', 'r' => '\r', 't' => '\t', _ => c };
            }
            text.Append(c);
        }
        return JsonDocument.Parse(text.ToString()).RootElement;
    }

    public static string Str(this JsonElement e, string name) => e.GetProperty(name).ToString();

    /// <summary>The member as compact JSON text.</summary>
    public static string Json(this JsonElement e, string name) => JsonSerializer.Serialize(e.GetProperty(name));
}

/// <summary>Progress as a view shows it, recorded at once (Progress&lt;T&gt; would post it later).</summary>
internal sealed class Steps : IProgress<string>
{
    public List<string> Seen { get; } = new();
    public void Report(string value) { lock (Seen) Seen.Add(value); }
}
