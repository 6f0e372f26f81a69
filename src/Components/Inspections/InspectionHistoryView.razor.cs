/*
 * Shows an inspection's change history as a two-column table inside a modal Telerik window. Each
 * time parameters are set, OnParametersSet rebuilds HistoryEntries from Data, and BuildRenderTree
 * renders one table row per entry. The first row is the initial value. Each review row maps its
 * index to a key in InspectionBuilder.DefaultSignatureFields by position, then looks that key up
 * in Data's History. When the window closes itself, the change flows back through the Visible
 * setter, which raises VisibleChanged.
 */
using LorraTix.Inspection;
using LorraTix.Models.UI;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Telerik.Blazor.Components;

namespace LorraTix.Components.Inspections;

public class InspectionHistoryView : ComponentBase
{
    /// <summary>
    /// Backing field that lets the setter tell a real change from a repeated value.
    /// </summary>
    private bool _visible;

    [Parameter]
    public InspectionHistoryData? Data { get; set; }

    [Parameter]
    public bool Visible
    {
        get => _visible;
        set
        {
            // Only a real change raises VisibleChanged, so setting the same value again raises
            // nothing; the returned task is not awaited.
            if (_visible != value)
            {
                _visible = value;
                VisibleChanged.InvokeAsync(value);
            }
        }
    }

    [Parameter]
    public EventCallback<bool> VisibleChanged { get; set; }


    /// <summary>
    /// Index is a position in the signature-field key list. The -1 row is built separately from
    /// InitialValue, so every use of this array skips it with Skip(1).
    /// </summary>
    private static readonly (int Index, string DisplayName)[] HistoryFields =
    [
        (-1, "Initial Value"),
        (0, "Inspection Result"),
        (1, "1st Review"),
        (2, "2nd Review")
    ];

    protected List<HistoryItem> HistoryEntries { get; private set; } = [];

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<TelerikWindow>(0);
        builder.AddComponentParameter(1, "Width", "min(80%, 600px)");
        builder.AddComponentParameter(2, "Height", "500px");
        builder.AddComponentParameter(3, "Class", "tw-max-h-[90vh]");
        builder.AddComponentParameter(4, "Centered", true);
        builder.AddComponentParameter(5, "Modal", true);
        builder.AddComponentParameter(6, "Visible", Visible);
        // Routing the window's own visibility changes through the property setter lets the parent
        // hear about a close.
        builder.AddComponentParameter(7, "VisibleChanged",
            EventCallback.Factory.Create<bool>(this, value => Visible = value));
        builder.AddAttribute(8, "WindowTitle", (RenderFragment)(title =>
        {
            title.OpenElement(9, "span");
            title.AddContent(10, "Change history of ");
            title.OpenElement(11, "strong");
            // A null Title adds no text after the label.
            title.AddContent(12, Data?.Title);
            title.CloseElement();
            title.CloseElement();
        }));
        builder.AddAttribute(13, "WindowActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<WindowAction>(14);
            actions.AddComponentParameter(15, "Name", "Close");
            actions.CloseComponent();
        }));
        builder.AddAttribute(16, "WindowContent", (RenderFragment)(content =>
        {
            content.OpenElement(17, "table");
            content.AddAttribute(18, "class", "table table-striped");
            content.AddMarkupContent(19, "<thead><tr><th>Field</th><th>Value</th></tr></thead>");
            content.OpenElement(20, "tbody");
            foreach (var entry in HistoryEntries)
            {
                content.OpenElement(21, "tr");
                content.OpenElement(22, "th");
                content.AddAttribute(23, "scope", "row");
                content.AddContent(24, entry.FieldDisplayName);
                content.CloseElement();
                content.OpenElement(26, "td");
                content.AddContent(27, entry.Value);
                content.CloseElement();
                content.CloseElement();
            }
            content.CloseElement();
            content.CloseElement();
        }));
        builder.CloseComponent();
    }

    protected override void OnParametersSet()
    {
        // Clearing first stops rows from piling up across repeated parameter updates.
        HistoryEntries.Clear();
        HistoryEntries.Add(new("Initial Value",
            string.IsNullOrEmpty(Data?.InitialValue) ? "N/A" : Data!.Value.InitialValue));

        // With no history, the three review rows are still added as "N/A", so the table keeps the
        // same four rows.
        if (Data?.History is null)
        {
            HistoryEntries.AddRange(HistoryFields.Skip(1).Select(f => new HistoryItem(f.DisplayName, "N/A")));
            return;
        }

        // A null DefaultSignatureFields gives an empty key list, so every review row falls back to
        // "N/A".
        var keys = InspectionBuilder.DefaultSignatureFields?.Keys.ToList() ?? [];
        foreach (var (index, displayName) in HistoryFields.Skip(1))
        {
            AddHistoryEntry(keys, index, displayName);
        }

        base.OnParametersSet();
    }

    private void AddHistoryEntry(List<string> keys, int index, string displayName)
    {
        var displayValue = "N/A";
        // For example, with keys ["A","B"], index 2 fails the Count check and shows "N/A". Index 0
        // looks up "A" and shows its value if that value is present and non-empty.
        if (keys.Count > index && !string.IsNullOrEmpty(keys[index]))
        {
            displayValue = Data!.Value.History!.TryGetValue(keys[index], out var value) && !string.IsNullOrEmpty(value)
                ? value
                : "N/A";
        }

        HistoryEntries.Add(new(displayName, displayValue));
    }

    /// <summary>
    /// One table row: the label for the header cell and the text for the value cell.
    /// </summary>
    public record HistoryItem(string FieldDisplayName, string Value);
}
