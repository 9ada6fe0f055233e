/*
 * Converts an IBKR execution timestamp to a UTC DateTimeOffset. A dash-separated form is read as
 * UTC. A space-separated form takes its zone from its own suffix, else from the suffix of
 * serverTime, else from legacyZone. A suffix of the form sign plus hh:mm is applied as an offset;
 * anything else is resolved as a zone name, and local times that daylight saving makes invalid or
 * ambiguous are refused.
 */
using System;
using System.Globalization;

namespace WelviTor.Execution;

internal static class IbkrExecutionTime
{
    internal static DateTimeOffset Parse(string? value, string? serverTime, string? legacyZone)
    {
        // Collapsing space runs makes the fixed slices below line up even when fields were
        // separated by several spaces.
        string normalized = Normalize(value);
        if (DateTime.TryParseExact(
            normalized,
            "yyyyMMdd-HH:mm:ss",
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out DateTime utc))
        {
            return new DateTimeOffset(DateTime.SpecifyKind(utc, DateTimeKind.Utc));
        }
        // "yyyyMMdd HH:mm:ss" is 17 characters long, so the date and time fill indexes 0 to 16 and
        // any zone begins at index 18, after one space.
        if (normalized.Length < 17 ||
            !DateTime.TryParseExact(
                normalized[..17],
                "yyyyMMdd HH:mm:ss",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out DateTime local))
        {
            throw Failure("IBKR returned an unsupported execution timestamp format. Update the gateway and Studio; report this error if it persists.");
        }
        if (normalized.Length > 17 && normalized[17] != ' ')
        {
            throw Failure("IBKR returned an invalid execution timestamp suffix.");
        }
        string suffix = normalized.Length <= 18 ? "" : normalized[18..];
        if (suffix.Length == 0)
        {
            // With no suffix of its own, serverTime supplies the zone only if it also starts with
            // a valid date and time followed by a space and a non-empty zone.
            string context = Normalize(serverTime ?? "");
            if (context.Length > 18 && context[17] == ' ' &&
                DateTime.TryParseExact(
                    context[..17],
                    "yyyyMMdd HH:mm:ss",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out _))
            {
                suffix = context[18..];
            }
            else
            {
                suffix = legacyZone ?? "";
            }
        }
        if (suffix.Length == 0)
        {
            throw Failure("IBKR supplied an execution time without a time zone and no usable gateway time zone. In Gateway/TWS API settings, select UTC for sending instrument-specific attributes, then reconnect.");
        }
        // Accepts only a sign plus hh:mm of at most 14 hours; with "+05:30", a local 12:00 becomes
        // 06:30 UTC.
        if (suffix.Length == 6 && (suffix[0] is '+' or '-') &&
            TimeSpan.TryParseExact(
                suffix[1..],
                @"hh\:mm",
                CultureInfo.InvariantCulture,
                out TimeSpan offset) &&
            offset <= TimeSpan.FromHours(14))
        {
            return new DateTimeOffset(
                local,
                suffix[0] == '-' ? -offset : offset).ToUniversalTime();
        }
        TimeZoneInfo zone;
        try
        {
            zone = IbkrExchangeTimeZone.Resolve(suffix);
        }
        catch (ExecutionException)
        {
            throw Failure("IBKR returned an unsupported execution time zone. Select UTC for sending instrument-specific attributes in Gateway/TWS API settings, then reconnect.");
        }
        // Local times skipped or repeated by a daylight-saving change have no single UTC value, so
        // they fail rather than being guessed.
        if (zone.IsInvalidTime(local) || zone.IsAmbiguousTime(local))
        {
            throw Failure("IBKR supplied an ambiguous or invalid daylight-saving execution time. Select UTC for sending instrument-specific attributes in Gateway/TWS API settings, then reconnect.");
        }
        return new DateTimeOffset(TimeZoneInfo.ConvertTimeToUtc(local, zone));
    }

    /// <summary>
    /// Splitting on single spaces with empty entries removed drops leading, trailing and repeated
    /// spaces; tabs are left as they are.
    /// </summary>
    private static string Normalize(string value) =>
        string.Join(' ', value.Split(' ', StringSplitOptions.RemoveEmptyEntries));

    private static ExecutionException Failure(string message) =>
        new("IbkrSocketResponse", message);
}
