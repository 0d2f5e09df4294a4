/*
 * Wraps Azure Resource Manager calls that list subscriptions, list Cosmos DB accounts and read an
 * account's primary SQL connection string, mapping results into small models. Each public method
 * hands a lambda to ExecuteAzureOperation. That method resolves the Entra account from user
 * settings, obtains a bearer token, builds an ArmClient and runs the lambda inside
 * AzureAuthorizationRecovery.ExecuteAsync. The forceRefresh flag that ExecuteAsync supplies is
 * passed on to the token request.
 */
using Azure;
using Azure.Core;
using Azure.ResourceManager;
using Azure.ResourceManager.CosmosDB;
using Azure.ResourceManager.CosmosDB.Models;
using PriveRex.Models;
using PriveRex.Utilities;
using Newtonsoft.Json;

namespace PriveRex.Managers;

public class AzureService
{
    private readonly ILogger<AzureService> _logger;
    private readonly EntraAuthService _entraAuthService;
    private readonly AppSettingsManager _appSettings;

    public AzureService(ILogger<AzureService> logger, EntraAuthService entraService, AppSettingsManager appSettings)
    {
        _logger = logger;
        _entraAuthService = entraService;
        _appSettings = appSettings;
    }

    /// <summary>
    /// Throws AuthenticationException with EntraAccountMissing when no account matches, so no Azure
    /// call is made; forceRefresh is forwarded unchanged to EntraAuthService.
    /// </summary>
    private async Task<BearerTokenCredential> GetToken(Guid? entraAccountId, string userUniqueId, bool forceRefresh = false)
    {
        var entraAccount = _appSettings.UserSettings.GetEntraAccount(entraAccountId, userUniqueId);

        if (entraAccount == null)
        {
            throw new AuthenticationException(AuthenticationExceptionType.EntraAccountMissing);
        }

        var token = await _entraAuthService.GetAccessTokenForAzure(entraAccount, forceRefresh);

        return token.AzureBearerToken;
    }

    private Task<T> ExecuteAzureOperation<T>(Guid? entraAccountId, string userUniqueId, Func<ArmClient, Task<T>> operation)
    {
        // The token and ArmClient are created inside the delegate, so each invocation by
        // ExecuteAsync gets a client built from the token requested with that invocation's
        // forceRefresh value.
        return AzureAuthorizationRecovery.ExecuteAsync(async forceRefresh =>
        {
            var token = await GetToken(entraAccountId, userUniqueId, forceRefresh);
            var client = new ArmClient(token);
            return await operation(client);
        }, _logger);
    }

    public Task<List<AzureSubscriptionResourceModel>> GetListOfSubscriptions(Guid entraAccountId)
    {
        // userUniqueId is null here, so the account lookup depends on entraAccountId alone.
        return ExecuteAzureOperation(entraAccountId, null, async client =>
        {
            var subsList = await client.GetSubscriptions().GetAllAsync().ToListAsync();
            return subsList.Select(x => new AzureSubscriptionResourceModel
            {
                Id = x.Id,
                DisplayName = x.Data.DisplayName
            }).ToList();
        });
    }

    public Task<List<AzureCosmosDbResourceModel>> GetListOfCosmosAccounts(Guid entraAccountId, string subscriptionId)
    {
        return ExecuteAzureOperation(entraAccountId, null, async client =>
        {
            // subscriptionId is parsed as an ARM resource path such as "/subscriptions/{id}", not
            // a bare subscription GUID.
            var s = new ResourceIdentifier(subscriptionId);
            var sub = client.GetSubscriptionResource(s);

            var cosmosList = await sub.GetCosmosDBAccountsAsync().ToListAsync();

            return cosmosList.Select(x => new AzureCosmosDbResourceModel
            {
                Id = x.Id,
                DisplayName = x.Data.Name,
            }).ToList();
        });
    }

    public Task<string> GetPrimaryConnectionString(Guid? entraAccountId, string userUniqueId, string cosmosResourceId)
    {
        return ExecuteAzureOperation(entraAccountId, userUniqueId, async client =>
        {
            var r = new ResourceIdentifier(cosmosResourceId);
            var cosmos = client.GetCosmosDBAccountResource(r);
            var connectionStringList = await cosmos.GetConnectionStringsAsync().ToListAsync();

            // First throws InvalidOperationException when no entry's Description equals this text
            // exactly; the comparison is case-sensitive.
            return connectionStringList.First(x => x.Description == "Primary SQL Connection String").ConnectionString;
        });
    }
}

public class AzureSubscriptionResourceModel
{
    public string Id { get; set; } = null;
    public string DisplayName { get; set; } = null;
}

public class AzureCosmosDbResourceModel
{
    public string Id { get; set; } = null;
    public string DisplayName { get; set; } = null;
}

public class FailedItem
{
    public string Id { get; set; }
    public string ErrorMessage { get; set; }

    /// <summary>
    /// Pairs an item id with the error text recorded for it.
    /// </summary>
    public FailedItem(string id, string errorMessage)
    {
        Id = id;
        ErrorMessage = errorMessage;
    }
}
