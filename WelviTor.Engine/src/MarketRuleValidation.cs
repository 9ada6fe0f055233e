/*
 * Guards for market-rule snapshotting: each method throws ArgumentException, tagged with the
 * caller's name, when supplied text or a timestamp breaks its rule.
 */
namespace WelviTor.Engine;

internal static class MarketRuleValidation
{
    internal static void Text(string value, int maximum, string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value, name);
        // A value with leading or trailing spaces, such as " NYSE", fails the Trim comparison.
        if (value.Length > maximum || value != value.Trim()
            || value.Any(char.IsControl))
        {
            throw new ArgumentException("Text must be trimmed, bounded, and free of control characters.", name);
        }
    }

    internal static void Utc(DateTimeOffset value, string name)
    {
        if (value.Offset != TimeSpan.Zero)
        {
            throw new ArgumentException("Supplied calendar timestamps must use explicit UTC.", name);
        }
    }
}
