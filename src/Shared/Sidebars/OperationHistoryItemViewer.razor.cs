/*
 * Renders a right-anchored temporary drawer showing one recorded operation-history entry. The
 * parent supplies the entry and the open state. Closing, whether from the drawer itself or the
 * Close button, reports false back through IsOpenChanged. A header always shows the entry's status
 * icon and colour, title, timestamp, record count and Cosmos account, database and container.
 * While open with an entry, the body shows the entry's JSON in one of three ways: as a plain
 * editor for single creates and deletes, as a side-by-side diff for single updates, or as an info
 * alert otherwise.
 */
using PriveRex.Managers;
using PriveRex.Models;
using PriveRex.Shared.Controls;
using PriveRex.Shared.Sidebars;
using PriveRex.Utilities;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using System;
using System.Threading.Tasks;

namespace PriveRex.Shared.Sidebars
{
    public class OperationHistoryItemViewer : ComponentBase
    {
        /// <summary>
        /// Supplies the flyout and window widths read by FlyoutWidth on each render.
        /// </summary>
        [Inject] private AppService AppService { get; set; } = null!;
        [Parameter] public bool IsOpen { get; set; }
        /// <summary>
        /// Invoked with false by Close and forwarded to the drawer's OpenChanged, so the parent
        /// must bind IsOpen two-way for the drawer to actually close.
        /// </summary>
        [Parameter] public EventCallback<bool> IsOpenChanged { get; set; }
        [Parameter] public OperationHistoryItem? Item { get; set; }

        /// <summary>
        /// Twice the shared flyout width, capped at three quarters of the window, or at 100 when
        /// the window width is not yet known (zero or less). For example, a flyout width of 400 and
        /// a window of 1000 give min(800, 750), so "750px". With a window width of 0 the result is
        /// "100px".
        /// </summary>
        private string FlyoutWidth => $"{Math.Min(AppService.FlyoutWidth * 2, AppService.WindowWidth <= 0 ? 100 : Convert.ToInt32(AppService.WindowWidth * 0.75))}px";
        /// <summary>
        /// Only single create and delete entries qualify, and only when TargetJson has non-blank
        /// text. Bulk types never qualify.
        /// </summary>
        private bool ShowSingleJson => Item != null && (Item.Type == OperationType.SingleCreate || Item.Type == OperationType.SingleDelete) && !string.IsNullOrWhiteSpace(Item.TargetJson);
        /// <summary>
        /// Qualifies only for single updates that carry both a before and an after document. Its
        /// operation types do not overlap ShowSingleJson's, so at most one of the two is true.
        /// </summary>
        private bool ShowDiffJson => Item != null && Item.Type == OperationType.SingleUpdate && !string.IsNullOrWhiteSpace(Item.OriginalJson) && !string.IsNullOrWhiteSpace(Item.TargetJson);
        private string SingleJson => Item?.TargetJson ?? string.Empty;
        private string OriginalJson => Item?.OriginalJson ?? string.Empty;
        private string TargetJson => Item?.TargetJson ?? string.Empty;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudDrawer>(0);
            builder.AddComponentParameter(1, "Open", IsOpen);
            // Wraps the parent's callback so a close triggered inside the drawer (Temporary
            // variant) reaches the parent the same way Close does.
            builder.AddComponentParameter(2, "OpenChanged", EventCallback.Factory.Create<bool>(this, IsOpenChanged));
            builder.AddComponentParameter(3, "Anchor", Anchor.End);
            builder.AddComponentParameter(4, "Elevation", 3);
            builder.AddComponentParameter(5, "Variant", DrawerVariant.Temporary);
            builder.AddComponentParameter(6, "Width", FlyoutWidth);
            builder.AddComponentParameter(7, "Class", "pa-5");
            // The header below is built on every render, even when closed or when Item is null.
            // Each getter therefore falls back for a null Item.
            builder.AddAttribute(8, "ChildContent", (RenderFragment)(drawer =>
            {
                drawer.OpenComponent<MudDrawerHeader>(9);
                drawer.AddAttribute(10, "ChildContent", (RenderFragment)(header =>
                {
                    header.OpenElement(11, "div");
                    header.AddAttribute(12, "class", "d-flex flex-row align-center");
                    header.AddAttribute(13, "style", "width: 100%; gap: 16px; min-height: 72px;");

                    header.OpenElement(14, "div");
                    header.AddAttribute(15, "style", "width: 72px; display:flex; align-items:center; justify-content:center;");
                    header.OpenComponent<MudIcon>(16);
                    // A missing Item falls back to Unknown for both the icon and the colour.
                    header.AddComponentParameter(17, "Icon", GetStatusIcon(Item?.Status ?? OperationStatus.Unknown));
                    header.AddComponentParameter(18, "Color", GetStatusColor(Item?.Status ?? OperationStatus.Unknown));
                    header.AddComponentParameter(19, "Style", "font-size: 2.2rem;");
                    header.CloseComponent();
                    header.CloseElement();

                    header.OpenElement(21, "div");
                    header.AddAttribute(22, "class", "d-flex flex-column flex-grow-1");
                    header.AddAttribute(23, "style", "min-width: 0;");
                    header.OpenComponent<MudText>(24);
                    header.AddComponentParameter(25, "Typo", Typo.h4);
                    header.AddAttribute(26, "ChildContent", (RenderFragment)(text => text.AddContent(27, GetTitle())));
                    header.CloseComponent();
                    header.OpenComponent<MudText>(29);
                    header.AddComponentParameter(30, "Typo", Typo.caption);
                    header.AddAttribute(31, "ChildContent", (RenderFragment)(text => text.AddContent(32, GetSecondarySubtitle())));
                    header.CloseComponent();
                    header.CloseElement();

                    header.OpenElement(34, "div");
                    header.AddAttribute(35, "class", "d-flex flex-column align-end");
                    header.AddAttribute(36, "style", "min-width: 0;");
                    header.OpenComponent<MudText>(37);
                    header.AddComponentParameter(38, "Typo", Typo.h4);
                    header.AddAttribute(39, "ChildContent", (RenderFragment)(text => text.AddContent(40, GetRecordCountText())));
                    header.CloseComponent();
                    header.OpenComponent<CosmosResourceHeader>(42);
                    // All three names pass null through when there is no Item.
                    header.AddComponentParameter(43, "AccountName", Item?.ConnectionName);
                    header.AddComponentParameter(44, "DatabaseName", Item?.DatabaseName);
                    header.AddComponentParameter(45, "ContainerName", Item?.ContainerName);
                    header.AddComponentParameter(46, "Typo", Typo.caption);
                    header.AddComponentParameter(47, "Class", "text-right");
                    header.CloseComponent();
                    header.CloseElement();

                    header.CloseElement();
                }));
                drawer.CloseComponent();

                // The body exists only while open with an entry. Closing removes the editors, so
                // the next opening builds them anew from the current Item's JSON.
                if (IsOpen && Item != null)
                {
                    drawer.OpenElement(48, "div");
                    drawer.AddAttribute(49, "class", "d-flex flex-column flex-grow-1");

                    drawer.OpenElement(50, "div");
                    drawer.AddAttribute(51, "class", "flex-grow-1");
                    // The fixed viewport-relative height gives the editor a bounded area. The
                    // 280px is subtracted for the header and button row.
                    drawer.AddAttribute(52, "style", "height: calc(100vh - 280px); min-height: 0;");
                    // Branch order matters only for readability, because the two flags cannot both
                    // be true. Bulk entries and entries with blank JSON fall through to the alert.
                    if (ShowSingleJson)
                    {
                        drawer.OpenComponent<CodeEditor>(53);
                        drawer.AddComponentParameter(54, "InitialContent", SingleJson);
                        drawer.AddComponentParameter(55, "Language", "json");
                        drawer.CloseComponent();
                    }
                    else if (ShowDiffJson)
                    {
                        // OriginalJson is the left (before) side and TargetJson the right (after)
                        // side of the diff.
                        drawer.OpenComponent<DiffCodeEditor>(56);
                        drawer.AddComponentParameter(57, "OriginalContent", OriginalJson);
                        drawer.AddComponentParameter(58, "ModifiedContent", TargetJson);
                        drawer.AddComponentParameter(59, "Language", "json");
                        drawer.CloseComponent();
                    }
                    else
                    {
                        drawer.OpenComponent<MudAlert>(60);
                        drawer.AddComponentParameter(61, "Severity", Severity.Info);
                        drawer.AddComponentParameter(62, "Variant", Variant.Filled);
                        drawer.AddAttribute(63, "ChildContent", (RenderFragment)(alert => alert.AddContent(64, "Json document not available for this history item.")));
                        drawer.CloseComponent();
                    }
                    drawer.CloseElement();

                    drawer.OpenElement(66, "div");
                    drawer.AddAttribute(67, "class", "mt-2");
                    drawer.OpenComponent<MudButton>(68);
                    // Goes through Close, so the button never changes IsOpen locally; the parent
                    // decides.
                    drawer.AddComponentParameter(69, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
                    drawer.AddComponentParameter(70, "Variant", Variant.Filled);
                    drawer.AddComponentParameter(71, "Color", Color.Secondary);
                    drawer.AddAttribute(72, "ChildContent", (RenderFragment)(button => button.AddContent(73, "Close")));
                    drawer.CloseComponent();
                    drawer.CloseElement();

                    drawer.CloseElement();
                }
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Returns raw SVG path markup, which MudIcon accepts as an icon. Success and
        /// SuccessWithErrors return identical markup and differ only in colour from GetStatusColor.
        /// The discard arm covers any status value not listed.
        /// </summary>
        private static string GetStatusIcon(OperationStatus status)
        {
            return status switch
            {
                OperationStatus.Success => @"<path d=""M0 0h24v24H0V0zm0 0h24v24H0V0z"" fill=""none""/><path d=""M16.59 7.58L10 14.17l-3.59-3.58L5 12l5 5 8-8zM12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm0 18c-4.42 0-8-3.58-8-8s3.58-8 8-8 8 3.58 8 8-3.58 8-8 8z""/>",
                OperationStatus.SuccessWithErrors => @"<path d=""M0 0h24v24H0V0zm0 0h24v24H0V0z"" fill=""none""/><path d=""M16.59 7.58L10 14.17l-3.59-3.58L5 12l5 5 8-8zM12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm0 18c-4.42 0-8-3.58-8-8s3.58-8 8-8 8 3.58 8 8-3.58 8-8 8z""/>",
                OperationStatus.Cancelled => @"<path d=""M0 0h24v24H0z"" fill=""none""/><path d=""M1 21h22L12 2 1 21zm12-3h-2v-2h2v2zm0-4h-2v-4h2v4z""/>",
                OperationStatus.Failed => @"<path d=""M0 0h24v24H0z"" fill=""none""/><path d=""M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm1 15h-2v-2h2v2zm0-4h-2V7h2v6z""/>",
                OperationStatus.Unknown => @"<path d=""M0 0h24v24H0z"" fill=""none""/><path d=""M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm1 17h-2v-2h2v2zm2.07-7.75l-.9.92C13.45 12.9 13 13.5 13 15h-2v-.5c0-1.1.45-2.1 1.17-2.83l1.24-1.26c.37-.36.59-.86.59-1.41 0-1.1-.9-2-2-2s-2 .9-2 2H8c0-2.21 1.79-4 4-4s4 1.79 4 4c0 .88-.36 1.68-.93 2.25z""/>",
                _ => @"<path d=""M0 0h24v24H0z"" fill=""none""/><path d=""M11.99 2C6.47 2 2 6.48 2 12s4.47 10 9.99 10C17.52 22 22 17.52 22 12S17.52 2 11.99 2zM12 20c-4.42 0-8-3.58-8-8s3.58-8 8-8 8 3.58 8 8-3.58 8-8 8z""/><path d=""M12.5 7H11v6l5.25 3.15.75-1.23-4.5-2.67z""/>"
            };
        }

        /// <summary>
        /// Two statuses share Warning: SuccessWithErrors and Cancelled. Any unlisted value gets
        /// Primary, so it stays distinct from Unknown's Default.
        /// </summary>
        private static Color GetStatusColor(OperationStatus status)
        {
            return status switch
            {
                OperationStatus.Success => Color.Success,
                OperationStatus.SuccessWithErrors => Color.Warning,
                OperationStatus.Cancelled => Color.Warning,
                OperationStatus.Failed => Color.Error,
                OperationStatus.Unknown => Color.Default,
                _ => Color.Primary
            };
        }

        /// <summary>
        /// Combines the enum name of the status with a friendly type label. For example, Failed
        /// with BulkDelete gives "Failed: Bulk Delete".
        /// </summary>
        private string GetTitle()
        {
            if (Item == null)
                return string.Empty;
            return $"{Item.Status}: {GetTypeLabel(Item.Type)}";
        }

        /// <summary>
        /// The count is always shown with the "Record(s)" suffix, including "0 Record(s)" when no
        /// entry is set.
        /// </summary>
        private string GetRecordCountText()
        {
            if (Item == null)
                return "0 Record(s)";
            return $"{Item.RecordsProcessed} Record(s)";
        }

        /// <summary>
        /// The start time is stored in UTC and converted to the viewer's local time before
        /// formatting. Only bulk entries append a duration.
        /// </summary>
        private string GetSecondarySubtitle()
        {
            if (Item == null)
                return string.Empty;

            string dateText = Item.StartedAtUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
            if (!Item.IsBulkOperation)
                return dateText;

            TimeSpan d = Item.Duration;
            // Rebuilds the duration from its day, hour, minute and second parts, dropping
            // fractional seconds before formatting. For example, 1 minute 5.8 seconds becomes
            // 00:01:05.
            TimeSpan ts = new(d.Days, d.Hours, d.Minutes, d.Seconds);
            return dateText + " | Duration: " + ts.LongTimeString();
        }

        /// <summary>
        /// Any type outside the seven listed falls back to its enum name, so new types still get a
        /// non-empty title.
        /// </summary>
        private static string GetTypeLabel(OperationType type)
        {
            return type switch
            {
                OperationType.SingleCreate => "Create",
                OperationType.SingleUpdate => "Update",
                OperationType.SingleDelete => "Delete",
                OperationType.BulkCreate => "Bulk Create",
                OperationType.BulkUpdate => "Bulk Update",
                OperationType.BulkDelete => "Bulk Delete",
                OperationType.BulkTransfer => "Bulk Transfer",
                _ => type.ToString()
            };
        }

        /// <summary>
        /// Only reports the request to close. IsOpen stays as it is until the parent passes back
        /// false.
        /// </summary>
        private Task Close() => IsOpenChanged.InvokeAsync(false);
    }
}
