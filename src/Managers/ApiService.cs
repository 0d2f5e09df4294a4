/*
 * Sends the program's HTTP requests to the back end with Flurl, each built from AppSettings.ApiUrl
 * plus a path. The token-bearing calls go through AuthorizedRequest, which takes the primary
 * account from the user settings, asks EntraAuthService for an API token and adds it as a bearer
 * header. A missing account or an unauthenticated token throws AuthenticationException before any
 * request is sent.
 */
using Flurl;
using Flurl.Http;
using PriveRex.Models;
using AppSettings = PriveRex.Settings.AppSettings;
using PriveRex.Models.User;
using PriveRex.Settings;

namespace PriveRex.Managers;

/// <summary>
/// Calls to the program's back end at AppSettings.ApiUrl. Notifications are public; user data and the
/// AI tools need the primary account's token.
/// </summary>
public class ApiService
{
    private readonly EntraAuthService _entraAuthService;
    private readonly AppSettingsManager _appSettingsManager;

    public ApiService(EntraAuthService entraAuthService, AppSettingsManager appSettingsManager)
    {
        _entraAuthService = entraAuthService;
        _appSettingsManager = appSettingsManager;
    }

    public Task<List<SystemNotificationModel>> GetNotifications(string currentVersion)
    {
        return AppSettings.ApiUrl.AppendPathSegment("main/GetNotifications").AppendQueryParam("version", currentVersion).GetJsonAsync<List<SystemNotificationModel>>();
    }

    public async Task<UserData> GetUserData()
    {
        // Permissions come by name, which Newtonsoft reads into the enum.
        var json = await (await AuthorizedRequest("user/GetUserData")).GetStringAsync();
        // A body of JSON null makes DeserializeObject return null, which becomes an empty
        // UserData.
        return Newtonsoft.Json.JsonConvert.DeserializeObject<UserData>(json) ?? new UserData();
    }

    public async Task<QueryGenerateAiResponseModel> GenerateQuery(string input, List<string>? previousOutput, string? schemaRecordType, Dictionary<string, string>? schemaProperties, string? schemaRecordTypePropertyName, string? schemaRecordTypePropertyValue)
    {
        // The anonymous object's member names become the JSON property names of the body, so
        // renaming a parameter changes what the back end receives.
        var request = await AuthorizedRequest("ai/GenerateQuery");
        return await request.PostJsonAsync(new { input, previousOutput, schemaRecordType, schemaProperties, schemaRecordTypePropertyName, schemaRecordTypePropertyValue }).ReceiveJson<QueryGenerateAiResponseModel>();
    }

    public async Task<QueryGenerateAiResponseModel> FixQuery(string input, string errors, string? schemaRecordType, Dictionary<string, string>? schemaProperties, string? schemaRecordTypePropertyName, string? schemaRecordTypePropertyValue)
    {
        // Same body shape as GenerateQuery, with the errors text in place of previousOutput.
        var request = await AuthorizedRequest("ai/FixQuery");
        return await request.PostJsonAsync(new { input, errors, schemaRecordType, schemaProperties, schemaRecordTypePropertyName, schemaRecordTypePropertyValue }).ReceiveJson<QueryGenerateAiResponseModel>();
    }

    private async Task<IFlurlRequest> AuthorizedRequest(string path)
    {
        // With no primary account, EntraAccountMissing is thrown and no token is requested.
        var account = _appSettingsManager.UserSettings.PrmaryAccount ?? throw new AuthenticationException(AuthenticationExceptionType.EntraAccountMissing);
        var authContext = await _entraAuthService.GetAccessTokenForApi(account, true);
        if (!authContext.ApiTokenIsAuthenticated)
        {
            // An unauthenticated token is reported as FailedOther, not as a missing account.
            throw new AuthenticationException(AuthenticationExceptionType.FailedOther);
        }

        // A new request is built on each call, so every call carries the token just obtained.
        return AppSettings.ApiUrl.AppendPathSegment(path).WithOAuthBearerToken(authContext.ApiBearerToken.AccessToken);
    }
}
