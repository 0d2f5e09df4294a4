/*
 * Passes AI query generation and query repair requests straight to ApiService and returns its
 * QueryGenerateAiResponseModel unchanged, adding no validation or transformation. Both methods
 * take the same schema arguments (record type, property map, and the property name and value that
 * mark the record type), so a first attempt and a later fix describe the schema the same way.
 */
using PriveRex.Models;
using Microsoft.Extensions.Logging;

namespace PriveRex.Managers
{
    public class AiService
    {
        private readonly ILogger<AiService> _logger;
        private readonly ApiService _apiService;

        public AiService(
            ILogger<AiService> logger,
            ApiService apiService)
        {
            _logger = logger;
            _apiService = apiService;
        }

        /// <summary>
        /// Awaits and returns the ApiService result as is, so any exception it throws reaches the
        /// caller.
        /// </summary>
        public async Task<QueryGenerateAiResponseModel> GenerateQuery(
            string input,
            List<string> previousOutput,
            string schemaRecordType,
            Dictionary<string, string> schemaProperties,
            string schemaRecordTypePropertyName,
            string schemaRecordTypePropertyValue)
        {
            return await _apiService.GenerateQuery(
                input,
                previousOutput,
                schemaRecordType,
                schemaProperties,
                schemaRecordTypePropertyName,
                schemaRecordTypePropertyValue);
        }

        /// <summary>
        /// Takes the error text as one string where GenerateQuery takes the list of previous
        /// outputs; the other arguments pass through in the same order.
        /// </summary>
        public async Task<QueryGenerateAiResponseModel> FixQuery(
            string input,
            string errors,
            string schemaRecordType,
            Dictionary<string, string> schemaProperties,
            string schemaRecordTypePropertyName,
            string schemaRecordTypePropertyValue)
        {
            return await _apiService.FixQuery(
                input,
                errors,
                schemaRecordType,
                schemaProperties,
                schemaRecordTypePropertyName,
                schemaRecordTypePropertyValue);
        }
    }
}
