/*
 * Backs a Blazor page that lists saved Cosmos DB connections, adds or edits them, and shows a
 * connection's databases and containers with index, throughput and schema dialogs. Add and edit
 * work on _addEditConnection, a working copy. A candidate connection string lands in
 * _tempConnectionString, typed in or fetched from Azure, and is probed through a data manager. The
 * result is merged into the copy's database and container lists by PopulateAccountDatabases, and
 * only then is the copy flagged valid for SaveConnection to write to user settings. Azure sign-in
 * runs as a chain (Entra account, then subscription, then Cosmos account), and each step clears
 * the state of the steps after it. The details view keeps _viewConnection and _viewConnectionInfo,
 * and RefreshConnectionInfo reloads them after a successful save or update.
 */
using PriveRex.Managers;
using PriveRex.Managers.Interfaces;
using PriveRex.Models;
using PriveRex.Models.User;
using PriveRex.Utilities;
using PriveRex.Utilities.LogUtilities;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Azure.Cosmos;
using Microsoft.Extensions.Logging;
using MudBlazor;
using MudBlazor.Charts;
using MudBlazor.Utilities;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using static PriveRex.Utilities.AzureUtilities;
using static PriveRex.Utilities.ExceptionUtilities;

namespace PriveRex.Pages
{
    public partial class Database
    {
        /// <summary>
        /// Fallback colour used whenever the stored colour is blank, missing, or its normalized hex
        /// comes out empty.
        /// </summary>
        const string DefaultConnectionColorHex = "#cccccc";

        [Inject]
        private IOperatingSystem OperatingSystem { get; set; } = null;
        [Inject]
        private ILogger<Database> Logger { get; set; } = null;
        [Inject]
        private AccountManager AccountManager { get; set; } = null;
        [Inject]
        private EntraAuthService EntraAuthService { get; set; } = null;

        [Inject] 
        private EventService EventService { get; set; } = null;
        [Inject]
        private AzureService AzureService { get; set; } = null;
        [Inject]
        private TelemetryClient TelemetryClient { get; set; } = null;
        [Inject]
        private AppService AppService { get; set; } = null;
        [Inject]
        private DataManagerFactory DataManagerFactory { get; set; } = null;
        [Inject]
        private AppSettingsManager AppSettingsManager { get; set; } = null;
        [Parameter]
        public Guid? Id { get; set; }

        /// <summary>
        /// Proxies the working copy's connection string. A real change clears validity and marks
        /// the string as changed, so the connection has to be validated again before SaveConnection
        /// will persist it.
        /// </summary>
        public string ConnectionString
        {
            get
            {
                return _addEditConnection.ConnectionString;
            }
            set
            {
                if (value != _addEditConnection.ConnectionString)
                {
                    _newConnectionValid = false;
                    _connectionStringChanged = true;
                    _addEditConnection.ConnectionString = value;
                }
                // Always copied, even when the value is unchanged, because Validate probes
                // _tempConnectionString rather than the working copy's field.
                _tempConnectionString = value;
            }
        }

        /// <summary>
        /// The getter falls back to the default colour when nothing is stored, and returns null if
        /// MudColor cannot parse the stored text. The setter normalizes to hex and keeps the stored
        /// hex and the text box in sync.
        /// </summary>
        private MudColor ConnectionColorValue
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_addEditConnection.ConnectionColorHex))
                {
                    return new MudColor(DefaultConnectionColorHex);
                }

                try
                {
                    return new MudColor(_addEditConnection.ConnectionColorHex);
                }
                catch
                {
                    return null;
                }
            }
            set
            {
                if (value is null)
                {
                    _addEditConnection.ConnectionColorHex = DefaultConnectionColorHex;
                    ConnectionColorText = DefaultConnectionColorHex;
                    return;
                }

                // Normalizes the picked colour to its hex form, so the stored value and the text
                // box share one format.
                var normalized = value.ToString(MudColorOutputFormats.Hex);
                if (string.IsNullOrWhiteSpace(normalized))
                {
                    _addEditConnection.ConnectionColorHex = DefaultConnectionColorHex;
                    ConnectionColorText = DefaultConnectionColorHex;
                }
                else
                {
                    _addEditConnection.ConnectionColorHex = normalized;
                    ConnectionColorText = normalized;
                }
            }
        }

        /// <summary>
        /// Text shown in the colour text box. It may hold half-typed, unparsable input, while
        /// ConnectionColorHex only ever receives parsed or default values.
        /// </summary>
        private string ConnectionColorText { get; set; }

        private void ConnectionColorChanged(MudColor value)
        {
            ConnectionColorValue = value;
            StateHasChanged();
        }

        /// <summary>
        /// The text box always keeps what was typed, but the stored hex changes only when the text
        /// is blank (reset to the default) or parses as a colour. Unparsable text leaves the
        /// previous hex in place.
        /// </summary>
        private void ConnectionColorTextChanged(string text)
        {
            ConnectionColorText = text;
            if (string.IsNullOrWhiteSpace(text))
            {
                _addEditConnection.ConnectionColorHex = DefaultConnectionColorHex;
                StateHasChanged();
                return;
            }

            if (MudColor.TryParse(text, out var color))
            {
                var normalized = color.ToString(MudColorOutputFormats.Hex);
                _addEditConnection.ConnectionColorHex = string.IsNullOrWhiteSpace(normalized)
                    ? DefaultConnectionColorHex
                    : normalized;
                StateHasChanged();
            }
        }

        /// <summary>
        /// Switches to list mode before clearing the loading flag, so the first render after
        /// loading shows the list.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await ViewConnections();
            _loading = false;
        }

        #region Management

        /// <summary>
        /// Either "List" or "Details". ViewConnections sets it to "List" and ViewConnection sets it
        /// to "Details".
        /// </summary>
        string _viewMode = "List";

        bool _loading = true;

        bool _showEditDatabase = false;

        /// <summary>
        /// "add" while the flyout form is live. LoadEditConnection blanks it briefly and sets it
        /// back once the copy is ready.
        /// </summary>
        string _mode = "add";

        /// <summary>
        /// Working copy bound to the flyout. For edits it is a Copy of the stored setting, so
        /// nothing stored changes until SaveConnection writes the fields back.
        /// </summary>
        AppSettingConnection _addEditConnection = new();

        private MudForm _editForm;
        private bool _editDatabaseFormIsValid;

        private AppSettingConnection _viewConnection = null;
        private DataManagerConnectionInfo _viewConnectionInfo = null;
        private DataManagerConnectionDatabase _selectedDatabaseInfo = null;
        private DataManagerConnectionContainer _selectedContainerInfo = null;
        private bool _loadingConnectionInfo = false;
        private bool _showIndexes = false;
        private bool _isSaving = false;
        private bool _showThroughput = false;
        private string _throughputError = null;
        private bool _showSchemaEdit = false;

        /// <summary>
        /// Together with _newConnectionValid, this tracks whether the current string still needs a
        /// probe: a change sets it to true, and a successful Validate sets it back to false.
        /// </summary>
        private bool _connectionStringChanged = false;
        private bool _newConnectionValid = false;
        private bool _showLoader = false;
        private string _connectionValidationError = null;
        private DataManagerConnectionInfo _newConnectionInfo = null;
        private bool _newConnectionSaving = false;

        private List<AzureSubscriptionResourceModel> _subscriptions;
        private List<AzureCosmosDbResourceModel> _cosmosAccounts;
        /// <summary>
        /// The string that Validate and CosmosAccountSelected actually probe. It comes from the
        /// ConnectionString setter or from Azure, and ResetAuth and SubscriptionSelected clear it.
        /// </summary>
        private string _tempConnectionString;

        private async Task ViewConnections()
        {
            _viewMode = "List";
        }

        /// <summary>
        /// Nothing is removed unless the user confirms. The setting is then removed from the live
        /// settings list by reference and the settings are saved at once.
        /// </summary>
        private async Task DeleteConnection(AppSettingConnection setting)
        {
            if (await AppService.ShowDeleteConfirmationDialog("Are you sure you want to delete this item?") == false) return;

            AppSettingsManager.UserSettings.Connections.Remove(setting);
            AppSettingsManager.SaveSettings();
        }

        /// <summary>
        /// Starts a blank connection with the default colour. It clears validation results and any
        /// fetched Azure lists from earlier use of the flyout.
        /// </summary>
        private void LoadAddConnection()
        {
            _mode = "add";
            _addEditConnection = new AppSettingConnection();
            _addEditConnection.ConnectionColorHex = DefaultConnectionColorHex;
            ConnectionColorText = DefaultConnectionColorHex;
            _addEditConnection.IsNew = true;
            _newConnectionValid = false;
            _connectionValidationError = null;
            _newConnectionInfo = null;
            _connectionStringChanged = true; // to get it to validate
            ResetAuth();
            _showEditDatabase = true;
        }

        /// <summary>
        /// The flyout opens first with the loader showing, then the copy is prepared and the Azure
        /// selections reloaded. An existing connection starts as valid and unchanged, because it
        /// was validated when it was first saved.
        /// </summary>
        private async Task LoadEditConnection(AppSettingConnection setting)
        {
            _mode = ""; //to refresh the flyout
            _showEditDatabase= true;
            StateHasChanged();
            _showLoader = true;
            try
            {
                // Edits go to a copy, so closing the flyout without saving leaves the stored
                // setting untouched.
                _addEditConnection = setting.Copy();
                if (string.IsNullOrWhiteSpace(_addEditConnection.ConnectionColorHex))
                {
                    _addEditConnection.ConnectionColorHex = DefaultConnectionColorHex;
                }
                ConnectionColorText = _addEditConnection.ConnectionColorHex;
                _addEditConnection.IsNew = false;
                _connectionValidationError = null;
                _newConnectionInfo = null;
                _newConnectionValid = true;
                _connectionStringChanged = false;
                // Assigns the current string to itself. The setter sees no change, so validity is
                // kept, but the assignment seeds _tempConnectionString for a later Validate.
                ConnectionString = _addEditConnection.ConnectionString;
                await SetAzureAuthSelections();
                _mode = "add";
            }
            finally
            {
                _showLoader = false;
            }
            StateHasChanged();
        }

        /// <summary>
        /// Any type change invalidates the connection. Emulator fills in a fixed emulator
        /// connection string and a default name, and every other type clears the string. A name is
        /// cleared only for new connections, so an edited connection keeps its name.
        /// </summary>
        private async Task ConnectionTypeChanged(AppSettingConnectionAuthType? type)
        {
            _newConnectionValid = false;
            _addEditConnection.AuthType = type;

            if (type == AppSettingConnectionAuthType.Emulator)
            {
                // Assigned through the property, so the change flags are raised and the string is
                // probed on the next Validate.
                ConnectionString = "AccountEndpoint=https://localhost:8081/;AccountKey=C2y6yDjf5/R+ob0N8A7Cgv30VRDJIWEHLM+4QDU5DE2nQ9nDuVTqobD4b8mGGyPMbIZnqyMsEcaGQy67XIw/Jw==";
                if (string.IsNullOrEmpty(_addEditConnection.Name) || _addEditConnection.IsNew)
                {
                    _addEditConnection.Name = "Local Emulator";
                }
            }
            else
            {
                ConnectionString = "";
                if (_addEditConnection.IsNew)
                {
                    _addEditConnection.Name = "";
                }
            }

            // Has an effect only when the new type is AzureAuth, where it reloads the dropdown
            // lists for whatever ids are stored.
            await SetAzureAuthSelections();
        }

        /// <summary>
        /// Replays the Entra account, subscription and Cosmos account steps using the stored ids,
        /// so each dropdown list is loaded before the next step looks up its selection. The order
        /// matters: SubscriptionSelected searches _subscriptions and CosmosAccountSelected searches
        /// _cosmosAccounts.
        /// </summary>
        private async Task SetAzureAuthSelections()
        {
            if (_addEditConnection.AuthType == AppSettingConnectionAuthType.AzureAuth)
            {
                //check if we accounts selected when they have changed since last time
                if (_addEditConnection.EntraAccountId.HasValue && AppSettingsManager.UserSettings.EntraAccounts.Any(x => x.Id == _addEditConnection.EntraAccountId) == false)
                {
                    _addEditConnection.EntraAccountId = null;
                }

                await EntraAccountSelected(_addEditConnection.EntraAccountId);
                await SubscriptionSelected(_addEditConnection.AzureSubscriptionId);
                await CosmosAccountSelected(_addEditConnection.AzureCosmosAccountId);

                // A missing id means the chain stopped early, for example when
                // CosmosAccountSelected returned on a null account id without probing anything, so
                // the connection cannot count as valid.
                if (!_addEditConnection.EntraAccountId.HasValue || _addEditConnection.AzureSubscriptionId is null || _addEditConnection.AzureCosmosAccountId is null)
                {
                    _newConnectionValid = false;
                }
            }
        }

        private async Task Validate() //can't use OnValidate on the form, because the input field logic is needed as well
        {
            // Runs field-level validation first, which sets _editDatabaseFormIsValid through the
            // form binding. A connection probe is attempted only if the form passes.
            await _editForm.Validate();
            if (!_editDatabaseFormIsValid) return;

            //valid - now check its actually good
            try
            {
                _showLoader = true;
                _connectionValidationError = null;
                // Probes the string last entered or fetched, using the working copy's
                // direct-connection choice.
                var dataManager = DataManagerFactory.GetDataManagerWithConnectionString(_tempConnectionString!, _addEditConnection.IsDirectConnection);

                _newConnectionInfo = await dataManager.GetConnectionInfo(true);
                if (_newConnectionInfo is null)
                {
                    _connectionValidationError = "Failed to connect, please check your connection string and try again.";
                    _newConnectionValid = false;
                    return;
                }
                //populate/refresh our container info on the connection
                PopulateAccountDatabases(_newConnectionInfo);

                // At least one container is required overall. For example, one database with zero
                // containers fails here, even though PopulateAccountDatabases has already merged
                // it into the copy.
                if (_newConnectionInfo.Databases.Count == 0 || _newConnectionInfo.Databases.SelectMany(x => x.Containers).Count() == 0)
                {
                    _connectionValidationError = "You must have at least one database and container.";
                    _newConnectionValid = false;
                    return;
                }

                _newConnectionValid = true;
                _connectionStringChanged = false;

            }
            catch (CosmosException ce)
            {
                // Cosmos failures are shown with the detail text extracted by GetErrorDetails. Any
                // other failure, including one thrown while merging, falls to the general message
                // below.
                var errorDetails = ce.GetErrorDetails();
                _connectionValidationError = "Connection error: " + errorDetails.ErrorDetails;
                _newConnectionValid = false;
            }
            catch (Exception ex)
            {
                _connectionValidationError = "An error occurred while trying to validate your connection: " + Environment.NewLine + ex.Message;
                _newConnectionValid = false;
            }
            finally
            {
                _showLoader = false;
            }
        }

        /// <summary>
        /// Syncs the working copy's saved databases and containers with what the server reports,
        /// using IsNew as a "seen" mark: everything is cleared, found items are marked, and
        /// unmarked items are removed. Example: saved A(c1,c2) and B, server reports A(c1,c3) and
        /// C(c4). The result is A(c1 with its saved settings kept, c3 added as enabled) and C(c4)
        /// added as selected, while c2 and B are dropped.
        /// </summary>
        private void PopulateAccountDatabases(DataManagerConnectionInfo info)
        {
            // An empty server list leaves the saved lists untouched and just records the error.
            if (info.Databases.Count == 0)
            {
                _connectionValidationError = "No databases found";
                _newConnectionValid = false;
                return;
            }

            //first, flag all existing ones as not found
            foreach (var existingDatabase in _addEditConnection.Databases)
            {
                existingDatabase.IsNew = false;

                foreach (var container in existingDatabase.Containers)
                {
                    container.IsNew = false;
                }
            }

            //now flag all we find as new
            foreach (var db in info.Databases)
            {
                // Names are matched exactly, and SingleOrDefault throws if two saved databases
                // share a name. The callers' catch blocks turn that into an error message.
                var newFoundDatabase = _addEditConnection.Databases.SingleOrDefault(x => x.Name == db.Name);

                if (newFoundDatabase == null)
                {
                    newFoundDatabase = new AppSettingDatabase
                    {
                        Name = db.Name,
                        SelectedContainers = db.Containers.Select(x => x.Name).ToList(),
                        IsSelected = true,
                        IsNew = true
                    };
                    _addEditConnection.Databases.Add(newFoundDatabase);
                }
                else
                {
                    newFoundDatabase.IsNew = true;
                }

                foreach (var c in db.Containers.Select(x => x.Name).ToList())
                {
                    var newCont = newFoundDatabase.Containers.SingleOrDefault(x => x.Name == c);
                    if (newCont == null)
                    {
                        newFoundDatabase.Containers.Add(new AppSettingContainer
                        {
                            Name = c,
                            Enabled = true,
                            IsNew = true
                        });
                    }
                    else
                    {
                        newCont.IsNew = true;
                    }
                }
            }

            //now remove all not found
            _addEditConnection.Databases.RemoveAll(x => !x.IsNew);
            //remove missing containers local only
            foreach (var newFoundDatabase in _addEditConnection.Databases)
            {
                newFoundDatabase.Containers.RemoveAll(x => !x.IsNew);
            }
        }

        /// <summary>
        /// Fills in the default colour, rechecks the form, and requires at least one enabled
        /// container. Only a connection already flagged valid is persisted. A new one is added to
        /// the settings list as the working copy itself, while an edit copies its fields onto the
        /// stored instance with the same Id. The flyout closes and the details view, if one is
        /// open, reloads.
        /// </summary>
        private async Task SaveConnection()
        {
            if (string.IsNullOrWhiteSpace(_addEditConnection.ConnectionColorHex))
            {
                _addEditConnection.ConnectionColorHex = DefaultConnectionColorHex;
            }

            await _editForm.Validate();
            if (!_editDatabaseFormIsValid) return;

            // Nothing is saved unless at least one container is still enabled after the user's
            // choices.
            if (_addEditConnection.Databases.SelectMany(x => x.Containers).Where(x => x.Enabled).Count() == 0)
            {
                _connectionValidationError = "You must select at least one container.";
                return;
            }

            _newConnectionSaving = true;
            try
            {
                if (_newConnectionValid)
                {
                    if (_addEditConnection.IsNew)
                    {
                        AppSettingsManager.UserSettings.Connections.Add(_addEditConnection);

                    }
                    else
                    {
                        //find in user settings
                        var setting = AppSettingsManager.UserSettings.Connections.FirstOrDefault(x => x.Id == _addEditConnection.Id);
                        // If no stored connection has this Id, no fields are copied, but the
                        // settings are still saved and the flyout closes.
                        if (setting is not null)
                        {
                            setting.Name = _addEditConnection.Name;
                            setting.IsDirectConnection = _addEditConnection.IsDirectConnection;
                            // The list itself is assigned, so the stored setting and the working
                            // copy share the same Databases list from here on.
                            setting.Databases = _addEditConnection.Databases;
                            setting.EntraAccountId = _addEditConnection.EntraAccountId;
                            setting.ConnectionString = _addEditConnection.ConnectionString;
                            setting.ConnectionColorHex = _addEditConnection.ConnectionColorHex;
                            setting.AzureSubscriptionId = _addEditConnection.AzureSubscriptionId;
                            setting.AzureCosmosAccountId = _addEditConnection.AzureCosmosAccountId;
                            setting.AuthType = _addEditConnection.AuthType;
                        }
                    }

                    AppSettingsManager.SaveSettings();
                    TelemetryClient.TrackEvent("Databases Connection Added", new Dictionary<string, string> { { "AuthType", _addEditConnection.AuthType.ToString() } });
                    _showEditDatabase = false;
                    await RefreshConnectionInfo();
                }
            }
            finally
            {
                _newConnectionSaving = false;
            }
        }

        #endregion

        #region Azure Authentication

        /// <summary>
        /// Clears the fetched Azure lists and the fetched connection string. The ids on the working
        /// copy are left as they are.
        /// </summary>
        public void ResetAuth()
        {
            _subscriptions = null;
            _cosmosAccounts = null;
            _tempConnectionString = null;

        }
        /// <summary>
        /// A null account clears every later selection. Otherwise the subscriptions for that
        /// account are loaded and the Cosmos account list is cleared, so a stale account list
        /// cannot remain visible. On failure the account id is cleared and a message is shown.
        /// StateHasChanged runs around the call so the loader is drawn while the request is in
        /// flight.
        /// </summary>
        public async Task EntraAccountSelected(Guid? entraAccountId)
        {
            _showLoader = true;
            StateHasChanged();
            try
            {
                if (entraAccountId is null)
                {
                    _subscriptions = null;
                    _cosmosAccounts = null;
                    _addEditConnection.AzureSubscriptionId = null;
                    _addEditConnection.AzureCosmosAccountId = null;
                    return;
                }
                _subscriptions = await AzureService.GetListOfSubscriptions((Guid)entraAccountId);
                _cosmosAccounts = null;
                _addEditConnection.EntraAccountId = entraAccountId;



            }
            catch (AuthenticationException wae)
            {
                AppService.ShowErrorMessage(wae.Message);
                _addEditConnection.EntraAccountId = null;
                entraAccountId = null;
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Settings Page - Failed to get list of subscriptions");
                AppService.ShowErrorMessage("Failed to get the list of subscriptions, please try again.");
                _addEditConnection.EntraAccountId = null;
                entraAccountId = null;
            }
            finally
            {
                _showLoader = false;
                StateHasChanged();
            }
        }

        /// <summary>
        /// Looks the subscription up in the loaded _subscriptions, then loads the Cosmos accounts
        /// for the current Entra account. Choosing a subscription invalidates the connection and
        /// drops any fetched string, because a Cosmos account has to be picked again. A null choice
        /// clears the account list and account id, and any failure clears the subscription id.
        /// </summary>
        public async Task SubscriptionSelected(string selectedSub)
        {
            try
            {
                _showLoader = true;
                StateHasChanged();
                if (selectedSub is null)
                {
                    _cosmosAccounts = null;
                    _addEditConnection.AzureCosmosAccountId = null;
                    return;
                }
                var subscriptionId = _subscriptions.Single(x => x.Id == selectedSub).Id;
                _cosmosAccounts = await AzureService.GetListOfCosmosAccounts((Guid)_addEditConnection.EntraAccountId, subscriptionId);
                _addEditConnection.AzureSubscriptionId = subscriptionId.ToString();
                _newConnectionValid = false;
                _tempConnectionString = null;
            }
            catch (AuthenticationException wae)
            {
                AppService.ShowErrorMessage(wae.Message);
                selectedSub = null;
                _addEditConnection.AzureSubscriptionId = null;
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Settings Page - Failed to get Subscription nformation");
                AppService.ShowErrorMessage("Failed to get list of Cosmos accounts, please try again.");
                selectedSub = null;
                _addEditConnection.AzureSubscriptionId = null;
            }
            finally
            {
                _showLoader = false;
                StateHasChanged();
            }
        }

        /// <summary>
        /// Finds the account in the loaded list and names the connection after it if it is new or
        /// unnamed. It then fetches a connection string from Azure, probes it, and merges the
        /// databases found. The account id is recorded, and validity set, only after the probe
        /// succeeds; a missing string or failed probe only records an error message.
        /// </summary>
        public async Task CosmosAccountSelected(string selectedAccount)
        {
            try
            {
                _showLoader = true;
                if (selectedAccount is null) return;
                var cosmosAccount = _cosmosAccounts.Single(x => x.Id == selectedAccount);
                if (_addEditConnection.IsNew || string.IsNullOrEmpty(_addEditConnection.Name))
                {
                    _addEditConnection.Name = cosmosAccount.DisplayName;
                }
                _tempConnectionString = await AzureService.GetPrimaryConnectionString(_addEditConnection.EntraAccountId.Value, null, cosmosAccount.Id);
                if (_tempConnectionString is null)
                {
                    _connectionValidationError = "Failed to retrieve the connection string from Azure, please try again.";
                    _newConnectionValid = false;
                    return;
                }
                var dataManager = DataManagerFactory.GetDataManagerWithConnectionString(_tempConnectionString, _addEditConnection.IsDirectConnection);
                _newConnectionInfo = await dataManager.GetConnectionInfo(true);
                if (_newConnectionInfo is null)
                {
                    _connectionValidationError = "Failed to connect, please check your connection string and try again.";
                    _newConnectionValid = false;
                    return;
                }
                PopulateAccountDatabases(_newConnectionInfo);
                _addEditConnection.AzureCosmosAccountId = selectedAccount;
                _newConnectionValid = true;
            }
            catch (AuthenticationException wae)
            {
                AppService.ShowErrorMessage(wae.Message);
                selectedAccount = null;
                _addEditConnection.AzureCosmosAccountId = null;
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Settings Page - Failed to get Cosmos account information");
                AppService.ShowErrorMessage("Failed to get Cosmos account information, please try again.");
                selectedAccount = null;
                _addEditConnection.AzureCosmosAccountId = null;
            }
            finally
            {
                _showLoader = false;
                StateHasChanged();
            }
        }

        /// <summary>
        /// Authentication failures are shown with their own message. Anything else is logged, and
        /// the user sees a generic message.
        /// </summary>
        public async Task AddNewAccount()
        {
            try
            {
                await AccountManager.AddNewAccount();

            }
            catch (AuthenticationException ae)
            {
                AppService.ShowErrorMessage("Failed to add new account: " + ae.Message);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Settings Page - Failed to add new account");
                AppService.ShowErrorMessage("Failed to add new account, please try again.");
            }
        }

        #endregion

        #region Work Mode

        /// <summary>
        /// Text edited in the index dialog, seeded from the selected container's current policy.
        /// </summary>
        private string _indexPolicy;

        /// <summary>
        /// Clears the previous connection's details before loading, so stale data is not shown
        /// under the new connection. Any failure shows a message and returns to the list.
        /// </summary>
        private async Task ViewConnection(AppSettingConnection connection)
        {
            _viewConnection = null;
            _viewConnectionInfo = null;

            try
            {
                _viewMode = "Details";
                _viewConnection = connection;
                var dm = await DataManagerFactory.GetDataManager(connection);

                _viewConnectionInfo = await dm.GetConnectionInfo(true);
                TelemetryClient.TrackEvent("Databases View Details");
            }
            catch (Exception ex)
            {
                AppService.ShowErrorMessage("Failed to load database information.");
                await ViewConnections();
            }
        }

        private async Task ViewIndexes(DataManagerConnectionContainer container)
        {
            _selectedContainerInfo = container;
            _indexPolicy = _selectedContainerInfo.IndexPolicy;
            _showIndexes = true;
        }

        /// <summary>
        /// Does nothing without a selected container, an open connection or a policy text. On
        /// success it closes the dialog and reloads the details, so the shown policy matches the
        /// server.
        /// </summary>
        private async Task UpdateIndexes()
        {
            if (_selectedContainerInfo is null || _viewConnection is null || string.IsNullOrEmpty(_indexPolicy)) return;

            try
            {
                _isSaving = true;
                var dm = await DataManagerFactory.GetDataManager(_viewConnection);
                await dm.UpdateContainerIndexes(_selectedContainerInfo.Database.Name, _selectedContainerInfo.Name, _indexPolicy);
                AppService.ShowSuccessMessage("Index policy updated successfully.");
                TelemetryClient.TrackEvent("Databases Update Index");
                _showIndexes = false;
                await RefreshConnectionInfo(); //force a refresh to get what I hope is now updated values
            }
            catch (Exception ex)
            {
                AppService.ShowErrorMessage("Failed to update index policy, please check the format of your XML and try again.");
            }
            finally
            {
                _isSaving = false;
            }
        }

        /// <summary>
        /// RU value edited in the throughput dialog. It is 0 when nothing is configured, which
        /// fails UpdateThroughput's minimum check until the user enters a value.
        /// </summary>
        int _throughput = 0;
        /// <summary>
        /// Container overload. It clears any selected database, so UpdateThroughput sees only one
        /// target.
        /// </summary>
        private async Task ViewThroughput(DataManagerConnectionContainer container)
        {
            _throughputError = null;
            _selectedDatabaseInfo = null;
            _selectedContainerInfo = container;
            _throughput = _selectedContainerInfo.ConfiguredThroughputRus.HasValue ? _selectedContainerInfo.ConfiguredThroughputRus.Value : 0;
            _showThroughput = true;
        }

        /// <summary>
        /// Database overload. It clears any selected container for the same reason.
        /// </summary>
        private async Task ViewThroughput(DataManagerConnectionDatabase database)
        {
            _throughputError = null;
            _selectedContainerInfo = null;
            _selectedDatabaseInfo = database;
            _throughput = _selectedDatabaseInfo.ConfiguredThroughputRus.HasValue ? _selectedDatabaseInfo.ConfiguredThroughputRus.Value : 0;
            _showThroughput = true;
        }


        private async Task UpdateThroughput()
        {
            // With && binding tighter than ||, this returns when neither target is selected or no
            // connection is open.
            if (_selectedContainerInfo is null && _selectedDatabaseInfo is null || _viewConnection is null) return;

            if (_selectedContainerInfo is not null && _selectedDatabaseInfo is not null)
            {
                throw new ArgumentException("Can't have both selected container and selected database, something is wrong");
            }

            ThroughputMode mode;

            if (_selectedContainerInfo is not null)
            {
                mode = _selectedContainerInfo.ThroughputMode;
            }
            else
            {
                mode = _selectedDatabaseInfo.ThroughputMode;
            }

            // Manual throughput needs at least 400 RUs in steps of 100, and autoscale needs at
            // least 1000 in steps of 1000. For example, manual 450 fails (450 % 100 = 50) and 500
            // passes, while autoscale 2500 fails (2500 % 1000 = 500) and 3000 passes.
            int minThroughput = 400;
            int throughputStep = 100;

            if (mode == ThroughputMode.Autoscale)
            {
                minThroughput = 1000;
                throughputStep = 1000;
            }

            if (_throughput < minThroughput || _throughput % throughputStep != 0)
            {
                _throughputError = $"Throughput must be at least {minThroughput} RUs and be in multiples of {throughputStep}.";
                return;
            }
            _throughputError = null;

            try
            {
                _isSaving = true;
                var dm = await DataManagerFactory.GetDataManager(_viewConnection);

                if (_selectedContainerInfo is not null)
                {
                    // Passes whether the target is already autoscale, so only the RU value changes
                    // here, not the throughput mode.
                    await dm.UpdateContainerThroughput(_selectedContainerInfo.Database.Name, _selectedContainerInfo.Name, _throughput, mode == ThroughputMode.Autoscale);
                }
                else
                {
                    await dm.UpdateDatabaseThroughput(_selectedDatabaseInfo.Name, _throughput, mode == ThroughputMode.Autoscale);
                }
                AppService.ShowSuccessMessage("Throughput updated successfully.");
                TelemetryClient.TrackEvent("Databases Update Throughput");
                _showThroughput = false;
                await RefreshConnectionInfo();
            }
            catch (CosmosException cex)
            {
                // Prefers the detail text from the Cosmos error when it has one; otherwise the
                // generic message stays.
                var cosmosError = ExceptionUtilities.GetErrorDetails(cex);
                var errorMessage = "Failed to update throughput, please ensure the value you entered is valid for the container and meets the minimum-value requirements.";
                if (!string.IsNullOrWhiteSpace(cosmosError.ErrorDetails))
                {
                    errorMessage = $"Failed to update throughput: {cosmosError.ErrorDetails}";
                }
                AppService.ShowErrorMessage(errorMessage);
            }
            catch (Exception ex)
            {
                AppService.ShowErrorMessage("Failed to update throughput, please ensure the value you entered is valid for the container and meets the minimum-value requirements.");
            }
            finally
            {
                _isSaving = false;
            }
        }

        /// <summary>
        /// Only records the container and opens the schema dialog, so it returns a completed task.
        /// </summary>
        private Task ViewSchema(DataManagerConnectionContainer container)
        {
            _selectedContainerInfo = container;
            _showSchemaEdit = true;

            return Task.CompletedTask;
        }

        /// <summary>
        /// Looks up a stored schema by connection id, database name and container name, and offers
        /// "View" only when one exists.
        /// </summary>
        private string GetSchemaButtonLabel(DataManagerConnectionContainer container)
        {
            if (_viewConnection is null)
            {
                return "Generate";
            }

            var schemaData = AppSettingsManager.SchemaSettings.GetContainerSchema(
                _viewConnection.Id,
                container.Database.Name,
                container.Name);
            return schemaData is null ? "Generate" : "View";
        }

        /// <summary>
        /// Reloads the details for the open connection. Exceptions are not caught here, but the
        /// finally block still clears the loading flag and re-renders.
        /// </summary>
        private async Task RefreshConnectionInfo()
        {
            if (_viewConnection is null) return;
            try
            {
                _loadingConnectionInfo = true;
                StateHasChanged();
                var dm = await DataManagerFactory.GetDataManager(_viewConnection);
                _viewConnectionInfo = await dm.GetConnectionInfo(true);
            }
            finally
            {
                _loadingConnectionInfo = false;
                StateHasChanged();
            }
        }

        #endregion
    }
}
