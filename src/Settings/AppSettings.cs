namespace PriveRex.Settings;

/// <summary>
/// Fixed settings of the program: its Microsoft Entra app registration, the scopes it asks for, and
/// the address of its back end (PRIVEREX_API_URL, by default the back-end stand-in on this machine).
/// </summary>
public static class AppSettings
{
    public const string ApplicationId = "5c2f9d4e-8a61-4b0f-9e3a-7d1c6b2a4f80";

    public static readonly string[] PriveRexApiScopes = [$"api://{ApplicationId}/access_as_user"];

    public static readonly string[] AzureScopes = ["https://management.azure.com/user_impersonation"];

    public static string ApiUrl => Environment.GetEnvironmentVariable("PRIVEREX_API_URL") is { Length: > 0 } url ? url : "http://localhost:5081";
}
