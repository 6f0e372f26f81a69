/*
 * A modal dialog for editing an item's protection type. It holds three inputs: a free-text value
 * as marked on the equipment, an optional simple-equipment yes/no, and one toggle per available
 * protection type. Open copies the incoming parameters into private working fields, and the render
 * tree reads those fields while child events change them. Each toggle click goes through
 * HandleToggleClicked, which refuses to switch off the 'i' type on simple equipment and checks the
 * database for open defects before any type is switched off. Confirm closes with a
 * ProtectionTypeResult; Cancel and the window's close action close with null. Open must run before
 * any toggle or Confirm, because those dereference _selectedOptions.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Telerik.Blazor;
using Telerik.Blazor.Components;
using Telerik.FontIcons;
using LorraTix.Models.UI;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using LorraTix.Services.UI;

namespace LorraTix.Components.Inspections
{
    /// <summary>
    /// The dialog relies on the base class for IsVisible, Open and Close(result). The whole UI is
    /// built by hand in BuildRenderTree rather than from markup.
    /// </summary>
    public class ProtectionTypeSelectorPopup : DialogBase
    {
        /// <summary>
        /// The order of this list defines the index of every toggle and of every slot in
        /// _selectedOptions. Slot i always refers to AvailableProtectionTypes[i].
        /// </summary>
        [Parameter]
        public List<string> AvailableProtectionTypes { get; set; } = new List<string>();

        /// <summary>
        /// Shown only in a read-only box beside the editable one, so the user can compare the
        /// original with the edit.
        /// </summary>
        [Parameter]
        public string? InitialManualValue { get; set; }

        /// <summary>
        /// Indexed by MasterProtectionTypes, not by AvailableProtectionTypes. Open uses it only
        /// when its length equals the master list's count.
        /// </summary>
        [Parameter]
        public bool[]? InitialSelectedOptions { get; set; }

        [Parameter]
        public string? InitialIsSimpleValue { get; set; }

        /// <summary>
        /// Seeds the editable text box each time Open runs.
        /// </summary>
        [Parameter]
        public string? CurrentManualValue { get; set; }

        /// <summary>
        /// When the simple field exists and this is null, Open treats it as "0".
        /// </summary>
        [Parameter]
        public string? CurrentIsSimpleValue { get; set; }

        /// <summary>
        /// Only displayed, as a comma-separated note under the toggles; it never affects selection.
        /// </summary>
        [Parameter]
        public List<string> UnavailableIqsProtectionTypes { get; set; } = new List<string>();

        /// <summary>
        /// Controls whether the yes/no dropdown is rendered and whether Confirm returns an
        /// IsSimpleValue at all.
        /// </summary>
        [Parameter]
        public bool IsSimpleFieldExists { get; set; }

        [Parameter]
        public string SimpleFieldName { get; set; } = "Is Simple Equipment";

        /// <summary>
        /// Not a parameter. It is rendered as a heading paragraph only while non-empty, and
        /// ManualInputChanged clears it on the first manual edit.
        /// </summary>
        public string SelectorTitle { get; set; } = "";
        /// <summary>
        /// Reference ordering that InitialSelectedOptions is indexed against; Open uses it to find
        /// each available type's initial state.
        /// </summary>
        [Parameter]
        public List<string> MasterProtectionTypes { get; set; } = new List<string>();

        /// <summary>
        /// Together with ChecksheetDossierId, this narrows the defect query to one item. The
        /// dossier id is compared as a string against the defect's DossierId.
        /// </summary>
        [Parameter]
        public Guid CatalogId { get; set; }

        [Parameter]
        public long ChecksheetDossierId { get; set; }

        /// <summary>
        /// Index into AvailableProtectionTypes of the 'i' type. Every use is bounds-checked, so -1
        /// switches off the forced-selection logic.
        /// </summary>
        [Parameter]
        public int IProtectionTypeIndex { get; set; } = -1; // Default to -1 (not found)

        [Inject]
        private TutorialService TutorialService { get; set; } = null!;

        /// <summary>
        /// CheckForOpenDefectsAsync creates a fresh context from this factory on each check and
        /// disposes it afterward.
        /// </summary>
        [Inject]
        private IDbContextFactory<LorraTix.Inspection.Manager.Data.InspectionContext> DbFactory { get; set; } = null!;

        [CascadingParameter]
        public DialogFactory? Dialogs { get; set; }

        /// <summary>
        /// Working copy of the text box. It is only returned on Confirm, so cancelling discards
        /// edits.
        /// </summary>
        private string? _manualInputValue;
        /// <summary>
        /// Parallel to AvailableProtectionTypes and rebuilt by Open. The same array instance is
        /// passed to the toggle list, which renders from it.
        /// </summary>
        private bool[]? _selectedOptions;
        /// <summary>
        /// Holds "1", "0", "" (the "-- Select --" option) or null when the simple field does not
        /// exist. Only "1" counts as simple.
        /// </summary>
        private string? _isSimpleFieldValue;
        private bool _autoPopulateEnabled;
        /// <summary>
        /// Passed to the toggle list for display. Every successful toggle and every Open clears it.
        /// </summary>
        private string ToggleErrorMessage { get; set; } = string.Empty;

        /// <summary>
        /// Sequence numbers are fixed constants per call site so Blazor's diff can match frames
        /// between renders. Content and footer come from separate methods with their own number
        /// ranges.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<TelerikWindow>(0);
            builder.AddComponentParameter(1, "Width", "min(90%, 600px)");
            builder.AddComponentParameter(2, "Height", "auto");
            builder.AddComponentParameter(3, "Class", "tw-max-h-[85vh]");
            builder.AddComponentParameter(4, "Centered", true);
            builder.AddComponentParameter(5, "Modal", true);
            builder.AddComponentParameter(6, "Visible", IsVisible);
            // Keeps IsVisible in step when the window changes its own visibility.
            builder.AddComponentParameter(7, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value => IsVisible = value));
            builder.AddAttribute(8, "WindowTitle", (RenderFragment)(title =>
            {
                title.AddMarkupContent(9, "<strong>Change protection type</strong>");
            }));
            builder.AddAttribute(10, "WindowActions", (RenderFragment)(actions =>
            {
                actions.OpenComponent<WindowAction>(11);
                actions.AddComponentParameter(12, "Name", "Close");
                // The title-bar close action goes through Cancel, so it yields a null result just
                // like the footer button.
                actions.AddComponentParameter(13, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
                actions.CloseComponent();
            }));
            builder.AddAttribute(14, "WindowContent", (RenderFragment)BuildWindowContent);
            builder.AddAttribute(111, "WindowFooter", (RenderFragment)BuildWindowFooter);
            builder.CloseComponent();
        }

        /// <summary>
        /// Sections are built top to bottom: an optional title, the manual input, the auto-populate
        /// option, the optional simple field, then the toggles and the unavailable-type note. Each
        /// section carries a data-tutorial attribute that marks it as a tutorial target.
        /// </summary>
        private void BuildWindowContent(RenderTreeBuilder content)
        {
            if (!string.IsNullOrEmpty(SelectorTitle))
            {
                content.OpenElement(15, "p");
                content.AddContent(16, SelectorTitle);
                content.CloseElement();
                content.AddMarkupContent(17, "\r\n            <hr>");
            }

            // Manual protection type input
            content.OpenElement(18, "div");
            content.AddAttribute(19, "class", "mb-3");
            content.AddAttribute(20, "data-tutorial", "manual-input");
            content.AddMarkupContent(21, "<label for=\"manualProtTypeInput\" class=\"form-label\">Protection Type as Marked on Equipment</label>\r\n            ");
            content.OpenElement(22, "input");
            content.AddAttribute(23, "class", "form-control tw-text-xs sm:tw-text-base tw-bg-gray-100");
            content.AddAttribute(24, "id", "manualProtTypeInputInitial");
            content.AddAttribute(25, "tabindex", "-1");
            // Read-only original value; tabindex -1 keeps it out of keyboard tab order.
            content.AddAttribute(26, "value", InitialManualValue);
            content.AddAttribute(27, "readonly");
            content.CloseElement();
            content.AddMarkupContent(28, "\r\n            ");
            content.OpenComponent<TelerikTextBox>(29);
            content.AddComponentParameter(30, "Id", "manualProtTypeInput");
            content.AddComponentParameter(31, "OnChange", EventCallback.Factory.Create<object>(this, ManualInputChanged));
            content.AddComponentParameter(32, "Width", "100%");
            // Value, ValueChanged and ValueExpression together are the expanded form of a two-way
            // binding. OnChange adds a second reaction that also clears SelectorTitle.
            content.AddComponentParameter(33, "Value", _manualInputValue);
            content.AddComponentParameter(34, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _manualInputValue = value));
            content.AddComponentParameter(35, "ValueExpression", (Expression<Func<string?>>)(() => _manualInputValue));
            content.CloseComponent();
            content.CloseElement();
            content.AddMarkupContent(36, "\r\n        \r\n        ");

            // Auto-populate option
            content.OpenElement(37, "div");
            content.AddAttribute(38, "class", "mb-3");
            content.AddAttribute(39, "data-tutorial", "auto-populate");
            content.OpenComponent<TelerikCheckBox<bool>>(40);
            content.AddComponentParameter(41, "Id", "autoPopulateCheckbox");
            content.AddComponentParameter(42, "OnChange", EventCallback.Factory.Create<object>(this, OnAutoPopulateChanged));
            // ValueChanged updates _autoPopulateEnabled, and OnAutoPopulateChanged acts on that
            // flag. Checking the box therefore rewrites the text box at once, while unchecking
            // leaves it as it is.
            content.AddComponentParameter(43, "Value", _autoPopulateEnabled);
            content.AddComponentParameter(44, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => _autoPopulateEnabled = value));
            content.AddComponentParameter(45, "ValueExpression", (Expression<Func<bool>>)(() => _autoPopulateEnabled));
            content.CloseComponent();
            content.AddMarkupContent(46, "\r\n            ");
            content.AddMarkupContent(47, "<label for=\"autoPopulateCheckbox\" class=\"form-check-label ms-2\">\r\n                Automatically populate with selected protection types\r\n            </label>");
            // The warning is shown only while auto-populate is on and disappears on the next
            // render after it is turned off.
            if (_autoPopulateEnabled)
            {
                content.AddMarkupContent(48, "<div class=\"alert alert-warning mt-2 mb-0\" role=\"alert\"><small><strong>⚠\uFE0F Warning:</strong> When enabled, the protection type field will be automatically updated based on your selections below. \r\n                        This data will be synced to Ex-Online Tag Browser upon upload.\r\n                    </small></div>");
            }
            content.CloseElement();
            content.AddMarkupContent(49, "\r\n        \r\n        <hr>");

            // Simple equipment field
            if (IsSimpleFieldExists)
            {
                content.OpenElement(50, "div");
                content.AddAttribute(51, "class", "mb-3");
                content.AddAttribute(52, "data-tutorial", "simple-equipment");
                content.OpenElement(53, "label");
                content.AddAttribute(54, "for", "isSimpleDropdown");
                content.AddAttribute(55, "class", "form-label");
                content.AddContent(56, SimpleFieldName);
                content.CloseElement();
                content.AddMarkupContent(57, "\r\n                ");
                content.OpenElement(58, "input");
                content.AddAttribute(59, "class", "form-control tw-text-xs sm:tw-text-base tw-bg-gray-100");
                content.AddAttribute(60, "id", "isSimpleDropdownInitial");
                content.AddAttribute(61, "tabindex", "-1");
                // Maps the original value through GetSimpleDisplayValue, so "Y" or "1" shows "Yes"
                // and an unknown value shows an empty box.
                content.AddAttribute(62, "value", GetSimpleDisplayValue(InitialIsSimpleValue));
                content.AddAttribute(63, "readonly");
                content.CloseElement();
                content.AddMarkupContent(64, "\r\n                ");
                content.OpenElement(65, "select");
                content.AddAttribute(66, "id", "isSimpleDropdown");
                content.AddAttribute(67, "class", "form-select");
                // The select is not two-way bound. The value attribute chooses the shown option
                // from _isSimpleFieldValue, and OnSimpleDropdownChanged writes user changes back.
                content.AddAttribute(68, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnSimpleDropdownChanged));
                content.AddAttribute(69, "value", _isSimpleFieldValue);
                content.OpenElement(70, "option");
                // An empty value, so choosing "-- Select --" stores "", which the code treats as
                // not simple.
                content.AddAttribute(71, "value");
                content.AddContent(72, "-- Select --");
                content.CloseElement();
                content.AddMarkupContent(73, "\r\n                    ");
                content.OpenElement(74, "option");
                content.AddAttribute(75, "value", "1");
                content.AddContent(76, "Yes");
                content.CloseElement();
                content.AddMarkupContent(77, "\r\n                    ");
                content.OpenElement(78, "option");
                content.AddAttribute(79, "value", "0");
                content.AddContent(80, "No");
                content.CloseElement();
                content.CloseElement();
                content.CloseElement();
            }

            // Protection type toggles header with tutorial button
            content.OpenElement(81, "div");
            content.AddAttribute(82, "class", "tw-flex tw-justify-between tw-items-center tw-mb-2");
            content.AddMarkupContent(83, "<p class=\"tw-m-0\">Confirm additional inspection questions required:</p>\r\n            ");
            content.OpenElement(84, "div");
            content.AddAttribute(85, "data-tutorial", "protection-type-help");
            content.OpenComponent<TelerikButton>(86);
            // Restarts the tutorial on demand, even if it was already completed or disabled.
            content.AddComponentParameter(87, "Icon", FontIcon.QuestionCircle);
            content.AddComponentParameter(88, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, StartTutorial));
            content.AddComponentParameter(89, "FillMode", "flat");
            content.AddComponentParameter(90, "ThemeColor", "info");
            content.AddComponentParameter(91, "Title", "Start Protection Type Tutorial");
            content.AddComponentParameter(92, "Size", "sm");
            content.CloseComponent();
            content.CloseElement();
            content.CloseElement();
            content.AddMarkupContent(93, "\r\n        ");

            // Protection type toggles
            content.OpenElement(94, "div");
            content.AddAttribute(95, "data-tutorial", "protection-toggles");
            content.OpenComponent<ProtectionTypeToggleList>(96);
            content.AddComponentParameter(97, "ProtectionTypes", AvailableProtectionTypes);
            content.AddComponentParameter(98, "SelectedOptions", _selectedOptions);
            // The toggle list receives simple status as a bool derived from the string. Any value
            // other than "1" gives false.
            content.AddComponentParameter(99, "IsSimple", _isSimpleFieldValue == "1");
            content.AddComponentParameter(100, "IProtectionTypeIndex", IProtectionTypeIndex);
            content.AddComponentParameter(101, "ErrorMessage", ToggleErrorMessage);
            // The toggle list reports a click by index only. The parent decides whether the change
            // is allowed and then flips the shared array.
            content.AddComponentParameter(102, "ButtonClicked", EventCallback.Factory.Create<int>(this, HandleToggleClicked));
            content.CloseComponent();
            content.CloseElement();

            // The note is omitted entirely when no types are missing from the question set.
            if (UnavailableIqsProtectionTypes.Any())
            {
                content.OpenElement(103, "div");
                content.AddAttribute(104, "class", "mt-2 mb-3");
                content.AddAttribute(105, "data-tutorial", "unavailable-types");
                content.OpenElement(106, "small");
                content.AddAttribute(107, "class", "text-muted");
                content.AddContent(108, "The inspection question set in the current workpack does not include any specific questions for these protection types: ");
                content.AddContent(109, string.Join(", ", UnavailableIqsProtectionTypes.Select(FormatProtectionTypeForDisplay)));
                content.CloseElement();
                content.CloseElement();
            }
            content.AddMarkupContent(110, "<hr>");
        }

        private void BuildWindowFooter(RenderTreeBuilder footer)
        {
            footer.OpenElement(112, "div");
            footer.AddAttribute(113, "data-tutorial", "confirm-cancel");
            footer.OpenComponent<TelerikButton>(114);
            footer.AddComponentParameter(115, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            footer.AddAttribute(116, "ChildContent", (RenderFragment)(child => child.AddContent(117, "Cancel")));
            footer.CloseComponent();
            footer.AddMarkupContent(118, "\r\n            ");
            footer.OpenComponent<TelerikButton>(119);
            footer.AddComponentParameter(120, "ThemeColor", "primary");
            footer.AddComponentParameter(121, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Confirm));
            footer.AddAttribute(122, "ChildContent", (RenderFragment)(child => child.AddContent(123, "Confirm")));
            footer.CloseComponent();
            footer.CloseElement();
        }

        // Convert internal values to display format
        private static string GetSimpleDisplayValue(string? value)
        {
            return value?.ToUpperInvariant() switch
            {
                "1" or "Y" => "Yes",
                "0" or "N" => "No",
                _ => ""
            };
        }

        /// <summary>
        /// Display-only renaming. For example, "OP IS" gives "op", "Dip" gives "DIP", and "e" is
        /// returned unchanged; a null type comes back as null.
        /// </summary>
        private string FormatProtectionTypeForDisplay(string type)
        {
            return type?.ToLower() switch
            {
                "op is" => "op",
                "dip" => "DIP",
                _ => type
            };
        }

        /// <summary>
        /// Joins the display names of selected types with spaces, or returns a placeholder when
        /// nothing is selected. For example, types ["d","e","dip"] with selection [true,false,true]
        /// give "d DIP".
        /// </summary>
        private string SelectedTypesHint
        {
            get
            {
                List<string> sel = new List<string>();

                if (_selectedOptions == null)
                {
                    return (sel.Any() ? string.Join(" ", sel) : "Enter protection type (e.g., Ex d e)");
                }

                for (var i = 0; i < _selectedOptions.Length; i++)
                {
                    // The count check guards against the array and the list differing in length.
                    if (i < AvailableProtectionTypes.Count && _selectedOptions[i])
                    {
                        sel.Add(FormatProtectionTypeForDisplay(AvailableProtectionTypes[i]));
                    }
                }

                if (!sel.Any())
                {
                    return "Enter protection type (e.g., Ex d e)";
                };

                return string.Join(" ", sel);
            }
        }

        /// <summary>
        /// Resets all working state from the parameters before showing the window, so each opening
        /// starts from the caller's current values, not from the previous session.
        /// </summary>
        public override async void Open()
        {
            _manualInputValue = CurrentManualValue;
            // Without a simple field the value stays null, so the forced-'i' rule below can never
            // apply.
            _isSimpleFieldValue = IsSimpleFieldExists ? (CurrentIsSimpleValue ?? "0") : null;
            _autoPopulateEnabled = false; // Default to unchecked

            // Initialize _selectedOptions to match the CURRENT available types
            _selectedOptions = new bool[AvailableProtectionTypes.Count];

            // Map the initial selections based on types
            if (InitialSelectedOptions != null && MasterProtectionTypes.Count == InitialSelectedOptions.Length)
            {
                for (int i = 0; i < AvailableProtectionTypes.Count; i++)
                {
                    string type = AvailableProtectionTypes[i];
                    int masterIndex = MasterProtectionTypes.IndexOf(type);
                    if (masterIndex != -1)
                    {
                        _selectedOptions[i] = InitialSelectedOptions[masterIndex];
                    }
                }
            }

            // Simple equipment always has the 'i' protection type switched on
            if (_isSimpleFieldValue == "1" && IProtectionTypeIndex >= 0 && IProtectionTypeIndex < _selectedOptions.Length)
            {
                _selectedOptions[IProtectionTypeIndex] = true;
            }
            ToggleErrorMessage = string.Empty;
            // The base Open runs only after state is ready, so the first render already shows the
            // remapped toggles.
            base.Open();
            await InvokeAsync(StateHasChanged);

            // The tutorial starts automatically only if it has not been completed, and only one
            // second after the dialog has been rendered.
            if (!await TutorialService.HasCompletedTutorialAsync("protection-type"))
            {
                await Task.Delay(1000);
                await TutorialService.StartTutorialAsync("protection-type", false);
            }
        }

        /// <summary>
        /// Stores the text, with null becoming an empty string, and hides the title paragraph.
        /// </summary>
        private void ManualInputChanged(object newValue)
        {
            _manualInputValue = newValue?.ToString() ?? string.Empty;
            SelectorTitle = string.Empty;
        }

        private void OnAutoPopulateChanged(object newValue)
        {
            if (_autoPopulateEnabled)
            {
                UpdateManualInputFromSelection();
            }
        }

        /// <summary>
        /// Rebuilds the text box from the toggles in available-list order using display names. For
        /// example, "dip" becomes "DIP", and no selection empties the box. Confirm, by contrast,
        /// returns the raw type names.
        /// </summary>
        private void UpdateManualInputFromSelection()
        {
            List<string> sel = new List<string>();
            
            // Collect selected protection types in correct order
            for (var i = 0; i < _selectedOptions!.Length; i++)
            {
                if (i < AvailableProtectionTypes.Count && _selectedOptions[i])
                {
                    sel.Add(FormatProtectionTypeForDisplay(AvailableProtectionTypes[i]));
                }
            }

            // Update the manual input value
            _manualInputValue = sel.Any() ? string.Join(" ", sel) : string.Empty;
        }

        /// <summary>
        /// Checks run in order: bounds, the simple-'i' lock, then the open-defect check. Only then
        /// is the slot flipped. Each refusal sets ToggleErrorMessage and leaves the selection
        /// untouched.
        /// </summary>
        private async Task HandleToggleClicked(int index)
        {
            // Out-of-range indexes are ignored silently, without an error message.
            if (index < 0 || index >= _selectedOptions!.Length)
            {
                return;
            }

            bool isIndexType = (index == IProtectionTypeIndex);
            bool isCurrentlySelected = _selectedOptions[index];

            // Check if this is the 'i' type and isSimple is true (cannot be disabled)
            if (isIndexType && _isSimpleFieldValue == "1" && isCurrentlySelected)
            {
                ToggleErrorMessage = "The 'i' protection type cannot be disabled when equipment is simple.";
                await InvokeAsync(StateHasChanged);
                return;
            }

            // If currently selected (will be unchecked), check for open defects
            if (isCurrentlySelected)
            {
                // Get the protection type at this index
                string protectionType = AvailableProtectionTypes[index];
                
                // Check for open defects with this protection type
                string? itemNoWithOpenDefects = await CheckForOpenDefectsAsync(protectionType);
                
                if (!string.IsNullOrEmpty(itemNoWithOpenDefects))
                {
                    ToggleErrorMessage = $"Protection type '{protectionType}' cannot be deactivated because item no. {itemNoWithOpenDefects} contains a defect. They must be closed in the Tag Browser.";
                    await InvokeAsync(StateHasChanged);
                    return;
                }
            }

            // Toggle selection state
            _selectedOptions[index] = !_selectedOptions[index];
            ToggleErrorMessage = string.Empty;
            
            // Update manual input if auto-populate is enabled
            if (_autoPopulateEnabled)
            {
                UpdateManualInputFromSelection();
            }
            
            await InvokeAsync(StateHasChanged);
        }
        
        /// <summary>
        /// Returns the item number of the first open defect whose inspection question is flagged
        /// for this type, or null if there is none. For example, an open defect with ItemNo "12",
        /// type "E" and question 12 having ProtE == 1 returns "12".
        /// </summary>
        private async Task<string?> CheckForOpenDefectsAsync(string protectionType)
        {
            try
            {
                await using var db = await DbFactory.CreateDbContextAsync();
                
                // Get all defects for this equipment
                var defects = await db.AdhdDetails.OfType<LorraTix.Inspection.Manager.Models.Workpack.ADHD.Defect>()
                    .Where(d => d.CatalogId == CatalogId && 
                               d.DossierId == ChecksheetDossierId.ToString() && 
                               !d.IsRemoved)
                    .ToListAsync();
                
                // Filter out closed defects
                var openDefects = defects.Where(d => 
                    d.Status == null || !d.Status.Equals("Closed", StringComparison.OrdinalIgnoreCase)
                ).ToList();
                
                if (!openDefects.Any())
                {
                    return null; // No open defects
                }
                
                // For each open defect, check if the protection type is affected
                // We need to use the InspectionQuestions table to check protection type flags
                var inspectionQuestions = await db.InspectionQuestions.ToListAsync();
                
                foreach (var defect in openDefects.Where(defect => !string.IsNullOrEmpty(defect.ItemNo)))
                {
                    // Parse ItemNo to find matching InspectionQuestion
                    if (int.TryParse(defect.ItemNo, out int itemNo))
                    {
                        var inspectionQuestion = inspectionQuestions.FirstOrDefault(q => q.ItemNo == itemNo);
                        if (inspectionQuestion == null) continue;
                        
                        // Check if it has the protection type
                        bool hasProtection = protectionType.ToLower() switch
                        {
                            "d" => inspectionQuestion.ProtD == 1,
                            "e" => inspectionQuestion.ProtE == 1,
                            "nr" => inspectionQuestion.ProtNr == 1,
                            "n" => inspectionQuestion.ProtN == 1,
                            "i" => inspectionQuestion.ProtI == 1,
                            "m" => inspectionQuestion.ProtM == 1,
                            "t" => inspectionQuestion.ProtT == 1,
                            "dip" => inspectionQuestion.ProtDip == 1,
                            "p" => inspectionQuestion.ProtP == 1,
                            _ => false
                        };
                        
                        if (hasProtection)
                        {
                            return defect.ItemNo; // Return first open defect item number found
                        }
                    }
                }
                
                return null; // No open defects found for this protection type
            }
            catch (Exception ex)
            {
                // Log the error but don't block the user
                System.Console.WriteLine($"Error checking for open defects: {ex.Message}");
                // On any exception the method returns null, so the toggle goes ahead as if no
                // defect were found.
                return null; // Allow the change on error
            }
        }

        /// <summary>
        /// Collects raw type names in available-list order. IsSimpleValue is null when the field
        /// does not exist and may be "" if "-- Select --" was chosen.
        /// </summary>
        private void Confirm()
        {
            List<string> sel = new List<string>();

            for (var i = 0; i < _selectedOptions!.Length; i++)
            {
                if (i < AvailableProtectionTypes.Count && _selectedOptions[i])
                {
                    sel.Add(AvailableProtectionTypes[i]);
                }
            }

            var result = new ProtectionTypeResult
            {
                SelectedProtectionTypes = sel,
                ManualInputValue = _manualInputValue,
                IsSimpleValue = IsSimpleFieldExists ? _isSimpleFieldValue : null
            };
            
            Close(result);
        }

        /// <summary>
        /// Closing with null tells the caller that nothing changed.
        /// </summary>
        private void Cancel()
        {
            Close(null);
        }
        /// <summary>
        /// Acts only when the value actually changes. Choosing "1" forces 'i' on, but choosing "0"
        /// or "" leaves 'i' as it is.
        /// </summary>
        private void OnSimpleDropdownChanged(Microsoft.AspNetCore.Components.ChangeEventArgs e)
        {
            var newValue = e.Value?.ToString() ?? string.Empty;
            
            // Logic to sync with Index
            if (_isSimpleFieldValue != newValue)
            {
                _isSimpleFieldValue = newValue;
                if (_isSimpleFieldValue == "1")
                {
                    if (IProtectionTypeIndex >= 0 && IProtectionTypeIndex < _selectedOptions!.Length)
                    {
                        _selectedOptions[IProtectionTypeIndex] = true;
                        // Update manual input if auto-populate is enabled
                        if (_autoPopulateEnabled)
                        {
                            UpdateManualInputFromSelection();
                        }
                    }
                }
                
                // The render is requested without awaiting it, because this handler is
                // synchronous.
                _ = InvokeAsync(StateHasChanged);
            }
        }

        /// <summary>
        /// Clears the stored completion state first, so that starting the tutorial here is not
        /// skipped as already done.
        /// </summary>
        private async Task StartTutorial()
        {
            await TutorialService.ResetTutorialAsync("protection-type");
            await TutorialService.StartTutorialAsync("protection-type", ignoreDisabledState: true);
        }
    }
}
