/*
 * Obtains and caches Microsoft identity platform access tokens for two scope sets: the PriveRex
 * API scopes and the Azure scopes. It uses one MSAL public client whose token cache is persisted
 * to a file under the user's profile. Each public token method passes its own stored result to
 * GetAccessToken. That method reuses the result while it is valid for more than five more minutes;
 * otherwise it tries a silent acquisition and then, unless restricted to silent mode, an
 * interactive sign-in. When the constructor received a user identifier, every returned result is
 * checked against that username, and a mismatch raises an event and throws. Logout removes the
 * cached accounts and clears both stored results.
 */
using PriveRex.Managers;
using PriveRex.Settings;
using Microsoft.Extensions.Logging;
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Extensions.Msal;
using System.ComponentModel;

namespace PriveRex.Platforms.Windows;

public class WindowsAuthContext
{
    #region Serive
    private readonly ILogger<WindowsAuthContext> _logger;
    private readonly EventService _eventService;
    #endregion

    #region Locals
    /// <summary>
    /// Both token kinds are acquired through this one client and its shared token cache.
    /// </summary>
    IPublicClientApplication _clientApplication;
    AuthenticationResult _authResultForApi = null;
    /// <summary>
    /// True only while a result exists and its expiry lies in the future; GetAccessToken already
    /// renews within five minutes of expiry, so this can be true while a renewal is due.
    /// </summary>
    public bool ApiTokenIsAuthenticated => _authResultForApi != null && _authResultForApi.ExpiresOn > DateTime.UtcNow;
    AuthenticationResult _authResultForAzure = null;
    public bool AzureTokenIsAuthenticated => _authResultForAzure != null && _authResultForAzure.ExpiresOn > DateTime.UtcNow;
    private string _loginWithUserIdentifier = null;
    /// <summary>
    /// Prefers the API account, falls back to the Azure account, and yields an empty string before
    /// any sign-in.
    /// </summary>
    public string Username => _authResultForApi?.Account?.Username ?? _authResultForAzure?.Account?.Username ?? "";
    public string UserUniqueId => _authResultForApi?.Account?.HomeAccountId.Identifier ?? _authResultForAzure?.Account.HomeAccountId.Identifier ?? "";
    #endregion

    #region Constructors
    /// <summary>
    /// A null or empty identifier pins no account: interactive sign-in then shows an account picker
    /// and the username check in GetAccessToken is skipped.
    /// </summary>
    public WindowsAuthContext(ILogger<WindowsAuthContext> logger, EventService eventService, string loginWithUserIdentifier)
    {
        _logger = logger;
        _eventService = eventService;

        _loginWithUserIdentifier = loginWithUserIdentifier;
        //Global User Type
        _clientApplication = PublicClientApplicationBuilder
            .Create(AppSettings.ApplicationId)
            .WithAuthority(AzureCloudInstance.AzurePublic, "common", true)
            .WithRedirectUri("http://localhost")
            .Build();

        // Persisting the cache to this file lets silent acquisition find accounts and refresh
        // tokens from earlier runs; the constructor blocks synchronously until the cache helper
        // exists.
        var storageProperties = new StorageCreationPropertiesBuilder("msal_cache1.dat", MsalCacheHelper.UserRootDirectory).Build();
        var tokenCacheHelper = MsalCacheHelper.CreateAsync(storageProperties).GetAwaiter().GetResult();
        tokenCacheHelper.RegisterCache(_clientApplication.UserTokenCache);
    }
    #endregion

    public async Task<BearerTokenCredential> GetAccessTokenForApi(bool silentLoginOnly)
    {
        // If GetAccessToken throws, this assignment does not happen and the previous stored result
        // stays in place.
        _authResultForApi = await GetAccessToken(_authResultForApi, AppSettings.PriveRexApiScopes.ToList(), silentLoginOnly);
        // A silent-only request with no cached token gives no credential.
        return _authResultForApi == null ? null : new BearerTokenCredential(_authResultForApi.AccessToken, _authResultForApi.ExpiresOn);
    }

    public async Task<BearerTokenCredential> GetAccessTokenForAazure()
    {
        // Passing false means a missing or unrenewable token leads to interactive sign-in rather
        // than to a null result.
        _authResultForAzure = await GetAccessToken(_authResultForAzure, AppSettings.AzureScopes.ToList(), false);
        return new BearerTokenCredential(_authResultForAzure.AccessToken, _authResultForAzure.ExpiresOn);
    }

    /// <summary>
    /// Returns the given result unchanged when it expires more than five minutes from now; for
    /// example, one expiring at 12:10 checked at 12:00 is kept, while one expiring at 12:04 is
    /// renewed because 12:04 is not after 12:05.
    /// </summary>
    public async Task<AuthenticationResult> GetAccessToken(AuthenticationResult existingAuthResult, List<string> scopes, bool silentLoginOnly)
    {
        //Get token
        if (existingAuthResult == null)
        {
            // With no stored result, a silent attempt is only made when a user identifier was
            // supplied, since that identifier selects the cached account.
            if (!string.IsNullOrEmpty(_loginWithUserIdentifier))
            {
                try
                {
                    //Get the user's account (IAccount)
                    existingAuthResult = await _clientApplication
                        .AcquireTokenSilent(scopes, _loginWithUserIdentifier)
                        .ExecuteAsync();
                }
                catch (MsalUiRequiredException)
                {
                }
                catch (Exception e)
                {
                    existingAuthResult = null;
                    _logger.LogError(e, "WindowsAuthContext - Failed to get/renew access token silet for specific user");
                    throw new AuthenticationException(AuthenticationExceptionType.FailedOther);
                }
            }
            // In silent-only mode a missing token is returned as null instead of prompting.
            if (existingAuthResult == null && silentLoginOnly == false)
            {
                try
                {
                    // Without a pinned user the picker lets the person choose; with one, the login
                    // hint preselects that user and no prompt is forced.
                    if (string.IsNullOrEmpty(_loginWithUserIdentifier))
                    {
                        existingAuthResult = await _clientApplication
                            .AcquireTokenInteractive(scopes)
                            .WithPrompt(Prompt.SelectAccount)
                            .ExecuteAsync();
                    }
                    else
                    {
                        existingAuthResult = await _clientApplication
                            .AcquireTokenInteractive(scopes)
                            .WithPrompt(Prompt.NoPrompt)
                            .WithLoginHint(_loginWithUserIdentifier)
                            .ExecuteAsync();
                    }
                }
                catch (Exception e)
                {
                    existingAuthResult = null;
                    _logger.LogError(e, "WindowsAuthContext - Failed to get/renew access token interactive for specific user");
                    throw new AuthenticationException(AuthenticationExceptionType.FailedOther);
                }
            }
        }
        else if (existingAuthResult.ExpiresOn <= DateTime.UtcNow.AddMinutes(5))
        {
            //Get the user's account (IAccount)
            try
            {
                existingAuthResult = await _clientApplication
                    .AcquireTokenSilent(scopes, existingAuthResult.Account)
                    .ExecuteAsync();
            }
            catch (MsalUiRequiredException muiRequiredEx)
            {
                _ = muiRequiredEx;
                // In silent-only mode the near-expiry result is returned unchanged, since the
                // failed call never assigned a new one.
                if (silentLoginOnly == false)
                {
                    try
                    {
                        if (string.IsNullOrEmpty(_loginWithUserIdentifier))
                        {
                            existingAuthResult = await _clientApplication
                                .AcquireTokenInteractive(scopes)
                                .WithPrompt(Prompt.SelectAccount)
                                .ExecuteAsync();
                        }
                        else
                        {
                            // Reuses the account of the expiring result so the renewed token
                            // belongs to the same user.
                            existingAuthResult = await _clientApplication
                                .AcquireTokenInteractive(scopes)
                                .WithPrompt(Prompt.NoPrompt)
                                .WithAccount(existingAuthResult.Account)
                                .ExecuteAsync();
                        }
                    }
                    catch (Exception e)
                    {
                        existingAuthResult = null;
                        _logger.LogError(e, "WindowsAuthContext - Failed to renew access token interactive");
                        throw new AuthenticationException(AuthenticationExceptionType.FailedOther);
                    }
                }
            }
            catch (Exception e)
            {
                existingAuthResult = null;
                _logger.LogError(e, "WindowsAuthContext - Failed to get/renew access token");
                throw new AuthenticationException(AuthenticationExceptionType.FailedOther);
            }
        }

        // Compared case-insensitively through ToLower; for example, a pinned "UserA" matches an
        // account "usera". The check also applies to results reused unchanged from the stored
        // field.
        if (existingAuthResult != null && !string.IsNullOrWhiteSpace(_loginWithUserIdentifier) && existingAuthResult.Account.Username.ToLower() != _loginWithUserIdentifier.ToLower())
        {
            existingAuthResult = null;
            _eventService.FailedWindowsAuthWrongAccount();
            throw new AuthenticationException(AuthenticationExceptionType.FailedWrongAccount);
        }

        return existingAuthResult;
    }

    /// <summary>
    /// Failures to remove an account are logged and swallowed. Both stored results are cleared
    /// regardless, so later token requests start from a null result.
    /// </summary>
    public async Task Logout()
    {
        try
        {
            if (_authResultForApi != null)
            {
                await _clientApplication.RemoveAsync(_authResultForApi.Account);
            }
            if (_authResultForAzure != null)
            {
                await _clientApplication.RemoveAsync(_authResultForAzure.Account);
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "WindowsAuthContext - Failed to logout");
        }
        _authResultForApi = null;
        _authResultForAzure = null;
    }
}
