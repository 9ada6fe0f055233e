/*
 * Turns timestamp text into calendar wall times or Unix-epoch instants without reading the machine
 * locale or timezone. Infer runs ParseCalendar over a sample set once per explicit date order and
 * reports the order, offset presence and date-only status that all samples agree on, or a message
 * explaining the disagreement. NormalizeCalendar parses one value under a TimestampRule and
 * rewrites it as fixed-width text plus its offset. ParseEpoch converts whole counts of a Unix
 * unit, and IsEpoch identifies those formats. Rejections surface as TimestampInputException tagged
 * with a TimestampInputProblem.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace WelviTor.Data;

/// <summary>Deterministic timestamp interpretation boundary.</summary>
public static class TimestampSyntax {
    /// <summary>Infers text calendar structure without reading the Windows/Linux/macOS locale.</summary>
    /// <param name="samples">Up to 256 representative values.</param>
    public static TimestampFormatInference Infer(IEnumerable<string> samples) {
        ArgumentNullException.ThrowIfNull(samples);
        // Taking 257 lets the over-limit check below detect oversize input without enumerating the
        // whole sequence.
        var values = samples.Take(257).ToArray();
        if (values.Length == 0) return new(null, null, null, "No representative timestamps are available.");
        if (values.Length > 256) return new(null, null, null, "Timestamp inference accepts at most 256 representative values.");
        var candidates = new List<(TimestampTextFormat Format, Parts[] Parsed)>();
        string? lastError = null;
        foreach (var format in new[] { TimestampTextFormat.YearMonthDay, TimestampTextFormat.DayMonthYear, TimestampTextFormat.MonthDayYear }) {
            // An order survives only if it parses every sample, so one failing value drops the
            // whole order. Date-only values are allowed here so they can be classified rather than
            // rejected.
            try { candidates.Add((format, values.Select(value => ParseCalendar(value, format, true)).ToArray())); } catch (TimestampInputException exception) { lastError = exception.Message; }
        }
        if (candidates.Count == 0) return new(null, null, null, lastError ?? "No supported calendar interpretation fits every representative timestamp.");
        // Offset and date-only flags do not depend on date order, so any surviving candidate can
        // serve as the baseline.
        var baseline = candidates[0].Parsed;
        bool? explicitOffset = baseline.All(value => value.HasOffset == baseline[0].HasOffset) ? baseline[0].HasOffset : null;
        bool? dateOnly = baseline.All(value => value.DateOnly == baseline[0].DateOnly) ? baseline[0].DateOnly : null;
        if (explicitOffset is null) return new(null, null, dateOnly, "Timestamps mix explicit offsets and offset-free wall times. Use one source time convention.");
        if (dateOnly is null) return new(null, explicitOffset, null, "Timestamps mix dates and date-times. Declare one consistent source timestamp convention.");
        // Orders conflict only when their wall times differ. For "03/01/2026", DayMonthYear gives
        // 3 January and MonthDayYear gives 1 March, so the result is ambiguous. "05/05/2026" reads
        // the same both ways and is not ambiguous.
        bool ambiguous = candidates.Any(candidate => !candidate.Parsed.Select(value => value.Wall).SequenceEqual(baseline.Select(value => value.Wall)));
        if (ambiguous) return new(null, explicitOffset, dateOnly, "Day/month order is ambiguous. Choose DayMonthYear or MonthDayYear; machine locale is not used.");
        // YearMonthDay survives only when every sample is year-first or compact, because
        // ParseCalendar rejects day-first text under that order. Otherwise the first survivor is
        // taken, with DayMonthYear checked before MonthDayYear.
        return new(candidates.Any(candidate => candidate.Format == TimestampTextFormat.YearMonthDay) ? TimestampTextFormat.YearMonthDay : candidates[0].Format, explicitOffset, dateOnly, null);
    }

    /// <summary>
    /// Requires rule.TextFormat to have a value.
    /// </summary>
    internal static string NormalizeCalendar(string text, TimestampRule rule) {
        var parsed = ParseCalendar(text, rule.TextFormat!.Value, rule.AllowDateOnly == true);
        // Offset presence must match the mode in both directions, so a timezone is never assumed
        // and never applied twice.
        if (rule.Mode == TimestampMode.ExplicitOffset && !parsed.HasOffset) throw Error(TimestampInputProblem.Offset, "This timestamp has no UTC offset. Select the source timezone or supply an explicit offset; the PC timezone is not assumed.");
        if (rule.Mode != TimestampMode.ExplicitOffset && parsed.HasOffset) throw Error(TimestampInputProblem.Offset, "The timestamp already contains an offset. Select ExplicitOffset rather than applying a second timezone.");
        // For example, "2026/01/03 8:00 +0900" becomes "2026-01-03T08:00:00.0000000+09:00".
        // Offset-free values end without a suffix.
        return parsed.Wall.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff", CultureInfo.InvariantCulture) + parsed.Offset;
    }

    /// <summary>
    /// Reads a signed integer count of the rule's Unix unit as a UTC instant. Nanoseconds must be
    /// whole 100 ns ticks; nothing is rounded.
    /// </summary>
    internal static DateTimeOffset ParseEpoch(string text, TimestampRule rule) {
        var value = text?.Trim() ?? "";
        // Only an optional leading sign is accepted after trimming, so separators, decimals and
        // exponents fail here.
        if (value.Length is < 1 or > 24 || !long.TryParse(value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var count))
            throw Error(TimestampInputProblem.EpochUnit, "Epoch timestamps must be whole numbers in the declared unit.");
        long ticks;
        try {
            // Products are checked so that overflow raises OverflowException. A microsecond is 10
            // ticks. Nanoseconds must divide by 100 exactly: 1500 becomes 15 ticks, while 1550
            // raises Precision, which the catch filter below does not remap.
            ticks = rule.TextFormat switch {
                TimestampTextFormat.UnixSeconds => checked(count * TimeSpan.TicksPerSecond),
                TimestampTextFormat.UnixMilliseconds => checked(count * TimeSpan.TicksPerMillisecond),
                TimestampTextFormat.UnixMicroseconds => checked(count * 10),
                TimestampTextFormat.UnixNanoseconds => count % 100 == 0 ? count / 100 : throw Error(TimestampInputProblem.Precision, "Nanosecond epochs finer than 100 nanoseconds cannot be represented exactly. No rounding is performed."),
                _ => throw Error(TimestampInputProblem.EpochUnit, "The timestamp rule does not declare an epoch unit."),
            };
            // AddTicks throws ArgumentOutOfRangeException for instants outside DateTimeOffset's
            // range, and that is reported as EpochUnit.
            return DateTimeOffset.UnixEpoch.AddTicks(ticks);
        }
        catch (Exception error) when (error is OverflowException or ArgumentOutOfRangeException) { throw new TimestampInputException(TimestampInputProblem.EpochUnit, "Epoch timestamp is outside the supported date range.", error); }
    }

    internal static bool IsEpoch(TimestampTextFormat? format) => format is TimestampTextFormat.UnixSeconds or TimestampTextFormat.UnixMilliseconds or TimestampTextFormat.UnixMicroseconds or TimestampTextFormat.UnixNanoseconds;

    /// <summary>
    /// The date is year-first, year-last or eight compact digits. The clock follows "T" or spaces
    /// and is either colon-separated or four or six digits, with up to nine fractional digits and
    /// an optional AM/PM after spaces. The offset must be attached with no space before it. The 100
    /// ms timeout bounds matching time.
    /// </summary>
    private static readonly Regex Calendar = new("^(?<date>(?:[0-9]{4}[-/.][0-9]{1,2}[-/.][0-9]{1,2}|[0-9]{1,2}[-/.][0-9]{1,2}[-/.][0-9]{4}|[0-9]{8}))(?:(?:T| +)(?<clock>[0-9]{1,2}:[0-9]{1,2}(?::[0-9]{1,2})?|[0-9]{4}(?:[0-9]{2})?)(?<fraction>\\.[0-9]{1,9})?(?: +(?<ampm>AM|PM))?)?(?<offset>Z|[+-][0-9]{2}:?[0-9]{2})?$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.Compiled, TimeSpan.FromMilliseconds(100));
    /// <summary>
    /// Offset holds the normalized offset text, or is empty when the value carries none.
    /// </summary>
    private sealed record Parts(DateTime Wall, string Offset, bool DateOnly) { public bool HasOffset => Offset.Length != 0; }

    private static Parts ParseCalendar(string text, TimestampTextFormat format, bool allowDateOnly) {
        // The length limit is checked before trimming, so surrounding whitespace counts toward the
        // 128 characters.
        if (text is null || text.Length is < 1 or > 128) throw Error(TimestampInputProblem.TextFormat, "Timestamp must contain 1..128 characters.");
        text = text.Trim();
        // A 12- or 14-digit run is split after the date, for example "202601030800" becomes
        // "20260103 0800", so the regex can separate date and clock.
        if (text.Length is 12 or 14 && text.All(char.IsAsciiDigit)) text = text[..8] + " " + text[8..];
        var match = Calendar.Match(text);
        if (!match.Success) throw Error(TimestampInputProblem.TextFormat, "Use a supported calendar timestamp (for example 2026/01/03 8:00:00, 2026.01.03 08:00, or 20260103 080000). Numeric epochs need an explicit unit.");
        string date = match.Groups["date"].Value; int year, month, day;
        // An eight-digit date is always read as year, month, day whatever the requested order.
        if (date.Length == 8 && date.All(char.IsAsciiDigit)) { year = Integer(date[..4]); month = Integer(date.Substring(4, 2)); day = Integer(date.Substring(6, 2)); }
        else {
            var separators = date.Where(character => !char.IsAsciiDigit(character)).ToArray();
            // Mixed separators such as "2026-01/03" are rejected.
            if (separators.Length != 2 || separators[0] != separators[1]) throw Error(TimestampInputProblem.TextFormat, "Use a consistent separator within the date.");
            var parts = date.Split(separators[0]);
            // Year-first dates ignore the requested order.
            if (parts[0].Length == 4) { year = Integer(parts[0]); month = Integer(parts[1]); day = Integer(parts[2]); }
            else {
                year = Integer(parts[2]); int first = Integer(parts[0]), secondNumber = Integer(parts[1]); var resolved = format;
                if (resolved == TimestampTextFormat.Auto) {
                    // Auto picks the only reading that keeps the month at 12 or below.
                    // "13/01/2026" resolves to DayMonthYear and "01/13/2026" to MonthDayYear.
                    // Equal numbers read the same either way.
                    if (first > 12 && secondNumber <= 12) resolved = TimestampTextFormat.DayMonthYear; else if (secondNumber > 12 && first <= 12) resolved = TimestampTextFormat.MonthDayYear;
                    else if (first == secondNumber) resolved = TimestampTextFormat.DayMonthYear; else throw Error(TimestampInputProblem.DateOrder, "Day/month order is ambiguous. Choose DayMonthYear or MonthDayYear explicitly.");
                }
                // Year-last text under YearMonthDay ends up here, which is how Infer eliminates
                // that order.
                if (resolved == TimestampTextFormat.DayMonthYear) (day, month) = (first, secondNumber); else if (resolved == TimestampTextFormat.MonthDayYear) (month, day) = (first, secondNumber); else throw Error(TimestampInputProblem.DateOrder, "The timestamp is not year-first. Choose DayMonthYear or MonthDayYear for this source.");
            }
        }
        string clock = match.Groups["clock"].Value; bool dateOnly = clock.Length == 0;
        if (dateOnly && !allowDateOnly) throw Error(TimestampInputProblem.DateOnly, "This source contains a date without a time. Enable date-only timestamps for daily/weekly bars and declare their stamp convention.");
        int hour = 0, minute = 0, second = 0; bool hasSeconds = false;
        if (!dateOnly) {
            // A colon clock allows one- or two-digit parts, while a compact clock is exactly four
            // or six digits.
            if (clock.Contains(':')) { var parts = clock.Split(':'); hour = Integer(parts[0]); minute = Integer(parts[1]); hasSeconds = parts.Length == 3; if (hasSeconds) second = Integer(parts[2]); }
            else { hour = Integer(clock[..2]); minute = Integer(clock.Substring(2, 2)); hasSeconds = clock.Length == 6; if (hasSeconds) second = Integer(clock[4..]); }
        }
        string ampm = match.Groups["ampm"].Value;
        if (ampm.Length != 0) {
            if (hour is < 1 or > 12) throw Error(TimestampInputProblem.TextFormat, "AM/PM clocks require an hour from 1 through 12.");
            // 12 AM maps to 0, 12 PM to 12 and 1 PM to 13. An hour of 0 or 13 with AM/PM was
            // rejected above.
            hour = (hour % 12) + (ampm.Equals("PM", StringComparison.OrdinalIgnoreCase) ? 12 : 0);
        }
        long fractionTicks = 0; string fraction = match.Groups["fraction"].Value;
        if (fraction.Length != 0) {
            if (!hasSeconds) throw Error(TimestampInputProblem.Precision, "Fractional seconds require an explicit seconds component.");
            string digits = fraction[1..];
            if (digits.Length > 7) { string excess = digits[7..]; if (excess.Any(character => character != '0')) throw Error(TimestampInputProblem.Precision, "Fractional timestamps finer than 100 nanoseconds cannot be represented exactly. No rounding is performed."); }
            // Up to seven digits are padded to whole ticks, so ".5" becomes 5,000,000 ticks, or
            // half a second. Any extra digits were confirmed to be zeros.
            fractionTicks = Integer(digits[..Math.Min(digits.Length, 7)].PadRight(7, '0'));
        }
        string offset = match.Groups["offset"].Value;
        if (offset.Equals("z", StringComparison.OrdinalIgnoreCase)) offset = "Z";
        else if (offset.Length != 0) {
            // "+0900" becomes "+09:00", so the slices below and NormalizeCalendar's output always
            // use the colon form.
            if (offset.Length == 5) offset = offset.Insert(3, ":");
            int offsetHour = Integer(offset[1..3]), offsetMinute = Integer(offset[4..]);
            // Only the magnitude is checked, so "-14:00" and "+14:00" both pass and "+14:30"
            // fails.
            if (offsetHour > 14 || offsetMinute > 59 || (offsetHour == 14 && offsetMinute != 0)) throw Error(TimestampInputProblem.Offset, "UTC offsets must lie within -14:00 through +14:00.");
        }
        // The constructor rejects impossible values such as 30 February or hour 24. The wall time
        // stays Unspecified because any offset is carried separately.
        try { var wall = new DateTime(year, month, day, hour, minute, second, DateTimeKind.Unspecified); return new(wall.AddTicks(fractionTicks), offset, dateOnly); }
        catch (ArgumentException exception) { throw new TimestampInputException(TimestampInputProblem.TextFormat, "Timestamp contains an invalid calendar date or clock time.", exception); }
    }

    /// <summary>
    /// NumberStyles.None rejects signs and whitespace, and callers pass at most seven regex-matched
    /// digits, which always fit in an int.
    /// </summary>
    private static int Integer(string value) => int.Parse(value, NumberStyles.None, CultureInfo.InvariantCulture);
    private static TimestampInputException Error(TimestampInputProblem problem, string message) => new(problem, message, null);
}
