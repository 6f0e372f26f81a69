/*
 * Renders a modal dialog with a title, an optional colored status badge, a message, an OK button
 * and an optional Cancel button, all built by hand in BuildRenderTree. Callers await ShowAsync or
 * its shortcuts ConfirmAsync and AlertAsync. These copy their arguments into the parameter
 * properties, call the base class's Open and return the base ResultTask with its result cast to
 * bool. The OK button calls Close(true) and the Cancel button calls Close(false).
 */
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components.Web;
using Telerik.Blazor.Components;

namespace LorraTix.Components.Common
{
    /// <summary>
    /// Relies on DialogBase for IsVisible, Open, Close and ResultTask; this class adds only the
    /// markup and the typed show helpers.
    /// </summary>
    public class MobileDialog: DialogBase
    {
        [Parameter]
        public string Title { get; set; } = "Alert";

        [Parameter]
        public string Message { get; set; } = "";

        [Parameter]
        public string OkText { get; set; } = "OK";

        [Parameter]
        public string CancelText { get; set; } = "Cancel";

        [Parameter]
        public string ThemeColor { get; set; } = "primary";

        /// <summary>
        /// None hides the status badge. Any other value shows a badge whose text is the enum member
        /// name, e.g. Warning shows "Warning".
        /// </summary>
        [Parameter]
        public DialogStatus DialogType { get; set; } = DialogStatus.None;

        [Parameter]
        public bool ShowCancelButton { get; set; } = false;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The outer div is rendered even when the dialog is closed; only its class switches to
            // tw-hidden, so CSS hides the dialog rather than removing it from the tree. Sequence
            // numbers skip some values, but each must stay constant for its call site so the diff
            // can match frames.
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", IsVisible ? "tw-fixed tw-inset-0 tw-z-50 tw-flex tw-items-center tw-justify-center tw-p-4 tw-bg-black/50" : "tw-hidden");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "tw-w-full tw-max-w-sm tw-bg-white tw-rounded-lg tw-shadow-lg tw-overflow-hidden");

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "tw-p-4 tw-border-b");
            builder.OpenElement(6, "h3");
            builder.AddAttribute(7, "class", "tw-text-lg tw-font-semibold");
            builder.AddContent(8, Title);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "tw-p-4 tw-flex tw-flex-col tw-gap-3");
            if (DialogType != DialogStatus.None)
            {
                builder.OpenElement(12, "div");
                builder.AddAttribute(13, "class", GetStatusClasses());
                builder.AddContent(14, DialogType.ToString());
                builder.CloseElement();
            }
            builder.OpenElement(15, "p");
            builder.AddAttribute(16, "class", "tw-text-gray-600 tw-break-words tw-whitespace-pre-wrap");
            builder.AddContent(17, Message);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "tw-p-4 tw-bg-gray-50 tw-flex tw-justify-end tw-gap-2");
            if (ShowCancelButton)
            {
                builder.OpenComponent<TelerikButton>(21);
                // Cancel always uses the base theme, while the OK button below takes the
                // ThemeColor parameter.
                builder.AddComponentParameter(22, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Close(false)));
                builder.AddComponentParameter(23, "ThemeColor", "base");
                builder.AddComponentParameter(24, "ChildContent", (RenderFragment)(childBuilder => childBuilder.AddContent(25, CancelText)));
                builder.CloseComponent();
            }
            builder.OpenComponent<TelerikButton>(26);
            builder.AddComponentParameter(27, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Close(true)));
            builder.AddComponentParameter(28, "ThemeColor", ThemeColor);
            builder.AddComponentParameter(29, "ChildContent", (RenderFragment)(childBuilder => childBuilder.AddContent(30, OkText)));
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Adds a color pair for each status to the shared badge classes, e.g. Failed yields the
        /// base classes plus tw-bg-red-100 tw-text-red-800. None and any undefined value fall
        /// through to the base classes alone, although render only calls this when DialogType is
        /// not None.
        /// </summary>
        private string GetStatusClasses()
        {
            string baseClasses = "tw-px-3 tw-py-2 tw-rounded-md tw-text-center tw-font-medium";

            return DialogType switch
            {
                DialogStatus.Info => $"{baseClasses} tw-bg-blue-100 tw-text-blue-800",
                DialogStatus.Warning => $"{baseClasses} tw-bg-yellow-100 tw-text-yellow-800",
                DialogStatus.Success => $"{baseClasses} tw-bg-green-100 tw-text-green-800",
                DialogStatus.Failed => $"{baseClasses} tw-bg-red-100 tw-text-red-800",
                _ => baseClasses
            };
        }

        /// <summary>
        /// Assigns the arguments directly to the parameter properties before Open so the next
        /// render shows them. The defaults give a plain alert with no badge and only an OK button.
        /// The base ResultTask's result is cast to bool in a continuation.
        /// </summary>
        public Task<bool> ShowAsync(
            string message,
            string title = "Alert",
            DialogStatus dialogType = DialogStatus.None,
            bool showCancel = false)
        {
            Message = message;
            Title = title;
            DialogType = dialogType;
            ShowCancelButton = showCancel;
            Open();

            return ResultTask.ContinueWith(t => (bool)t.Result);
        }

        /// <summary>
        /// A confirmation always shows the Warning badge and a Cancel button, so the user has both
        /// Close(true) and Close(false) available.
        /// </summary>
        public Task<bool> ConfirmAsync(string message, string title = "Confirm")
        {
            return ShowAsync(message, title, DialogStatus.Warning, true);
        }

        /// <summary>
        /// Returns the same task typed as plain Task, so callers can await it but cannot read the
        /// bool. No Cancel button is shown.
        /// </summary>
        public Task AlertAsync(
            string message,
            string title = "Alert",
            DialogStatus dialogType = DialogStatus.None)
        {
            return ShowAsync(message, title, dialogType);
        }

        /// <summary>
        /// Drives both the badge colors in GetStatusClasses and the badge text, which is the member
        /// name.
        /// </summary>
        public enum DialogStatus
        {
            None,
            Info,
            Warning,
            Success,
            Failed
        }
    }
}
