/*
 * Renders a DataField as its Name label above an auto-sizing text area that is bound two-way to
 * the field's Value. When the field is not editable, the area is read-only and shows no
 * placeholder. Data is required, because rendering reads its members directly.
 */
using System.Linq.Expressions;
using LorraTix.Inspection.Manager.Models.Workpack.Data;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Telerik.Blazor.Components;
using Telerik.DataSource;

namespace LorraTix.Components.Inspections;

public class ReviewCommentEntry : ComponentBase
{
    [Parameter]
    public DataField Data { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "mb-3");

        builder.OpenElement(2, "label");
        builder.AddAttribute(3, "class", "k-label k-form-label");
        builder.AddContent(4, Data.Name);
        builder.CloseElement();

        builder.AddMarkupContent(5, "\r\n    ");

        builder.OpenComponent<TelerikTextArea>(6);
        builder.AddComponentParameter(7, "AutoSize", true);
        builder.AddComponentParameter(8, "ReadOnly", !Data.Editable);
        builder.AddComponentParameter(9, "Placeholder", Data.Editable ? "Enter your review here" : "");
        builder.AddComponentParameter(10, "Value", Data.Value);
        // Edits are written straight into Data.Value, so the parent's DataField object holds the
        // text without any separate change callback.
        builder.AddComponentParameter(11, "ValueChanged", EventCallback.Factory.Create<string>(this, value => Data.Value = value));
        // ValueExpression tells the Telerik input which model property it edits, so form
        // validation can match messages to this field.
        builder.AddComponentParameter(12, "ValueExpression", (Expression<Func<string>>)(() => Data.Value));
        builder.CloseComponent();

        builder.CloseElement();
    }
}
