using PriveRex.Models;
using PriveRex.Models.User;

namespace PriveRex.Managers;

/// <summary>
/// The primary Microsoft account, which opens the paid features, and the further Entra accounts
/// linked for Azure authentication.
/// </summary>
public class AccountManager
{
    private readonly EntraAuthService _entraAuthService;
    private readonly AppSettingsManager _appSettingsManager;
    private readonly ApiService _apiService;
    private readonly EventService _eventService;

    public AccountManager(EntraAuthService entraAuthService, AppSettingsManager appSettingsManager, ApiService apiService, EventService eventService)
    {
        _entraAuthService = entraAuthService;
        _appSettingsManager = appSettingsManager;
        _apiService = apiService;
        _eventService = eventService;
    }

    /// <summary>
    /// Null until the signed-in primary account's data has been read from the back end.
    /// </summary>
    public UserData? UserData { get; private set; }

    public bool IsPrimaryAccountAuthenticated => _appSettingsManager.UserSettings.PrmaryAccount is { } account && _entraAuthService.GetAuthContext(account).ApiTokenIsAuthenticated;

    public bool HasPermission(UserPermissions permission) => IsPrimaryAccountAuthenticated && UserData?.Permissions.Contains(permission) == true;

    /// <summary>
    /// Signs the primary account in (choosing the account when none is linked yet) and reads its
    /// user data.
    /// </summary>
    public async Task<LoginResponse> LoginPrimaryAccount()
    {
        var settings = _appSettingsManager.UserSettings;
        var authContext = await _entraAuthService.GetAccessTokenForApi(settings.PrmaryAccount, false);
        if (!authContext.ApiTokenIsAuthenticated)
        {
            return new LoginResponse(false);
        }

        if (settings.PrmaryAccount == null)
        {
            // An account already linked for Azure becomes the primary one rather than a second entry.
            var account = settings.GetEntraAccount(null, authContext.UserUniqueId);
            if (account == null)
            {
                account = new AppSettingEntraAccount { Name = authContext.Username, EntraUserUniqueId = authContext.UserUniqueId };
                settings.EntraAccounts.Add(account);
            }
            account.IsPrimary = true;
            _appSettingsManager.SaveSettings();
        }

        await RefreshUserData();
        _eventService.PrimaryAccountLoggedIn(true);
        return new LoginResponse(true);
    }

    public async Task RefreshUserData()
    {
        UserData = await _apiService.GetUserData();
    }

    public async Task LogoutPrimaryAccount()
    {
        if (_appSettingsManager.UserSettings.PrmaryAccount is { } account)
        {
            await _entraAuthService.Logout(account);
        }
        UserData = null;
        _eventService.PrimaryAccountLoggedIn(false);
    }

    /// <summary>
    /// Links another Entra account, chosen at sign-in; an account that is already linked is refused.
    /// </summary>
    public async Task AddNewAccount()
    {
        var authContext = await _entraAuthService.GetAccessTokenForAzure(null);
        var settings = _appSettingsManager.UserSettings;
        if (settings.GetEntraAccount(null, authContext.UserUniqueId) != null)
        {
            throw new AuthenticationException(AuthenticationExceptionType.DuplicateAccount);
        }

        settings.EntraAccounts.Add(new AppSettingEntraAccount { Name = authContext.Username, EntraUserUniqueId = authContext.UserUniqueId });
        _appSettingsManager.SaveSettings();
    }

    public async Task RemoveAccount(Guid id)
    {
        var account = _appSettingsManager.UserSettings.EntraAccounts.FirstOrDefault(x => x.Id == id);
        if (account == null)
        {
            return;
        }

        await _entraAuthService.Logout(account);
        _appSettingsManager.UserSettings.EntraAccounts.Remove(account);
        _appSettingsManager.SaveSettings();
        if (account.IsPrimary)
        {
            UserData = null;
            _eventService.PrimaryAccountLoggedIn(false);
        }
    }
}

public record LoginResponse(bool Success);
