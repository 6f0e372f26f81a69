/*
 * Renders one inspection checklist item: its number, the read-only question text, a Y/N/NA/NC
 * radio choice bound to Data.Value, a select of the question's prefills tied to
 * Data.DropdownValue, and a comment input bound to Data.Comment. For each of those three values, a
 * History button appears when the current value differs from the last entry in its history list,
 * and clicking it raises HistoryButtonClicked with that list. A Defect from the cascaded
 * AdhdDetails with a matching item number is shown below the item. After the first render the
 * component registers for size messages and imports a JS module. On every render it reads the
 * window width into _windowWidth.
 */
using CommunityToolkit.Mvvm.Messaging;
using LorraTix.Components.Common;
using LorraTix.Inspection.Manager.Models.Workpack.ADHD;
using LorraTix.Inspection.Manager.Models.Workpack.Data;
using LorraTix.Messages.UI;
using LorraTix.Models.UI;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Telerik.Blazor.Components;

namespace LorraTix.Components.Inspections
{
    /// <summary>
    /// IAsyncDisposable lets the JS module imported after the first render be released.
    /// </summary>
    public class InspectionQuestionField : ComponentBase, IAsyncDisposable
    {
        /// <summary>
        /// Must be set: render dereferences Data without a null check, and the handlers and history
        /// checks write to it directly.
        /// </summary>
        [Parameter]
        public DataField Data { get; set; }

        /// <summary>
        /// Only disables the prefill select; the radios and the comment input stay editable.
        /// </summary>
        [Parameter]
        public bool IsLocked { get; set; } = false;

        [Parameter]
        public EventCallback<InspectionHistoryData> HistoryButtonClicked { get; set; }

        /// <summary>
        /// Searched on each render for this item's Defect. It must be set, since ItemDefect calls
        /// OfType on it directly.
        /// </summary>
        [CascadingParameter]
        public AdhdDetail[] AdhdDetails { get; set; }

        [Inject]
        private IJSRuntime JS { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "input-group tw-flex tw-flex-col sm:tw-flex-row");
            builder.AddAttribute(2, "id", Data.Id);

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "tw-flex-1 tw-flex");
            builder.OpenElement(7, "span");
            builder.AddAttribute(8, "class", "input-group-text");
            // E.g. ItemNo 7 gives the id item7.
            builder.AddAttribute(9, "id", "item" + Data.ItemNo.ToString());
            builder.AddContent(11, Data.ItemNo);
            builder.CloseElement();

            builder.OpenComponent<TelerikTextArea>(13);
            builder.AddComponentParameter(14, "Class", "form-control font-size tw-whitespace-normal tw-break-words tw-overflow-visible");
            builder.AddComponentParameter(15, "ReadOnly", true);
            builder.AddComponentParameter(16, "AutoSize", true);
            builder.AddComponentParameter(17, "FillMode", "outline");
            builder.AddComponentParameter(18, "Value", Data.InspectionQuestion.Inspection);
            // ReadOnly keeps the user from typing. ValueChanged and ValueExpression still complete
            // the binding the text area is given.
            builder.AddComponentParameter(19, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => Data.InspectionQuestion.Inspection = value));
            builder.AddComponentParameter(20, "ValueExpression", (Expression<Func<string>>)(() => Data.InspectionQuestion.Inspection));
            builder.CloseComponent();

            // Only this history button is styled red, and only its click sends InitialValue (see
            // ShowHistory).
            if (IsChangedInReview())
            {
                builder.OpenElement(21, "button");
                builder.AddAttribute(22, "class", "btn btn-outline-secondary tw-text-red-500");
                builder.AddAttribute(23, "type", "button");
                builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowHistory));
                builder.AddContent(26, "History");
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "tw-flex tw-flex-row");
            builder.OpenComponent<InputRadioGroup<string>>(31);
            builder.AddComponentParameter(32, "type", "radio");
            builder.AddComponentParameter(33, "class", "btn-check");
            // The name item{ItemNo} gives each item its own radio group, so selecting on one item
            // doesn't clear another.
            builder.AddComponentParameter(34, "Name", $"item{Data.ItemNo}");
            builder.AddComponentParameter(35, "Value", Data.Value);
            builder.AddComponentParameter(36, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => Data.Value = value));
            builder.AddComponentParameter(37, "ValueExpression", (Expression<Func<string>>)(() => Data.Value));
            builder.AddComponentParameter(38, "ChildContent", (RenderFragment)(childBuilder =>
            {
                // The option list is fixed. Reusing the same sequence numbers on each pass works
                // because the four options always come in the same order.
                foreach (var result in new[] { "Y", "N", "NA", "NC" })
                {
                    childBuilder.OpenComponent<InputRadio<string>>(39);
                    childBuilder.AddComponentParameter(40, "type", "radio");
                    childBuilder.AddComponentParameter(41, "class", "btn-check");
                    // The radio id and the label's for attribute are built the same way, e.g.
                    // item7-resultNA, so clicking a label selects its radio. The label class gets
                    // the lower-cased result, e.g. exo-check-na.
                    childBuilder.AddComponentParameter(42, "id", $"item{Data.ItemNo}-result{result}");
                    childBuilder.AddComponentParameter(43, "Value", result);
                    childBuilder.CloseComponent();

                    childBuilder.OpenElement(45, "label");
                    childBuilder.AddAttribute(46, "class", "btn btn-outline-secondary tw-flex tw-w-12 tw-grow tw-items-center tw-justify-center exo-check-" + result.ToLower());
                    childBuilder.AddAttribute(47, "for", $"item{Data.ItemNo}-result{result}");
                    childBuilder.AddContent(49, result);
                    childBuilder.CloseElement();
                }
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(51, "div");
            builder.OpenElement(53, "div");
            builder.AddAttribute(54, "class", "row");

            builder.OpenElement(56, "div");
            builder.AddAttribute(57, "class", "col-12 tw-flex");
            builder.OpenElement(59, "select");
            builder.AddAttribute(60, "class", "form-select");
            // OnDropdownChange writes the chosen option value straight to Data.DropdownValue; no
            // ValueChanged binding is used here.
            builder.AddAttribute(61, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnDropdownChange));
            builder.AddAttribute(62, "disabled", IsLocked);
            // With no prefills the select renders empty. If DropdownValue matches no prefill, no
            // option is marked selected and the browser shows the first option.
            if (Data.InspectionQuestion?.Prefills != null)
            {
                foreach (var prefill in Data.InspectionQuestion.Prefills)
                {
                    builder.OpenElement(64, "option");
                    builder.AddAttribute(65, "class", (Data.DropdownValue == prefill ? "tw-bg-completed-color" : "") + " tw-p-1 tw-text-xl");
                    builder.AddAttribute(66, "value", prefill);
                    builder.AddAttribute(67, "selected", Data.DropdownValue == prefill);
                    builder.AddContent(69, prefill);
                    builder.CloseElement();
                }
            }
            builder.CloseElement();

            if (IsDropdownChangedInReview())
            {
                builder.OpenElement(70, "button");
                builder.AddAttribute(71, "class", "btn btn-outline-secondary");
                builder.AddAttribute(72, "type", "button");
                builder.AddAttribute(73, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowDropdownHistory));
                builder.AddContent(75, "History");
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(77, "div");
            builder.AddAttribute(78, "class", "col-12");
            builder.OpenElement(80, "div");
            builder.AddAttribute(81, "class", "input-group");
            builder.OpenElement(83, "input");
            builder.AddAttribute(84, "class", "form-control");
            // This is the hand-written form of @bind. The value is formatted in, and CreateBinder
            // writes the text back to Data.Comment on change, when the input commits rather than
            // on each keystroke. SetUpdatesAttributeName tells the renderer that the browser edits
            // value, so later diffs stay in sync.
            builder.AddAttribute(85, "value", BindConverter.FormatValue(Data.Comment));
            builder.AddAttribute(86, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => Data.Comment = value, Data.Comment));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();

            if (IsCommentChangedInReview())
            {
                builder.OpenElement(88, "button");
                builder.AddAttribute(89, "class", "btn btn-outline-secondary");
                builder.AddAttribute(90, "type", "button");
                builder.AddAttribute(91, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowCommentHistory));
                builder.AddContent(93, "History");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // ItemDefect reruns its search each time it is read, which happens twice here on each
            // render.
            if (ItemDefect != null)
            {
                builder.OpenComponent<AdhdDisplay>(94);
                builder.AddComponentParameter(95, "Adhd", ItemDefect);
                builder.CloseComponent();
            }

            builder.AddMarkupContent(96, "<div class=\"mb-3\"></div>");
        }

        /// <summary>
        /// Registration and the import happen once, on the first render. The width read runs after
        /// every render, including renders caused by OnSizeAllocated.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender == true)
            {
                WeakReferenceMessenger.Default.Register<OnSizeAllocatedMessage>(this, OnSizeAllocated);
                _getWindowSizeModule = await JS.InvokeAsync<IJSObjectReference>("import", "./js/getWindowSize.js");
            }
            
            // Failures are only written to the console, and _windowWidth keeps its previous value,
            // e.g. when _getWindowSizeModule is still null.
            try
            {
                _windowWidth = await GetWindowWidth();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Matches by string: Data.ItemNo is converted with ToString and compared to the Defect's
        /// ItemNo, so 7 matches "7". Returns null when nothing matches, which keeps AdhdDisplay
        /// from rendering.
        /// </summary>
        private Defect ItemDefect =>
            AdhdDetails.OfType<Defect>()
            .FirstOrDefault(adhd => adhd.ItemNo == Data.ItemNo.ToString());

        /// <summary>
        /// Written by both the JS read and size messages; whichever arrives last wins.
        /// </summary>
        private int _windowWidth { get; set; }

        /// <summary>
        /// Null until the first-render import completes; DisposeAsync checks for that.
        /// </summary>
        private IJSObjectReference _getWindowSizeModule;

        /// <summary>
        /// Calls the module's getWindowSize export and keeps only Width.
        /// </summary>
        private async Task<int> GetWindowWidth()
        {
            var dimensions = await _getWindowSizeModule.InvokeAsync<WindowDimensions>("getWindowSize");
            return dimensions.Width;
        }

        public async ValueTask DisposeAsync()
        {
            if (_getWindowSizeModule != null)
            {
                await _getWindowSizeModule.DisposeAsync();
            }
        }

        /// <summary>
        /// Registered with this component as recipient, and the messenger holds that recipient
        /// weakly. The width is cast to int, and StateHasChanged requests a re-render. That
        /// re-render then re-reads the width from JS in OnAfterRenderAsync.
        /// </summary>
        private void OnSizeAllocated(object recipient, OnSizeAllocatedMessage message)
        {
            _windowWidth = (int)message.Value.Width;
            StateHasChanged();
        }

        /// <summary>
        /// Check if the value is changed in value history
        /// </summary>
        /// <returns>True if the current value is different to what is contained in Value history</returns>
        public bool IsChangedInReview()
        {
            // With no history there is nothing to compare against, so no History button is shown.
            // Otherwise only the latest entry counts: with history Y then N, a current value of N
            // gives false and a current value of Y gives true.
            if (Data.ValueHistory.Count == 0)
            {
                return false;
            }
            var lastValue = Data.ValueHistory.Last();
            return Data.Value != lastValue.Value;
        }

        /// <summary>
        /// Same rule as IsChangedInReview, applied to the dropdown value and its own history.
        /// </summary>
        private bool IsDropdownChangedInReview()
        {
            if(Data.DropdownValueHistory.Count == 0)
            {
                return false;
            }
            var lastValue = Data.DropdownValueHistory.Last();
            return Data.DropdownValue != lastValue.Value;
        }

        /// <summary>
        /// Same rule again, applied to the comment and its history.
        /// </summary>
        private bool IsCommentChangedInReview()
        {
            if (Data.CommentHistory.Count == 0)
            {
                return false;
            }
            var lastValue = Data.CommentHistory.Last();
            return Data.Comment != lastValue.Value;
        }

        /// <summary>
        /// Event to show history button it, clicked.
        /// </summary>
        private void ShowHistory()
        {
            // Only this history carries InitialValue; the dropdown and comment versions leave it
            // unset.
            HistoryButtonClicked.InvokeAsync(new InspectionHistoryData {
                Title = Data.Description,
                InitialValue = Data.InitialValue,
                History = Data.ValueHistory
            });
        }

        private void ShowDropdownHistory()
        {
            HistoryButtonClicked.InvokeAsync(new InspectionHistoryData
            {
                Title = Data.Description,
                History = Data.DropdownValueHistory
            });
        }

        private void ShowCommentHistory()
        {
            HistoryButtonClicked.InvokeAsync(new InspectionHistoryData
            {
                Title = Data.Description,
                History = Data.CommentHistory
            });
        }

        /// <summary>
        /// e.Value is the selected option's value attribute, which render sets to the prefill text.
        /// </summary>
        private void OnDropdownChange(ChangeEventArgs e)
        {
            Data.DropdownValue = e.Value.ToString();
        }
    }
}
