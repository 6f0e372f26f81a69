/*
 * Renders a protection-type field for a checksheet: a read-only initial value, a read-only current
 * value and a button that opens a shared selector popup, with the confirmed types shown as badges
 * underneath. On initialization it loads the master type list from ProtectionTypeConverters,
 * splits it into types available or unavailable for the catalog's IQS questions, and trims
 * Checksheet.ProtectionType to the available ones. The popup instance is captured while rendering,
 * registered with DialogService after the first render and unregistered on dispose;
 * OpenSelectorDialog fills its public properties before opening it by type. Changes to the type
 * list or the simple-device value are announced through WeakReferenceMessenger, and a table of
 * converter test cases can be run and shown below the field.
 */
using CommunityToolkit.Mvvm.Messaging;
using LorraTix.Inspection.Manager.Data;
using LorraTix.Inspection.Manager.Models.Workpack;
using LorraTix.Inspection.Manager.Models.Workpack.Data;
using LorraTix.Messages.Inspection;
using LorraTix.Models.UI;
using LorraTix.Services.Navigation;
using LorraTix.Services.Workpack;
using LorraTix.Utilities.Workpack;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Telerik.Blazor;
using Telerik.Blazor.Components;

namespace LorraTix.Components.Inspections
{
    /// <summary>
    /// Keeps its selection state in three parallel forms: the master type list, a bool flag per
    /// master type, and the confirmed list shown as badges. The popup's reference, its registration
    /// and its parameters all depend on this component's render cycle.
    /// </summary>
    public class ProtectionTypeField : ComponentBase, IDisposable
    {
        /// <summary>
        /// Used only in OnInitializedAsync, where one short-lived context is created and disposed
        /// to read the IQS questions.
        /// </summary>
        [Inject] private IDbContextFactory<InspectionContext> DbFactory { get; set; }
        /// <summary>
        /// Popups are registered under their type and opened by that type, so registration in
        /// OnAfterRender must happen before OpenSelectorDialog can show anything.
        /// </summary>
        [Inject] private DialogService DialogSvc { get; set; }



        /// <summary>
        /// Value holds the manual text edited through the popup, InitialValue the original text,
        /// and ValueHistory the entries that IsChangedInReview compares against.
        /// </summary>
        [Parameter] public DataField Data { get; set; }
        /// <summary>
        /// Optional companion field; when its Value is "1", type "i" is forced into both the
        /// checksheet list and the initial flags.
        /// </summary>
        [Parameter] public DataField? IsSimpleField { get; set; }
        /// <summary>
        /// Catalog.IqsId selects the questions that decide availability, and ProtectionType is the
        /// list this component reads, filters and replaces.
        /// </summary>
        [Parameter] public Checksheet Checksheet { get; set; }


        public string SelectorTitle { get; set; } = "";
        public bool IsSelectorVisible { get; set; } = false;
        private string ToggleErrorMessage { get; set; }
        /// <summary>
        /// Master list from ProtectionTypeConverters; positions here line up with the flags in
        /// _initialSelectedOptions.
        /// </summary>
        private List<string> _protectionTypes { get; set; } = new();
        string? _currentValue;
        bool[]? _currentSelectedOptions;
        string? _currentIsSimpleFieldValue;
        /// <summary>
        /// List drawn as badges; set from the filtered list on initialization and from the popup
        /// result after a confirmed dialog.
        /// </summary>
        private List<string> _confirmedProtectionTypes = new();
        /// <summary>
        /// Position of "i" in the master list, or -1 when absent; guards the forced "i" flag.
        /// </summary>
        private int _iProtectionTypeIndexMaster = -1;
        /// <summary>
        /// Position of "i" in the available list, not the master list, and passed to the popup as
        /// IProtectionTypeIndex.
        /// </summary>
        private int _iProtectionTypeIndexForAvailable = -1;
        /// <summary>
        /// Filled in master-list order; every master type lands in exactly one of this list and the
        /// next.
        /// </summary>
        private List<string> _availableIqsProtectionTypes = new();
        private List<string> _unavailableIqsProtectionTypes = new();
        /// <summary>
        /// One flag per master type, sized in OnInitializedAsync; a copy is handed to the popup on
        /// each open.
        /// </summary>
        bool[]? _initialSelectedOptions;
        /// <summary>
        /// Assigned by the reference capture in BuildRenderTree, so it is null until the first
        /// render completes.
        /// </summary>
        private ProtectionTypeSelectorPopup _protectionTypePopup;

        private List<ProtectionTypeTestResult> _testResults = new();
        private bool _showTestResults = false;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            // Always full width on small screens and half on medium; Data.ColSpan sets the
            // large-screen column count.
            builder.AddAttribute(1, "class", "mb-3 col-12 col-md-6 col-lg-" + Data.ColSpan.ToString());

            builder.OpenElement(2, "label");
            builder.AddAttribute(3, "for", "icsField" + Data.ItemNo.ToString());
            builder.AddAttribute(4, "class", "form-label");
            builder.AddContent(5, Data.Name);
            builder.CloseElement();

            // Read-only display of the initial value, focus-skipped via tabindex -1; the binder
            // writes any change event back into Data.InitialValue.
            builder.OpenElement(7, "input");
            builder.AddAttribute(8, "class", "form-control");
            builder.AddAttribute(9, "id", "icsField" + Data.ItemNo.ToString() + "_initial");
            builder.AddAttribute(10, "tabindex", "-1");
            builder.AddAttribute(11, "readonly");
            builder.AddAttribute(12, "value", BindConverter.FormatValue(Data.InitialValue));
            builder.AddAttribute(13, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => Data.InitialValue = value, Data.InitialValue));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();

            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "input-group");

            // Shows the current value; GetIsChangedClass colours it red when it differs from the
            // last history entry.
            builder.OpenElement(17, "input");
            builder.AddAttribute(18, "class", "form-control " + GetIsChangedClass());
            builder.AddAttribute(19, "id", "icsField" + Data.ItemNo.ToString());
            builder.AddAttribute(20, "value", Data.Value);
            builder.AddAttribute(21, "autocomplete", "off");
            builder.AddAttribute(22, "autocorrect", "off");
            builder.AddAttribute(23, "autocapitalize", "off");
            builder.AddAttribute(24, "spellcheck", "false");
            builder.AddAttribute(25, "readonly");
            builder.CloseElement();

            builder.OpenElement(27, "button");
            builder.AddAttribute(28, "class", "btn btn-outline-secondary");
            builder.AddAttribute(29, "type", "button");
            // Opens the selector; the callback is created with this component as receiver so the
            // component re-renders after the awaited dialog.
            builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenSelectorDialog));
            builder.AddContent(31, "Prot Type");
            builder.CloseElement();

            // The History button appears only while the current value differs from the last
            // recorded history value.
            if (IsChangedInReview())
            {
                builder.OpenElement(32, "button");
                builder.AddAttribute(33, "class", "btn btn-outline-secondary");
                builder.AddAttribute(34, "type", "button");
                builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowHistory));
                builder.AddContent(36, "History");
                builder.CloseElement();
            }
            builder.CloseElement();

            // Badges are drawn only when at least one type is confirmed; an empty list renders
            // nothing here.
            if (_confirmedProtectionTypes.Any())
            {
                builder.OpenElement(37, "div");
                builder.AddAttribute(38, "class", "mt-1");
                builder.AddMarkupContent(39, "<small class=\"text-muted\">Selected: </small>");
                foreach (var type in _confirmedProtectionTypes)
                {
                    builder.OpenElement(40, "span");
                    builder.AddAttribute(41, "class", "badge bg-secondary me-1");
                    // Shown text goes through FormatProtectionTypeForDisplay, so "op is" appears
                    // as "op" and "dip" as "DIP".
                    builder.AddContent(42, FormatProtectionTypeForDisplay(type));
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();

            // Stays hidden until ShowProtectionTypeTestResults sets the flag.
            if (_showTestResults)
            {
                builder.OpenElement(43, "div");
                builder.AddAttribute(44, "class", "mt-3");
                builder.AddMarkupContent(45, "<h6>ProtectionTypeConverters Test Results</h6>");
                builder.OpenElement(46, "table");
                builder.AddAttribute(47, "class", "table table-sm table-bordered");
                builder.AddMarkupContent(48, "<thead><tr><th>Input</th><th>Expected</th><th>Actual</th><th>Pass?</th></tr></thead>");
                builder.OpenElement(49, "tbody");
                foreach (var result in _testResults)
                {
                    builder.OpenElement(50, "tr");
                    // Rows are coloured green or red from Passed, which
                    // RunProtectionTypeConvertersTestsHardcoded computes.
                    builder.AddAttribute(51, "class", result.Passed ? "table-success" : "table-danger");
                    builder.OpenElement(52, "td");
                    builder.AddContent(53, result.Input);
                    builder.CloseElement();
                    builder.OpenElement(55, "td");
                    builder.AddContent(56, string.Join(", ", result.Expected));
                    builder.CloseElement();
                    builder.OpenElement(58, "td");
                    builder.AddContent(59, string.Join(", ", result.Actual));
                    builder.CloseElement();
                    builder.OpenElement(61, "td");
                    builder.AddContent(62, result.Passed ? "✔" : "✘");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            // The popup is always part of the tree so its reference exists; its parameters are
            // refreshed on every render, and the lists are passed as the same instances held here.
            builder.OpenComponent<ProtectionTypeSelectorPopup>(63);
            builder.AddComponentParameter(64, "AvailableProtectionTypes", _availableIqsProtectionTypes);
            builder.AddComponentParameter(65, "UnavailableIqsProtectionTypes", _unavailableIqsProtectionTypes);
            builder.AddComponentParameter(66, "MasterProtectionTypes", _protectionTypes);
            // True only when a simple-device field was supplied, letting the popup show or hide
            // that option.
            builder.AddComponentParameter(67, "IsSimpleFieldExists", IsSimpleField != null);
            builder.AddComponentParameter(68, "SimpleFieldName", IsSimpleField?.Name);
            builder.AddComponentParameter(69, "IProtectionTypeIndex", _iProtectionTypeIndexForAvailable);
            builder.AddComponentParameter(70, "CatalogId", Checksheet.Catalog.Id);
            builder.AddComponentParameter(71, "ChecksheetDossierId", Checksheet.DossierId);
            // Stores the rendered popup instance so OnAfterRender can register it and
            // OpenSelectorDialog can set its properties.
            builder.AddComponentReferenceCapture(72, value => _protectionTypePopup = (ProtectionTypeSelectorPopup)value);
            builder.CloseComponent();
        }

        protected override async Task OnInitializedAsync()
        {
            // Create master list (e.g., all possible protection types)
            _protectionTypes = ProtectionTypeConverters.GetProtectionTypes();
            // Starts with every flag false; UpdateInitialSelectedOptionsFromChecksheet later sets
            // them from the checksheet.
            _initialSelectedOptions = new bool[_protectionTypes.Count];
            // IndexOf is case-sensitive, so only an exact "i" entry is found.
            _iProtectionTypeIndexMaster = _protectionTypes.IndexOf("i");

            await using var ctx = await DbFactory.CreateDbContextAsync();
            // Loads every question for the catalog's IQS; availability below is decided against
            // this whole set.
            var questions = await ctx.InspectionQuestions
                .Where(q => q.IqsId == Checksheet.Catalog.IqsId)
                .ToListAsync();

            // Partition _protectionTypes based on IQS
            foreach (var type in _protectionTypes)
            {
                // A type is available when any question has its matching flag equal to 1; the type
                // is lowercased first, so "nR" matches the "nr" case, and types outside the eight
                // listed cases fall to the default and are always unavailable.
                var available = questions.Any(q => type.ToLower() switch
                {
                    "d" => q.ProtD == 1,
                    "e" => q.ProtE == 1,
                    "nr" => q.ProtNr == 1,
                    "n" => q.ProtN == 1,
                    "i" => q.ProtI == 1,
                    "m" => q.ProtM == 1,
                    "t" => q.ProtT == 1,
                    "p" => q.ProtP == 1,
                    _ => false
                });
                if (available)
                    _availableIqsProtectionTypes.Add(type);
                else
                    _unavailableIqsProtectionTypes.Add(type);
            }

            // Existing logic: filter checksheet.ProtectionType to only available ones
            if (Checksheet.ProtectionType != null)
            {
                // Keeps the checksheet's order and drops any type not available for this IQS;
                // Contains here is case-sensitive.
                var filtered = Checksheet.ProtectionType
                    .Where(type => _availableIqsProtectionTypes.Contains(type))
                    .ToList();

                // Ensure "i" is included if simpleField.Value is 1
                if (IsSimpleField?.Value == "1" && !filtered.Contains("i"))
                    filtered.Add("i");

                // Update checksheet if needed
                if (!Checksheet.ProtectionType.SequenceEqual(filtered))
                {
                    // The filtered list replaces the stored one and listeners are told, so other
                    // views see the trimmed selection on load.
                    Checksheet.ProtectionType = filtered;
                    WeakReferenceMessenger.Default.Send(new ProtectionTypeChangedMessage(filtered));
                }
                // Set whenever ProtectionType was non-null, even when nothing was removed, so
                // existing selections show as badges.
                _confirmedProtectionTypes = filtered;
            }

            // Update initial selected options
            UpdateInitialSelectedOptionsFromChecksheet();

            // Computed after partitioning because it depends on the available list.
            _iProtectionTypeIndexForAvailable = _availableIqsProtectionTypes.IndexOf("i");

            if (Checksheet.ProtectionType == null)
            {
                UpdateInitialSelectedOptionsFromChecksheet();
            }
        }


        protected override void OnAfterRender(bool firstRender)
        {
            if (firstRender)
            {
                DialogSvc.Register(typeof(ProtectionTypeSelectorPopup), _protectionTypePopup);
            }
            base.OnAfterRender(firstRender);
        }

        /// <summary>
        /// Mirrors Checksheet.ProtectionType onto the per-type flags; a null list leaves the flags
        /// as they are.
        /// </summary>
        private void UpdateInitialSelectedOptionsFromChecksheet()
        {
            if (Checksheet.ProtectionType == null)
                return;
            // For example, with master list ["d","e","i"] and ProtectionType ["i"], the flags
            // become [false,false,true]; matching is exact and case-sensitive.
            for (int i = 0; i < _protectionTypes.Count; i++)
            {
                // Bounds check keeps the loop within the array sized at initialization.
                if (i < _initialSelectedOptions.Length)
                    _initialSelectedOptions[i] = Checksheet.ProtectionType.Contains(_protectionTypes[i]);
            }
            // If simpleField.Value == "1", ensure _iProtectionTypeIndex is true in _initialSelectedOptions
            if (IsSimpleField?.Value == "1" && _iProtectionTypeIndexMaster >= 0 && _iProtectionTypeIndexMaster < _initialSelectedOptions.Length)
            {
                // The simple-device rule wins over the checksheet list, so "i" is flagged even
                // when the list lacks it.
                _initialSelectedOptions[_iProtectionTypeIndexMaster] = true;
            }
        }

        public string GetIsChangedClass()
        {
            // Empty string when unchanged, so the input keeps only its base class.
            return IsChangedInReview() ? "tw-text-red-500" : "";
        }




        /// <summary>
        /// Refreshes the flags, pushes both initial and current values into the popup, then awaits
        /// the dialog; nothing changes when the result is null.
        /// </summary>
        private async Task OpenSelectorDialog()
        {
            UpdateInitialSelectedOptionsFromChecksheet();
            _protectionTypePopup.InitialManualValue = Data.InitialValue;
            // A clone is passed so edits made through the popup's array do not alter the flags
            // kept here.
            _protectionTypePopup.InitialSelectedOptions = (bool[])_initialSelectedOptions.Clone();
            _protectionTypePopup.InitialIsSimpleValue = IsSimpleField?.InitialValue;

            _protectionTypePopup.CurrentManualValue = Data.Value;
            _protectionTypePopup.CurrentIsSimpleValue = IsSimpleField?.Value;

            var result = await DialogSvc.OpenAsync<ProtectionTypeResult?>(typeof(ProtectionTypeSelectorPopup));
            if (result != null)
            {
                // Update manual value
                Data.Value = result.ManualInputValue;
                // A null selection is treated as an empty list, so ProtectionType is never set to
                // null from here.
                var newList = result.SelectedProtectionTypes ?? new List<string>();
                // Assigns and notifies only when the list is new or its contents or order differ,
                // avoiding redundant messages.
                if (Checksheet.ProtectionType == null || !Checksheet.ProtectionType.SequenceEqual(newList))
                {
                    Checksheet.ProtectionType = newList;
                    WeakReferenceMessenger.Default.Send(new ProtectionTypeChangedMessage(newList));
                }

                // Update IsSimple
                if (IsSimpleField != null && result.IsSimpleValue != null && IsSimpleField.Value != result.IsSimpleValue)
                {
                    IsSimpleField.Value = result.IsSimpleValue;
                    WeakReferenceMessenger.Default.Send(new SimpleDeviceChangedMessage(result.IsSimpleValue));
                }


                // Badges follow the popup's selection; StateHasChanged redraws them and the
                // changed-value styling.
                _confirmedProtectionTypes = newList;
                StateHasChanged();
            }
        }

        /// <summary>
        /// Returns false for an empty history; otherwise compares Value with the last entry's
        /// Value, e.g. last "d" and current "d e" gives true.
        /// </summary>
        public bool IsChangedInReview()
        {
            if (Data.ValueHistory.Count == 0)
            {
                return false;
            }
            var oldValue = Data.ValueHistory.Last().Value;

            return Data.Value != oldValue;
        }

        [Parameter] public EventCallback<InspectionHistoryData> HistoryButtonClicked { get; set; }

        [CascadingParameter] public DialogFactory Dialogs { get; set; }


        /// <summary>
        /// Passes the field name, initial value and the same history list to the parent through
        /// HistoryButtonClicked.
        /// </summary>
        private void ShowHistory()
        {
            HistoryButtonClicked.InvokeAsync(new InspectionHistoryData()
            {
                Title = Data.Name,
                InitialValue = Data.InitialValue,
                History = Data.ValueHistory
            });
        }

        public void Dispose()
        {
            // Removes the popup registered in OnAfterRender.
            DialogSvc.Unregister(_protectionTypePopup);
        }


        private string FormatProtectionTypeForDisplay(string type)
        {
            // Case-insensitive match on the lowercased value; any other value, including null, is
            // returned unchanged.
            return type?.ToLower() switch
            {
                "op is" => "op",
                "dip" => "DIP",
                _ => type
            };
        }

        // Async test method
        private async Task ShowProtectionTypeTestResults()
        {
            // Runs every hardcoded case synchronously, then shows the table; InvokeAsync routes
            // the re-render through the component's dispatcher.
            _testResults = RunProtectionTypeConvertersTestsHardcoded();
            _showTestResults = true;
            await InvokeAsync(StateHasChanged);
        }

        // Result class
        private class ProtectionTypeTestResult
        {
            /// <summary>
            /// Raw text handed to ProtectionTypeConverters.CreateFromString.
            /// </summary>
            public string Input { get; set; }
            /// <summary>
            /// Types the converter should produce; order is not significant for Passed.
            /// </summary>
            public List<string> Expected { get; set; }
            /// <summary>
            /// List the converter returned for Input.
            /// </summary>
            public List<string> Actual { get; set; }
            /// <summary>
            /// True when Actual and Expected hold the same types, ignoring case and order.
            /// </summary>
            public bool Passed { get; set; }
        }

        // ---- Test logic ----
        private List<ProtectionTypeTestResult> RunProtectionTypeConvertersTestsHardcoded()
        {
            // Define your test cases directly here
            var testCases = new List<(string Input, List<string> Expected)>
    {
        ("ia", new List<string> { "i" }),
        ("ib", new List<string> { "i" }),
        ("ibD", new List<string> { "i" }),
        ("ic", new List<string> { "i" }),
        ("i", new List<string> { "i" }),
        ("iD", new List<string> { "i" }),
        ("Ex ia", new List<string> { "i" }),
        ("!!ib", new List<string> { "i" }),
        ("  ic", new List<string> { "i" }),
        ("ib  ", new List<string> { "i" }),
        ("i a", new List<string> { "i" }),
        ("[ia]", new List<string> { "i" }),
        ("[Ex ia]", new List<string> { "i" }),
        ("[Ex ib]", new List<string> { "i" }),
        ("[ibD]", new List<string> { "i" }),
        ("[ia] nA nC", new List<string> { "i", "nA" }),
        ("nl", new List<string> { "nL", "i" }),
        ("NL", new List<string> { "nL", "i" }),
        (" nl ", new List<string> { "nL", "i" }),
        ("!nl", new List<string> { "nL", "i" }),
        ("Ex nl", new List<string> { "nL", "i" }),
        ("nl!!", new List<string> { "nL", "i" }),
        ("n l", new List<string> { "nL", "i" }),
        ("d", new List<string> { "d" }),
        ("da", new List<string> { "d" }),
        ("db", new List<string> { "d" }),
        ("dc", new List<string> { "d" }),
        ("Ex db", new List<string> { "d" }),
        ("da!", new List<string> { "d" }),
        ("!d", new List<string> { "d" }),
        ("  db", new List<string> { "d" }),
        ("e", new List<string> { "e" }),
        ("eb", new List<string> { "e" }),
        ("ec", new List<string> { "nA" }),
        (" eb", new List<string> { "e" }),
        ("eb ", new List<string> { "e" }),
        ("Ex ec", new List<string> { "nA" }),
        ("!e", new List<string> { "e" }),
        ("e.", new List<string> { "e" }),
        ("m", new List<string> { "m" }),
        ("ma", new List<string> { "m" }),
        ("mb", new List<string> { "m" }),
        ("mc", new List<string> { "m" }),
        ("ma!", new List<string> { "m" }),
        ("  mb", new List<string> { "m" }),
        ("mc!!", new List<string> { "m" }),
        ("Ex m", new List<string> { "m" }),
        ("mD", new List<string> { "m" }),
        ("mbD", new List<string> { "m" }),
        ("maD", new List<string> { "m" }),
        ("db eb", new List<string> { "d", "e" }),
        ("de", new List<string> { "d", "e" }),
        ("ed", new List<string> { "d", "e" }),
        ("em", new List<string> { "e", "m" }),
        ("me", new List<string> { "e", "m" }),
        ("mb eb", new List<string> { "e", "m" }),
        ("eb mb", new List<string> { "e", "m" }),
        ("eb m [ia]", new List<string> { "e", "m", "i" }),
        ("Ex m [ia]", new List<string> { "m", "i" }),
        ("s", new List<string> { "s" }),
        ("sa", new List<string> { "s" }),
        ("sb", new List<string> { "s" }),
        ("sc", new List<string> { "s" }),
        ("Ex sb", new List<string> { "s" }),
        ("sb ", new List<string> { "s" }),
        ("  s", new List<string> { "s" }),
        ("op is", new List<string> { "op" }),
        ("op pr", new List<string> { "op" }),
        ("op sh", new List<string> { "op" }),
        ("OPIS", new List<string> { "op" }),
        ("OpPR", new List<string> { "op" }),
        ("op   sh", new List<string> { "op" }),
        ("!!op is", new List<string> { "op" }),
        ("op pr!", new List<string> { "op" }),
        ("op    sh", new List<string> { "op" }),
        ("o", new List<string> { "o" }),
        ("oa", new List<string> { "o" }),
        ("ob", new List<string> { "o" }),
        ("oc", new List<string> { "o" }),
        (" ob", new List<string> { "o" }),
        ("Ex oa", new List<string> { "o" }),
        ("!o", new List<string> { "o" }),
        ("o!!", new List<string> { "o" }),
        ("eb ob", new List<string> { "e", "o" }),
        ("oe", new List<string> { "e", "o" }),
        ("eo", new List<string> { "e", "o" }),
        ("p", new List<string> { "p" }),
        ("px", new List<string> { "p" }),
        ("py", new List<string> { "p" }),
        ("pz", new List<string> { "p" }),
        ("pD", new List<string> { "p" }),
        ("p D", new List<string> { "p", "d" }),
        ("Ex pD", new List<string> { "p" }),
        ("py ", new List<string> { "p" }),
        (" px", new List<string> { "p" }),
        ("[px] d ib", new List<string> { "p", "d", "i" }),
        ("[pxc] d ib", new List<string> { "p", "d", "i" }),
        ("[py] ", new List<string> { "p" }),
        ("[pyb]", new List<string> { "p" }),
        ("pzc", new List<string> { "p" }),
        ("[pzc] d ib", new List<string> { "p", "d", "i" }),
        ("n", new List<string> { "nA" }),
        ("na", new List<string> { "nA" }),
        ("nc", new List<string> { "nA" }),
        ("nAc", new List<string> { "nA" }),
        (" na", new List<string> { "nA" }),
        ("Ex nc", new List<string> { "nA" }),
        ("n a", new List<string> { "nA" }),
        ("!n", new List<string> { "nA" }),
        ("nr", new List<string> { "nR" }),
        ("NR", new List<string> { "nR" }),
        ("nr ", new List<string> { "nR" }),
        ("Ex nr", new List<string> { "nR" }),
        ("n r", new List<string> { "nR" }),
        ("!!nr", new List<string> { "nR" }),
        ("Ex nC", new List<string> { "nA" }),
        ("nCc", new List<string> { "nA" }),
        ("Ex nAc", new List<string> { "nA" }),
        ("Ex nA nC [ia]", new List<string> { "nA", "i" }),
        ("q", new List<string> { "q" }),
        (" Q ", new List<string> { "q" }),
        ("!q", new List<string> { "q" }),
        ("Ex q", new List<string> { "q" }),
        ("q!!", new List<string> { "q" }),
        ("t", new List<string> { "t" }),
        ("ta", new List<string> { "t" }),
        ("tb", new List<string> { "t" }),
        ("tc", new List<string> { "t" }),
        ("tD", new List<string> { "t" }),
        (" tb", new List<string> { "t" }),
        ("t!!", new List<string> { "t" }),
        ("Ex taD", new List<string> { "t" }),
        ("Ex t", new List<string> { "t" }),
        ("dip", new List<string> { "DIP" }),
        ("DIPA21", new List<string> { "DIP" }),
        ("DIP A22", new List<string> { "DIP" }),
        ("dip!!", new List<string> { "DIP" }),
        (" DIP ", new List<string> { "DIP" }),
        ("Ex dip", new List<string> { "DIP" }),
        ("ia db", new List<string> { "i", "d" }),
        ("nl eb", new List<string> { "nL", "i", "e" }),
        ("op pr px", new List<string> { "op", "p" }),
        ("Ex ib eb", new List<string> { "i", "e" }),
        ("na dip", new List<string> { "nA", "DIP" }),
        ("nr q", new List<string> { "nR", "q" }),
        ("Ex op is db eb", new List<string> { "op", "d", "e" }),
        ("t px eb", new List<string> { "e", "t", "p" }),
        ("ib ia ic", new List<string> { "i" }),
        ("op sh DIP A22", new List<string> { "op", "DIP" }),
        ("d [ia]", new List<string> { "d", "i" }),
        ("[px] ia d", new List<string> { "p", "i", "d" }),
        // Special cases
        ("Simple", new List<string> { "i" }),
        ("Simple Device", new List<string> { "i" }),
        ("Simple Dev Ex d", new List<string> { "i" }),
        ("Non incendive", new List<string> { "n", "i" }),
        ("unintelligible ", new List<string>()), // No match
        ("gibberish", new List<string>()),        // No match
        ("illegible", new List<string>())         // No match
    };


            // Run tests
            var results = new List<ProtectionTypeTestResult>();
            // Each case is run independently; a failing case is recorded rather than stopping the
            // loop.
            foreach (var (input, expected) in testCases)
            {
                // The converter's returned list is stored unchanged as Actual.
                var actual = ProtectionTypeConverters.CreateFromString(input);
                // Equal counts plus two empty differences mean a case-insensitive set match: "nl"
                // giving ["i","NL"] against ["nL","i"] passes, while ["i","i"] against ["i","d"]
                // fails because "d" is missing.
                var passed = actual.Count == expected.Count &&
                    !actual.Except(expected, StringComparer.OrdinalIgnoreCase).Any() &&
                    !expected.Except(actual, StringComparer.OrdinalIgnoreCase).Any();

                results.Add(new ProtectionTypeTestResult
                {
                    Input = input,
                    Expected = expected,
                    Actual = actual,
                    Passed = passed
                });
            }
            // One result per case, in the same order as the test table.
            return results;
        }

    }
}
