using Microsoft.Azure.Cosmos;
using Newtonsoft.Json.Linq;
using System.Net;

namespace PriveRex.Utilities;

public static class ExceptionUtilities
{
    /// <summary>
    /// The readable part of a Cosmos DB error: the errors listed in the response body, or its message
    /// without the diagnostics that follow it, with the status code and activity id.
    /// </summary>
    public static (string ErrorDetails, HttpStatusCode StatusCode, string ActivityId) GetErrorDetails(this CosmosException exception)
    {
        var details = exception.Message;
        try
        {
            var message = (string?)JObject.Parse(exception.ResponseBody)["message"] ?? details;
            message = message.Split(["\r\n", "\n", ", Request URI", "ActivityId:"], StringSplitOptions.None)[0].Trim().TrimEnd(',');
            var errors = message.StartsWith("Message: ") ? JObject.Parse(message["Message: ".Length..])["Errors"] : null;
            details = errors is JArray list ? string.Join(Environment.NewLine, list) : message;
        }
        catch (Exception)
        {
            // A body that is not the usual JSON leaves the exception's own message.
        }

        return (details, exception.StatusCode, exception.ActivityId);
    }
}
