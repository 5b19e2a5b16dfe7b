/*
 * Calls the campaign-group list and add endpoints through a logged-in embedded Chromium browser
 * and keeps per-account JSON copies of fetched groups. Each request first reads the account's
 * csrfId and loginPointId from GlobalTokenService. It then runs an XMLHttpRequest inside the page
 * through ExecutePostRequestAsync, so the browser's cookies are sent, and parses the returned
 * text. Failures come back as result objects with Success false and a message rather than as
 * exceptions. SaveToCache and LoadFromCache keep one file per bizCode in a campaignGroups folder
 * under the account's browser cache path.
 */
using System.Text.Json;
using CefSharp;
using PelneFen.Models;

namespace PelneFen.Services;

public class CampaignGroupApiService
{
    private const string ApiUrl = "https://one.alimama.com/campaignGroup/findList.json";
    private const string AddApiUrl = "https://one.alimama.com/campaignGroup/add.json";
    
    /// <summary>
    /// Fetching maps unknown values to universalBP, while CreateCampaignGroupAsync maps everything
    /// except OnebpDisplay to onebpSearch.
    /// </summary>
    public enum BizCodeType
    {
        OnebpDisplay,
        OnebpSearch,
        UniversalBP
    }
    
    public async Task<CampaignGroupFetchResult> GetCampaignGroupsAsync(
        string accountId,
        CefSharp.Wpf.ChromiumWebBrowser browser,
        BizCodeType bizCodeType)
    {
        var bizCode = bizCodeType switch
        {
            BizCodeType.OnebpDisplay => "onebpDisplay",
            BizCodeType.OnebpSearch => "onebpSearch", 
            BizCodeType.UniversalBP => "universalBP",
            _ => "universalBP"
        };

        var result = new CampaignGroupFetchResult
        {
            BizCode = bizCode
        };

        try
        {
            var shopToken = GlobalTokenService.Instance.GetToken(accountId);
            // Without a token or csrfId, no request is sent and the result returns with Success
            // false.
            if (shopToken == null || string.IsNullOrEmpty(shopToken.CsrfId))
            {
                result.Message = "未获取到登录凭证，请确保已在无界浏览中打开阿里妈妈页面";
                return result;
            }
            
            var csrfId = shopToken.CsrfId;
            var loginPointId = shopToken.LoginPointId;

            // Property names become the JSON keys as written, giving
            // {"bizCode":"universalBP","csrfId":...,"loginPointId":...}. csrfId is also sent in
            // the query string.
            var requestBody = JsonSerializer.Serialize(new { bizCode, csrfId, loginPointId });
            
            var apiUrl = $"{ApiUrl}?csrfId={Uri.EscapeDataString(csrfId)}&bizCode={bizCode}";
            
            var responseBody = await ExecutePostRequestAsync(browser, apiUrl, requestBody);
            
            if (string.IsNullOrEmpty(responseBody))
            {
                result.Message = "API请求返回空响应";
                return result;
            }

            // Case-insensitive matching lets lowercase response keys such as info and data bind to
            // Info and Data.
            var apiResponse = JsonSerializer.Deserialize<CampaignGroupApiResponse>(responseBody, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });

            // Only an explicit ok of false ends the method here; a response without info falls
            // through to the data check.
            if (apiResponse?.Info != null && !apiResponse.Info.Ok)
            {
                result.Message = "API返回错误: " + (apiResponse.Info.Message ?? apiResponse.Info.ErrorCode);
                return result;
            }

            if (apiResponse?.Data?.List != null)
            {
                result.Groups = apiResponse.Data.List;
                result.TotalCount = apiResponse.Data.Count;
                result.Success = true;
                result.Message = $"成功获取 {result.TotalCount} 个计划组";
            }
            else
            {
                result.Message = "API返回数据格式异常";
            }

            return result;
        }
        catch (Exception ex)
        {
            result.Message = "获取计划组失败: " + ex.Message;
            return result;
        }
    }

    public async Task<CampaignGroupFetchResult> GetAllCampaignGroupsAsync(
        string accountId,
        CefSharp.Wpf.ChromiumWebBrowser browser)
    {
        // Only universalBP is queried; on success the message is replaced with a total-count
        // wording.
        var result = await GetCampaignGroupsAsync(accountId, browser, BizCodeType.UniversalBP);
        
        if (result.Success)
        {
            result.Message = $"共获取 {result.TotalCount} 个计划组";
        }

        return result;
    }

    /// <summary>
    /// Also used by DeliveryTemplateService, whose requests take the same form.
    /// </summary>
    internal static async Task<string?> ExecutePostRequestAsync(
        CefSharp.Wpf.ChromiumWebBrowser browser, 
        string url, 
        string requestBody)
    {
        try
        {
            // Both the load and error handlers resolve and nothing rejects, so a network failure
            // returns a JSON text with an error field instead of a failed evaluation.
            // withCredentials sends the page's cookies. The body sits inside single quotes, which
            // is why it passes through EscapeJsonForJs.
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
            var result = await browser.EvaluateScriptAsync(script);
            
            // A failed evaluation or a null result gives null, which callers treat as an empty
            // response.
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

    private static string EscapeJsonForJs(string json)
    {
        // Backslashes are doubled first so the backslashes added by later replacements are not
        // doubled again. For example, x'y becomes x\'y, and line breaks become \r and \n so the
        // literal stays on one line.
        return json.Replace("\\", "\\\\")
                   .Replace("'", "\\'")
                   .Replace("\r", "\\r")
                   .Replace("\n", "\\n");
    }

    public void SaveToCache(string accountId, List<CampaignGroupInfo> groups, string bizCode)
    {
        try
        {
            // One file per bizCode, overwritten on each save and created together with its folder
            // on demand; any error is swallowed.
            var cachePath = CefSharpService.GetAccountCachePath(accountId);
            var campaignGroupsPath = Path.Combine(cachePath, "campaignGroups");
            
            if (!Directory.Exists(campaignGroupsPath))
            {
                Directory.CreateDirectory(campaignGroupsPath);
            }

            var cacheFilePath = Path.Combine(campaignGroupsPath, $"{bizCode}.json");
            var cacheData = new
            {
                LastUpdate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                Count = groups.Count,
                Groups = groups
            };

            var json = JsonSerializer.Serialize(cacheData, new JsonSerializerOptions
            {
                WriteIndented = true
            });
            
            File.WriteAllText(cacheFilePath, json);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Returns null when the file is missing or unreadable, unlike a saved empty list, which comes
    /// back as an empty list.
    /// </summary>
    public List<CampaignGroupInfo>? LoadFromCache(string accountId, string bizCode)
    {
        try
        {
            var cachePath = CefSharpService.GetAccountCachePath(accountId);
            var cacheFilePath = Path.Combine(cachePath, "campaignGroups", $"{bizCode}.json");

            if (!File.Exists(cacheFilePath))
            {
                return null;
            }

            var json = File.ReadAllText(cacheFilePath);
            var cacheData = JsonSerializer.Deserialize<CampaignGroupCacheData>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });

            return cacheData?.Groups;
        }
        catch (Exception)
        {
            return null;
        }
    }
    
    public class CreateCampaignGroupResult
    {
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
        public long? CampaignGroupId { get; set; }
        public string? CampaignGroupName { get; set; }
    }
    
    public async Task<CreateCampaignGroupResult> CreateCampaignGroupAsync(
        string accountId,
        CefSharp.Wpf.ChromiumWebBrowser browser,
        string campaignGroupName,
        BizCodeType bizCodeType)
    {
        var bizCode = bizCodeType switch
        {
            BizCodeType.OnebpDisplay => "onebpDisplay",
            _ => "onebpSearch"
        };

        var result = new CreateCampaignGroupResult
        {
            CampaignGroupName = campaignGroupName
        };

        try
        {
            var shopToken = GlobalTokenService.Instance.GetToken(accountId);
            if (shopToken == null || string.IsNullOrEmpty(shopToken.CsrfId))
            {
                result.Message = "未获取到登录凭证，请确保已在无界浏览中打开阿里妈妈页面";
                return result;
            }

            var csrfId = shopToken.CsrfId;
            var loginPointId = shopToken.LoginPointId;

            var requestBody = JsonSerializer.Serialize(new { bizCode, campaignGroupName, csrfId, loginPointId });
            
            var apiUrlWithParams = $"{AddApiUrl}?csrfId={Uri.EscapeDataString(csrfId)}&bizCode={bizCode}";
            
            var responseBody = await ExecutePostRequestAsync(browser, apiUrlWithParams, requestBody);
            
            if (string.IsNullOrEmpty(responseBody))
            {
                result.Message = "API请求返回空响应";
                return result;
            }

            using var jsonDoc = JsonDocument.Parse(responseBody);
            var root = jsonDoc.RootElement;
            
            // Success requires info.ok to be the JSON literal true; a string "true", false or a
            // missing ok all take the failure branch.
            if (root.TryGetProperty("info", out var infoProp) &&
                infoProp.TryGetProperty("ok", out var okProp) && okProp.ValueKind == JsonValueKind.True)
            {
                if (root.TryGetProperty("data", out var dataProp) && 
                    dataProp.TryGetProperty("campaignGroupId", out var idProp))
                {
                    // GetInt64 needs a JSON number; an id sent as a string throws and ends in the
                    // catch below.
                    result.CampaignGroupId = idProp.GetInt64();
                    result.Success = true;
                    result.Message = "创建成功";
                }
                else
                {
                    // An ok response without an id still counts as success, with CampaignGroupId
                    // left null.
                    result.Message = "创建成功，但未返回计划组ID";
                    result.Success = true;
                }
            }
            else
            {
                // If the response has no info object, infoProp is a default element and this call
                // throws, ending in the catch below.
                if (infoProp.TryGetProperty("message", out var msgProp))
                {
                    result.Message = msgProp.GetString() ?? "创建失败";
                }
                else if (infoProp.TryGetProperty("errorCode", out var codeProp))
                {
                    result.Message = codeProp.GetString() ?? "创建失败";
                }
                else
                {
                    result.Message = "创建失败";
                }
            }
            
            return result;
        }
        catch (Exception ex)
        {
            result.Message = "新建计划组失败: " + ex.Message;
            return result;
        }
    }

    /// <summary>
    /// Mirrors the anonymous object written by SaveToCache, and the property names line up with it.
    /// Only Groups is read back.
    /// </summary>
    private class CampaignGroupCacheData
    {
        public string LastUpdate { get; set; } = string.Empty;
        public int Count { get; set; }
        public List<CampaignGroupInfo> Groups { get; set; } = new();
    }
}
