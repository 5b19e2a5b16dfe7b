/*
 * Runs an automatic optimization script against one or more shop accounts and pauses or deletes
 * the ad plans whose metrics meet the script's conditions. ExecuteAsync picks the target shops,
 * then handles them one after another in ExecuteForShopAsync: that method gets the shop's browser
 * and login token, fetches plan data for a date window, filters the plans with the script's
 * conditions and hands the matches to the pause or delete routine. Those routines send requests
 * from inside the shop's browser page, so the page's session goes with them, and they wait between
 * requests. SetBrowserProvider must be called before ExecuteAsync, or every shop fails. Progress
 * is reported through ProgressChanged and the console, and successful changes are written to the
 * operation log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using CefSharp;
using CefSharp.Wpf;
using PelneFen.Models;

namespace PelneFen.Services;

public class ScriptExecutionService
{
    private readonly OperationLogService _logService;
    private readonly AccountService _accountService;
    private readonly PlanListApiService _planListApiService;
    /// <summary>
    /// Maps a shop id to that shop's open browser. It stays null until SetBrowserProvider is
    /// called, and then every shop ends with the "no browser instance" error.
    /// </summary>
    private Func<string, ChromiumWebBrowser?>? _getBrowserFunc;

    public event EventHandler<ExecutionProgressEventArgs>? ProgressChanged;

    /// <summary>
    /// Each instance creates its own log, account and plan-list services instead of receiving them
    /// from the caller.
    /// </summary>
    public ScriptExecutionService()
    {
        _logService = new OperationLogService();
        _accountService = new AccountService();
        _planListApiService = new PlanListApiService();
    }

    public void SetBrowserProvider(Func<string, ChromiumWebBrowser?> getBrowserFunc)
    {
        _getBrowserFunc = getBrowserFunc;
    }

    public async Task<ScriptExecutionResult> ExecuteAsync(AutoOptimizeScript script)
    {
        // StartTime is set first so that even the early exit and the exception path return a
        // result with both timestamps.
        var result = new ScriptExecutionResult { StartTime = DateTime.Now };
        
        try
        {
            Console.WriteLine($"[ScriptExecutionService] 开始执行脚本: {script.Name}");
            
            // An empty target list is the only case that ends before any shop is visited.
            var targetShops = GetTargetShops(script);
            if (targetShops.Count == 0)
            {
                result.Success = false;
                result.ErrorMessage = "没有找到目标店铺";
                result.EndTime = DateTime.Now;
                return result;
            }

            int totalProcessed = 0;
            int totalSuccess = 0;
            int totalFailed = 0;
            var errors = new List<string>();

            // Shops run one at a time. Each shop's own exceptions are caught in
            // ExecuteForShopAsync, so one failing shop does not stop the rest.
            foreach (var shop in targetShops)
            {
                var shopResult = await ExecuteForShopAsync(script, shop);
                totalProcessed += shopResult.ProcessedCount;
                totalSuccess += shopResult.SuccessCount;
                totalFailed += shopResult.FailCount;
                
                if (!string.IsNullOrEmpty(shopResult.Error))
                {
                    errors.Add($"{shop.ShopName}: {shopResult.Error}");
                }
            }

            result.ProcessedCount = totalProcessed;
            // Success means no plan failed and no shop reported an error (such as having no
            // browser or no token); the reasons are in ErrorMessage.
            result.Success = totalFailed == 0 && errors.Count == 0;
            result.Message = $"处理了 {totalProcessed} 个计划，成功 {totalSuccess} 个，失败 {totalFailed} 个";
            
            if (errors.Count > 0)
            {
                // At most five shop errors are kept, one per line. With seven errors the text is
                // the first five lines followed directly by "... 等7个错误".
                result.ErrorMessage = string.Join("\n", errors.Take(5));
                if (errors.Count > 5)
                {
                    result.ErrorMessage += $"... 等{errors.Count}个错误";
                }
            }

            result.EndTime = DateTime.Now;
            Console.WriteLine($"[ScriptExecutionService] 脚本执行完成: {script.Name}, 处理: {totalProcessed}, 成功: {totalSuccess}");
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.ErrorMessage = ex.Message;
            result.EndTime = DateTime.Now;
            Console.WriteLine($"[ScriptExecutionService] 脚本执行异常: {script.Name}, 错误: {ex.Message}");
        }

        return result;
    }

    /// <summary>
    /// Filters the full account list rather than looking up the ids. Unknown ids are ignored,
    /// duplicate ids add no shop twice, and the order follows the account list.
    /// </summary>
    private List<Account> GetTargetShops(AutoOptimizeScript script)
    {
        var allAccounts = _accountService.GetAllAccounts();
        
        if (script.IsAllShops)
        {
            return allAccounts;
        }
        else
        {
            return allAccounts.Where(a => script.TargetShopIds.Contains(a.Id)).ToList();
        }
    }

    /// <summary>
    /// The checks run in a fixed order: browser, token, unsupported plan type, fetch, filter. The
    /// first check that fails sets Error and returns with all counts at zero.
    /// </summary>
    private async Task<ShopExecutionResult> ExecuteForShopAsync(AutoOptimizeScript script, Account shop)
    {
        var result = new ShopExecutionResult { ShopId = shop.Id, ShopName = shop.ShopName };
        
        try
        {
            var browser = _getBrowserFunc?.Invoke(shop.Id);
            if (browser == null)
            {
                result.Error = "无法获取浏览器实例，请确保该店铺已在无界浏览中打开";
                return result;
            }

            var tokenInfo = GlobalTokenService.Instance.GetToken(shop.Id);
            // The token's CsrfId is required because every pause or delete request puts it in both
            // the URL and the body.
            if (tokenInfo == null || string.IsNullOrEmpty(tokenInfo.CsrfId))
            {
                result.Error = "未获取到登录凭证，请确保已在无界浏览中打开阿里妈妈页面";
                return result;
            }

            OnProgress(shop.Id, shop.ShopName, "正在获取计划数据...");
            
            // The window is the script's DataDays days ending today (1 = today only, 7 = today and
            // the 6 days before), and it is recomputed on every shop.
            var today = DateTime.Today;
            var startDate = today.AddDays(1 - script.DataDays);
            var endDate = today;

            // Plan types other than 1 and 2 map to an empty promotion type. Type 3 is rejected
            // just below, so only other values are fetched with "".
            string promotionType = script.PlanType switch
            {
                1 => "standard",
                2 => "smart",
                _ => ""
            };
            
            if (script.PlanType == 3)
            {
                result.Error = "人群定向计划的自动优化暂不支持";
                return result;
            }

            var fetchResult = await _planListApiService.GetPlansAsync(shop.Id, browser, startDate, endDate, promotionType);
            
            // A fetch that succeeds but returns no plans is also recorded as an error, so the
            // script's overall Success becomes false. The fallback text is used only when Message
            // is null.
            if (!fetchResult.Success || fetchResult.Plans.Count == 0)
            {
                result.Error = fetchResult.Message ?? "获取计划数据失败或数据为空";
                return result;
            }

            OnProgress(shop.Id, shop.ShopName, $"获取到 {fetchResult.Plans.Count} 个计划，正在筛选...");

            var matchedPlans = FilterPlans(fetchResult.Plans, script);
            
            // Having no matching plans is not an error. Only Message is set, and ExecuteAsync does
            // not read it.
            if (matchedPlans.Count == 0)
            {
                result.Message = "没有符合条件的计划";
                OnProgress(shop.Id, shop.ShopName, "没有符合条件的计划");
                return result;
            }

            OnProgress(shop.Id, shop.ShopName, $"找到 {matchedPlans.Count} 个符合条件的计划，正在执行操作...");

            var actionResult = await ExecuteActionAsync(script, matchedPlans, shop, browser, tokenInfo);
            result.ProcessedCount = actionResult.ProcessedCount;
            result.SuccessCount = actionResult.SuccessCount;
            result.FailCount = actionResult.FailCount;
            // Error is copied even when some plans succeeded, so a shop can report both successes
            // and an error.
            result.Error = actionResult.Error;
            
            if (actionResult.SuccessCount > 0)
            {
                var planTypeName = script.PlanType switch
                {
                    1 => "标准计划",
                    2 => "智能推广",
                    _ => "计划"
                };
                var actionName = script.ActionType switch
                {
                    OptimizeActionType.Pause => "暂停",
                    OptimizeActionType.Delete => "删除",
                    _ => "操作"
                };
                // Fifty or fewer successes are logged as one batch with a line per plan. More than
                // fifty are logged as a single summary line. Each plan title is looked up in the
                // matched list and falls back to "" when no plan with that id is found.
                if (actionResult.SuccessCount <= 50)
                {
                    var batchDetails = actionResult.SuccessPlanIds.Select(id => {
                        var plan = matchedPlans.FirstOrDefault(p => p.PlanId == id);
                        return new OperationLogService.BatchDetailItem
                        {
                            ItemId = id,
                            ItemTitle = plan?.PlanName ?? ""
                        };
                    }).ToList();
                    _logService.LogBatch(shop.Id, shop.ShopName, planTypeName, actionName, batchDetails, $"自动优化[{script.Name}] {actionName}了 {actionResult.SuccessCount} 个计划");
                }
                else
                {
                    _logService.Log(shop.Id, shop.ShopName, planTypeName, actionName, $"自动优化[{script.Name}] 批量{actionName}了 {actionResult.SuccessCount} 个计划");
                }
            }
        }
        catch (Exception ex)
        {
            result.Error = ex.Message;
            Console.WriteLine($"[ScriptExecutionService] ExecuteForShopAsync 异常: {ex.Message}");
        }

        return result;
    }

    /// <summary>
    /// With no conditions, every fetched plan matches, whatever ConditionLogic is set to.
    /// </summary>
    private List<PlanData> FilterPlans(List<PlanData> plans, AutoOptimizeScript script)
    {
        if (script.Conditions == null || script.Conditions.Count == 0)
        {
            return plans;
        }

        return plans.Where(plan => MatchesConditions(plan, script)).ToList();
    }

    /// <summary>
    /// Counts how many conditions hold and then applies the logic mode. For example, with three
    /// conditions of which two hold, All/And gives false, Any gives true, and Count gives true when
    /// MinConditionCount is 2 or lower. An unrecognised mode matches nothing.
    /// </summary>
    private bool MatchesConditions(PlanData plan, AutoOptimizeScript script)
    {
        int matchCount = 0;

        foreach (var condition in script.Conditions)
        {
            if (EvaluateCondition(plan, condition))
            {
                matchCount++;
            }
        }

        return script.ConditionLogic switch
        {
            ConditionLogic.All or ConditionLogic.And => matchCount == script.Conditions.Count,
            ConditionLogic.Any => matchCount > 0,
            ConditionLogic.Count => matchCount >= script.MinConditionCount,
            _ => false
        };
    }

    private bool EvaluateCondition(PlanData plan, OptimizeCondition condition)
    {
        // An unknown field name or a value that cannot be parsed makes the condition false. A plan
        // showing "--" therefore fails even a "!=" condition.
        var fieldValue = GetFieldValue(plan, condition.Field);
        if (fieldValue == null) return false;

        return EvaluateOperator(fieldValue, condition.Operator, condition.Value);
    }

    private double? GetFieldValue(PlanData plan, string field)
    {
        // Field names must match exactly, including case, or the condition never holds.
        return field switch
        {
            "Impressions" => ParseDouble(plan.Impressions),
            "Clicks" => ParseDouble(plan.Clicks),
            "Cost" => ParseDouble(plan.Cost),
            "GMV" => ParseDouble(plan.GMV),
            "Orders" => ParseDouble(plan.Orders),
            "Ctr" => ParsePercent(plan.Ctr),
            "Cvr" => ParsePercent(plan.CVR),
            "ROI" => ParseDouble(plan.ROI),
            "CartCount" => ParseDouble(plan.CartCount),
            "FavoriteCount" => ParseDouble(plan.FavoriteCount),
            "Cpc" => ParseDouble(plan.Cpc),
            "CPM" => ParseDouble(plan.CPM),
            "CartRate" => ParsePercent(plan.CartRate),
            "LaunchDays" => ParseLaunchDays(plan.LaunchDays),
            _ => null
        };
    }

    /// <summary>
    /// Strips "%" and "¥" and trims before parsing with the current culture's number format, so
    /// "¥12.5" gives 12.5. "--", null and empty give null.
    /// </summary>
    private double? ParseDouble(string? value)
    {
        if (string.IsNullOrEmpty(value) || value == "--") return null;
        if (double.TryParse(value.Replace("%", "").Replace("¥", "").Trim(), out var result))
        {
            return result;
        }
        return null;
    }

    /// <summary>
    /// Percent fields keep their displayed scale: "3.5%" becomes 3.5, not 0.035. Condition values
    /// for Ctr, Cvr and CartRate must use that same scale.
    /// </summary>
    private double? ParsePercent(string? value)
    {
        return ParseDouble(value);
    }

    /// <summary>
    /// Unlike ParseDouble, nothing is stripped here, so only a plain number parses and text such as
    /// a unit suffix gives null.
    /// </summary>
    private double? ParseLaunchDays(string? value)
    {
        if (string.IsNullOrEmpty(value) || value == "--") return null;
        if (double.TryParse(value, out var result))
        {
            return result;
        }
        return null;
    }

    private bool EvaluateOperator(double? fieldValue, string operatorStr, double conditionValue)
    {
        if (fieldValue == null) return false;

        // Equality uses a 0.01 tolerance. A field value of 1.005 counts as equal to 1, and "!=" is
        // exactly the opposite test. An unrecognised operator is false.
        return operatorStr switch
        {
            ">" => fieldValue > conditionValue,
            "<" => fieldValue < conditionValue,
            ">=" => fieldValue >= conditionValue,
            "<=" => fieldValue <= conditionValue,
            "==" => Math.Abs(fieldValue.Value - conditionValue) < 0.01,
            "!=" => Math.Abs(fieldValue.Value - conditionValue) >= 0.01,
            _ => false
        };
    }

    private async Task<ActionExecutionResult> ExecuteActionAsync(
        AutoOptimizeScript script, 
        List<PlanData> plans, 
        Account shop, 
        ChromiumWebBrowser browser,
        GlobalTokenService.ShopTokenInfo tokenInfo)
    {
        var result = new ActionExecutionResult();

        try
        {
            // Both actions send the same fixed bizCode in the URL and in the request body.
            string bizCode = "onebpSearch";

            // Copy returns only an error with zero counts. An action type not listed here returns
            // an empty result with no error.
            switch (script.ActionType)
            {
                case OptimizeActionType.Pause:
                    result = await PausePlansAsync(plans, shop, browser, tokenInfo, bizCode);
                    break;
                case OptimizeActionType.Delete:
                    result = await DeletePlansAsync(plans, shop, browser, tokenInfo, bizCode);
                    break;
                case OptimizeActionType.Copy:
                    result.Error = "复制计划功能暂不支持";
                    break;
            }

            // The cached plan list is invalidated only after at least one plan actually changed,
            // so later reads fetch fresh data.
            if (result.SuccessCount > 0)
            {
                PlanCacheHelper.InvalidateStandardPlanCache(shop.Id, $"自动优化[{script.Name}]");
            }
        }
        catch (Exception ex)
        {
            // If the pause or delete run throws, the result holds no counts from that run and
            // carries only the exception message.
            result.Error = ex.Message;
        }

        return result;
    }

    /// <summary>
    /// Sends pause requests in batches of ten plan ids. A batch counts as wholly succeeded or
    /// wholly failed based on the response's info.ok. For 23 plans there are three batches of 10,
    /// 10 and 3, with progress shown as 10/23, 20/23 and 23/23.
    /// </summary>
    private async Task<ActionExecutionResult> PausePlansAsync(List<PlanData> plans, Account shop, ChromiumWebBrowser browser, GlobalTokenService.ShopTokenInfo tokenInfo, string bizCode)
    {
        var result = new ActionExecutionResult();
        var successPlanIds = new List<string>();
        int batchSize = 10;
        int batches = (int)Math.Ceiling((double)plans.Count / batchSize);

        for (int i = 0; i < batches; i++)
        {
            var batchPlans = plans.Skip(i * batchSize).Take(batchSize).ToList();
            // long.Parse throws on a non-numeric PlanId. The exception leaves this loop and is
            // caught in ExecuteActionAsync.
            var planIds = batchPlans.Select(p => long.Parse(p.PlanId)).ToList();

            OnProgress(shop.Id, shop.ShopName, $"正在暂停 {Math.Min((i + 1) * batchSize, plans.Count)}/{plans.Count}（第{i + 1}/{batches}批）...");

            var requestData = new
            {
                bizCode = bizCode,
                updateParam = planIds.Select(id => new { planId = id, opt = "pause" }).ToList(),
                csrfId = tokenInfo.CsrfId,
                loginPointId = tokenInfo.LoginPointId
            };

            string traceIdPause = !string.IsNullOrEmpty(tokenInfo.TraceId) ? $"&traceId={Uri.EscapeDataString(tokenInfo.TraceId)}" : "";
            var apiUrl = $"https://one.alimama.com/campaign/updatePart.json?csrfId={Uri.EscapeDataString(tokenInfo.CsrfId)}&bizCode={bizCode}{traceIdPause}";
            var jsonBody = JsonSerializer.Serialize(requestData);
            
            // The request is made by XMLHttpRequest inside the page with credentials, so the
            // browser's session cookies are sent with it. The JSON body is placed inside a
            // single-quoted JavaScript string, which is why single quotes in it are escaped.
            // Network errors resolve with an error object instead of rejecting, and that object
            // has no info.ok, so it counts as a failure.
            var script = $@"
(function() {{
    return new Promise(function(resolve, reject) {{
        var xhr = new XMLHttpRequest();
        xhr.open('POST', '{apiUrl}', true);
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
        xhr.send('{jsonBody.Replace("'", "\\'")}');
    }});
}})();
";

            var response = await browser.EvaluateScriptAsync(script);
            
            if (response.Success && response.Result != null)
            {
                // A response that is not valid JSON becomes an empty object, which is then treated
                // as a failure.
                using var doc = ParseResponseOrEmpty(response.Result.ToString());
                var root = doc.RootElement;
                
                bool success = false;
                if (root.TryGetProperty("info", out var infoProp) && infoProp.ValueKind == JsonValueKind.Object)
                {
                    if (infoProp.TryGetProperty("ok", out var okProp) && okProp.ValueKind == JsonValueKind.True)
                    {
                        success = true;
                    }
                }

                if (success)
                {
                    result.SuccessCount += batchPlans.Count;
                    successPlanIds.AddRange(batchPlans.Select(p => p.PlanId));
                }
                else
                {
                    result.FailCount += batchPlans.Count;
                }
            }
            else
            {
                result.FailCount += batchPlans.Count;
            }
            
            result.ProcessedCount += batchPlans.Count;

            // Waits five seconds between batches, with no wait after the last one.
            if (i < batches - 1)
            {
                await Task.Delay(5000);
            }
        }

        result.SuccessPlanIds = successPlanIds;
        return result;
    }

    /// <summary>
    /// Deletes one plan per request, so each plan succeeds or fails on its own. The body uses
    /// campaignIdList instead of updateParam, but the script, the response check and the counting
    /// work as in PausePlansAsync.
    /// </summary>
    private async Task<ActionExecutionResult> DeletePlansAsync(List<PlanData> plans, Account shop, ChromiumWebBrowser browser, GlobalTokenService.ShopTokenInfo tokenInfo, string bizCode)
    {
        var result = new ActionExecutionResult();
        var successPlanIds = new List<string>();

        for (int i = 0; i < plans.Count; i++)
        {
            var plan = plans[i];
            
            OnProgress(shop.Id, shop.ShopName, $"正在删除 {i + 1}/{plans.Count}...");

            var requestData = new
            {
                bizCode = bizCode,
                campaignIdList = new long[] { long.Parse(plan.PlanId) },
                csrfId = tokenInfo.CsrfId,
                loginPointId = tokenInfo.LoginPointId
            };

            string traceIdDelete = !string.IsNullOrEmpty(tokenInfo.TraceId) ? $"&traceId={Uri.EscapeDataString(tokenInfo.TraceId)}" : "";
            var apiUrl = $"https://one.alimama.com/campaign/delete.json?csrfId={Uri.EscapeDataString(tokenInfo.CsrfId)}&bizCode={bizCode}{traceIdDelete}";
            var jsonBody = JsonSerializer.Serialize(requestData);
            
            var script = $@"
(function() {{
    return new Promise(function(resolve, reject) {{
        var xhr = new XMLHttpRequest();
        xhr.open('POST', '{apiUrl}', true);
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
        xhr.send('{jsonBody.Replace("'", "\\'")}');
    }});
}})();
";

            var response = await browser.EvaluateScriptAsync(script);
            
            if (response.Success && response.Result != null)
            {
                using var doc = ParseResponseOrEmpty(response.Result.ToString());
                var root = doc.RootElement;
                
                bool success = false;
                if (root.TryGetProperty("info", out var infoProp) && infoProp.ValueKind == JsonValueKind.Object)
                {
                    if (infoProp.TryGetProperty("ok", out var okProp) && okProp.ValueKind == JsonValueKind.True)
                    {
                        success = true;
                    }
                }

                if (success)
                {
                    result.SuccessCount++;
                    successPlanIds.Add(plan.PlanId);
                }
                else
                {
                    result.FailCount++;
                }
            }
            else
            {
                result.FailCount++;
            }
            
            result.ProcessedCount++;

            // Waits one second between requests and five seconds after every tenth. For 25 plans
            // the long waits fall after plans 10 and 20, and there is no wait after plan 25.
            if (i < plans.Count - 1)
            {
                if ((i + 1) % 10 == 0)
                {
                    await Task.Delay(5000);
                }
                else
                {
                    await Task.Delay(1000);
                }
            }
        }

        result.SuccessPlanIds = successPlanIds;
        return result;
    }

    /// <summary>
    /// The event handlers run synchronously on the caller's thread before the console line is
    /// written.
    /// </summary>
    private void OnProgress(string shopId, string shopName, string message)
    {
        ProgressChanged?.Invoke(this, new ExecutionProgressEventArgs
        {
            ShopId = shopId,
            ShopName = shopName,
            Message = message
        });
        Console.WriteLine($"[ScriptExecutionService] [{shopName}] {message}");
    }

    /// <summary>
    /// A null, empty or malformed response gives a document for "{}", so callers can always read
    /// RootElement. The caller owns the returned document and disposes it with using.
    /// </summary>
    private static JsonDocument ParseResponseOrEmpty(string? text)
    {
        try
        {
            return JsonDocument.Parse(text ?? "");
        }
        catch (JsonException)
        {
            return JsonDocument.Parse("{}");
        }
    }

    /// <summary>
    /// One shop's totals and error text. ExecuteAsync adds the counts together and prefixes Error
    /// with the shop name.
    /// </summary>
    private class ShopExecutionResult
    {
        public string ShopId { get; set; } = string.Empty;
        public string ShopName { get; set; } = string.Empty;
        public int ProcessedCount { get; set; }
        public int SuccessCount { get; set; }
        public int FailCount { get; set; }
        public string? Message { get; set; }
        public string? Error { get; set; }
    }

    private class ActionExecutionResult
    {
        public int ProcessedCount { get; set; }
        public int SuccessCount { get; set; }
        public int FailCount { get; set; }
        public string? Error { get; set; }
        /// <summary>
        /// The ids of the plans that succeeded. ExecuteForShopAsync uses them to build the per-plan
        /// log entries.
        /// </summary>
        public List<string> SuccessPlanIds { get; set; } = new List<string>();
    }
}

/// <summary>
/// Carries the shop and a status message for each ProgressChanged notification.
/// </summary>
public class ExecutionProgressEventArgs : EventArgs
{
    public string ShopId { get; set; } = string.Empty;
    public string ShopName { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}
