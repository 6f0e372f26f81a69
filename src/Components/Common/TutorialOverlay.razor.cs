/*
 * Shows the current step of the injected TutorialService as a popup and keeps a JavaScript
 * module's highlight in step with it. OnInitializedAsync subscribes to the service's three events,
 * imports the module and loads the "don't show" preference into the checkbox. BuildRenderTree
 * draws the popup only while the service is active and has a current step, and each render or step
 * change then sends the step's selector and position to the module. The buttons call the service's
 * navigation methods, first disabling all tutorials when the checkbox is ticked. Dispose ends an
 * active tutorial, drops the subscriptions and cleans up the module without waiting.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using LorraTix.Services.UI;
using System.Threading.Tasks;

namespace LorraTix.Components.Common;

public class TutorialOverlay : ComponentBase, IDisposable
{
    [Inject] private TutorialService TutorialService { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    
    /// <summary>
    /// Stays null until the dynamic import in OnInitializedAsync finishes, so every JavaScript call
    /// checks it first.
    /// </summary>
    private IJSObjectReference? _jsModule;
    /// <summary>
    /// Set only after the module import, so OnAfterRenderAsync skips highlighting for any render
    /// that happens while initialization is still awaiting.
    /// </summary>
    private bool _isInitialized = false;
    /// <summary>
    /// Bound two-way to the checkbox and seeded from AreTutorialsDisabledAsync; ticking it saves
    /// nothing by itself, it only takes effect when Next on the last step, Skip or Complete runs.
    /// </summary>
    private bool _doNotShowAgain = false;

    /// <summary>
    /// Sequence numbers passed to the builder must stay fixed per call site so Blazor's diffing can
    /// match old and new frames; renumbering or reusing one breaks updates.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
    {
        // When either check fails the component renders nothing at all, which is how the popup
        // disappears once the service deactivates.
        if (TutorialService.IsActive && TutorialService.CurrentStep != null)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "tw-fixed tw-inset-0 tw-z-[20000] tw-pointer-events-none");
            // The handler is empty, and this container has pointer-events none, so a click here
            // neither closes nor advances the tutorial.
            builder.AddAttribute(2, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, this.HandleOverlayClick));
            builder.OpenElement(3, "div");
            // With no TargetSelector, for example a null or empty one, the backdrop dims the page
            // and captures clicks; with a selector it lets clicks through and leaves emphasis to
            // the script's highlight.
            builder.AddAttribute(4, "class", "tw-fixed tw-inset-0 " + (string.IsNullOrEmpty(TutorialService.CurrentStep.TargetSelector) ? "tw-bg-black tw-bg-opacity-40 tw-pointer-events-auto" : "tw-pointer-events-none") + " tw-z-[20000]");
            builder.AddAttribute(5, "id", "tutorial-backdrop");
            builder.CloseElement();
            builder.AddMarkupContent(6, "\r\n        \r\n        \r\n        ");
            builder.OpenElement(7, "div");
            // GetPositionClass adds nothing, so this class list carries no placement class.
            builder.AddAttribute(8, "class", "tw-fixed tw-bg-white tw-rounded-xl tw-shadow-2xl tw-border tw-border-gray-200 tw-z-[20001] tw-pointer-events-auto tw-flex tw-flex-col tw-overflow-hidden tw-max-w-[min(400px,90vw)] tw-min-w-[min(300px,90vw)] tw-max-h-[calc(100vh-40px)] tw-animate-in tw-fade-in tw-zoom-in-95 tw-duration-300 " + this.GetPositionClass());
            builder.AddAttribute(9, "id", "tutorial-popup");
            // Inline !important rules keep the popup fixed and clickable at z-index 20001, one
            // above the backdrop's 20000, whatever other stylesheets set.
            builder.AddAttribute(10, "style", "z-index: 20001 !important; position: fixed !important; pointer-events: auto !important;");
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "tw-p-5 tw-pb-0 tw-flex tw-justify-between tw-items-start tw-flex-col sm:tw-flex-row tw-gap-2 sm:tw-gap-3");
            builder.OpenElement(13, "h3");
            builder.AddAttribute(14, "class", "tw-text-xl tw-font-semibold tw-text-gray-900 tw-m-0 tw-leading-tight");
            builder.AddContent(15, TutorialService.CurrentStep.Title);
            builder.CloseElement();
            builder.AddMarkupContent(16, "\r\n                ");
            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "tw-bg-gray-100 tw-text-gray-600 tw-px-2 tw-py-1 tw-rounded-md tw-text-xs tw-font-medium tw-whitespace-nowrap tw-self-end sm:tw-self-auto sm:tw-ml-3");
            // The service index is zero-based, so adding 1 makes the first of five steps read "1
            // of 5".
            builder.AddContent(19, TutorialService.GetCurrentStepIndex() + 1);
            builder.AddContent(20, " of ");
            builder.AddContent(21, TutorialService.GetTotalSteps());
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(22, "\r\n            \r\n            ");
            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "tw-px-5 tw-py-4 tw-flex-1 tw-overflow-y-auto tw-min-h-0");
            builder.OpenElement(25, "p");
            builder.AddAttribute(26, "class", "tw-text-gray-600 tw-leading-relaxed tw-m-0 tw-text-sm");
            builder.AddContent(27, TutorialService.CurrentStep.Description);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(28, "\r\n            \r\n            ");
            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "tw-px-5 tw-pb-3 tw-flex tw-flex-col tw-gap-3");
            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "tw-flex tw-flex-col tw-gap-1 tw-border-t tw-border-gray-200 tw-pt-3");
            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "tw-flex tw-items-center tw-gap-2");
            builder.OpenComponent<Telerik.Blazor.Components.TelerikCheckBox<bool>>(35);
            builder.AddComponentParameter(36, "Id", "do-not-show-tutorials");
            builder.AddComponentParameter(37, "Class", "tw-cursor-pointer");
            builder.AddComponentParameter(38, "Value", _doNotShowAgain);
            // The callback writes the checkbox value straight into _doNotShowAgain; the component
            // re-renders and the checkbox receives the new value.
            builder.AddComponentParameter(39, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<bool>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, value => _doNotShowAgain = value, _doNotShowAgain)));
            builder.AddComponentParameter(40, "ValueExpression", (System.Linq.Expressions.Expression<Func<bool>>)(() => _doNotShowAgain));
            builder.CloseComponent();
            builder.AddMarkupContent(41, "\r\n                        ");
            builder.AddMarkupContent(42, "<label for=\"do-not-show-tutorials\" class=\"tw-text-sm tw-text-gray-700 tw-cursor-pointer tw-select-none tw-font-medium\">\r\n                            Don't show tutorials on startup\r\n                        </label>");
            builder.CloseElement();
            builder.AddMarkupContent(43, "\r\n                    ");
            builder.AddMarkupContent(44, "<p class=\"tw-text-xs tw-text-gray-500 tw-ml-7 tw-mt-0 tw-mb-0\">\r\n                        You can always access tutorials from the menu (☰)\r\n                    </p>");
            builder.CloseElement();
            builder.AddMarkupContent(45, "\r\n                \r\n                ");
            builder.OpenElement(46, "div");
            builder.AddAttribute(47, "class", "tw-flex tw-justify-between tw-items-center tw-gap-3 tw-flex-col sm:tw-flex-row");
            if (TutorialService.CurrentStep.ShowSkip)
            {
                builder.OpenComponent<Telerik.Blazor.Components.TelerikButton>(48);
                builder.AddComponentParameter(49, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, this.SkipTutorial));
                builder.AddComponentParameter(50, "FillMode", "flat");
                builder.AddComponentParameter(51, "Class", "tw-text-gray-500 tw-text-sm tw-self-start sm:tw-self-auto");
                builder.AddAttribute(52, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder content) => {
                    content.AddMarkupContent(53, "\r\n                            Skip Tutorial\r\n                        ");
                }
                ));
                builder.CloseComponent();
            }
            else
            {
                // The empty div takes the Skip button's place so the justify-between row still
                // pushes the navigation group to the right.
                builder.AddMarkupContent(54, "<div></div>");
            }
            builder.OpenElement(55, "div");
            builder.AddAttribute(56, "class", "tw-flex tw-gap-2 tw-items-center tw-w-full sm:tw-w-auto tw-justify-between sm:tw-justify-end");
            if (TutorialService.CurrentStep.ShowPrevious)
            {
                builder.OpenComponent<Telerik.Blazor.Components.TelerikButton>(57);
                builder.AddComponentParameter(58, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, this.PreviousStep));
                builder.AddComponentParameter(59, "FillMode", "outline");
                builder.AddAttribute(60, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder content) => {
                    content.OpenElement(61, "div");
                    content.AddAttribute(62, "class", "tw-flex tw-items-center tw-gap-1");
                    content.OpenComponent<Telerik.Blazor.Components.TelerikFontIcon>(63);
                    content.AddComponentParameter(64, "Icon", Telerik.FontIcons.FontIcon.ArrowLeft);
                    content.CloseComponent();
                    content.AddMarkupContent(65, "\r\n                                    ");
                    content.AddMarkupContent(66, "<span>Previous</span>");
                    content.CloseElement();
                }
                ));
                builder.CloseComponent();
            }
            if (TutorialService.CurrentStep.ShowNext)
            {
                builder.OpenComponent<Telerik.Blazor.Components.TelerikButton>(67);
                builder.AddComponentParameter(68, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, this.NextStep));
                builder.AddComponentParameter(69, "ThemeColor", "primary");
                builder.AddAttribute(70, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder content) => {
                    content.OpenElement(71, "div");
                    content.AddAttribute(72, "class", "tw-flex tw-items-center tw-gap-1");
                    content.OpenElement(73, "span");
                    // The label becomes "Finish" only on the last index, e.g. index 4 when
                    // GetTotalSteps returns 5.
                    content.AddContent(74, TutorialService.GetCurrentStepIndex() == TutorialService.GetTotalSteps() - 1 ? "Finish" : "Next");
                    content.CloseElement();
                    content.AddMarkupContent(75, "\r\n                                    ");
                    content.OpenComponent<Telerik.Blazor.Components.TelerikFontIcon>(76);
                    content.AddComponentParameter(77, "Icon", Telerik.FontIcons.FontIcon.ArrowRight);
                    content.CloseComponent();
                    content.CloseElement();
                }
                ));
                builder.CloseComponent();
            }
            else
            {
                // Steps without Next end with this button, which completes the tutorial rather
                // than advancing it.
                builder.OpenComponent<Telerik.Blazor.Components.TelerikButton>(78);
                builder.AddComponentParameter(79, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, this.CompleteTutorial));
                builder.AddComponentParameter(80, "ThemeColor", "success");
                builder.AddAttribute(81, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder content) => {
                    content.AddMarkupContent(82, "\r\n                                Get Started!\r\n                            ");
                }
                ));
                builder.CloseComponent();
            }
            // These five closes end, in order, the navigation group, the button row, the footer,
            // the popup and the outer container.
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    /// <summary>
    /// The handlers are subscribed before the first await so events raised while the module loads
    /// still reach this component.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        TutorialService.OnStepChanged += HandleStepChanged;
        TutorialService.OnTutorialStarted += HandleTutorialStarted;
        TutorialService.OnTutorialCompleted += HandleTutorialCompleted;

        // "import" is the browser's dynamic module import; the path is resolved against the app's
        // base URL.
        _jsModule = await JS.InvokeAsync<IJSObjectReference>("import", "./Components/Common/TutorialOverlay.razor.js");
        _isInitialized = true;

        // Load current tutorial disable state
        _doNotShowAgain = await TutorialService.AreTutorialsDisabledAsync();
    }

    /// <summary>
    /// Runs after every render, not only the first, so the highlight is re-sent whenever the popup
    /// redraws.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_isInitialized && TutorialService.IsActive && TutorialService.CurrentStep != null)
        {
            await UpdateTutorialDisplay();
        }
    }

    /// <summary>
    /// Declared async void to match the service's void event delegate; InvokeAsync moves the work
    /// onto the renderer's context because the event may be raised elsewhere.
    /// </summary>
    private async void HandleStepChanged(LorraTix.Services.UI.TutorialStep step)
    {
        await InvokeAsync(async () =>
        {
            StateHasChanged();
            // This call and the one from OnAfterRenderAsync after the queued render both send the
            // same step's data to the script.
            await UpdateTutorialDisplay();
        });
    }

    private async void HandleTutorialStarted()
    {
        // Only a re-render is needed; once the popup renders, OnAfterRenderAsync sends the first
        // highlight.
        await InvokeAsync(StateHasChanged);
    }

    private async void HandleTutorialCompleted()
    {
        await InvokeAsync(async () =>
        {
            if (_jsModule != null)
            {
                // Clears the script's highlight before the re-render so nothing stays marked on
                // the page.
                await _jsModule.InvokeVoidAsync("cleanup");
            }
            StateHasChanged();
        });
    }

    private async Task UpdateTutorialDisplay()
    {
        if (_jsModule != null && TutorialService.CurrentStep != null)
        {
            // Position is sent as its lowercase name, e.g. TutorialPosition.Bottom becomes
            // "bottom"; the selector is passed through even when empty.
            await _jsModule.InvokeVoidAsync("updateTutorialHighlight", 
                TutorialService.CurrentStep.TargetSelector, 
                TutorialService.CurrentStep.Position.ToString().ToLower());
        }
    }

    /// <summary>
    /// The checkbox matters here only on the last step, and tutorials are disabled before
    /// NextStepAsync runs, e.g. with 5 steps only at index 4.
    /// </summary>
    private async Task NextStep()
    {
        // If this is the last step and the checkbox is checked, disable all tutorials
        if (TutorialService.GetCurrentStepIndex() == TutorialService.GetTotalSteps() - 1 && _doNotShowAgain)
        {
            await TutorialService.DisableAllTutorialsAsync();
        }
        await TutorialService.NextStepAsync();
    }

    private async Task PreviousStep()
    {
        await TutorialService.PreviousStepAsync();
    }

    /// <summary>
    /// Unlike NextStep, Skip and Complete honour the checkbox on any step.
    /// </summary>
    private async Task SkipTutorial()
    {
        if (_doNotShowAgain)
        {
            await TutorialService.DisableAllTutorialsAsync();
        }
        await TutorialService.SkipTutorialAsync();
    }

    private async Task CompleteTutorial()
    {
        if (_doNotShowAgain)
        {
            await TutorialService.DisableAllTutorialsAsync();
        }
        await TutorialService.CompleteTutorialAsync();
    }

    private void HandleOverlayClick(Microsoft.AspNetCore.Components.Web.MouseEventArgs e)
    {
        // Prevent clicks on the overlay background from closing the tutorial
        // Users must use the navigation buttons to progress through the tutorial
    }

    /// <summary>
    /// Returns an empty string, so the popup's class list gets no position class.
    /// </summary>
    private string GetPositionClass()
    {
        return "";
    }

    /// <summary>
    /// Runs synchronously, so both the tutorial completion and the module cleanup are started on
    /// the thread pool and not awaited; their exceptions are caught and dropped.
    /// </summary>
    public void Dispose()
    {
        // Complete tutorial asynchronously to prevent navigation blocking
        if (TutorialService.IsActive)
        {
            // Fire and forget with proper exception handling
            _ = Task.Run(async () =>
            {
                try
                {
                    await TutorialService.CompleteTutorialAsync();
                }
                catch
                {
                    // Ignore disposal errors to prevent blocking navigation
                }
            });
        }
        
        // Unsubscribe from events
        TutorialService.OnStepChanged -= HandleStepChanged;
        // Unsubscribing stops the service's events from calling into this disposed instance.
        TutorialService.OnTutorialStarted -= HandleTutorialStarted;
        TutorialService.OnTutorialCompleted -= HandleTutorialCompleted;
        
        // Dispose JS module asynchronously
        if (_jsModule != null)
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    // The lambda captures _jsModule, so the cleanup and disposal may still be
                    // running after Dispose has returned.
                    await _jsModule.InvokeVoidAsync("cleanup");
                    await _jsModule.DisposeAsync();
                }
                catch
                {
                    // Ignore disposal errors
                }
            });
        }
    }
}
