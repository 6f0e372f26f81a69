// Stand-in for Telerik UI for Blazor: TelerikPanelBar with PanelBarBinding. The tree is read by
// reflection over each level's TextField and ItemsField; a click expands the item and reports it.
using System.Collections;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Telerik.Blazor.Components;

public class TelerikPanelBar : ComponentBase
{
    [Parameter] public IEnumerable? Data { get; set; }
    [Parameter] public string? Class { get; set; }
    [Parameter] public EventCallback<PanelBarItemClickEventArgs> OnItemClick { get; set; }
    [Parameter] public RenderFragment? PanelBarBindings { get; set; }

    internal readonly List<PanelBarBinding> Bindings = new();
    /// <summary>
    /// Expansion is kept only here. This stub has no ExpandedItems parameter, so the parent can
    /// neither set nor read which items are open, unlike Telerik.
    /// </summary>
    private readonly HashSet<object> _expanded = new(ReferenceEqualityComparer.Instance);
    private Region? _region;

    internal void Refresh() => _region?.Refresh();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<CascadingValue<TelerikPanelBar>>(0);
        builder.AddComponentParameter(1, "Value", this);
        builder.AddComponentParameter(2, "IsFixed", true);
        builder.AddComponentParameter(3, "ChildContent", PanelBarBindings);
        builder.CloseComponent();
        builder.OpenComponent<Region>(4);
        builder.AddComponentParameter(5, "Content", (RenderFragment)(b =>
        {
            b.OpenElement(0, "ul");
            b.AddAttribute(1, "class", "k-panelbar " + Class);
            b.AddAttribute(2, "role", "tree");
            RenderItems(b, Data, 0);
            b.CloseElement();
        }));
        builder.AddComponentReferenceCapture(6, region => _region = (Region)region);
        builder.CloseComponent();
    }

    /// <summary>The binding for a level: the one with that Level, else the one without a Level.</summary>
    private PanelBarBinding? BindingFor(int level) =>
        Bindings.FirstOrDefault(b => b.Level == level) ?? Bindings.FirstOrDefault(b => b.Level is null);

    private void RenderItems(RenderTreeBuilder builder, IEnumerable? items, int level)
    {
        if (items is null) return;
        var binding = BindingFor(level);
        foreach (var item in items)
        {
            if (item is null) continue;
            // Without an ItemsField, no item has children in this stub, while Telerik falls back
            // to an Items property.
            var children = (binding?.ItemsField is { } itemsField ? Member.Get(item, itemsField) as IEnumerable : null)?.Cast<object>().ToList();
            var hasChildren = children is { Count: > 0 };
            var expanded = hasChildren && _expanded.Contains(item);
            builder.OpenElement(10, "li");
            builder.AddAttribute(11, "class", $"k-panelbar-item k-level-{level}" + (level == 0 ? " k-panelbar-header" : "") + (expanded ? " k-expanded" : ""));
            builder.AddAttribute(12, "role", "treeitem");
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "k-panelbar-item-header");
            builder.AddAttribute(15, "onclick", _region!.Callback<MouseEventArgs>(_ => ClickAsync(item, hasChildren)));
            if (binding?.HeaderTemplate is { } template)
            {
                builder.AddContent(16, template(item));
            }
            else
            {
                builder.OpenElement(17, "span");
                builder.AddAttribute(18, "class", "k-link");
                builder.OpenElement(19, "span");
                builder.AddAttribute(20, "class", "k-panelbar-item-text");
                builder.AddContent(21, Member.Get(item, binding?.TextField ?? "Text")?.ToString());
                builder.CloseElement();
                if (hasChildren)
                {
                    builder.OpenElement(22, "span");
                    builder.AddAttribute(23, "class", "k-panelbar-toggle");
                    builder.AddContent(24, expanded ? "▴" : "▾");
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
            if (expanded)
            {
                builder.OpenElement(25, "ul");
                builder.AddAttribute(26, "class", "k-panelbar-group");
                builder.OpenRegion(27);
                RenderItems(builder, children, level + 1);
                builder.CloseRegion();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
    }

    private async Task ClickAsync(object item, bool hasChildren)
    {
        if (hasChildren && !_expanded.Remove(item)) _expanded.Add(item);
        await OnItemClick.InvokeAsync(new PanelBarItemClickEventArgs { Item = item });
    }
}

/// <summary>How the items of one level (or, without Level, of every level) are read and shown.</summary>
public class PanelBarBinding : ComponentBase, IDisposable
{
    [CascadingParameter] internal TelerikPanelBar? PanelBar { get; set; }
    [Parameter] public string? TextField { get; set; }
    [Parameter] public string? ItemsField { get; set; }
    /// <summary>0-based; null applies to every level without a binding of its own.</summary>
    [Parameter] public int? Level { get; set; }
    [Parameter] public RenderFragment<object>? HeaderTemplate { get; set; }

    protected override void OnInitialized() => PanelBar?.Bindings.Add(this);
    protected override void OnParametersSet() => PanelBar?.Refresh();

    public void Dispose()
    {
        PanelBar?.Bindings.Remove(this);
        PanelBar?.Refresh();
    }
}

public class PanelBarItemClickEventArgs
{
    public object Item { get; set; } = null!;
}

/// <summary>Reads a property by name or dotted path ("Checksheet.TagNo"); null along the way gives null.</summary>
internal static class Member
{
    public static object? Get(object? item, string path)
    {
        foreach (var name in path.Split('.'))
        {
            if (item is null) return null;
            item = item.GetType().GetProperty(name)?.GetValue(item);
        }
        return item;
    }

    public static Type? TypeOf(Type type, string path)
    {
        Type? current = type;
        foreach (var name in path.Split('.')) current = current?.GetProperty(name)?.PropertyType;
        return current;
    }
}
