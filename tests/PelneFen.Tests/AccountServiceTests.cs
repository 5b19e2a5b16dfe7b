/*
 * Checks account storage and the password helpers. Two AccountService instances over one store see
 * each other's adds, updates and deletes. A repeated Taobao login is refused. Passwords round-trip
 * through SecurityHelper, and script escaping handles backslashes before quotes.
 */
using PelneFen.Models;
using PelneFen.Services;
using PelneFen.Utils;
using Xunit;

namespace PelneFen.Tests;

public class AccountServiceTests
{
    [Fact]
    public void AccountAddedThroughOneInstanceIsSeenUpdatedAndDeletedThroughAnother()
    {
        var app = new AccountService();
        var manager = new AccountService();
        // A fresh Guid-based login keeps the test clear of accounts already in the shared store,
        // where logins must be unique.
        var login = "tb_" + Guid.NewGuid().ToString("N");
        var account = new Account { TaobaoAccount = login, ShopName = "店铺", Password = SecurityHelper.Encrypt("pw") };

        app.AddAccount(account);
        // The second instance sees the new account only after Reload, and the account is expected
        // last in the list.
        manager.Reload();
        var seen = manager.GetAccountById(account.Id);
        Assert.NotNull(seen);
        Assert.Equal(account.Id, manager.GetAllAccounts().Last().Id);
        Assert.Equal("pw", SecurityHelper.Decrypt(seen!.Password));

        // The update goes through the other instance, yet app is expected to read the new shop
        // name without calling Reload.
        manager.UpdateAccount(new Account { Id = account.Id, TaobaoAccount = login, ShopName = "新店铺" });
        Assert.Equal("新店铺", app.GetAccountById(account.Id)!.ShopName);

        app.DeleteAccount(account.Id);
        manager.Reload();
        Assert.Null(manager.GetAccountById(account.Id));
    }

    [Fact]
    public void SecondAccountWithTheSameTaobaoLoginIsRefused()
    {
        var service = new AccountService();
        var login = "tb_" + Guid.NewGuid().ToString("N");
        var first = new Account { TaobaoAccount = login };
        service.AddAccount(first);

        // The refused add must leave exactly one account with that login, and the first one is
        // then deleted so the store is left as it was.
        Assert.Throws<InvalidOperationException>(() => service.AddAccount(new Account { TaobaoAccount = login }));
        Assert.Single(service.GetAllAccounts(), a => a.TaobaoAccount == login);
        service.DeleteAccount(first.Id);
    }

    [Fact]
    public void PasswordsRoundTripAndUnreadableCipherTextGivesEmpty()
    {
        var cipher = SecurityHelper.Encrypt("密码 p@ss");
        Assert.NotEqual("密码 p@ss", cipher);
        Assert.Equal("密码 p@ss", SecurityHelper.Decrypt(cipher));

        // Text that is not base64, or base64 that is not a ciphertext, decrypts to an empty string
        // rather than throwing.
        Assert.Equal(string.Empty, SecurityHelper.Decrypt("not base64 !"));
        Assert.Equal(string.Empty, SecurityHelper.Decrypt("AAAA"));
    }

    [Fact]
    public void SafeJavaScriptEscapeEscapesBackslashFirst()
    {
        // Escaping the backslash first matters: if the quote were escaped first, the backslash
        // added before it would then be doubled as well.
        Assert.Equal(@"a\\\'b\""c\r\n\t", SecurityHelper.SafeJavaScriptEscape("a\\'b\"c\r\n\t"));
    }
}
