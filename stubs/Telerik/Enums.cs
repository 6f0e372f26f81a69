// Stand-in for Telerik UI for Blazor: the enums and namespaces the project names, with the values it uses.
namespace Telerik.Blazor
{
    public enum ButtonType { Submit, Button }
    public enum GridSelectionMode { Multiple, Single }
    public enum GridFilterMode { FilterRow, None }
    public enum GridScrollMode { Virtual }
    public enum LoaderType { ConvergingSpinner }
    public enum LoaderPosition { Start }
    public enum StackLayoutOrientation { Horizontal }
    public enum StringFilterOperator { Contains }
    public enum ChartSeriesType { Donut }
    public enum ChartLegendPosition { Bottom }
    public enum ChartSeriesLabelsPosition { OutsideEnd }

    /// <summary>Only aliased by the project (using Colors = ...); it holds nothing.</summary>
    public static class Colors { }
}

namespace Telerik.Blazor.Components
{
    /// <summary>Only aliased by the project; it holds nothing.</summary>
    public enum SearchBoxFilterMode { }
}

namespace Telerik.SvgIcons
{
    /// <summary>Only aliased by the project (TelerikSVGIcons); it holds nothing.</summary>
    public static class SvgIcon { }
}

// Namespaces the project imports although it uses nothing from them; a type makes each exist.
namespace Telerik.Blazor.Components.Common { internal static class Marker { } }
namespace Telerik.Blazor.Components.Notification { internal static class Marker { } }
namespace Telerik.Blazor.Components.Barcode { internal static class Marker { } }
namespace Telerik.Blazor.Components.Grid.Filtering { internal static class Marker { } }
