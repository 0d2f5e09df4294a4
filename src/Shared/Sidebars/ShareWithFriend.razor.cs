/*
 * Renders a right-anchored temporary MudBlazor drawer where a user enters their name and a
 * recipient email address. Both values are posted to the API so that the recipient is sent an
 * install link. The render tree is built by hand: BuildRenderTree emits the drawer only once
 * OnParametersSet has seen Show become true, and it nests BuildDrawerContent and BuildFormContent
 * as child fragments. Submit validates the captured MudForm, calls the endpoint, records a
 * telemetry event and clears the fields, or logs and shows an error. Closing goes through
 * HandleOpenChanged, which notifies the parent, and reopening resets the form.
 */
using ApplicationInsights = Microsoft.ApplicationInsights;

using System;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Components.Web;

using MudBlazor;

using Flurl;
using Flurl.Http;

using PriveRex.Managers;
using PriveRex.Settings;


namespace PriveRex.Shared.Sidebars;

public class ShareWithFriend : ComponentBase
{
	/// <summary>
	/// Set only after a successful send, and it shows the success alert until Reset or a failed
	/// send clears it.
	/// </summary>
	private bool _submitted;

    private string _senderName = string.Empty;
    private string _email = string.Empty;

    /// <summary>
    /// Filled by the reference capture when the form renders, so it is null until the drawer
    /// content has been rendered once.
    /// </summary>
    private MudForm _form;

    [Inject] private ILogger<ShareWithFriend> Logger { get; set; }
    [Inject] private ApplicationInsights.TelemetryClient TelemetryClient { get; set; }
    [Inject] private AppService AppService { get; set; }


    [Parameter] public bool Show { get; set; }
    [Parameter] public EventCallback<bool> ShowChanged { get; set; }

    /// <summary>
    /// Gates all rendering: OnParametersSet sets it when Show is true, and only HandleOpenChanged
    /// clears it. If the parent sets Show to false directly, the drawer stays in the tree with Open
    /// false.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// Holds Show from the previous parameter pass, so a closed-to-open transition can be detected.
    /// </summary>
    private bool _wasOpen;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Before the first open nothing is emitted, so no drawer or form exists and _form stays
        // null.
        if (!_loaded)
        {
            return;
        }

        builder.OpenComponent<MudDrawer>(0);
        builder.AddComponentParameter(1, "Open", Show);
        // Close requests raised by the drawer itself take the same path as the Close button, which
        // keeps _loaded and the parent binding in step.
        builder.AddComponentParameter(2, "OpenChanged", EventCallback.Factory.Create<bool>(this, HandleOpenChanged));
        builder.AddComponentParameter(3, "Anchor", Anchor.End);
        builder.AddComponentParameter(4, "Elevation", 2);
        builder.AddComponentParameter(5, "Variant", DrawerVariant.Temporary);
        builder.AddComponentParameter(6, "Width", AppService.FlyoutWidthPx);
        builder.AddComponentParameter(7, "Class", "pa-5");
        builder.AddAttribute(8, "ChildContent", (RenderFragment)BuildDrawerContent);
        builder.CloseComponent();
    }

    private void BuildDrawerContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDrawerHeader>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(header =>
        {
            header.OpenComponent<MudText>(0);
            header.AddComponentParameter(1, "Typo", Typo.h2);
            header.AddAttribute(2, "ChildContent", (RenderFragment)(title => title.AddContent(0, "Share PriveRex")));
            header.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "d-flex flex-column flex-grow-1");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "flex-grow-1");

        builder.OpenComponent<MudText>(6);
        builder.AddComponentParameter(7, "Typo", Typo.body1);
        builder.AddAttribute(8, "ChildContent", (RenderFragment)(text =>
            text.AddContent(0, "Help your friends and coworkers by sending them a link to install PriveRex.")));
        builder.CloseComponent();

        builder.OpenComponent<MudText>(9);
        builder.AddComponentParameter(10, "Typo", Typo.body1);
        builder.AddComponentParameter(11, "Class", "mt-2");
        builder.AddAttribute(12, "ChildContent", (RenderFragment)(text =>
        {
            text.AddContent(0, "We will email them from no-reply@vendor.example and include a link to ");
            // Markup content is inserted as raw HTML without encoding, which is why only a
            // constant string is passed here.
            text.AddMarkupContent(1, "<a href=\"https://www.productsite.example\" target=\"_blank\">https://www.productsite.example</a> where they can access the installation links.");
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudText>(13);
        builder.AddComponentParameter(14, "Typo", Typo.body1);
        builder.AddComponentParameter(15, "Class", "mt-2");
        builder.AddAttribute(16, "ChildContent", (RenderFragment)(text =>
            text.AddContent(0, "Note: This email address will be used to send one email, and will not be stored.")));
        builder.CloseComponent();

        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "mt-4");

        builder.OpenComponent<MudForm>(19);
        builder.AddAttribute(20, "ChildContent", (RenderFragment)BuildFormContent);
        // Stores the MudForm instance so that Submit can call Validate and read IsValid on it.
        builder.AddComponentReferenceCapture(21, value => _form = (MudForm)value);
        builder.CloseComponent();

        // The alert sits under the form in the same div and appears after a send until the drawer
        // is reopened or a send fails.
        if (_submitted)
        {
            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "mt-4");
            builder.OpenComponent<MudAlert>(24);
            builder.AddComponentParameter(25, "Severity", Severity.Success);
            builder.AddAttribute(26, "ChildContent", (RenderFragment)(alert =>
                alert.AddContent(0, "Thank you for sharing PriveRex!")));
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "mt-2");
        builder.OpenComponent<MudButton>(29);
        builder.AddComponentParameter(30, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => HandleOpenChanged(false)));
        builder.AddComponentParameter(31, "Variant", Variant.Filled);
        builder.AddComponentParameter(32, "Color", Color.Secondary);
        builder.AddAttribute(33, "ChildContent", (RenderFragment)(button => button.AddContent(0, "Close")));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
    }

    private void BuildFormContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "mb-3");
        builder.OpenComponent<MudTextField<string>>(2);
        builder.AddComponentParameter(3, "Label", "Your Name");
        builder.AddComponentParameter(4, "Variant", Variant.Outlined);
        builder.AddComponentParameter(5, "Required", true);
        // Immediate pushes the value on every input instead of on blur, so _senderName is current
        // when Send is clicked.
        builder.AddComponentParameter(6, "Immediate", true);
        builder.AddComponentParameter(7, "Value", _senderName);
        builder.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _senderName = value));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "mb-3");
        builder.OpenComponent<MudTextField<string>>(11);
        builder.AddComponentParameter(12, "InputType", InputType.Email);
        builder.AddComponentParameter(13, "Label", "Recipient Email Address");
        builder.AddComponentParameter(14, "Variant", Variant.Outlined);
        builder.AddComponentParameter(15, "Required", true);
        builder.AddComponentParameter(16, "Immediate", true);
        builder.AddComponentParameter(17, "Value", _email);
        builder.AddComponentParameter(18, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _email = value));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenComponent<MudButton>(19);
        builder.AddComponentParameter(20, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Submit));
        builder.AddComponentParameter(21, "Color", Color.Primary);
        builder.AddComponentParameter(22, "Variant", Variant.Filled);
        builder.AddAttribute(23, "ChildContent", (RenderFragment)(button => button.AddContent(0, "Send")));
        builder.CloseComponent();
    }

    protected override void OnParametersSet()
    {
        // Example: the parent switches Show from false to true, and _wasOpen is false, so Reset
        // clears the fields and the alert. A later parameter pass while the drawer is still open
        // skips Reset because _wasOpen is true.
        if (Show)
        {
            _loaded = true;

            if (!_wasOpen)
            {
                Reset();
            }
        }

        _wasOpen = Show;
    }

    private async Task HandleOpenChanged(bool isOpen)
    {
        // Assigned locally so the next render reflects the new state without waiting for the
        // parent to pass Show back.
        Show = isOpen;
        if (!isOpen)
        {
            // With _loaded false, BuildRenderTree emits nothing, so the drawer and form leave the
            // tree and _form keeps the old reference.
            _loaded = false;
        }

        await ShowChanged.InvokeAsync(isOpen);
    }

    private async Task Submit()
    {
		if (_form == null)
		{
			return;
		}

		// Runs the Required checks on both fields, and IsValid is read only after validation
		// completes.
		await _form.Validate();
		if (!_form.IsValid)
		{
			return;
		}

		try
		{
            // Both values travel as query parameters on a POST with no body, and Flurl encodes
            // them. Any exception, including Flurl's error for a non-success status, lands in the
            // catch block.
            await AppSettings.ApiUrl
                .AppendPathSegment("main/SendShareAppEmail")
                .AppendQueryParam("toAddress", _email)
                .AppendQueryParam("fromName", _senderName)
                .PostAsync();
        }
        catch (Exception ex)
		{
			// The entered values are kept, so the user can retry without retyping.
			_submitted = false;
			Logger.LogError(ex, "Share flyout - Failed to call API to send share link");
			AppService.ShowErrorMessage("Failed to send share link, please try again.");
			return;
		}

        // Tracked only after the call succeeded, so failed sends are not counted.
        TelemetryClient.TrackEvent("Shared App via Email");

        _email = string.Empty;
        _senderName = string.Empty;

        // The EventCallback re-renders the component after Submit completes, which shows the alert
        // along with the emptied fields.
        _submitted = true;
    }

    /// <summary>
    /// Called only from OnParametersSet, when the drawer opens after having been closed.
    /// </summary>
    private void Reset()
    {
        _submitted = false;
        _senderName = string.Empty;
        _email = string.Empty;
    }

}
