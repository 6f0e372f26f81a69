/*
 * Renders a row of toggle buttons, one for each protection type, with each button's pressed state
 * read from a parallel bool array, and reports a click to the parent as that button's index. The
 * component keeps no selection state of its own: the parent has to change SelectedOptions in
 * response to ButtonClicked and re-render for a button to flip. An optional error banner sits
 * above the row. When the two parameters are null or differ in length, a fixed error paragraph
 * takes the place of the buttons.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Telerik.Blazor.Components;
using Telerik.DataSource;

namespace LorraTix.Components.Inspections;

public class ProtectionTypeToggleList : ComponentBase
{
    [Parameter]
    public List<string> ProtectionTypes { get; set; } = new List<string>();

    [Parameter]
    public bool[] SelectedOptions { get; set; } = Array.Empty<bool>();

    /// <summary>
    /// Shows whether or not the equipment is simple or complex
    /// </summary>
    [Parameter]
    public bool IsSimple { get; set; } = false;

    /// <summary>
    /// Index of the intrinsic protection type for simple equipment add "I"
    /// </summary>
    [Parameter]
    public int IProtectionTypeIndex { get; set; } = -1;

    [Parameter]
    public EventCallback<int> ButtonClicked { get; set; }

    [Parameter]
    public string ErrorMessage { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "tw-flex tw-flex-col");

        if (!string.IsNullOrEmpty(ErrorMessage))
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "alert alert-danger mb-2");
            builder.AddAttribute(4, "role", "alert");
            builder.AddAttribute(5, "data-tutorial", "error-messages");
            builder.AddContent(6, ErrorMessage);
            builder.CloseElement();
        }

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "tw-flex tw-flex-wrap tw-gap-y-1.5");

        // ProtectionTypes[i] labels a button and SelectedOptions[i] sets its state, so both must
        // be non-null and the same length. For example, 4 types with 3 flags shows the mismatch
        // message instead of reading past the array.
        var dataMatches = ProtectionTypes != null
            && SelectedOptions != null
            && ProtectionTypes.Count == SelectedOptions.Length;

        if (dataMatches)
        {
            for (var i = 0; i < ProtectionTypes.Count; i++)
            {
                // Copying the loop variable gives each click lambda and child fragment its own
                // index. Otherwise they would capture the shared i, which equals
                // ProtectionTypes.Count by the time they run.
                var index = i;
                // Only the intrinsic type's button on simple equipment gets the tooltip. Every other
                // button gets an empty title.
                var isRequired = index == IProtectionTypeIndex && IsSimple;

                // Reusing the same sequence numbers on every pass of the loop is how Blazor
                // expects repeated content to be built.
                builder.OpenComponent<TelerikToggleButton>(9);
                builder.AddComponentParameter(10, "Selected", SelectedOptions[index]);
                builder.AddComponentParameter(11, "Title", isRequired ? "Required because equipment is simple" : "");
                // The click carries only the index captured above, which goes to ButtonClicked
                // through OnButtonClicked.
                builder.AddComponentParameter(12, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnButtonClicked(index)));
                builder.AddComponentParameter(13, "Class", "tw-h-12 tw-w-1/4 sm:tw-w-1/6 md:tw-w-1/12");
                builder.AddAttribute(14, "ChildContent", (RenderFragment)(content => content.AddContent(15, ProtectionTypes[index])));
                builder.CloseComponent();
            }
        }
        else
        {
            builder.AddMarkupContent(16, "<p class=\"text-danger\">Error: Protection type data mismatch.</p>");
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Passes the index to the parent and does nothing else, so the parent alone decides what a
    /// click means.
    /// </summary>
    private Task OnButtonClicked(int index)
    {
        return ButtonClicked.InvokeAsync(index);
    }
}
