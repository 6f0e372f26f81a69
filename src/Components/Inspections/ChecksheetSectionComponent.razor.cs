/*
 * Renders one checksheet section by building the render tree by hand. It shows a heading, then one
 * editor component per field, chosen by the field's InputType, then a nested copy of itself for
 * each sub-section worth showing. Additional sections also list user defects or actions from the
 * cascaded details, and a + button appends numbered fields through AddDataField. The remove and
 * restore callbacks of each field go back to RemoveDataField and RestoreDataField. The history and
 * sign callbacks from the parent are passed on to fields and nested sections, and SignatureEnabled
 * links the signature boxes within one render.
 */
using LorraTix.Helpers;
using LorraTix.Inspection.Manager.Models.Workpack;
using LorraTix.Inspection.Manager.Models.Workpack.ADHD;
using LorraTix.Inspection.Manager.Models.Workpack.Data;
using LorraTix.Models;
using LorraTix.Models.UI;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System;
using System.Linq;
using System.Net;
using Telerik.Blazor;
using Telerik.Blazor.Components;
using Action = LorraTix.Inspection.Manager.Models.Workpack.ADHD.Action;
using AdhdDetail = LorraTix.Inspection.Manager.Models.Workpack.ADHD.AdhdDetail;

namespace LorraTix.Components.Inspections
{ 
    public class ChecksheetSectionComponent : ComponentBase
    {
        /// <summary>
        /// Comes from an ancestor's cascading value, not from the parent's parameters, so nested
        /// section components below receive it without it being passed explicitly.
        /// </summary>
        [CascadingParameter]
        public AdhdDetail[] AdhdDetails { get; set; }

        [Parameter]
        public ChecksheetSection Section { get; set; }

        [Parameter]
        public string InspGrade { get; set; }

        [Parameter]
        public Checksheet Checksheet { get; set; }

        [Parameter]
        public EventCallback<Inspector> OnSign {  get; set; }

        [Parameter]
        public EventCallback<InspectionHistoryData> HistoryButtonClicked { get; set; }

        [Parameter]
        public bool IsLocked { get; set; }

        /// <summary>
        /// Nesting depth: 0 for a top-level section, one more for each nested sub-section; drives
        /// the heading level and the horizontal rule.
        /// </summary>
        [Parameter]
        public int Layer { get; set; }

        /// <summary>
        /// Filters the cascaded details by runtime type on every read, giving an empty array when
        /// none are UserDefect.
        /// </summary>
        private UserDefect[] UserDefects
        {
            get { return AdhdDetails.OfType<UserDefect>().ToArray(); }
        }

        private Action[] UserActions
        {
            get { return AdhdDetails.OfType<Action>().ToArray(); }
        }

        /// <summary>
        /// Shared by the signature cases of one render pass: reset to true before the field loop
        /// and set to false at the first empty signature.
        /// </summary>
        private bool SignatureEnabled { get; set; } = true;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "id", Section.Id);
            builder.AddAttribute(2, "class", "row tw-mt-3");

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "tw-flex tw-items-center tw-gap-2 tw-pr-2");
            if (Section.IsAdditional)
            {
                // Only additional sections get the + button, which calls AddDataField to append a
                // new field.
                builder.OpenComponent<TelerikButton>(5);
                builder.AddComponentParameter(6, "ThemeColor", "primary");
                builder.AddComponentParameter(7, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, AddDataField));
                builder.AddComponentParameter(8, "ButtonType", ButtonType.Button);
                builder.AddComponentParameter(9, "ChildContent", (RenderFragment)(content => content.AddMarkupContent(10, "+")));
                builder.CloseComponent();
            }

            // Layer 0 gives h3, Layer 1 h4, Layer 2 h5; the name is HTML-encoded because the
            // heading goes out as raw markup.
            var headingLevel = Layer + 3;
            builder.AddContent(11, new MarkupString($"<h{headingLevel} class='tw-m-0'>{WebUtility.HtmlEncode(Section.Name)}</h{headingLevel}>"));
            builder.CloseElement();

            if (Layer == 0)
            {
                builder.AddMarkupContent(12, "<hr>");
            }

            if (Section.IsAdditional)
            {
                // Only these two field names pick a list; any other additional section renders no
                // entries here.
                AdhdDetail[] details = Section.FieldName switch
                {
                    "additional_defect" => UserDefects,
                    "additional_action" => UserActions,
                    _ => Array.Empty<AdhdDetail>()
                };

                foreach (var detail in details)
                {
                    builder.OpenComponent<AdhdDisplay>(13);
                    builder.AddComponentParameter(14, "Adhd", detail);
                    builder.AddComponentParameter(15, "IsLocked", false);
                    builder.CloseComponent();
                }

                builder.AddMarkupContent(16, "<div class=\"mb-3\"></div>");
            }

            if (!Section.Fields.Any() && Section.IsAdditional)
            {
                builder.AddMarkupContent(17, "<div class=\"mb-3\"><div class=\"alert alert-secondary\" role=\"alert\">Click + to add data.</div></div>");
            }

            if (Section.FieldName == "assoc_eq")
            {
                builder.OpenComponent<AssociatedEquipmentView>(18);
                builder.AddComponentParameter(19, "Checksheet", Checksheet);
                builder.CloseComponent();
            }

            // Assigning true inside this zero-height invisible div resets the signature flag on
            // every render before any signature field is visited, so boxes disabled on an earlier
            // render can become enabled once earlier ones are signed.
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "invisible tw-h-0");
            builder.AddContent(22, SignatureEnabled = true);
            builder.CloseElement();

            // When the project's StandardsFramework is at its default value, the four
            // certification fields are dropped; with any other value every field passes. && binds
            // tighter than ||, so the name checks only apply in the default case.
            var visibleFields = Section.Fields.Where(field =>
                Checksheet.Catalog.Project.StandardsFramework != default
                || field.FieldName != "ce_code" && field.FieldName != "certified_to" && field.FieldName != "eq_group" && field.FieldName != "eex");

            foreach (var field in visibleFields)
            {
                // Each InputType maps to one editor component; a field with any other type renders
                // nothing.
                switch (field.InputType)
                {
                    case "text":
                        builder.OpenComponent<ChecksheetTextField>(23);
                        builder.AddComponentParameter(24, "Data", field);
                        builder.AddComponentParameter(25, "HistoryButtonClicked", EventCallback.Factory.Create<InspectionHistoryData>(this, HistoryButtonClicked));
                        builder.CloseComponent();
                        break;
                    case "dropdown":
                        builder.OpenComponent<ChecksheetDropdownField>(26);
                        builder.AddComponentParameter(27, "Data", field);
                        builder.AddComponentParameter(28, "Checksheet", Checksheet);
                        builder.AddComponentParameter(29, "HistoryButtonClicked", EventCallback.Factory.Create<InspectionHistoryData>(this, HistoryButtonClicked));
                        builder.CloseComponent();
                        break;
                    case "protection-type":
                        {
                            // Finds the sibling is_simple field of this section for the
                            // protection-type editor; null when the section has none.
                            var isSimpleField = Section.Fields.FirstOrDefault(f => f.FieldName == "is_simple");
                            builder.OpenComponent<ProtectionTypeField>(30);
                            builder.AddComponentParameter(31, "Data", field);
                            builder.AddComponentParameter(32, "Checksheet", Checksheet);
                            builder.AddComponentParameter(33, "IsSimpleField", isSimpleField);
                            builder.AddComponentParameter(34, "HistoryButtonClicked", EventCallback.Factory.Create<InspectionHistoryData>(this, HistoryButtonClicked));
                            builder.CloseComponent();
                            break;
                        }
                    case "checkItem":
                        // Hidden check items are skipped entirely, while the other input types
                        // render their component without looking at IsHidden.
                        if (field.IsHidden)
                            break;

                        builder.OpenComponent<InspectionQuestionField>(35);
                        builder.AddComponentParameter(36, "Data", field);
                        builder.AddComponentParameter(37, "IsLocked", IsLocked);
                        builder.AddComponentParameter(38, "HistoryButtonClicked", EventCallback.Factory.Create<InspectionHistoryData>(this, HistoryButtonClicked));
                        builder.CloseComponent();
                        break;
                    case "signature":
                        {
                            // a signature box is only enabled once every earlier one has been signed
                            var enabled = SignatureEnabled;
                            // Example: signature values "A", "", "" give Enabled true, true,
                            // false; the first empty box stays enabled because enabled was read
                            // before the flag was cleared.
                            if (string.IsNullOrEmpty(field.Value))
                            {
                                SignatureEnabled = false;
                            }

                            builder.OpenComponent<SignatureBox>(39);
                            builder.AddComponentParameter(40, "Data", field);
                            builder.AddComponentParameter(41, "OnSign", EventCallback.Factory.Create<Inspector>(this, OnSign));
                            builder.AddComponentParameter(42, "Enabled", enabled);
                            builder.CloseComponent();
                            break;
                        }
                    case "review":
                        builder.OpenComponent<ReviewCommentEntry>(43);
                        builder.AddComponentParameter(44, "Data", field);
                        builder.CloseComponent();
                        break;
                    case "additional-item":
                        builder.OpenComponent<AdditionalField>(45);
                        builder.AddComponentParameter(46, "Data", field);
                        // foreach gives each iteration its own field variable, so each remove or
                        // restore callback acts on its own field.
                        builder.AddComponentParameter(47, "OnRemove", EventCallback.Factory.Create(this, () => RemoveDataField(field)));
                        builder.AddComponentParameter(48, "OnRestore", EventCallback.Factory.Create(this, () => RestoreDataField(field)));
                        builder.AddComponentParameter(49, "HistoryButtonClicked", EventCallback.Factory.Create<InspectionHistoryData>(this, HistoryButtonClicked));
                        builder.CloseComponent();
                        break;
                }
            }

            builder.CloseElement();

            // Sections is null-checked, so a section without sub-sections renders no nested
            // components.
            if (Section.Sections != null && Section.Sections.Any())
            {
                // A sub-section is shown if it has any non-checkItem field, any visible check
                // item, or is additional; one with only hidden check items, or no fields and not
                // additional, is skipped.
                var subSections = Section.Sections.Where(subSection =>
                    subSection.Fields.Any(field => field.InputType != "checkItem")
                    || subSection.Fields.Any(field => field.InputType == "checkItem" && !field.IsHidden)
                    || subSection.IsAdditional);

                foreach (var subSection in subSections)
                {
                    // Each nested instance has its own SignatureEnabled flag, so the signing order
                    // is kept only within one section's own fields.
                    builder.OpenComponent<ChecksheetSectionComponent>(50);
                    builder.AddComponentParameter(51, "Section", subSection);
                    builder.AddComponentParameter(52, "Checksheet", Checksheet);
                    builder.AddComponentParameter(53, "Layer", Layer + 1);
                    builder.AddComponentParameter(54, "IsLocked", IsLocked);
                    builder.AddComponentParameter(55, "HistoryButtonClicked", EventCallback.Factory.Create<InspectionHistoryData>(this, HistoryButtonClicked));
                    builder.AddComponentParameter(56, "OnSign", EventCallback.Factory.Create<Inspector>(this, OnSign));
                    builder.CloseComponent();
                }
            }
        }

        /// <summary>
        /// The new number is one past the highest ItemNo, or 1 for an empty section. The type label
        /// is the text after the first underscore: for "additional_defect" holding items 1 and 2,
        /// the new field is "additional_defect_3", named "Additional defect 3". Without an
        /// underscore IndexOf returns -1 and the whole FieldName is used.
        /// </summary>
        public void AddDataField()
        {
            var nextIndex = (Section.Fields.Any() ? Section.Fields.Max(f => f.ItemNo) : 0) + 1;
            string typeName = Section.FieldName.Substring(Section.FieldName.IndexOf("_") + 1, (Section.FieldName.Length - Section.FieldName.IndexOf("_") - 1));

            DataField field = new DataField()
            {
                InputType = Section.InputType,
                FieldName = $"{Section.FieldName}_{nextIndex}",
                Name = $"Additional {typeName} {nextIndex}",
                ItemNo = nextIndex,
                IsHidden = false
            };

            Section.Fields.Add(field);

            StateHasChanged();
        }

        public void RemoveDataField(DataField field)
        {
            // A field whose Id is in any FieldsHistory entry is only hidden. Otherwise it is
            // removed from the list outright, and RestoreDataField can no longer bring it back.
            if (Section.FieldsHistory.Values.Any(historicFields => historicFields.Contains(field.Id)))
            {
                field.IsHidden = true; //parent has a history and we just want to hide it so it remains when syncing
            }
            else
            {
                Section.Fields.Remove(field);
            }

            StateHasChanged();
        }

        public void RestoreDataField(DataField field)
        {
            // Restoring a field that is already visible does nothing and skips the re-render.
            if (!field.IsHidden)
                return;

            field.IsHidden = false;

            StateHasChanged();
        }
    }
}
