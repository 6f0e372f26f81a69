/*
 * Renders a yes/no checksheet field as a labelled read-only box showing the initial answer. Below
 * it is a select bound to the current value and, when that value differs from the latest history
 * entry, a History button that passes the field's name, initial value and history to the parent
 * callback. On initialization it sets one flag per known protection type from the checksheet's
 * list, and a field named "is_simple" subscribes to messages that overwrite its value. Choosing
 * "1" keeps the prior value and preselects only type "i"; confirm writes the flagged types back
 * and broadcasts them, and cancel restores the prior value.
 */
using CommunityToolkit.Mvvm.Messaging;
using LorraTix.Inspection.Manager.Models.Workpack;
using LorraTix.Inspection.Manager.Models.Workpack.Data;
using LorraTix.Messages.Inspection;
using LorraTix.Models.UI;
using LorraTix.Utilities.Workpack;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace LorraTix.Components.Inspections;

public class ChecksheetDropdownField : ComponentBase, IDisposable
{
    /// <summary>
    /// The order of this list gives each index of _selectedOptions its meaning, so both must stay
    /// the same length and order.
    /// </summary>
    private List<string> _protectionTypes = ProtectionTypeConverters.GetProtectionTypes();
    /// <summary>
    /// Holds the value from before the latest dropdown change so that cancelling the
    /// protection-type choice can put it back.
    /// </summary>
    private string? _previousValue = null!;
    private bool[] _selectedOptions = null!;
    private bool IsSelectorVisible = false;

    [Parameter]
    public LorraTix.Inspection.Manager.Models.Workpack.Data.DataField Data { get; set; } = null!;

    [Parameter]
    public LorraTix.Inspection.Manager.Models.Workpack.Checksheet Checksheet { get; set; } = null!;

    [Parameter]
    public EventCallback<InspectionHistoryData> HistoryButtonClicked { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // For example, ItemNo 7 gives "icsField7".
        var fieldId = $"icsField{Data.ItemNo}";
        // "Y" (V4 packages) and "1" (the value the dropdown stores) show as "Yes"; anything else,
        // null included, as "No".
        var initialText = Data.InitialValue is "Y" or "1" ? "Yes" : "No";

        builder.OpenElement(0, "div");
        // ColSpan only affects large screens; for example, ColSpan 4 gives full width on small
        // screens, half on medium and col-lg-4 on large.
        builder.AddAttribute(1, "class", $"mb-3 col-12 col-md-6 col-lg-{Data.ColSpan}");

        builder.OpenElement(2, "label");
        builder.AddAttribute(3, "for", fieldId);
        builder.AddAttribute(4, "class", "form-label");
        builder.AddContent(5, Data.Name);
        builder.CloseElement();
        builder.AddMarkupContent(6, "\r\n    ");

        builder.OpenElement(7, "input");
        builder.AddAttribute(8, "class", "form-control");
        builder.AddAttribute(9, "id", fieldId);
        builder.AddAttribute(10, "tabindex", "-1");
        builder.AddAttribute(11, "value", initialText);
        builder.AddAttribute(12, "readonly");
        builder.CloseElement();
        builder.AddMarkupContent(13, "\r\n    ");

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "input-group");

        builder.OpenElement(16, "select");
        builder.AddAttribute(17, "class", $"form-control {GetIsChangedClass()}");
        builder.AddAttribute(18, "id", fieldId);
        // The options use "1" and "0", so any other stored value matches neither option.
        builder.AddAttribute(19, "value", Data.Value);
        builder.AddAttribute(20, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnDropdownChanged));
        builder.AddAttribute(21, "disabled", "disabled");
        builder.AddAttribute(22, "readonly");

        builder.OpenElement(23, "option");
        builder.AddAttribute(24, "value", "1");
        builder.AddContent(25, "Yes");
        builder.CloseElement();
        builder.AddMarkupContent(26, "\r\n            ");
        builder.OpenElement(27, "option");
        builder.AddAttribute(28, "value", "0");
        builder.AddContent(29, "No");
        builder.CloseElement();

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

        builder.CloseElement();
        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        // The array is sized from the list so the indexes line up; with no protection types on the
        // checksheet, every flag stays false.
        _selectedOptions = new bool[_protectionTypes.Count];
        if (Checksheet.ProtectionType is not null)
        {
            for (int i = 0; i < _protectionTypes.Count; i++)
            {
                _selectedOptions[i] = Checksheet.ProtectionType.Contains(_protectionTypes[i]);
            }
        }

        if (Data.FieldName == "is_simple")
        {
            // Only the "is_simple" field listens, and Dispose removes the registration.
            WeakReferenceMessenger.Default.Register<SimpleDeviceChangedMessage>(this, OnSimpleDeviceChanged);
        }
    }

    private void OnSimpleDeviceChanged(object recipient, SimpleDeviceChangedMessage message)
    {
        Data.Value = message.Value;
        // InvokeAsync is used because the message may arrive outside the renderer's
        // synchronization context.
        InvokeAsync(StateHasChanged);
    }

    public void Dispose()
    {
        WeakReferenceMessenger.Default.UnregisterAll(this);
    }

    private async Task OnDropdownChanged(ChangeEventArgs e)
    {
        _previousValue = Data.Value;
        // A null event value is stored as "0".
        Data.Value = e.Value?.ToString() ?? "0";

        if (Data.Value == "1")
        {
            for (int i = 0; i < _protectionTypes.Count; i++)
            {
                // Switching to yes discards earlier flags and leaves only type "i" selected.
                _selectedOptions[i] = _protectionTypes[i] == "i";
            }
            IsSelectorVisible = true;
        }
    }

    private void OnProtectionTypeConfirm()
    {
        List<string> selectedSelections = [];
        for (var i = 0; i < _selectedOptions.Length; i++)
        {
            if (_selectedOptions[i])
            {
                selectedSelections.Add(_protectionTypes[i]);
            }
        }
        // The existing list is cleared and refilled rather than replaced by a new list.
        Checksheet.ProtectionType.Clear();
        Checksheet.ProtectionType.AddRange(selectedSelections);
        WeakReferenceMessenger.Default.Send(new ProtectionTypeChangedMessage(selectedSelections));
        IsSelectorVisible = false;
    }

    private void OnProtectionTypeCancel()
    {
        // The value is only undone when this change moved it to "1"; for example, "0" then "1"
        // then cancel gives "0", while "1" then "1" keeps "1".
        if (Data.Value == "1" && _previousValue != "1")
        {
            Data.Value = _previousValue;
        }
        IsSelectorVisible = false;
    }

    public string GetIsChangedClass()
    {
        if (!IsChangedInReview())
        {
            return "";
        }
        return "tw-text-red-500";
    }

    public bool IsChangedInReview()
    {
        // A field with no history is never treated as changed.
        if (Data.ValueHistory.Count == 0)
        {
            return false;
        }
        // For example, a history ending in "0" with a current value of "1" counts as changed.
        return Data.Value != Data.ValueHistory.Last().Value;
    }

    private void ShowHistory()
    {
        // The callback's task is not awaited.
        HistoryButtonClicked.InvokeAsync(new InspectionHistoryData()
        {
            Title = Data.Name,
            InitialValue = Data.InitialValue,
            History = Data.ValueHistory
        });
    }
}
