using Microsoft.AspNetCore.DataProtection;
using Newtonsoft.Json;
using System.ComponentModel;

namespace PriveRex.Models;

/// <summary>
/// A saved Cosmos DB account. The connection string is kept only encrypted, for the current user.
/// </summary>
public class AppSettingConnection
{
    private static readonly IDataProtector Protector = DataProtectionProvider.Create("PriveRex").CreateProtector("ConnectionString");

    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; }
    public AppSettingConnectionAuthType? AuthType { get; set; }
    public bool IsDirectConnection { get; set; }
    public string? ConnectionColorHex { get; set; }
    public string? EncryptedConnectionString { get; set; }
    /// <summary>
    /// A connection string saved in plain text; the settings validation refuses a file that holds one.
    /// </summary>
    public string? PlainTextConnectionString { get; set; }
    public Guid? EntraAccountId { get; set; }
    public string? AzureSubscriptionId { get; set; }
    public string? AzureCosmosAccountId { get; set; }
    public List<AppSettingDatabase> Databases { get; set; } = [];

    [JsonIgnore]
    public string? ConnectionString
    {
        get => string.IsNullOrEmpty(EncryptedConnectionString) ? EncryptedConnectionString : Protector.Unprotect(EncryptedConnectionString);
        set => EncryptedConnectionString = string.IsNullOrEmpty(value) ? value : Protector.Protect(value);
    }

    [JsonIgnore]
    public bool IsNew { get; set; }

    /// <summary>
    /// Set by AppSettingsManager when the connection cannot be used as saved.
    /// </summary>
    [JsonIgnore]
    public string? ConnectionWarning { get; set; }

    /// <summary>
    /// For example "Sales: Orders, Customers; Logs: Events".
    /// </summary>
    [JsonIgnore]
    public string DatabasesContainerSummary => string.Join("; ", Databases.Select(x => $"{x.Name}: {x.ContainersSummary}"));

    public AppSettingConnection Copy()
    {
        return new AppSettingConnection
        {
            Id = Id,
            Name = Name,
            AuthType = AuthType,
            IsDirectConnection = IsDirectConnection,
            ConnectionColorHex = ConnectionColorHex,
            EncryptedConnectionString = EncryptedConnectionString,
            EntraAccountId = EntraAccountId,
            AzureSubscriptionId = AzureSubscriptionId,
            AzureCosmosAccountId = AzureCosmosAccountId,
            Databases = Databases.Select(x => x.Copy()).ToList()
        };
    }
}

public enum AppSettingConnectionAuthType
{
    [Description("Local Emulator")]
    Emulator,
    [Description("Connection String")]
    ConnectionString,
    [Description("Azure Authentication")]
    AzureAuth
}
