/*
 * Runs a Blazor page for bulk transfers by switching _mode between List, Details, Preview and
 * Transfer views while editing a copy of one saved bulk transfer setting. Validation checks the
 * form, saves, checks the settings, asks the shared transfer service to validate the source and
 * destination data managers, and then loads a preview from the source. Execution hands the work to
 * the shared service without awaiting it, and its progress and completion events, subscribed on
 * init and removed on dispose, make the page re-render. The last opened id is kept on AppService,
 * so a later visit reopens the right view.
 */
using PriveRex.Managers;
using PriveRex.Models;
using PriveRex.Shared.Controls;
using PriveRex.Utilities;
using Microsoft.ApplicationInsights;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using MudBlazor;

namespace PriveRex.Pages;

[Route("/bulktransfer")]
public partial class BulkTransfer : ComponentBase, IAsyncDisposable
{
	/// <summary>
	/// The current view: the code sets only "List", "Details", "Preview" or "Transfer".
	/// </summary>
	private string _mode = "List";
	/// <summary>
	/// A working copy made by LoadDetailsView, so edits reach stored settings only through
	/// SaveSettings; null while in List mode.
	/// </summary>
	private AppSettingBulkTransfer _settings = null;
	private MudForm _form;
	/// <summary>
	/// Read right after _form.Validate() in ValidateThenPreview to decide whether validation goes
	/// on.
	/// </summary>
	private bool _editFormValid;
	private string _errorMessage;
	[Inject]
	private AccountManager AccountManager { get; set; } = null;
	[Inject]
	private ILogger<BulkTransfer> Logger { get; set; } = null;
	[Inject]
	private TelemetryClient TelemetryClient { get; set; } = null;
	[Inject]
	private AppService AppService { get; set; } = null;
	[Inject]
	private DataManagerFactory DataManagerFactory { get; set; } = null;
	[Inject]
	private AppSettingsManager AppSettingsManager { get; set; } = null;

	/// <summary>
	/// Editors holding the SELECT and FROM query text; SaveSettings reads both into _settings, so
	/// they must be attached before any save.
	/// </summary>
	private CodeEditor _codeEditor_select;
	private CodeEditor _codeEditor_from;
	/// <summary>
	/// Source rows shown in Preview; cleared before each refresh so stale rows never show after a
	/// failed load.
	/// </summary>
	private QueryResultModel _previewResults;

	/// <summary>
	/// A remembered transfer opens the Transfer view if the service is still running, otherwise its
	/// details; with none remembered the list shows.
	/// </summary>
	protected override async Task OnInitializedAsync()
	{
		// These handlers are removed in DisposeAsync; without that the service would keep calling
		// StateHasChanged on a disposed component.
		AppService.BulkDataTransferService.ExecutionProgress += ExecutionProgressCallback;
		AppService.BulkDataTransferService.ExecutionComplete += ExecutionCompleteCallback;

		if (AppService.BulkTransferLastOpened.HasValue)
		{
			if (AppService.BulkDataTransferService.IsRunning)
			{
				await LoadExecute();
			}
			else
			{
				LoadDetailsView(AppService.BulkTransferLastOpened.Value);
			}
		}
		else
		{
			LoadListView();
		}
	}

	public async ValueTask DisposeAsync()
	{
		// Unsubscribes only when the service is reachable and the handler list is not null.
		if (AppService?.BulkDataTransferService?.ExecutionProgress != null)
			AppService.BulkDataTransferService.ExecutionProgress -= ExecutionProgressCallback;
		if (AppService?.BulkDataTransferService?.ExecutionComplete != null)
			AppService.BulkDataTransferService.ExecutionComplete -= ExecutionCompleteCallback;
	}

	private void LoadListView()
	{
		_settings = null;
		_errorMessage = null;
		_mode = "List";
	}

	private void CreateBulkTransfer()
	{
		// Saved at once, so LoadDetailsView can find the new entry by its id.
		var bulkTransfer = new AppSettingBulkTransfer("New Bulk Transfer");
		AppSettingsManager.UserSettings.BulkTransfers.Add(bulkTransfer);
		AppSettingsManager.SaveSettings();
		LoadDetailsView(bulkTransfer.Id);
		TelemetryClient.TrackEvent("Bulk Transfer Created");
	}

	private async Task DeleteBulkTransfer(Guid id)
	{
		// Nothing is removed or saved unless the user confirms.
		if (!await AppService.ShowDeleteConfirmationDialog("Are you sure you want to delete this item?")) return;
		AppSettingsManager.UserSettings.BulkTransfers.RemoveAll(x => x.Id == id);
		// Clearing the remembered id keeps the next page load from trying to open the deleted
		// entry.
		if (AppService.BulkTransferLastOpened == id) AppService.BulkTransferLastOpened = null;
		AppSettingsManager.SaveSettings();
	}

	private void LoadDetailsView(Guid id)
	{
		AppService.BulkTransferLastOpened = id;
		_errorMessage = null;
		_mode = "Details";
		_settings = AppSettingsManager.UserSettings.BulkTransfers.FirstOrDefault(x => x.Id == id).Copy();
	}

	/// <summary>
	/// Returns to Details without reloading _settings, so the working copy and any error message
	/// stay.
	/// </summary>
	public void LoadStart()
	{
		_mode = "Details";
	}

	public async Task SaveBulkTransfer()
	{
		await SaveSettings();
		AppService.ShowSuccessMessage("Bulk Transfer Saved");
		TelemetryClient.TrackEvent("Bulk Transfer Saved");
	}

	/// <summary>
	/// Order matters: editor text goes into the copy, the copy is loaded into the stored entry,
	/// then settings are persisted. If the stored entry is gone, nothing is loaded but settings are
	/// still saved.
	/// </summary>
	private async Task SaveSettings()
	{
		if (_settings == null) return;
		_settings.QueryFrom = await _codeEditor_from.GetEditorValue();
		_settings.QuerySelect = await _codeEditor_select.GetEditorValue();
		var settings = AppSettingsManager.UserSettings.BulkTransfers.FirstOrDefault(x => x.Id == _settings.Id);
		settings?.Load(_settings);
		AppSettingsManager.SaveSettings();
	}

	private async Task ValidateThenPreview()
	{
		// Clears the service's earlier result so Success and Message below reflect only this
		// validation.
		AppService.BulkDataTransferService.Reset();

		var isValid = false;
		_errorMessage = null;

		await _form.Validate();

		if (!_editFormValid)
		{
			_errorMessage = "Please fix the errors on the form before validating.";
			return;
		}

		// Settings are persisted before the settings check, so an invalid setup is still saved.
		await SaveSettings();

		var valid = _settings.IsValid();
		if (!valid.Item1)
		{
			_errorMessage = valid.Item2;
			return;
		}

		TelemetryClient.TrackEvent("Bulk Transfer Validated");
		var start = DateTime.UtcNow;
		try
		{
			var sourceConnection = AppSettingsManager.UserSettings.Connections.FirstOrDefault(x => x.Id == _settings.SourceConnectionId);
			var sourceDm = await DataManagerFactory.GetDataManager(sourceConnection);
			var destinationConnection = AppSettingsManager.UserSettings.Connections.FirstOrDefault(x => x.Id == _settings.DestinationConnectionId);
			var destinationDm = await DataManagerFactory.GetDataManager(destinationConnection);

			// The outcome is read from the service's Success and Message, not from a return value.
			await AppService.BulkDataTransferService.IsValidBulkTransfer(sourceDm, destinationDm, _settings);
			if (AppService.BulkDataTransferService.Success)
			{
				isValid = true;
			}
		}
		catch (AuthenticationException wae)
		{
			_errorMessage = wae.Message;
		}
		catch (Microsoft.Azure.Cosmos.CosmosException ce)
		{
			var (message, _, _) = ExceptionUtilities.GetErrorDetails(ce);
			_errorMessage = $"Bulk transfer validation failed:  {message}";
		}
		catch (Exception ex)
		{
			Logger.LogError(ex, "Bulk Transfer - Failed to validate");
			_errorMessage = "Bulk transfer validation failed.  Please check your source connection, destination connection, query and try again.";
		}

		if (isValid)
		{
			_errorMessage = null;
			await LoadPreviewData();
		}
		else
		{
			// The service's message is shown only when no exception message was set above.
			_errorMessage ??= AppService.BulkDataTransferService.Message;
		}


	}

	/// <summary>
	/// With refreshData false, as from ExecuteBack, the view returns to Preview with the rows
	/// already loaded. Any failure sends the user back to Details with a message.
	/// </summary>
	private async Task LoadPreviewData(bool refreshData = true)
	{
		if (refreshData) _previewResults = null;
		_mode = "Preview";
		if (refreshData)
		{
			TelemetryClient.TrackEvent("Bulk Transfer Data Previewed");
			try
			{

				var connection = AppSettingsManager.UserSettings.Connections.FirstOrDefault(x => x.Id == _settings.SourceConnectionId);
				var dm = await DataManagerFactory.GetDataManager(connection);
				_previewResults = await dm.GetQueryResult(_settings.SourceDatabase, _settings.SourceContainer, _settings.FullQuery, 100, false);
			}
			catch (AuthenticationException wae)
			{
				_errorMessage = wae.Message;
				LoadStart();
			}
			catch (Microsoft.Azure.Cosmos.CosmosException ce)
			{
				var (message, _, _) = ExceptionUtilities.GetErrorDetails(ce);
				_errorMessage = $"Failed to preview data to transfer:  {message}";
				LoadStart();
			}
			catch (Exception ex)
			{
				Logger.LogError(ex, "Bulk Transfer - Failed to preview data");
				_errorMessage = "Failed to preview data to transfer.  Please check your source connection, query, and try again.";
				LoadStart();
			}
		}
	}

	public async Task LoadExecute()
	{
		_mode = "Transfer";
	}

	/// <summary>
	/// After a run has executed, Back goes to Details; before that, it goes to Preview with the
	/// cached rows.
	/// </summary>
	public async Task ExecuteBack()
	{
		if (AppService.BulkDataTransferService.HasExecuted) LoadStart();
		else await LoadPreviewData(false);
	}

	private async Task Execute()
	{
		_errorMessage = null;
		try
		{
			var sourceConnection = AppSettingsManager.UserSettings.Connections.FirstOrDefault(x => x.Id == _settings.SourceConnectionId);
			var sourceDm = await DataManagerFactory.GetDataManager(sourceConnection);
			var destinationConnection = AppSettingsManager.UserSettings.Connections.FirstOrDefault(x => x.Id == _settings.DestinationConnectionId);
			var destinationDm = await DataManagerFactory.GetDataManager(destinationConnection);
			// Not awaited: the service runs the transfer on its own and reports through
			// ExecutionProgress and ExecutionComplete.
			AppService.BulkDataTransferService.StartBulkTransfer(sourceDm, destinationDm, _settings);
			TelemetryClient.TrackEvent("Bulk Transfer Started");
		}
		catch (AuthenticationException wae)
		{
			_errorMessage = wae.Message;
		}
		catch (Microsoft.Azure.Cosmos.CosmosException ce)
		{
			var (message, _, _) = ExceptionUtilities.GetErrorDetails(ce);
			_errorMessage = message;
		}
		catch (Exception ex)
		{
			Logger.LogError(ex, "Bulk Transfer - Failed to execute transfer");
			_errorMessage = AppService.BulkDataTransferService.Message;
		}

		// A non-blank failure message from the service overrides any exception message set above.
		if (!AppService.BulkDataTransferService.Success && !string.IsNullOrWhiteSpace(AppService.BulkDataTransferService.Message))
		{
			_errorMessage = AppService.BulkDataTransferService.Message;
		}

		StateHasChanged();
	}

	/// <summary>
	/// Events may fire off the render thread, so InvokeAsync runs StateHasChanged on the
	/// component's dispatcher.
	/// </summary>
	private void ExecutionProgressCallback()
	{
		InvokeAsync(() =>
		{
			StateHasChanged();
		});
	}

	/// <summary>
	/// Both arguments are ignored; completion only triggers a re-render.
	/// </summary>
	private void ExecutionCompleteCallback(string bulkUpdateType, BulkDataService bulkDataService)
	{
		InvokeAsync(() =>
		{
			StateHasChanged();
		});
	}
}
