using System.Globalization;

namespace LorraTix.Converters;

/// <summary>
/// Colour of a zoom pill from [the page's active pill label, the pill's own label]: one colour for
/// the active pill, another for the rest.
/// </summary>
public abstract class ZoomPillConverter(Color active, Color inactive) : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        => values.Length == 2 && values[0] is string activeLabel && activeLabel.Equals(values[1]) ? active : inactive;

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

public class ZoomPillBgConverter() : ZoomPillConverter(Color.FromArgb("#E6FFFFFF"), Color.FromArgb("#66000000"));

public class ZoomPillFgConverter() : ZoomPillConverter(Colors.Black, Colors.White);
