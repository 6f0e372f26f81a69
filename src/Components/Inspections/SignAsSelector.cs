/*
 * Shows a modal window that lets the user sign either with the inspector details already held by
 * SignatureService or with a new signature drawn in a SignaturePopup dialog. Open reads the stored
 * inspector when the window opens. If one exists, the "Sign as" button is enabled and labelled
 * with that name. Each path ends with a call to Close: the saved inspector, the newly drawn one,
 * or null from the window's Close action. A new signature is first saved through SignatureService,
 * so later openings offer it as the saved choice.
 */
using LorraTix.Inspection.Manager.Models.Workpack;
using LorraTix.Services.Workpack;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System;
using System.Threading.Tasks;
using Telerik.Blazor;
using Telerik.Blazor.Components;
using Telerik.DataSource;
using Telerik.FontIcons;

namespace LorraTix.Components.Inspections
{
    public class SignAsSelector : DialogBase
    {
        /// <summary>
        /// Icon for the saved-signature button, cast from a raw enum value.
        /// </summary>
        private const FontIcon SavedSignatureIcon = (FontIcon)198;

        /// <summary>
        /// Set to true only in Open, when SignatureService returns stored details. Nothing in this
        /// class sets it back to false.
        /// </summary>
        private bool _isSignatureSet = false;

        /// <summary>
        /// Name of the stored inspector, used as the label of the "Sign as" button.
        /// </summary>
        private string _savedInspectorName;

        [Inject]
        private SignatureService SignatureService { get; set; }

        /// <summary>
        /// Holds the inspector built from the most recent completed SignaturePopup and is replaced
        /// on each one.
        /// </summary>
        private Inspector SignPerson { get; set; } = new Inspector();

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<TelerikWindow>(0);
            builder.AddComponentParameter(1, "Width", "min(450px, 90vw)");
            builder.AddComponentParameter(2, "Height", "120px");
            builder.AddComponentParameter(3, "Centered", true);
            builder.AddComponentParameter(4, "Modal", true);
            builder.AddComponentParameter(5, "Visible", IsVisible);
            // Writes the window's own visibility changes back to IsVisible, so the two stay in
            // step when the window hides itself.
            builder.AddComponentParameter(6, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value => IsVisible = value));

            builder.AddAttribute(7, "WindowTitle", (RenderFragment)(title =>
            {
                title.AddMarkupContent(8, "<strong>Sign with</strong>");
            }));

            builder.AddAttribute(9, "WindowActions", (RenderFragment)(actions =>
            {
                actions.OpenComponent<WindowAction>(10);
                actions.AddComponentParameter(11, "Name", "Close");
                // The title-bar close action passes null to Close, meaning no inspector was
                // chosen.
                actions.AddComponentParameter(12, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Close(null)));
                actions.CloseComponent();
            }));

            builder.AddAttribute(13, "WindowContent", (RenderFragment)(content =>
            {
                content.OpenComponent<TelerikStackLayout>(14);
                content.AddComponentParameter(15, "Orientation", StackLayoutOrientation.Horizontal);
                content.AddComponentParameter(16, "Spacing", "5px");
                content.AddAttribute(17, "ChildContent", (RenderFragment)(stack =>
                {
                    stack.OpenComponent<TelerikButton>(18);
                    stack.AddComponentParameter(19, "Icon", SavedSignatureIcon);
                    stack.AddComponentParameter(20, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SignWithSavedDetails));
                    // The saved-signature button stays disabled until Open has found stored
                    // details.
                    stack.AddComponentParameter(21, "Enabled", _isSignatureSet);
                    stack.AddAttribute(22, "ChildContent", (RenderFragment)(button =>
                    {
                        button.AddMarkupContent(23, "\r\n                Sign as ");
                        button.AddContent(24, _savedInspectorName);
                    }));
                    stack.CloseComponent();

                    stack.AddMarkupContent(25, "\r\n            ");

                    stack.OpenComponent<TelerikButton>(26);
                    stack.AddComponentParameter(27, "ThemeColor", "primary");
                    stack.AddComponentParameter(28, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateNewSignature));
                    stack.AddAttribute(29, "ChildContent", (RenderFragment)(button =>
                    {
                        button.AddMarkupContent(30, "\r\n                New signature\r\n            ");
                    }));
                    stack.CloseComponent();
                }));
                content.CloseComponent();
            }));

            builder.CloseComponent();

            builder.AddMarkupContent(31, "\r\n");
            // A SignaturePopup is rendered beside the window. CreateNewSignature opens the popup
            // through DialogService by its type.
            builder.OpenComponent<SignaturePopup>(32);
            builder.CloseComponent();
        }

        /// <summary>
        /// base.Open runs before the store is read. When nothing is stored, the early return leaves
        /// the button state and name unchanged.
        /// </summary>
        public override void Open()
        {
            base.Open();

            var inspector = LoadInspectorDetails();
            if (inspector == null)
            {
                return;
            }

            _isSignatureSet = true;
            _savedInspectorName = inspector.Name;
        }

        private Inspector LoadInspectorDetails()
        {
            return SignatureService.Get();
        }

        /// <summary>
        /// Reads the store again at click time instead of reusing the name cached by Open, so Close
        /// receives the currently stored Inspector.
        /// </summary>
        private void SignWithSavedDetails()
        {
            Close(LoadInspectorDetails());
        }

        private async Task CreateNewSignature(Microsoft.AspNetCore.Components.Web.MouseEventArgs args)
        {
            // Waits for the popup's result. A null result means the popup was dismissed without a
            // signature.
            var result = await DialogService.OpenAsync<Inspector>(typeof(SignaturePopup));

            // user wanted to exit
            if (result == null)
            {
                return;
            }

            // Copies only Signature and Name into a new Inspector, so nothing else from the
            // popup's result is carried forward.
            SignPerson = new Inspector()
            {
                Signature = result.Signature,
                Name = result.Name
            };

            // The new details are saved before Close, so the store already holds them when the
            // caller gets the result.
            SignatureService.Set(SignPerson);

            Close(SignPerson);
            // Requests a re-render after Close.
            StateHasChanged();
        }
    }
}
