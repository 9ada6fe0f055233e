/*
 * Supplies display labels for ChartInterval values in bindings. Known intervals map to fixed
 * English text, while an unlisted enum value or any other object falls back to ToString, and null
 * yields an empty string. ConvertBack throws, so only one-way bindings are supported.
 */
using System.Globalization;
using System.Windows.Data;
using WelviTor.Charting;

namespace WelviTor.Desktop;

/// <summary>Converts chart intervals to labels without presenting .NET enumeration names.</summary>
internal sealed class ChartIntervalLabelConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is ChartInterval interval ? interval switch
    {
        ChartInterval.Native => "Native", ChartInterval.Minute1 => "1 minute", ChartInterval.Minute5 => "5 minutes",
        ChartInterval.Minute15 => "15 minutes", ChartInterval.Hour1 => "1 hour", ChartInterval.Day1 => "Daily",
        ChartInterval.Week1 => "Weekly", ChartInterval.Month1 => "Monthly", _ => value?.ToString() ?? "",
    } : value?.ToString() ?? "";
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}
