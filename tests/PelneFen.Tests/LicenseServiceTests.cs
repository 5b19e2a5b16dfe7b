/*
 * Tests LicenseService's shop activation, where shops are looked up by an "id:name" key. One test
 * writes the activation record file directly under the user's local application data folder and
 * deletes it afterwards. The other tests check that failed server calls, for activation or for the
 * trial, leave no shop activated, either in memory or after reloading.
 */
using PelneFen.Services;
using Xunit;

namespace PelneFen.Tests;

public class LicenseServiceTests
{
    [Fact]
    public async Task ShopWithoutActivationIsRefusedAndTheLicenceServerRefusesItsCode()
    {
        var service = new LicenseService();
        service.LoadLicense();

        Assert.False(service.IsShopActivated("SHOP-1:店铺"));
        Assert.Equal(ShopActivationStatus.NotActivated, service.GetShopActivationStatus("SHOP-1:店铺").Status);

        // Activation takes the id and the name separately, although lookups use them joined with a
        // colon.
        var result = await service.ActivateShopAsync("SHOP-1", "店铺", "ANY-CODE");
        Assert.False(result.Success);
        Assert.False(service.IsShopActivated("SHOP-1:店铺"));
    }

    /// <summary>
    /// LoadLicense reads this file. The test below overwrites it and deletes it afterwards.
    /// </summary>
    private static readonly string ShopsFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelneFen", "activated_shops.json");

    [Fact]
    public void TheLocalActivationRecordLetsTheShopInAndShowsItsRemainingDaysOrThatItExpired()
    {
        // Fresh ids keep these rows apart from any other shop in the file.
        var active = "SHOP-" + Guid.NewGuid().ToString("N");
        var expired = "SHOP-" + Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(Path.GetDirectoryName(ShopsFile)!);
        // ":s" writes sortable ISO 8601 local times. The active shop expires ten days and an hour
        // from now, so it stays more than ten whole days away while the test runs; the expired
        // shop ran out a day ago.
        File.WriteAllText(ShopsFile, $$"""
            {"ActivatedShops":[
              {"ShopId":"{{active}}","ShopName":"店A","ActivatedAt":"{{DateTime.Now.AddDays(-5):s}}","ExpiresAt":"{{DateTime.Now.AddDays(10).AddHours(1):s}}","RemainingDays":10},
              {"ShopId":"{{expired}}","ShopName":"店B","ActivatedAt":"{{DateTime.Now.AddDays(-20):s}}","ExpiresAt":"{{DateTime.Now.AddDays(-1):s}}","RemainingDays":0}],
             "LastUpdated":"{{DateTime.Now:s}}"}
            """);
        try
        {
            // As App.OnStartup loads it and the shop tab's gate asks with the account's "id:name".
            var service = new LicenseService();
            service.LoadLicense();

            Assert.True(service.IsShopActivated(active + ":店A"));
            // A shop already on record cannot take the trial.
            Assert.False(service.CanGetTrialActivation(active + ":店A"));
            var status = service.GetShopActivationStatus(active + ":店A");
            Assert.Equal((ShopActivationStatus.Active, 10, "剩余 10 天"), (status.Status, status.RemainingDays, status.StatusText));

            Assert.False(service.IsShopActivated(expired + ":店B"));
            var old = service.GetShopActivationStatus(expired + ":店B");
            Assert.Equal((ShopActivationStatus.Expired, 0, "已过期"), (old.Status, old.RemainingDays, old.StatusText));
            // An id absent from the file reports NotActivated, not Expired.
            Assert.Equal(ShopActivationStatus.NotActivated, service.GetShopActivationStatus("SHOP-unknown:店").Status);
        }
        finally
        {
            File.Delete(ShopsFile);
        }
    }

    [Fact]
    public async Task TheTrialIsNotGrantedWithoutTheLicenceServerAndNothingIsRecorded()
    {
        var shop = "SHOP-" + Guid.NewGuid().ToString("N");
        var service = new LicenseService();
        service.LoadLicense();
        // CanGetTrialActivation is asked with the bare id, without a name.
        Assert.True(service.CanGetTrialActivation(shop));

        // As the shop tab's gate asks for the trial; the placeholder host cannot be reached.
        var trial = service.RegisterTrialActivationAsync(shop, "店C");
        // WhenAny with a 30-second delay bounds the wait. Assert.Same proves the trial task
        // finished first, so reading trial.Result below does not block.
        Assert.Same(trial, await Task.WhenAny(trial, Task.Delay(TimeSpan.FromSeconds(30))));

        Assert.False(trial.Result.Success);
        Assert.StartsWith("网络错误，请稍后重试：", trial.Result.Message);
        Assert.False(service.IsShopActivated(shop));
        Assert.True(service.CanGetTrialActivation(shop));
        // A second service that reads from disk confirms the failed trial wrote nothing to the
        // record file.
        var reloaded = new LicenseService();
        reloaded.LoadLicense();
        Assert.False(reloaded.IsShopActivated(shop));
    }
}
