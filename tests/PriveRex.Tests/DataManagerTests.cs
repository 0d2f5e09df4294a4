/*
 * Runs DataManager against new databases on the CosmosStandIn account and checks what it reports
 * and changes: connection info with throughput modes and display strings, throughput updates and
 * refusals, saved index policies, paged queries and schema analysis. Each test makes its own
 * ProgramFixture and gives its database a random eight-character suffix, so tests sharing the
 * account never see each other's databases.
 */
using System.Net;
using Microsoft.Azure.Cosmos;
using PriveRex.Managers;
using PriveRex.Models;
using PriveRex.Utilities;

namespace PriveRex.Tests;

public class DataManagerTests
{
    /// <summary>
    /// The shared database holds 400 RU/s, so its container without throughput of its own reads as
    /// Inherited; the dedicated database has none, and its container's autoscale 4000 shows as Max
    /// 4,000. The nested partition path /tenant/id is listed as tenant.id, a TTL of 3600 reads as
    /// 3,600 seconds and an unset TTL reads as Off.
    /// </summary>
    [Fact]
    public async Task Validating_a_connection_lists_databases_and_containers_with_their_settings()
    {
        using var program = new ProgramFixture();
        var dataManager = CosmosStandIn.DataManager(program);
        var shared = (await dataManager.Client.CreateDatabaseAsync("shared" + Guid.NewGuid().ToString("N")[..8], 400)).Database;
        await shared.CreateContainerAsync("orders", "/tenantId");
        var dedicated = (await dataManager.Client.CreateDatabaseAsync("dedicated" + Guid.NewGuid().ToString("N")[..8])).Database;
        await dedicated.CreateContainerAsync(new ContainerProperties("events", "/tenant/id") { DefaultTimeToLive = 3600 }, ThroughputProperties.CreateAutoscaleThroughput(4000));

        var info = await dataManager.GetConnectionInfo(true);

        var sharedInfo = info.Databases.Single(x => x.Name == shared.Id);
        Assert.Equal((ThroughputMode.Manual, 400), (sharedInfo.ThroughputMode, sharedInfo.ConfiguredThroughputRus!.Value));
        var orders = Assert.Single(sharedInfo.Containers);
        Assert.Equal((ThroughputMode.Inherited, "tenantId", "Off"), (orders.ThroughputMode, string.Join(",", orders.PartitionKeys), orders.DefaultTimeToLiveDisplay));
        var events = Assert.Single(info.Databases.Single(x => x.Name == dedicated.Id).Containers);
        Assert.Equal(ThroughputMode.None, events.Database.ThroughputMode);
        Assert.Equal((ThroughputMode.Autoscale, 4000, "Max 4,000"), (events.ThroughputMode, events.ConfiguredThroughputRus!.Value, events.ConfiguredThroughputDisplay));
        Assert.Equal(("tenant.id", "3,600 seconds"), (string.Join(",", events.PartitionKeys), events.DefaultTimeToLiveDisplay));
        Assert.False(info.IsServerless);
    }

    [Fact]
    public async Task A_connection_string_that_reaches_no_account_fails_validation()
    {
        using var program = new ProgramFixture();
        // No account answers at this endpoint, so reading connection info must throw; any
        // exception type is accepted.
        var dataManager = program.Get<DataManagerFactory>().GetDataManagerWithConnectionString("AccountEndpoint=http://localhost:9/;AccountKey=" + Convert.ToBase64String(new byte[64]), false);

        await Assert.ThrowsAnyAsync<Exception>(() => dataManager.GetConnectionInfo(true));
    }

    /// <summary>
    /// The last update argument is false for the manual database and true for the autoscale
    /// container, and each reads back in its old mode with the new value. A database value of
    /// 2,000,000 is refused by the server, and GetErrorDetails must keep both the BadRequest status
    /// and the server's reason text.
    /// </summary>
    [Fact]
    public async Task Throughput_changes_keep_the_mode_and_refused_values_carry_the_servers_reason()
    {
        using var program = new ProgramFixture();
        var dataManager = CosmosStandIn.DataManager(program);
        var database = (await dataManager.Client.CreateDatabaseAsync("db" + Guid.NewGuid().ToString("N")[..8], 400)).Database;
        var container = (await database.CreateContainerAsync(new ContainerProperties("items", "/id"), ThroughputProperties.CreateAutoscaleThroughput(1000))).Container;

        await dataManager.UpdateDatabaseThroughput(database.Id, 800, false);
        await dataManager.UpdateContainerThroughput(database.Id, container.Id, 5000, true);

        var info = await dataManager.GetConnectionInfo(true);
        var databaseInfo = info.Databases.Single(x => x.Name == database.Id);
        Assert.Equal((ThroughputMode.Manual, 800), (databaseInfo.ThroughputMode, databaseInfo.ConfiguredThroughputRus!.Value));
        Assert.Equal((ThroughputMode.Autoscale, 5000), (databaseInfo.Containers[0].ThroughputMode, databaseInfo.Containers[0].ConfiguredThroughputRus!.Value));

        var refused = await Assert.ThrowsAsync<CosmosException>(() => dataManager.UpdateDatabaseThroughput(database.Id, 2_000_000, false));
        var details = ExceptionUtilities.GetErrorDetails(refused);
        Assert.Equal(HttpStatusCode.BadRequest, details.StatusCode);
        Assert.Contains("outside of the allowed range", details.ErrorDetails);
    }

    [Fact]
    public async Task A_saved_index_policy_is_what_the_container_then_reports()
    {
        using var program = new ProgramFixture();
        var dataManager = CosmosStandIn.DataManager(program);
        var container = await CosmosStandIn.NewContainer(dataManager);
        // IndexPolicy is a JSON string, edited here as a JObject; the saved result is then read
        // straight from the container through the SDK rather than through DataManager.
        var policy = (await dataManager.GetConnectionInfo(true)).GetContainer(container.Database.Id, container.Id).IndexPolicy;

        var edited = Newtonsoft.Json.Linq.JObject.Parse(policy);
        edited["excludedPaths"] = Newtonsoft.Json.Linq.JArray.FromObject(new[] { new { path = "/secret/?" } });

        await dataManager.UpdateContainerIndexes(container.Database.Id, container.Id, edited.ToString());

        var saved = (await container.ReadContainerAsync()).Resource.IndexingPolicy;
        Assert.Equal("/secret/?", Assert.Single(saved.ExcludedPaths).Path);
    }

    /// <summary>
    /// Five documents are read as a page of at most 3, then, from its continuation token, as a page
    /// of up to 10 that holds the remaining 2. The string in created is typed as a Date, and
    /// tenantId is flagged as the partition key column.
    /// </summary>
    [Fact]
    public async Task Queries_page_with_continuation_and_report_their_charge()
    {
        using var program = new ProgramFixture();
        var dataManager = CosmosStandIn.DataManager(program);
        var container = await CosmosStandIn.NewContainer(dataManager, "/tenantId",
            Enumerable.Range(1, 5).Select(i => (object)new { id = $"{i}", tenantId = "t", created = "2024-01-0" + i }).ToArray());

        var first = await dataManager.GetQueryResult(container.Database.Id, container.Id, "SELECT * FROM c", 3);
        var rest = await dataManager.GetQueryResult(container.Database.Id, container.Id, "SELECT * FROM c", 10, continuationToken: first.ContinuationToken);

        Assert.Equal(3, first.Rows.Count);
        Assert.Equal(2, rest.Rows.Count);
        Assert.True(first.RequestCharge > 0);
        Assert.True(first.Columns.Single(x => x.Name == "tenantId").IsPartitionKey);
        Assert.Equal(DataPointType.Date, first.Rows[0].GetData("created").Type);
    }

    /// <summary>
    /// Documents are grouped by their type property, with the document lacking it shown as
    /// &lt;Blank&gt;; the groups come back as &lt;Blank&gt;, customer, order, so index 2 is order.
    /// Its two rows give total a range of 10 to 30.
    /// </summary>
    [Fact]
    public async Task Schema_analysis_groups_documents_by_record_type_and_is_kept_in_the_schema_file()
    {
        using var program = new ProgramFixture();
        var dataManager = CosmosStandIn.DataManager(program);
        var container = await CosmosStandIn.NewContainer(dataManager, "/tenantId",
            new { id = "1", tenantId = "t", type = "order", total = 10 },
            new { id = "2", tenantId = "t", type = "order", total = 30 },
            new { id = "3", tenantId = "t", type = "customer", name = "Ada" },
            new { id = "4", tenantId = "t" });
        var schema = new ContainerSchemaModel { ConnectionId = Guid.NewGuid(), DatabaseName = container.Database.Id, ContainerName = container.Id, DiscriminatorProperty = "type" };

        await dataManager.AnalyzeSchema(schema);

        Assert.Equal(["<Blank>", "customer", "order"], schema.RecordTypes.Select(x => x.RecordTypeDisplay));
        var order = schema.RecordTypes[2].Analysis;
        Assert.Equal(2, order.RowsAnalyzed);
        Assert.Equal((10m, 30m), (order.Properties.Single(x => x.PropertyName == "total").MinValue, order.Properties.Single(x => x.PropertyName == "total").MaxValue));
        Assert.True(order.Properties.Single(x => x.PropertyName == "tenantId").IsPartitionKey);
    }
}
