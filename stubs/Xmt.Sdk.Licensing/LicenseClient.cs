// Stand-in for the licence server's client, which is not served by NuGet here. It stands for a
// licence server that cannot be reached: every call refuses with a failed result. It never throws,
// makes no key and lets nothing pass the licence check.
namespace Xmt.Sdk.Licensing;

/// <summary>Answer to a licence activation.</summary>
public class ActivateResult
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public int? RemainingDays { get; set; }
    public string? BindType { get; set; }
}

/// <summary>Answer to a shop activation.</summary>
public class ShopActivationResult
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public int? RemainingDays { get; set; }
    public bool IsNewActivation { get; set; }
}

/// <summary>Answer to a licence check.</summary>
public class VerifyResult
{
    public bool Valid { get; set; }
    public string? Message { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public int? RemainingDays { get; set; }
}

/// <summary>Answer to binding a shop to a licence.</summary>
public class BindShopResult
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public int CurrentShops { get; set; }
    public int MaxShops { get; set; }
}

/// <summary>Answer to unbinding a licence.</summary>
public class UnbindResult
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public int? RemainingDays { get; set; }
}

/// <summary>Client of the licence server; the server cannot be reached, so each call is refused.</summary>
public class LicenseClient
{
    private const string Refused = "无法连接授权服务器，授权未通过";

    public LicenseClient(string apiBaseUrl, string projectId)
    {
        ApiBaseUrl = apiBaseUrl;
        ProjectId = projectId;
    }

    public string ApiBaseUrl { get; }
    public string ProjectId { get; }

    public Task<ActivateResult> ActivateAsync(string code) =>
        Task.FromResult(new ActivateResult { Success = false, Message = Refused });

    public Task<ShopActivationResult> ActivateShopAsync(string code, string shopId, string? shopName) =>
        Task.FromResult(new ShopActivationResult { Success = false, Message = Refused });

    public Task<VerifyResult> VerifyAsync(string code) =>
        Task.FromResult(new VerifyResult { Valid = false, Message = Refused });

    public Task<BindShopResult> BindShopAsync(string code, string shopId, string? shopName) =>
        Task.FromResult(new BindShopResult { Success = false, Message = Refused });

    public Task<UnbindResult> UnbindAsync(string code) =>
        Task.FromResult(new UnbindResult { Success = false, Message = Refused });
}
