/*
 * Renders a flat, info-colored Telerik icon button that restarts a tutorial when clicked. The
 * click handler resets the tutorial named by TutorialId through the injected TutorialService and
 * then starts it. The button shows a "Help" label only when ShowText is set.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Text.Json;
using System.Threading.Tasks;
using LorraTix.Services.UI;
using Telerik.Blazor.Components;
using Telerik.FontIcons;

namespace LorraTix.Components.Common
{
    public class TutorialButton: ComponentBase
    {
        [Inject]
        private Services.UI.TutorialService TutorialService { get; set; } = null!;

        /// <summary>
        /// The same id goes to both the reset and the start call, so both act on one tutorial.
        /// </summary>
        [Parameter]
        public string TutorialId { get; set; } = "main";

        /// <summary>
        /// Appended after the fixed tutorial-help-button class. If it is left null, string
        /// concatenation treats it as empty and the result is "tutorial-help-button ".
        /// </summary>
        [Parameter]
        public string Class { get; set; } = null!;

        [Parameter]
        public bool ShowText { get; set; } = false;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<TelerikButton>(0);
            builder.AddComponentParameter(1, "Icon", (FontIcon)233);
            builder.AddComponentParameter(2, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, StartTutorial));
            builder.AddComponentParameter(3, "FillMode", "flat");
            builder.AddComponentParameter(4, "ThemeColor", "info");
            builder.AddComponentParameter(5, "Title", "Start Tutorial");
            builder.AddComponentParameter(6, "Class", "tutorial-help-button " + Class);
            // With ShowText false the fragment adds nothing, which leaves an icon-only button
            // carrying just the Start Tutorial title.
            builder.AddComponentParameter(7, "ChildContent", (RenderFragment)(childBuilder =>
            {
                if (ShowText)
                {
                    childBuilder.AddMarkupContent(8, "<span>Help</span>");
                }
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Reset is awaited before start, so the two service calls never overlap.
        /// </summary>
        private async Task StartTutorial()
        {
            await TutorialService.ResetTutorialAsync(TutorialId);
            await TutorialService.SafeStartTutorialAsync(TutorialId, true);
        }
    }
}
