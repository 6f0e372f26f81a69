// Stand-in for Telerik UI for Blazor: TelerikChart and its configuration children. A donut series
// is drawn as an SVG ring from its Data on every render, with outside labels, a hover tooltip and
// a legend list.
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Telerik.Blazor.Components;

public class TelerikChart : ComponentBase
{
    [Parameter] public string? Width { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }

    internal ChartTitle? Title { get; set; }
    internal ChartLegend? Legend { get; set; }
    internal readonly List<ChartSeries> Series = new();
    private Region? _region;
    private (ChartSeries Series, int Index)? _hover;

    internal void Refresh() => _region?.Refresh();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<CascadingValue<TelerikChart>>(0);
        builder.AddComponentParameter(1, "Value", this);
        builder.AddComponentParameter(2, "IsFixed", true);
        builder.AddComponentParameter(3, "ChildContent", ChildContent);
        builder.CloseComponent();
        builder.OpenComponent<Region>(4);
        builder.AddComponentParameter(5, "Content", (RenderFragment)RenderChart);
        builder.AddComponentReferenceCapture(6, region => _region = (Region)region);
        builder.CloseComponent();
    }

    private void RenderChart(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "k-chart");
        builder.AddAttribute(2, "style", Width is null ? null : "width: " + Width);
        if (!string.IsNullOrEmpty(Title?.Text))
        {
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "k-chart-title");
            builder.AddContent(5, Title.Text);
            builder.CloseElement();
        }
        foreach (var series in Series)
        {
            builder.OpenRegion(6);
            // Every series is drawn as a donut whatever its Type, unlike Telerik, which draws the
            // chart type the series names.
            RenderDonut(builder, series);
            builder.CloseRegion();
        }
        builder.CloseElement();
    }

    private void RenderDonut(RenderTreeBuilder builder, ChartSeries series)
    {
        // Data is read again on each render in this stub, so items changed in place show at once,
        // whereas Telerik redraws such changes only after Refresh or a new Data reference.
        var points = series.Points();
        var total = points.Sum(p => p.Value);
        const double outer = 80;
        var inner = outer * Math.Clamp(series.HoleSize ?? 50, 0, 95) / 100;
        var radius = (outer + inner) / 2;
        var circumference = 2 * Math.PI * radius;
        string F(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

        builder.OpenElement(0, "svg");
        builder.AddAttribute(1, "class", "k-chart-surface");
        builder.AddAttribute(2, "viewBox", "-150 -110 300 220");
        builder.AddAttribute(3, "role", "img");
        builder.OpenElement(4, "circle");
        builder.AddAttribute(5, "r", F(radius));
        builder.AddAttribute(6, "fill", "none");
        builder.AddAttribute(7, "stroke", "#eee");
        builder.AddAttribute(8, "stroke-width", F(outer - inner));
        builder.CloseElement();
        double start = 0;
        for (var i = 0; i < points.Count; i++)
        {
            var point = points[i];
            if (point.Value <= 0 || total <= 0) continue;
            var share = point.Value / total;
            var index = i;
            builder.OpenElement(10, "circle");
            builder.AddAttribute(11, "class", "k-chart-slice");
            builder.AddAttribute(12, "r", F(radius));
            builder.AddAttribute(13, "fill", "none");
            builder.AddAttribute(14, "stroke", point.Color);
            builder.AddAttribute(15, "stroke-width", F(outer - inner));
            builder.AddAttribute(16, "stroke-dasharray", $"{F(share * circumference)} {F(circumference)}");
            builder.AddAttribute(17, "stroke-dashoffset", F(-start * circumference));
            builder.AddAttribute(18, "transform", "rotate(-90)");
            builder.AddAttribute(19, "onmouseover", _region!.Callback<MouseEventArgs>(_ => { _hover = (series, index); return Task.CompletedTask; }));
            builder.AddAttribute(20, "onmouseout", _region.Callback<MouseEventArgs>(_ => { _hover = null; return Task.CompletedTask; }));
            builder.CloseElement();
            if (series.Labels is { Visible: not false } labels)
            {
                // Outside the ring at the middle of the slice, on the side it points to.
                var angle = 2 * Math.PI * (start + share / 2) - Math.PI / 2;
                var (x, y) = (Math.Cos(angle) * (outer + 8), Math.Sin(angle) * (outer + 8));
                builder.OpenElement(21, "text");
                builder.AddAttribute(22, "class", "k-chart-label");
                builder.AddAttribute(23, "x", F(x));
                builder.AddAttribute(24, "y", F(y));
                builder.AddAttribute(25, "text-anchor", x >= 0 ? "start" : "end");
                builder.AddAttribute(26, "dominant-baseline", "middle");
                builder.AddContent(27, labels.Format(point));
                builder.CloseElement();
            }
            start += share;
        }
        builder.CloseElement();

        // Without a Template the stub shows no tooltip, unlike Telerik, which shows a default one.
        if (_hover is { } hover && hover.Series == series && hover.Index < points.Count && series.Tooltip is { Visible: not false, Template: { } tooltip })
        {
            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "k-chart-tooltip");
            builder.AddContent(32, tooltip(new ChartSeriesTooltipTemplateContext { FormattedValue = Format(points[hover.Index].Value) }));
            builder.CloseElement();
        }

        if (Legend?.Visible is not false)
        {
            builder.OpenElement(40, "ul");
            // The legend always sits below the chart because this stub ignores Position, unlike
            // Telerik, which places the legend as set.
            builder.AddAttribute(41, "class", "k-chart-legend k-chart-legend-bottom");
            foreach (var point in points)
            {
                builder.OpenElement(42, "li");
                builder.OpenElement(43, "span");
                builder.AddAttribute(44, "class", "k-chart-legend-marker");
                builder.AddAttribute(45, "style", "background: " + point.Color);
                builder.CloseElement();
                builder.AddContent(46, point.Category);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
    }

    internal static string Format(double value) => value.ToString(CultureInfo.CurrentCulture);
}

public class ChartTitle : ComponentBase
{
    [CascadingParameter] internal TelerikChart? Chart { get; set; }
    [Parameter] public string? Text { get; set; }

    protected override void OnParametersSet()
    {
        if (Chart is null) return;
        Chart.Title = this;
        Chart.Refresh();
    }
}

public class ChartLegend : ComponentBase
{
    [CascadingParameter] internal TelerikChart? Chart { get; set; }
    [Parameter] public bool? Visible { get; set; }
    [Parameter] public ChartLegendPosition? Position { get; set; }

    protected override void OnParametersSet()
    {
        if (Chart is null) return;
        Chart.Legend = this;
        Chart.Refresh();
    }
}

public class ChartSeriesItems : ComponentBase
{
    [Parameter] public RenderFragment? ChildContent { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder) => builder.AddContent(0, ChildContent);
}

public class ChartSeries : ComponentBase, IDisposable
{
    private static readonly string[] Palette = ["#ff6358", "#ffd246", "#78d237", "#28b4c8", "#2d73f5", "#aa46be"];

    [CascadingParameter] internal TelerikChart? Chart { get; set; }
    [Parameter] public ChartSeriesType? Type { get; set; }
    [Parameter] public IEnumerable<object>? Data { get; set; }
    [Parameter] public string? ColorField { get; set; }
    [Parameter] public string? Field { get; set; }
    [Parameter] public string? CategoryField { get; set; }
    [Parameter] public double? HoleSize { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }

    internal ChartSeriesTooltip? Tooltip { get; set; }
    internal ChartSeriesLabels? Labels { get; set; }

    internal sealed record Point(object Item, double Value, string? Category, string Color);

    /// <summary>The points read from Data now, so a list refilled in place is drawn as it is.</summary>
    internal List<Point> Points() => (Data ?? []).Select((item, i) => new Point(item,
        Convert.ToDouble(Member.Get(item, Field ?? "Value") ?? 0, CultureInfo.InvariantCulture),
        Member.Get(item, CategoryField ?? "Category")?.ToString(),
        (ColorField is null ? null : Member.Get(item, ColorField) as string) ?? Palette[i % Palette.Length])).ToList();

    protected override void OnInitialized() => Chart?.Series.Add(this);
    protected override void OnParametersSet() => Chart?.Refresh();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<CascadingValue<ChartSeries>>(0);
        builder.AddComponentParameter(1, "Value", this);
        builder.AddComponentParameter(2, "IsFixed", true);
        builder.AddComponentParameter(3, "ChildContent", ChildContent);
        builder.CloseComponent();
    }

    public void Dispose()
    {
        Chart?.Series.Remove(this);
        Chart?.Refresh();
    }
}

public class ChartSeriesTooltip : ComponentBase
{
    [CascadingParameter] internal ChartSeries? Series { get; set; }
    [Parameter] public bool? Visible { get; set; }
    [Parameter] public RenderFragment<ChartSeriesTooltipTemplateContext>? Template { get; set; }

    protected override void OnParametersSet()
    {
        if (Series is null) return;
        Series.Tooltip = this;
        Series.Chart?.Refresh();
    }
}

public class ChartSeriesLabels : ComponentBase
{
    [CascadingParameter] internal ChartSeries? Series { get; set; }
    /// <summary>
    /// Position and Background are ignored in this stub: labels always sit outside the ring with no
    /// background, unlike Telerik, which applies both.
    /// </summary>
    [Parameter] public ChartSeriesLabelsPosition? Position { get; set; }
    [Parameter] public bool? Visible { get; set; }
    [Parameter] public string? Background { get; set; }
    /// <summary>Text with "#= value #", "#= category #" and "#= dataItem.Member #" parts filled per point.</summary>
    [Parameter] public string? Template { get; set; }

    protected override void OnParametersSet()
    {
        if (Series is null) return;
        Series.Labels = this;
        Series.Chart?.Refresh();
    }

    /// <summary>
    /// Only simple "#= name #" parts are filled here and any other expression stays as literal
    /// text, whereas Telerik evaluates the whole template on the client.
    /// </summary>
    internal string Format(ChartSeries.Point point) => Template is null
        ? TelerikChart.Format(point.Value)
        : Regex.Replace(Template, @"#=\s*([\w.]+)\s*#", m => m.Groups[1].Value switch
        {
            "value" => TelerikChart.Format(point.Value),
            "category" => point.Category ?? "",
            var path when path.StartsWith("dataItem.") => Member.Get(point.Item, path["dataItem.".Length..])?.ToString() ?? "",
            _ => m.Value,
        });
}

public class ChartSeriesTooltipTemplateContext
{
    public string? FormattedValue { get; set; }
}
