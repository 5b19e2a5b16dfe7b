/*
 * Requests keyword suggestions for one product and campaign by sending a POST from inside an
 * embedded Chromium browser, so the call runs in that page's context. GetKeywordsAsync reads the
 * account's CSRF token from GlobalTokenService and maps a KeywordType to its query scene string.
 * It then sends a single request and parses the JSON reply into KeywordData records held in a
 * KeywordFetchResult. GetAllKeywordsAsync calls it once per type in a fixed order, with a short
 * pause between calls, and returns the five results keyed by type. Failures are reported through
 * each result's Message rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using CefSharp;
using CefSharp.Wpf;
using PelneFen.Utils;

namespace PelneFen.Services
{
    /// <summary>
    /// 关键词推荐服务 - 通过淘宝联盟API获取关键词推荐数据
    /// </summary>
    public class KeywordSuggestService
    {
        /// <summary>
        /// Base endpoint; GetKeywordsAsync appends csrfId, bizCode and, when present, traceId as
        /// query parameters.
        /// </summary>
        private const string ApiUrl = "https://one.alimama.com/bidword/suggest/kr/list.json";

        /// <summary>
        /// 推荐类型枚举
        /// </summary>
        public enum KeywordType
        {
            /// <summary>
            /// These wire names match the strings produced by the switch in GetKeywordsAsync, which
            /// does the actual mapping; a new member needs a case there, or it falls back to the
            /// overall scene.
            /// </summary>
            [JsonPropertyName("kr_new_overall")]
            Overall,    // 综合推荐词

            [JsonPropertyName("kr_new_flow")]
            Flow,       // 店铺专有词

            [JsonPropertyName("kr_new_category")]
            Category,   // 类目精准词

            [JsonPropertyName("kr_new_industry")]
            Industry,   // 行业热门词

            [JsonPropertyName("kr_new_mta")]
            Mta         // 趋势机会词
        }

        /// <summary>
        /// 关键词获取结果
        /// </summary>
        public class KeywordFetchResult
        {
            /// <summary>
            /// Set once info.ok is true, even when data or list is absent and Keywords stays empty.
            /// </summary>
            public bool Success { get; set; }
            public List<KeywordData> Keywords { get; set; } = new();
            /// <summary>
            /// Copied from the reply's count field, so it can differ from Keywords.Count because
            /// entries with an empty word, or that fail to deserialize, are dropped.
            /// </summary>
            public int TotalCount { get; set; }
            public string Message { get; set; } = string.Empty;
        }

        /// <summary>
        /// 关键词数据
        /// </summary>
        public class KeywordData
        {
            /// <summary>
            /// Defaults to empty; GetKeywordsAsync discards records whose word is still empty after
            /// deserialization.
            /// </summary>
            [JsonPropertyName("word")]
            public string Word { get; set; } = string.Empty;

            /// <summary>
            /// When omitted from the reply, non-nullable numbers such as this one,
            /// CompetitionIndex, RelevanceType and MatchScope read as 0, while the nullable ones
            /// stay null. A JSON null in a non-nullable field makes that keyword fail to
            /// deserialize, and it is skipped.
            /// </summary>
            [JsonPropertyName("searchIndex")]
            public long SearchIndex { get; set; }

            [JsonPropertyName("clickIndex")]
            public double? ClickIndex { get; set; }

            [JsonPropertyName("impressionIndex")]
            public double? ImpressionIndex { get; set; }

            [JsonPropertyName("competitionIndex")]
            public double CompetitionIndex { get; set; }

            [JsonPropertyName("marketAverageBid")]
            public double? MarketAverageBid { get; set; }

            [JsonPropertyName("marketClickRate")]
            public double? MarketClickRate { get; set; }

            [JsonPropertyName("marketClickConversionRate")]
            public double? MarketClickConversionRate { get; set; }

            [JsonPropertyName("reasonTagList")]
            public List<ReasonTag>? ReasonTagList { get; set; }

            [JsonPropertyName("trendIndex")]
            public double? TrendIndex { get; set; }

            [JsonPropertyName("bidPrice")]
            public double? BidPrice { get; set; }

            [JsonPropertyName("predictClick")]
            public double? PredictClick { get; set; }

            /// <summary>
            /// Typed as a string, unlike the index fields, so a numeric value in the reply would
            /// make that keyword fail to deserialize.
            /// </summary>
            [JsonPropertyName("impression")]
            public string? Impression { get; set; }

            [JsonPropertyName("relevanceType")]
            public int RelevanceType { get; set; }

            [JsonPropertyName("matchScope")]
            public int MatchScope { get; set; }
        }

        /// <summary>
        /// 推荐理由标签
        /// </summary>
        public class ReasonTag
        {
            [JsonPropertyName("code")]
            public string? Code { get; set; }

            [JsonPropertyName("name")]
            public string? Name { get; set; }

            [JsonPropertyName("type")]
            public string? Type { get; set; }

            [JsonPropertyName("tips")]
            public string? Tips { get; set; }

            [JsonPropertyName("color")]
            public string? Color { get; set; }

            [JsonPropertyName("bizCode")]
            public string? BizCode { get; set; }

            [JsonPropertyName("iconType")]
            public string? IconType { get; set; }

            [JsonPropertyName("icon")]
            public string? Icon { get; set; }

            [JsonPropertyName("tipWidth")]
            public string? TipWidth { get; set; }

            /// <summary>
            /// Kept as a raw string, so an object or array here would make the keyword fail to
            /// deserialize.
            /// </summary>
            [JsonPropertyName("properties")]
            public string? Properties { get; set; }
        }

        /// <summary>
        /// 获取关键词推荐
        /// </summary>
        /// <param name="accountId">账户ID</param>
        /// <param name="browser">浏览器控件</param>
        /// <param name="materialId">商品ID</param>
        /// <param name="campaignId">计划ID</param>
        /// <param name="keywordType">推荐类型</param>
        /// <param name="progress">进度回调</param>
        /// <returns>获取结果</returns>
        public async Task<KeywordFetchResult> GetKeywordsAsync(
            string accountId,
            ChromiumWebBrowser browser,
            long materialId,
            string campaignId,
            KeywordType keywordType,
            IProgress<string>? progress = null)
        {
            // Returned on every path, with Success false unless the reply is accepted; exceptions,
            // including invalid JSON, are turned into the message in the final catch.
            var result = new KeywordFetchResult();

            try
            {
                // 获取本地存储的 token
                var tokenInfo = GlobalTokenService.Instance.GetToken(accountId);
                // The CSRF id is required for both the query string and the body; the trace id is
                // optional.
                if (tokenInfo == null || string.IsNullOrEmpty(tokenInfo.CsrfId))
                {
                    result.Message = "未获取到登录凭证";
                    return result;
                }

                // The switch below turns the enum into the scene string; its default arm only
                // applies to integer values cast outside the five named members.
                progress?.Report($"正在获取关键词推荐...");

                // 获取推荐类型字符串
                var queryScene = keywordType switch
                {
                    KeywordType.Overall => "kr_new_overall",
                    KeywordType.Flow => "kr_new_flow",
                    KeywordType.Category => "kr_new_category",
                    KeywordType.Industry => "kr_new_industry",
                    KeywordType.Mta => "kr_new_mta",
                    _ => "kr_new_overall"
                };

                // 构建请求体 - 按原始格式
                var requestBody = JsonSerializer.Serialize(new
                {
                    bizCode = "onebpSearch",
                    queryScene = queryScene,
                    materialId = materialId,
                    campaignId = campaignId,
                    csrfId = tokenInfo.CsrfId,
                    _loginPointId = tokenInfo.LoginPointId
                });

                // 构建请求URL（包含 csrfId 参数）
                var traceIdParam = !string.IsNullOrEmpty(tokenInfo.TraceId) ? $"&traceId={Uri.EscapeDataString(tokenInfo.TraceId)}" : "";
                // traceIdParam is empty when the token has no trace id, leaving only csrfId and
                // bizCode in the query.
                var url = $"{ApiUrl}?csrfId={Uri.EscapeDataString(tokenInfo.CsrfId)}&bizCode=onebpSearch{traceIdParam}";

                // 使用 XHR 方式发起请求
                var script = $@"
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
        xhr.send('{SecurityHelper.SafeJavaScriptEscape(requestBody)}');
    }});
}})();
";

                // The script resolves its Promise from both onload and onerror, so transport
                // errors come back as a JSON string with an error field; that object has no info
                // property and ends in the format-error branch below. The URL is inserted directly
                // into a single-quoted literal, while the body first passes through
                // SecurityHelper.SafeJavaScriptEscape.
                var jsResult = await browser.EvaluateScriptAsync(script);

                // A failed evaluation ends the call with a fixed message; the script's own error
                // text is not kept.
                if (!jsResult.Success || jsResult.Result == null)
                {
                    result.Message = $"API请求失败";
                    return result;
                }

                var responseText = jsResult.Result.ToString();
                if (string.IsNullOrEmpty(responseText))
                {
                    result.Message = "响应为空";
                    return result;
                }

                // 解析响应
                using var doc = JsonDocument.Parse(responseText);
                // The document is disposed when the try block exits; parse errors are not caught
                // locally and reach the final catch.
                var root = doc.RootElement;

                // Requiring info to be an object lets the failure branch call TryGetProperty on it
                // without throwing.
                if (root.TryGetProperty("info", out var info) && info.ValueKind == JsonValueKind.Object)
                {
                    if (info.TryGetProperty("ok", out var okElement) && okElement.ValueKind == JsonValueKind.True)
                    {
                        // 解析关键词列表
                        if (root.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Object)
                        {
                            // 获取总数
                            if (data.TryGetProperty("count", out var countElement))
                            {
                                // GetInt32 throws on a non-integer count, ending the call through
                                // the outer catch.
                                result.TotalCount = countElement.GetInt32();
                            }

                            // 解析关键词列表
                            if (data.TryGetProperty("list", out var list) && list.ValueKind == JsonValueKind.Array)
                            {
                                var options = new JsonSerializerOptions
                                {
                                    PropertyNameCaseInsensitive = true
                                };

                                // Each element is deserialized inside its own try, so a bad entry
                                // is skipped without losing the rest.
                                foreach (var keyword in list.EnumerateArray())
                                {
                                    try
                                    {
                                        var keywordData = JsonSerializer.Deserialize<KeywordData>(keyword.GetRawText(), options);
                                        // Entries that deserialize but carry no word are dropped,
                                        // along with nulls.
                                        if (keywordData != null && !string.IsNullOrEmpty(keywordData.Word))
                                        {
                                            result.Keywords.Add(keywordData);
                                        }
                                    }
                                    catch
                                    {
                                        // 忽略解析错误，继续处理下一个
                                    }
                                }
                            }
                        }

                        // Set after the optional data checks, so an ok reply with no list still
                        // counts as success, with zero keywords.
                        result.Success = true;
                        result.Message = $"获取成功，共 {result.Keywords.Count} 个关键词";
                        progress?.Report(result.Message);
                    }
                    else
                    {
                        // API返回失败
                        if (info.TryGetProperty("message", out var msgElement))
                        {
                            // GetString throws if message is neither a string nor null, and the
                            // outer catch then reports it; a JSON null gives the fallback text.
                            result.Message = msgElement.GetString() ?? "未知错误";
                        }
                        else
                        {
                            result.Message = "API返回失败";
                        }
                    }
                }
                else
                {
                    // Reached when info is missing or not an object, including the error object
                    // produced by the script's onerror handler.
                    result.Message = "响应格式错误";
                }
            }
            catch (Exception ex)
            {
                result.Message = $"获取关键词失败: {ex.Message}";
            }

            return result;
        }

        /// <summary>
        /// 一次性获取所有类型的关键词推荐
        /// </summary>
        public async Task<Dictionary<KeywordType, KeywordFetchResult>> GetAllKeywordsAsync(
            string accountId,
            ChromiumWebBrowser browser,
            long materialId,
            string campaignId,
            IProgress<string>? progress = null)
        {
            // Every type in the list gets an entry, even when its call failed, because
            // GetKeywordsAsync reports failures in its result.
            var results = new Dictionary<KeywordType, KeywordFetchResult>();

            // Calls are made one at a time in this order, which also decides which call is last
            // and so skips the pause.
            var types = new[]
            {
                KeywordType.Overall,
                KeywordType.Flow,
                KeywordType.Category,
                KeywordType.Industry,
                KeywordType.Mta
            };

            // Labels for progress messages; each entry in types needs a key here, or the indexer
            // throws KeyNotFoundException before that type is fetched.
            var typeNames = new Dictionary<KeywordType, string>
            {
                [KeywordType.Overall] = "综合推荐词",
                [KeywordType.Flow] = "店铺专有词",
                [KeywordType.Category] = "类目精准词",
                [KeywordType.Industry] = "行业热门词",
                [KeywordType.Mta] = "趋势机会词"
            };

            foreach (var type in types)
            {
                progress?.Report($"正在获取{typeNames[type]}...");
                // The same progress sink is passed down, so each type also produces the inner
                // start and result messages after its label.
                var result = await GetKeywordsAsync(accountId, browser, materialId, campaignId, type, progress);
                results[type] = result;

                // 请求间延迟，避免请求过快
                if (type != types.Last())
                {
                    // types.Last() is Mta, so the pause is skipped only after that call, which
                    // relies on the array holding no second copy of its last member. Five types
                    // give four pauses of 500 ms. No cancellation token is taken, so the sequence
                    // cannot be stopped from here.
                    await Task.Delay(500);
                }
            }

            return results;
        }

    }
}
