/*
 * Drives the bulk update and bulk transfer services that AppService exposes against new containers
 * from CosmosStandIn, then reads the containers back to check what each run wrote. Most tests
 * follow one order: seed a container, build settings, optionally validate, start the run, then
 * check the service's status and counters, the documents and the single OperationHistoryService
 * entry. Each test owns its ProgramFixture, so service state and history never carry over between
 * tests. The last two tests render the BulkOperations and BulkTransfer pages with the editor
 * interop set up, to check validation messages and query loading.
 */
using Bunit;
using Microsoft.Azure.Cosmos;
using Newtonsoft.Json.Linq;
using PriveRex.Managers;
using PriveRex.Models;

namespace PriveRex.Tests;

/// <summary>
/// The bulk services as the bulk pages reach them, through the window's AppService, against
/// containers on the Cosmos DB stand-in.
/// </summary>
public class BulkTests
{
    /// <summary>
    /// QuerySelect and QueryFrom hold the two halves of the query: * selects whole documents, and
    /// QueryFrom defaults to the bare alias c, so a caller narrows a run by passing e.g. c WHERE
    /// c.old = true. Each call takes a new ConnectionId and asks for a row count.
    /// </summary>
    private static AppSettingBulkOperation Operation(BulkOperationType type, Container container, string? queryFrom = null) => new("Test", type)
    {
        ConnectionId = Guid.NewGuid(),
        Database = container.Database.Id,
        Container = container.Id,
        QuerySelect = "*",
        QueryFrom = queryFrom ?? "c",
        CalculateRowCount = true
    };

    /// <summary>
    /// Reads a single page of every document, enough for the few documents these tests seed, and
    /// sorts by id so asserts can index by position: index 0 is the document with id 1.
    /// </summary>
    private static async Task<List<JObject>> Documents(Container container) =>
        [.. (await container.GetItemQueryIterator<JObject>("SELECT * FROM c").ReadNextAsync()).OrderBy(x => (string?)x["id"])];

    /// <summary>
    /// The filter matches only document 1, so one item is counted and processed. The operations act
    /// in list order on that document: tags go from a, b, c to a, b, c, z after the insert, to A,
    /// b, c, z once index 0 is updated, and to A, c, z once index 1 is removed.
    /// </summary>
    [Fact]
    public async Task An_update_applies_each_kind_of_property_operation_and_is_recorded_in_the_history()
    {
        using var program = new ProgramFixture();
        var dataManager = CosmosStandIn.DataManager(program);
        var container = await CosmosStandIn.NewContainer(dataManager, "/tenantId",
            new { id = "1", tenantId = "t", name = "old", legacy = true, tags = new[] { "a", "b", "c" }, address = new { city = "Oslo" }, total = 7 },
            new { id = "2", tenantId = "t", name = "done" });
        var settings = Operation(BulkOperationType.Update, container, "c WHERE c.name = 'old'");
        // address/city names the nested city property; copied takes the value of the matched
        // document's total property as a number, here 7; the rename moves old from name to title.
        settings.Operations =
        [
            new() { Type = AppSettingBulkUpdateOperationType.SetValue, PropertyName = "address/city", NewValue = "Bergen" },
            new() { Type = AppSettingBulkUpdateOperationType.SetValue, PropertyName = "copied", NewValue = "total", ValueType = AppSettingBulkUpdateValueType.QueryProperty, DataType = AppSettingBulkUpdateDataType.Number },
            new() { Type = AppSettingBulkUpdateOperationType.Delete, PropertyName = "legacy" },
            new() { Type = AppSettingBulkUpdateOperationType.Rename, PropertyName = "name", NewValue = "title" },
            new() { Type = AppSettingBulkUpdateOperationType.InsertIntoArray, PropertyName = "tags", NewValue = "z" },
            new() { Type = AppSettingBulkUpdateOperationType.UpdateArray, PropertyName = "tags", ArrayIndex = 0, NewValue = "A" },
            new() { Type = AppSettingBulkUpdateOperationType.RemoveArray, PropertyName = "tags", ArrayIndex = 1 },
        ];
        var service = program.Get<AppService>().BulkDataUpdaterService;

        // Validation alone already fills Success and TotalItemsToProcess, before any document is
        // changed.
        await service.IsValidBulkOperation(dataManager, settings);
        Assert.Equal((true, 1L), (service.Success, service.TotalItemsToProcess));
        await service.StartBulkOperation(dataManager, settings);

        Assert.Equal((BulkExecutionStatus.Success, 1L), (service.ExecutionStatus, service.TotalItemsCompletedSuccessfully));
        var updated = (await Documents(container))[0];
        Assert.Equal(("Bergen", 7m, false, "old", null), ((string?)updated["address"]!["city"], (decimal)updated["copied"]!, updated.ContainsKey("legacy"), (string?)updated["title"], (string?)updated["name"]));
        Assert.Equal(["A", "c", "z"], updated["tags"]!.Values<string>());
        // The finished run adds exactly one history entry, typed as a bulk update with one record
        // processed.
        var history = Assert.Single(program.Get<OperationHistoryService>().Operations);
        Assert.Equal((OperationType.BulkUpdate, OperationStatus.Success, 1), (history.Type, history.Status, history.RecordsProcessed));
    }

    /// <summary>
    /// Five documents come from one template: each &lt;&lt;guid&gt;&gt; token gives a different id,
    /// and &lt;&lt;incrementnumber[10]&gt;&gt; numbers them from 10, giving 10 to 14. The numbers
    /// are sorted before comparing, so the order in which documents are written is not checked.
    /// </summary>
    [Fact]
    public async Task A_create_fills_the_smart_tags_for_each_document()
    {
        using var program = new ProgramFixture();
        var dataManager = CosmosStandIn.DataManager(program);
        var container = await CosmosStandIn.NewContainer(dataManager);
        var settings = Operation(BulkOperationType.Create, container);
        (settings.JsonTemplate, settings.QuantityToCreate) = ("{\"id\":\"<<guid>>\",\"tenantId\":\"t\",\"n\":<<incrementnumber[10]>>}", 5);
        var service = program.Get<AppService>().BulkDataUpdaterService;

        // StartBulkOperation runs here without a prior IsValidBulkOperation call.
        await service.StartBulkOperation(dataManager, settings);

        var created = await Documents(container);
        Assert.Equal(BulkExecutionStatus.Success, service.ExecutionStatus);
        Assert.Equal([10, 11, 12, 13, 14], created.Select(x => (int)x["n"]!).Order());
        Assert.Equal(5, created.Select(x => (string?)x["id"]).Distinct().Count());
    }

    /// <summary>
    /// Documents 1 and 2 match the filter and sit in different tenantId partitions, a and b, while
    /// 3 does not match, so only 3 must be left.
    /// </summary>
    [Fact]
    public async Task A_delete_removes_only_the_matched_documents()
    {
        using var program = new ProgramFixture();
        var dataManager = CosmosStandIn.DataManager(program);
        var container = await CosmosStandIn.NewContainer(dataManager, "/tenantId",
            new { id = "1", tenantId = "a", old = true }, new { id = "2", tenantId = "b", old = true }, new { id = "3", tenantId = "a", old = false });
        var settings = Operation(BulkOperationType.Delete, container, "c WHERE c.old = true");
        settings.QuerySelect = "c.id, c.tenantId";

        await program.Get<AppService>().BulkDataUpdaterService.StartBulkOperation(dataManager, settings);

        Assert.Equal(["3"], (await Documents(container)).Select(x => (string?)x["id"]));
    }

    /// <summary>
    /// Both runs copy ids 1 and 2 into a destination that already holds id 1. Skip leaves id 1 as
    /// kept and counts one skipped item; Overwrite replaces it with copied and skips none. Id 2 is
    /// new in both cases, so the second document is copied either way.
    /// </summary>
    [Theory]
    [InlineData(AppSettingsBulkTransferExistsBehavior.Skip, "kept", 1)]
    [InlineData(AppSettingsBulkTransferExistsBehavior.Overwrite, "copied", 0)]
    public async Task A_transfer_copies_documents_and_skips_or_overwrites_existing_ones(AppSettingsBulkTransferExistsBehavior exists, string expected, long skipped)
    {
        using var program = new ProgramFixture();
        var dataManager = CosmosStandIn.DataManager(program);
        var source = await CosmosStandIn.NewContainer(dataManager, "/tenantId", new { id = "1", tenantId = "t", value = "copied" }, new { id = "2", tenantId = "t", value = "copied" });
        var destination = await CosmosStandIn.NewContainer(dataManager, "/tenantId", new { id = "1", tenantId = "t", value = "kept" });
        var settings = new AppSettingBulkTransfer("Copy")
        {
            SourceConnectionId = Guid.NewGuid(), SourceDatabase = source.Database.Id, SourceContainer = source.Id,
            DestinationConnectionId = Guid.NewGuid(), DestinationDatabase = destination.Database.Id, DestinationContainer = destination.Id,
            DocumentExistsAction = exists
        };
        var service = program.Get<AppService>().BulkDataTransferService;

        await service.IsValidBulkTransfer(dataManager, dataManager, settings);
        Assert.True(service.Success);
        await service.StartBulkTransfer(dataManager, dataManager, settings);

        Assert.Equal((BulkExecutionStatus.Success, skipped), (service.ExecutionStatus, service.TotalItemsSkipped));
        Assert.Equal([expected, "copied"], (await Documents(destination)).Select(x => (string?)x["value"]));
    }

    /// <summary>
    /// With Fail, id 1 already exists in the destination and is recorded as the one failed item
    /// while id 2 is still copied, so the run ends as SuccessWithErrors with one success, and the
    /// history entry carries the same status.
    /// </summary>
    [Fact]
    public async Task A_transfer_that_must_fail_on_existing_documents_lists_them_and_goes_on()
    {
        using var program = new ProgramFixture();
        var dataManager = CosmosStandIn.DataManager(program);
        var source = await CosmosStandIn.NewContainer(dataManager, "/tenantId", new { id = "1", tenantId = "t" }, new { id = "2", tenantId = "t" });
        var destination = await CosmosStandIn.NewContainer(dataManager, "/tenantId", new { id = "1", tenantId = "t" });
        var settings = new AppSettingBulkTransfer("Copy")
        {
            SourceDatabase = source.Database.Id, SourceContainer = source.Id, DestinationDatabase = destination.Database.Id, DestinationContainer = destination.Id,
            DocumentExistsAction = AppSettingsBulkTransferExistsBehavior.Fail
        };
        var service = program.Get<AppService>().BulkDataTransferService;

        await service.StartBulkTransfer(dataManager, dataManager, settings);

        Assert.Equal((BulkExecutionStatus.SuccessWithErrors, 1L), (service.ExecutionStatus, service.TotalItemsCompletedSuccessfully));
        Assert.Equal("1", Assert.Single(service.FailedItems).Id);
        Assert.Equal(OperationStatus.SuccessWithErrors, program.Get<OperationHistoryService>().Operations.Single().Status);
    }

    /// <summary>
    /// The container is created with 400 RU/s and the run may use 1 percent of it, so the service
    /// reports a cap of 4 RU/s and a batch size of 1. The run of 50 creates is started without
    /// awaiting, cancelled once at least one document is written, then awaited, so it ends as
    /// Cancelled with between 1 and 5 documents written and a Cancelled history entry.
    /// </summary>
    [Fact]
    public async Task A_run_held_to_its_RU_cap_can_be_cancelled()
    {
        using var program = new ProgramFixture();
        var dataManager = CosmosStandIn.DataManager(program);
        var database = (await dataManager.Client.CreateDatabaseAsync("db" + Guid.NewGuid().ToString("N")[..8])).Database;
        var container = (await database.CreateContainerAsync("items", "/tenantId", 400)).Container;
        var settings = Operation(BulkOperationType.Create, container);
        (settings.JsonTemplate, settings.QuantityToCreate, settings.MaxRusPerSecondPercentage) = ("{\"id\":\"<<guid>>\",\"tenantId\":\"t\"}", 50, 1);
        var service = program.Get<AppService>().BulkDataUpdaterService;

        var run = service.StartBulkOperation(dataManager, settings);
        await TestData.WaitFor(() => service.TotalItemsCompletedSuccessfully > 0);
        service.Cancel();
        await run;

        Assert.Equal((BulkExecutionStatus.Cancelled, 4, 1), (service.ExecutionStatus, service.ContainerMaxRusPerSecond, service.BatchSize));
        Assert.InRange((await Documents(container)).Count, 1, 5);
        Assert.Equal(OperationStatus.Cancelled, program.Get<OperationHistoryService>().Operations.Single().Status);
    }

    /// <summary>
    /// One service instance validates four settings in turn, and each call replaces ExecutionStatus
    /// and Message, so every message is captured right after its call. The update offers ten where
    /// a Number is required, noIdColumn selects no id, noSuchContainer names a container that does
    /// not exist, and the last update has no operations.
    /// </summary>
    [Fact]
    public async Task Invalid_settings_are_refused_before_a_run()
    {
        using var program = new ProgramFixture();
        var dataManager = CosmosStandIn.DataManager(program);
        var container = await CosmosStandIn.NewContainer(dataManager, "/tenantId", new { id = "1", tenantId = "t" });
        var service = program.Get<AppService>().BulkDataUpdaterService;
        var update = Operation(BulkOperationType.Update, container);
        update.Operations = [new() { PropertyName = "n", NewValue = "ten", DataType = AppSettingBulkUpdateDataType.Number }];
        var noIdColumn = Operation(BulkOperationType.Delete, container);
        noIdColumn.QuerySelect = "c.tenantId";
        var noSuchContainer = Operation(BulkOperationType.Delete, container);
        noSuchContainer.Container = "missing";

        var messages = new List<string?>();
        foreach (var settings in new[] { update, noIdColumn, noSuchContainer, Operation(BulkOperationType.Update, container) })
        {
            await service.IsValidBulkOperation(dataManager, settings);
            Assert.Equal(BulkExecutionStatus.ValidateFailed, service.ExecutionStatus);
            messages.Add(service.Message);
        }

        // The first and third failures only have their fixed prefix checked, since the reason that
        // follows is not asserted; the missing id column and the empty operation list have exact
        // messages.
        Assert.StartsWith("Validation failed: ", messages[0]);
        Assert.Equal("The query must return the id column.", messages[1]);
        Assert.StartsWith("Validation failed: ", messages[2]);
        Assert.Equal("At least one operation is required", messages[3]);
    }

    /// <summary>
    /// The saved connection uses Azure authentication with a newly generated EntraAccountId, and
    /// both saved settings point at it. Each page opens on the setting whose id is stored as last
    /// opened, and clicking Next / Validate must show the missing-account message within 10
    /// seconds.
    /// </summary>
    [Fact]
    public async Task A_validation_that_cannot_reach_the_connection_shows_why_on_both_bulk_pages()
    {
        await using var program = new ProgramFixture();
        var settings = program.Get<AppSettingsManager>().UserSettings;
        var connection = new AppSettingConnection
        {
            Name = "Shop on Azure", AuthType = AppSettingConnectionAuthType.AzureAuth, EntraAccountId = Guid.NewGuid(), AzureCosmosAccountId = "shop",
            Databases = [new() { Name = "shop", Containers = [new() { Name = "orders" }] }]
        };
        settings.Connections.Add(connection);
        var update = new AppSettingBulkOperation("Close", BulkOperationType.Update)
        {
            ConnectionId = connection.Id, Database = "shop", Container = "orders", QuerySelect = "*", QueryFrom = "c",
            Operations = [new() { PropertyName = "status", NewValue = "closed" }]
        };
        settings.BulkOperations.Add(update);
        var transfer = new AppSettingBulkTransfer("Archive")
        {
            SourceConnectionId = connection.Id, SourceDatabase = "shop", SourceContainer = "orders",
            DestinationConnectionId = connection.Id, DestinationDatabase = "shop", DestinationContainer = "orders", QuerySelect = "*", QueryFrom = "c"
        };
        settings.BulkTransfers.Add(transfer);
        (program.Get<AppService>().BulkOperationLastOpened, program.Get<AppService>().BulkTransferLastOpened) = (update.Id, transfer.Id);
        // Every call that reads an editor's value returns c, so the pages get their query text
        // without a browser.
        program.JSInterop.Setup<string>("manacoEditors.editor.GetEditorValue", _ => true).SetResult("c");
        // MudBlazor components need a MudPopoverProvider rendered alongside them to show popovers.
        program.Render<MudBlazor.MudPopoverProvider>();

        foreach (var page in new IRenderedComponent<Microsoft.AspNetCore.Components.IComponent>[] { program.Render<Pages.BulkOperations>(), program.Render<Pages.BulkTransfer>() })
        {
            page.FindAll("button").First(x => x.TextContent.Trim() == "Next / Validate").Click();

            page.WaitForAssertion(() => Assert.Contains("The Entra account for this resource no longer exists", page.Markup), TimeSpan.FromSeconds(10));
        }
    }

    /// <summary>
    /// Opening the page on a saved transfer must push its two query parts into the editors: the
    /// select part first, then the from part, each as the second argument of SetEditorValue.
    /// </summary>
    [Fact]
    public async Task Reopening_a_saved_transfer_hands_its_query_to_the_two_editors()
    {
        await using var program = new ProgramFixture();
        var transfer = new AppSettingBulkTransfer("Saved") { QuerySelect = "c.id, c.name", QueryFrom = "c WHERE c.active" };
        program.Get<AppSettingsManager>().UserSettings.BulkTransfers.Add(transfer);
        program.Get<AppService>().BulkTransferLastOpened = transfer.Id;

        program.Render<MudBlazor.MudPopoverProvider>();
        program.Render<Pages.BulkTransfer>();

        Assert.Equal(["c.id, c.name", "c WHERE c.active"], program.JSInterop.Invocations["manacoEditors.editor.SetEditorValue"].Select(x => (string?)x.Arguments[1]));
    }
}
