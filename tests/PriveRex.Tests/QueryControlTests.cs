/*
 * Renders query-page controls with bUnit against the program's real services. It checks that a
 * checkbox list enforces its exclusive item and its required rule, that the query generator uses
 * the schema's own casing of a record type, and that switching containers in the connection picker
 * reselects a record type that both containers share.
 */
using System.Collections.ObjectModel;
using System.Net;
using Bunit;
using MudBlazor;
using PriveRex.Managers;
using PriveRex.Models;
using PriveRex.Shared.Controls;
using PriveRex.Shared.Sidebars;

namespace PriveRex.Tests;

/// <summary>
/// Controls that only a query page would show, rendered with the program's own services.
/// </summary>
public class QueryControlTests
{
    /// <summary>
    /// All containers share one new connection id and the shop database. Each container gets a
    /// single record type "order", told apart by the "type" property.
    /// </summary>
    private static Guid AddSchema(ProgramFixture program, params string[] containers)
    {
        var connectionId = Guid.NewGuid();
        foreach (var container in containers)
        {
            program.Get<AppSettingsManager>().SchemaSettings.Schemas.Add(new()
            {
                ConnectionId = connectionId, DatabaseName = "shop", ContainerName = container, DiscriminatorProperty = "type",
                RecordTypes = [new() { DiscriminatorValue = "order" }]
            });
        }
        return connectionId;
    }

    [Fact]
    public async Task A_checkbox_list_reports_each_pick_keeps_its_exclusive_item_alone_and_shows_its_required_error()
    {
        await using var program = new ProgramFixture();
        var selected = new ObservableCollection<string>(["A"]);
        var reported = new List<string>();
        // The list sits inside a MudForm so that form validation can show the list's Required
        // error. SelectedItemsChanged replaces `reported` with a copy, while `selected` is the
        // bound collection itself.
        var form = program.Render<MudForm>(p => p.AddChildContent<CheckboxList>(list => list
            .Add(x => x.Items, ["A", "B", "All"]).Add(x => x.ExclusiveSelectionItems, ["All"]).Add(x => x.SelectedItems, selected).Add(x => x.Required, true)
            .Add(x => x.SelectedItemsChanged, items => reported = [.. items])));
        void Tick(int index, bool value) => form.FindAll("input[type=checkbox]")[index].Change(value);

        // Ticking the exclusive "All" clears the preselected "A", so the report holds only "All".
        Tick(2, true);
        Assert.Equal(["All"], reported);
        // Picking an ordinary item drops the exclusive one. The assertion reads the bound
        // collection, which shows that the list changes it in place.
        Tick(1, true);
        Assert.Equal(["B"], selected);
        // A box counts as checked only if it has a checked attribute whose value is not "false".
        Assert.Equal([false, true, false], form.FindAll("input[type=checkbox]").Select(x => x.HasAttribute("checked") && x.GetAttribute("checked") != "false"));
        Tick(1, false);
        await form.InvokeAsync(() => form.Instance.Validate());

        // After unticking "B", the last report is an empty list, and validation shows the required
        // message.
        Assert.Empty(reported);
        Assert.Contains("You must select at least one item.", form.Markup);
    }

    [Fact]
    public async Task The_query_generator_filters_on_the_record_types_own_value_when_named_in_other_casing()
    {
        await using var program = new ProgramFixture();
        program.SignInPrimaryAccount();
        var connectionId = AddSchema(program, "orders");
        // The record type is passed as "ORDER", while the schema stores "order".
        var cut = program.Render<QueryGenerator>(p => p.Add(x => x.IsOpen, true).Add(x => x.ConnectionId, connectionId)
            .Add(x => x.DatabaseName, "shop").Add(x => x.ContainerName, "orders").Add(x => x.SchemaRecordType, "ORDER"));

        cut.Find("textarea").Input("every order");
        cut.FindAll("button").First(x => x.TextContent.Trim() == "Generate Query").Click();

        // Generation finishes asynchronously, so the check is retried for up to ten seconds. The
        // markup is HTML-decoded first because the quotes in the query are rendered escaped.
        cut.WaitForAssertion(() => Assert.Contains("SELECT * FROM c WHERE c.type = 'order'", WebUtility.HtmlDecode(cut.Markup)), TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task Picking_another_container_with_the_same_single_record_type_keeps_it_selected()
    {
        await using var program = new ProgramFixture();
        var connectionId = AddSchema(program, "orders", "archive");
        program.Get<AppSettingsManager>().UserSettings.Connections.Add(new AppSettingConnection
        {
            Id = connectionId, Name = "Shop", AuthType = AppSettingConnectionAuthType.Emulator,
            Databases = [new() { Name = "shop", Containers = [new() { Name = "orders" }, new() { Name = "archive" }] }]
        });
        var recordTypes = new List<string?>();
        // The popover provider has to be rendered for the picker's MudSelect components to work.
        program.Render<MudPopoverProvider>();
        var cut = program.Render<ConnectionPicker>(p => p.Add(x => x.IsButton, true).Add(x => x.ConnectionId, connectionId)
            .Add(x => x.DatabaseName, "shop").Add(x => x.ContainerName, "orders").Add(x => x.SchemaRecordType, "order")
            .Add(x => x.SchemaRecordTypeChanged, value => recordTypes.Add(value)));

        cut.Find("button").Click();
        var container = cut.FindComponents<MudSelect<string>>().Single(x => x.Instance.Label == "Container");
        // The container change is made by invoking the select's ValueChanged directly on the
        // renderer's dispatcher, in the same way a user's choice would arrive.
        await cut.InvokeAsync(() => container.Instance.ValueChanged.InvokeAsync("archive"));

        // Changing the container first clears the record type (null). It then restores "order"
        // because the new container also has exactly that single type.
        Assert.Equal([null, "order"], recordTypes);
    }
}
