// Stand-in for Telerik UI for Blazor: TelerikRootComponent and the DialogFactory it cascades
// (AlertAsync, ConfirmAsync, PromptAsync), shown as one modal at a time.
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Telerik.Blazor.Components;

namespace Telerik.Blazor
{
    public class DialogFactory
    {
        internal sealed record Request(string Kind, string Text, string? Title, TaskCompletionSource<string?> Result)
        {
            public string? Input { get; set; }
        }

        private readonly Queue<Request> _queue = new();

        /// <summary>Told when the dialog on show changes; the root redraws it.</summary>
        internal Action? Changed { get; set; }

        internal Request? Current => _queue.Count > 0 ? _queue.Peek() : null;

        public Task AlertAsync(string text, string? title = null) => Show("alert", text, title, null);

        /// <summary>True on OK; false on Cancel or close.</summary>
        public async Task<bool> ConfirmAsync(string text, string? title = null) =>
            await Show("confirm", text, title, null) is not null;

        /// <summary>The typed text on OK; null on Cancel or close.</summary>
        public Task<string?> PromptAsync(string text, string? title = null, string? defaultText = null) =>
            Show("prompt", text, title, defaultText ?? "");

        /// <summary>Queues the dialog; it shows once those before it are closed.</summary>
        private Task<string?> Show(string kind, string text, string? title, string? input)
        {
            var request = new Request(kind, text, title, new(TaskCreationOptions.RunContinuationsAsynchronously)) { Input = input };
            lock (_queue) _queue.Enqueue(request);
            Changed?.Invoke();
            return request.Result.Task;
        }

        /// <summary>Closes the dialog on show: OK gives its input (or ""), cancel gives null.</summary>
        internal void Close(bool ok)
        {
            Request request;
            lock (_queue) request = _queue.Dequeue();
            Changed?.Invoke();
            request.Result.TrySetResult(ok ? request.Input ?? "" : null);
        }
    }
}

namespace Telerik.Blazor.Components
{
    public class TelerikRootComponent : ComponentBase
    {
        [Parameter] public RenderFragment? ChildContent { get; set; }

        private readonly DialogFactory _dialogs = new();
        private Region? _host;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<CascadingValue<DialogFactory>>(0);
            builder.AddComponentParameter(1, "Value", _dialogs);
            builder.AddComponentParameter(2, "IsFixed", true);
            builder.AddComponentParameter(3, "ChildContent", ChildContent);
            builder.CloseComponent();
            // The dialogs are drawn by a region of their own, so showing one does not re-render the page.
            builder.OpenComponent<Region>(4);
            builder.AddComponentParameter(5, "Content", (RenderFragment)RenderDialog);
            builder.AddComponentReferenceCapture(6, region =>
            {
                _host = (Region)region;
                _dialogs.Changed = _host.Refresh;
            });
            builder.CloseComponent();
        }

        private void RenderDialog(RenderTreeBuilder builder)
        {
            var request = _dialogs.Current;
            if (request is null || _host is null) return;
            var hasCancel = request.Kind != "alert";
            builder.OpenRegion(0);
            PopupFrame.Open(builder, request.Title, "k-dialog k-" + request.Kind, null, null,
                _host.Callback(() => { _dialogs.Close(!hasCancel); return Task.CompletedTask; }));
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "k-window-content k-dialog-content");
            builder.OpenElement(12, "p");
            builder.AddContent(13, request.Text);
            builder.CloseElement();
            if (request.Kind == "prompt")
            {
                builder.OpenElement(14, "span");
                builder.AddAttribute(15, "class", "k-textbox k-input k-input-md k-rounded-md k-input-solid");
                builder.OpenElement(16, "input");
                builder.AddAttribute(17, "class", "k-input-inner");
                builder.AddAttribute(18, "value", request.Input);
                builder.AddAttribute(19, "oninput", _host.Callback<ChangeEventArgs>(e => { request.Input = e.Value as string; return Task.CompletedTask; }));
                builder.SetUpdatesAttributeName("value");
                builder.AddAttribute(20, "autofocus", true);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "k-dialog-actions k-actions k-actions-end");
            Button(builder, 23, "OK", "primary", true);
            if (hasCancel) Button(builder, 24, "Cancel", null, false);
            builder.CloseElement();
            PopupFrame.Close(builder);
            builder.CloseRegion();
        }

        private void Button(RenderTreeBuilder builder, int sequence, string text, string? theme, bool ok)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "button");
            builder.AddAttribute(1, "type", "button");
            builder.AddAttribute(2, "class", TelerikButton.ButtonClass(null, null, theme, true, null));
            builder.AddAttribute(3, "onclick", _host!.Callback(() => { _dialogs.Close(ok); return Task.CompletedTask; }));
            builder.AddContent(4, text);
            builder.CloseElement();
            builder.CloseRegion();
        }
    }

    /// <summary>
    /// The markup shared by windows and dialogs: overlay, box, title bar. Its sequence numbers start
    /// at 1000, above the callers' own.
    /// </summary>
    internal static class PopupFrame
    {
        /// <summary>
        /// Opens the overlay and the box and writes the title bar; the caller writes the body and
        /// calls Close. closeAction, when given, adds a title-bar close button.
        /// </summary>
        public static void Open(RenderTreeBuilder builder, object? title, string boxClass, string? style,
            RenderFragment? actions, EventCallback? closeAction, bool modal = true)
        {
            builder.OpenElement(1000, "div");
            builder.AddAttribute(1001, "class", modal ? "k-popup-host k-overlay" : "k-popup-host");
            builder.OpenElement(1002, "div");
            builder.AddAttribute(1003, "class", "k-window " + boxClass);
            builder.AddAttribute(1004, "role", "dialog");
            builder.AddAttribute(1005, "style", style);
            builder.OpenElement(1006, "div");
            builder.AddAttribute(1007, "class", "k-window-titlebar");
            builder.OpenElement(1008, "span");
            builder.AddAttribute(1009, "class", "k-window-title");
            if (title is RenderFragment fragment) builder.AddContent(1010, fragment);
            else builder.AddContent(1011, title as string);
            builder.CloseElement();
            builder.OpenElement(1012, "div");
            builder.AddAttribute(1013, "class", "k-window-titlebar-actions");
            builder.AddContent(1014, actions);
            if (closeAction is { } close)
            {
                builder.OpenElement(1015, "button");
                builder.AddAttribute(1016, "type", "button");
                builder.AddAttribute(1017, "class", "k-button k-button-flat k-window-titlebar-action");
                builder.AddAttribute(1018, "title", "Close");
                builder.AddAttribute(1019, "onclick", close);
                builder.AddContent(1020, "✕");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        public static void Close(RenderTreeBuilder builder)
        {
            builder.CloseElement();
            builder.CloseElement();
        }
    }
}
