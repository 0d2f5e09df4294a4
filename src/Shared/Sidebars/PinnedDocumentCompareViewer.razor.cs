/*
 * Renders a right-anchored temporary drawer that compares two JSON documents side by side in a
 * diff editor, with a label above each side and a close button. The open state is two-way bound:
 * IsOpen drives the drawer, and both the drawer's own close event and the button send false
 * through IsOpenChanged. The parent must then update IsOpen. The drawer body is built only while
 * IsOpen is true, so the diff editor is created on opening and removed on closing.
 */
using PriveRex.Managers;
using PriveRex.Shared.Controls;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace PriveRex.Shared.Sidebars;

public class PinnedDocumentCompareViewer : ComponentBase
{
	[Parameter]
	public bool IsOpen { get; set; }

	[Parameter]
	public EventCallback<bool> IsOpenChanged { get; set; }

	[Parameter]
	public string LeftLabel { get; set; }

	[Parameter]
	public string LeftJson { get; set; }

	[Parameter]
	public string RightLabel { get; set; }

	[Parameter]
	public string RightJson { get; set; }

	/// <summary>
	/// A null document becomes an empty string, so a missing side diffs as empty text instead of
	/// passing null to the editor.
	/// </summary>
	private string LeftJsonDisplay => LeftJson ?? string.Empty;

	private string RightJsonDisplay => RightJson ?? string.Empty;

	[Inject]
	private AppService AppService { get; set; }

	/// <summary>
	/// This only notifies the parent. The drawer stays visible until the parent sets IsOpen to
	/// false and the component renders again.
	/// </summary>
	private async Task Close()
	{
		await IsOpenChanged.InvokeAsync(false);
	}

	/// <summary>
	/// The sequence numbers are fixed literals that Blazor uses to match nodes between renders, so
	/// they must stay unique and unchanged. A new node needs a new number.
	/// </summary>
	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenComponent<MudDrawer>(0);
		builder.AddComponentParameter(1, "Open", IsOpen);
		// The parent's callback is passed straight through, so a close started by the drawer
		// itself reaches the parent the same way as the Close button.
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
				header.AddAttribute(13, "ChildContent", (RenderFragment)(title => title.AddContent(14, "Compare Pinned Documents")));
				header.CloseComponent();
			}));
			drawer.CloseComponent();

			// While the drawer is closed, only the header is rendered.
			if (IsOpen)
			{
				drawer.OpenElement(15, "div");
				drawer.AddAttribute(16, "class", "d-flex flex-column flex-grow-1");

				drawer.OpenElement(17, "div");
				drawer.AddAttribute(18, "class", "d-flex flex-row gap-4 mb-2");
				drawer.OpenComponent<MudText>(19);
				drawer.AddComponentParameter(20, "Typo", Typo.body2);
				drawer.AddComponentParameter(21, "Class", "flex-grow-1");
				drawer.AddAttribute(22, "ChildContent", (RenderFragment)(label => label.AddContent(23, LeftLabel)));
				drawer.CloseComponent();
				drawer.AddMarkupContent(24, "\r\n\t\t\t\t");
				drawer.OpenComponent<MudText>(25);
				drawer.AddComponentParameter(26, "Typo", Typo.body2);
				drawer.AddComponentParameter(27, "Class", "flex-grow-1");
				drawer.AddAttribute(28, "ChildContent", (RenderFragment)(label => label.AddContent(29, RightLabel)));
				drawer.CloseComponent();
				drawer.CloseElement();
				drawer.AddMarkupContent(30, "\r\n\t\t\t");

				drawer.OpenElement(31, "div");
				drawer.AddAttribute(32, "class", "flex-grow-1");
				// The editor's height is the viewport height minus a fixed 260px. min-height: 0
				// lets this flex child shrink below its content size instead of overflowing the
				// drawer.
				drawer.AddAttribute(33, "style", "height: calc(100vh - 260px); min-height: 0;");
				drawer.OpenComponent<DiffCodeEditor>(34);
				// The left document is passed as the original and the right as the modified one,
				// so differences read from left to right.
				drawer.AddComponentParameter(35, "OriginalContent", LeftJsonDisplay);
				drawer.AddComponentParameter(36, "ModifiedContent", RightJsonDisplay);
				drawer.AddComponentParameter(37, "Language", "json");
				drawer.CloseComponent();
				drawer.CloseElement();
				drawer.AddMarkupContent(38, "\r\n\t\t\t");

				drawer.OpenElement(39, "div");
				drawer.AddAttribute(40, "class", "mt-2");
				drawer.OpenComponent<MudStack>(41);
				drawer.AddComponentParameter(42, "Row", true);
				drawer.AddComponentParameter(43, "Spacing", 4);
				drawer.AddAttribute(44, "ChildContent", (RenderFragment)(stack =>
				{
					stack.OpenComponent<MudButton>(45);
					// The button goes through Close, which reports false to the parent like a
					// close started by the drawer.
					stack.AddComponentParameter(46, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
					stack.AddComponentParameter(47, "Variant", Variant.Filled);
					stack.AddComponentParameter(48, "Color", Color.Secondary);
					stack.AddAttribute(49, "ChildContent", (RenderFragment)(text => text.AddContent(50, "Close")));
					stack.CloseComponent();
				}));
				drawer.CloseComponent();
				drawer.CloseElement();

				drawer.CloseElement();
			}
		}));
		builder.CloseComponent();
	}
}
