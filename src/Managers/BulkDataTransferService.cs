/*
 * Copies the documents of a saved transfer. Validation checks the transfer's own settings, reads
 * the destination container and checks the source query. The run reads the source in pages,
 * charges each page's RU against the source cap, then writes the page's documents at once through
 * ProcessBatch against the destination cap.
 */
using Microsoft.Azure.Cosmos;
using Newtonsoft.Json.Linq;
using PriveRex.Models;

namespace PriveRex.Managers;

/// <summary>
/// Copies the documents a saved transfer's query returns from the source container to the
/// destination; a document that already exists there is skipped, overwritten or failed as the
/// transfer says. The source and destination RU/s caps apply when they are above 0.
/// </summary>
public class BulkDataTransferService(OperationHistoryService operationHistoryService) : BulkDataService(operationHistoryService)
{
    /// <summary>
    /// These Cosmos DB system properties are removed from each copy before it is written.
    /// </summary>
    private static readonly string[] SystemProperties = ["_rid", "_self", "_etag", "_attachments", "_ts"];

    public Task IsValidBulkTransfer(DataManager sourceDataManager, DataManager destinationDataManager, AppSettingBulkTransfer settings) => Validate(async () =>
    {
        // An invalid transfer is refused before any Cosmos DB call.
        var (isValid, message) = settings.IsValid();
        if (!isValid)
        {
            return message;
        }

        // Read only to prove the destination container is reachable; a CosmosException here
        // becomes "Validation failed: …" in Validate.
        await destinationDataManager.GetContainer(settings.DestinationDatabase, settings.DestinationContainer).ReadContainerAsync();
        return await CheckQuery(sourceDataManager, settings.SourceDatabase, settings.SourceContainer, settings.FullQuery, settings.CalculateRowCount ? settings.CountQuery : null);
    });

    public Task StartBulkTransfer(DataManager sourceDataManager, DataManager destinationDataManager, AppSettingBulkTransfer settings)
    {
        var destination = destinationDataManager.GetContainer(settings.DestinationDatabase, settings.DestinationContainer);
        var history = new OperationHistoryItem
        {
            Type = OperationType.BulkTransfer,
            ConnectionId = settings.DestinationConnectionId,
            ConnectionName = destinationDataManager.Name,
            DatabaseName = settings.DestinationDatabase,
            ContainerName = settings.DestinationContainer
        };
        // 0 or less means no cap: 0 gives null, 400 gives 400.
        int? Cap(int rus) => rus > 0 ? rus : null;
        // The destination cap sets BatchSize in Execute: 400 RU/s gives 40, no cap gives 100.
        return Execute("Transfer", history, Cap(settings.MaximumRusPerSecondDestination), async cancellationToken =>
        {
            // Read inside the work, so a failure here marks the run Failed.
            var partitionKeyOf = await PartitionKeyOf(destination);
            if (settings.CalculateRowCount)
            {
                // Counted again at the start of the run, replacing the total kept from validation.
                TotalItemsToProcess = await Count(sourceDataManager, settings.SourceDatabase, settings.SourceContainer, settings.CountQuery);
            }
            await foreach (var (documents, requestCharge, _) in sourceDataManager.QueryPages(settings.SourceDatabase, settings.SourceContainer, new QueryDefinition(settings.FullQuery), BatchSize, cancellationToken: cancellationToken))
            {
                // A page read counts against the source cap, not the destination one.
                await RecordRus(requestCharge, Cap(settings.MaximumRusPerSecondSource), cancellationToken);
                await ProcessBatch(documents, async document =>
                {
                    // Works on a clone, so removing the system properties leaves the page's
                    // document untouched.
                    var copy = (JObject)document.DeepClone();
                    foreach (var name in SystemProperties)
                    {
                        copy.Remove(name);
                    }
                    if (settings.DocumentExistsAction == AppSettingsBulkTransferExistsBehavior.Overwrite)
                    {
                        // Upsert replaces an existing document, so no conflict arises.
                        return (await destination.UpsertItemAsync(copy, partitionKeyOf(copy), cancellationToken: cancellationToken)).RequestCharge;
                    }
                    try
                    {
                        return (await destination.CreateItemAsync(copy, partitionKeyOf(copy), cancellationToken: cancellationToken)).RequestCharge;
                    }
                    catch (CosmosException ex) when (IsConflict(ex) && settings.DocumentExistsAction == AppSettingsBulkTransferExistsBehavior.Skip)
                    {
                        // Null tells ProcessBatch the item was skipped; under the fail behaviour
                        // the conflict propagates and ProcessBatch records a failed item.
                        return null;
                    }
                }, cancellationToken);
            }
        });
    }
}
