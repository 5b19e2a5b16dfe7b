/*
 * Fetches delivery-area templates, the full area list, suggested areas, time templates and
 * suggested times from Alimama through a logged-in browser. Each public method passes its
 * endpoint, an optional time config type and a display name to FetchListAsync. FetchListAsync
 * needs the account's csrfId already captured in GlobalTokenService, as
 * CustomResourceRequestHandler does when the browser loads Alimama pages. It posts a JSON body
 * inside the page through CampaignGroupApiService.ExecutePostRequestAsync and unwraps the
 * data.list envelope. Failures never throw to the caller; they come back as Success false with a
 * message.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using CefSharp;

namespace PelneFen.Services;

/// <summary>
/// 投放模板服务：通过已登录的店铺浏览器获取投放地域模板、全部地区、推荐地域、投放时间模板和推荐时间。
/// 请求方式同 CampaignGroupApiService：csrfId 来自全局Token，页面内 XHR 发送，info.ok / data.list 信封。
/// </summary>
public class DeliveryTemplateService
{
    /// <summary>
    /// All five endpoints take the same request body and return the same envelope.
    /// </summary>
    private const string AreaTemplateApiUrl = "https://one.alimama.com/template/area/findList.json";
    private const string AllAreaApiUrl = "https://one.alimama.com/template/area/findAllArea.json";
    private const string SuggestAreaApiUrl = "https://one.alimama.com/template/area/findSuggestList.json";
    private const string TimeTemplateApiUrl = "https://one.alimama.com/template/time/findList.json";
    private const string SuggestTimeApiUrl = "https://one.alimama.com/template/time/findSuggestList.json";

    public enum BizCodeType
    {
        OnebpSearch
    }

    /// <summary>
    /// 时间模板类型：Discount 为标准计划的分时折扣，Time 为智能计划的投放时段
    /// </summary>
    public enum TimeConfigType
    {
        Discount,
        Time
    }

    /// <summary>
    /// 投放地域模板；TemplateValue 为地域ID列表，如 "110000,120000" 或 "[110000,120000]"
    /// </summary>
    public class AreaTemplate
    {
        public string TemplateId { get; set; } = string.Empty;
        public string TemplateName { get; set; } = string.Empty;
        /// <summary>
        /// GetAreaIds takes every run of digits whatever the separators, so "110000;120000" also
        /// gives two ids; a run too large for int makes int.Parse throw.
        /// </summary>
        public string TemplateValue { get; set; } = string.Empty;
        public string RecType { get; set; } = string.Empty;

        /// <summary>
        /// 取出 TemplateValue 中的全部地域ID；为空时返回空列表（创建服务按全部地域处理）
        /// </summary>
        public List<int> GetAreaIds() => Regex.Matches(TemplateValue ?? string.Empty, @"\d+").Select(m => int.Parse(m.Value)).ToList();

        /// <summary>
        /// 下拉框未设 DisplayMemberPath，显示模板名称
        /// </summary>
        public override string ToString() => TemplateName;
    }

    /// <summary>
    /// 投放时间模板；TemplateValue 为 launchPeriodList 的 JSON，
    /// 如 [{"dayOfWeek":1,"timeSpanList":[{"time":"00:00-08:00","discount":"30"}]}]
    /// </summary>
    public class TimeTemplate
    {
        public string TemplateId { get; set; } = string.Empty;
        public string TemplateName { get; set; } = string.Empty;
        /// <summary>
        /// Passed unchanged to StandardPlanCreateService.ParseTimeConfigFromTemplate.
        /// </summary>
        public string TemplateValue { get; set; } = string.Empty;
        public string RecType { get; set; } = string.Empty;

        /// <summary>
        /// 解析为每天的时段配置；无法解析时返回 null（按全部时段处理）
        /// </summary>
        public List<DayTimeConfig>? GetTimeConfig() => StandardPlanCreateService.ParseTimeConfigFromTemplate(TemplateValue);

        /// <summary>
        /// 下拉框未设 DisplayMemberPath，显示模板名称
        /// </summary>
        public override string ToString() => TemplateName;
    }

    /// <summary>
    /// 推荐投放地域（按类目分组）
    /// </summary>
    public class SuggestAreaTemplate
    {
        public string CateName { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to an empty list when the JSON has no such property.
        /// </summary>
        public List<AreaTemplate> Templates { get; set; } = new List<AreaTemplate>();
    }

    /// <summary>
    /// 推荐投放时间（按类目分组）
    /// </summary>
    public class SuggestTimeTemplateCategory
    {
        public string CateName { get; set; } = string.Empty;
        public List<TimeTemplate> Templates { get; set; } = new List<TimeTemplate>();
    }

    /// <summary>
    /// 地区（省份，Cities 为其下城市）
    /// </summary>
    public class AreaInfo
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// No default, so a JSON without cities leaves this null.
        /// </summary>
        public List<AreaInfo>? Cities { get; set; }
    }

    /// <summary>
    /// 获取结果
    /// </summary>
    public class TemplateFetchResult<T>
    {
        /// <summary>
        /// True only when data.list was present; Data is an empty list otherwise.
        /// </summary>
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
        public List<T> Data { get; set; } = new List<T>();
    }

    /// <summary>
    /// Envelope shape {info:{ok,message,errorCode}, data:{list:[...]}}, matched case-insensitively.
    /// </summary>
    private class ApiResponse<T>
    {
        public ApiInfo? Info { get; set; }
        public ApiData<T>? Data { get; set; }
    }

    private class ApiInfo
    {
        public bool Ok { get; set; }
        public string? Message { get; set; }
        public string? ErrorCode { get; set; }
    }

    private class ApiData<T>
    {
        public List<T>? List { get; set; }
    }

    public Task<TemplateFetchResult<AreaTemplate>> GetAreaTemplatesAsync(string accountId, CefSharp.Wpf.ChromiumWebBrowser browser, BizCodeType bizCodeType)
        => FetchListAsync<AreaTemplate>(accountId, browser, AreaTemplateApiUrl, null, "投放地域模板");

    public Task<TemplateFetchResult<AreaInfo>> GetAllAreasAsync(string accountId, CefSharp.Wpf.ChromiumWebBrowser browser, BizCodeType bizCodeType)
        => FetchListAsync<AreaInfo>(accountId, browser, AllAreaApiUrl, null, "地区配置");

    public Task<TemplateFetchResult<SuggestAreaTemplate>> GetSuggestAreaTemplatesAsync(string accountId, CefSharp.Wpf.ChromiumWebBrowser browser, BizCodeType bizCodeType)
        => FetchListAsync<SuggestAreaTemplate>(accountId, browser, SuggestAreaApiUrl, null, "推荐投放地域");

    /// <summary>
    /// The time methods pass a config type; the area methods pass null, so their body has no
    /// timeConfigType key.
    /// </summary>
    public Task<TemplateFetchResult<TimeTemplate>> GetTimeTemplatesAsync(string accountId, CefSharp.Wpf.ChromiumWebBrowser browser, BizCodeType bizCodeType, TimeConfigType timeConfigType)
        => FetchListAsync<TimeTemplate>(accountId, browser, TimeTemplateApiUrl, timeConfigType, "投放时间模板");

    public Task<TemplateFetchResult<SuggestTimeTemplateCategory>> GetSuggestTimeTemplatesAsync(string accountId, CefSharp.Wpf.ChromiumWebBrowser browser, BizCodeType bizCodeType, TimeConfigType timeConfigType)
        => FetchListAsync<SuggestTimeTemplateCategory>(accountId, browser, SuggestTimeApiUrl, timeConfigType, "推荐投放时间");

    /// <summary>
    /// 发送请求并取 data.list；bizCode 只有 onebpSearch。时间类请求在请求体中带 timeConfigType（discount / time）。
    /// </summary>
    private async Task<TemplateFetchResult<T>> FetchListAsync<T>(
        string accountId,
        CefSharp.Wpf.ChromiumWebBrowser browser,
        string apiUrl,
        TimeConfigType? timeConfigType,
        string name)
    {
        const string bizCode = "onebpSearch";
        var result = new TemplateFetchResult<T>();

        try
        {
            var shopToken = GlobalTokenService.Instance.GetToken(accountId);
            // Without a captured token no request is sent.
            if (shopToken == null || string.IsNullOrEmpty(shopToken.CsrfId))
            {
                result.Message = "未获取到登录凭证，请确保已在无界浏览中打开阿里妈妈页面";
                return result;
            }

            var body = new Dictionary<string, string>
            {
                ["bizCode"] = bizCode,
                ["csrfId"] = shopToken.CsrfId,
                ["loginPointId"] = shopToken.LoginPointId
            };
            if (timeConfigType != null)
            {
                // Only two values exist, so anything not Discount is sent as "time".
                body["timeConfigType"] = timeConfigType == TimeConfigType.Discount ? "discount" : "time";
            }

            // csrfId goes both in the escaped query string and in the body.
            var url = $"{apiUrl}?csrfId={Uri.EscapeDataString(shopToken.CsrfId)}&bizCode={bizCode}";
            var responseBody = await CampaignGroupApiService.ExecutePostRequestAsync(browser, url, JsonSerializer.Serialize(body));

            if (string.IsNullOrEmpty(responseBody))
            {
                result.Message = "API请求返回空响应";
                return result;
            }

            var apiResponse = JsonSerializer.Deserialize<ApiResponse<T>>(responseBody, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });

            // A missing info block is not an error; the result then depends only on data.list.
            if (apiResponse?.Info != null && !apiResponse.Info.Ok)
            {
                result.Message = "API返回错误: " + (apiResponse.Info.Message ?? apiResponse.Info.ErrorCode);
                return result;
            }

            // E.g. {"info":{"ok":true},"data":{"list":[a,b]}} gives Success with a count of 2;
            // "list": [] also succeeds with 0.
            if (apiResponse?.Data?.List != null)
            {
                result.Data = apiResponse.Data.List;
                result.Success = true;
                result.Message = $"成功获取 {result.Data.Count} 个{name}";
            }
            else
            {
                result.Message = "API返回数据格式异常";
            }

            return result;
        }
        catch (Exception ex)
        {
            // Covers malformed JSON in the response as well as any failure inside the browser
            // request.
            result.Message = $"获取{name}失败: " + ex.Message;
            return result;
        }
    }
}
