/*
 * Adds search keywords to an ad group by posting a JSON request from inside an already logged-in
 * CefSharp browser page, so the page's session cookies go with the call. Each add method gets the
 * account's CSRF token from GlobalTokenService, builds the word list and request body, turns them
 * into a JavaScript XMLHttpRequest snippet, runs it with EvaluateScriptAsync and parses the JSON
 * text the script resolves with into a BidwordResult. AddKeywordsAsync takes its campaign, ad
 * group, price and match scope from a BidwordConfig. AddKeywordsBatchAsync is static and lets each
 * keyword carry its own ad group. Failures come back through Success and Message rather than as
 * exceptions.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using CefSharp;
using CefSharp.Wpf;
using PelneFen.Utils;

namespace PelneFen.Services
{
    public class BidwordService
    {
        /// <summary>
        /// Base endpoint. Both add methods append the CSRF token and bizCode to it as query
        /// parameters.
        /// </summary>
        private const string ApiUrl = "https://one.alimama.com/bidword/add.json";

        /// <summary>
        /// Sends all of config.Keywords in one request to the single campaign and ad group in the
        /// config, each at the same BidPrice and MatchScope. It returns with Success false and a
        /// message when no token is stored, the script fails, the API does not report ok, or any
        /// step throws. The catch below handles every exception from these steps.
        /// </summary>
        public async Task<BidwordResult> AddKeywordsAsync(
            string accountId,
            ChromiumWebBrowser browser,
            BidwordConfig config,
            IProgress<string>? progress = null,
            CancellationToken cancellationToken = default)
        {
            var result = new BidwordResult();

            try
            {
                var tokenService = GlobalTokenService.Instance;
                // A missing token or empty CsrfId stops the call before anything is sent, because
                // the token is needed both in the body and in the URL.
                var token = tokenService.GetToken(accountId);
                if (token == null || string.IsNullOrEmpty(token.CsrfId))
                {
                    result.Message = "未获取到登录凭证";
                    return result;
                }

                // One entry per keyword, all sharing the config's IDs, and repeated keywords
                // become separate entries. The price is formatted with two decimals, so 0.05
                // becomes "0.05" and 1.5 becomes "1.50". extra goes out as an explicit JSON null,
                // and an empty Keywords list still sends a request with an empty wordList.
                var wordList = config.Keywords.Select(keyword => new
                {
                    campaignId = config.CampaignId,
                    adgroupId = config.AdgroupId,
                    word = keyword,
                    price = config.BidPrice.ToString("0.00"),
                    matchScope = config.MatchScope,
                    extra = (string?)null
                }).ToList();

                // Property names of this anonymous object are serialized as written, so they must
                // match the field names the endpoint reads. The two ID lists go out as empty
                // arrays.
                var requestBody = new
                {
                    bizCode = "onebpSearch",
                    wordList = wordList,
                    csrfId = token.CsrfId,
                    checkAllNegativeCampaignIdList = Array.Empty<object>(),
                    loginPointId = token.LoginPointId,
                    excludeCampIdList = Array.Empty<object>()
                };

                var jsonBody = JsonSerializer.Serialize(requestBody);

                // The token appears again in the query string, escaped with Uri.EscapeDataString
                // because it sits inside a URL.
                var xhrUrl = $"{ApiUrl}?csrfId={Uri.EscapeDataString(token.CsrfId)}&bizCode=onebpSearch";
                
                progress?.Report($"正在添加 {config.Keywords.Count} 个关键词...");

                var jsScript = BuildXhrScript(xhrUrl, jsonBody);
                // The script returns a Promise that resolves with the raw response text, and that
                // string comes back in response.Result.
                var response = await browser.EvaluateScriptAsync(jsScript);

                // Only a script-level failure or a null result lands here. HTTP and network errors
                // do not, because the script resolves instead of rejecting in those cases. Their
                // text then fails the ok check or the parse below.
                if (!response.Success || response.Result == null)
                {
                    result.Message = $"API请求失败: {response.Message ?? "未知错误"}";
                    return result;
                }

                var responseText = response.Result.ToString();
                // Parse throws on text that is not JSON, such as an HTML page, and the catch turns
                // that into a 添加失败 message.
                using var doc = JsonDocument.Parse(responseText);
                var root = doc.RootElement;

                // Success requires info.ok to be the JSON literal true. A missing info, a missing
                // ok, or ok given as a string or number all go to the else branch.
                if (root.TryGetProperty("info", out var info) && info.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
                {
                    if (root.TryGetProperty("data", out var data))
                    {
                        if (data.TryGetProperty("count", out var countProp))
                        {
                            // AddedCount comes from the server's count, not from the number of
                            // list entries, and stays 0 when count is absent. A non-numeric count
                            // throws into the catch.
                            result.AddedCount = countProp.GetInt32();
                        }

                        if (data.TryGetProperty("list", out var listProp) && listProp.ValueKind == JsonValueKind.Array)
                        {
                            foreach (var item in listProp.EnumerateArray())
                            {
                                // Each returned entry becomes an AddedKeyword, and absent fields
                                // keep their defaults of 0 or an empty string. The IDs are read
                                // with GetInt64, so an ID sent as a JSON string throws and the
                                // catch reports the whole call as failed.
                                var addedKeyword = new AddedKeyword();
                                if (item.TryGetProperty("campaignId", out var campIdProp))
                                    addedKeyword.CampaignId = campIdProp.GetInt64();
                                if (item.TryGetProperty("adgroupId", out var groupIdProp))
                                    addedKeyword.AdgroupId = groupIdProp.GetInt64();
                                if (item.TryGetProperty("word", out var wordProp))
                                    addedKeyword.Word = wordProp.GetString() ?? "";
                                if (item.TryGetProperty("bidwordId", out var bidwordIdProp))
                                    addedKeyword.BidwordId = bidwordIdProp.GetInt64();
                                result.AddedKeywords.Add(addedKeyword);
                            }
                        }
                    }

                    result.Success = true;
                    result.Message = $"成功添加 {result.AddedCount} 个关键词";
                }
                else
                {
                    var errorMsg = "API返回失败";
                    // When info was not found, TryGetProperty left it as a default element whose
                    // ValueKind is Undefined, so this check keeps the generic message instead of
                    // throwing.
                    if (info.ValueKind == JsonValueKind.Object && info.TryGetProperty("message", out var msgProp))
                        errorMsg = msgProp.GetString() ?? errorMsg;
                    result.Message = errorMsg;
                }

                return result;
            }
            catch (Exception ex)
            {
                // Catches anything thrown while building, running or parsing, including JSON type
                // errors, so callers only need to inspect the result.
                result.Message = $"添加失败: {ex.Message}";
                return result;
            }
        }

        /// <summary>
        /// Static variant for keywords spread over several ad groups of one campaign. Each tuple
        /// supplies its own adgroupId and keyword, while campaignId, bidPrice and matchScope apply
        /// to all of them. Token lookup, request, parsing and error reporting follow
        /// AddKeywordsAsync step for step.
        /// </summary>
        public static async Task<BidwordResult> AddKeywordsBatchAsync(
            string accountId,
            ChromiumWebBrowser browser,
            string campaignId,
            List<(long materialId, long adgroupId, string keyword)> keywords,
            double? bidPrice = 0.05,
            int matchScope = 4,
            IProgress<string>? progress = null,
            CancellationToken cancellationToken = default)
        {
            var result = new BidwordResult();

            try
            {
                var tokenService = GlobalTokenService.Instance;
                var token = tokenService.GetToken(accountId);
                if (token == null || string.IsNullOrEmpty(token.CsrfId))
                {
                    result.Message = "未获取到登录凭证";
                    return result;
                }

                // adgroupId is converted to a string, like the campaignId string. A null bidPrice
                // leaves price null, which serializes as a JSON null. The default 0.05 becomes
                // "0.05".
                var wordList = keywords.Select(k => new
                {
                    campaignId = campaignId,
                    adgroupId = k.adgroupId.ToString(),
                    word = k.keyword,
                    price = bidPrice?.ToString("0.00"),
                    matchScope = matchScope,
                    extra = (string?)null
                }).ToList();

                var requestBody = new
                {
                    bizCode = "onebpSearch",
                    wordList = wordList,
                    csrfId = token.CsrfId,
                    checkAllNegativeCampaignIdList = Array.Empty<object>(),
                    loginPointId = token.LoginPointId,
                    excludeCampIdList = Array.Empty<object>()
                };

                var jsonBody = JsonSerializer.Serialize(requestBody);

                var xhrUrl = $"{ApiUrl}?csrfId={Uri.EscapeDataString(token.CsrfId)}&bizCode=onebpSearch";
                
                progress?.Report($"正在添加 {keywords.Count} 个关键词...");

                // Uses the static script builder because this method has no instance.
                var jsScript = BuildXhrScriptStatic(xhrUrl, jsonBody);
                var response = await browser.EvaluateScriptAsync(jsScript);

                if (!response.Success || response.Result == null)
                {
                    result.Message = $"API请求失败: {response.Message ?? "未知错误"}";
                    return result;
                }

                var responseText = response.Result.ToString();
                using var doc = JsonDocument.Parse(responseText);
                var root = doc.RootElement;

                if (root.TryGetProperty("info", out var info) && info.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
                {
                    if (root.TryGetProperty("data", out var data))
                    {
                        if (data.TryGetProperty("count", out var countProp))
                        {
                            result.AddedCount = countProp.GetInt32();
                        }

                        if (data.TryGetProperty("list", out var listProp) && listProp.ValueKind == JsonValueKind.Array)
                        {
                            foreach (var item in listProp.EnumerateArray())
                            {
                                var addedKeyword = new AddedKeyword();
                                if (item.TryGetProperty("campaignId", out var campIdProp))
                                    addedKeyword.CampaignId = campIdProp.GetInt64();
                                if (item.TryGetProperty("adgroupId", out var groupIdProp))
                                    addedKeyword.AdgroupId = groupIdProp.GetInt64();
                                if (item.TryGetProperty("word", out var wordProp))
                                    addedKeyword.Word = wordProp.GetString() ?? "";
                                if (item.TryGetProperty("bidwordId", out var bidwordIdProp))
                                    addedKeyword.BidwordId = bidwordIdProp.GetInt64();
                                result.AddedKeywords.Add(addedKeyword);
                            }
                        }
                    }

                    result.Success = true;
                    result.Message = $"成功添加 {result.AddedCount} 个关键词";
                }
                else
                {
                    var errorMsg = "API返回失败";
                    if (info.ValueKind == JsonValueKind.Object && info.TryGetProperty("message", out var msgProp))
                        errorMsg = msgProp.GetString() ?? errorMsg;
                    result.Message = errorMsg;
                }

                return result;
            }
            catch (Exception ex)
            {
                result.Message = $"添加失败: {ex.Message}";
                return result;
            }
        }

        /// <summary>
        /// Builds a self-invoking JavaScript function that POSTs the body to url with the page's
        /// cookies (withCredentials) and returns a Promise. The JSON text is placed inside a
        /// single-quoted JavaScript literal, so it goes through SecurityHelper.SafeJavaScriptEscape
        /// first. The Promise never rejects. It resolves with the response text on load, whatever
        /// the HTTP status, or with a small JSON object holding error and status on a network
        /// error.
        /// </summary>
        private static string BuildXhrScriptStatic(string url, string body)
        {
            var safeBody = SecurityHelper.SafeJavaScriptEscape(body);
            return $@"
(function() {{
    return new Promise(function(resolve, reject) {{
        var xhr = new XMLHttpRequest();
        xhr.open('POST', '{url}', true);
        xhr.setRequestHeader('Content-Type', 'application/json');
        xhr.setRequestHeader('Accept', 'application/json');
        xhr.setRequestHeader('Referer', window.location.href);
        xhr.setRequestHeader('Origin', 'https://one.alimama.com');
        xhr.withCredentials = true;
        xhr.onload = function() {{
            try {{
                resolve(xhr.responseText);
            }} catch(e) {{
                resolve(JSON.stringify({{ error: e.message }}));
            }}
        }};
        xhr.onerror = function() {{
            resolve(JSON.stringify({{ error: '请求失败', status: xhr.status }}));
        }};
        xhr.send('{safeBody}');
    }});
}})();
";
        }

        /// <summary>
        /// Instance copy that produces the same script text as BuildXhrScriptStatic.
        /// AddKeywordsAsync calls this one.
        /// </summary>
        private string BuildXhrScript(string url, string body)
        {
            var safeBody = SecurityHelper.SafeJavaScriptEscape(body);
            return $@"
(function() {{
    return new Promise(function(resolve, reject) {{
        var xhr = new XMLHttpRequest();
        xhr.open('POST', '{url}', true);
        xhr.setRequestHeader('Content-Type', 'application/json');
        xhr.setRequestHeader('Accept', 'application/json');
        xhr.setRequestHeader('Referer', window.location.href);
        xhr.setRequestHeader('Origin', 'https://one.alimama.com');
        xhr.withCredentials = true;
        xhr.onload = function() {{
            try {{
                resolve(xhr.responseText);
            }} catch(e) {{
                resolve(JSON.stringify({{ error: e.message }}));
            }}
        }};
        xhr.onerror = function() {{
            resolve(JSON.stringify({{ error: '请求失败', status: xhr.status }}));
        }};
        xhr.send('{safeBody}');
    }});
}})();
";
        }

        /// <summary>
        /// Input for AddKeywordsAsync. Its BidPrice and MatchScope defaults match the batch
        /// method's parameter defaults.
        /// </summary>
        public class BidwordConfig
        {
            public string CampaignId { get; set; } = string.Empty;

            public string AdgroupId { get; set; } = string.Empty;

            public List<string> Keywords { get; set; } = new List<string>();

            public double BidPrice { get; set; } = 0.05;

            public int MatchScope { get; set; } = 4;
        }

        /// <summary>
        /// Outcome shared by both add methods. Success stays false unless the API reported ok, and
        /// Message is set on every path.
        /// </summary>
        public class BidwordResult
        {
            public bool Success { get; set; }

            public string Message { get; set; } = string.Empty;

            public int AddedCount { get; set; }

            public List<AddedKeyword> AddedKeywords { get; set; } = new List<AddedKeyword>();
        }

        /// <summary>
        /// One entry from the response's data.list, carrying the server-assigned BidwordId.
        /// </summary>
        public class AddedKeyword
        {
            public long CampaignId { get; set; }

            public long AdgroupId { get; set; }

            public long BidwordId { get; set; }

            public string Word { get; set; } = string.Empty;
        }
    }
}
