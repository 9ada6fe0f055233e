/*
 * Turns a timestamp rule into a short label and a longer description. A WPF value converter
 * exposes either text to bindings. Each recognized mode needs an exact mix of ZoneId and
 * OffsetMinutes being set or null. Any other mix, or a null rule, falls back to the Unspecified
 * presentation. Every description ends with the same note separating the source declaration from
 * the global display timezone.
 */
using WelviTor.Data;

namespace WelviTor.Desktop;

public sealed record SourceTimeZonePresentation(string Label, string Description);

public static class SourceTimeZoneDisplay
{
    private const string DisplayNote =
        " The global display timezone applies to First/Last timestamps; it does not change this source declaration.";

    public static SourceTimeZonePresentation Describe(TimestampRule? rule)
    {
        if (rule is null)
            return Unspecified();

        switch (rule.Mode)
        {
            // UTC and explicit-offset rules count only when neither a zone nor a fixed offset is
            // also set; a stray value sends the rule to the default branch instead.
            case TimestampMode.Utc when rule.ZoneId is null && rule.OffsetMinutes is null:
                return new("UTC",
                    "Source timestamps are explicitly declared as UTC." + DisplayNote);

            case TimestampMode.ExplicitOffset when rule.ZoneId is null && rule.OffsetMinutes is null:
                return new("Explicit offsets",
                    "Each source timestamp carries Z or a signed UTC offset. " +
                    "Offsets may vary; a named source timezone is not declared." + DisplayNote);

            // A blank or whitespace zone id fails this guard and is reported as unspecified rather
            // than shown as an empty label.
            case TimestampMode.TimeZone when !string.IsNullOrWhiteSpace(rule.ZoneId) &&
                                         rule.OffsetMinutes is null:
                return new(rule.ZoneId,
                    $"Declared source timezone: {rule.ZoneId}. Source timestamps use that zone's " +
                    "calendar and daylight-saving rules." + DisplayNote);

            // Offsets outside ±840 minutes (±14 hours) fail the guard and fall through to
            // Unspecified.
            case TimestampMode.FixedOffset when rule.ZoneId is null &&
                                                rule.OffsetMinutes is >= -840 and <= 840:
                var offset = rule.OffsetMinutes.Value;
                // For example, -330 gives absolute 330, hours "05" and minutes "30", so the label
                // is "UTC-05:30"; invariant culture keeps the digits the same in every user
                // locale.
                var absolute = Math.Abs(offset);
                var label = "UTC" +
                    (offset < 0 ? "-" : "+") +
                    (absolute / 60).ToString("00", System.Globalization.CultureInfo.InvariantCulture) +
                    ":" +
                    (absolute % 60).ToString("00", System.Globalization.CultureInfo.InvariantCulture);
                return new(label,
                    $"Source timestamps use the fixed offset {label}. This does not identify a named " +
                    "timezone and does not apply daylight-saving changes." + DisplayNote);

            default:
                return Unspecified();
        }
    }

    private static SourceTimeZonePresentation Unspecified() =>
        new("Unspecified",
            "No usable source timezone declaration is recorded. A timezone is not inferred from the " +
            "vendor, symbol, stored UTC timestamps, or display preference." + DisplayNote);
}

public sealed class SourceTimeZoneConverter : System.Windows.Data.IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter,
        System.Globalization.CultureInfo culture)
    {
        var presentation = SourceTimeZoneDisplay.Describe(value as TimestampRule);
        // Any parameter other than the exact string "description", including null, yields the
        // label.
        return parameter as string == "description" ? presentation.Description : presentation.Label;
    }

    /// <summary>
    /// Conversion is one-way, so bindings using this converter must not push values back.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter,
        System.Globalization.CultureInfo culture) =>
        throw new NotSupportedException();
}
