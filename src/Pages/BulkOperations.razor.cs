/*
 * Manages saved bulk Create, Update and Delete operations against a document database, moving
 * between the List, Details, Preview and Execute modes held in _mode. Each operation is edited as
 * a copy of its entry in the user settings, and SaveSettings pulls editor text into that copy and
 * loads it back into the stored entry before persisting. Validation and execution both check
 * permission, the form and the settings, then hand a data manager and the copy to the shared bulk
 * updater service on AppService. The page re-renders on that service's progress and completion
 * events, and the service's running and executed flags decide which view reopens on return.
 */
using PriveRex.Managers;
using PriveRex.Models;
using PriveRex.Models.Utilities;
using PriveRex.Shared.Controls;
using PriveRex.Utilities;
using Microsoft.ApplicationInsights;
using Microsoft.AspNetCore.Components;
using Microsoft.Azure.Cosmos;
using Microsoft.Extensions.Logging;
using MudBlazor;

namespace PriveRex.Pages;

[Route("/bulkoperations")]
public partial class BulkOperations : ComponentBase, IAsyncDisposable
{
    [Inject] private AccountManager AccountManager { get; set; } = null!;
    [Inject] private ILogger<BulkOperations> Logger { get; set; } = null!;
    [Inject] private TelemetryClient TelemetryClient { get; set; } = null!;
    [Inject] private AppService AppService { get; set; } = null!;
    [Inject] private DataManagerFactory DataManagerFactory { get; set; } = null!;
    [Inject] private AppSettingsManager AppSettingsManager { get; set; } = null!;

    /// <summary>
    /// Working copy of the selected operation, null in List mode; edits stay here until
    /// SaveSettings loads them into the stored entry.
    /// </summary>
    private AppSettingBulkOperation? _settings;
    private MudForm? _form;
    private bool _editFormValid;
    private string? _errorMessage;
    /// <summary>
    /// One of "List", "Details", "Preview" or "Execute"; GetPageTitle compares ordinally, so the
    /// spelling must match exactly.
    /// </summary>
    private string _mode = "List";
    /// <summary>
    /// Editor references are dereferenced with ! by type: the create editor for Create, the from
    /// editor for Update and Delete, and the select editor only for Update.
    /// </summary>
    private CodeEditor? _codeEditor_select;
    private CodeEditor? _codeEditor_from;
    private CodeEditor? _codeEditor_create;
    private CodeEditor? _codeEditor_preview;
    private string _previewJsonContent = string.Empty;
    private QueryResultModel? _previewResults;

    protected override async Task OnInitializedAsync()
    {
        // The service outlives the page, so subscribing here lets a running operation keep this
        // page's progress display current.
        AppService.BulkDataUpdaterService.ExecutionProgress += ExecutionProgressCallback;
        AppService.BulkDataUpdaterService.ExecutionComplete += ExecutionCompleteCallback;

        if (AppService.BulkOperationLastOpened != null)
        {
            // A running or finished operation reopens in Execute so its progress or result stays
            // visible after navigating away and back.
            if (AppService.BulkDataUpdaterService.IsRunning || AppService.BulkDataUpdaterService.HasExecuted)
                LoadExecute(AppService.BulkOperationLastOpened.Value);
            else
                LoadDetailsView(AppService.BulkOperationLastOpened.Value);
        }
        else
        {
            LoadListView();
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Removing the handlers stops the longer-lived service from calling StateHasChanged on a
        // disposed component.
        if (AppService?.BulkDataUpdaterService?.ExecutionProgress != null)
            AppService.BulkDataUpdaterService.ExecutionProgress -= ExecutionProgressCallback;

        if (AppService?.BulkDataUpdaterService?.ExecutionComplete != null)
            AppService.BulkDataUpdaterService.ExecutionComplete -= ExecutionCompleteCallback;
    }

    private void LoadListView()
    {
        // Clearing the last-opened id makes the next visit start at the list instead of restoring
        // a details view.
        AppService.BulkOperationLastOpened = null;
        _errorMessage = null;
        _settings = null;
        _previewJsonContent = string.Empty;
        _mode = "List";
    }

    private async Task CreateBulkOperation(BulkOperationType operationType)
    {
        // The default name carries the type, for example "New Bulk Delete".
        var newItem = new AppSettingBulkOperation($"New Bulk {operationType}", operationType);

        AppSettingsManager.UserSettings.BulkOperations.Add(newItem);
        // Saved before LoadDetailsView, which looks the new Id up with First and would throw if it
        // were absent.
        AppSettingsManager.SaveSettings();

        LoadDetailsView(newItem.Id);
        TelemetryClient.TrackEvent($"Bulk {operationType} Created");

        // A new Delete has no connection yet, so this normally sets the select to "c.id".
        if (operationType == BulkOperationType.Delete)
            await SetDeleteSelectQuery();
    }

    /// <summary>
    /// Builds the Delete projection as id plus every partition key other than id, compared
    /// case-insensitively so id is not listed twice. Example: keys ["tenantId", "id"] give
    /// "c.id,c.tenantId".
    /// </summary>
    private async Task SetDeleteSelectQuery()
    {
        if (_settings == null || _settings.BulkOperationType != BulkOperationType.Delete)
            return;

        // Without connection, database and container the partition keys cannot be looked up, so
        // only the id is selected.
        if (!_settings.ConnectionId.HasValue || string.IsNullOrWhiteSpace(_settings.Database) || string.IsNullOrWhiteSpace(_settings.Container))
        {
            _settings.QuerySelect = "c.id";
            return;
        }

        try
        {
            var connection = AppSettingsManager.UserSettings.Connections.FirstOrDefault(x => x.Id == _settings.ConnectionId);
            if (connection == null)
            {
                _settings.QuerySelect = "c.id";
                return;
            }

            var dm = await DataManagerFactory.GetDataManager(connection);
            var info = await dm.GetConnectionInfo();
            var container = info?.GetContainer(_settings.Database, _settings.Container);
            // Missing connection info or container yields no keys, leaving just "c.id".
            var partitionKeys = container?.PartitionKeys ?? [];
            var selectColumns = new List<string> { "c.id" };
            foreach (var pk in partitionKeys.Where(x => !string.Equals(x, "id", StringComparison.OrdinalIgnoreCase)))
            {
                selectColumns.Add($"c.{pk}");
            }

            _settings.QuerySelect = string.Join(",", selectColumns);
        }
        catch (Exception ex)
        {
            // Any lookup failure is logged and falls back to "c.id" so saving is not blocked.
            Logger.LogError(ex, "Bulk Operations - Failed setting delete select query");
            _settings.QuerySelect = "c.id";
        }
    }

    private async Task DeleteBulkOperation(Guid id)
    {
        var proceed = await AppService.ShowDeleteConfirmationDialog("Are you sure you want to delete this item?");
        if (!proceed)
            return;

        // Removes every stored entry with this Id; the working copy in _settings is not touched.
        AppSettingsManager.UserSettings.BulkOperations.RemoveAll(x => x.Id == id);
        AppSettingsManager.SaveSettings();
    }

    private void LoadDetailsView(Guid id)
    {
        AppService.BulkOperationLastOpened = id;
        _errorMessage = null;
        _mode = "Details";
        // First throws when no entry has this Id; Copy keeps edits out of the stored settings
        // until SaveSettings.
        _settings = AppSettingsManager.UserSettings.BulkOperations.First(x => x.Id == AppService.BulkOperationLastOpened).Copy();
    }

    /// <summary>
    /// Resetting the service clears its executed state, which is what re-enables Start in
    /// GetStartDisabled.
    /// </summary>
    public void LoadStart()
    {
        _mode = "Details";
        _previewJsonContent = string.Empty;
        AppService.BulkDataUpdaterService.Reset();
    }

    private async Task SaveBulkOperation()
    {
        await SaveSettings();
        // With _settings null, GetTypeDisplay falls back to "Update" in the message.
        AppService.ShowSuccessMessage("Bulk " + GetTypeDisplay(_settings?.BulkOperationType) + " Saved");
        TelemetryClient.TrackEvent("Bulk " + GetTypeDisplay(_settings?.BulkOperationType) + " Saved");
    }

    private async Task ExportBulkOperation()
    {
        if (_settings == null)
            return;

        var proceed = await AppService.ShowConfirmationDialog(
            "Export Bulk Operation",
            "Warning: Exporting will save plain text information from this bulk operation into a file. Are you sure you want to continue?",
            "Cancel",
            "Export");

        if (!proceed)
            return;

        // Saving first makes the export include editor text that has not been saved yet.
        await SaveSettings();

        var data = _settings.Export();
        var typeSlug = GetTypeDisplay(_settings.BulkOperationType).ToLower();
        // Example: a Delete named "My Job" becomes "bulk-delete-my-job.json" when CleanFileName
        // leaves the name as is.
        var filename = $"bulk-{typeSlug}-{_settings.Name.CleanFileName().Replace(" ", "-").ToLower()}.json";

        await AppService.SaveFileAsync(filename, data);
        TelemetryClient.TrackEvent("Bulk " + GetTypeDisplay(_settings.BulkOperationType) + " Exported");
        AppService.ShowSuccessMessage("Bulk Operation Exported");
    }

    private async Task ImportBulkOperation(bool importIntoNew)
    {
        // Only overwriting the current operation asks for confirmation; importing into a new entry
        // does not.
        if (!importIntoNew && !await AppService.ShowConfirmationDialog("Bulk Operation Import", "This will overwrite the current bulk operation settings, do you want to proceed?", "Cancel", "Yes"))
        {
            return;
        }

        var data = await AppService.GetFile("json");
        if (data == null)
            return;

        // The new entry starts as an Update and becomes _settings, so the import below targets it;
        // its imported values stay in the copy until the next save.
        if (importIntoNew)
            await CreateBulkOperation(BulkOperationType.Update);

        if (_settings == null)
            return;

        var wasImported = _settings.Import(data);
        if (wasImported)
        {
            TelemetryClient.TrackEvent("Bulk " + GetTypeDisplay(_settings.BulkOperationType) + " Imported");
            AppService.ShowSuccessMessage("Bulk Operation Imported");
            StateHasChanged();
            // Editors are refreshed only when overwriting the open operation, choosing those that
            // match its type: create for Create, select and from for Update, from alone for
            // Delete.
            if (!importIntoNew)
            {
                if (_settings.BulkOperationType == BulkOperationType.Create)
                {
                    await _codeEditor_create!.RefreshContent();
                }
                else
                {
                    if (_settings.BulkOperationType == BulkOperationType.Update)
                    {
                        await _codeEditor_select!.RefreshContent();
                    }

                    await _codeEditor_from!.RefreshContent();
                }
            }
        }
        else
        {
            AppService.ShowErrorMessage("There Was An Error Importing The Bulk Operation - The File is Not Valid");
        }
    }

    /// <summary>
    /// Pulls the type's editor text into the copy, then copies it onto the stored entry and
    /// persists all user settings.
    /// </summary>
    private async Task SaveSettings()
    {
        if (_settings == null)
            return;

        if (_settings.BulkOperationType == BulkOperationType.Create)
        {
            _settings.JsonTemplate = await _codeEditor_create!.GetEditorValue();
        }
        else
        {
            _settings.QueryFrom = await _codeEditor_from!.GetEditorValue();

            if (_settings.BulkOperationType == BulkOperationType.Update)
            {
                _settings.QuerySelect = await _codeEditor_select!.GetEditorValue();
            }
            else
            {
                // The Delete projection is not user-edited; it is rebuilt from the partition keys
                // on every save.
                await SetDeleteSelectQuery();
            }
        }

        var settings = AppSettingsManager.UserSettings.BulkOperations.FirstOrDefault(x => x.Id == _settings.Id);
        // If the stored entry no longer exists, nothing is updated but settings are still saved.
        settings?.Load(_settings);
        AppSettingsManager.SaveSettings();
    }

    private async Task ValidateThenPreview()
    {
        // Resetting clears the previous run's Success and Message, so the fallback message at the
        // end reflects this validation only.
        AppService.BulkDataUpdaterService.Reset();

        var isValid = false;
        _errorMessage = null;

        // Permission is checked before the form, so a restricted user sees only this message.
        if (IsRestrictedTypeWithoutPermission())
        {
            _errorMessage = "This feature requires PriveRex Pro.";
            return;
        }

        // _editFormValid is read right after Validate, so it must reflect this validation pass.
        await _form!.Validate();
        if (!_editFormValid)
        {
            _errorMessage = $"Please fix the errors on the form before validating.";
            return;
        }

        // Saving before IsValid makes the checks run on the current editor text.
        await SaveSettings();

        (var isSettingsValid, var settingsError) = _settings!.IsValid();
        if (!isSettingsValid)
        {
            _errorMessage = settingsError;
            return;
        }

        TelemetryClient.TrackEvent("Bulk " + GetTypeDisplay(_settings?.BulkOperationType) + " Validated");

        try
        {
            var connection = AppSettingsManager.UserSettings.Connections.FirstOrDefault(x => x.Id == _settings.ConnectionId);
            var dm = await DataManagerFactory.GetDataManager(connection);

            await AppService.BulkDataUpdaterService.IsValidBulkOperation(dm, _settings);
            if (AppService.BulkDataUpdaterService.Success)
                isValid = true;

        }
        catch (AuthenticationException wae)
        {
            _errorMessage = wae.Message;
        }
        catch (CosmosException ce)
        {
            (var msg, var _, var _) = ce.GetErrorDetails();
            _errorMessage = "Bulk operation validation failed: " + msg;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Bulk Operations - Failed to validate");
            _errorMessage = "Bulk operation validation failed. Please check your connection and configuration and try again.";
        }

        // isValid is set only when the service reports Success and no exception was caught; a
        // caught error's text is kept over the service's message.
        if (isValid)
        {
            _errorMessage = null;
            await LoadPreviewData();
        }
        else
        {
            // A caught exception's message wins; otherwise the service's own message explains the
            // failure.
            _errorMessage ??= AppService.BulkDataUpdaterService.Message;
        }
    }

    /// <summary>
    /// With refreshData false the cached preview is shown again without touching the data store, as
    /// ExecuteBack does.
    /// </summary>
    private async Task LoadPreviewData(bool refreshData = true)
    {
        if (refreshData)
        {
            _previewResults = null;
            _previewJsonContent = string.Empty;
        }

        _mode = "Preview";

        if (refreshData)
        {
            TelemetryClient.TrackEvent("Bulk " + GetTypeDisplay(_settings?.BulkOperationType) + " Data Previewed");

            try
            {
                if (_settings?.BulkOperationType == BulkOperationType.Create)
                {
                    var tags = SmartTagHelper.GetSmartTags(_settings.JsonTemplate ?? "");
                    // Create previews the template with its tags filled for index 0, without any
                    // data store call.
                    _previewJsonContent = SmartTagHelper.PopulateSmartTags(_settings.JsonTemplate ?? "", tags, 0);
                }
                else
                {
                    var connection = AppSettingsManager.UserSettings.Connections.FirstOrDefault(x => x.Id == _settings.ConnectionId);
                    var dm = await DataManagerFactory.GetDataManager(connection);

                    // The preview is capped at 100 results; database and container are passed with
                    // ! since this runs after settings validation in ValidateThenPreview.
                    _previewResults = await dm.GetQueryResult(_settings.Database!, _settings.Container!, _settings.FullQuery, 100);
                }
            }
            catch (AuthenticationException wae)
            {
                _errorMessage = wae.Message;
                // On any failure the page returns to Details and resets the service, while the
                // error text set here stays shown.
                LoadStart();
                return;
            }
            catch (CosmosException ce)
            {
                (var msg, var _, var _) = ce.GetErrorDetails();
                _errorMessage = "Failed to preview data: " + msg;
                LoadStart();
                return;
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Bulk Operations - Failed to preview data");
                _errorMessage = "Failed to preview bulk operation data. Please check your connection and try again.";
                LoadStart();
                return;
            }
        }
    }

    /// <summary>
    /// After a run, going back resets to Details; before a run it returns to the cached preview.
    /// </summary>
    public async Task ExecuteBack()
    {
        if (AppService.BulkDataUpdaterService.HasExecuted)
            LoadStart();
        else
            await LoadPreviewData(false);
    }

    private void LoadExecute(Guid id)
    {
        _mode = "Execute";
        // FirstOrDefault leaves _settings null for an unknown Id instead of throwing as
        // LoadDetailsView would.
        _settings = AppSettingsManager.UserSettings.BulkOperations.FirstOrDefault(x => x.Id == id)?.Copy();
    }

    private async Task Execute()
    {
        _mode = "Execute";
        _errorMessage = null;

        try
        {
            if (IsRestrictedTypeWithoutPermission())
            {
                _errorMessage = "This feature requires PriveRex Pro.";
                return;
            }

            await _form!.Validate();

            if (!_editFormValid)
            {
                _errorMessage = $"Please fix the errors on the form before validating.";
                return;
            }

            await SaveSettings();

            (var isValid, var error) = _settings!.IsValid();
            if (!isValid)
            {
                _errorMessage = error;
                return;
            }

            // First throws if the connection was removed; the general handler below then shows the
            // service's message.
            var connection = AppSettingsManager.UserSettings.Connections.First(x => x.Id == _settings.ConnectionId);              
            var dm = await DataManagerFactory.GetDataManager(connection);

            // Progress during the run arrives through the subscribed events, which re-render the
            // page.
            await AppService.BulkDataUpdaterService.StartBulkOperation(dm, _settings);

            TelemetryClient.TrackEvent("Bulk " + GetTypeDisplay(_settings.BulkOperationType) + " Started");
        }
        catch (AuthenticationException wae)
        {
            _errorMessage = wae.Message;
        }
        catch (CosmosException ce)
        {
            (var msg, var _, var _) = ce.GetErrorDetails();
            _errorMessage = msg;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Bulk Operations - Failed to execute operation");
            _errorMessage = AppService.BulkDataUpdaterService.Message;
        }

        // A service failure with a message replaces any earlier error text, including one from a
        // caught exception.
        if (AppService.BulkDataUpdaterService.Success == false && !string.IsNullOrWhiteSpace(AppService.BulkDataUpdaterService.Message))
        {
            _errorMessage = AppService.BulkDataUpdaterService.Message;
        }

        StateHasChanged();
    }

    /// <summary>
    /// Service events may fire outside the renderer's synchronization context, so the re-render is
    /// marshalled through InvokeAsync.
    /// </summary>
    private void ExecutionProgressCallback()
    {
        InvokeAsync(() =>
        {
            StateHasChanged();
        });
    }

    private void ExecutionCompleteCallback(string bulkUpdateType, BulkDataService bulkDataService)
    {
        // Re-rendering on completion shows the final status and enables the back navigation that
        // depends on HasExecuted.
        InvokeAsync(() =>
        {
            StateHasChanged();
        });
    }

    private void AddOperation()
    {
        // Adds a default operation to the working copy; it is persisted on the next save.
        _settings!.Operations.Add(new());
    }

    private async Task DeleteOperation(AppSettingBulkUpdateOperation operation)
    {
        var proceed = await AppService.ShowDeleteConfirmationDialog("Are you sure you want to delete this item?");
        if (!proceed)
            return;

        // Removes the operation from the working copy only; the stored entry changes on the next
        // save.
        _settings!.Operations.Remove(operation);
    }

    private async Task InsertSmartTag(string smartTag)
    {
        // Blank tags are ignored, and tags go in only for Create, where the template editor
        // exists.
        if (!string.IsNullOrWhiteSpace(smartTag) &&
            _settings?.BulkOperationType == BulkOperationType.Create &&
            _codeEditor_create != null)
        {
            await _codeEditor_create.InsertAtCursor(smartTag);
        }
    }

    /// <summary>
    /// Create and Delete each need their own permission; Update and a null _settings are never
    /// restricted.
    /// </summary>
    private bool IsRestrictedTypeWithoutPermission()
    {
        if (_settings == null)
            return false;

        if (_settings.BulkOperationType == BulkOperationType.Create)
            return !AccountManager.HasPermission(Models.User.UserPermissions.CreateDocuments);
        else if (_settings.BulkOperationType == BulkOperationType.Delete)
            return !AccountManager.HasPermission(Models.User.UserPermissions.DeleteDocuments);

        return false;
    }

    private bool GetValidateDisabled()
    {
        // Validation stays disabled while an operation runs, but remains available after one
        // finishes.
        return AppService.BulkDataUpdaterService.IsRunning || IsRestrictedTypeWithoutPermission();
    }

    private bool GetStartDisabled()
    {
        // Start stays disabled after a run until LoadStart resets the service.
        return AppService.BulkDataUpdaterService.IsRunning == true || AppService.BulkDataUpdaterService.HasExecuted == true || IsRestrictedTypeWithoutPermission();
    }

    private string GetTypeDisplay(BulkOperationType? type)
    {
        // Any value other than Create or Delete, including null, displays as "Update".
        return type switch
        {
            BulkOperationType.Create => "Create",
            BulkOperationType.Delete => "Delete",
            _ => "Update"
        };
    }

    private string GetDetailsTitle()
    {
        return "Bulk " + GetTypeDisplay(_settings?.BulkOperationType);
    }

    private string GetPageTitle()
    {
        // Any other mode, including "List", gets the general page title.
        if (string.CompareOrdinal(_mode, "Details") == 0 || string.CompareOrdinal(_mode, "Preview") == 0 || string.CompareOrdinal(_mode, "Execute") == 0)
            return GetDetailsTitle();
        else
            return "Bulk Operations";
    }

    /// <summary>
    /// Labels the FROM editor; for Delete it shows the computed projection, for example "SELECT
    /// c.id,c.tenantId FROM".
    /// </summary>
    private string GetDeleteSelectFromLabel()
    {
        if (_settings?.BulkOperationType != BulkOperationType.Delete)
            return "FROM";

        if (string.IsNullOrWhiteSpace(_settings.QuerySelect))
            return "SELECT c.id FROM";

        return "SELECT " + _settings.QuerySelect + " FROM";
    }

    private string GetDetailsDescription()
    {
        if (_settings?.BulkOperationType == BulkOperationType.Create)
            return "Enter the JSON document template to create. Tags are supported as in the Create flow.";

        if (_settings?.BulkOperationType == BulkOperationType.Delete)
            return "Define a query filter for records to delete.";

        // Update is the fallback description for any type other than Create or Delete.
        return "Your query must return the id column, and it must filter to only the rows that need updating (and filter out the rows that have been updated).";
    }

    private string GetActionVerb()
    {
        // Uses the same mapping as GetTypeDisplay but reads the type from _settings directly.
        return _settings?.BulkOperationType switch
        {
            BulkOperationType.Create => "Create",
            BulkOperationType.Delete => "Delete",
            _ => "Update"
        };
    }
}
