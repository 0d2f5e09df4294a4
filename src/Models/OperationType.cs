/*
 * Names the kinds of operation, on one item or in bulk, and the states an operation can report.
 */
namespace PriveRex.Models;

public enum OperationType
{
    SingleCreate,
    SingleUpdate,
    SingleDelete,
    BulkCreate,
    BulkUpdate,
    BulkDelete,
    BulkTransfer
}

public enum OperationStatus
{
    Unknown,
    InProgress,
    Success,
    SuccessWithErrors,
    Cancelled,
    Failed
}
