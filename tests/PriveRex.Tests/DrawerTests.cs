/*
 * Renders the share, support and update parts of the layout with the program's own services and
 * checks what each sends out: the share invitation reaches the back end's test outbox, feedback
 * goes out as telemetry through the program's channel, and the update check reads the release or
 * beta feed.
 */
using Bunit;
using Flurl;
using Flurl.Http;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.DataContracts;
using PriveRex.Settings;
using PriveRex.Shared.Sidebars;
using PriveRex.Stubs.ApplicationInsights;

namespace PriveRex.Tests;

/// <summary>
/// The drawers the layout opens, rendered with the program's own services.
/// </summary>
public class DrawerTests
{
    /// <summary>
    /// Finds a MudBlazor input control by label text it contains and types into its first input or
    /// textarea; Click matches a button's trimmed text exactly.
    /// </summary>
    private static void Type(IRenderedComponent<Microsoft.AspNetCore.Components.IComponent> cut, string label, string value) =>
        cut.FindAll("div.mud-input-control").First(x => x.TextContent.Contains(label)).QuerySelector("input, textarea")!.Input(value);

    private static void Click(IRenderedComponent<Microsoft.AspNetCore.Components.IComponent> cut, string text) =>
        cut.FindAll("button").First(x => x.TextContent.Trim() == text).Click();

    [Fact]
    public async Task Sharing_posts_the_invitation_to_the_back_end_and_thanks()
    {
        await using var program = new ProgramFixture();
        // A new random address per run means the outbox can contain it only if this run's post
        // arrived.
        var address = $"{Guid.NewGuid():N}@example.com";
        var cut = (IRenderedComponent<Microsoft.AspNetCore.Components.IComponent>)program.Render<ShareWithFriend>(p => p.Add(x => x.Show, true));

        Type(cut, "Your Name", "Ada");
        Type(cut, "Recipient Email Address", address);
        Click(cut, "Send");

        cut.WaitForAssertion(() => Assert.Contains("Thank you for sharing", cut.Markup), TimeSpan.FromSeconds(10));
        Assert.Contains(address, await AppSettings.ApiUrl.AppendPathSegment("test/outbox").GetStringAsync());
    }

    [Fact]
    public async Task Feedback_is_refused_without_text_then_sent_as_telemetry_through_the_programs_processor()
    {
        await using var program = new ProgramFixture();
        var sent = (LocalTelemetryChannel)program.Get<TelemetryClient>().TelemetryConfiguration.TelemetryChannel;
        program.Render<MudBlazor.MudPopoverProvider>();
        var cut = (IRenderedComponent<Microsoft.AspNetCore.Components.IComponent>)program.Render<Support>(p => p.Add(x => x.Show, true));

        // Submitting with no text must send no EventTelemetry; the second submit must send exactly
        // one, named Feedback bug, carrying the text, the application name and a user id.
        Click(cut, "Submit");
        Assert.DoesNotContain(sent.Items, x => x is EventTelemetry);

        Type(cut, "Feedback", "The list is slow");
        Click(cut, "Submit");
        cut.WaitForAssertion(() => Assert.Contains("Thank you for your feedback", cut.Markup));

        var feedback = Assert.IsType<EventTelemetry>(Assert.Single(sent.Items, x => x is EventTelemetry));
        Assert.Equal(("Feedback bug", "The list is slow", "PriveRex.App"), (feedback.Name, feedback.Properties["Feedback"], feedback.Properties["ApplicationName"]));
        Assert.False(string.IsNullOrEmpty(feedback.Context.User.Id));
    }

    [Fact]
    public async Task The_update_check_reads_the_feed_of_the_chosen_track()
    {
        await using var program = new ProgramFixture();
        var app = program.Get<PriveRex.Managers.AppService>();

        await app.CheckForUpdatesNow();
        // The release result is kept before beta updates are turned on, since the second check
        // overwrites UpdateVersion.
        var release = (app.UpdatesAvailable, app.UpdateVersion);
        program.Get<PriveRex.Managers.AppSettingsManager>().UserSettings.Preferences.EnableBetaUpdates = true;
        await app.CheckForUpdatesNow();

        Assert.Equal((true, "2.1.0.0"), release);
        Assert.Equal("2.2.0.0", app.UpdateVersion);
    }
}
