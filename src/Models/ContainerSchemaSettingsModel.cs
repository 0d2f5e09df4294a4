/*
 * Holds saved schema settings for containers, each keyed by connection id plus database and
 * container name, with analysis results grouped by record type under an optional discriminator
 * property.
 */
namespace PriveRex.Models;

public class ContainerSchemaSettingsModel
{
    public List<ContainerSchemaModel> Schemas { get; set; } = new();

    public ContainerSchemaModel? GetContainerSchema(Guid connectionId, string databaseName, string containerName)
    {
        // The connection id must match exactly while names compare case-insensitively; the first
        // match wins, and null means nothing is saved for that container.
        return Schemas.FirstOrDefault(x =>
            x.ConnectionId == connectionId &&
            string.Equals(x.DatabaseName, databaseName, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(x.ContainerName, containerName, StringComparison.OrdinalIgnoreCase));
    }
}

public class ContainerSchemaModel
{
    public Guid ConnectionId { get; set; }
    public string DatabaseName { get; set; } = string.Empty;
    public string ContainerName { get; set; } = string.Empty;
    public int MaxDocumentsToScan { get; set; } = 1000;
    public int TimeBatchCount { get; set; } = 10;
    public string? DiscriminatorProperty { get; set; }
    public List<ContainerSchemaRecordTypeModel> RecordTypes { get; set; } = new();
}

public class ContainerSchemaRecordTypeModel
{
    public string? DiscriminatorValue { get; set; }
    /// <summary>
    /// A null, empty or whitespace-only value shows the placeholder text.
    /// </summary>
    public string RecordTypeDisplay => string.IsNullOrWhiteSpace(DiscriminatorValue) ? "<Blank>" : DiscriminatorValue;
    
    public DataAnalysis Analysis { get; set; } = new();
}
