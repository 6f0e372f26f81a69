/*
 * Renders one text field of a checksheet: a label, a read-only box with the field's initial value,
 * and an editable box for the current value. Edits are written to the DataField and, for four
 * header fields, copied onto the cascaded Checksheet. When the current value differs from the last
 * history entry, the input turns red and a History button sends the field's title, initial value
 * and history to the parent through HistoryButtonClicked.
 */
using LorraTix.Inspection.Manager.Models.Workpack.Data;
using LorraTix.Inspection.Manager.Models.Workpack;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using LorraTix.Models.UI;
using System.Linq;
using Telerik.Blazor;
using Telerik.Blazor.Components;

namespace LorraTix.Components.Inspections
{ 
    public class ChecksheetTextField : ComponentBase
    {
        [Parameter]
        public DataField Data { get; set; }

        [CascadingParameter]
        public DialogFactory Dialogs { get; set; }

        [Parameter]
        public EventCallback<InspectionHistoryData> HistoryButtonClicked { get; set; }

        [CascadingParameter]
        public Checksheet Checksheet { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The label targets this id, and the read-only box uses it with an _initial suffix.
            var inputId = "icsField" + Data.ItemNo;

            builder.OpenElement(0, "div");
            // Full width on small screens, half width from md, and ColSpan columns from lg.
            builder.AddAttribute(1, "class", "mb-3 col-12 col-md-6 col-lg-" + Data.ColSpan);

            builder.OpenElement(2, "label");
            builder.AddAttribute(3, "for", inputId);
            builder.AddAttribute(4, "class", "form-label");
            builder.AddContent(5, Data.Name);
            builder.CloseElement();

            builder.OpenElement(6, "input");
            builder.AddAttribute(7, "class", "form-control tw-text-xs sm:tw-text-base");
            builder.AddAttribute(8, "id", inputId + "_initial");
            // tabindex -1 keeps keyboard tabbing out of the read-only initial-value box.
            builder.AddAttribute(9, "tabindex", "-1");
            builder.AddAttribute(10, "readonly");
            builder.AddAttribute(11, "value", BindConverter.FormatValue(Data.InitialValue));
            builder.AddAttribute(12, "onchange", EventCallback.Factory.CreateBinder(this, value => Data.InitialValue = value, Data.InitialValue));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();

            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "input-group");

            builder.OpenElement(15, "input");
            // The red class marks a value changed since the last history entry.
            builder.AddAttribute(16, "class", "form-control tw-text-xs sm:tw-text-base " + GetIsChangedClass());
            builder.AddAttribute(17, "id", inputId);
            builder.AddAttribute(18, "value", Data.Value);
            builder.AddAttribute(19, "maxlength", "130");
            builder.AddAttribute(20, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, HandleValueChanged));
            builder.CloseElement();

            if (IsChangedInReview())
            {
                builder.OpenElement(21, "button");
                builder.AddAttribute(22, "class", "btn btn-outline-secondary");
                builder.AddAttribute(23, "type", "button");
                builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowHistory));
                builder.AddContent(25, "History");
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        public string GetIsChangedClass()
        {
            return IsChangedInReview() ? "tw-text-red-500" : "";
        }

        public bool IsChangedInReview()
        {
            // With no history there is nothing to compare, so the field never counts as changed.
            // Example: history ending in "P-101" with Value "P-102" gives true; setting Value back
            // to "P-101" gives false.
            if (Data.ValueHistory.Count == 0)
            {
                return false;
            }

            return Data.Value != Data.ValueHistory.Last().Value;
        }

        /// <summary>
        /// Bundles the field's title, initial value and full value history for the parent to
        /// display.
        /// </summary>
        private void ShowHistory()
        {
            HistoryButtonClicked.InvokeAsync(new InspectionHistoryData
            {
                Title = Data.Name,
                InitialValue = Data.InitialValue,
                History = Data.ValueHistory
            });
        }

        private void HandleValueChanged(ChangeEventArgs e)
        {
            var newValue = e.Value.ToString();

            // The DataField is updated first. The switch then copies the value onto the matching
            // Checksheet property for tag_no, description, location and area; other field names
            // change only the DataField.
            Data.Value = newValue;

            switch(Data.FieldName)
            {
                case "tag_no":
                    Checksheet.TagNo = newValue;
                    break;
                case "description":
                    Checksheet.Description = newValue;
                    break;
                case "location":
                    Checksheet.Location = newValue;
                    break;
                case "area":
                    Checksheet.Area = newValue;
                    break;
            }
        }
    }
}
