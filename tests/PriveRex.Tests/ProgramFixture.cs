using Bunit;
using Microsoft.ApplicationInsights;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Identity.Client;
using PriveRex.Managers;
using PriveRex.Managers.Log;
using PriveRex.Models;

namespace PriveRex.Tests;

/// <summary>
/// The program's own services, as Program.cs registers and starts them, on a fresh data folder;
/// components render against them through bUnit.
/// </summary>
public class ProgramFixture : BunitContext
{
    public ProgramFixture()
    {
        TestData.NewRoot();
        JSInterop.Mode = JSRuntimeMode.Loose;
        Services.AddLogging();
        Services.AddProgramServices(Telemetry.CreateClient());
        Services.StartProgramServices();
    }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>
    /// Signs the primary account in as the sign-in service would, with a token valid for an hour.
    /// </summary>
    public AppSettingEntraAccount SignInPrimaryAccount()
    {
        var settings = Get<AppSettingsManager>().UserSettings;
        var account = new AppSettingEntraAccount { Name = "ada@contoso.example", EntraUserUniqueId = Guid.NewGuid().ToString(), IsPrimary = true };
        settings.EntraAccounts.Add(account);
        var expires = DateTimeOffset.UtcNow.AddHours(1);
        Get<EntraAuthService>().GetAuthContext(account).ApiAuthResult = new AuthenticationResult("token", false, account.EntraUserUniqueId, expires, expires, "tenant",
            new SignedInAccount(account.Name), null, ["scope"], Guid.NewGuid());
        return account;
    }

    private sealed class SignedInAccount(string username) : IAccount
    {
        public string Username => username;
        public string Environment => "login.microsoftonline.com";
        public AccountId HomeAccountId => new(username);
    }
}
