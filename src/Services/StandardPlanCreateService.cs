/*
 * Creates a custom-bid search campaign through the same addList endpoint and in-page XHR path as
 * SmartPlanCreateService, using its own nested config, result and adzone types. CreatePlanAsync
 * fetches the csrfId and login point from GlobalTokenService, BuildRequestBody builds a
 * campaign-only solution with a fixed budgetProtection block, and ExecutePostRequestAsync posts it
 * from the page loaded in the browser. The reply is judged by info.ok and info.message the same
 * way as in the smart service, and failures inside the request path come back as results with
 * Success false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using CefSharp;
using CefSharp.Wpf;

namespace PelneFen.Services
{
    /// <summary>
    /// 标准计划（流量智选/bizCode onebpSearch）创建服务
    /// </summary>
    public class StandardPlanCreateService
    {
        private const string ApiUrl = "https://one.alimama.com/solution/addList.json";

        /// <summary>
        /// 执行创建标准型计划（bizCode=onebpSearch）
        /// </summary>
        public async Task<CreatePlanResult> CreatePlanAsync(
            string accountId,
            ChromiumWebBrowser browser,
            CreatePlanConfig config)
        {
            // PlanName is copied before the token check so failed results still carry it; Success
            // stays false unless info.ok is true.
            var result = new CreatePlanResult { PlanName = config.CampaignName };

            try
            {
                // No token or an empty csrfId ends here without sending anything, since the URL
                // and body both need the csrfId.
                var tokenInfo = GlobalTokenService.Instance.GetToken(accountId);
                if (tokenInfo == null || string.IsNullOrEmpty(tokenInfo.CsrfId))
                {
                    result.Message = "未获取到登录凭证";
                    return result;
                } // 结束条件判断

                var requestBody = BuildRequestBody(config, tokenInfo);

                // Not indented, so the serialized body has no line breaks; member names in the
                // anonymous objects are already camelCase.
                var jsonOptions = new JsonSerializerOptions
                {
                    PropertyNamingPolicy = JsonNamingPolicy.CamelCase
                }; // 结束变量定义

                var jsonBody = JsonSerializer.Serialize(requestBody, jsonOptions);
                var requestUrl = $"{ApiUrl}?csrfId={Uri.EscapeDataString(tokenInfo.CsrfId)}&bizCode=onebpSearch";

                // A null return means the script failed or threw, and it is reported as an empty
                // response.
                var responseJson = await ExecutePostRequestAsync(browser, requestUrl, jsonBody);

                if (string.IsNullOrEmpty(responseJson))
                {
                    result.Message = "API请求返回空响应";
                    return result;
                } // 结束条件判断

                // Text that is not valid JSON throws here and is reported by the catch below.
                using var doc = JsonDocument.Parse(responseJson);
                var root = doc.RootElement;

                // Same three-way check as the smart service: info.ok true, then info.message, then
                // a generic failure.
                if (root.TryGetProperty("info", out var info) &&
                    info.TryGetProperty("ok", out var ok) &&
                    ok.ValueKind == JsonValueKind.True)
                {
                    result.Success = true;
                    result.Message = "创建成功";
                }
                else if (root.TryGetProperty("info", out var errInfo) &&
                         errInfo.TryGetProperty("message", out var msg))
                {
                    result.Success = false;
                    // A JSON null message falls back to the generic text; a message that is not a
                    // string makes GetString throw, and the catch reports it.
                    result.Message = msg.GetString() ?? "创建失败";
                }
                else
                {
                    result.Success = false;
                    result.Message = "创建失败";
                } // 结束条件判断
            }
            catch (Exception ex)
            {
                result.Message = "创建异常: " + ex.Message;
            } // 结束异常捕获

            return result;
        } // 结束方法定义

        /// <summary>
        /// 构建 addList 请求体（标准型）
        /// </summary>
        private object BuildRequestBody(CreatePlanConfig config, GlobalTokenService.ShopTokenInfo tokenInfo)
        {
            // 构建 launchAreaStrList
            object launchAreaList;
            // Region ids are converted from List<int> to strings, as in the smart service.
            if (config.AreaIds == null || config.AreaIds.Count == 0)
            {
                // Null or empty AreaIds send ["all"]; otherwise each id is sent as a string, e.g.
                // [1, 2] becomes ["1","2"].
                launchAreaList = new[] { "all" };
            }
            else
            {
                launchAreaList = config.AreaIds.Select(id => id.ToString()).ToList();
            } // 结束条件判断

            // 构建 launchPeriodList
            var launchPeriodList = config.TimeConfig ?? BuildFullTimeConfig();

            // An anonymous object is enough here because no keys are added later. bidTargetV2 is
            // custom_bid with an empty constraintType, dayBudget is sent as a string such as "50",
            // and budgetProtection is a fixed block with conditionRelation 6 and no
            // lessThanRuleItemList.
            var request = new
            {
                operation = "",
                bizCode = "onebpSearch",
                promotionScene = "promotion_scene_search_user_define",
                itemSelectedMode = "user_define",
                subPromotionType = "item",
                promotionType = "item",
                bidTargetV2 = "custom_bid",
                constraintType = "",
                campaignName = config.CampaignName,
                campaignGroupId = (config.CampaignGroupId?.ToString()) ?? "",
                campaignGroupName = config.CampaignGroupName ?? "",
                subsidy = (object)null,
                itemIdList = new long[] { },
                deleteAdgroupList = new object[] { },
                updatedRightInfoAdgroupList = new object[] { },
                campaignColdStartVO = new { issueType = "0" },
                dmcType = "normal",
                budgetMode = "quick",
                dayBudget = config.DayBudget.ToString(),
                supportSeasonalProtection = false,
                budgetProtection = new
                {
                    condition = new
                    {
                        thresholdKey = "percentage",
                        config = (object)null,
                        metricKey = 8,
                        dir = "increase",
                        metricConfig = (object)null,
                        conversionType = (object)null,
                        extraParam = (object)null,
                        userDefault = 0,
                        absoluteValue = (object)null,
                        from = "10",
                        initIsDefault = true
                    },
                    notice = (object)null,
                    firstAction = "modify",
                    actionType = 1,
                    productId = (object)null,
                    minimumBudgetText = "1",
                    scope = new { platformList = new[] { "site", "applets" }, type = 1 },
                    conditionRelation = 6,
                    recommend = true,
                    noticeV2 = "优质计划防停投模版",
                    noticeV4 = (object)null,
                    weeklyBudgetProtectionContext = (object)null,
                    noticeforV2 = "优质计划防停投模版",
                    budgetDetectionConfig = new { triggerTime = "ten_minute", extraParam = (object)null, detectionType = (object)null },
                    iepProductId = "data",
                    goalResult = (object)null,
                    goalDest = (object)null,
                    beyondText = (object)null,
                    aclScene = "onebp",
                    sink = "main"
                }, // 结束匿名对象
                launchAreaStrList = launchAreaList,
                launchPeriodList = launchPeriodList,
                creativeSetMode = "minimalist",
                smartCreative = 1,
                sourceChannel = "onebp",
                channelLocation = "",
                selectedTargetBizCode = "",
                dmpSolutionId = "",
                activityId = "",
                specialSourceForMainStep = "",
                bpStrategyId = "",
                bpStrategyType = "",
                adzoneList = config.AdzoneList ?? new List<AdzoneConfig>
                {
                    new AdzoneConfig { AdzoneId = "114790550288", Status = "start" }
                } // 结束集合初始化
            }; // 结束变量定义

            // Unlike the smart envelope, the solution carries only the campaign, with no
            // adgroupList, and deleteList and updateList are left out.
            return new
            {
                bizCode = "onebpSearch",
                solutionList = new[]
                {
                    new
                    {
                        bizCode = "onebpSearch",
                        campaign = request
                    }
                },
                csrfId = tokenInfo.CsrfId,
                loginPointId = tokenInfo.LoginPointId
            }; // 结束匿名对象
        } // 结束方法定义

        /// <summary>
        /// 构建标准全链路时间配置
        /// </summary>
        public static List<DayTimeConfig> BuildFullTimeConfig()
        {
            // Builds seven entries, DayOfWeek 1 through 7, each with one all-day span at discount
            // "100"; this is the fallback when TimeConfig is null, and a new list is made on each
            // call.
            var list = new List<DayTimeConfig>();
            for (int day = 1; day <= 7; day++)
            {
                list.Add(new DayTimeConfig
                {
                    DayOfWeek = day,
                    TimeSpanList = new List<TimeSpanItem>
                    {
                        new TimeSpanItem { Time = "00:00-24:00", Discount = "100" }
                    }
                }); // 结束集合初始化
            } // 结束循环
            return list;
        } // 结束方法定义

        /// <summary>
        /// 解析JSON模板中的时间配置
        /// </summary>
        public static List<DayTimeConfig>? ParseTimeConfigFromTemplate(string templateValue)
        {
            // Null or empty text, malformed JSON and the JSON literal null all give null.
            if (string.IsNullOrEmpty(templateValue)) return null;
            try
            {
                return JsonSerializer.Deserialize<List<DayTimeConfig>>(templateValue);
            }
            catch
            {
                return null;
            } // 结束异常捕获
        } // 结束方法定义

        /// <summary>
        /// Same in-page XHR as the smart service: the script resolves with the response text on
        /// load and with an error JSON on network failure, and never rejects.
        /// </summary>
        private async Task<string?> ExecutePostRequestAsync(
            ChromiumWebBrowser browser,
            string url,
            string requestBody)
        {
            try
            {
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

                // The resolved Promise value arrives in Result; an evaluation failure or a thrown
                // exception gives null to the caller.
                var result = await browser.EvaluateScriptAsync(script);

                if (result.Success && result.Result != null)
                {
                    return result.Result.ToString();
                } // 结束条件判断

                return null;
            }
            catch (Exception)
            {
                return null;
            } // 结束异常捕获
        } // 结束方法定义

        /// <summary>
        /// Backslashes are escaped first so the escapes added for quotes and line breaks stay
        /// single, letting the JSON sit inside the single-quoted literal; e.g. it's becomes it\'s.
        /// </summary>
        private static string EscapeJsonForJs(string json)
        {
            return json
                .Replace("\\", "\\\\")
                .Replace("'", "\\'")
                .Replace("\r", "\\r")
                .Replace("\n", "\\n");
        } // 结束方法定义

        /// <summary>
        /// Success defaults to false, so the early returns and the catch report failure without
        /// setting it.
        /// </summary>
        public class CreatePlanResult
        {
            public bool Success
            {
                get; set;
            } // 结束属性
            public string Message { get; set; } = string.Empty;
            public string? PlanName
            {
                get; set;
            } // 结束属性
        } // 结束类定义

        /// <summary>
        /// Has no PromotionType or ConstraintValue, as the bid target here is fixed; null AreaIds,
        /// TimeConfig or AdzoneList select the defaults, and null group fields are sent as empty
        /// strings.
        /// </summary>
        public class CreatePlanConfig
        {
            public string CampaignName { get; set; } = string.Empty;
            public long? CampaignGroupId
            {
                get; set;
            } // 结束属性
            public string? CampaignGroupName
            {
                get; set;
            } // 结束属性
            /// <summary>
            /// Default 50, sent through ToString as "50".
            /// </summary>
            public int DayBudget { get; set; } = 50;
            public List<int>? AreaIds
            {
                get; set;
            } // 结束属性
            public List<DayTimeConfig>? TimeConfig
            {
                get; set;
            } // 结束属性
            public List<AdzoneConfig>? AdzoneList
            {
                get; set;
            } // 结束属性
        } // 结束类定义

        /// <summary>
        /// Serialized with only adzoneId and status; when AdzoneList is null one built-in entry
        /// with status start is sent.
        /// </summary>
        public class AdzoneConfig
        {
            [JsonPropertyName("adzoneId")]
            public string AdzoneId { get; set; } = string.Empty;
            [JsonPropertyName("status")]
            public string Status { get; set; } = "start";
        } // 结束类定义
    } // 结束类定义
} // 结束命名空间
