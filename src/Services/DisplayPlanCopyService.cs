/*
 * Copies an existing display campaign by sending a JSON POST from inside an embedded Chromium
 * page, so the request goes out with that page's credentials, and turns the JSON reply into a
 * CopyResult. CopyPlanAsync builds the body and URL, ExecutePostRequestAsync wraps them in an
 * XMLHttpRequest script run through EvaluateScriptAsync, and EscapeJsonForJs fits the body into a
 * single-quoted JavaScript literal. The batch types only hold counts and per-item failure details
 * for callers that copy several campaigns.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using CefSharp.Wpf;
using CefSharp;

namespace PelneFen.Services;

/// <summary>
/// 展示推广计划复制服务
/// 使用阿里妈妈内置复制接口实现真正的计划复制功能
/// </summary>
public class DisplayPlanCopyService
{
    private const string CopyApiUrl = "https://one.alimama.com/solution/copy.json";

    /// <summary>
    /// 复制计划结果
    /// </summary>
    public class CopyResult
    {
        public bool Success { get; set; }
        public long? NewCampaignId { get; set; }
        public string Message { get; set; } = string.Empty;
    }

    /// <summary>
    /// 使用阿里妈妈内置复制接口复制计划
    /// </summary>
    /// <param name="browser">浏览器实例</param>
    /// <param name="copyCampaignId">要复制的计划ID</param>
    /// <param name="newCampaignName">新计划名称</param>
    /// <param name="campaignGroupId">计划组ID（-1表示创建新的计划组）</param>
    /// <param name="campaignGroupName">计划组名称</param>
    /// <param name="csrfId">CSRF Token</param>
    /// <param name="loginPointId">登录水印ID</param>
    /// <returns>复制结果</returns>
    public async Task<CopyResult> CopyPlanAsync(
        ChromiumWebBrowser browser,
        long copyCampaignId,
        string newCampaignName,
        long campaignGroupId,
        string campaignGroupName,
        string csrfId,
        string loginPointId)
    {
        // Success starts false and NewCampaignId null, so every early return below reports a
        // failure.
        var result = new CopyResult();

        try
        {
            // 构建请求体
            var requestBody = new
            {
                bizCode = "onebpDisplay",
                copyCampaignId = copyCampaignId,
                campaignName = newCampaignName,
                campaignGroupName = campaignGroupName,
                campaignGroupId = campaignGroupId,
                startTime = DateTime.Today.ToString("yyyy-MM-dd"),
                isEnableSchedule = true,
                csrfId = csrfId,
                loginPointId = loginPointId
            };

            // Default serializer options keep the anonymous type's property names as written, so
            // the server receives exactly these camelCase keys.
            var jsonBody = JsonSerializer.Serialize(requestBody);
            // The CSRF token is sent twice, in the escaped query string and in the body.
            var apiUrl = $"{CopyApiUrl}?csrfId={Uri.EscapeDataString(csrfId)}&bizCode=onebpDisplay";

            // 执行API调用
            var response = await ExecutePostRequestAsync(browser, apiUrl, jsonBody);

            // Null covers every failure inside ExecutePostRequestAsync: a script error, an
            // unsuccessful evaluation or an exception.
            if (string.IsNullOrEmpty(response))
            {
                result.Message = "API请求返回空响应";
                return result;
            }

            using var doc = JsonDocument.Parse(response);
            var root = doc.RootElement;

            // A network-error reply from the script looks like {"error":"Network error"}, which
            // has no info object and so ends at the format-error branch.
            if (root.TryGetProperty("info", out var info) && info.ValueKind == JsonValueKind.Object)
            {
                if (info.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
                {
                    result.Success = true;
                    
                    // 尝试提取新计划ID
                    if (info.TryGetProperty("message", out var msgProp) && msgProp.ValueKind == JsonValueKind.String)
                    {
                        var msgStr = msgProp.GetString();
                        // The new campaign ID is read only from a message string that parses as a
                        // long; any other message leaves NewCampaignId null.
                        if (long.TryParse(msgStr, out var newId))
                        {
                            result.NewCampaignId = newId;
                        }
                    }
                    
                    // When no ID was parsed, the text ends right after the colon, yet Success
                    // stays true.
                    result.Message = $"复制成功，新计划ID: {result.NewCampaignId}";
                }
                else
                {
                    // 提取错误信息
                    if (info.TryGetProperty("message", out var msg))
                    {
                        // GetString throws if message is a number or an object; the outer catch
                        // then turns that into the failure message.
                        result.Message = msg.GetString() ?? "服务器返回失败状态";
                    }
                    else if (info.TryGetProperty("errorCode", out var errorCode))
                    {
                        result.Message = $"错误代码: {errorCode.GetString()}";
                    }
                    else
                    {
                        result.Message = "服务器返回失败状态";
                    }
                }
            }
            else
            {
                result.Message = "API响应格式异常";
            }
        }
        catch (Exception ex)
        {
            // Parse errors and exceptions from the checks above all end here, so callers get a
            // CopyResult rather than an exception.
            result.Message = $"复制失败: {ex.Message}";
        }

        return result;
    }

    /// <summary>
    /// 使用 EvaluateScriptAsync 执行 POST 请求（CefSharp 兼容方式）
    /// </summary>
    private async Task<string?> ExecutePostRequestAsync(ChromiumWebBrowser browser, string url, string requestBody)
    {
        try
        {
            // 在页面上下文中使用 XMLHttpRequest 发起请求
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
            // The script resolves on both load and error and never rejects, so any reply text,
            // whatever its HTTP status, becomes evalResult.Result.
            var evalResult = await browser.EvaluateScriptAsync(script);
            if (evalResult.Success && evalResult.Result != null)
            {
                return evalResult.Result.ToString();
            }

            return null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// 转义 JSON 字符串用于 JavaScript 字符串字面量
    /// </summary>
    private static string EscapeJsonForJs(string json)
    {
        // Backslashes are doubled first so that the backslashes added for quotes and line breaks
        // are not doubled again; for example {"a":"x'y"} becomes {"a":"x\'y"}.
        return json.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\r", "\\r").Replace("\n", "\\n");
    }

    /// <summary>
    /// 批量复制计划结果
    /// </summary>
    public class BatchCopyResult
    {
        public int SuccessCount { get; set; }
        public int FailCount { get; set; }
        /// <summary>
        /// With no failures this is true even when SuccessCount is also zero, as for an empty
        /// batch.
        /// </summary>
        public bool AllSuccess => FailCount == 0;
        public List<FailedCopyInfo> FailedItems { get; set; } = new();
    }

    /// <summary>
    /// 失败的复制信息
    /// </summary>
    public class FailedCopyInfo
    {
        /// <summary>
        /// Each failed item records the source campaign plus the name and group it was meant to be
        /// copied into, so callers can report or retry it.
        /// </summary>
        public long OriginalCampaignId { get; set; }
        public string OriginalCampaignName { get; set; } = string.Empty;
        public string NewCampaignName { get; set; } = string.Empty;
        public long TargetCampaignGroupId { get; set; }
        public string TargetCampaignGroupName { get; set; } = string.Empty;
        /// <summary>
        /// Reason holds the failure text, such as a CopyResult.Message.
        /// </summary>
        public string Reason { get; set; } = string.Empty;
    }
}
