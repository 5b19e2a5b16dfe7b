/*
 * Manages a product license and per-shop activations by combining a remote licensing client with
 * three JSON files in a per-user local application data folder. LoadLicense reads the license, the
 * activated-shop list and the trial-shop set into fields. The activation, trial, verify and unbind
 * methods change those fields and then rewrite the affected file. Shop queries take an account
 * string whose text before the first colon is the shop id, and they only consult the in-memory
 * list, so they see empty data until LoadLicense has run. A trial can be recorded locally by
 * GetTrialActivation or registered with the server by RegisterTrialActivationAsync, and both paths
 * mark the shop in the trial set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Xmt.Sdk.Licensing;

namespace PelneFen.Services;

/// <summary>
/// 授权服务 - 使用 Xmt.Sdk.Licensing 统一授权管理
/// 支持多店铺独立激活和授权
/// </summary>
public class LicenseService
{
    private const string ApiBaseUrl = "https://api.licensing.example";
    private const string ProjectId = "YOUR_PROJECT_ID";
    private const string LicenseFile = "license.json";
    private const string ActivatedShopsFile = "activated_shops.json"; // 已激活店铺列表
    private const string TrialShopsFile = "trial_shops.json"; // 试用过的店铺列表
    /// <summary>
    /// Used both as the local trial length and as the fallback when the server's trial response
    /// omits the expiry or the remaining days.
    /// </summary>
    private const int TrialDays = 15; // 试用期15天
    
    /// <summary>
    /// Built once in the constructor and used by ActivateAsync, ActivateShopAsync, VerifyAsync,
    /// BindShopAsync and UnbindAsync; RegisterTrialActivationAsync posts with its own HttpClient
    /// instead.
    /// </summary>
    private readonly LicenseClient _client;
    /// <summary>
    /// Null until a license file is loaded or ActivateAsync succeeds; VerifyAsync, BindShopAsync
    /// and UnbindAsync return early while it is null.
    /// </summary>
    private LicenseInfo? _licenseInfo;
    /// <summary>
    /// The add paths look up an existing entry by ShopId first, so each id normally appears once;
    /// expired entries stay in the list.
    /// </summary>
    private List<ActivatedShop> _activatedShops = new();
    /// <summary>
    /// Ids are only ever added here, so a shop keeps its trial mark after its activation expires.
    /// </summary>
    private HashSet<string> _trialShops = new(); // 试用过的店铺ID

    public LicenseService()
    {
        _client = new LicenseClient(ApiBaseUrl, ProjectId);
    }

    #region 属性

    /// <summary>
    /// Reflects only the license-code activation; per-shop activations do not affect it, and
    /// VerifyAsync can turn it false.
    /// </summary>
    public bool IsActivated => _licenseInfo != null && _licenseInfo.IsValid;
    public LicenseInfo? License => _licenseInfo;
    /// <summary>
    /// Returns the live list rather than a copy, so a caller's edits become part of the next save.
    /// </summary>
    public List<ActivatedShop> ActivatedShops => _activatedShops;

    #endregion

    #region 加载/保存授权信息

    /// <summary>
    /// 从本地文件加载授权信息
    /// </summary>
    public void LoadLicense()
    {
        // A missing file leaves the current license as it is, while unreadable or malformed JSON
        // clears it to null; the shop list and trial set are loaded afterwards in either case.
        try
        {
            var path = GetLicensePath();
            if (System.IO.File.Exists(path))
            {
                var json = System.IO.File.ReadAllText(path);
                _licenseInfo = System.Text.Json.JsonSerializer.Deserialize<LicenseInfo>(json);
            }
        }
        catch { _licenseInfo = null; }
        
        // 加载已激活店铺列表
        LoadActivatedShops();
        // 加载试用店铺列表
        LoadTrialShops();
    }

    #endregion

    #region 店铺级别激活方法

    /// <summary>
    /// 检查店铺是否可以领取试用（本地记录）
    /// </summary>
    /// <param name="taobaoAccount">淘宝账号，格式: shopId:shopName</param>
    /// <returns>true 表示可以领取，false 表示已领取过</returns>
    public bool CanGetTrialActivation(string taobaoAccount)
    {
        // A current, unexpired activation blocks a trial; otherwise only the trial set decides, so
        // an expired entry in the shop list does not block here.
        var shopId = ExtractShopId(taobaoAccount);
        // 检查是否已激活
        if (IsShopActivated(taobaoAccount))
        {
            return false;
        }
        // 检查是否已领取过试用
        return !_trialShops.Contains(shopId);
    }

    /// <summary>
    /// 领取试用激活（本地记录）
    /// </summary>
    /// <param name="shopId">店铺ID</param>
    /// <param name="shopName">店铺名称</param>
    /// <returns>激活结果</returns>
    public ShopActivateResult GetTrialActivation(string shopId, string shopName)
    {
        // 检查是否已领取过试用
        if (_trialShops.Contains(shopId))
        {
            // This is checked before the shop list, so a shop that already had a trial gets this
            // message even if it also has an entry in the list.
            return new ShopActivateResult { Success = false, Message = "该店铺已领取过试用" };
        }
        
        // 检查是否已经在 activated_shops 中
        var existing = _activatedShops.FirstOrDefault(s => s.ShopId == shopId);
        // Any entry blocks the trial, including one that has already expired.
        if (existing != null)
        {
            return new ShopActivateResult { Success = false, Message = "该店铺已激活" };
        }
        
        // 本地记录试用
        var now = DateTime.Now;
        // Expiry counts from the current local time, e.g. a trial taken on day 0 at 10:00 expires
        // on day 15 at 10:00.
        var expiry = now.AddDays(TrialDays);
        
        // RemainingDays is stored as a snapshot and never recomputed; GetShopActivationStatus
        // derives the live figure from ExpiresAt instead.
        _activatedShops.Add(new ActivatedShop
        {
            ShopId = shopId,
            ShopName = shopName,
            ActivatedAt = now,
            ExpiresAt = expiry,
            RemainingDays = TrialDays
        });
        
        // Marking the shop here refuses later trial requests even after this entry expires.
        _trialShops.Add(shopId);
        
        // Both files are rewritten immediately; a write error is swallowed, so memory and disk can
        // differ until the next successful save.
        SaveActivatedShops();
        SaveTrialShops();
        
        return new ShopActivateResult 
        { 
            Success = true, 
            Message = $"试用激活成功，有效期{TrialDays}天",
            IsNewActivation = true,
            RemainingDays = TrialDays,
            ExpiresAt = expiry
        };
    }

    /// <summary>
    /// 调用服务器注册试用激活（记录到数据库）
    /// </summary>
    /// <param name="shopId">店铺ID</param>
    /// <param name="shopName">店铺名称</param>
    /// <returns>激活结果</returns>
    public async Task<ShopActivateResult> RegisterTrialActivationAsync(string shopId, string shopName)
    {
        try
        {
            // A new client is created for each call and disposed on return; the request carries
            // the project id and this machine's code.
            using var httpClient = new System.Net.Http.HttpClient();
            var request = new
            {
                shopId,
                shopName,
                project = ProjectId,
                machineCode = MachineCodeHelper.GetMachineCode()
            };
            
            var response = await httpClient.PostAsJsonAsync(
                $"{ApiBaseUrl}/api/license/trial-activate", request);
            
            // A non-success status skips parsing and falls through to the generic server-error
            // result.
            if (response.IsSuccessStatusCode)
            {
                var result = await response.Content
                    .ReadFromJsonAsync<TrialActivateResponse>();
                    
                if (result != null && result.Success)
                {
                    // 本地缓存激活成功
                    var now = DateTime.Now;
                    
                    // Server values take precedence, with the local trial length as the fallback,
                    // e.g. a missing ExpiresAt gives now plus 15 days.
                    var expiry = result.ExpiresAt ?? now.AddDays(TrialDays);
                    
                    var existing = _activatedShops.FirstOrDefault(s => s.ShopId == shopId);
                    // Unlike GetTrialActivation, an existing entry is refreshed in place rather
                    // than rejected, and it keeps its original ActivatedAt.
                    if (existing == null)
                    {
                        _activatedShops.Add(new ActivatedShop
                        {
                            ShopId = shopId,
                            ShopName = shopName,
                            ActivatedAt = now,
                            ExpiresAt = expiry,
                            RemainingDays = result.RemainingDays ?? TrialDays
                        });
                    }
                    else
                    {
                        existing.ShopName = shopName;
                        existing.ExpiresAt = expiry;
                        existing.RemainingDays = result.RemainingDays ?? TrialDays;
                    }
                    
                    // HashSet.Add ignores an id that is already present, so repeated registrations
                    // leave one entry.
                    _trialShops.Add(shopId);
                    SaveActivatedShops();
                    SaveTrialShops();
                    
                    return new ShopActivateResult 
                    { 
                        Success = true, 
                        Message = result.Message ?? "试用激活成功",
                        IsNewActivation = true,
                        RemainingDays = result.RemainingDays ?? TrialDays,
                        ExpiresAt = expiry
                    };
                }
                
                // A parsed response with Success false passes the server's message through; a null
                // body falls to the generic message below.
                if (result != null)
                {
                    return new ShopActivateResult { Success = false, Message = result.Message ?? "试用激活失败" };
                }
            }
            return new ShopActivateResult { Success = false, Message = "服务端响应异常，请稍后重试" };
        }
        catch (Exception ex)
        {
            // Any exception, including network and JSON errors, becomes a failed result instead of
            // propagating to the caller.
            return new ShopActivateResult { Success = false, Message = "网络错误，请稍后重试：" + ex.Message };
        }
    }

    /// <summary>
    /// 检查店铺是否已激活
    /// </summary>
    /// <param name="taobaoAccount">淘宝账号，格式: shopId:shopName</param>
    /// <returns>true 表示已激活</returns>
    public bool IsShopActivated(string taobaoAccount)
    {
        var shopId = ExtractShopId(taobaoAccount);
        // The >= comparison keeps a shop activated up to its exact expiry instant; the stored
        // RemainingDays is not consulted.
        return _activatedShops.Any(s => s.ShopId == shopId && s.ExpiresAt >= DateTime.Now);
    }
    
    /// <summary>
    /// 获取单个店铺的激活状态详情
    /// </summary>
    public ShopActivationStatusInfo GetShopActivationStatus(string taobaoAccount)
    {
        var shopId = ExtractShopId(taobaoAccount);
        // Takes the first matching entry and decides the status from ExpiresAt alone.
        var shop = _activatedShops.FirstOrDefault(s => s.ShopId == shopId);
        
        if (shop == null)
        {
            return new ShopActivationStatusInfo
            {
                Status = ShopActivationStatus.NotActivated,
                StatusText = "未激活",
                StatusColor = "#999999",
                RemainingDays = 0
            };
        }
        
        // An expiry strictly earlier than now counts as expired, which matches the >= test in
        // IsShopActivated.
        if (shop.ExpiresAt < DateTime.Now)
        {
            return new ShopActivationStatusInfo
            {
                Status = ShopActivationStatus.Expired,
                StatusText = "已过期",
                StatusColor = "#EF4444",
                RemainingDays = 0
            };
        }
        
        // Whole days are truncated, e.g. 2.9 days left shows 2 and less than one day shows 0 while
        // the status is still Active; Math.Max keeps the result non-negative if the clock passes
        // the expiry between the two reads.
        var remainingDays = Math.Max(0, (int)(shop.ExpiresAt - DateTime.Now).TotalDays);
        return new ShopActivationStatusInfo
        {
            Status = ShopActivationStatus.Active,
            StatusText = $"剩余 {remainingDays} 天",
            StatusColor = "#22C55E",
            RemainingDays = remainingDays,
            ExpiresAt = shop.ExpiresAt
        };
    }

    /// <summary>
    /// 从淘宝账号字符串中提取主键
    /// 账号格式: "主键:名称" 如 "ABCD-EFGH-IJKL-MNOP:张三"
    /// </summary>
    public static string ExtractShopId(string taobaoAccount)
    {
        // Null or empty input yields an empty id.
        if (string.IsNullOrEmpty(taobaoAccount))
            return string.Empty;
        
        // 格式: "主键:名称" → 提取主键部分
        var parts = taobaoAccount.Split(':');
        // Only the text before the first colon is kept: "A1:Shop" gives "A1", "A:B:C" gives "A",
        // and input without a colon is returned whole.
        return parts[0];
    }

    /// <summary>
    /// 使用授权码激活
    /// </summary>
    public async Task<(bool Success, string Message)> ActivateAsync(string code)
    {
        // Only a successful server result changes local state; a failure just returns the server's
        // message or a default.
        var result = await _client.ActivateAsync(code);
        
        if (result.Success)
        {
            // A missing expiry is treated as no expiry (DateTime.MaxValue), missing remaining days
            // as 0, and a missing bind type as "shop".
            _licenseInfo = new LicenseInfo
            {
                Code = code,
                IsValid = true,
                ExpiresAt = result.ExpiresAt ?? DateTime.MaxValue,
                RemainingDays = result.RemainingDays ?? 0,
                BindType = result.BindType ?? "shop",
                LastVerified = DateTime.Now
            };
            SaveLicense();
            return (true, "激活成功！");
        }
        
        return (false, result.Message ?? "激活失败");
    }
    
    /// <summary>
    /// 激活指定店铺
    /// </summary>
    public async Task<ShopActivateResult> ActivateShopAsync(string shopId, string shopName, string code)
    {
        // On success the local entry is created or refreshed with the same defaults as
        // ActivateAsync: no expiry becomes DateTime.MaxValue and no day count becomes 0.
        var result = await _client.ActivateShopAsync(code, shopId, shopName);
        
        if (result.Success)
        {
            // 更新本地激活的店铺列表
            var existing = _activatedShops.FirstOrDefault(s => s.ShopId == shopId);
            if (existing == null)
            {
                _activatedShops.Add(new ActivatedShop
                {
                    ShopId = shopId,
                    ShopName = shopName,
                    ActivatedAt = DateTime.Now,
                    ExpiresAt = result.ExpiresAt ?? DateTime.MaxValue,
                    RemainingDays = result.RemainingDays ?? 0
                });
            }
            else
            {
                existing.ShopName = shopName;
                existing.ExpiresAt = result.ExpiresAt ?? DateTime.MaxValue;
                existing.RemainingDays = result.RemainingDays ?? 0;
            }
            // Only the shop list is saved here; the trial set is left unchanged.
            SaveActivatedShops();
            
            return new ShopActivateResult
            {
                Success = true,
                Message = result.Message ?? "激活成功",
                IsNewActivation = result.IsNewActivation,
                RemainingDays = result.RemainingDays ?? 0,
                ExpiresAt = result.ExpiresAt
            };
        }
        
        return new ShopActivateResult { Success = false, Message = result.Message ?? "激活失败" };
    }

    /// <summary>
    /// 后台定期验证
    /// </summary>
    public async Task<bool> VerifyAsync()
    {
        // Without a license there is nothing to verify, and no network call is made.
        if (_licenseInfo == null) return false;
        
        var result = await _client.VerifyAsync(_licenseInfo.Code);
        // A valid answer refreshes the stored figures and saves them; an invalid one only clears
        // IsValid in memory and does not rewrite the file.
        if (result.Valid)
        {
            _licenseInfo.RemainingDays = result.RemainingDays ?? 0;
            _licenseInfo.ExpiresAt = result.ExpiresAt ?? DateTime.MaxValue;
            _licenseInfo.LastVerified = DateTime.Now;
            _licenseInfo.IsValid = true;
            SaveLicense();
            return true;
        }
        
        _licenseInfo.IsValid = false;
        return false;
    }

    /// <summary>
    /// 绑定店铺
    /// </summary>
    public async Task<(bool Success, string Message, int Current, int Max)> BindShopAsync(string shopId, string? shopName = null)
    {
        // Returns zero counts when no license is loaded; otherwise the server's counts pass
        // straight through, and local state is unchanged.
        if (_licenseInfo == null) return (false, "请先激活", 0, 0);
        
        var result = await _client.BindShopAsync(_licenseInfo.Code, shopId, shopName);
        return (result.Success, result.Message ?? "", result.CurrentShops, result.MaxShops);
    }

    /// <summary>
    /// 解绑店铺
    /// </summary>
    public async Task<(bool Success, string Message)> UnbindAsync()
    {
        if (_licenseInfo == null) return (false, "未激活");
        
        // On success only RemainingDays is updated and saved; IsValid and the code stay as they
        // were.
        var result = await _client.UnbindAsync(_licenseInfo.Code);
        if (result.Success)
        {
            _licenseInfo.RemainingDays = result.RemainingDays ?? 0;
            SaveLicense();
        }
        return (result.Success, result.Message ?? "解绑失败");
    }

    /// <summary>
    /// 获取授权状态文本
    /// </summary>
    public string GetLicenseStatusText()
    {
        // The text reports only the first entry in list order, using its stored RemainingDays
        // snapshot rather than a value derived from ExpiresAt.
        if (_activatedShops.Count == 0) return "未激活任何店铺";
        var shop = _activatedShops.FirstOrDefault();
        if (shop != null)
            return $"已激活 {shop.ShopName}，剩余 {shop.RemainingDays} 天";
        return $"已激活 {_activatedShops.Count} 个店铺";
    }

    #endregion

    #region 私有方法

    private void SaveLicense()
    {
        try
        {
            var path = GetLicensePath();
            // The field may be null, in which case JSON null is written and loads back as no
            // license; write errors are ignored.
            var json = System.Text.Json.JsonSerializer.Serialize(_licenseInfo, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
            System.IO.File.WriteAllText(path, json);
        }
        catch { }
    }
    
    private void SaveActivatedShops()
    {
        try
        {
            var path = GetActivatedShopsPath();
            // The whole list is rewritten each time, including expired entries, together with a
            // fresh timestamp.
            var data = new ActivatedShopsData
            {
                ActivatedShops = _activatedShops,
                LastUpdated = DateTime.Now
            };
            var json = System.Text.Json.JsonSerializer.Serialize(data, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
            System.IO.File.WriteAllText(path, json);
        }
        catch { }
    }
    
    private void LoadActivatedShops()
    {
        try
        {
            var path = GetActivatedShopsPath();
            if (System.IO.File.Exists(path))
            {
                var json = System.IO.File.ReadAllText(path);
                var data = System.Text.Json.JsonSerializer.Deserialize<ActivatedShopsData>(json);
                // A file with a missing or null list leaves the current list unchanged, while read
                // or parse errors reset it to empty.
                if (data?.ActivatedShops != null)
                {
                    _activatedShops = data.ActivatedShops;
                }
            }
        }
        catch { _activatedShops = new List<ActivatedShop>(); }
    }

    private string GetLicensePath()
    {
        // Each path helper builds the same per-user folder and creates it if it is absent, so the
        // first save has a folder to write into.
        var dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelneFen");
        if (!System.IO.Directory.Exists(dir))
            System.IO.Directory.CreateDirectory(dir);
        return System.IO.Path.Combine(dir, LicenseFile);
    }
    
    private string GetActivatedShopsPath()
    {
        var dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelneFen");
        if (!System.IO.Directory.Exists(dir))
            System.IO.Directory.CreateDirectory(dir);
        return System.IO.Path.Combine(dir, ActivatedShopsFile);
    }
    
    private void SaveTrialShops()
    {
        try
        {
            var path = GetTrialShopsPath();
            // The set is written as a plain list; order does not matter because loading rebuilds a
            // HashSet, which also drops duplicates.
            var data = new TrialShopsData
            {
                ShopIds = _trialShops.ToList(),
                LastUpdated = DateTime.Now
            };
            var json = System.Text.Json.JsonSerializer.Serialize(data, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
            System.IO.File.WriteAllText(path, json);
        }
        catch { }
    }
    
    private void LoadTrialShops()
    {
        try
        {
            var path = GetTrialShopsPath();
            if (System.IO.File.Exists(path))
            {
                var json = System.IO.File.ReadAllText(path);
                var data = System.Text.Json.JsonSerializer.Deserialize<TrialShopsData>(json);
                // Uses the same fallback as LoadActivatedShops: a missing list keeps the current
                // set, and errors empty it.
                if (data?.ShopIds != null)
                {
                    _trialShops = new HashSet<string>(data.ShopIds);
                }
            }
        }
        catch { _trialShops = new HashSet<string>(); }
    }
    
    private string GetTrialShopsPath()
    {
        var dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelneFen");
        if (!System.IO.Directory.Exists(dir))
            System.IO.Directory.CreateDirectory(dir);
        return System.IO.Path.Combine(dir, TrialShopsFile);
    }

    #endregion
}

/// <summary>
/// 授权信息
/// </summary>
public class LicenseInfo
{
    /// <summary>
    /// Shape of the license file; ActivateAsync and VerifyAsync set IsValid, and IsActivated reads
    /// it.
    /// </summary>
    public bool IsValid { get; set; }
    public DateTime ExpiresAt { get; set; }
    public int RemainingDays { get; set; }
    public string Code { get; set; } = "";
    public string BindType { get; set; } = "shop";
    public DateTime LastVerified { get; set; }
    public List<string> BoundShops { get; set; } = new();
}

/// <summary>
/// 已激活的店铺
/// </summary>
public class ActivatedShop
{
    /// <summary>
    /// Holds the part of an account string before the first colon, as produced by ExtractShopId.
    /// </summary>
    public string ShopId { get; set; } = "";
    public string ShopName { get; set; } = "";
    public DateTime ActivatedAt { get; set; }
    public DateTime ExpiresAt { get; set; }
    /// <summary>
    /// A snapshot taken when the entry is written; status checks use ExpiresAt instead.
    /// </summary>
    public int RemainingDays { get; set; }
}

/// <summary>
/// 已激活店铺列表（用于持久化）
/// </summary>
public class ActivatedShopsData
{
    /// <summary>
    /// Root object of the activated-shops file; LastUpdated is written on every save but not read
    /// on load.
    /// </summary>
    public List<ActivatedShop> ActivatedShops { get; set; } = new();
    public DateTime LastUpdated { get; set; }
}

/// <summary>
/// 试用店铺列表（用于持久化）
/// </summary>
public class TrialShopsData
{
    /// <summary>
    /// Stored as a list and rebuilt into a HashSet on load.
    /// </summary>
    public List<string> ShopIds { get; set; } = new();
    public DateTime LastUpdated { get; set; }
}

/// <summary>
/// 店铺激活结果
/// </summary>
public class ShopActivateResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = "";
    /// <summary>
    /// Always true for trials; code activation copies the server's flag.
    /// </summary>
    public bool IsNewActivation { get; set; }
    public int RemainingDays { get; set; }
    /// <summary>
    /// Null when code activation returns no expiry, even though the stored entry then uses
    /// DateTime.MaxValue.
    /// </summary>
    public DateTime? ExpiresAt { get; set; }
}

/// <summary>
/// 单个店铺激活状态信息
/// </summary>
public class ShopActivationStatusInfo
{
    public ShopActivationStatus Status { get; set; }
    public string StatusText { get; set; } = "";
    public string StatusColor { get; set; } = "#999999";
    public int RemainingDays { get; set; }
    /// <summary>
    /// Left at its default for NotActivated and Expired results.
    /// </summary>
    public DateTime ExpiresAt { get; set; }
}

/// <summary>
/// 服务端试用激活响应
/// </summary>
public class TrialActivateResponse
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    /// <summary>
    /// These fields are nullable because the server may omit them; RegisterTrialActivationAsync
    /// substitutes the trial length when they are absent.
    /// </summary>
    public int? RemainingDays { get; set; }
    public DateTime? ExpiresAt { get; set; }
}
