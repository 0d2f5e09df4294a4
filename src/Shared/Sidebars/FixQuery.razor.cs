/*
 * Shows a right-side drawer that asks ApiService for a corrected version of a failed query and
 * offers Apply and Copy for the result. A caller passes the query text and its error to Show,
 * which opens and renders the drawer and then runs RepairQuery. RepairQuery sends the query, the
 * error and a schema summary built from the cascaded QueryExecutionContext and the stored
 * container schema. The render tree is produced only while _loaded is true: Show sets it, and a
 * closed notification from the drawer clears it. Apply hands the fixed query to the ApplyQuery
 * callback and closes the drawer; Copy puts the query on the clipboard.
 */
using PriveRex.Managers;
using PriveRex.Models;
using PriveRex.Shared.Controls;
using Microsoft.ApplicationInsights;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using MudBlazor;
using System.Net;

namespace PriveRex.Shared.Sidebars
{
	public class FixQuery : ComponentBase
	{
		[Inject]
		private ILogger<FixQuery> Logger { get; set; }

		[Inject]
		private ApiService ApiService { get; set; }

		[Inject]
		private TelemetryClient TelemetryClient { get; set; }

		[Inject]
		private EventService EventService { get; set; }

		[Inject]
		private AppService AppService { get; set; }

		[Inject]
		private AppSettingsManager AppSettingsManager { get; set; }

		/// <summary>
		/// While false, BuildRenderTree emits nothing. Show sets it, and OpenChanged clears it when
		/// the drawer reports it has closed; Close changes only _isOpen.
		/// </summary>
		private bool _loaded = false;
		private string _errorMessage = null;

		private string _fixedQueryExplation;
		private string _fixedQuery;
		private string _queryToFix;
		private string _queryError;
		private bool _isOpen = false;
		private bool _isFixingQuery = false;
		/// <summary>
		/// The text is HTML-encoded before newlines become &lt;br /&gt;, so query characters show
		/// as text and only the inserted breaks act as markup; "a &lt; b\nc" becomes "a &amp;lt;
		/// b&lt;br /&gt;c". A null fixed query yields empty markup.
		/// </summary>
		private MarkupString FixedQueryDisplay => new(WebUtility.HtmlEncode(_fixedQuery)?.Replace("\n", "<br />") ?? "");

		[Parameter]
		public EventCallback<bool> IsOpenChanged { get; set; }

		[Parameter]
		public EventCallback<string> ApplyQuery { get; set; }

		[CascadingParameter]
		public QueryExecutionContext QueryExecutionContext { get; set; }

		/// <summary>
		/// Blazor diffs the tree by these literal sequence numbers, so each call site needs a
		/// unique number that stays the same between renders. The drawer's own close, such as an
		/// overlay click, reaches this component through the OpenChanged callback.
		/// </summary>
		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			if (!_loaded)
				return;

			builder.OpenComponent<MudDrawer>(0);
			builder.AddComponentParameter(1, "Open", _isOpen);
			builder.AddComponentParameter(2, "OpenChanged", EventCallback.Factory.Create<bool>(this, OpenChanged));
			builder.AddComponentParameter(3, "Anchor", Anchor.End);
			builder.AddComponentParameter(4, "Elevation", 2);
			builder.AddComponentParameter(5, "Variant", DrawerVariant.Temporary);
			builder.AddComponentParameter(6, "Width", AppService.FlyoutWidthPx);
			builder.AddComponentParameter(7, "Class", "pa-5");
			builder.AddComponentParameter(8, "ChildContent", (RenderFragment)BuildDrawerContent);
			builder.CloseComponent();
		}

		private void BuildDrawerContent(RenderTreeBuilder builder)
		{
			builder.OpenComponent<MudDrawerHeader>(9);
			builder.AddComponentParameter(10, "ChildContent", (RenderFragment)(header =>
			{
				header.OpenComponent<MudText>(11);
				header.AddComponentParameter(12, "Typo", Typo.h2);
				header.AddComponentParameter(13, "ChildContent", (RenderFragment)(text => text.AddContent(14, "Fix Query")));
				header.CloseComponent();
			}));
			builder.CloseComponent();

			builder.OpenElement(16, "div");
			builder.AddAttribute(17, "class", "d-flex flex-column flex-grow-1");

			builder.OpenElement(18, "div");
			builder.AddAttribute(19, "class", "flex-grow-1");

			// The loader shows only while RepairQuery is waiting on the API. The card appears only
			// once a fixed query exists. ErrorBox always gets _errorMessage, which each new
			// request resets to null.
			if (_isFixingQuery)
			{
				builder.OpenComponent<Loader>(20);
				builder.CloseComponent();
			}

			if (!string.IsNullOrEmpty(_fixedQuery))
			{
				builder.OpenComponent<MudCard>(21);
				builder.AddComponentParameter(22, "ChildContent", (RenderFragment)BuildFixedQueryCard);
				builder.CloseComponent();
			}

			builder.OpenComponent<ErrorBox>(46);
			builder.AddComponentParameter(47, "ErrorMessage", _errorMessage);
			builder.CloseComponent();

			builder.CloseElement();

			builder.OpenElement(49, "div");
			builder.AddAttribute(50, "class", "mt-2");
			builder.OpenComponent<MudStack>(51);
			builder.AddComponentParameter(52, "Row", true);
			builder.AddComponentParameter(53, "Spacing", 4);
			builder.AddComponentParameter(54, "ChildContent", (RenderFragment)(stack =>
			{
				stack.OpenComponent<MudButton>(55);
				stack.AddComponentParameter(56, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
				stack.AddComponentParameter(57, "Variant", Variant.Filled);
				stack.AddComponentParameter(58, "Color", Color.Primary);
				stack.AddComponentParameter(59, "ChildContent", (RenderFragment)(text => text.AddContent(60, "Close")));
				stack.CloseComponent();
			}));
			builder.CloseComponent();
			builder.CloseElement();

			builder.CloseElement();
		}

		/// <summary>
		/// The header appears only when the API returned an explanation; the content and actions
		/// are always added once a fixed query exists.
		/// </summary>
		private void BuildFixedQueryCard(RenderTreeBuilder builder)
		{
			if (!string.IsNullOrEmpty(_fixedQueryExplation))
			{
				builder.OpenComponent<MudCardHeader>(23);
				builder.AddComponentParameter(24, "ChildContent", (RenderFragment)(header => header.AddContent(25, _fixedQueryExplation)));
				builder.CloseComponent();
			}

			builder.OpenComponent<MudCardContent>(26);
			builder.AddComponentParameter(27, "ChildContent", (RenderFragment)(content => content.AddContent(28, FixedQueryDisplay)));
			builder.CloseComponent();

			builder.OpenComponent<MudCardActions>(30);
			builder.AddComponentParameter(31, "ChildContent", (RenderFragment)(actions =>
			{
				actions.OpenComponent<MudButton>(32);
				actions.AddComponentParameter(33, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, UseQuery));
				actions.AddComponentParameter(34, "Variant", Variant.Filled);
				actions.AddComponentParameter(35, "Color", Color.Primary);
				actions.AddComponentParameter(36, "Class", "me-2");
				actions.AddComponentParameter(37, "ChildContent", (RenderFragment)(text => text.AddContent(38, "Apply")));
				actions.CloseComponent();

				actions.OpenComponent<MudButton>(40);
				actions.AddComponentParameter(41, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CopyQuery));
				actions.AddComponentParameter(42, "Variant", Variant.Filled);
				actions.AddComponentParameter(43, "Color", Color.Primary);
				actions.AddComponentParameter(44, "ChildContent", (RenderFragment)(text => text.AddContent(45, "Copy")));
				actions.CloseComponent();
			}));
			builder.CloseComponent();
		}

		protected override void OnInitialized()
		{
			_loaded = false;
			_isOpen = false;
		}

		/// <summary>
		/// Clearing _loaded on close means the next render emits nothing, so the drawer is rebuilt
		/// the next time Show runs.
		/// </summary>
		private async Task OpenChanged(bool isOpen)
		{
			_isOpen = isOpen;
			if (!isOpen)
			{
				_loaded = false;
			}
		}

		public async Task Show(string queryToFix, string queryError)
		{
			// A call while the drawer is open is ignored, so the query already on screen stays.
			if (_isOpen)
			{
				return;
			}

			_queryToFix = queryToFix;
			_queryError = queryError;
			_loaded = true;
			_isOpen = true;
			// Renders the opened drawer before the request starts, because the awaited RepairQuery
			// renders again only when it finishes.
			StateHasChanged();
			await RepairQuery();
		}

		private async Task RepairQuery()
		{
			// Guards against overlapping requests, before the try so that only the running request
			// clears the flag in finally; a failed call does not leave the panel stuck loading.
			if (_isFixingQuery)
				return;

			// Snapshot taken before the await and compared with the field afterwards to detect a
			// newer query.
			var queryToFix = _queryToFix;
			try
			{
				_isFixingQuery = true;
				_fixedQueryExplation = null;
				_fixedQuery = null;
				_errorMessage = null;

				// A blank query exits with its results already cleared; finally resets the flag,
				// but the method returns before the final StateHasChanged.
				if (string.IsNullOrWhiteSpace(_queryToFix))
					return;

				TelemetryClient.TrackEvent("AI Fix Query");
				var schemaPayload = BuildSchemaRequestPayload();
				// A null error is sent as an empty string. All four schema values are null when
				// the context or the stored schema is missing.
				var response = await ApiService.FixQuery(_queryToFix, _queryError ?? "", schemaPayload.SelectedSchemaRecordType, schemaPayload.SchemaPropertyTypes, schemaPayload.SchemaRecordTypePropertyName, schemaPayload.SchemaRecordTypeDiscriminatorValue);

				// An unsuccessful response and a thrown exception show the same message; only the
				// exception is logged.
				if (!response.Success)
				{
					_errorMessage = "Sorry, we were unable to offer a fix for the selected query.";
				}
				else
				{
					_fixedQuery = response.GeneratedContent;
					_fixedQueryExplation = response.Explanation;
				}
			}
			catch (Exception ex)
			{
				Logger.LogError(ex, "Error while trying to fix query");
				_errorMessage = "Sorry, we were unable to offer a fix for the selected query.";
			}
			finally
			{
				_isFixingQuery = false;
			}

			// A query shown while this request ran is fixed now, so its drawer does not keep the
			// earlier query's result.
			if (_queryToFix != queryToFix)
			{
				// The recursive call runs after finally has reset _isFixingQuery, so the guard
				// does not stop it.
				await RepairQuery();
				return;
			}

			StateHasChanged();
		}

		private async Task Close()
		{
			_isOpen = false;
		}

		private async Task UseQuery()
		{
			// The callback is awaited before the drawer closes, so the receiver gets the query
			// while the drawer is still open.
			await ApplyQuery.InvokeAsync(_fixedQuery);
			await Close();
		}

		private async Task CopyQuery()
		{
			await AppService.CopyTextToClipboard(_fixedQuery ?? "", true);
		}

		/// <summary>
		/// Returns four nulls when the connection, database or container is missing, or when the
		/// container schema has no record types. A filter matching no DiscriminatorValue or
		/// RecordTypeDisplay, case-insensitively, is dropped, and the properties of every record
		/// type are used instead.
		/// </summary>
		private (
				string SelectedSchemaRecordType,
				Dictionary<string, string> SchemaPropertyTypes,
				string SchemaRecordTypePropertyName,
				string SchemaRecordTypeDiscriminatorValue
			) BuildSchemaRequestPayload()
		{
			if (QueryExecutionContext?.ConnectionId == null ||
				string.IsNullOrWhiteSpace(QueryExecutionContext?.DatabaseName) ||
				string.IsNullOrWhiteSpace(QueryExecutionContext?.ContainerName))
			{
				return (null, null, null, null);
			}

			var schema = AppSettingsManager.SchemaSettings.GetContainerSchema(
				QueryExecutionContext.ConnectionId.Value,
				QueryExecutionContext.DatabaseName,
				QueryExecutionContext.ContainerName);

			if (schema?.RecordTypes == null || !schema.RecordTypes.Any())
			{
				return (null, null, null, null);
			}

			var recordTypeFilterValue = QueryExecutionContext.SchemaRecordType;
			string discriminatorValue = null;

			var selectedRecordTypes = new List<ContainerSchemaRecordTypeModel>();
			if (!string.IsNullOrWhiteSpace(recordTypeFilterValue))
			{
				selectedRecordTypes = schema.RecordTypes
					.Where(x => string.Equals(x.DiscriminatorValue, recordTypeFilterValue, StringComparison.OrdinalIgnoreCase)
						|| string.Equals(x.RecordTypeDisplay, recordTypeFilterValue, StringComparison.OrdinalIgnoreCase)
					)
					.ToList();
				// The matched record type's own value is sent, also when the filter named it by its
				// display name or in other casing.
				discriminatorValue = selectedRecordTypes.FirstOrDefault()?.DiscriminatorValue;

				if (!selectedRecordTypes.Any())
				{
					recordTypeFilterValue = null;
				}
			}

			if (!selectedRecordTypes.Any())
			{
				selectedRecordTypes = schema.RecordTypes;
			}

			// Merges properties across the selected record types, keyed case-insensitively. The
			// type kept is the one from the entry with the highest ExistsCount, and a tie keeps
			// the earlier one. For example, "Age" as Number with count 10 and "age" as String with
			// count 4 give Age → Number, under the first-seen casing.
			var propertyTypes = new Dictionary<string, (string Type, int Count)>(StringComparer.OrdinalIgnoreCase);

			var sourceProperties = selectedRecordTypes
				.SelectMany(x => x.Analysis?.Properties ?? new List<DataPropertyAnalysis>())
				.Where(x => !x.IsSystemColumn && !string.IsNullOrWhiteSpace(x.PropertyName));

			foreach (var p in sourceProperties)
			{
				var type = (p.ProminentType?.ToString() ?? null);

				// Without a prominent type, the type with the highest count in TypesFound is used.
				// If that finds nothing either, the property is sent as "unknown".
				if (string.IsNullOrWhiteSpace(type))
				{
					type =
						p.TypesFound
							.OrderByDescending(x => x.Count)
							.Select(x => x.Type.ToString())
							.FirstOrDefault();
				}

				type ??= "unknown";

				if (!propertyTypes.TryGetValue(p.PropertyName, out var existing)
					|| p.ExistsCount > existing.Count)
				{
					propertyTypes[p.PropertyName] = (type, p.ExistsCount);
				}
			}

			// With no usable properties, the type map is null, but the record type, the
			// discriminator property name and the discriminator value are still sent.
			if (!propertyTypes.Any())
			{
				return (
					recordTypeFilterValue,
					null,
					GetSchemaRecordTypePropertyName(schema),
					discriminatorValue);
			}

			// Entries are ordered by property name, and the counts are dropped, leaving a map from
			// name to type.
			return (
				recordTypeFilterValue,
				propertyTypes.OrderBy(x => x.Key).ToDictionary(x => x.Key, x => x.Value.Type, StringComparer.OrdinalIgnoreCase),
				GetSchemaRecordTypePropertyName(schema),
				discriminatorValue);
		}

		/// <summary>
		/// The trimmed DiscriminatorProperty, or null when it is missing or blank.
		/// </summary>
		private static string GetSchemaRecordTypePropertyName(ContainerSchemaModel schema)
		{
			var discriminatorProperty = schema.DiscriminatorProperty?.Trim();

			return string.IsNullOrWhiteSpace(discriminatorProperty) ? null : discriminatorProperty;
		}
	}
}
