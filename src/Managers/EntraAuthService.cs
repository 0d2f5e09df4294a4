/*
 * Obtains Microsoft Entra access tokens through MSAL for two scope sets, the PriveRex API scopes
 * and the Azure scopes, and keeps one EntraAuthContext per user that holds the latest result for
 * each. The constructor builds the public client and attaches a persistent token cache, so silent
 * acquisition can reuse accounts from earlier runs. GetAccessTokenForApi and
 * GetAccessTokenForAzure find or create the context by the account's unique id, or by the id in a
 * fresh token when no account is given, and store whatever GetAccessToken returns. GetAccessToken
 * picks force refresh, silent renewal or interactive sign-in, and it rejects tokens whose username
 * differs from the requested one. Logout removes the matching MSAL accounts and drops the context;
 * the context list is static and guarded by locking on the list itself.
 */
using PriveRex.Managers.Distribution;
using PriveRex.Managers.Interfaces;
using PriveRex.Models;
using PriveRex.Settings;
using PriveRex.Utilities;
using Microsoft.Extensions.Logging;
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Extensions.Msal;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AppSettings = PriveRex.Settings.AppSettings;

namespace PriveRex.Managers;

public class EntraAuthService
{
    /// <summary>
    /// Per-user holder of the most recent API and Azure results; callers read bearer tokens from
    /// here after one of the GetAccessTokenFor methods has filled the results.
    /// </summary>
    public class EntraAuthContext
    {
        public string UserUniqueId { get; set; }
        public string Username { get; set; }
        public AuthenticationResult? ApiAuthResult { get; set; }
        public AuthenticationResult? AzureAuthResult { get; set; }
        /// <summary>
        /// A result counts as authenticated only while it has more than one minute left: a token
        /// expiring in 90 seconds passes, one expiring in 30 seconds does not. GetAccessToken
        /// renews below five minutes, so a token with two minutes left passes here but is renewed
        /// on the next request.
        /// </summary>
        public bool ApiTokenIsAuthenticated => ApiAuthResult != null && ApiAuthResult.ExpiresOn > DateTime.UtcNow.AddMinutes(1);
        public bool AzureTokenIsAuthenticated => AzureAuthResult != null && AzureAuthResult.ExpiresOn > DateTime.UtcNow.AddMinutes(1);
        /// <summary>
        /// Builds a new credential from the current result on every read and throws if no API token
        /// has been stored yet, so check ApiTokenIsAuthenticated first.
        /// </summary>
        public BearerTokenCredential ApiBearerToken
        {
            get
            {
                if (ApiAuthResult == null) throw new InvalidOperationException("ApiAuthResult is null");
                return new BearerTokenCredential(ApiAuthResult.AccessToken, ApiAuthResult.ExpiresOn);
            }
        }
        public BearerTokenCredential AzureBearerToken
        {
            get
            {
                if (AzureAuthResult == null) throw new InvalidOperationException("AzureAuthResult is null");
                return new BearerTokenCredential(AzureAuthResult.AccessToken, AzureAuthResult.ExpiresOn);
            }
        }

        /// <summary>
        /// Single-slot semaphore that GetAccessTokenForAzure holds while it replaces
        /// AzureAuthResult, so parallel Azure requests for the same user acquire one after another;
        /// the API path does not take it.
        /// </summary>
        internal SemaphoreSlim AzureTokenLock { get; } = new SemaphoreSlim(1, 1);

        public EntraAuthContext(string entraUserUniqueId, string username)
        {
            UserUniqueId = entraUserUniqueId;
            Username = username;
        }
    }

    readonly ILogger<EntraAuthService> _logger;
    readonly IOperatingSystem _operatingSystem;

    IPublicClientApplication _clientApplication;

    /// <summary>
    /// Static, so every EntraAuthService instance shares the same contexts; all access locks on the
    /// list object.
    /// </summary>
    static List<EntraAuthContext> CachedAuthContexts = new List<EntraAuthContext>();

    public EntraAuthService(ILogger<EntraAuthService> logger, IOperatingSystem operatingSystem)
    {
        _logger = logger;
        _operatingSystem = operatingSystem;

        // The common authority lets any Entra tenant or personal Microsoft account sign in, and
        // the localhost redirect is where interactive sign-in returns.
        _clientApplication = PublicClientApplicationBuilder
            .Create(AppSettings.ApplicationId)
            .WithAuthority(Microsoft.Identity.Client.AzureCloudInstance.AzurePublic, "common")
            .WithRedirectUri("http://localhost")
            .Build();


        // Token caching 
        var storageProperties = new StorageCreationPropertiesBuilder("msal_cache3.dat", DistributionData.AuthCacheRoot).WithLinuxUnprotectedFile().Build();
        // The constructor cannot await, so cache creation is blocked on synchronously; the cache
        // file msal_cache3.dat lives under DistributionData.AuthCacheRoot and is written as an
        // unprotected file on Linux.
        var helper = MsalCacheHelper.CreateAsync(storageProperties).GetAwaiter().GetResult();
        // Binds the MSAL user token cache to that file, so accounts and refresh tokens persist
        // across runs.
        helper.RegisterCache(_clientApplication.UserTokenCache);
    }

    /// <summary>
    /// Returns the cached context, or a new empty one, without acquiring any token.
    /// </summary>
    public EntraAuthContext GetAuthContext(AppSettingEntraAccount account)
    {
        return GetOrCreateAuthContextFromCache(account.EntraUserUniqueId, account.Name);
    }

    /// <summary>
    /// With an account, renews the context's stored API result and may store null when
    /// silentLoginOnly is true and no silent token is available. Without an account, always allows
    /// an interactive account picker and keys the context by the signed-in token's UniqueId.
    /// </summary>
    public async Task<EntraAuthContext> GetAccessTokenForApi(AppSettingEntraAccount? account, bool silentLoginOnly)
    {
        if (account != null)
        {
            var authContext = GetOrCreateAuthContextFromCache(account.EntraUserUniqueId, account.Name);
            authContext.ApiAuthResult = await GetAccessToken(authContext.ApiAuthResult, AppSettings.PriveRexApiScopes.ToList(), silentLoginOnly, account.Name);
            return authContext;
        }

        var token = await GetAccessToken(null, AppSettings.PriveRexApiScopes.ToList(), false, null);
        if (token == null)
        {
            throw new ArgumentNullException("token is null");
        }
        else
        {
            var authContext = GetOrCreateAuthContextFromCache(token.UniqueId, token.Account.Username);
            authContext.ApiAuthResult = token;
            return authContext;
        }
    }

    /// <summary>
    /// forceRefresh is passed both as silentLoginOnly and as forceRefresh: true gives a
    /// cache-bypassing silent refresh with no UI, while false allows interactive sign-in when
    /// silent renewal fails.
    /// </summary>
    public async Task<EntraAuthContext> GetAccessTokenForAzure(AppSettingEntraAccount? account, bool forceRefresh = false)
    {
        if (account != null)
        {
            var authContext = GetOrCreateAuthContextFromCache(account.EntraUserUniqueId, account.Name);
            
            await authContext.AzureTokenLock.WaitAsync();
            try
            {
                authContext.AzureAuthResult = await GetAccessToken(authContext.AzureAuthResult, AppSettings.AzureScopes.ToList(), forceRefresh, account.Name, forceRefresh);
            }
            finally
            {
                authContext.AzureTokenLock.Release();
            }

            if (authContext.AzureAuthResult == null)
            {
                throw new ArgumentNullException("authContext.AzureAuthResult is null");
            }
            return authContext;
        }

        var token = await GetAccessToken(null, AppSettings.AzureScopes.ToList(), forceRefresh, null, forceRefresh);
        if (token == null)
        {
            throw new ArgumentNullException("token is null");
        }
        else
        {
            var authContext = GetOrCreateAuthContextFromCache(token.UniqueId, token.Account.Username);
            authContext.AzureAuthResult = token;
            return authContext;
        }
    }

    /// <summary>
    /// Returns a token for the given scopes, reusing existingAuthResult when possible. It returns
    /// null only in silent-only mode when no token can be had without UI; other failures become
    /// AuthenticationException FailedOther, except in force-refresh mode, where the MSAL exception
    /// is rethrown unchanged. A username mismatch throws FailedWrongAccount.
    /// </summary>
    public async Task<AuthenticationResult?> GetAccessToken(AuthenticationResult? existingAuthResult, List<string> scopes, bool silentLoginOnly, string? loginWithUserIdentifier, bool forceRefresh = false)
    {
        try
        {
            // Force refresh ignores silentLoginOnly and never shows UI; WithForceRefresh makes
            // MSAL skip the cached access token and redeem the refresh token.
            if (forceRefresh)
            {
                try
                {
                    // Uses the account from the previous result when there is one, otherwise looks
                    // the account up by the identifier string.
                    var request = existingAuthResult != null
                        ? _clientApplication.AcquireTokenSilent(scopes, existingAuthResult.Account)
                        : _clientApplication.AcquireTokenSilent(scopes, loginWithUserIdentifier);

                    existingAuthResult = await request.WithForceRefresh(true).ExecuteAsync();
                }
                catch (Exception exc)
                {
                    _logger.LogError(exc, "EntraAuthService - Failed to silently force-refresh Azure authentication");
                    throw;
                }
            }
            else if (existingAuthResult == null)
            {
                if (loginWithUserIdentifier != null)
                {
                    try
                    {
                        // An MsalUiRequiredException is swallowed below, leaving the result null
                        // so the interactive step can run or, in silent-only mode, null is
                        // returned.
                        existingAuthResult = await _clientApplication.AcquireTokenSilent(scopes, loginWithUserIdentifier).ExecuteAsync();
                    }
                    catch (MsalUiRequiredException)
                    {

                    }
                    catch (Exception exc)
                    {
                        existingAuthResult = null;
                        _logger.LogError(exc, "WindowsAuthContext - Failed to get/renew access token silet for specific user");
                        throw new AuthenticationException(AuthenticationExceptionType.FailedOther);
                    }
                }

                // Also reached when no identifier was given, so a silent-only call without an
                // identifier returns null without trying anything.
                if (existingAuthResult == null && silentLoginOnly == false)
                {
                    try
                    {
                        if (string.IsNullOrEmpty(loginWithUserIdentifier))
                        {
                            existingAuthResult = await _clientApplication.AcquireTokenInteractive(scopes).WithPrompt(Prompt.SelectAccount).ExecuteAsync();
                        }
                        else
                        {
                            // NoPrompt with the login hint signs in as the expected user without
                            // the account picker; without an identifier the user chooses via
                            // SelectAccount.
                            existingAuthResult = await _clientApplication.AcquireTokenInteractive(scopes).WithPrompt(Prompt.NoPrompt).WithLoginHint(loginWithUserIdentifier).ExecuteAsync();
                        }
                    }
                    catch (Exception exc)
                    {
                        existingAuthResult = null;
                        _logger.LogError(exc, "WindowsAuthContext - Failed to get/renew access token interactive for specific user");
                        throw new AuthenticationException(AuthenticationExceptionType.FailedOther);
                    }
                }
            }
            else
            {
                // A stored token is returned untouched while more than five minutes remain:
                // expiring in ten minutes, it is reused; in three minutes, it is renewed silently.
                if (existingAuthResult.ExpiresOn <= DateTime.UtcNow.AddMinutes(5))
                {
                    try
                    {
                        existingAuthResult = await _clientApplication.AcquireTokenSilent(scopes, existingAuthResult.Account).ExecuteAsync();
                    }
                    catch (MsalUiRequiredException)
                    {
                        if (silentLoginOnly == false)
                        {
                            try
                            {
                                if (string.IsNullOrEmpty(loginWithUserIdentifier))
                                {
                                    existingAuthResult = await _clientApplication.AcquireTokenInteractive(scopes).WithPrompt(Prompt.SelectAccount).ExecuteAsync();
                                }
                                else
                                {
                                    // Reuses the account of the expiring result rather than a
                                    // login hint.
                                    existingAuthResult = await _clientApplication.AcquireTokenInteractive(scopes).WithPrompt(Prompt.NoPrompt).WithAccount(existingAuthResult.Account).ExecuteAsync();
                                }
                            }
                            catch (Exception exc)
                            {
                                existingAuthResult = null;
                                _logger.LogError(exc, "EntraAuthService - Failed to renew access token interactive");
                                throw new AuthenticationException(AuthenticationExceptionType.FailedOther);
                            }
                        }
                        else
                        {
                            // Silent mode returns null here, which the callers store, clearing the
                            // context's result.
                            _logger.LogWarning("Token refresh failed in silent mode for user {User}", loginWithUserIdentifier);
                            existingAuthResult = null;
                        }
                    }
                    catch (Exception exc)
                    {
                        existingAuthResult = null;
                        _logger.LogError(exc, "WindowsAuthContext - Failed to get/renew access token");
                        throw new AuthenticationException(AuthenticationExceptionType.FailedOther);
                    }
                }
            }

            if (existingAuthResult != null && !string.IsNullOrWhiteSpace(loginWithUserIdentifier))
            {
                // If user identifer is set, then making sure that the token match that identifier (which is an email-address). This can in some cases not match
                // because user is switching between Microsoft tenant and a Entra tenant, but they can have same email-address
                // In that case, setting auth-tokens to not valid.
                if (existingAuthResult.Account.Username.ToLower() != loginWithUserIdentifier.ToLower())
                {
                    existingAuthResult = null;
                    // Also applies to a cached token returned unchanged and to a force-refreshed
                    // one, so callers get FailedWrongAccount rather than a token for another user.
                    throw new AuthenticationException(AuthenticationExceptionType.FailedWrongAccount);
                }
            }

            return existingAuthResult;
        }
        finally
        {
            // Runs after success and failure alike, including cache hits; force-refresh calls,
            // which never show UI, skip it.
            if (!forceRefresh)
            {
                _operatingSystem.BringToForeground();
            }
        }
    }

    /// <summary>
    /// Removes every cached MSAL account whose username equals account.Name ignoring case, or whose
    /// HomeAccountId matches either stored result. MSAL errors are logged, not thrown, and the
    /// finally block still clears both results and drops the context.
    /// </summary>
    public async Task Logout(AppSettingEntraAccount account)
    {
        EntraAuthContext? authContext;
        lock (CachedAuthContexts) authContext = CachedAuthContexts.FirstOrDefault(x => x.UserUniqueId == account.EntraUserUniqueId);
        try
        {
            var accounts = (await _clientApplication.GetAccountsAsync())
                .Where(x => string.Equals(x.Username, account.Name, StringComparison.OrdinalIgnoreCase) || x.HomeAccountId.Identifier == authContext?.ApiAuthResult?.Account.HomeAccountId.Identifier || x.HomeAccountId.Identifier == authContext?.AzureAuthResult?.Account.HomeAccountId.Identifier);

            foreach (var cachedAccount in accounts)
            {
                await _clientApplication.RemoveAsync(cachedAccount);
            }
        }
        catch (Exception exc)
        {
            _logger.LogError(exc, "EntraAuthService - Failed to logout");
        }
        finally
        {
            if (authContext != null)
            {
                // Cleared on the shared object, so any code still holding this context sees it as
                // unauthenticated.
                authContext.ApiAuthResult = null;
                authContext.AzureAuthResult = null;
            }
            lock (CachedAuthContexts) CachedAuthContexts.RemoveAll(x => x.UserUniqueId == account.EntraUserUniqueId);
        }
    }

    private static EntraAuthContext GetOrCreateAuthContextFromCache(string entraUserUniqueId, string usernameHint)
    {
        // Locked, so concurrent token requests and Logout share one context per user.
        lock (CachedAuthContexts)
        {
            var cachedAuthContext = CachedAuthContexts.FirstOrDefault(x => x.UserUniqueId == entraUserUniqueId);
            if (cachedAuthContext == null)
            {
                // usernameHint is used only here; an existing context keeps the username it was
                // created with.
                cachedAuthContext = new EntraAuthContext(entraUserUniqueId, usernameHint);
                CachedAuthContexts.Add(cachedAuthContext);
            }

            return cachedAuthContext;
        }
    }
}
