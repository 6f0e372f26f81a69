/*
 * Renders its child content only when the window is wide or all columns are set visible, and
 * renders nothing otherwise.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace LorraTix.Components
{
	public class HideOnSmallScreen : ComponentBase
	{
		[Parameter] public RenderFragment? ChildContent { get; set; }

		[Parameter] public bool IsWideWindow { get; set; }

		[Parameter] public bool IsAllColumnsVisible { get; set; }

		private bool IsVisible => (IsWideWindow || IsAllColumnsVisible);

		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			if (IsVisible)
			{
				builder.AddContent(0, ChildContent);
			}
		}
	}
}
