/*
 * Validates and runs bulk Create, Update and Delete operations on one Cosmos DB container.
 * IsValidBulkOperation checks the settings, the container, the query and each update operation
 * before a run. StartBulkOperation caps RU use at a share of the container's throughput. For
 * Create it generates documents from the template in batches; otherwise it pages through the
 * query's results and deletes or patches each document. ToPatch builds patches for each document
 * and gets typed values from Value and ToValue, so a value can be read from the document being
 * patched.
 */
using System.Globalization;
using Microsoft.Azure.Cosmos;
using Newtonsoft.Json.Linq;
using PriveRex.Models;
using PriveRex.Utilities;

namespace PriveRex.Managers;

/// <summary>
/// Runs a saved bulk operation against its container: Update patches each document the query
/// returns with the property operations, Delete removes each one, Create inserts documents from the
/// JSON template with the smart tags filled per document.
/// </summary>
public class BulkDataUpdaterService(OperationHistoryService operationHistoryService) : BulkDataService(operationHistoryService)
{
    /// <summary>
    /// The lambda returns the first problem it finds as a message, or null when the settings can
    /// run. The container is read before the query is checked, so a missing database or container
    /// stops validation at once, because ReadContainerAsync throws for it.
    /// </summary>
    public Task IsValidBulkOperation(DataManager dataManager, AppSettingBulkOperation settings) => Validate(async () =>
    {
        var (isValid, message) = settings.IsValid();
        if (!isValid)
        {
            return message;
        }

        await dataManager.GetContainer(settings.Database, settings.Container).ReadContainerAsync();
        // For Create, only the template is checked. It is filled for index 0 and must parse to an
        // object with an id. JToken.Parse throws on text that isn't JSON.
        if (settings.BulkOperationType == BulkOperationType.Create)
        {
            TotalItemsToProcess = settings.QuantityToCreate;
            var document = JToken.Parse(SmartTagHelper.PopulateSmartTags(settings.JsonTemplate!, SmartTagHelper.GetSmartTags(settings.JsonTemplate!), 0));
            return document is JObject { } created && created["id"] != null ? null : "The JSON template must be an object with an id.";
        }

        // The count query is checked only when a row count will be run with it.
        var queryError = await CheckQuery(dataManager, settings.Database, settings.Container, settings.FullQuery, settings.CalculateRowCount ? settings.CountQuery : null);
        if (queryError != null)
        {
            return queryError;
        }
        // Property operations are checked only for Update; Delete and the other types loop over an
        // empty list.
        foreach (var operation in settings.BulkOperationType == BulkOperationType.Update ? settings.Operations : [])
        {
            // Array update and remove need an index of 0 or more. InsertIntoArray may go without
            // one, and then ToPatch appends at the end of the array.
            var error = string.IsNullOrWhiteSpace(operation.PropertyName) ? "Each operation needs a property name."
                : operation.Type == AppSettingBulkUpdateOperationType.Rename && string.IsNullOrWhiteSpace(operation.NewValue) ? $"Renaming {operation.PropertyName} needs the new property name."
                : operation.Type is AppSettingBulkUpdateOperationType.UpdateArray or AppSettingBulkUpdateOperationType.RemoveArray && operation.ArrayIndex is null or < 0 ? $"{operation.PropertyName} needs an array index of 0 or more."
                : null;
            if (error != null)
            {
                return error;
            }
            // Literal values that will be written are parsed now and the result is discarded. Text
            // the data type can't read, such as "abc" for Number, therefore throws here rather
            // than part way through a run.
            if (operation.ValueType == AppSettingBulkUpdateValueType.Value && operation.Type is not (AppSettingBulkUpdateOperationType.Delete or AppSettingBulkUpdateOperationType.Rename or AppSettingBulkUpdateOperationType.RemoveArray))
            {
                ToValue(operation.DataType, operation.NewValue);
            }
        }
        return null;
    });

    /// <summary>
    /// The history entry is built first, then the work goes to Execute under the operation type's
    /// name. The lambda receives the run's cancellation token.
    /// </summary>
    public Task StartBulkOperation(DataManager dataManager, AppSettingBulkOperation settings)
    {
        var container = dataManager.GetContainer(settings.Database, settings.Container);
        var history = new OperationHistoryItem
        {
            Type = settings.BulkOperationType switch { BulkOperationType.Create => OperationType.BulkCreate, BulkOperationType.Delete => OperationType.BulkDelete, _ => OperationType.BulkUpdate },
            ConnectionId = settings.ConnectionId,
            ConnectionName = dataManager.Name,
            DatabaseName = settings.Database,
            ContainerName = settings.Container
        };
        return Execute(settings.BulkOperationType.ToString(), history, null, async cancellationToken =>
        {
            var throughput = await dataManager.GetContainerThroughput(settings.Database, settings.Container);
            // The RU cap is the container's RU/s times the percentage in integer arithmetic, with
            // the percentage clamped to 1 to 100 and taken as 100 when unset. For example, 4000
            // RU/s at 25% gives 1000, and a percentage of 0 becomes 1%, giving 40. A null
            // throughput, as on serverless, stays null.
            SetMaxRusPerSecond(throughput * Math.Clamp(settings.MaxRusPerSecondPercentage ?? 100, 1, 100) / 100);
            // Gives a function from a document to its partition key value, used for every create,
            // delete and patch below.
            var partitionKeyOf = await PartitionKeyOf(container);
            if (settings.BulkOperationType == BulkOperationType.Create)
            {
                TotalItemsToProcess = settings.QuantityToCreate;
                var tags = SmartTagHelper.GetSmartTags(settings.JsonTemplate!);
                // Documents are created in batches of BatchSize, with cancellation checked between
                // batches. For example, 250 documents with a BatchSize of 100 run as indexes 0 to
                // 99, 100 to 199 and 200 to 249. Smart tags are filled with each document's
                // absolute index, so the index carries on across batches.
                for (var index = 0; index < settings.QuantityToCreate && !cancellationToken.IsCancellationRequested; index += BatchSize)
                {
                    var documents = Enumerable.Range(index, Math.Min(BatchSize, settings.QuantityToCreate - index))
                        .Select(i => JToken.Parse(SmartTagHelper.PopulateSmartTags(settings.JsonTemplate!, tags, i))).ToList();
                    await ProcessBatch(documents, async document =>
                        (await container.CreateItemAsync(document, partitionKeyOf((JObject)document), cancellationToken: cancellationToken)).RequestCharge, cancellationToken);
                }
                return;
            }

            if (settings.CalculateRowCount)
            {
                TotalItemsToProcess = await Count(dataManager, settings.Database, settings.Container, settings.CountQuery);
            }
            // Each query page is one batch. Its own RU charge is recorded against the cap before
            // its documents are deleted or patched. Every result must carry id and the partition
            // key properties, because both are read from it.
            await foreach (var (documents, requestCharge, _) in dataManager.QueryPages(settings.Database, settings.Container, new QueryDefinition(settings.FullQuery), BatchSize, cancellationToken: cancellationToken))
            {
                await RecordRus(requestCharge, ContainerMaxRusPerSecond, cancellationToken);
                // The patch operations are built again for every document, because a QueryProperty
                // value is read from that document.
                await ProcessBatch(documents, async document => settings.BulkOperationType == BulkOperationType.Delete
                    ? (await container.DeleteItemAsync<JObject>((string)document["id"]!, partitionKeyOf((JObject)document), cancellationToken: cancellationToken)).RequestCharge
                    : (await container.PatchItemAsync<JObject>((string)document["id"]!, partitionKeyOf((JObject)document), settings.Operations.Select(x => ToPatch(x, document)).ToList(), cancellationToken: cancellationToken)).RequestCharge,
                    cancellationToken);
            }
        });
    }

    /// <summary>
    /// The patch for one property operation. Property names are paths below the document, such as
    /// "address/city"; array operations address an item by its index, adding at the end without one.
    /// </summary>
    private static PatchOperation ToPatch(AppSettingBulkUpdateOperation operation, JToken document)
    {
        // Slashes at either end are trimmed and one leading slash is added, so "address/city/" and
        // "/address/city" both become "/address/city". Without an index the array path ends in
        // "-", which JSON Patch reads as the end of the array, as in "/tags/-"; with index 2 it is
        // "/tags/2".
        var path = "/" + operation.PropertyName!.Trim('/');
        var item = $"{path}/{operation.ArrayIndex?.ToString(CultureInfo.InvariantCulture) ?? "-"}";
        // SetValue and any type not listed fall to Set, which adds or replaces the property.
        // Rename is a Move from the old path to the new one.
        return operation.Type switch
        {
            AppSettingBulkUpdateOperationType.Delete => PatchOperation.Remove(path),
            AppSettingBulkUpdateOperationType.Rename => PatchOperation.Move(path, "/" + operation.NewValue!.Trim('/')),
            AppSettingBulkUpdateOperationType.InsertIntoArray => PatchOperation.Add(item, Value(operation, document)),
            AppSettingBulkUpdateOperationType.UpdateArray => PatchOperation.Replace(item, Value(operation, document)),
            AppSettingBulkUpdateOperationType.RemoveArray => PatchOperation.Remove(item),
            _ => PatchOperation.Set(path, Value(operation, document))
        };
    }

    /// <summary>
    /// The operation's value, typed by its data type; "From Query" takes it from the named property
    /// of the query's result for this document.
    /// </summary>
    private static JToken Value(AppSettingBulkUpdateOperation operation, JToken document)
    {
        // A Null data type gives JSON null whatever the value type is.
        if (operation.ValueType == AppSettingBulkUpdateValueType.Value || operation.DataType == AppSettingBulkUpdateDataType.Null)
        {
            return ToValue(operation.DataType, operation.NewValue);
        }

        // A missing source property becomes JSON null and is returned as it is, as is any token
        // for the Json type. Otherwise a string is converted from its text and any other token
        // from its compact JSON. So the number 42 with String gives "42", and the string "true"
        // with Boolean gives true.
        var value = Select(document, operation.NewValue ?? string.Empty) ?? JValue.CreateNull();
        return operation.DataType == AppSettingBulkUpdateDataType.Json || value.Type == JTokenType.Null ? value
            : ToValue(operation.DataType, value.Type == JTokenType.String ? (string?)value : value.ToString(Newtonsoft.Json.Formatting.None));
    }

    /// <summary>
    /// Null text becomes empty, which the Number, Boolean, Date and Json cases can't parse and
    /// throw on. Numbers are read as decimals with the invariant culture. Booleans accept "true"
    /// and "false" in any case, but "1" throws. Dates without a zone are taken as UTC, converted to
    /// UTC and written as text with seven fractional digits and a trailing Z.
    /// </summary>
    private static JToken ToValue(AppSettingBulkUpdateDataType dataType, string? text) => dataType switch
    {
        AppSettingBulkUpdateDataType.Null => JValue.CreateNull(),
        AppSettingBulkUpdateDataType.Number => new JValue(decimal.Parse(text ?? string.Empty, CultureInfo.InvariantCulture)),
        AppSettingBulkUpdateDataType.Boolean => new JValue(bool.Parse(text ?? string.Empty)),
        AppSettingBulkUpdateDataType.Date => new JValue(DateTime.Parse(text ?? string.Empty, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal).ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ")),
        AppSettingBulkUpdateDataType.Json => JToken.Parse(text ?? string.Empty),
        _ => new JValue(text ?? string.Empty)
    };
}
