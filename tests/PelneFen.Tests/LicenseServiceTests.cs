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

        var result = await service.ActivateShopAsync("SHOP-1", "店铺", "ANY-CODE");
        Assert.False(result.Success);
        Assert.False(service.IsShopActivated("SHOP-1:店铺"));
    }
}
