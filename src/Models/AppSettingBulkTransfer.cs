using System;
using System.Linq;

namespace PriveRex.Models;

/// <summary>
/// Use to hold a bulk transfer to copy data from one container to another based on a query
/// </summary>
public class AppSettingBulkTransfer
{
    /// <summary>
    /// Unique Id
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>
    /// name used for identification during selection
    /// </summary>
    public string Name { get; set; }
    /// <summary>
    /// Connection to read from
    /// </summary>
    public Guid? SourceConnectionId { get; set; }
    /// <summary>
    /// Database to use from the source connection
    /// </summary>
    public string SourceDatabase { get; set; }
    /// <summary>
    /// The container the documents are read from
    /// </summary>
    public string SourceContainer { get; set; }
    /// <summary>
    /// Connection to write to
    /// </summary>
    public Guid? DestinationConnectionId { get; set; }
    /// <summary>
    /// Database to use from the destination connection
    /// </summary>
    public string DestinationDatabase { get; set; }
    /// <summary>
    /// The container the documents are written to
    /// </summary>
    public string DestinationContainer { get; set; }
    /// <summary>
    /// If possible, perform the SELECT query first to get the total row count. If the process is interupted we don't know what we were going to do. This is off if the query name gets to complex
    /// </summary>
    public bool CalculateRowCount { get; set; } = false;
    /// <summary>
    /// What to do when the destination document already exists
    /// </summary>
    public AppSettingsBulkTransferExistsBehavior DocumentExistsAction { get; set; } = AppSettingsBulkTransferExistsBehavior.Skip;
    /// <summary>
    /// Maximum RUs per second to use on the source
    /// </summary>
    public int MaximumRusPerSecondSource { get; set; }
    /// <summary>
    /// Maximum RUs per second to use on the destination
    /// </summary>
    public int MaximumRusPerSecondDestination { get; set; }

    /// <summary>
    /// This is what you would put in the select section of a query. This will determine the values to return.
    /// </summary>
    public string QuerySelect { get; set; }

    /// <summary>
    /// This is what you would put after the `FROM` of the query. But still include the container alias. This is used to select the records you want to transfer
    /// </summary>
    public string QueryFrom { get; set; }

    /// <summary>
    /// A query that will return the count of documents that will be transferred
    /// </summary>
    [Newtonsoft.Json.JsonIgnore]
    public string CountQuery
    {
        // Unlike bulk operations there is no create mode, so this always returns query text;
        // QueryFrom must start with the alias "c".
        get
        {
            return "SELECT count(c) FROM " + this.QueryFrom;
        }
    }

    [Newtonsoft.Json.JsonIgnore]
    public string FullQuery
    {
        get
        {
            // With the constructor defaults this reads "SELECT * FROM c", copying every document.
            return "SELECT " + this.QuerySelect + " FROM " + this.QueryFrom;
        }
    }

    /// <summary>
    /// constructioon
    /// </summary>
    /// <param name="name"></param>
    public AppSettingBulkTransfer(string name)
    {
        // The defaults select whole documents from the full container, so a new transfer copies
        // everything until narrowed.
        this.Name = name;
        this.QuerySelect = "*";
        this.QueryFrom = "c";
    }

    public AppSettingBulkTransfer Copy()
    {
        // The constructor's query defaults are overwritten just below, so the copy matches this
        // transfer field for field, Id included.
        var ret = new AppSettingBulkTransfer(this.Name);
        ret.Id = this.Id;
        ret.Name = this.Name;
        ret.SourceConnectionId = this.SourceConnectionId;
        ret.SourceDatabase = this.SourceDatabase;
        ret.SourceContainer = this.SourceContainer;
        ret.DestinationConnectionId = this.DestinationConnectionId;
        ret.DestinationDatabase = this.DestinationDatabase;
        ret.DestinationContainer = this.DestinationContainer;
        ret.QuerySelect = this.QuerySelect;
        ret.QueryFrom = this.QueryFrom;
        ret.CalculateRowCount = this.CalculateRowCount;
        ret.MaximumRusPerSecondSource = this.MaximumRusPerSecondSource;
        ret.MaximumRusPerSecondDestination = this.MaximumRusPerSecondDestination;
        ret.DocumentExistsAction = this.DocumentExistsAction;

        return ret;
    }

    /// <summary>
    /// Id is taken from the source as well, so this instance becomes that saved transfer.
    /// </summary>
    public void Load(AppSettingBulkTransfer copy)
    {
        this.Id = copy.Id;
        this.Name = copy.Name;
        this.SourceConnectionId = copy.SourceConnectionId;
        this.SourceDatabase = copy.SourceDatabase;
        this.SourceContainer = copy.SourceContainer;
        this.DestinationConnectionId = copy.DestinationConnectionId;
        this.DestinationDatabase = copy.DestinationDatabase;
        this.DestinationContainer = copy.DestinationContainer;
        this.QuerySelect = copy.QuerySelect;
        this.QueryFrom = copy.QueryFrom;
        this.CalculateRowCount = copy.CalculateRowCount;
        this.MaximumRusPerSecondSource = copy.MaximumRusPerSecondSource;
        this.MaximumRusPerSecondDestination = copy.MaximumRusPerSecondDestination;
        this.DocumentExistsAction = copy.DocumentExistsAction;
    }

    /// <summary>
    /// Checks run in a fixed order and stop at the first failure; source and destination may be the
    /// same connection, database and container, since nothing here compares them.
    /// </summary>
    public (bool isValid, string message) IsValid()
    {
        if (String.IsNullOrWhiteSpace(this.Name))
        {
            return (false, "Name is required");
        }
        if (!this.SourceConnectionId.HasValue)
        {
            return (false, "Source connection is required");
        }
        if (String.IsNullOrWhiteSpace(this.SourceDatabase))
        {
            return (false, "Source database is required");
        }
        if (String.IsNullOrWhiteSpace(this.SourceContainer))
        {
            return (false, "Source container is required");
        }
        if (!this.DestinationConnectionId.HasValue)
        {
            return (false, "Destination connection is required");
        }
        if (String.IsNullOrWhiteSpace(this.DestinationDatabase))
        {
            return (false, "Destination database is required");
        }
        if (String.IsNullOrWhiteSpace(this.DestinationContainer))
        {
            return (false, "Destination container is required");
        }
        // Both query parts must be non-blank, because FullQuery joins them as they stand.
        if (String.IsNullOrWhiteSpace(this.QuerySelect))
        {
            return (false, "SELECT query is required");
        }
        if (String.IsNullOrWhiteSpace(this.QueryFrom))
        {
            return (false, "FROM query is required");
        }

        return (true, null);
    }
}
