/*
 * Describes a connection's provisioning mode and the databases and containers known on it.
 */
namespace PriveRex.Models;

public class DataManagerConnectionInfo
{
    public string ProvisionType => IsServerless ? "Serverless" : "Provisioned";
    public bool IsServerless { get; set; } = false;
    public List<DataManagerConnectionDatabase> Databases { get; set; } = [];
    /// <summary>
    /// Get-or-create: a missing database or container is added to the lists before returning, so
    /// each call may change this object; names match case-sensitively, so "Orders" and "orders"
    /// make two entries.
    /// </summary>
    public DataManagerConnectionContainer GetContainer(string databaseName, string containerName)
    {
        var database = Databases.FirstOrDefault(x => x.Name == databaseName);
        if (database == null)
        {
            database = new DataManagerConnectionDatabase() { Name = databaseName };
            Databases.Add(database);
        }
        var container = database.Containers.FirstOrDefault(x => x.Name == containerName);
        if (container == null)
        {
            container = new DataManagerConnectionContainer() { Name = containerName };
            database.Containers.Add(container);
        }
        return container;
    }
}
