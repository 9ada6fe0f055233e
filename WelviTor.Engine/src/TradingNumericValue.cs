/*
 * Converts doubles to decimals only when exact, throwing ArgumentOutOfRangeException for
 * non-finite values or ones whose decimal form does not read back as the same double.
 */
using System.Globalization;
using System.Collections.Concurrent;
using System.Text.Json;

namespace WelviTor.Engine;

public static class TradingNumericValue
{
    /// <summary>
    /// Null passes through as null; other values take the exact check below.
    /// </summary>
    public static decimal? ToDecimal(double? value, string name) =>
        value.HasValue ? ToDecimal(value.Value, name) : null;

    public static decimal ToDecimal(double value, string name)
    {
        if (!double.IsFinite(value))
            throw new ArgumentOutOfRangeException(name, "Trading values must be finite numbers.");
        // Preserve explicitly representable C# decimal literals while rejecting
        // every other double before it crosses into the decimal execution model.
        if (!decimal.TryParse(value.ToString("R", CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)
            || !double.TryParse(parsed.ToString(CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out var roundTrip)
            || roundTrip != value)
            throw new ArgumentOutOfRangeException(name, "This value cannot be represented by the decimal execution model without changing it. Use an exact decimal API for explicitly representable values.");
        // Example: 0.1 prints as "0.1", parses to 0.1m and reads back unchanged, so it is
        // accepted; 1e30 exceeds decimal's range and throws.
        return parsed;
    }
}
