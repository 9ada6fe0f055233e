using System.Globalization;
using System.Text.RegularExpressions;

namespace WelviTor.Desktop;

/// <summary>
/// Research window boundaries typed as local dates or times in a named zone. A date alone starts
/// the day; as an end it stands for the next day's start, so windows stay half-open. Text with Z
/// or an explicit offset is taken as that exact instant.
/// </summary>
public static class ResearchDateInput
{
    private static readonly string[] LocalFormats =
        ["yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-ddTHH:mm:ss.FFFFFFF", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm"];

    public static DateTimeOffset Parse(string text, string zoneId, bool end)
    {
        text = (text ?? "").Trim();
        if (text.Length == 0) throw new FormatException("Enter a date (2024-06-30), a local time (2024-06-30 09:00) or an ISO timestamp with an offset.");
        if (Regex.IsMatch(text, @"(?:[Zz]|[+-]\d{2}:\d{2})$", RegexOptions.CultureInvariant))
        {
            if (!DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var exact))
                throw new FormatException($"'{text}' is not a valid timestamp with an offset.");
            return exact.ToUniversalTime();
        }
        DateTime local;
        if (DateTime.TryParseExact(text, ["yyyy-MM-dd", "yyyy/M/d"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            local = end ? date.AddDays(1) : date;
        else if (!DateTime.TryParseExact(text, LocalFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out local))
            throw new FormatException($"'{text}' is not a date (2024-06-30), a local time (2024-06-30 09:00) or an ISO timestamp with an offset.");
        var zone = TimeZoneInfo.FindSystemTimeZoneById(zoneId);
        local = DateTime.SpecifyKind(local, DateTimeKind.Unspecified);
        // A wall time in a daylight-saving gap or overlap has no single instant; it is refused, not guessed.
        if (zone.IsInvalidTime(local) || zone.IsAmbiguousTime(local))
            throw new FormatException($"'{text}' falls on a daylight-saving transition in {zoneId}. Enter an ISO timestamp with an explicit offset.");
        return new DateTimeOffset(TimeZoneInfo.ConvertTimeToUtc(local, zone), TimeSpan.Zero);
    }

    /// <summary>A fold ID: 1 to 64 letters, digits, '-' or '_'.</summary>
    public static string FoldId(string id)
    {
        id = (id ?? "").Trim();
        if (id.Length is < 1 or > 64 || !id.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_'))
            throw new FormatException("Fold IDs use 1 to 64 letters, digits, '-' or '_'.");
        return id;
    }
}
