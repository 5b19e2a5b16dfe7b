/*
 * Fetches one shop's real-time promotion report and its account balance by running XMLHttpRequests
 * inside an embedded Chromium browser, so the requests go out with that browser's cookies, then
 * merges both into one OverviewData. GetOverviewAsync looks up the shop's csrfId and loginPointId
 * in GlobalTokenService, starts the report POST and the balance GET concurrently, and attaches the
 * balance to the parsed report. Each request is a JavaScript snippet that wraps the XHR in a
 * Promise and is run through EvaluateScriptAsync, and the response text comes back as a string.
 * Request and parse failures become null for the report or 0 for the balance instead of
 * exceptions, with progress appended to data_debug.log in the application directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using CefSharp;
using CefSharp.Wpf;
using PelneFen.Models;

namespace PelneFen.Services
{
    /// <summary>
    /// 概览API服务 - 从店铺token提交获取实时数据（获取商家推广实时数据）
    /// </summary>
    public class OverviewApiService
    {
        #region API端点配置
        
        /// <summary>
        /// Report query endpoint; GetReportDataAsync appends the escaped csrfId and a fixed bizCode
        /// as the query string.
        /// </summary>
        private const string ApiUrl = "https://one.alimama.com/report/query.json";
        /// <summary>
        /// Balance endpoint, queried by GET with csrfId, bizCode, isMini and loginPointId in the
        /// query string.
        /// </summary>
        private const string BalanceApiUrl = "https://stlacct.alimama.com/settleAccount/recharge/searchBalance.json";
        
        #endregion

        /// <summary>
        /// 获取店铺实时概览数据 - 通过店铺token提交到API获取
        /// </summary>
        /// <param name="accountId">店铺ID</param>
        /// <param name="browser">浏览器实例（用于执行请求）</param>
        /// <param name="date">查询日期</param>
        /// <returns>概览数据，失败返回null</returns>
        public async Task<OverviewData?> GetOverviewAsync(string accountId, ChromiumWebBrowser browser, DateTime? date = null)
        {
            // Relative to the application base directory, not the working directory; every call
            // appends to the same file.
            var logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data_debug.log");
            File.AppendAllText(logPath, $"[{DateTime.Now:HH:mm:ss}] [OverviewApi] 开始获取概览数据: {accountId}\n");

            try
            {
                // 1. 从全局Token服务获取店铺Token
                var tokenInfo = GlobalTokenService.Instance.GetToken(accountId);
                // A missing token or an empty CsrfId ends the call before any browser request is
                // made.
                if (tokenInfo == null || string.IsNullOrEmpty(tokenInfo.CsrfId))
                {
                    File.AppendAllText(logPath, $"[{DateTime.Now:HH:mm:ss}] [OverviewApi] 未获取到Token\n");
                    return null;
                }

                var csrfId = tokenInfo.CsrfId;
                var loginPointId = tokenInfo.LoginPointId;
                // Defaults to today in local time, and is sent as both start and end of the range,
                // so the report covers exactly one day.
                var queryDate = (date ?? DateTime.Today).ToString("yyyy-MM-dd");

                // 2. 并发获取报表数据和余额
                var reportTask = GetReportDataAsync(browser, csrfId, loginPointId, queryDate);
                // Both tasks are started before either is awaited, so the two requests run in the
                // same browser at the same time.
                var balanceTask = GetBalanceAsync(browser, csrfId, loginPointId);
                
                // Both helpers catch their own exceptions, so WhenAll normally completes without
                // throwing.
                await Task.WhenAll(reportTask, balanceTask);
                
                // The tasks are already finished here, so these awaits only read their results.
                var reportData = await reportTask;
                var balance = await balanceTask;

                // The balance is discarded when the report fails, because the balance has no
                // object of its own to travel in.
                if (reportData == null)
                {
                    File.AppendAllText(logPath, $"[{DateTime.Now:HH:mm:ss}] [OverviewApi] 概览数据获取失败\n");
                    return null;
                }

                // 3. 设置余额
                reportData.AccountBalance = balance;
                
                File.AppendAllText(logPath, $"[{DateTime.Now:HH:mm:ss}] [OverviewApi] 解析成功: Impressions={reportData.Impressions}, Clicks={reportData.Clicks}, Cost={reportData.Cost}, Balance={reportData.AccountBalance}\n");
                
                return reportData;
            }
            catch (Exception ex)
            {
                // Covers the token lookup and anything that escapes the helpers.
                File.AppendAllText(logPath, $"[{DateTime.Now:HH:mm:ss}] [OverviewApi] 异常: {ex.Message}\n");
                return null;
            }
        }

        // ══════════════════════════════════════════════════════════════════
        // 私有方法
        // ══════════════════════════════════════════════════════════════════

        /// <summary>
        /// 获取报表数据（直接请求模式）
        /// </summary>
        private async Task<OverviewData?> GetReportDataAsync(
            ChromiumWebBrowser browser,
            string csrfId,
            string loginPointId,
            string queryDate)
        {
            try
            {
                // 构建请求体
                var requestBody = new
                {
                    type = "universalBP",
                    view = "home",
                    isInit = true,
                    metrics = "sum",
                    getTotalSum = false,
                    isRealTime = true,
                    startTime = queryDate,
                    endTime = queryDate,
                    needTags = new[] { 
                        "adPv", "click", "charge", "ctr", "ecpc",
                        "alipayInshopAmt", "alipayInshopNum", "cvr",
                        "cartInshopNum", "itemColInshopNum", "shopColDirNum", "colNum", "itemColInshopCost"
                    },
                    totalCostType = "zhai",
                    csrfId = csrfId,
                    loginPointId = loginPointId
                };

                // No naming policy is set, so the anonymous object's property names are sent
                // exactly as written; needTags picks the metrics that ApiDataItem reads back, and
                // csrfId travels both in the body and in the query string.
                var requestBodyJson = JsonSerializer.Serialize(requestBody);
                var apiUrlWithParams = $"{ApiUrl}?csrfId={Uri.EscapeDataString(csrfId)}&bizCode=universalBP";

                // 添加请求头并执行
                var response = await ExecutePostRequestAsync(browser, apiUrlWithParams, requestBodyJson);
                
                // Null comes from a script failure, and empty comes from an empty response body;
                // both end the report.
                if (string.IsNullOrEmpty(response))
                {
                    return null;
                }

                // 解析响应
                var responseData = JsonSerializer.Deserialize<ApiResponseBody>(response, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });

                // An info block with ok false is a server-reported failure. A missing info block
                // is tolerated, so the script's own error JSON, such as a network error, gets past
                // this check and is stopped at the next one because it has no data list.
                if (responseData?.Info != null && !responseData.Info.Ok)
                {
                    return null;
                }

                if (responseData?.Data?.List == null || responseData.Data.List.Count == 0)
                {
                    return null;
                }

                // Only the first row is read; any further rows are ignored.
                var item = responseData.Data.List[0];

                // Ctr and Cvr arrive as fractions and become percentages rounded to two places,
                // e.g. 0.03456 → 3.456 → 3.46. FavoriteCount adds three collect counters, e.g. 5 +
                // 2 + 1 = 8. ROI is sales divided by charge, e.g. 1500 / 300 = 5.00, and it is 0
                // when charge is 0 to avoid division by zero. ROI is set before
                // CalculateDerivedFields runs.
                var overviewData = new OverviewData
                {
                    DataSource = "API",
                    Impressions = item.AdPv,
                    Clicks = item.Click,
                    Cost = item.Charge,
                    Ctr = Math.Round(item.Ctr * 100, 2),  // 百分比
                    PromotionSales = item.AlipayInshopAmt,
                    TransactionCount = item.AlipayInshopNum,
                    ConversionRate = Math.Round(item.Cvr * 100, 2),  // 百分比
                    CartCount = item.CartInshopNum,
                    FavoriteCount = item.ItemColInshopNum + item.ShopColDirNum + item.ColNum
                };

                // ★ 计算ROI
                overviewData.ROI = item.Charge > 0
                    ? Math.Round(item.AlipayInshopAmt / item.Charge, 2)
                    : 0;

                // ★ 统一计算所有微调指标
                overviewData.CalculateDerivedFields();

                return overviewData;
            }
            catch
            {
                // Also catches JSON parse failures, for example an HTML page instead of JSON, or a
                // fractional number in an integer field.
                return null;
            }
        }

        /// <summary>
        /// 获取账户余额
        /// </summary>
        public async Task<decimal> GetBalanceAsync(ChromiumWebBrowser browser, string csrfId, string loginPointId)
        {
            // Public, so it can also be called on its own with tokens the caller already holds.
            var logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data_debug.log");
            
            try
            {
                var balanceUrl = $"{BalanceApiUrl}?csrfId={Uri.EscapeDataString(csrfId)}&bizCode=universalBP&isMini=false&loginPointId={Uri.EscapeDataString(loginPointId)}";
                // Logs only the base URL, so the token values in the query string stay out of the
                // log.
                File.AppendAllText(logPath, $"[{DateTime.Now:HH:mm:ss}] [OverviewApi] 获取余额URL: {BalanceApiUrl}\n");

                // 执行GET请求获取余额
                var response = await ExecuteGetRequestAsync(browser, balanceUrl);

                if (string.IsNullOrEmpty(response))
                {
                    File.AppendAllText(logPath, $"[{DateTime.Now:HH:mm:ss}] [OverviewApi] 余额API返回空响应\n");
                    return 0m;
                }

                // The full raw response is written to the log before parsing.
                File.AppendAllText(logPath, $"[{DateTime.Now:HH:mm:ss}] [OverviewApi] 余额响应: {response}\n");

                var balanceResponse = JsonSerializer.Deserialize<BalanceApiResponse>(response, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });

                // As with the report, a missing info block is tolerated and only an explicit ok
                // false counts as an error.
                if (balanceResponse?.Info != null && !balanceResponse.Info.Ok)
                {
                    File.AppendAllText(logPath, $"[{DateTime.Now:HH:mm:ss}] [OverviewApi] 余额API错误\n");
                    return 0m;
                }

                // Dividing the long cent value by 100m gives an exact two-place amount, e.g.
                // 123456 → 1234.56. Missing data falls through to 0, which looks the same as a
                // real zero balance.
                if (balanceResponse?.Data != null)
                {
                    // 余额单位是"分"，需除以100转换为"元"
                    var balance = balanceResponse.Data.Balance / 100m;
                    File.AppendAllText(logPath, $"[{DateTime.Now:HH:mm:ss}] [OverviewApi] 余额: {balance}元\n");
                    return balance;
                }

                return 0m;
            }
            catch (Exception ex)
            {
                File.AppendAllText(logPath, $"[{DateTime.Now:HH:mm:ss}] [OverviewApi] 获取余额异常: {ex.Message}\n");
                return 0m;
            }
        }

        /// <summary>
        /// 在浏览器上下文中执行POST请求
        /// </summary>
        private async Task<string?> ExecutePostRequestAsync(
            ChromiumWebBrowser browser,
            string url,
            string requestBody)
        {
            // The script is an immediately invoked function that returns a Promise, and its
            // resolved value becomes the evaluation result. Both onload and onerror resolve and
            // never reject, so HTTP error pages come back as ordinary text and a network failure
            // comes back as an error JSON string. withCredentials sends the browser's cookies, and
            // Referer is taken from whatever page the browser currently shows. The URL is inlined
            // inside single quotes, and the body goes through EscapeJsonForJs first.
            try
            {
                // 使用XMLHttpRequest执行请求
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
            resolve(JSON.stringify({{ error: 'Network error' }}));
        }};
        xhr.send('{EscapeJsonForJs(requestBody)}');
    }});
}})();
";

                // A script error gives Success false, which is reported as null rather than
                // thrown.
                var result = await browser.EvaluateScriptAsync(script);
                
                if (result.Success && result.Result != null)
                {
                    return result.Result.ToString();
                }

                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// 在浏览器上下文中执行GET请求
        /// </summary>
        private async Task<string?> ExecuteGetRequestAsync(
            ChromiumWebBrowser browser,
            string url)
        {
            // Same Promise pattern as the POST helper, but without a body or Content-Type; the
            // URL's query values were escaped by the caller.
            try
            {
                var script = $@"
(function() {{
    return new Promise(function(resolve, reject) {{
        var xhr = new XMLHttpRequest();
        xhr.open('GET', '{url}', true);
        xhr.setRequestHeader('Accept', 'application/json');
        xhr.setRequestHeader('Referer', window.location.href);
        xhr.withCredentials = true;
        xhr.onload = function() {{
            try {{
                resolve(xhr.responseText);
            }} catch(e) {{
                resolve(JSON.stringify({{ error: e.message }}));
            }}
        }};
        xhr.onerror = function() {{
            resolve(JSON.stringify({{ error: 'Network error' }}));
        }};
        xhr.send();
    }});
}})();
";

                var result = await browser.EvaluateScriptAsync(script);
                
                if (result.Success && result.Result != null)
                {
                    return result.Result.ToString();
                }

                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Makes a JSON string fit inside a single-quoted JavaScript literal. Backslashes are
        /// replaced first, so the backslashes added for quotes and line breaks are not doubled
        /// again, e.g. it's → it\'s and a\b → a\\b.
        /// </summary>
        private static string EscapeJsonForJs(string json)
        {
            return json
                .Replace("\\", "\\\\")
                .Replace("'", "\\'")
                .Replace("\r", "\\r")
                .Replace("\n", "\\n");
        }

        #region API响应模型

        /// <summary>
        /// Response envelope shared in shape with BalanceApiResponse: a data payload plus an info
        /// status block.
        /// </summary>
        private class ApiResponseBody
        {
            [JsonPropertyName("data")]
            public ApiData? Data { get; set; }

            [JsonPropertyName("info")]
            public ApiInfo? Info { get; set; }
        }

        private class ApiData
        {
            [JsonPropertyName("list")]
            public List<ApiDataItem>? List { get; set; }
        }

        /// <summary>
        /// One report row. Fields absent from the JSON stay 0, so unrequested metrics read as zero
        /// rather than failing.
        /// </summary>
        private class ApiDataItem
        {
            [JsonPropertyName("adPv")]
            public long AdPv { get; set; }

            [JsonPropertyName("click")]
            public int Click { get; set; }

            [JsonPropertyName("charge")]
            public decimal Charge { get; set; }

            [JsonPropertyName("ctr")]
            public decimal Ctr { get; set; }

            [JsonPropertyName("ecpc")]
            public decimal Ecpc { get; set; }

            [JsonPropertyName("alipayInshopAmt")]
            public decimal AlipayInshopAmt { get; set; }

            [JsonPropertyName("alipayInshopNum")]
            public int AlipayInshopNum { get; set; }

            [JsonPropertyName("cvr")]
            public decimal Cvr { get; set; }

            [JsonPropertyName("cartInshopNum")]
            public int CartInshopNum { get; set; }

            [JsonPropertyName("cartDirNum")]
            public int CartDirNum { get; set; }

            [JsonPropertyName("cartIndirNum")]
            public int CartIndirNum { get; set; }

            [JsonPropertyName("itemColInshopNum")]
            public int ItemColInshopNum { get; set; }

            [JsonPropertyName("shopColDirNum")]
            public int ShopColDirNum { get; set; }

            [JsonPropertyName("colNum")]
            public int ColNum { get; set; }

            [JsonPropertyName("itemColInshopCost")]
            public decimal ItemColInshopCost { get; set; }

            [JsonPropertyName("memberId")]
            public long MemberId { get; set; }
        }

        /// <summary>
        /// Status block used by both endpoints. If an info object arrives without ok, Ok stays
        /// false and the caller treats the response as a failure.
        /// </summary>
        private class ApiInfo
        {
            [JsonPropertyName("ok")]
            public bool Ok { get; set; }

            [JsonPropertyName("message")]
            public string? Message { get; set; }

            [JsonPropertyName("errorCode")]
            public string? ErrorCode { get; set; }
        }

        private class BalanceApiResponse
        {
            [JsonPropertyName("data")]
            public BalanceData? Data { get; set; }

            [JsonPropertyName("info")]
            public ApiInfo? Info { get; set; }
        }

        /// <summary>
        /// Balance in cents (fen) as a whole number; GetBalanceAsync converts it to yuan.
        /// </summary>
        private class BalanceData
        {
            [JsonPropertyName("balance")]
            public long Balance { get; set; }
        }

        #endregion
    }
}
