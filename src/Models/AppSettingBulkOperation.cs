using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace PriveRex.Models;

/// <summary>
/// Use to hold a bulk operation to perform update every doc in a container based on a query
/// </summary>
public class AppSettingBulkOperation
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
    /// Update, Delete or Create
    /// </summary>
    public BulkOperationType BulkOperationType { get; set; }
    /// <summary>
    /// Connection to use, if calling the function, this connection will be used
    /// </summary>
    public Guid? ConnectionId { get; set; }
    /// <summary>
    /// Database to use from the connection
    /// </summary>
    public string Database { get; set; }
    /// <summary>
    /// The container where the bulk operation will occur
    /// </summary>
    public string Container { get; set; }
    /// <summary>
    /// If possible, perform the SELECT query first to get the total row count. If the process is interupted we don't know what we were going to do. This is off if the query name gets to complex
    /// </summary>
    public bool CalculateRowCount { get; set; } = false;
    /// <summary>
    /// Defaults to 100. If our read/write 429/s is consumed at a high percent, we pause to let it recover. If it the percent drops too low, we will speed up and try again. If this option is not enabled, we will continue to read/write using the max RUs per second
    /// </summary>
    public int? MaxRusPerSecondPercentage { get; set; } = 100;
    /// <summary>
    /// This is for create operations only. Generic JSON is provided via `JsonTemplate`. AI will generate the json template. Then we will replicate in our code by replacing meta data with realistic fake values.
    /// </summary>
    public int QuantityToCreate { get; set; } = 1;

    /// <summary>
    /// This is not for create operations.
    /// This is what you would put in the select section of a query. This will determine the values to return.
    /// </summary>
    public string QuerySelect { get; set; }

    /// <summary>
    /// This is not for create operations.
    /// This is what you would put after the `FROM` of the query. But still include the container alias. This is used to select the records you want to update/delete
    /// </summary>
    public string QueryFrom { get; set; }

    /// <summary>
    /// A query that will return the count of documents that will be updated
    /// </summary>
    [JsonIgnore]
    public string CountQuery { get
        {
            // Create jobs have no query, so callers must handle a null count query; otherwise
            // QueryFrom already carries the container alias, e.g. "c WHERE c.x = 1" gives "SELECT
            // count(c) FROM c WHERE c.x = 1".
            if(this.BulkOperationType == BulkOperationType.Create)
            {
                return null;
            }

            return "SELECT count(c) FROM " + this.QueryFrom;
        } }

    /// <summary>
    /// Built from QuerySelect and QueryFrom on each read and not saved, so editing either part
    /// changes it at once.
    /// </summary>
    [JsonIgnore]
    public string FullQuery
    {
        get
        {
            // Create jobs return null here too; a null QuerySelect or QueryFrom is concatenated as
            // empty text, so "SELECT  FROM " comes out instead of an exception.
            if (this.BulkOperationType == BulkOperationType.Create)
            {
                return null;
            }

            return "SELECT " + this.QuerySelect + " FROM " + this.QueryFrom;
        }
    }

    /// <summary>
    /// This serves as the example doc
    /// </summary>
    public string? JsonTemplate { get; set; }

    /// <summary>
    /// Our bulk operation operations
    /// </summary>
    public List<AppSettingBulkUpdateOperation> Operations { get; set; } = new List<AppSettingBulkUpdateOperation>();

    /// <summary>
    /// constructioon
    /// </summary>
    /// <param name="name"></param>
    public AppSettingBulkOperation(string name, BulkOperationType? bulkOperationType)
    {
        this.Name = name;
        // A null type falls back to Update, and the defaults filled in below depend on the
        // resolved type.
        this.BulkOperationType = bulkOperationType ?? BulkOperationType.Update;

        if(this.BulkOperationType == BulkOperationType.Update)
        {
            // The starter text holds "--" comment lines ahead of the select list, so the user sees
            // what the query must return before editing it.
            this.QuerySelect = $@"--you must select 'id', and any partition keys in your container{Environment.NewLine}--optionally select any other data that you want to use in your update operation{Environment.NewLine}c.id,{Environment.NewLine}c.partitionKey";
            this.QueryFrom = $@"--your where statement must select the records to update AND exclude records that have already been updated{Environment.NewLine}--below is an example of selecting records where a property is missing or doesn't have the new value yet{Environment.NewLine}c WHERE IS_DEFINED(c.prop) = false or c.prop != 'val'";
        }
        else if(this.BulkOperationType == BulkOperationType.Delete)
        {
            this.QuerySelect = $"c.id";
            this.QueryFrom = $"c WHERE IS_DEFINED(c.prop) = false or c.prop != 'val'";
        }
        else
        {
            // Create jobs get a template document instead of query text; the trailing blank lines
            // only pad the editor.
            this.JsonTemplate = "{\n\t\"id\": \"<<guid>>\"\n}" + Environment.NewLine + Environment.NewLine + Environment.NewLine + Environment.NewLine + Environment.NewLine + Environment.NewLine;
        }
    }

    /// <summary>
    /// Checks run in a fixed order and stop at the first failure, so the message names one problem
    /// at a time; a valid result carries a null message.
    /// </summary>
    public (bool isValid, string message) IsValid()
    {
        if (String.IsNullOrWhiteSpace(this.Name))
        {
            return (false, "Name is required");
        }

        if (!this.ConnectionId.HasValue)
        {
            return (false, "Connection is required");
        }

        if (String.IsNullOrWhiteSpace(this.Database))
        {
            return (false, "Database is required");
        }

        if (String.IsNullOrWhiteSpace(this.Container))
        {
            return (false, "Container is required");
        }

        // Create jobs return early, so their query parts and operations are never checked.
        if (this.BulkOperationType == BulkOperationType.Create)
        {
            if (String.IsNullOrWhiteSpace(this.JsonTemplate))
            {
                return (false, "Json template is required");
            }
            if(this.QuantityToCreate < 1)
            {
                return (false, "Quantity to create must be at least 1");
            }

            return (true, null);
        }

        if (String.IsNullOrWhiteSpace(this.QueryFrom))
        {
            return (false, "FROM query is required");
        }

        // Delete needs only QueryFrom; Update also needs a select list and at least one operation.
        if(this.BulkOperationType == BulkOperationType.Update)
        {
            if (String.IsNullOrWhiteSpace(this.QuerySelect))
            {
                return (false, "SELECT query is required");
            }

            if (this.Operations.Count == 0)
            {
                return (false, "At least one operation is required");
            }
        }

        return (true, null);
    }

    /// <summary>
    /// Deep copy: operations are copied one by one so edits to the copy do not reach this instance;
    /// Id is kept so the copy still matches the saved job.
    /// </summary>
    public AppSettingBulkOperation Copy()
    {
        // The constructor fills in default query text, which the lines below overwrite with this
        // job's values.
        AppSettingBulkOperation ret = new AppSettingBulkOperation(this.Name, this.BulkOperationType);
        ret.Id = this.Id;
        ret.ConnectionId = this.ConnectionId;
        ret.Database = this.Database;
        ret.Container = this.Container;
        ret.QuerySelect = this.QuerySelect;
        ret.QueryFrom = this.QueryFrom;
        ret.CalculateRowCount = this.CalculateRowCount;
        ret.MaxRusPerSecondPercentage = this.MaxRusPerSecondPercentage;
        ret.QuantityToCreate = this.QuantityToCreate;
        ret.JsonTemplate = this.JsonTemplate;

        ret.Operations = this.Operations.Select(x => x.Copy()).ToList();
        return ret;
    }

    /// <summary>
    /// Unlike Copy, the operations list is shared with the source, so later edits to either list
    /// show up in both.
    /// </summary>
    public void Load(AppSettingBulkOperation copy)
    {
        this.Id = copy.Id;
        this.Name = copy.Name;
        this.BulkOperationType = copy.BulkOperationType;
        this.ConnectionId = copy.ConnectionId;
        this.Database = copy.Database;
        this.Container = copy.Container;
        this.QuerySelect = copy.QuerySelect;
        this.QueryFrom = copy.QueryFrom;
        this.CalculateRowCount = copy.CalculateRowCount;
        this.MaxRusPerSecondPercentage = copy.MaxRusPerSecondPercentage;
        this.QuantityToCreate = copy.QuantityToCreate;
        this.JsonTemplate = copy.JsonTemplate;

        this.Operations = copy.Operations;
    }

    /// <summary>
    /// The exported job leaves out Id, connection, database and container, so it can be imported
    /// against another connection; a new Id comes from the constructor.
    /// </summary>
    public byte[] Export()
    {
        AppSettingBulkOperation ret = new AppSettingBulkOperation(this.Name, this.BulkOperationType);
        ret.BulkOperationType = this.BulkOperationType;
        ret.QuerySelect = this.QuerySelect;
        ret.QueryFrom = this.QueryFrom;
        ret.CalculateRowCount = this.CalculateRowCount;
        ret.MaxRusPerSecondPercentage = this.MaxRusPerSecondPercentage;
        ret.QuantityToCreate = this.QuantityToCreate;

        ret.JsonTemplate = this.JsonTemplate;

        // Operations are copied so serialising the export object never holds this instance's list.
        ret.Operations = this.Operations.Select(x => x.Copy()).ToList();

        var output = Newtonsoft.Json.JsonConvert.SerializeObject(ret, Newtonsoft.Json.Formatting.Indented);

        return System.Text.Encoding.UTF8.GetBytes(output);
    }

    /// <summary>
    /// Returns false on malformed text or a null result and leaves this instance as it was; Id,
    /// connection, database and container are kept, so importing fills only the job's definition.
    /// </summary>
    public bool Import(byte[] fileContent)
    {
        try
        {
            var content = System.Text.Encoding.UTF8.GetString(fileContent);
            // Newtonsoft can call the constructor here, so any value missing from the file keeps
            // the constructor default instead of being null.
            var import = Newtonsoft.Json.JsonConvert.DeserializeObject<AppSettingBulkOperation>(content);

            if (import == null)
            {
                return false;
            }

            this.Name = import.Name;
            this.BulkOperationType = import.BulkOperationType;

            this.QuerySelect = import.QuerySelect;
            this.QueryFrom = import.QueryFrom;
            this.CalculateRowCount = import.CalculateRowCount;
            this.MaxRusPerSecondPercentage = import.MaxRusPerSecondPercentage;
            this.QuantityToCreate = import.QuantityToCreate;
            this.JsonTemplate = import.JsonTemplate;

            this.Operations = import.Operations;
        }
        catch 
        { 
            return false;
        }

        return true;
    }
}
