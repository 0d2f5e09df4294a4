/*
 * Tests that AccountManager's permissions follow the user data the back end returns for the
 * signed-in primary account. It also tests that removing that account clears it from settings and
 * raises the logged-in event with false. The first test changes the user data through the back
 * end's test endpoint and resets it in finally, because that data is shared by every test that
 * reaches the same back end.
 */
using Flurl;
using Flurl.Http;
using PriveRex.Managers;
using PriveRex.Models.User;
using PriveRex.Settings;

namespace PriveRex.Tests;

public class AccountTests
{
    private static Task SetStandInUserData(object userData) => AppSettings.ApiUrl.AppendPathSegment("test/userdata").PutJsonAsync(userData);

    [Fact]
    public async Task Permissions_come_from_the_signed_in_primary_accounts_user_data()
    {
        using var program = new ProgramFixture();
        var accounts = program.Get<AccountManager>();
        Assert.False(accounts.HasPermission(UserPermissions.EditCosmosdbDatabases));

        program.SignInPrimaryAccount();
        await accounts.RefreshUserData();
        Assert.True(accounts.IsPrimaryAccountAuthenticated);
        // The account is signed in, but this test has not yet set the back end's user data, so the
        // permission is still absent.
        Assert.False(accounts.HasPermission(UserPermissions.EditCosmosdbDatabases));

        try
        {
            await SetStandInUserData(new { hasSubscription = true, permissions = new[] { "EditCosmosdbDatabases" } });
            await accounts.RefreshUserData();
            Assert.True(accounts.HasPermission(UserPermissions.EditCosmosdbDatabases));
            Assert.False(accounts.HasPermission(UserPermissions.Administration));

            // Logging out drops the permissions even though the back end still lists them.
            await accounts.LogoutPrimaryAccount();
            Assert.False(accounts.HasPermission(UserPermissions.EditCosmosdbDatabases));
        }
        finally
        {
            await SetStandInUserData(new { });
        }
    }

    [Fact]
    public async Task Removing_the_primary_account_unlinks_it_and_its_permissions()
    {
        using var program = new ProgramFixture();
        var accounts = program.Get<AccountManager>();
        var account = program.SignInPrimaryAccount();
        var loggedIn = new List<bool>();
        program.Get<EventService>().OnPrimaryAccountLoggedInChanged += loggedIn.Add;

        await accounts.RemoveAccount(account.Id);

        Assert.Null(program.Get<AppSettingsManager>().UserSettings.PrmaryAccount);
        Assert.False(accounts.IsPrimaryAccountAuthenticated);
        Assert.Equal([false], loggedIn);
    }
}
