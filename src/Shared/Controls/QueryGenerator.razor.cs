/*
 * Turns the user's free-text request into a query through AiService, enriched when possible with a
 * summary of the stored schema for the current container. The result can be passed to the parent
 * through QuerySelected or copied to the clipboard. Execute and ExecuteTryAgain each log telemetry
 * and then call ExecuteGenerateQuery, which calls BuildSchemaRequestPayload before the AI request.
 * A successful generation enables retry, and any edit to the query text disables it again.
 */
using PriveRex.Managers;
using PriveRex.Models;
using PriveRex.Models.User;
using Microsoft.ApplicationInsights;
using Microsoft.AspNetCore.Components;
using System.Net;

namespace PriveRex.Shared.Controls;

public partial class QueryGenerator {
	[Inject] private AppSettingsManager AppSettingsManager { get; set; } = null!;
	[Inject] private AccountManager AccountManager { get; set; } = null!;
	[Inject] private TelemetryClient TelemetryClient { get; set; } = null!;
	[Inject] private AiService AiService { get; set; } = null!;
	[Inject] private AppService AppService { get; set; } = null!;
	[Parameter] public bool IsOpen { get; set; } = false;
	[Parameter] public EventCallback<bool> IsOpenChanged { get; set; }
	[Parameter] public EventCallback<string> QuerySelected { get; set; }
	[Parameter] public Guid? ConnectionId { get; set; }
	[Parameter] public string? DatabaseName { get; set; }
	[Parameter] public string? ContainerName { get; set; }
	[Parameter] public string? SchemaRecordType { get; set; }

	private string _query = "";
	private bool _executing = false;
	private string _output = "";
	private bool _canRetry = false;
	private MarkupString _outputMarkup;
	
	/// <summary>
	/// Only notifies the parent and leaves the local IsOpen as it is; the call is not awaited.
	/// </summary>
	private void OenChanged(bool isOpen) {
		IsOpenChanged.InvokeAsync(isOpen);
	}

	/// <summary>
	/// The output is handed over before the dialog closes, and the event is logged only after both
	/// callbacks have finished.
	/// </summary>
	private async Task ApplyQuery() {
		await QuerySelected.InvokeAsync(_output);
		IsOpen = false;
		await IsOpenChanged.InvokeAsync(false);

		TelemetryClient.TrackEvent("AI Generate Query Applied");
	}

	private async Task CopyQuery() {
		await AppService.CopyTextToClipboard(_output);

		TelemetryClient.TrackEvent("AI Generate Query Copied");
	}
	
	private async Task Execute() {
		TelemetryClient.TrackEvent("AI Generate Query");
		
		await ExecuteGenerateQuery();
	}
	
	private async Task ExecuteTryAgain() {
		TelemetryClient.TrackEvent("AI Generate Query Retry");
		
		await ExecuteGenerateQuery(true);
	}
	
	/// <summary>
	/// The busy flag covers the whole schema build and AI call, and it is cleared whether the
	/// request succeeds or fails.
	/// </summary>
	private async Task ExecuteGenerateQuery(bool retry = false) {
		_executing = true;

		_query = _query.Trim();

		var schemaPayload = BuildSchemaRequestPayload();

		// On a retry, the last generated output goes along as a one-item list; a first attempt
		// sends null instead.
		List<string>? previousOutput = null;
		if (retry) {
			previousOutput = new List<string> { _output };
		}

		var response = await AiService.GenerateQuery(
			_query,
			previousOutput,
			schemaPayload.RecordType,
			schemaPayload.PropertyTypes,
			schemaPayload.RecordTypePropertyName,
			schemaPayload.NormalizedRecordType);

		if (response.Success) {

            _output = response.GeneratedContent ?? "";

			// The output is HTML-encoded before newlines and tabs become markup, so only the
			// inserted <br/> and &nbsp; are raw HTML; swapping the order would escape them too.
			_outputMarkup = (MarkupString)WebUtility.HtmlEncode(_output).Replace("\n", "<br/>").Replace("\t", "&nbsp;&nbsp;&nbsp;&nbsp;");
			
			_canRetry = true;
        } else {
			AppService.ShowErrorMessage("We were unable to generate a query.  Please check/revise your input and try again.");
		}
		
		_executing = false;
	}

	private void QueryTextChanged(string text) {
		_canRetry = false;
	}

	private (string? RecordType, Dictionary<string, string>? PropertyTypes, string? RecordTypePropertyName, string? NormalizedRecordType) BuildSchemaRequestPayload() {
		// Without a connection, database and container, or with a schema that has no record types,
		// every field of the payload is null.
		if (!ConnectionId.HasValue || string.IsNullOrWhiteSpace(DatabaseName) || string.IsNullOrWhiteSpace(ContainerName)) {
			return (null, null, null, null);
		}

		var schema = AppSettingsManager.SchemaSettings.GetContainerSchema(ConnectionId.Value, DatabaseName!, ContainerName!);
		if (schema?.RecordTypes == null || !schema.RecordTypes.Any()) {
			return (null, null, null, null);
		}

		var selectedRecordTypes = new List<ContainerSchemaRecordTypeModel>();
		var selectedSchemaRecordType = SchemaRecordType;
		string? normalizedRecordType = null;

		if (!string.IsNullOrWhiteSpace(selectedSchemaRecordType)) {
			// A record type matches the filter, ignoring case, by its discriminator value or by
			// its display name.
			selectedRecordTypes = schema.RecordTypes
				.Where(x =>
					string.Equals(x.DiscriminatorValue, selectedSchemaRecordType, StringComparison.OrdinalIgnoreCase) ||
					string.Equals(x.RecordTypeDisplay, selectedSchemaRecordType, StringComparison.OrdinalIgnoreCase))
				.ToList();
			// The matched record type's own value is sent, also when the filter named it by its
			// display name or in other casing.
			normalizedRecordType = selectedRecordTypes.FirstOrDefault()?.DiscriminatorValue;

			if (!selectedRecordTypes.Any()) {
				// Fallback for stale filter values to prevent hard failure.
				selectedSchemaRecordType = null;
			}
		}

		// With no filter, or a filter that matched nothing, the properties of all record types are
		// merged. For example, a stale filter "Order" clears the record type that is sent, and
		// every type's properties are used.
		if (!selectedRecordTypes.Any()) {
			selectedRecordTypes = schema.RecordTypes;
		}

		var properties = new Dictionary<string, (string Type, int ExistsCount)>(StringComparer.OrdinalIgnoreCase);

		foreach (var property in selectedRecordTypes
			.SelectMany(x => x.Analysis?.Properties ?? new List<DataPropertyAnalysis>())
			.Where(x => x != null && !x.IsSystemColumn && !string.IsNullOrWhiteSpace(x.PropertyName))) {

			// The type comes from the prominent type if it is set, then from the most frequent
			// entry in TypesFound, and finally falls back to "unknown".
			var type = property.ProminentType?.ToString();
			if (string.IsNullOrWhiteSpace(type)) {
				type = property.TypesFound
					.OrderByDescending(x => x.Count)
					.Select(x => x.Type.ToString())
					.FirstOrDefault();
			}

			type ??= "unknown";

			// Names are compared without case across record types, and the entry with the higher
			// ExistsCount wins, with ties keeping the first one seen. For example, "total" with
			// count 5 as number and count 12 as string ends up as string.
			if (!properties.TryGetValue(property.PropertyName, out var existing) || property.ExistsCount > existing.ExistsCount) {
				properties[property.PropertyName] = (type, property.ExistsCount);
			}
		}

		// When no properties are found, the record type and discriminator name are still sent,
		// with null property types.
		if (!properties.Any()) {
			return (selectedSchemaRecordType, null, GetSchemaRecordTypePropertyName(schema), normalizedRecordType);
		}

		var propertyTypes = properties.OrderBy(x => x.Key).ToDictionary(x => x.Key, x => x.Value.Type, StringComparer.OrdinalIgnoreCase);
		return (selectedSchemaRecordType, propertyTypes, GetSchemaRecordTypePropertyName(schema), normalizedRecordType);
	}

	/// <summary>
	/// Returns the trimmed discriminator property, or null when it is missing or blank.
	/// </summary>
	private static string? GetSchemaRecordTypePropertyName(ContainerSchemaModel schema) {
		var explicitDiscriminator = schema.DiscriminatorProperty?.Trim();
		return string.IsNullOrWhiteSpace(explicitDiscriminator) ? null : explicitDiscriminator;
	}
}
