/*
 * Draws a div that holds a MudAlert only when ErrorMessage is not null or empty. IsWarning picks
 * Warning or Error severity. The message is HTML-encoded, its newlines become line breaks, and it
 * is emitted as raw markup followed by any ChildContent. With PreserveSpace, the div keeps a
 * minimum height of 50px even when no alert is drawn.
 */
using System.Net;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;

namespace PriveRex.Shared.Controls
{
	public class ErrorBox : ComponentBase
	{
		protected override void BuildRenderTree(RenderTreeBuilder __builder)
		{
			int __seq0 = 0;
			__builder.OpenElement(__seq0, "div");
			// HeightStyle is empty when PreserveSpace is false, so the style value is just ";".
			__builder.AddAttribute(__seq0 + 1, "style", HeightStyle + ";");
			__builder.AddAttribute(__seq0 + 2, "class", "my-1");
			// A null or empty message leaves only the bare wrapper div.
			if (!string.IsNullOrEmpty(ErrorMessage))
			{
				__builder.OpenComponent<MudAlert>(__seq0 + 3);
				__builder.AddComponentParameter(__seq0 + 4, "Severity", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Severity>(_severity));
				__builder.AddComponentParameter(__seq0 + 5, "Elevation", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Int32>(1));
				__builder.AddComponentParameter(__seq0 + 6, "Variant", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Variant>(global::MudBlazor.Variant.Text));
				__builder.AddAttribute(__seq0 + 7, "ChildContent", (RenderFragment)((__builder2) =>
				{
					__builder2.AddContent(__seq0 + 8, RawErrorMessage);
					__builder2.AddMarkupContent(__seq0 + 9, "\r\n\t\t");
					__builder2.AddContent(__seq0 + 10, ChildContent);
				}));
				__builder.CloseComponent();
			}
			__builder.CloseElement();
		}

		[Parameter] public string? ErrorMessage { get; set; }
		[Parameter] public bool IsWarning { get; set; }
		[Parameter] public RenderFragment? ChildContent { get; set; }
		/// <summary>
		/// Encoding runs before the newline swap, so only the inserted "&lt;br /&gt;" tags stay
		/// live markup; "a&lt;b\nc" becomes "a&amp;lt;b&lt;br /&gt;c".
		/// </summary>
		MarkupString RawErrorMessage => new(ErrorMessage is null ? "" : WebUtility.HtmlEncode(ErrorMessage).Replace("\n", "<br />"));
		public string HeightStyle => PreserveSpace ? "min-height: 50px" : "";
		Severity _severity => IsWarning ? Severity.Warning : Severity.Error;
		[Parameter] public bool PreserveSpace { get; set; } = false;
	}
}
