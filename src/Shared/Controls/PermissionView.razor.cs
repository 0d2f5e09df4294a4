/*
 * Shows ChildContent when Permission is set and AccountManager reports that it is held, and
 * otherwise shows NoPermissions.
 */
using PriveRex.Managers;
using PriveRex.Models.User;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace PriveRex.Shared.Controls
{
	public class PermissionView : ComponentBase
	{
		protected override void BuildRenderTree(RenderTreeBuilder __builder)
		{
			// A null Permission falls to NoPermissions without consulting AccountManager.
			if (Permission.HasValue && AccountManager.HasPermission(Permission.Value))
			{
				__builder.AddContent(0, ChildContent);
			}
			else
			{
				// The branches use different sequence numbers, so each keeps its own frame when
				// rendering swaps between them.
				__builder.AddContent(1, NoPermissions);
			}
		}

		[Inject] AccountManager AccountManager { get; set; } = null!;
		[Parameter] public UserPermissions? Permission { get; set; }
		[Parameter] public RenderFragment? ChildContent { get; set; }
		[Parameter] public RenderFragment? NoPermissions { get; set; }
	}
}
