/*
 * Shows a right-anchored temporary MudBlazor drawer with a property/schema analysis of a query
 * result. The render tree is built by hand, and the parent owns the open state: Show and Close
 * only raise IsOpenChanged, and the new state comes back through the IsOpen parameter.
 * OnParametersSetAsync rebuilds the analysis from QueryResults on every parameter pass and caches
 * it in _analysis, which BuildRenderTree reads. A loader stands in while _analysis is null, and an
 * overlay with an upgrade banner covers the content for users without the Pro permission.
 */
using PriveRex.Managers;
using PriveRex.Models;
using PriveRex.Shared.Controls;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace PriveRex.Shared.Sidebars;

public class DataSchemaViewer : ComponentBase
{
    [Parameter]
    public QueryResultModel? QueryResults { get; set; }

    [Parameter]
    public bool IsOpen { get; set; }

    [Parameter]
    public EventCallback<bool> IsOpenChanged { get; set; }

    [Inject]
    private AppService AppService { get; set; } = null!;

    [Inject]
    private AccountManager AccountManager { get; set; } = null!;

    [Inject]
    private AppSettingsManager AppSettingsManager { get; set; } = null!;

    [Inject]
    private DataManagerFactory DataManagerFactory { get; set; } = null!;

    /// <summary>
    /// Filled by OnParametersSetAsync and cleared by Close; null makes the drawer body show the
    /// loader instead of DataSchemaAnalysis.
    /// </summary>
    private DataAnalysis? _analysis;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The integer arguments are Blazor sequence numbers, which must stay fixed per source
        // position so the renderer can diff correctly; new nodes need new unique numbers rather
        // than renumbering.
        builder.OpenComponent<MudDrawer>(0);
        builder.AddComponentParameter(1, "Open", IsOpen);
        // Passes the drawer's own open/close changes straight to the parent's callback, so closing
        // from the drawer updates the parent's state too.
        builder.AddComponentParameter(2, "OpenChanged", EventCallback.Factory.Create<bool>(this, IsOpenChanged));
        builder.AddComponentParameter(3, "Anchor", Anchor.End);
        builder.AddComponentParameter(4, "Elevation", 2);
        builder.AddComponentParameter(5, "Variant", DrawerVariant.Temporary);
        builder.AddComponentParameter(6, "Width", AppService.FlyoutWidthLargePx);
        builder.AddComponentParameter(7, "Class", "pa-5");
        builder.AddAttribute(8, "ChildContent", (RenderFragment)(drawer =>
        {
            drawer.OpenComponent<MudDrawerHeader>(9);
            drawer.AddAttribute(10, "ChildContent", (RenderFragment)(header =>
            {
                header.OpenComponent<MudText>(11);
                header.AddComponentParameter(12, "Typo", Typo.h2);
                header.AddAttribute(13, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddContent(14, "Document Analysis");
                }));
                header.CloseComponent();
            }));
            drawer.CloseComponent();

            // The body is built only while open, so no analysis UI or overlay exists in the tree
            // while the drawer is closed.
            if (IsOpen)
            {
                drawer.OpenElement(15, "div");
                drawer.AddAttribute(16, "class", "d-flex flex-column flex-grow-1");

                drawer.OpenComponent<MudOverlay>(17);
                // Shown whenever the user lacks Pro; AutoClose false keeps a click from dismissing
                // it, and Absolute limits it to this container rather than the whole page.
                drawer.AddComponentParameter(18, "Visible", !AccountManager.HasPermission(Models.User.UserPermissions.Pro));
                drawer.AddComponentParameter(19, "DarkBackground", true);
                drawer.AddComponentParameter(20, "Absolute", true);
                drawer.AddComponentParameter(21, "AutoClose", false);
                drawer.AddComponentParameter(22, "Style", "align-items: start; padding-top: 100px !important;");
                drawer.AddAttribute(23, "ChildContent", (RenderFragment)(overlay =>
                {
                    overlay.OpenComponent<ProBanner>(24);
                    overlay.AddAttribute(25, "ChildContent", (RenderFragment)(banner =>
                    {
                        banner.AddMarkupContent(26, "\r\n                    Perform a full property/schema analysis on any quuery result, getting fast insights into data types and other important information!\r\n                ");
                    }));
                    overlay.CloseComponent();
                }));
                drawer.CloseComponent();

                if (_analysis == null)
                {
                    drawer.OpenComponent<Loader>(27);
                    drawer.AddComponentParameter(28, "Message", "Analyzing Data...");
                    drawer.CloseComponent();
                }
                else
                {
                    drawer.OpenElement(29, "div");
                    drawer.AddAttribute(30, "class", "flex-grow-1");
                    drawer.OpenComponent<DataSchemaAnalysis>(31);
                    drawer.AddComponentParameter(32, "Analysis", _analysis);
                    drawer.CloseComponent();
                    drawer.CloseElement();
                }

                drawer.OpenElement(33, "div");
                drawer.AddAttribute(34, "class", "mt-5");
                drawer.OpenComponent<MudStack>(35);
                drawer.AddComponentParameter(36, "Row", true);
                drawer.AddComponentParameter(37, "Spacing", 4);
                drawer.AddAttribute(38, "ChildContent", (RenderFragment)(stack =>
                {
                    stack.OpenComponent<MudButton>(39);
                    stack.AddComponentParameter(40, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
                    stack.AddComponentParameter(41, "Variant", Variant.Filled);
                    stack.AddComponentParameter(42, "Color", Color.Secondary);
                    stack.AddAttribute(43, "ChildContent", (RenderFragment)(button =>
                    {
                        button.AddContent(44, "Close");
                    }));
                    stack.CloseComponent();
                }));
                drawer.CloseComponent();
                drawer.CloseElement();

                drawer.CloseElement();
            }
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Runs on every parameter update, including ones that only change IsOpen, so the analysis is
    /// rebuilt each time. With QueryResults null, _analysis keeps whatever it held before.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        if (QueryResults != null)
        {
            QueryResults.BuildAnalysis();
            _analysis = QueryResults.Analysis;
        }
    }

    /// <summary>
    /// Notifies the parent first, then drops the cached analysis. The next parameter pass with
    /// non-null QueryResults rebuilds it, so the loader is seen only if QueryResults is null.
    /// </summary>
    private async Task Close()
    {
        await IsOpenChanged.InvokeAsync(false);
        _analysis = null;
    }

    /// <summary>
    /// Does not set IsOpen itself; the drawer opens only when the parent handles the callback and
    /// passes IsOpen = true back.
    /// </summary>
    public async Task Show()
    {
        await IsOpenChanged.InvokeAsync(true);
    }
}
