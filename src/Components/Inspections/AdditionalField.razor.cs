/*
 * Renders one additional inspection field as a Bootstrap input group, with a different layout
 * depending on whether the field is hidden. A hidden field shows its item number and value
 * read-only, next to a "Deleted during review" label and a Restore button that fires OnRestore. A
 * visible field has an editable text box bound to Data.Value and a "-" button that fires OnRemove.
 * When the current value differs from the last recorded history value, the text turns red and a
 * History button appears. That button passes the field's history, keyed by the default signature
 * fields, to the parent through HistoryButtonClicked.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

using LorraTix.Models.UI;
using LorraTix.Inspection;
using LorraTix.Inspection.Manager.Models.Workpack.Data;

namespace LorraTix.Components.Inspections;

public class AdditionalField : ComponentBase
{
    /// <summary>
    /// Placeholder shown for a signature field that has no history entry. It is also sent as the
    /// initial value in the history payload.
    /// </summary>
    private const string lastHistoryNonExist = "(did not exist)";

    [Parameter] public DataField Data { get; set; } = null!;
    [Parameter] public EventCallback OnRemove { get; set; }
    [Parameter] public EventCallback OnRestore { get; set; }
    [Parameter] public EventCallback<InspectionHistoryData> HistoryButtonClicked { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "mb-3");
        // The two branches use separate sequence numbers (2–18 and 19–39). The renderer's diff
        // therefore treats switching between hidden and visible as replacing the markup rather
        // than patching it.
        if (Data.IsHidden)
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "input-group tw-opacity-50 tw-bg-gray-100");
            builder.AddAttribute(4, "id", Data.Id);
            builder.OpenElement(5, "span");
            builder.AddAttribute(6, "class", "input-group-text");
            builder.AddContent(7, Data.ItemNo);
            builder.CloseElement();
            builder.OpenElement(8, "input");
            builder.AddAttribute(9, "type", "text");
            builder.AddAttribute(10, "class", "form-control");
            // The value is only displayed here and has no change handler, because a hidden field
            // is not editable until it is restored.
            builder.AddAttribute(11, "value", Data.Value);
            builder.AddAttribute(12, "disabled");
            builder.CloseElement();
            builder.AddMarkupContent(13, "<span class=\"input-group-text tw-italic tw-text-gray-500\">Deleted during review</span>");
            builder.OpenElement(14, "button");
            builder.AddAttribute(15, "class", "btn btn-outline-success");
            builder.AddAttribute(16, "type", "button");
            builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnRestore));
            builder.AddContent(18, "Restore");
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "input-group");
            builder.AddAttribute(21, "id", Data.Id);
            builder.OpenElement(22, "span");
            builder.AddAttribute(23, "class", "input-group-text");
            builder.AddContent(24, Data.ItemNo);
            builder.CloseElement();
            builder.OpenElement(25, "input");
            builder.AddAttribute(26, "type", "text");
            builder.AddAttribute(27, "class", "form-control " + GetIsChangedClass());
            // The binder writes the typed string straight into Data.Value on change. It is created
            // with the current value so the renderer can compare the old value with the new one.
            builder.AddAttribute(28, "value", BindConverter.FormatValue(Data.Value));
            builder.AddAttribute(29, "onchange", EventCallback.Factory.CreateBinder(this, (string value) =>
            {
                Data.Value = value;
            }, Data.Value));
            // Tells the renderer that the onchange handler updates the "value" attribute. Without
            // this, the rendered value could drift from the value in the render tree after the
            // user edits the text.
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            if (IsChangedInReview())
            {
                builder.OpenElement(30, "button");
                builder.AddAttribute(31, "class", "btn btn-outline-secondary");
                builder.AddAttribute(32, "type", "button");
                builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowHistory));
                builder.AddContent(34, "History");
                builder.CloseElement();
            }
            builder.OpenElement(35, "button");
            builder.AddAttribute(36, "class", "btn btn-outline-danger");
            builder.AddAttribute(37, "type", "button");
            builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnRemove));
            builder.AddContent(39, "-");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    public string GetIsChangedClass()
    {
        if (!IsChangedInReview())
        {
            return "";
        }
        
        return "tw-text-red-500";
    }

    /// <summary>
    /// Compares the current value with the value of the last entry in ValueHistory. For example, if
    /// the last history value is "5" and the field now holds "7", this returns true. An empty
    /// history counts as unchanged.
    /// </summary>
    public bool IsChangedInReview()
    {
        if (Data.ValueHistory.Count == 0)
        {
            return false;
        }
        
        var lastHistory = Data.ValueHistory.Last();
        return Data.Value != lastHistory.Value;
    }

    /// <summary>
    /// Builds one entry for every key in InspectionBuilder.DefaultSignatureFields, so the dialog
    /// always lists the same signature rows. A key with no history entry gets the "(did not exist)"
    /// placeholder instead of being left out.
    /// </summary>
    private void ShowHistory()
    {
        var history = new Dictionary<string, string>();
        foreach (var signatureField in InspectionBuilder.DefaultSignatureFields.Keys)
        {            
            if (Data.ValueHistory.ContainsKey(signatureField) && Data.ValueHistory.TryGetValue(signatureField, out var value))
            {
                history[signatureField] = value;
            }
            else
            {
                history[signatureField] = lastHistoryNonExist;
            }
        }
        
        HistoryButtonClicked.InvokeAsync(new InspectionHistoryData()
        {
            Title = Data.Name,
            InitialValue = lastHistoryNonExist,
            History = history
        });
    }
}
