/*
 * Shows a pinned document in a temporary MudDrawer anchored to the end side, with the resource it
 * came from, when it was pinned, and its JSON in a code editor. The parent owns the open state.
 * IsOpen drives the drawer, and both the drawer's own changes and the Close button report false
 * through IsOpenChanged without changing anything locally. The body is built only while IsOpen is
 * true, so each opening builds the editor again from the current document's JSON.
 */
using PriveRex.Managers;
using PriveRex.Models;
using PriveRex.Shared.Controls;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace PriveRex.Shared.Sidebars
{
	public class PinnedDocumentViewer : ComponentBase
	{
		/// <summary>
		/// Indicates whether the viewer drawer is open.
		/// </summary>
		[Parameter]
		public bool IsOpen { get; set; }

		/// <summary>
		/// Notified when the drawer open state changes so two-way binding works correctly.
		/// </summary>
		[Parameter]
		public EventCallback<bool> IsOpenChanged { get; set; }

		/// <summary>
		/// The pinned document to view.
		/// </summary>
		[Parameter]
		public PinnedDocument? Document { get; set; }

		/// <summary>
		/// Falls back to an empty string when there is no document or it has no JSON, so the editor
		/// always receives a non-null value.
		/// </summary>
		private string DocumentJsonContent => Document?.JsonContent ?? string.Empty;

		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			// Sequence numbers are fixed literals for each source position so Blazor's diffing can
			// match frames between renders. Gaps are allowed, but the numbers must not be computed
			// at run time.
			builder.OpenComponent<MudDrawer>(0);
			builder.AddComponentParameter(1, "Open", IsOpen);
			// Forwards the drawer's own open-state changes to the parent unchanged, which keeps
			// IsOpen controlled by the parent.
			builder.AddComponentParameter(2, "OpenChanged", EventCallback.Factory.Create<bool>(this, IsOpenChanged));
			builder.AddComponentParameter(3, "Anchor", Anchor.End);
			builder.AddComponentParameter(4, "Elevation", 2);
			builder.AddComponentParameter(5, "Variant", DrawerVariant.Temporary);
			builder.AddComponentParameter(6, "Width", AppService.FlyoutWidthPx);
			builder.AddComponentParameter(7, "Class", "pa-5");
			builder.AddAttribute(8, "ChildContent", (RenderFragment)(drawer =>
			{
				drawer.OpenComponent<MudDrawerHeader>(9);
				drawer.AddAttribute(10, "ChildContent", (RenderFragment)(header =>
				{
					header.OpenComponent<MudText>(11);
					header.AddComponentParameter(12, "Typo", Typo.h2);
					header.AddAttribute(13, "ChildContent", (RenderFragment)(title => title.AddContent(14, "Pinned Document")));
					header.CloseComponent();
				}));
				drawer.CloseComponent();

				// When the drawer is closed this subtree is dropped, which disposes the editor.
				// Reopening builds a fresh one from DocumentJsonContent.
				if (IsOpen)
				{
					drawer.OpenElement(15, "div");
					drawer.AddAttribute(16, "class", "d-flex flex-column flex-grow-1");

					drawer.OpenElement(17, "div");
					drawer.AddAttribute(18, "class", "mb-2");
					// With no document this block is an empty spacer and the editor below shows an
					// empty string.
					if (Document != null)
					{
						drawer.OpenComponent<CosmosResourceHeader>(19);
						drawer.AddComponentParameter(20, "AccountName", Document.ConnectionName);
						drawer.AddComponentParameter(21, "DatabaseName", Document.DatabaseName);
						drawer.AddComponentParameter(22, "ContainerName", Document.ContainerName);
						drawer.CloseComponent();

						drawer.OpenComponent<MudText>(24);
						drawer.AddComponentParameter(25, "Typo", Typo.caption);
						drawer.AddAttribute(26, "ChildContent", (RenderFragment)(text =>
						{
							text.AddContent(27, "Pinned: ");
							// Converts the stored UTC pin time to the local time zone of the
							// running process and formats it with the current culture's short date
							// and short time pattern ("g").
							text.AddContent(28, Document.PinnedAtUtc.ToLocalTime().ToString("g"));
						}));
						drawer.CloseComponent();
					}
					drawer.CloseElement();

					drawer.OpenElement(30, "div");
					drawer.AddAttribute(31, "class", "flex-grow-1");
					drawer.OpenElement(32, "div");
					// The scroll area is the viewport height minus a fixed 260px, so long JSON
					// scrolls inside this box instead of stretching the drawer.
					drawer.AddAttribute(33, "style", "height: calc(100vh - 260px); overflow-y:auto;");
					drawer.OpenComponent<CodeEditor>(34);
					drawer.AddComponentParameter(35, "InitialContent", DocumentJsonContent);
					drawer.AddComponentParameter(36, "Language", "json");
					drawer.CloseComponent();
					drawer.CloseElement();
					drawer.CloseElement();

					drawer.OpenElement(38, "div");
					drawer.AddAttribute(39, "class", "mt-2");
					drawer.OpenComponent<MudStack>(40);
					drawer.AddComponentParameter(41, "Row", true);
					drawer.AddComponentParameter(42, "Spacing", 4);
					drawer.AddAttribute(43, "ChildContent", (RenderFragment)(stack =>
					{
						stack.OpenComponent<MudButton>(44);
						stack.AddComponentParameter(45, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
						stack.AddComponentParameter(46, "Variant", Variant.Filled);
						stack.AddComponentParameter(47, "Color", Color.Secondary);
						stack.AddAttribute(48, "ChildContent", (RenderFragment)(button => button.AddContent(49, "Close")));
						stack.CloseComponent();
					}));
					drawer.CloseComponent();
					drawer.CloseElement();

					drawer.CloseElement();
				}
			}));
			builder.CloseComponent();
		}

		private async Task Close()
		{
			// Only asks the parent to close. The drawer actually closes when the parent passes
			// IsOpen = false back in.
			await IsOpenChanged.InvokeAsync(false);
		}

		[Inject]
		private AppService AppService { get; set; } = null!;
	}
}
