/*
 * Creates a smart-bid search campaign by posting a hand-built JSON body to the addList endpoint
 * from the page loaded in a CefSharp browser. CreatePlanAsync fetches the account's csrfId and
 * login point from GlobalTokenService, has BuildRequestBody assemble the payload from a
 * CreatePlanConfig, sends it with ExecutePostRequestAsync and reads info.ok or info.message from
 * the reply. BuildRequestBody takes the bid target and constraint type from GetPromotionTypeParams
 * and, for three of the four goals, adds a budget rule from BuildRuleCommand. Failures inside the
 * request path come back as a CreatePlanResult with Success false and a message, not as an
 * exception.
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
    public class SmartPlanCreateService
    {
        /// <summary>
        /// Requests go to this URL with csrfId and bizCode appended as query parameters.
        /// </summary>
        private const string ApiUrl = "https://one.alimama.com/solution/addList.json";

        /// <summary>
        /// 推广目的
        /// </summary>
        public enum SmartPromotionType
        {
            /// <summary>
            /// Each member maps in GetPromotionTypeParams to a bid target, a constraint type and a
            /// setSingleCostV2 flag; every member except Click also gets a ruleCommand in
            /// BuildRequestBody.
            /// </summary>
            Click,
            Conversion,
            ROI,
            CartCollection
        } // 结束枚举

        /// <summary>
        /// PlanName always echoes the requested campaign name; Success becomes true only when the
        /// reply's info.ok is the JSON literal true.
        /// </summary>
        public async Task<CreatePlanResult> CreatePlanAsync(string accountId, ChromiumWebBrowser browser, CreatePlanConfig config)
        {
            // Success starts false, so each early return below reports a failure without setting
            // it.
            var result = new CreatePlanResult { PlanName = config.CampaignName };

            try
            {
                // A missing token or an empty csrfId stops here before any request, because both
                // the URL and the body carry the csrfId.
                var tokenInfo = GlobalTokenService.Instance.GetToken(accountId);
                if (tokenInfo == null || string.IsNullOrEmpty(tokenInfo.CsrfId))
                {
                    result.Message = "未获取到登录凭证";
                    return result;
                } // 结束条件判断

                var requestBody = BuildRequestBody(config, tokenInfo);

                // Member names in the payload are already camelCase, and the dictionary keys are
                // not touched by PropertyNamingPolicy; indenting puts line breaks in the body,
                // which EscapeJsonForJs later turns into \n escapes so the JavaScript string
                // literal stays on one line.
                var jsonOptions = new JsonSerializerOptions
                {
                    PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                    WriteIndented = true
                }; // 结束变量定义

                var jsonBody = JsonSerializer.Serialize(requestBody, jsonOptions);
                // The csrfId is percent-escaped as a query value; the bizCode here matches the one
                // in the body.
                var requestUrl = $"{ApiUrl}?csrfId={Uri.EscapeDataString(tokenInfo.CsrfId)}&bizCode=onebpSearch";

                // Null means the script failed or threw, and it is handled as an empty response
                // below.
                var responseJson = await ExecutePostRequestAsync(browser, requestUrl, jsonBody);

                if (string.IsNullOrEmpty(responseJson))
                {
                    result.Message = "API请求返回空响应";
                    return result;
                } // 结束条件判断

                // Text that is not valid JSON makes Parse throw, and the catch turns that into an
                // exception message.
                using var doc = JsonDocument.Parse(responseJson);
                var root = doc.RootElement;

                // Three outcomes: info.ok true is success; otherwise info.message, when present,
                // becomes the error text; otherwise a generic failure. A network-error reply such
                // as {"error":"Network error"} has no info and lands in the last branch.
                if (root.TryGetProperty("info", out var info) &&
                    info.TryGetProperty("ok", out var ok) &&
                    ok.ValueKind == JsonValueKind.True)
                {
                    result.Success = true;
                    result.Message = "创建成功";
                } else if (root.TryGetProperty("info", out var errInfo) &&
                           errInfo.TryGetProperty("message", out var msg))
                {
                    result.Success = false;
                    // GetString returns null for a JSON null, which falls back to the generic
                    // text, and throws for a number or object, which the catch then reports.
                    result.Message = msg.GetString() ?? "创建失败";
                } else
                {
                    result.Success = false;
                    result.Message = "创建失败";
                } // 结束条件判断
            }
            catch (Exception ex)
            {
                // Success is left false here; it is only set true in the success branch, after
                // which nothing can throw.
                result.Message = "创建异常: " + ex.Message;
            } // 结束异常捕获

            return result;
        } // 结束方法定义

        /// <summary>
        /// 构建 addList 请求体
        /// </summary>
        private object BuildRequestBody(CreatePlanConfig config, GlobalTokenService.ShopTokenInfo tokenInfo)
        {
            // The goal-specific values are read first because campaign fields and the optional
            // keys added after the dictionary is built both depend on them.
            var promotionParams = GetPromotionTypeParams(config.PromotionType);

            // 构建 launchAreaStrList
            object launchAreaList;
            // Null or empty AreaIds mean all regions and send ["all"]; otherwise each id becomes a
            // string, e.g. [1, 2] is sent as ["1","2"].
            if (config.AreaIds == null || config.AreaIds.Count == 0)
            {
                launchAreaList = new[] { "all" };
            } else
            {
                launchAreaList = config.AreaIds.Select(id => id.ToString()).ToList();
            } // 结束条件判断

            // 构建 launchPeriodList
            var launchPeriodList = config.TimeConfig ?? BuildFullTimeConfig();

            // 构建 adzoneList
            var adzoneList = config.AdzoneList ?? new List<AdzoneConfig>
            { new AdzoneConfig { AdzoneId = "114790550288", Discount = "", Status = "start" } };

            // 构建主请求
            var request = new Dictionary<string, object?>
            {
                ["operation"] = "",
                ["bizCode"] = "onebpSearch",
                ["promotionScene"] = "promotion_scene_search_user_define",
                ["itemSelectedMode"] = "user_define",
                ["subPromotionType"] = "item",
                ["promotionType"] = "item",
                ["campaignCycleBudgetInfo"] = new { cycleName = "0" },
                ["bidTypeV2"] = "smart_bid",
                ["campaignName"] = config.CampaignName,
                ["campaignGroupId"] = (config.CampaignGroupId?.ToString()) ?? "",
                ["campaignGroupName"] = config.CampaignGroupName ?? "",
                ["supportCouponId"] = "",
                ["subsidy"] = null,
                ["itemIdList"] = new long[] { },
                ["deleteAdgroupList"] = new object[] { },
                ["updatedRightInfoAdgroupList"] = new object[] { },
                ["creativeSetMode"] = "minimalist",
                ["smartCreative"] = 1,
                ["campaignColdStartVO"] = new { issueType = "0" },

                // 智能投放目标参数（动态）
                ["bidTargetV2"] = promotionParams.bidTarget,
                ["constraintType"] = promotionParams.constraintType,
                ["constraintValue"] = config.ConstraintValue.ToString(),
                ["dmcType"] = "normal",

                ["dayBudget"] = config.DayBudget,
                ["crowdList"] = new object[] { },
                ["launchAreaStrList"] = launchAreaList,
                ["launchPeriodList"] = launchPeriodList,
                ["adzoneList"] = adzoneList,
                ["sourceChannel"] = "onebp",
                ["channelLocation"] = "",
                ["selectedTargetBizCode"] = "",
                ["dmpSolutionId"] = "",
                ["activityId"] = "",
                ["specialSourceForMainStep"] = "",
                ["bpStrategyId"] = "",
                ["bpStrategyType"] = "",
                ["enableRuleAuto"] = false
            }; // 结束变量定义

            // 添加 setSingleCostV2（ROI模式不需要）
            if (promotionParams.needSetSingleCostV2)
            {
                // The campaign is a dictionary, not an anonymous object, so these optional keys
                // can be added after it is built; when they are not added they are absent from the
                // JSON rather than null.
                request["setSingleCostV2"] = true;
            } // 结束条件判断

            // 添加 ruleCommand（ROI/转化/加入推荐需要）
            if (config.PromotionType == SmartPromotionType.ROI ||
                config.PromotionType == SmartPromotionType.Conversion ||
                config.PromotionType == SmartPromotionType.CartCollection)
            {
                // Click gets no ruleCommand; ROI, Conversion and CartCollection get the budget
                // rule with a threshold item chosen by goal.
                request["ruleCommand"] = BuildRuleCommand(config.PromotionType, config.ConstraintValue);
            } // 结束条件判断

            // One adgroup with no material, words or rights, carrying a single word package of
            // three fixed strategies, each bid at 1.64 with sortOrder 1 to 3.
            var solution = new
            {
                bizCode = "onebpSearch",
                campaign = request,
                adgroupList = new[]
                {
                    new
                    {
                        // Empty objects and arrays are serialized as {} and [], so these members
                        // are sent rather than omitted.
                        material = new { },
                        rightInfoList = new object[] { },
                        wordList = new object[] { },
                        wordPackageList = new[]
                        {
                            new
                            {
                                // The casts give these anonymous members a type so they can hold
                                // null; the default serializer options still write them out as
                                // JSON null.
                                wordPackageId = (object)null,
                                bidPrice = (object)null,
                                extInfo = (object)null,
                                wordCount = 0,
                                matchScope = (string?)null,
                                status = "1",
                                isDefault = 0,
                                switchStatus = 1,
                                premium = (object)null,
                                strategyList = new[]
                                {
                                    new
                                    {
                                        // The three strategies differ only in strategyName,
                                        // tagName, description and sortOrder; bids and suggested
                                        // bids are the same.
                                        strategyName = "好词优选",
                                        strategyId = (object)null,
                                        bidPrice = 1.64,
                                        matchScope = (string?)null,
                                        status = "1",
                                        premium = (object)null,
                                        extInfo = (object)null,
                                        suggestBidPrice = 1.64,
                                        tagConfig = (object)null,
                                        tagList = new[]
                                        {
                                            new
                                            {
                                                tagId = (string?)null,
                                                tagType = (string?)null,
                                                tagValue = (string?)null,
                                                color = (string?)null,
                                                icon = (string?)null,
                                                tagName = "精准词拿量",
                                                extInfo = (object)null,
                                                tagLevel = "BEST",
                                                tips = (string?)null,
                                                config = (object)null
                                            }
                                        },
                                        description = "实时优选强相关、高投产的店铺专有词和类目精准词",
                                        sortOrder = 1,
                                        minBidPrice = (object)null,
                                        maxBidPrice = (object)null
                                    },
                                    new
                                    {
                                        strategyName = "捡漏",
                                        strategyId = (object)null,
                                        bidPrice = 1.64,
                                        matchScope = (string?)null,
                                        status = "1",
                                        premium = (object)null,
                                        extInfo = (object)null,
                                        suggestBidPrice = 1.64,
                                        tagConfig = (object)null,
                                        tagList = new[]
                                        {
                                            new
                                            {
                                                tagId = (string?)null,
                                                tagType = (string?)null,
                                                tagValue = (string?)null,
                                                color = (string?)null,
                                                icon = (string?)null,
                                                tagName = "机会词扩量",
                                                extInfo = (object)null,
                                                tagLevel = "BEST",
                                                tips = (string?)null,
                                                config = (object)null
                                            }
                                        },
                                        description = "实时捕捉低竞争、高性价比的趋势机会词",
                                        sortOrder = 2,
                                        minBidPrice = (object)null,
                                        maxBidPrice = (object)null
                                    },
                                    new
                                    {
                                        strategyName = "类目优选",
                                        strategyId = (object)null,
                                        bidPrice = 1.64,
                                        matchScope = (string?)null,
                                        status = "1",
                                        premium = (object)null,
                                        extInfo = (object)null,
                                        suggestBidPrice = 1.64,
                                        tagConfig = (object)null,
                                        tagList = new[]
                                        {
                                            new
                                            {
                                                tagId = (string?)null,
                                                tagType = (string?)null,
                                                tagValue = (string?)null,
                                                color = (string?)null,
                                                icon = (string?)null,
                                                tagName = "热门词渗透",
                                                extInfo = (object)null,
                                                tagLevel = "BEST",
                                                tips = (string?)null,
                                                config = (object)null
                                            }
                                        },
                                        description = "实时挑选大流量、高转化的行业热门词",
                                        sortOrder = 3,
                                        minBidPrice = (object)null,
                                        maxBidPrice = (object)null
                                    }
                                },
                                suggestBidPrice = (object)null,
                                maxBidPrice = (object)null,
                                minBidPrice = (object)null,
                                wordPackageConfig = (object)null,
                                trafficConfig = (object)null,
                                tagList = (object)null,
                                extraParam = (object)null,
                                wordPackageName = "流量智选",
                                schedulingEnabled = 1
                            }
                        },
                        onlineStatus = 1
                    }
                }
            }; // 结束变量定义

            // Top-level envelope: the solution goes in a one-element solutionList, the token's
            // csrfId and loginPointId are repeated in the body, and deleteList and updateList are
            // sent empty.
            return new
            {
                bizCode = "onebpSearch",
                solutionList = new[] { solution },
                csrfId = tokenInfo.CsrfId,
                deleteList = new object[] { },
                loginPointId = tokenInfo.LoginPointId,
                updateList = new object[] { }
            }; // 结束匿名对象
        } // 结束方法定义

        /// <summary>
        /// Returns (bidTargetV2, constraintType, setSingleCostV2); only ROI sets the flag false,
        /// and a value outside the enum, e.g. (SmartPromotionType)9, falls back to Click's values.
        /// </summary>
        private (string bidTarget, string constraintType, bool needSetSingleCostV2) GetPromotionTypeParams(SmartPromotionType type)
        {
            return type switch
            {
                SmartPromotionType.Click => ("click", "click", true),
                SmartPromotionType.Conversion => ("conv", "dir_conv", true),
                SmartPromotionType.ROI => ("roi", "roi", false),
                SmartPromotionType.CartCollection => ("coll_cart", "coll_cart", true),
                _ => ("click", "click", true)
            };
        } // 结束方法定义

        /// <summary>
        /// 构建 ruleCommand
        /// </summary>
        private object BuildRuleCommand(SmartPromotionType type, decimal constraintValue)
        {
            // Threshold items in send order: the budget-rate item is always first, and one
            // goal-specific item follows for ROI, Conversion or CartCollection.
            var lessThanRuleItemList = new List<object>();

            // 消耗比例调控：花费>=70%调至增加10%
            lessThanRuleItemList.Add(new
            {
                thresholdKey = "budgetRate",
                config = (object)null,
                metricKey = "charge",
                metricConfig = (object)null,
                from = "0d",
                to = "70",
                operationRule = "GT_EQ"
            }); // 结束匿名对象

            if (type == SmartPromotionType.ROI)
            {
                // ROI投放：约束值减3，最低为1
                var investmentRate = Math.Max(1.00m, constraintValue - 3.00m);
                // E.g. a constraint of 5 gives "2.00", while 3.5 gives 0.50, which is raised to
                // the floor and sent as "1.00"; F2 always writes two decimals.
                lessThanRuleItemList.Add(new
                {
                    thresholdKey = (string?)null,
                    config = (object)null,
                    metricKey = "roi",
                    metricConfig = (object)null,
                    from = "0d",
                    to = investmentRate.ToString("F2"),
                    operationRule = "GT_EQ"
                }); // 结束匿名对象
            }
            else if (type == SmartPromotionType.Conversion)
            {
                // Conversion uses a fixed ROI threshold of 1.95 whatever ConstraintValue is.
                lessThanRuleItemList.Add(new
                {
                    thresholdKey = (string?)null,
                    config = (object)null,
                    metricKey = "roi",
                    metricConfig = (object)null,
                    from = "0d",
                    to = "1.95",
                    operationRule = "GT_EQ"
                }); // 结束匿名对象
            }
            else if (type == SmartPromotionType.CartCollection)
            {
                // 收藏加购：加购成本<=约束值的70%
                var shareCartCost = constraintValue * 0.7m;
                // E.g. a constraint of 10 gives 7.0, sent as "7.0"; the default 0.1 gives 0.07,
                // which F1 rounds to "0.1". This is the only item compared with LT_EQ instead of
                // GT_EQ.
                lessThanRuleItemList.Add(new
                {
                    thresholdKey = (string?)null,
                    config = (object)null,
                    metricKey = "colCartCost",
                    metricConfig = (object)null,
                    from = "0d",
                    to = shareCartCost.ToString("F1"),
                    operationRule = "LT_EQ"
                }); // 结束匿名对象
            } // 结束条件判断

            // conditionRelation: ROI用6, 转化用6, 加入推荐用7
            int conditionRelation = type switch
            {
                SmartPromotionType.ROI => 6,
                SmartPromotionType.Conversion => 6,
                SmartPromotionType.CartCollection => 7,
                _ => 6
            };

            // The rule envelope is fixed apart from lessThanRuleItemList and conditionRelation (7
            // for CartCollection, otherwise 6); its condition and budgetDetectionConfig match the
            // budgetProtection block the standard service sends.
            return new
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
                lessThanRuleItemList,
                scope = new { platformList = new[] { "site", "applets" }, type = 1 },
                conditionRelation,
                recommend = true,
                noticeV2 = "优质计划防停投模版",
                noticeV4 = (object)null,
                weeklyBudgetProtectionContext = (object)null,
                noticeforV2 = "优质计划防停投模版",
                iepProductId = "data",
                budgetDetectionConfig = new { triggerTime = "ten_minute", extraParam = (object)null, detectionType = (object)null },
                goalResult = (object)null,
                goalDest = (object)null,
                beyondText = (object)null,
                aclScene = "onebp",
                sink = "main"
            }; // 结束匿名对象
        } // 结束方法定义

        /// <summary>
        /// Schedule used when CreatePlanConfig.TimeConfig is null: seven entries with DayOfWeek 1
        /// through 7, each holding one all-day span at discount "100". A new list is built on each
        /// call, so callers may change it freely.
        /// </summary>
        public static List<DayTimeConfig> BuildFullTimeConfig()
        {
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
        /// Reads a JSON array of day entries, matching members by their JsonPropertyName names;
        /// null or empty text, malformed JSON and the literal null all give null, and a null
        /// TimeConfig is replaced by the full schedule when the body is built.
        /// </summary>
        public static List<DayTimeConfig>? ParseTimeConfigFromTemplate(string templateValue)
        {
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
        /// Sends the POST from inside the page currently loaded in the browser, with
        /// withCredentials asking the browser to attach its cookies for the target site; the body
        /// is placed in the script as a single-quoted string literal.
        /// </summary>
        private async Task<string?> ExecutePostRequestAsync(
            ChromiumWebBrowser browser,
            string url,
            string requestBody)
        {
            try
            {
                // onload resolves with the raw response text whatever the HTTP status, and onerror
                // resolves with a small JSON error object instead of rejecting, so a string comes
                // back unless the script itself fails.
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

                // CefSharp waits for the returned Promise and places its resolved value in Result;
                // Success is false when evaluation fails.
                var result = await browser.EvaluateScriptAsync(script);

                if (result.Success && result.Result != null)
                {
                    // The resolved value is the response string, so ToString returns the text
                    // unchanged.
                    return result.Result.ToString();
                } // 结束条件判断

                return null;
            }
            catch (Exception)
            {
                // Any exception here reaches the caller as a null response, which it reports as
                // empty.
                return null;
            } // 结束异常捕获
        } // 结束方法定义

        /// <summary>
        /// Lets the JSON sit between single quotes in JavaScript. Backslashes are doubled first so
        /// the backslashes added for quotes and line breaks are not doubled again; e.g. it's
        /// becomes it\'s, and a line break from WriteIndented becomes \n.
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
        /// Success defaults to false and PlanName is filled from the config before any request, so
        /// failed results still name the plan.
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
        /// Input to BuildRequestBody: null AreaIds, TimeConfig or AdzoneList select the built-in
        /// defaults, and a null CampaignGroupId or CampaignGroupName is sent as an empty string.
        /// </summary>
        public class CreatePlanConfig
        {
            public string CampaignName { get; set; } = string.Empty;
            public SmartPromotionType PromotionType { get; set; }
            public long? CampaignGroupId
            {
                get; set;
            } // 结束属性
            public string? CampaignGroupName
            {
                get; set;
            } // 结束属性
            /// <summary>
            /// Sent as constraintValue through ToString (default "0.1") and, for ROI and
            /// CartCollection, also sets the ruleCommand threshold.
            /// </summary>
            public decimal ConstraintValue { get; set; } = 0.1m;
            /// <summary>
            /// Serialized as a JSON number, while the standard service sends its day budget as a
            /// string.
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
        /// One adzoneList entry; when AdzoneList is null a single built-in entry with an empty
        /// Discount and status start is sent instead.
        /// </summary>
        public class AdzoneConfig
        {
            [JsonPropertyName("adzoneId")]
            public string AdzoneId { get; set; } = string.Empty;
            [JsonPropertyName("discount")]
            public string Discount { get; set; } = string.Empty;
            [JsonPropertyName("status")]
            public string Status { get; set; } = "start";
        } // 结束类定义
    } // 结束类定义
} // 结束命名空间
