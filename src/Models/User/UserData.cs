namespace PriveRex.Models.User;

/// <summary>
/// What the back end knows of the signed-in user: the subscription and the features it opens.
/// </summary>
public class UserData
{
    public bool HasSubscription { get; set; }

    public List<UserPermissions> Permissions { get; set; } = [];
}

public enum UserPermissions
{
    Pro,
    QueryResults,
    AiTools,
    SchemaView,
    EditCosmosdbDatabases,
    CreateDocuments,
    DeleteDocuments,
    Administration
}
