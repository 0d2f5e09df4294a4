/*
 * Reads one named property from a Json.NET object as text.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Concurrent;

namespace PriveRex.Models
{
    public static class QueryResultHelpers
    {
        public static string GetPropertyAsString(dynamic d, string propertyName)
        {
            // The cast throws if d is not a JObject, and names match case-sensitively.
            var property = ((JObject)d).Properties().FirstOrDefault(x => x.Name == propertyName);
            if (property == null || property.Value.Type == JTokenType.Null)
            {
                return null;
            }

            return property.Value.ToString();
        }
    }
}
