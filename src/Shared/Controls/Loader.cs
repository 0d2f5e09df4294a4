/*
 * Draws a div holding an indeterminate progress bar in the primary colour while Visible is true,
 * plus a text line when Message has non-whitespace content. The two parts are checked separately,
 * so a message can show without the bar and the bar without a message. PreserveSpace defaults to
 * true, which fixes the div at 25px tall even when neither part renders.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;

namespace PriveRex.Shared.Controls
{
	public class Loader : ComponentBase
	{
		protected override void BuildRenderTree(RenderTreeBuilder __builder)
		{
			int __seq0 = 0;
			__builder.OpenElement(__seq0, "div");
			__builder.AddAttribute(__seq0 + 1, "style", HeightStyle);
			if (Visible)
			{
				__builder.OpenComponent<MudProgressLinear>(__seq0 + 2);
				__builder.AddComponentParameter(__seq0 + 3, "Color", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Color>(global::MudBlazor.Color.Primary));
				__builder.AddComponentParameter(__seq0 + 4, "Indeterminate", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Boolean>(true));
				__builder.CloseComponent();
			}
			// A message of only spaces, such as "  ", counts as absent and draws no text.
			if (!string.IsNullOrWhiteSpace(Message))
			{
				__builder.OpenComponent<MudText>(__seq0 + 5);
				__builder.AddAttribute(__seq0 + 6, "ChildContent", (RenderFragment)((__builder2) =>
				{
					__builder2.AddContent(__seq0 + 7, Message);
				}));
				__builder.CloseComponent();
			}
			__builder.CloseElement();
		}

		/// <summary>
		/// Empty when PreserveSpace is false, leaving the div to take its height from its content.
		/// </summary>
		public string HeightStyle => PreserveSpace ? "height: 25px;" : "";
		[Parameter] public bool Visible { get; set; } = true;
		[Parameter] public string Message { get; set; } = string.Empty;
		[Parameter] public bool PreserveSpace { get; set; } = true;
	}
}
