using Azure;

namespace PriveRex.Utilities;

public static class AzureUtilities
{
    /// <summary>
    /// True when Azure refused the token (401), as opposed to any other failure.
    /// </summary>
    public static bool IsAuthorizationFailure(Exception exception) => exception is RequestFailedException { Status: 401 };
}

public static class AzureAuthorizationRecovery
{
    /// <summary>
    /// Runs the operation with the cached token, and once more with a refreshed token when Azure
    /// refused the first one; any other failure, or a second refusal, reaches the caller.
    /// </summary>
    public static async Task<T> ExecuteAsync<T>(Func<bool, Task<T>> operation, ILogger logger)
    {
        try
        {
            return await operation(false);
        }
        catch (Exception exception) when (AzureUtilities.IsAuthorizationFailure(exception))
        {
            logger.LogWarning(exception, "Azure refused the token, retrying with a refreshed token");
            return await operation(true);
        }
    }
}
