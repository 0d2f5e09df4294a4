/*
 * Lets the user pick a connection, database and container from the user settings, plus an optional
 * schema record type, and reports each choice to the parent through the paired *Changed callbacks
 * instead of changing its own parameters. The collapsed view is either a small button or a form
 * field showing the current selection; clicking it loads a side drawer with cascading selects and
 * a quick-select list of every enabled container. Each selection handler carries over or
 * auto-picks the dependent values, clears and re-derives the record type, then records the choice
 * in static last-used fields. Every parameter update drops any part of the selection that no
 * longer exists in the settings, and form validation treats the field as empty until connection,
 * database and container are all set.
 */
using PriveRex.Managers;
using PriveRex.Managers.Log;
using PriveRex.Models;
using PriveRex.Models.User;
using Flurl.Util;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using PriveRex.Shared.Controls;

namespace PriveRex.Shared.Sidebars
{
	/// <summary>
	/// The base form value is a plain string and is not what this component tracks; the real state
	/// is the bound parameters below, which is why HasValue and ValidateValue look only at those.
	/// </summary>
	public class ConnectionPicker : MudFormComponent<string, string>
	{
		/// <summary>
		/// Each of these four parameters is meant for two-way binding with its callback; the
		/// component never keeps its own copy and only learns a new value when the parent passes it
		/// back in.
		/// </summary>
		[Parameter] public Guid? ConnectionId { get; set; }
		[Parameter] public EventCallback<Guid?> ConnectionIdChanged { get; set; }

		[Parameter] public string DatabaseName { get; set; }
		[Parameter] public EventCallback<string> DatabaseNameChanged { get; set; }

		[Parameter] public string ContainerName { get; set; }
		[Parameter] public EventCallback<string> ContainerNameChanged { get; set; }

		/// <summary>
		/// Record-type support is switched on by the parent binding SchemaRecordTypeChanged:
		/// without a delegate, schema lookup, auto-selection and clearing all return early and the
		/// record-type select never renders.
		/// </summary>
		[Parameter] public string SchemaRecordType { get; set; }
		[Parameter] public EventCallback<string> SchemaRecordTypeChanged { get; set; }

		/// <summary>
		/// Shown as the field label and appended to the drawer title, giving "Select Connection" by
		/// default.
		/// </summary>
		[Parameter] public string Label { get; set; } = "Connection";

		/// <summary>
		/// True renders a compact button instead of the form field; both open the same drawer.
		/// </summary>
		[Parameter] public bool IsButton { get; set; } = false;


		/// <summary>
		/// Drives the drawer's Open state; reset to false on every parameter update, so a parent
		/// re-render closes the drawer.
		/// </summary>
		private bool _showSelector = false;
		/// <summary>
		/// Controls the schema flyout, which is always in the render tree and only toggled through
		/// this flag.
		/// </summary>
		private bool _showContainerSchemaFlyout = false;

		/// <summary>
		/// Set by ValidateValue and passed to the MudField as Error and ErrorText; a quick-select
		/// pick resets _hasError without touching the text.
		/// </summary>
		private bool _hasError = false;
		private string _errorText = null;
		/// <summary>
		/// The drawer is only added to the render tree while this is true: ShowSelector sets it and
		/// OpenChanged(false) clears it, so the drawer contents are not built until first opened.
		/// </summary>
		private bool _loaded = false;
		/// <summary>
		/// Null means "no usable connection", which makes both collapsed views show their
		/// placeholder; an existing connection with a null name becomes an empty string so it still
		/// counts as selected.
		/// </summary>
		private string _connectionName;

		/// <summary>
		/// Static, so one last-used selection is shared by every ConnectionPicker instance in the
		/// process rather than kept per component; SaveLastSelection writes it and
		/// UpdateLastUsedConnection prunes it.
		/// </summary>
		protected static Guid? LastSelectedConnectionId;
		protected static string LastSelectedConnectionName;
		protected static string LastSelectedDatabaseName;
		protected static string LastSelectedContainerName;

		/// <summary>
		/// SingleOrDefault throws if two connections share an Id; with no match or no connection
		/// list the color is null.
		/// </summary>
		private string SelectedConnectionColor => AppSettingsManager.UserSettings.Connections?.SingleOrDefault(x => x.Id == ConnectionId)?.ConnectionColorHex;
		private string LastSelectedConnectionColor => AppSettingsManager.UserSettings.Connections?.SingleOrDefault(x => x.Id == LastSelectedConnectionId)?.ConnectionColorHex;

		[Inject] AccountManager AccountManager { get; set; } = null;
		[Inject] AppService AppService { get; set; } = null;
		[Inject] AppSettingsManager AppSettingsManager { get; set; } = null;

		/// <summary>
		/// Required defaults to true here; a parent that passes Required as a parameter overrides
		/// it once parameters are applied.
		/// </summary>
		public ConnectionPicker() : base(new MudBlazor.Converter<string, string>())
		{
			Required = true;
		}

		protected override void OnInitialized()
		{
			_showSelector = false;
			UpdateSelectionLabel(ConnectionId);
		}

		/// <summary>
		/// Reconciles the bound selection with the current settings so a deleted connection,
		/// database or disabled container does not stay selected. Each check only fires when the
		/// level above it still resolves, so a missing connection clears everything through
		/// ConnectionChanged(null) and the lower checks are skipped.
		/// </summary>
		protected override async Task OnParametersSetAsync()
		{
			_showSelector = false;

			UpdateSelectionLabel(ConnectionId);

			// A container only counts as found when it is enabled, so disabling a container in
			// settings clears it from any picker that had it selected.
			var selectedConnection = AppSettingsManager.UserSettings.Connections?.SingleOrDefault(x => x.Id == ConnectionId);
			var selectedDb = selectedConnection?.Databases?.SingleOrDefault(x => x.Name == DatabaseName);
			var selectedContainer = selectedDb?.Containers?.SingleOrDefault(x => x.Name == ContainerName && x.Enabled);

			// ConnectionChanged(null) gets an empty database list, so the database and container
			// both resolve to null and all three are cleared together.
			if (ConnectionId != null && selectedConnection == null)
			{
				await ConnectionChanged(null);
			}

			// GetContainers with a null database name returns an empty list, so
			// DatabaseChanged(null) also clears the container.
			if (selectedConnection != null && DatabaseName != null && selectedDb == null)
			{
				await DatabaseChanged(null);
			}

			if (selectedConnection != null && selectedDb != null && ContainerName != null && selectedContainer == null)
			{
				await ContainerChanged(null);
			}

			// A stored record type is dropped when the container has no schema or the schema has
			// no record type matching it by discriminator or display name; GetContainerSchema
			// still reads the current parameters here.
			if (SchemaRecordTypeChanged.HasDelegate)
			{
				var schema = GetContainerSchema();
				if (!string.IsNullOrWhiteSpace(SchemaRecordType) && !IsSchemaRecordTypeValid(schema, SchemaRecordType))
				{
					await SchemaRecordTypeChanged.InvokeAsync(null);
				}
			}

			// Called again because the reconciliation above may have cleared the connection
			// through the parent.
			UpdateSelectionLabel(ConnectionId);
		}

		/// <summary>
		/// Bound to the button click and the field's edit adornment; it also refreshes the
		/// last-used entry so the quick-select list never offers a selection that no longer
		/// resolves.
		/// </summary>
		private void ShowSelector()
		{
			_loaded = true;
			_showSelector = true;

			UpdateLastUsedConnection();
		}

		/// <summary>
		/// Recomputes the cached connection name that both collapsed views test against null;
		/// called with the incoming id before the parent has echoed it back so the label updates
		/// immediately.
		/// </summary>
		private void UpdateSelectionLabel(Guid? connectionId)
		{
			if (connectionId == null)
			{
				_connectionName = null;
			}
			else
			{
				var connection = AppSettingsManager.UserSettings.Connections?.SingleOrDefault(x => x.Id == connectionId);
				if (connection == null)
				{
					_connectionName = null;
				}
				else
				{
					_connectionName = connection.Name ?? "";
				}
			}
		}

		/// <summary>
		/// The parameterless overloads read the bound parameters and feed the drawer's selects; the
		/// parameterised ones let the change handlers look ahead at a connection or database the
		/// parent has not applied yet.
		/// </summary>
		private List<AppSettingDatabase> GetDatabases() => GetDatabases(ConnectionId);
		/// <summary>
		/// Only databases with at least one enabled container are offered, so a database whose
		/// containers are all disabled disappears from the select. A null id, unknown id or missing
		/// database list gives an empty list.
		/// </summary>
		private List<AppSettingDatabase> GetDatabases(Guid? connectionId)
		{
			if (connectionId == null)
			{
				return new List<AppSettingDatabase>();
			}

			var conn = AppSettingsManager.UserSettings.Connections.SingleOrDefault(x => x.Id == connectionId);

			if (conn == null || conn.Databases == null)
			{
				return new List<AppSettingDatabase>();
			}

			return conn.Databases.Where(x => x.Containers.Any(y => y.Enabled)).ToList();
		}

		private List<AppSettingContainer> GetContainers() => GetContainers(ConnectionId, DatabaseName);
		/// <summary>
		/// Returns the enabled containers of one database; a blank database name, an unknown
		/// connection or database, or a missing list all give an empty list.
		/// </summary>
		private List<AppSettingContainer> GetContainers(Guid? connectionId, string databaseName)
		{
			if (string.IsNullOrWhiteSpace(databaseName))
			{
				return new List<AppSettingContainer>();
			}

			var conn = AppSettingsManager.UserSettings.Connections.SingleOrDefault(x => x.Id == connectionId);

			if (conn == null || conn.Databases == null)
			{
				return new List<AppSettingContainer>();
			}

			var db = conn.Databases.SingleOrDefault(x => x.Name == databaseName);

			if (db == null || db.Containers == null)
			{
				return new List<AppSettingContainer>();
			}

			return db.Containers.Where(x => x.Enabled).ToList();
		}

		/// <summary>
		/// Handles a new connection from the select. The previous database is kept only if the new
		/// connection offers it; otherwise, if the new connection has exactly one eligible
		/// database, that one is chosen. The container follows the same rule within the chosen
		/// database. Example: moving from a connection with "Sales | Orders" to one whose only
		/// eligible database is "Main" with the single enabled container "Items" yields "Main |
		/// Items"; if "Main" had two containers and neither was "Orders", the container becomes
		/// null.
		/// </summary>
		private async Task ConnectionChanged(Guid? connectionId)
		{
			// Picking the connection that is already selected changes nothing, so the dependent
			// values and the last-used entry are left alone.
			if (ConnectionId == connectionId)
			{
				return;
			}

			// Captured first because the parameters keep their old values until the parent
			// re-renders, and the callbacks below may trigger that.
			var previousDatabaseName = DatabaseName;
			var previousContainerName = ContainerName;

			var databases = GetDatabases(connectionId);
			var selectedDatabaseName = previousDatabaseName;

			if (!string.IsNullOrWhiteSpace(selectedDatabaseName) && !databases.Any(x => x.Name == selectedDatabaseName))
			{
				selectedDatabaseName = null;
			}

			if (string.IsNullOrWhiteSpace(selectedDatabaseName) && databases.Count == 1)
			{
				selectedDatabaseName = databases.Single().Name;
			}

			var containers = GetContainers(connectionId, selectedDatabaseName);
			var selectedContainerName = previousContainerName;

			if (!string.IsNullOrWhiteSpace(selectedContainerName) && !containers.Any(x => x.Name == selectedContainerName))
			{
				selectedContainerName = null;
			}

			if (string.IsNullOrWhiteSpace(selectedContainerName) && containers.Count == 1)
			{
				selectedContainerName = containers.Single().Name;
			}

			// The label is updated from the incoming id rather than the ConnectionId parameter,
			// which may still hold the previous connection.
			UpdateSelectionLabel(connectionId);

			// Parent is notified from the top of the hierarchy down, and the record type is
			// cleared before auto-selection so a single-type schema on the new container is picked
			// even when the old value matched it.
			await ConnectionIdChanged.InvokeAsync(connectionId);
			await DatabaseNameChanged.InvokeAsync(selectedDatabaseName);
			await ContainerNameChanged.InvokeAsync(selectedContainerName);
			await ClearSchemaRecordType();
			// New values are passed explicitly because the bound parameters may still describe the
			// previous selection at this point.
			await AutoSelectSchemaRecordType(connectionId, selectedDatabaseName, selectedContainerName);
			// Only a complete selection is saved; a change that leaves the database or container
			// null keeps the previous last-used entry.
			SaveLastSelection(connectionId, selectedDatabaseName, selectedContainerName);
		}

		/// <summary>
		/// Same carry-over and single-choice rule as ConnectionChanged, one level down: the current
		/// container survives only if the new database has it enabled, otherwise a lone enabled
		/// container is auto-picked. Clearing the database (null) always clears the container too.
		/// </summary>
		private async Task DatabaseChanged(string databaseName)
		{
			if (DatabaseName == databaseName)
			{
				return;
			}

			var previousContainerName = ContainerName;

			var containers = GetContainers(ConnectionId, databaseName);
			var selectedContainerName = previousContainerName;

			if (!string.IsNullOrWhiteSpace(selectedContainerName) && !containers.Any(x => x.Name == selectedContainerName))
			{
				selectedContainerName = null;
			}

			if (string.IsNullOrWhiteSpace(selectedContainerName) && containers.Count == 1)
			{
				selectedContainerName = containers.Single().Name;
			}

			await DatabaseNameChanged.InvokeAsync(databaseName);
			await ContainerNameChanged.InvokeAsync(selectedContainerName);
			await ClearSchemaRecordType();
			await AutoSelectSchemaRecordType(ConnectionId, databaseName, selectedContainerName);
			SaveLastSelection(ConnectionId, databaseName, selectedContainerName);
		}

		/// <summary>
		/// Changes only the container, then re-derives the record type from the new container's
		/// schema and records the complete selection when all three parts are set.
		/// </summary>
		private async Task ContainerChanged(string containerName)
		{
			if (ContainerName == containerName)
			{
				return;
			}

			await ContainerNameChanged.InvokeAsync(containerName);
			await ClearSchemaRecordType();
			await AutoSelectSchemaRecordType(ConnectionId, DatabaseName, containerName);
			SaveLastSelection(ConnectionId, DatabaseName, containerName);
		}

		/// <summary>
		/// Permission gate shared by the schema button, the Schema/No Schema chips on container
		/// items and the record-type select.
		/// </summary>
		private bool HasContainerSchemaPermission => AccountManager.HasPermission(UserPermissions.SchemaView);
		/// <summary>
		/// The schema button needs permission and a complete selection; OpenGenerateSchemaFlyout
		/// repeats this check.
		/// </summary>
		private bool ShowSchemaButton => HasContainerSchemaPermission && ConnectionId != null && !string.IsNullOrWhiteSpace(DatabaseName) && !string.IsNullOrWhiteSpace(ContainerName);
		private string SchemaButtonLabel => ContainerHasSchema(ContainerName) ? "View Schema" : "Generate Schema";
		/// <summary>
		/// Passed to the schema flyout; null when nothing is selected.
		/// </summary>
		private AppSettingConnection SelectedConnection => ConnectionId == null ? null : AppSettingsManager.UserSettings.Connections.SingleOrDefault(x => x.Id == ConnectionId.Value);

		/// <summary>
		/// Looks up a stored schema for the given container under the currently bound connection
		/// and database; any missing part means no schema.
		/// </summary>
		private bool ContainerHasSchema(string containerName)
		{
			if (ConnectionId == null || string.IsNullOrWhiteSpace(DatabaseName) || string.IsNullOrWhiteSpace(containerName))
			{
				return false;
			}

			var containerSchema = AppSettingsManager.SchemaSettings.GetContainerSchema(ConnectionId.Value, DatabaseName, containerName);
			return containerSchema != null;
		}

		/// <summary>
		/// Ignores the request unless the schema button would be shown, so the flyout is never
		/// opened for an incomplete selection or without permission.
		/// </summary>
		private Task OpenGenerateSchemaFlyout()
		{
			if (!ShowSchemaButton)
			{
				return Task.CompletedTask;
			}

			_showContainerSchemaFlyout = true;
			return Task.CompletedTask;
		}

		/// <summary>
		/// Forwards a user choice from the record-type select, skipping the callback when nothing
		/// is bound or the value is unchanged; clearing the select sends null.
		/// </summary>
		private async Task SchemaRecordTypeChangedInternal(string schemaRecordType)
		{
			if (!SchemaRecordTypeChanged.HasDelegate)
			{
				return;
			}

			if (SchemaRecordType == schemaRecordType)
			{
				return;
			}

			await SchemaRecordTypeChanged.InvokeAsync(schemaRecordType);
		}


		/// <summary>
		/// Handles a click in the quick-select list, whose item values are
		/// "connectionId|database|container". Unlike the select handlers it applies all three
		/// values at once without carry-over or an unchanged check.
		/// </summary>
		protected async Task ConnectionSelected(string selection)
		{
			var parts = selection?.Split('|');

			// Null input or anything other than exactly three parts is ignored; a database or
			// container name containing '|' splits into more parts and such an entry is ignored as
			// well.
			if (parts == null || parts.Length != 3)
			{
				return;
			}

			// The id part comes from a Guid formatted into the item value, which Guid.Parse reads
			// back; any other text would make Parse throw.
			var connectionId = Guid.Parse(parts[0]);
			var databaseName = parts[1];
			var containerName = parts[2];

			UpdateSelectionLabel(connectionId);

			await ConnectionIdChanged.InvokeAsync(connectionId);
			await DatabaseNameChanged.InvokeAsync(databaseName);
			await ContainerNameChanged.InvokeAsync(containerName);
			await ClearSchemaRecordType();
			await AutoSelectSchemaRecordType(connectionId, databaseName, containerName);
			SaveLastSelection(connectionId, databaseName, containerName);

			// The error flag is cleared directly since this path always supplies all three parts.
			_hasError = false;
			StateHasChanged();

			// Set after the render request, so the drawer closes on the render that follows this
			// handler.
			_showSelector = false;
		}

		/// <summary>
		/// Wired to the clear button, which only appears on non-required fields; the static
		/// last-used entry is kept.
		/// </summary>
		private async Task ClearConnection()
		{
			UpdateSelectionLabel(null);

			await ConnectionIdChanged.InvokeAsync(null);
			await DatabaseNameChanged.InvokeAsync(null);
			await ContainerNameChanged.InvokeAsync(null);
			await ClearSchemaRecordType();
		}

		/// <summary>
		/// Sends null for the record type only when a callback is bound and a value is currently
		/// set.
		/// </summary>
		private async Task ClearSchemaRecordType()
		{
			if (!SchemaRecordTypeChanged.HasDelegate)
			{
				return;
			}

			if (SchemaRecordType == null)
			{
				return;
			}

			await SchemaRecordTypeChanged.InvokeAsync(null);
			// Cleared here too, so an auto-pick that follows before the parent re-renders compares
			// against null and not the stale value.
			SchemaRecordType = null;
		}

		/// <summary>
		/// Schema for the currently bound selection, or null when record types are not bound or any
		/// part of the selection is missing; used for validation in OnParametersSetAsync and for
		/// the record-type select.
		/// </summary>
		private ContainerSchemaModel GetContainerSchema()
		{
			if (!SchemaRecordTypeChanged.HasDelegate || ConnectionId == null || string.IsNullOrWhiteSpace(DatabaseName) || string.IsNullOrWhiteSpace(ContainerName))
			{
				return null;
			}

			return AppSettingsManager.SchemaSettings.GetContainerSchema(ConnectionId.Value, DatabaseName, ContainerName);
		}

		/// <summary>
		/// Auto-selects only when the container's schema defines exactly one record type, sending
		/// its discriminator value. With zero or several types nothing is sent, so after
		/// ClearSchemaRecordType the parent is left with null.
		/// </summary>
		private async Task AutoSelectSchemaRecordType(Guid? connectionId, string databaseName, string containerName)
		{
			if (!SchemaRecordTypeChanged.HasDelegate || connectionId == null || string.IsNullOrWhiteSpace(databaseName) || string.IsNullOrWhiteSpace(containerName))
			{
				return;
			}

			var schema = AppSettingsManager.SchemaSettings.GetContainerSchema(connectionId.Value, databaseName, containerName);

			if (schema == null || schema.RecordTypes == null || schema.RecordTypes.Count != 1)
			{
				return;
			}

			var autoSelectedRecordType = schema.RecordTypes[0].DiscriminatorValue;

			if (SchemaRecordType == autoSelectedRecordType)
			{
				return;
			}

			await SchemaRecordTypeChanged.InvokeAsync(autoSelectedRecordType);
		}

		/// <summary>
		/// Hides the record-type select when there is no permission or schema, and also when the
		/// schema has a single record type with no discriminator value, since there is nothing
		/// meaningful to choose.
		/// </summary>
		private bool ShowSchemaRecordTypeOptions
		{
			get
			{
				if (!HasContainerSchemaPermission)
				{
					return false;
				}

				var recordTypes = GetContainerSchema()?.RecordTypes;

				if (recordTypes == null)
				{
					return false;
				}

				if (recordTypes.Count == 1 && string.IsNullOrEmpty(recordTypes.First().DiscriminatorValue))
				{
					return false;
				}

				return true;
			}
		}

		/// <summary>
		/// Record types sorted by display text for the select; no schema yields an empty list.
		/// </summary>
		private List<ContainerSchemaRecordTypeModel> GetSchemaRecordTypes()
		{
			var schema = GetContainerSchema();
			var recordTypes = schema?.RecordTypes.OrderBy(x => x.RecordTypeDisplay).ToList();
			return recordTypes ?? new List<ContainerSchemaRecordTypeModel>();
		}

		/// <summary>
		/// Accepts a stored value matching either the discriminator or the display text, ignoring
		/// case; for example "order" is valid against a type whose discriminator is "Order". A null
		/// schema makes every value invalid.
		/// </summary>
		private static bool IsSchemaRecordTypeValid(ContainerSchemaModel schema, string selectedRecordType)
		{
			if (schema == null)
			{
				return false;
			}

			return schema.RecordTypes.Any(x =>
				string.Equals(x.DiscriminatorValue, selectedRecordType, StringComparison.OrdinalIgnoreCase)
				|| string.Equals(x.RecordTypeDisplay, selectedRecordType, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>
		/// Receives the drawer's open state; closing also clears _loaded, removing the drawer from
		/// the render tree until ShowSelector runs again.
		/// </summary>
		private async Task OpenChanged(bool isOpen) 
		{
			_showSelector = isOpen;

			if (isOpen == false)
			{
				_loaded = false;
			}
		}

		/// <summary>
		/// When required, the error is set if any of the three parts is null; empty strings are not
		/// caught by this check. The base validation still runs afterwards in both branches.
		/// </summary>
		protected override Task ValidateValue()
		{
			if (!Required)
			{
				return base.ValidateValue();
			}

			if (ConnectionId == null || DatabaseName == null || ContainerName == null)
			{
				_hasError = true;
				_errorText = "Please select a connection.";
			}
			else
			{
				_hasError = false;
				_errorText = null;
			}

			return base.ValidateValue();
		}

		/// <summary>
		/// The value argument is ignored; the field counts as filled only when connection, database
		/// and container are all non-null. The render tree calls this with null to decide whether
		/// to show the clear button.
		/// </summary>
		protected override bool HasValue(string value)
		{
			if (ConnectionId == null || DatabaseName == null || ContainerName == null)
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Validates the shared last-used entry against current settings: if its connection,
		/// database or enabled container is gone, all four static fields are cleared together;
		/// otherwise the name is refreshed so a renamed connection shows its current name.
		/// </summary>
		private void UpdateLastUsedConnection()
		{
			if (LastSelectedConnectionId != null)
			{
				var conn = AppSettingsManager.UserSettings.Connections?.SingleOrDefault(x => x.Id == LastSelectedConnectionId);
				var db = conn?.Databases?.SingleOrDefault(x => x.Name == LastSelectedDatabaseName);
				var container = db?.Containers?.SingleOrDefault(x => x.Name == LastSelectedContainerName && x.Enabled);

				if (conn == null || db == null || container == null)
				{
					LastSelectedConnectionId = null;
					LastSelectedConnectionName = null;
					LastSelectedDatabaseName = null;
					LastSelectedContainerName = null;
				}
				else
				{
					LastSelectedConnectionName = conn.Name;
				}
			}
		}

		/// <summary>
		/// Partial selections are never saved, so the last-used entry always names a connection,
		/// database and container.
		/// </summary>
		private void SaveLastSelection(Guid? connectionId, string databaseName, string containerName)
		{
			if (connectionId == null || string.IsNullOrEmpty(databaseName) || string.IsNullOrEmpty(containerName))
			{
				return;
			}

			LastSelectedConnectionId = connectionId.Value;
			// An unknown connection or one with a null name stores an empty string for the name.
			LastSelectedConnectionName = AppSettingsManager.UserSettings.Connections?.SingleOrDefault(x => x.Id == connectionId)?.Name ?? "";
			LastSelectedDatabaseName = databaseName;
			LastSelectedContainerName = containerName;
		}

		/// <summary>
		/// Built in the same "id|database|container" format as the quick-select item values so the
		/// list highlights the current selection; null when no connection is selected.
		/// </summary>
		public string SelectedListValue
		{
			get
			{
				if (ConnectionId == null)
				{
					return null;
				}

				return ConnectionId + "|" + DatabaseName + "|" + ContainerName;
			}
		}

		/// <summary>
		/// Builds the markup by hand with fixed sequence numbers, which Blazor uses to match
		/// elements between renders, so each call site keeps its own number even inside loops.
		/// </summary>
		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			if (IsButton)
			{
				builder.OpenComponent<MudButton>(0);
				builder.AddComponentParameter(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowSelector));
				builder.AddComponentParameter(2, "Size", Size.Small);
				builder.AddAttribute(3, "ChildContent", (RenderFragment)(buttonContent =>
				{
					buttonContent.OpenComponent<MudIcon>(4);
					buttonContent.AddComponentParameter(5, "Icon", Icons.Material.Filled.Storage);
					buttonContent.AddComponentParameter(6, "Color", Color.Primary);
					buttonContent.CloseComponent();
					buttonContent.AddMarkupContent(7, "&nbsp;&nbsp; ");
					buttonContent.OpenComponent<ConnectionColorIcon>(8);
					buttonContent.AddComponentParameter(9, "ColorHex", SelectedConnectionColor);
					buttonContent.CloseComponent();
					buttonContent.AddMarkupContent(10, " <span class=\"mx-1\"></span>");

					// The placeholder shows until the connection name and both names are set,
					// matching the rule used by HasValue.
					if (_connectionName == null || DatabaseName == null || ContainerName == null)
					{
						buttonContent.OpenComponent<MudText>(11);
						buttonContent.AddComponentParameter(12, "Style", "font-size: 12px;");
						buttonContent.AddComponentParameter(13, "Color", Color.Secondary);
						buttonContent.AddAttribute(14, "ChildContent", (RenderFragment)(textContent =>
						{
							textContent.AddContent(15, "SELECT CONNECTION");
						}));
						buttonContent.CloseComponent();
					}
					else
					{
						buttonContent.OpenElement(16, "span");
						buttonContent.AddAttribute(17, "style", "font-weight: bold; font-size: 12px;");
						buttonContent.AddContent(18, _connectionName);
						buttonContent.AddContent(19, "\u00A0");
						buttonContent.CloseElement();
						buttonContent.AddMarkupContent(20, " ");
						buttonContent.OpenElement(21, "span");
						buttonContent.AddAttribute(22, "style", "font-size: 12px;");
						buttonContent.AddContent(23, DatabaseName);
						buttonContent.AddContent(24, " | ");
						buttonContent.AddContent(25, ContainerName);
						// The record type is appended in parentheses only when it is non-blank.
						buttonContent.AddContent(26, string.IsNullOrWhiteSpace(SchemaRecordType) ? string.Empty : " (" + SchemaRecordType + ")");
						buttonContent.CloseElement();
					}
				}));
				builder.CloseComponent();
			}
			else
			{
				// Field mode: the edit adornment opens the drawer and the error state comes from
				// the last ValidateValue call.
				builder.OpenComponent<MudField>(27);
				builder.AddComponentParameter(28, "Label", Label);
				builder.AddComponentParameter(29, "AdornmentIcon", Icons.Material.Filled.Edit);
				builder.AddComponentParameter(30, "OnAdornmentClick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowSelector));
				builder.AddComponentParameter(31, "Adornment", Adornment.End);
				builder.AddComponentParameter(32, "Error", _hasError);
				builder.AddComponentParameter(33, "ErrorText", _errorText);
				builder.AddComponentParameter(34, "Margin", Margin.Dense);
				builder.AddAttribute(35, "ChildContent", (RenderFragment)(fieldContent =>
				{
					fieldContent.OpenElement(36, "div");
					fieldContent.AddAttribute(37, "class", "d-flex align-center");

					fieldContent.OpenElement(38, "div");
					fieldContent.AddAttribute(39, "class", "pr-2");
					fieldContent.OpenComponent<ConnectionColorIcon>(40);
					fieldContent.AddComponentParameter(41, "ColorHex", SelectedConnectionColor);
					fieldContent.CloseComponent();
					fieldContent.CloseElement();

					fieldContent.OpenElement(43, "div");
					fieldContent.AddAttribute(44, "class", "flex-grow-1");
					if (_connectionName == null || DatabaseName == null || ContainerName == null)
					{
						fieldContent.AddMarkupContent(45, "<span style=\"font-size: 12px;\">-No Connection Selected-</span>");
					}
					else
					{
						fieldContent.OpenElement(46, "span");
						fieldContent.AddAttribute(47, "style", "font-weight: bold; font-size: 12px;");
						fieldContent.AddContent(48, _connectionName);
						fieldContent.AddContent(49, "\u00A0");
						fieldContent.CloseElement();
						fieldContent.AddMarkupContent(50, " ");
						fieldContent.OpenElement(51, "span");
						fieldContent.AddAttribute(52, "style", "font-size: 12px;");
						fieldContent.AddContent(53, DatabaseName);
						fieldContent.AddContent(54, " | ");
						fieldContent.AddContent(55, ContainerName);
						fieldContent.AddContent(56, string.IsNullOrWhiteSpace(SchemaRecordType) ? string.Empty : " (" + SchemaRecordType + ")");
						fieldContent.CloseElement();
					}
					fieldContent.CloseElement();

					fieldContent.OpenElement(58, "div");
					// The clear button needs a non-required field with a complete selection.
					if (!Required && HasValue(null))
					{
						fieldContent.OpenComponent<MudIconButton>(59);
						fieldContent.AddComponentParameter(60, "Icon", Icons.Material.Filled.Close);
						fieldContent.AddComponentParameter(61, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearConnection));
						fieldContent.AddComponentParameter(62, "Size", Size.Small);
						fieldContent.CloseComponent();
					}
					fieldContent.CloseElement();

					fieldContent.CloseElement();
				}));
				builder.CloseComponent();
			}

			// The drawer is skipped entirely until it has been opened once, so its selects and the
			// list of all containers are only built when needed.
			if (_loaded)
			{
				builder.OpenComponent<MudDrawer>(63);
				builder.AddComponentParameter(64, "Open", _showSelector);
				builder.AddComponentParameter(65, "OpenChanged", EventCallback.Factory.Create<bool>(this, OpenChanged));
				builder.AddComponentParameter(66, "Anchor", Anchor.End);
				builder.AddComponentParameter(67, "Elevation", 2);
				builder.AddComponentParameter(68, "Variant", DrawerVariant.Temporary);
				builder.AddComponentParameter(69, "Width", AppService.FlyoutWidthPx);
				builder.AddComponentParameter(70, "Class", "pa-5");
				builder.AddAttribute(71, "ChildContent", (RenderFragment)(drawerContent =>
				{
					drawerContent.OpenComponent<MudDrawerHeader>(72);
					drawerContent.AddAttribute(73, "ChildContent", (RenderFragment)(headerContent =>
					{
						headerContent.OpenComponent<MudText>(74);
						headerContent.AddComponentParameter(75, "Typo", Typo.h2);
						headerContent.AddAttribute(76, "ChildContent", (RenderFragment)(titleContent =>
						{
							titleContent.AddContent(77, "Select ");
							titleContent.AddContent(78, Label);
						}));
						headerContent.CloseComponent();
					}));
					drawerContent.CloseComponent();

					drawerContent.OpenElement(80, "div");
					drawerContent.AddAttribute(81, "class", "d-flex flex-column flex-grow-1");

					drawerContent.OpenElement(82, "div");
					drawerContent.AddAttribute(83, "class", "flex-grow-1");
					// With no connections configured the drawer shows an info message instead of
					// the selects and quick-select list.
					if (AppSettingsManager.UserSettings.Connections.Count == 0)
					{
						drawerContent.OpenComponent<MudAlert>(84);
						drawerContent.AddComponentParameter(85, "Severity", Severity.Info);
						drawerContent.AddAttribute(86, "ChildContent", (RenderFragment)(alertContent =>
						{
							alertContent.AddMarkupContent(87, "You do not have any connection created.  Please go to the Settings to configure your connections.");
						}));
						drawerContent.CloseComponent();
					}
					else
					{
						drawerContent.OpenComponent<MudStack>(88);
						drawerContent.AddComponentParameter(89, "Row", false);
						drawerContent.AddComponentParameter(90, "Spacing", 3);
						drawerContent.AddAttribute(91, "ChildContent", (RenderFragment)(stackContent =>
						{
							stackContent.OpenComponent<MudSelect<Guid?>>(92);
							stackContent.AddComponentParameter(93, "Label", "Connection");
							stackContent.AddComponentParameter(94, "Value", ConnectionId);
							stackContent.AddComponentParameter(95, "ValueChanged", EventCallback.Factory.Create<Guid?>(this, ConnectionChanged));
							stackContent.AddComponentParameter(96, "FullWidth", true);
							stackContent.AddComponentParameter(97, "Strict", false);
							stackContent.AddComponentParameter(98, "Margin", Margin.Dense);
							stackContent.AddComponentParameter(99, "Variant", Variant.Text);
							stackContent.AddComponentParameter(100, "Immediate", true);
							stackContent.AddAttribute(101, "ChildContent", (RenderFragment)(connectionItems =>
							{
								foreach (var connection in AppSettingsManager.UserSettings.Connections.OrderBy(x => x.Name))
								{
									connectionItems.OpenComponent<MudSelectItem<Guid?>>(102);
									connectionItems.AddComponentParameter(103, "Value", (Guid?)connection.Id);
									connectionItems.AddComponentParameter(104, "Te", true);
									connectionItems.AddAttribute(105, "ChildContent", (RenderFragment)(itemContent =>
									{
										itemContent.OpenComponent<MudStack>(106);
										itemContent.AddComponentParameter(107, "Row", true);
										itemContent.AddComponentParameter(108, "AlignItems", (AlignItems?)AlignItems.Center);
										itemContent.AddComponentParameter(109, "Spacing", 1);
										itemContent.AddAttribute(110, "ChildContent", (RenderFragment)(rowContent =>
										{
											rowContent.OpenComponent<ConnectionColorIcon>(111);
											rowContent.AddComponentParameter(112, "ColorHex", connection.ConnectionColorHex);
											rowContent.CloseComponent();
											rowContent.AddMarkupContent(113, " ");
											rowContent.OpenElement(114, "span");
											rowContent.AddContent(115, connection.Name);
											rowContent.CloseElement();
										}));
										itemContent.CloseComponent();
									}));
									connectionItems.CloseComponent();
								}
							}));
							stackContent.CloseComponent();

							stackContent.OpenComponent<MudSelect<string>>(117);
							stackContent.AddComponentParameter(118, "Label", "Database");
							stackContent.AddComponentParameter(119, "Value", DatabaseName);
							stackContent.AddComponentParameter(120, "ValueChanged", EventCallback.Factory.Create<string>(this, DatabaseChanged));
							stackContent.AddComponentParameter(121, "FullWidth", false);
							stackContent.AddComponentParameter(122, "Strict", true);
							stackContent.AddComponentParameter(123, "Margin", Margin.Dense);
							stackContent.AddComponentParameter(124, "Variant", Variant.Text);
							stackContent.AddComponentParameter(125, "Immediate", true);
							stackContent.AddAttribute(126, "ChildContent", (RenderFragment)(databaseItems =>
							{
								// Database options come from GetDatabases, so databases without an
								// enabled container are not listed.
								foreach (var db in GetDatabases().OrderBy(x => x.Name))
								{
									databaseItems.OpenComponent<MudSelectItem<string>>(127);
									databaseItems.AddComponentParameter(128, "Value", db.Name);
									databaseItems.AddAttribute(129, "ChildContent", (RenderFragment)(itemContent =>
									{
										itemContent.AddContent(130, db.Name);
									}));
									databaseItems.CloseComponent();
								}
							}));
							stackContent.CloseComponent();

							stackContent.OpenComponent<MudSelect<string>>(132);
							stackContent.AddComponentParameter(133, "Label", "Container");
							stackContent.AddComponentParameter(134, "Value", ContainerName);
							stackContent.AddComponentParameter(135, "ValueChanged", EventCallback.Factory.Create<string>(this, ContainerChanged));
							stackContent.AddComponentParameter(136, "FullWidth", false);
							stackContent.AddComponentParameter(137, "Strict", true);
							stackContent.AddComponentParameter(138, "Variant", Variant.Text);
							stackContent.AddComponentParameter(139, "Immediate", true);
							stackContent.AddAttribute(140, "ChildContent", (RenderFragment)(containerItems =>
							{
								// Container options list enabled containers of the bound database;
								// each item shows a filled "Schema" or outlined "No Schema" chip
								// when the user may view schemas.
								foreach (var container in GetContainers().OrderBy(x => x.Name))
								{
									containerItems.OpenComponent<MudSelectItem<string>>(141);
									containerItems.AddComponentParameter(142, "Value", container.Name);
									containerItems.AddAttribute(143, "ChildContent", (RenderFragment)(itemContent =>
									{
										itemContent.OpenComponent<MudStack>(144);
										itemContent.AddComponentParameter(145, "Row", true);
										itemContent.AddComponentParameter(146, "AlignItems", (AlignItems?)AlignItems.Center);
										itemContent.AddComponentParameter(147, "Justify", (Justify?)Justify.SpaceBetween);
										itemContent.AddComponentParameter(148, "Style", "width: 100%;");
										itemContent.AddAttribute(149, "ChildContent", (RenderFragment)(rowContent =>
										{
											rowContent.OpenElement(150, "span");
											rowContent.AddContent(151, container.Name);
											rowContent.CloseElement();

											if (HasContainerSchemaPermission)
											{
												rowContent.OpenComponent<MudChip<string>>(152);
												rowContent.AddComponentParameter(153, "Size", (Size?)Size.Small);
												rowContent.AddComponentParameter(154, "Style", "margin: 0; height: 20px;");
												rowContent.AddComponentParameter(155, "Color", (Color?)Color.Default);
												rowContent.AddComponentParameter(156, "Variant", (Variant?)(ContainerHasSchema(container.Name) ? Variant.Filled : Variant.Outlined));
												rowContent.AddAttribute(157, "ChildContent", (RenderFragment)(chipContent =>
												{
													chipContent.AddContent(158, ContainerHasSchema(container.Name) ? "Schema" : "No Schema");
												}));
												rowContent.CloseComponent();
											}
										}));
										itemContent.CloseComponent();
									}));
									containerItems.CloseComponent();
								}
							}));
							stackContent.CloseComponent();

							// The schema button label switches between viewing and generating
							// depending on whether the selected container already has a stored
							// schema.
							if (ShowSchemaButton)
							{
								stackContent.OpenElement(159, "div");
								stackContent.OpenComponent<MudButton>(160);
								stackContent.AddComponentParameter(161, "Variant", Variant.Outlined);
								stackContent.AddComponentParameter(162, "Color", Color.Default);
								stackContent.AddComponentParameter(163, "Size", Size.Small);
								stackContent.AddComponentParameter(164, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenGenerateSchemaFlyout));
								stackContent.AddAttribute(165, "ChildContent", (RenderFragment)(schemaButtonContent =>
								{
									schemaButtonContent.AddContent(166, SchemaButtonLabel);
								}));
								stackContent.CloseComponent();
								stackContent.CloseElement();
							}

							if (HasContainerSchemaPermission && ShowSchemaRecordTypeOptions)
							{
								stackContent.OpenComponent<MudSelect<string>>(167);
								stackContent.AddComponentParameter(168, "Label", "Schema Record Type (Optional)");
								stackContent.AddComponentParameter(169, "HelperText", "Select a schema to enhance query intellisense");
								stackContent.AddComponentParameter(170, "Value", SchemaRecordType);
								stackContent.AddComponentParameter(171, "ValueChanged", EventCallback.Factory.Create<string>(this, SchemaRecordTypeChangedInternal));
								stackContent.AddComponentParameter(172, "FullWidth", false);
								stackContent.AddComponentParameter(173, "Strict", true);
								stackContent.AddComponentParameter(174, "Margin", Margin.Dense);
								stackContent.AddComponentParameter(175, "Variant", Variant.Text);
								stackContent.AddComponentParameter(176, "Immediate", true);
								stackContent.AddComponentParameter(177, "Clearable", true);
								stackContent.AddAttribute(178, "ChildContent", (RenderFragment)(recordTypeItems =>
								{
									foreach (var recordType in GetSchemaRecordTypes())
									{
										recordTypeItems.OpenComponent<MudSelectItem<string>>(179);
										// Items store the discriminator value while displaying the
										// record type's display text.
										recordTypeItems.AddComponentParameter(180, "Value", recordType.DiscriminatorValue);
										recordTypeItems.AddAttribute(181, "ChildContent", (RenderFragment)(itemContent =>
										{
											itemContent.AddContent(182, recordType.RecordTypeDisplay);
										}));
										recordTypeItems.CloseComponent();
									}
								}));
								stackContent.CloseComponent();
							}
						}));
						drawerContent.CloseComponent();

						drawerContent.OpenElement(183, "div");
						drawerContent.AddAttribute(184, "class", "mt-4");
						drawerContent.OpenComponent<MudText>(185);
						drawerContent.AddComponentParameter(186, "Typo", Typo.h3);
						drawerContent.AddAttribute(187, "ChildContent", (RenderFragment)(quickSelectTitle =>
						{
							quickSelectTitle.AddContent(188, "Quick Select");
						}));
						drawerContent.CloseComponent();
						drawerContent.CloseElement();

						drawerContent.OpenComponent<MudPaper>(190);
						drawerContent.AddComponentParameter(191, "Width", "100%");
						drawerContent.AddAttribute(192, "ChildContent", (RenderFragment)(paperContent =>
						{
							paperContent.OpenComponent<MudList<string>>(193);
							paperContent.AddComponentParameter(194, "Dense", true);
							// A click on any list item goes through ConnectionSelected with that
							// item's pipe-joined value.
							paperContent.AddComponentParameter(195, "SelectedValueChanged", EventCallback.Factory.Create<string>(this, ConnectionSelected));
							paperContent.AddComponentParameter(196, "SelectedValue", SelectedListValue);
							paperContent.AddComponentParameter(197, "Style", "height: calc(100vh - 400px); overflow-y:auto;");
							paperContent.AddAttribute(198, "ChildContent", (RenderFragment)(listContent =>
							{
								// The last-used section appears only while the shared entry is
								// set; UpdateLastUsedConnection clears it when it no longer
								// resolves.
								if (LastSelectedConnectionId != null)
								{
									listContent.OpenComponent<MudListSubheader>(199);
									listContent.AddComponentParameter(200, "Style", "padding-top: 18px; padding-bottom: 5px");
									listContent.AddAttribute(201, "ChildContent", (RenderFragment)(subheaderContent =>
									{
										subheaderContent.AddMarkupContent(202, "Last Used Connections");
									}));
									listContent.CloseComponent();

									listContent.OpenComponent<MudListItem<string>>(204);
									listContent.AddComponentParameter(205, "Value", $"{LastSelectedConnectionId}|{LastSelectedDatabaseName}|{LastSelectedContainerName}");
									listContent.AddComponentParameter(206, "ChildContent", (RenderFragment)(itemContent =>
									{
										itemContent.OpenComponent<CosmosResourceHeader>(207);
										itemContent.AddComponentParameter(208, "AccountName", LastSelectedConnectionName);
										itemContent.AddComponentParameter(209, "DatabaseName", LastSelectedDatabaseName);
										itemContent.AddComponentParameter(210, "ContainerName", LastSelectedContainerName);
										itemContent.AddComponentParameter(211, "Typo", Typo.body2);
										itemContent.CloseComponent();
									}));
									listContent.CloseComponent();
								}

								listContent.OpenComponent<MudListSubheader>(212);
								listContent.AddComponentParameter(213, "Style", "padding-top: 18px; padding-bottom: 5px");
								listContent.AddAttribute(214, "ChildContent", (RenderFragment)(subheaderContent =>
								{
									subheaderContent.AddMarkupContent(215, "All Connections");
								}));
								listContent.CloseComponent();

								// Lists every enabled container of every database of every
								// connection, sorted by connection, database and container name,
								// each with a value ConnectionSelected can parse.
								foreach (var connection in AppSettingsManager.UserSettings.Connections.OrderBy(x => x.Name))
								{
									foreach (var db in connection.Databases.OrderBy(x => x.Name))
									{
										foreach (var container in db.Containers.Where(x => x.Enabled).OrderBy(x => x.Name))
										{
											listContent.OpenComponent<MudListItem<string>>(216);
											listContent.AddComponentParameter(217, "Value", $"{connection.Id}|{db.Name}|{container.Name}");
											listContent.AddComponentParameter(218, "ChildContent", (RenderFragment)(itemContent =>
											{
												itemContent.OpenComponent<CosmosResourceHeader>(219);
												itemContent.AddComponentParameter(220, "AccountName", connection.Name);
												itemContent.AddComponentParameter(221, "DatabaseName", db.Name);
												itemContent.AddComponentParameter(222, "ContainerName", container.Name);
												itemContent.AddComponentParameter(223, "Typo", Typo.body2);
												itemContent.CloseComponent();
											}));
											listContent.CloseComponent();
										}
									}
								}
							}));
							paperContent.CloseComponent();
						}));
						drawerContent.CloseComponent();
					}
					drawerContent.CloseElement();

					drawerContent.OpenElement(225, "div");
					drawerContent.AddAttribute(226, "class", "mt-2");
					drawerContent.OpenComponent<MudStack>(227);
					drawerContent.AddComponentParameter(228, "Row", true);
					drawerContent.AddComponentParameter(229, "Spacing", 4);
					drawerContent.AddAttribute(230, "ChildContent", (RenderFragment)(footerContent =>
					{
						footerContent.OpenComponent<MudButton>(231);
						// Only closes the drawer; _loaded is left as it is here.
						footerContent.AddComponentParameter(232, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _showSelector = false; }));
						footerContent.AddComponentParameter(233, "Variant", Variant.Filled);
						footerContent.AddComponentParameter(234, "Color", Color.Secondary);
						footerContent.AddAttribute(235, "ChildContent", (RenderFragment)(closeContent =>
						{
							closeContent.AddContent(236, "Close");
						}));
						footerContent.CloseComponent();
					}));
					drawerContent.CloseComponent();
					drawerContent.CloseElement();

					drawerContent.CloseElement();
				}));
				builder.CloseComponent();
			}

			// Rendered regardless of _loaded so the flyout can open from the drawer's schema
			// button; it receives the bound names and the resolved connection.
			builder.OpenComponent<ContainerSchemaFlyout>(237);
			builder.AddComponentParameter(238, "Connection", SelectedConnection);
			builder.AddComponentParameter(239, "DatabaseName", DatabaseName);
			builder.AddComponentParameter(240, "ContainerName", ContainerName);
			builder.AddComponentParameter(241, "IsOpen", _showContainerSchemaFlyout);
			// Lets the flyout close itself by writing its open state back into the local flag.
			builder.AddComponentParameter(242, "IsOpenChanged", EventCallback.Factory.Create<bool>(this, value => { _showContainerSchemaFlyout = value; }));
			builder.CloseComponent();
		}
	}
}
