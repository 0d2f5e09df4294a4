using Microsoft.Azure.Cosmos;
using PriveRex.Managers;

namespace PriveRex.Tests;

/// <summary>
/// A fresh database on the Cosmos DB stand-in (stubs/cosmos-server), reached through the program's
/// own DataManagerFactory as the database page reaches it.
/// </summary>
public static class CosmosStandIn
{
    public const string ConnectionString = "AccountEndpoint=https://localhost:8081/;AccountKey=C2y6yDjf5/R+ob0N8A7Cgv30VRDJIWEHLM+4QDU5DE2nQ9nDuVTqobD4b8mGGyPMbIZnqyMsEcaGQy67XIw/Jw==";

    public static DataManager DataManager(ProgramFixture program) => program.Get<DataManagerFactory>().GetDataManagerWithConnectionString(ConnectionString, false);

    public static async Task<Container> NewContainer(DataManager dataManager, string partitionKey = "/tenantId", params object[] documents)
    {
        var database = (await dataManager.Client.CreateDatabaseAsync("db" + Guid.NewGuid().ToString("N")[..8])).Database;
        var container = (await database.CreateContainerAsync("items", partitionKey)).Container;
        foreach (var document in documents)
        {
            await container.CreateItemAsync(document);
        }
        return container;
    }
}
