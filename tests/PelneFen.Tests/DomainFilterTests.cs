using PelneFen.Services;
using Xunit;

namespace PelneFen.Tests;

/// <summary>Both tests own Config/domains.json beside the program; a class runs its tests one at a time.</summary>
public class DomainFilterTests
{
    private static readonly string ConfigFile = Path.Combine(AppContext.BaseDirectory, "Config", "domains.json");

    // File.Delete needs the folder, which a fresh output folder has only once another test made it.
    public DomainFilterTests() => Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile)!);

    [Fact]
    public void ByDefaultEveryAddressPassesAndABlockedDomainStopsItselfAndItsSubdomainsButNoLookAlike()
    {
        File.Delete(ConfigFile);
        try
        {
            // As the browser tab checks an address before it navigates.
            var filter = new DomainFilterService();
            Assert.Equal((true, "taobao.com"), filter.CheckUrl("https://img.cdn.taobao.com/a.png"));
            Assert.Equal((true, "example.com"), filter.CheckUrl("https://www.example.com/"));

            filter.AddBlockedDomain("Example.com");
            Assert.Equal((false, "example.com"), filter.CheckUrl("https://shop.EXAMPLE.com/x"));
            Assert.Equal((true, "notexample.com"), filter.CheckUrl("https://notexample.com/"));
            Assert.False(filter.IsDomainAllowed("a.b.example.com"));

            // The block is kept in the file and read by the next tab's filter.
            var next = new DomainFilterService();
            Assert.Equal(new[] { "example.com" }, next.GetBlockedDomains());
            Assert.False(next.IsUrlAllowed("https://example.com"));
            next.RemoveBlockedDomain("example.com");
            Assert.True(new DomainFilterService().IsUrlAllowed("https://example.com"));

            Assert.Equal((false, ""), filter.CheckUrl("not a url"));
            Assert.Equal((false, ""), filter.CheckUrl(""));
        }
        finally
        {
            File.Delete(ConfigFile);
        }
    }

    [Fact]
    public void InWhitelistModeOnlyTheAllowedDomainsAndTheirSubdomainsPass()
    {
        File.Delete(ConfigFile);
        try
        {
            var filter = new DomainFilterService();
            filter.SetWhitelistMode(true);

            Assert.Equal((true, "taobao.com"), filter.CheckUrl("https://login.taobao.com/member/login.jhtml"));
            Assert.True(filter.IsDomainAllowed("g.alicdn.com"));
            Assert.Equal((false, "alimama.com"), filter.CheckUrl("https://one.alimama.com/index.html"));
            Assert.False(filter.IsUrlAllowed("https://evil-taobao.com/"));

            filter.AddAllowedDomain("alimama.com");
            Assert.True(new DomainFilterService().IsUrlAllowed("https://one.alimama.com/index.html"));
            filter.RemoveAllowedDomain("taobao.com");
            Assert.False(filter.IsUrlAllowed("https://www.taobao.com/"));
            Assert.True(new DomainFilterService().GetConfig().WhitelistMode);
        }
        finally
        {
            File.Delete(ConfigFile);
        }
    }
}
