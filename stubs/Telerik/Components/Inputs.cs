// Stand-in for Telerik UI for Blazor: TelerikTextBox, TelerikTextArea, TelerikCheckBox and
// TelerikComboBox as plain inputs. Edits tell an enclosing EditForm which field changed.
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Telerik.Blazor.Components;

/// <summary>What the inputs share: Value with ValueChanged and ValueExpression, and the EditForm link.</summary>
public abstract class TelerikInputBase<TValue> : ComponentBase
{
    [Parameter] public TValue? Value { get; set; }
    [Parameter] public EventCallback<TValue> ValueChanged { get; set; }
    [Parameter] public Expression<Func<TValue>>? ValueExpression { get; set; }
    [Parameter] public string? Class { get; set; }
    [CascadingParameter] private EditContext? EditContext { get; set; }

    private protected async Task SetValueAsync(TValue? value)
    {
        Value = value;
        await ValueChanged.InvokeAsync(value!);
        if (EditContext is not null && ValueExpression is not null)
            EditContext.NotifyFieldChanged(FieldIdentifier.Create(ValueExpression));
    }

    /// <summary>The wrapper classes, with k-invalid while the form holds messages for the field.</summary>
    private protected string WrapperClass(string kind, string? fillMode, bool enabled = true)
    {
        var invalid = EditContext is not null && ValueExpression is not null
            && EditContext.GetValidationMessages(FieldIdentifier.Create(ValueExpression)).Any();
        return $"{kind} k-input k-input-md k-rounded-md k-input-{(string.IsNullOrEmpty(fillMode) ? "solid" : fillMode)}"
            + (enabled ? "" : " k-disabled") + (invalid ? " k-invalid" : "") + (Class is null ? "" : " " + Class);
    }
}

public class TelerikTextBox : TelerikInputBase<string>
{
    [Parameter] public string? Id { get; set; }
    [Parameter] public string? Width { get; set; }
    /// <summary>Raised with the value when an edit is committed (blur or Enter).</summary>
    [Parameter] public EventCallback<object> OnChange { get; set; }
    [Parameter] public bool Enabled { get; set; } = true;
    [Parameter] public string? FillMode { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", WrapperClass("k-textbox", FillMode, Enabled));
        builder.AddAttribute(2, "style", Width is null ? null : "width: " + Width);
        builder.OpenElement(3, "input");
        builder.AddAttribute(4, "class", "k-input-inner");
        builder.AddAttribute(5, "id", Id);
        builder.AddAttribute(6, "value", Value);
        builder.AddAttribute(7, "disabled", !Enabled);
        // ValueChanged fires on every keystroke in this stub, while Telerik waits for its
        // DebounceDelay, a parameter this stub does not have.
        builder.AddAttribute(8, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetValueAsync(e.Value as string)));
        builder.SetUpdatesAttributeName("value");
        builder.AddAttribute(9, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => OnChange.InvokeAsync(e.Value as string)));
        builder.CloseElement();
        builder.CloseElement();
    }
}

public class TelerikTextArea : TelerikInputBase<string>
{
    /// <summary>Grows with the content: one row per line, and CSS field sizing where the browser has it.</summary>
    [Parameter] public bool AutoSize { get; set; }
    [Parameter] public bool ReadOnly { get; set; }
    [Parameter] public string? Placeholder { get; set; }
    [Parameter] public string? FillMode { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", WrapperClass("k-textarea", FillMode));
        builder.OpenElement(2, "textarea");
        builder.AddAttribute(3, "class", "k-input-inner" + (AutoSize ? " k-textarea-autosize" : ""));
        builder.AddAttribute(4, "rows", AutoSize ? Math.Max(1, (Value ?? "").Split('\n').Length) : null);
        builder.AddAttribute(5, "readonly", ReadOnly);
        builder.AddAttribute(6, "placeholder", Placeholder);
        builder.AddAttribute(7, "value", Value);
        builder.AddAttribute(8, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetValueAsync(e.Value as string)));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
    }
}

public class TelerikCheckBox<TValue> : TelerikInputBase<TValue>
{
    [Parameter] public string? Id { get; set; }
    [Parameter] public EventCallback<object> OnChange { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var isChecked = Value is true;
        builder.OpenElement(0, "input");
        builder.AddAttribute(1, "type", "checkbox");
        builder.AddAttribute(2, "id", Id);
        builder.AddAttribute(3, "class", "k-checkbox k-checkbox-md k-rounded-md" + (isChecked ? " k-checked" : "") + (Class is null ? "" : " " + Class));
        builder.AddAttribute(4, "checked", isChecked);
        builder.AddAttribute(5, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, Changed));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
    }

    private async Task Changed(ChangeEventArgs e)
    {
        var value = (TValue)(object)(e.Value is true);
        await SetValueAsync(value);
        await OnChange.InvokeAsync(value);
    }
}

/// <summary>
/// A text input with a list of the Data items that contain the typed text (case-insensitive).
/// Choosing an item, or committing its exact text, raises ValueChanged with it; clearing raises it
/// with the default value.
/// </summary>
public class TelerikComboBox<TItem, TValue> : TelerikInputBase<TValue>
{
    [Parameter] public IEnumerable<TItem>? Data { get; set; }
    [Parameter] public bool Filterable { get; set; }
    [Parameter] public StringFilterOperator FilterOperator { get; set; }

    private string? _text;
    private bool _open;

    protected override void OnParametersSet()
    {
        if (!_open) _text = Value?.ToString();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", WrapperClass("k-combobox", null));
        builder.OpenElement(2, "input");
        builder.AddAttribute(3, "class", "k-input-inner");
        builder.AddAttribute(4, "value", _text);
        builder.AddAttribute(5, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { _text = e.Value as string; _open = true; }));
        builder.SetUpdatesAttributeName("value");
        builder.AddAttribute(6, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, Commit));
        builder.AddAttribute(7, "onfocusout", EventCallback.Factory.Create<FocusEventArgs>(this, () => _open = false));
        builder.CloseElement();
        if (!string.IsNullOrEmpty(_text))
        {
            builder.OpenElement(8, "span");
            builder.AddAttribute(9, "class", "k-clear-value");
            builder.AddAttribute(10, "title", "clear");
            builder.AddAttribute(11, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>(this, () => Choose(default)));
            builder.AddContent(12, "✕");
            builder.CloseElement();
        }
        builder.OpenElement(13, "button");
        builder.AddAttribute(14, "type", "button");
        builder.AddAttribute(15, "class", "k-input-button k-button k-button-solid-base");
        builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _open = !_open));
        builder.AddContent(17, "▾");
        builder.CloseElement();
        if (_open)
        {
            builder.OpenElement(18, "ul");
            builder.AddAttribute(19, "class", "k-list-ul k-combobox-popup");
            foreach (var item in Matches())
            {
                builder.OpenElement(20, "li");
                builder.AddAttribute(21, "class", "k-list-item" + (Equals(item, Value) ? " k-selected" : ""));
                // mousedown comes before the input's blur, which closes the list.
                builder.AddAttribute(22, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>(this, () => Choose(item)));
                builder.AddContent(23, item?.ToString());
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// FilterOperator is ignored, so matching is always a case-insensitive Contains, unlike
    /// Telerik, which honours FilterOperator and defaults to StartsWith.
    /// </summary>
    private IEnumerable<TItem> Matches() => (Data ?? []).Where(item => !Filterable || string.IsNullOrEmpty(_text) || _text == Value?.ToString()
        || (item?.ToString() ?? "").Contains(_text, StringComparison.OrdinalIgnoreCase));

    private Task Commit(ChangeEventArgs e)
    {
        var text = e.Value as string;
        if (string.IsNullOrEmpty(text)) return Choose(default);
        var match = (Data ?? []).FirstOrDefault(item => string.Equals(item?.ToString(), text, StringComparison.OrdinalIgnoreCase));
        return match is null ? Task.CompletedTask : Choose(match);
    }

    private async Task Choose(TItem? item)
    {
        _open = false;
        _text = item?.ToString();
        // The chosen item itself is the value and its ToString is the text, so an item that is not
        // a TValue gives the default value; Telerik instead reads the item's ValueField and
        // TextField.
        await SetValueAsync(item is TValue value ? value : default);
    }
}
