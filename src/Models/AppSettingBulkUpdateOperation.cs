namespace PriveRex.Models;

public enum BulkOperationType
{
    Update,
    Delete,
    Create
}

public enum AppSettingsBulkTransferExistsBehavior
{
    Skip,
    Overwrite,
    Fail
}

/// <summary>
/// One change a bulk update makes to each document. PropertyName is a path such as "address/city",
/// with '/' inside a name written as '~1'.
/// </summary>
public class AppSettingBulkUpdateOperation
{
    public AppSettingBulkUpdateOperationType Type { get; set; } = AppSettingBulkUpdateOperationType.SetValue;
    public string? PropertyName { get; set; }
    /// <summary>
    /// The value to write, the new name of a renamed property, or the query property to copy from.
    /// </summary>
    public string? NewValue { get; set; }
    public int? ArrayIndex { get; set; }
    public AppSettingBulkUpdateDataType DataType { get; set; } = AppSettingBulkUpdateDataType.String;
    public AppSettingBulkUpdateValueType ValueType { get; set; } = AppSettingBulkUpdateValueType.Value;

    public AppSettingBulkUpdateOperation Copy() => (AppSettingBulkUpdateOperation)MemberwiseClone();
}

public enum AppSettingBulkUpdateOperationType
{
    SetValue,
    Delete,
    Rename,
    InsertIntoArray,
    UpdateArray,
    RemoveArray
}

public enum AppSettingBulkUpdateDataType
{
    String,
    Date,
    Number,
    Boolean,
    Json,
    Null
}

public enum AppSettingBulkUpdateValueType
{
    QueryProperty,
    Value
}
