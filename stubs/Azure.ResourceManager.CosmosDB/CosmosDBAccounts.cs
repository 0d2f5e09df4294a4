// Replacement for the Azure.ResourceManager.CosmosDB package, which the package registry does not serve.
// Only the members the program calls; they make the real management calls through the served
// Azure.ResourceManager client (generic resource listing and the account's listConnectionStrings action).
using System.Runtime.CompilerServices;
using System.Text.Json;
using Azure.Core;
using Azure.ResourceManager.CosmosDB.Models;
using Azure.ResourceManager.Resources;

namespace Azure.ResourceManager.CosmosDB
{
    public static class CosmosDBExtensions
    {
        public static async IAsyncEnumerable<CosmosDBAccountResource> GetCosmosDBAccountsAsync(this SubscriptionResource subscription, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            var client = subscription.GetCachedClient(client => client);
            await foreach (var resource in subscription.GetGenericResourcesAsync("resourceType eq 'Microsoft.DocumentDB/databaseAccounts'", cancellationToken: cancellationToken))
            {
                // Each account here holds only its name, whereas the package's listing returns
                // full account data such as its endpoints.
                yield return new CosmosDBAccountResource(client, resource.Id, new CosmosDBAccountData(resource.Data.Name));
            }
        }

        /// <summary>
        /// In the package, a resource built from an id has no data until it is fetched, and reading
        /// Data throws. This stub fills Data with just the name taken from the id.
        /// </summary>
        public static CosmosDBAccountResource GetCosmosDBAccountResource(this ArmClient client, ResourceIdentifier id) => new(client, id, new CosmosDBAccountData(id.Name));
    }

    public class CosmosDBAccountData
    {
        public CosmosDBAccountData(string name) => Name = name;

        public string Name { get; }
    }

    public class CosmosDBAccountResource : ArmResource
    {
        private const string ApiVersion = "2024-11-15";

        internal CosmosDBAccountResource(ArmClient client, ResourceIdentifier id, CosmosDBAccountData data) : base(client, id) => Data = data;

        public virtual CosmosDBAccountData Data { get; }

        public virtual async IAsyncEnumerable<CosmosDBAccountConnectionString> GetConnectionStringsAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            using var message = Pipeline.CreateMessage();
            message.Request.Method = RequestMethod.Post;
            message.Request.Uri.Reset(new Uri(Endpoint, $"{Id}/listConnectionStrings?api-version={ApiVersion}"));
            await Pipeline.SendAsync(message, cancellationToken);
            if (message.Response.IsError)
            {
                throw new RequestFailedException(message.Response);
            }

            using var document = JsonDocument.Parse(message.Response.Content);
            foreach (var item in document.RootElement.GetProperty("connectionStrings").EnumerateArray())
            {
                yield return new CosmosDBAccountConnectionString(item.GetProperty("connectionString").GetString()!, item.GetProperty("description").GetString()!);
            }
        }
    }
}

namespace Azure.ResourceManager.CosmosDB.Models
{
    public class CosmosDBAccountConnectionString
    {
        public CosmosDBAccountConnectionString(string connectionString, string description)
        {
            ConnectionString = connectionString;
            Description = description;
        }

        public string ConnectionString { get; }

        public string Description { get; }
    }
}
