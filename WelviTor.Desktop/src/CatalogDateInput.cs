/*
 * Turns a catalog date field into a UTC instant. Blank text gives null, and an ISO timestamp with
 * Z or an offset is used as given. A year, month or day is read as a boundary in the named time
 * zone: its first instant, or with through set, its last tick.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace WelviTor.Desktop;

public static class CatalogDateInput
{
    public static DateTimeOffset? Parse(string text, string zoneId, bool through)
    {
        text = text.Trim();
        if (text.Length == 0) return null;
        if (Regex.IsMatch(text, @"^\d{4}-\d{2}-\d{2}[Tt ].*(?:[Zz]|[+-]\d{2}:\d{2})$", RegexOptions.CultureInvariant)
            && DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var precise))
            return precise.ToUniversalTime();
        // Precision 1 is a year, 2 a month and 3 a day, including the yyyy/M/d form.
        var precision = Regex.IsMatch(text, @"^\d{4}$") ? 1 : Regex.IsMatch(text, @"^\d{4}-\d{2}$") ? 2 : 3;
        if (!DateTime.TryParseExact(text, ["yyyy", "yyyy-MM", "yyyy-MM-dd", "yyyy/M/d"],
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
            throw new FormatException("Enter a year (2021), month (2021-06), date (2021-06-30), or an ISO timestamp with Z or an explicit offset.");
        var value = DateTime.SpecifyKind(new DateTime(parsed.Year, precision == 1 ? 1 : parsed.Month,
            precision >= 3 ? parsed.Day : 1), DateTimeKind.Unspecified);
        try
        {
            if (through)
                value = precision == 1 ? value.AddYears(1) : precision == 2 ? value.AddMonths(1) : value.AddDays(1);
            var zone = TimeZoneInfo.FindSystemTimeZoneById(zoneId);
            if (zone.IsInvalidTime(value) || zone.IsAmbiguousTime(value))
                throw new FormatException("This date boundary has a daylight-saving transition. Enter an ISO timestamp with an explicit offset.");
            var offset = new DateTimeOffset(TimeZoneInfo.ConvertTimeToUtc(value, zone));
            // With through set, 2021-06 becomes 2021-07-01 00:00 in the zone, converted to UTC,
            // minus one tick, which is the last instant of June.
            return through ? offset.AddTicks(-1) : offset;
        }
        catch (ArgumentOutOfRangeException)
        {
            // Reached when the end of the period overflows, for example with through set on year
            // 9999.
            throw new FormatException("This date is outside the supported range. Enter a year (2021), month (2021-06), date (2021-06-30), or an ISO timestamp with Z or an explicit offset.");
        }
    }
}
