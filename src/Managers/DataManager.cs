/*
 * Wraps one CosmosClient, in direct or gateway mode, for the program's account-level reads and
 * changes. GetConnectionInfo walks every database and container, and ReadThroughput decides where
 * each one's throughput comes from. QueryPages streams raw query pages, GetQueryResult collects
 * them up to a limit, and AnalyzeSchema samples documents over time slices through GetQueryResult.
 * Throughput and index changes replace the current settings on the server. PartitionKeyNames turns
 * partition key paths into dotted names so query results can mark those columns.
 */
using System.Net;
using System.Runtime.CompilerServices;
using Microsoft.Azure.Cosmos;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PriveRex.Models;

namespace PriveRex.Managers;

/// <summary>
/// One Cosmos DB account reached through a connection string: its databases and containers with
/// their settings and throughput, queries, and the changes the database page makes.
/// </summary>
public class DataManager
{
    private readonly ILogger<DataManager> _logger;

    public string Name { get; }
    public CosmosClient Client { get; }

    public DataManager(string connectionString, string name, bool isDirectConnection, ILogger<DataManager> logger)
    {
        Name = name;
        _logger = logger;
        Client = new CosmosClient(connectionString, new CosmosClientOptions
        {
            ApplicationName = "PriveRex",
            ConnectionMode = isDirectConnection ? ConnectionMode.Direct : ConnectionMode.Gateway
        });
    }

    /// <summary>
    /// Only builds a reference and reads nothing, so a missing container shows up at the first
    /// request made through it.
    /// </summary>
    public Container GetContainer(string databaseName, string containerName) => Client.GetContainer(databaseName, containerName);

    /// <summary>
    /// Lists every database and container with partition keys. With details, also each one's
    /// throughput, default TTL and index policy; a serverless account has no throughput to read.
    /// </summary>
    public async Task<DataManagerConnectionInfo> GetConnectionInfo(bool includeDetails = false)
    {
        var info = new DataManagerConnectionInfo();
        // Every throughput read assigns IsServerless, so it ends with the last read's answer. It
        // stays false when there are no databases or details aren't asked for.
        foreach (var databaseProperties in await ReadAll(Client.GetDatabaseQueryIterator<DatabaseProperties>()))
        {
            var database = new DataManagerConnectionDatabase { Name = databaseProperties.Id };
            info.Databases.Add(database);
            var cosmosDatabase = Client.GetDatabase(database.Name);
            // Databases pass None as the mode without an offer, because a database with no offer
            // has no shared throughput.
            if (includeDetails)
            {
                (info.IsServerless, database.ThroughputMode, database.ConfiguredThroughputRus) = await ReadThroughput(() => cosmosDatabase.ReadThroughputAsync(new RequestOptions()), ThroughputMode.None);
            }

            foreach (var properties in await ReadAll(cosmosDatabase.GetContainerQueryIterator<ContainerProperties>()))
            {
                var container = new DataManagerConnectionContainer
                {
                    Name = properties.Id,
                    Database = database,
                    PartitionKeys = PartitionKeyNames(properties),
                    DefaultTimeToLive = properties.DefaultTimeToLive,
                    IndexPolicy = JsonConvert.SerializeObject(properties.IndexingPolicy, Formatting.Indented)
                };
                database.Containers.Add(container);
                if (includeDetails)
                {
                    // A container without its own offer shares its database's throughput when the
                    // database has any, and otherwise has none.
                    var inherited = database.ThroughputMode == ThroughputMode.None ? ThroughputMode.None : ThroughputMode.Inherited;
                    (info.IsServerless, container.ThroughputMode, container.ConfiguredThroughputRus) = await ReadThroughput(() => cosmosDatabase.GetContainer(container.Name).ReadThroughputAsync(new RequestOptions()), inherited);
                    // An inherited container shows the database's RU/s. For example, a database
                    // with 400 shared RU/s and a container without an offer give Inherited with
                    // 400, shown as "Shared 400".
                    container.ConfiguredThroughputRus ??= inherited == ThroughputMode.Inherited ? database.ConfiguredThroughputRus : null;
                }
            }
        }
        return info;
    }

    /// <summary>
    /// Runs the query until maxItems documents have come back or none are left; the continuation
    /// token says where a next page would start. With markPartitionKeys, the container is read so
    /// the partition key columns are marked.
    /// </summary>
    public Task<QueryResultModel> GetQueryResult(string databaseName, string containerName, string query, int maxItems, bool markPartitionKeys = true, string? continuationToken = null) =>
        GetQueryResult(databaseName, containerName, new QueryDefinition(query), maxItems, markPartitionKeys, continuationToken);

    public async Task<QueryResultModel> GetQueryResult(string databaseName, string containerName, QueryDefinition query, int maxItems, bool markPartitionKeys = true, string? continuationToken = null)
    {
        // When markPartitionKeys is false, the container isn't read and no columns are marked.
        var partitionKeys = markPartitionKeys ? await GetPartitionKeyNames(GetContainer(databaseName, containerName)) : null;
        var result = new QueryResultModel();
        // Pages hold at most 1000 documents, or maxItems if that is smaller. With maxItems 2500
        // and full pages, three pages are read and Take cuts the third to 500. The result keeps
        // the continuation token of the last page read and the summed charge of all pages.
        await foreach (var (documents, requestCharge, nextToken) in QueryPages(databaseName, containerName, query, Math.Min(maxItems, 1000), continuationToken))
        {
            result.RequestCharge += requestCharge;
            result.ContinuationToken = nextToken;
            foreach (var document in documents.Take(maxItems - result.Rows.Count))
            {
                result.AddDocument(document, partitionKeys);
            }
            // Paging stops once enough rows are in, so no further page is requested.
            if (result.Rows.Count >= maxItems)
            {
                break;
            }
        }
        return result;
    }

    /// <summary>
    /// The query's results page by page, with each page's RU charge and the token of the next page.
    /// </summary>
    public async IAsyncEnumerable<(List<JToken> Documents, double RequestCharge, string? ContinuationToken)> QueryPages(string databaseName, string containerName, QueryDefinition query, int pageSize,
        string? continuationToken = null, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // The stream iterator gives the raw response, whose body holds the results in a Documents
        // array. The iterator and each response are disposed as the loop moves on or ends.
        using var iterator = GetContainer(databaseName, containerName).GetItemQueryStreamIterator(query, continuationToken, new QueryRequestOptions { MaxItemCount = pageSize });
        while (iterator.HasMoreResults)
        {
            using var response = await iterator.ReadNextAsync(cancellationToken);
            // A page with a failure status throws instead of being yielded.
            response.EnsureSuccessStatusCode();
            // Parse keeps date-like strings as strings, so values come back as stored.
            yield return (((JArray)Parse(new StreamReader(response.Content))["Documents"]!).ToList(), response.Headers.RequestCharge, response.ContinuationToken);
        }
    }

    /// <summary>
    /// Reads up to MaxDocumentsToScan documents spread evenly over TimeBatchCount slices of the
    /// container's change times (_ts), groups them by the discriminator property's value and gives
    /// each record type its analysis.
    /// </summary>
    public async Task AnalyzeSchema(ContainerSchemaModel schema)
    {
        var container = GetContainer(schema.DatabaseName, schema.ContainerName);
        var partitionKeys = await GetPartitionKeyNames(container);
        // Two single-row aggregates give the oldest and newest _ts. Partition key marking is off
        // because only the number is used.
        var first = await GetQueryResult(schema.DatabaseName, schema.ContainerName, "SELECT VALUE MIN(c._ts) FROM c", 1, false);
        var last = await GetQueryResult(schema.DatabaseName, schema.ContainerName, "SELECT VALUE MAX(c._ts) FROM c", 1, false);
        // The ordinal sort keeps the record types in a fixed order by discriminator value.
        var recordTypes = new SortedDictionary<string, QueryResultModel>(StringComparer.Ordinal);
        // Both results must be longs; otherwise no slice is read and RecordTypes ends empty. The
        // second result is read only when the first one matched.
        if (first.Rows.FirstOrDefault()?.GetData("$1").RawValue is long from && last.Rows[0].GetData("$1").RawValue is long to)
        {
            var batches = Math.Max(1, schema.TimeBatchCount);
            // For example, _ts from 1000 to 1099 with 4 slices and 250 documents gives 63 per
            // slice and a step of 25. The slices are [1000,1025), [1025,1050), [1050,1075) and
            // [1075,1100), up to 252 documents in all.
            var perBatch = (int)Math.Ceiling(Math.Max(1, schema.MaxDocumentsToScan) / (double)batches);
            var step = (to - from + 1) / (double)batches;
            for (var i = 0; i < batches; i++)
            {
                // The last slice ends at to + 1, so the newest _ts is included however the
                // fractional steps round.
                var query = new QueryDefinition("SELECT * FROM c WHERE c._ts >= @from AND c._ts < @to")
                    .WithParameter("@from", from + (long)(i * step))
                    .WithParameter("@to", i == batches - 1 ? to + 1 : from + (long)((i + 1) * step));
                foreach (var row in (await GetQueryResult(schema.DatabaseName, schema.ContainerName, query, perBatch, false)).Rows)
                {
                    // Without a discriminator property, every document falls into one group keyed
                    // by an empty string, as do documents with no value for it.
                    var recordType = string.IsNullOrWhiteSpace(schema.DiscriminatorProperty) ? string.Empty : row.GetData(schema.DiscriminatorProperty).Value ?? string.Empty;
                    if (!recordTypes.TryGetValue(recordType, out var documents))
                    {
                        recordTypes[recordType] = documents = new QueryResultModel();
                    }
                    // Each row is parsed again from its raw JSON and added to its group with the
                    // partition keys read above.
                    documents.AddDocument(Parse(new StringReader(row.RawJson)), partitionKeys);
                }
            }
        }

        // BuildAnalysis runs on each group before its Analysis is read, and the schema keeps a
        // clone of it.
        schema.RecordTypes = recordTypes.Select(x =>
        {
            x.Value.BuildAnalysis();
            return new ContainerSchemaRecordTypeModel { DiscriminatorValue = x.Key, Analysis = x.Value.Analysis!.Clone() };
        }).ToList();
    }

    /// <summary>
    /// The RU/s a container can use: its own throughput (the autoscale maximum), else its database's
    /// shared throughput; null on a serverless account or where none is set.
    /// </summary>
    public async Task<int?> GetContainerThroughput(string databaseName, string containerName)
    {
        // The container's own offer wins, and the database's shared offer is read only when that
        // gives null RU/s. A container without an offer in a database with 1000 shared RU/s gives
        // 1000. On a serverless account both reads give null.
        var database = Client.GetDatabase(databaseName);
        var (_, _, rus) = await ReadThroughput(() => database.GetContainer(containerName).ReadThroughputAsync(new RequestOptions()), ThroughputMode.None);
        return rus ?? (await ReadThroughput(() => database.ReadThroughputAsync(new RequestOptions()), ThroughputMode.None)).Rus;
    }

    public async Task UpdateDatabaseThroughput(string databaseName, int throughput, bool isAutoscale)
    {
        await Client.GetDatabase(databaseName).ReplaceThroughputAsync(ToThroughput(throughput, isAutoscale));
    }

    public async Task UpdateContainerThroughput(string databaseName, string containerName, int throughput, bool isAutoscale)
    {
        await GetContainer(databaseName, containerName).ReplaceThroughputAsync(ToThroughput(throughput, isAutoscale));
    }

    /// <summary>
    /// Replaces the container's index policy with the given JSON.
    /// </summary>
    public async Task UpdateContainerIndexes(string databaseName, string containerName, string indexPolicy)
    {
        // The current properties are read and only the index policy is changed, so the replace
        // keeps the partition key, TTL and other settings.
        var container = GetContainer(databaseName, containerName);
        var properties = (await container.ReadContainerAsync()).Resource;
        // JSON null deserializes to null and is refused here; text that isn't JSON throws from the
        // deserializer.
        properties.IndexingPolicy = JsonConvert.DeserializeObject<IndexingPolicy>(indexPolicy) ?? throw new ArgumentException("The index policy is empty.");
        await container.ReplaceContainerAsync(properties);
    }

    private static JToken Parse(TextReader text) => JToken.ReadFrom(new JsonTextReader(text) { DateParseHandling = DateParseHandling.None });

    /// <summary>
    /// Each call costs a container read.
    /// </summary>
    private static async Task<List<string>> GetPartitionKeyNames(Container container) => PartitionKeyNames((await container.ReadContainerAsync()).Resource);

    /// <summary>
    /// "/address/city" becomes "address.city". A hierarchical key gives one name per path, and no
    /// paths give an empty list.
    /// </summary>
    private static List<string> PartitionKeyNames(ContainerProperties properties) =>
        (properties.PartitionKeyPaths ?? []).Select(x => x.TrimStart('/').Replace('/', '.')).ToList();

    /// <summary>
    /// For autoscale the number is the maximum RU/s.
    /// </summary>
    private static ThroughputProperties ToThroughput(int throughput, bool isAutoscale) =>
        isAutoscale ? ThroughputProperties.CreateAutoscaleThroughput(throughput) : ThroughputProperties.CreateManualThroughput(throughput);

    /// <summary>
    /// No offer means the throughput comes from elsewhere (the given mode); reading offers on a
    /// serverless account is refused with BadRequest.
    /// </summary>
    private async Task<(bool IsServerless, ThroughputMode Mode, int? Rus)> ReadThroughput(Func<Task<ThroughputResponse>> read, ThroughputMode withoutOffer)
    {
        // An autoscale offer reports its maximum and a manual one its fixed RU/s. Failures other
        // than the two caught below reach the caller.
        try
        {
            var throughput = (await read()).Resource;
            return throughput.AutoscaleMaxThroughput.HasValue
                ? (false, ThroughputMode.Autoscale, throughput.AutoscaleMaxThroughput)
                : (false, ThroughputMode.Manual, throughput.Throughput);
        }
        catch (CosmosException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            // NotFound is taken to mean the database or container has no offer of its own, and the
            // caller's mode says what that implies.
            return (false, withoutOffer, null);
        }
        catch (CosmosException ex) when (ex.StatusCode == HttpStatusCode.BadRequest && ex.Message.Contains("serverless", StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogDebug("{Name} is a serverless account", Name);
            return (true, ThroughputMode.None, null);
        }
    }

    private static async Task<List<T>> ReadAll<T>(FeedIterator<T> iterator)
    {
        var items = new List<T>();
        using (iterator)
        {
            while (iterator.HasMoreResults)
            {
                // Each page's items are appended in order until the feed reports no more results,
                // and the using block then disposes the iterator.
                items.AddRange(await iterator.ReadNextAsync());
            }
        }
        return items;
    }
}
