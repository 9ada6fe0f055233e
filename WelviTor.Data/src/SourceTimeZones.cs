/*
 * Turns user-entered zone text into a TimeZoneInfo. Resolve normalizes the value and looks it up
 * by system id, and CommonZones is a fixed list of IANA ids.
 */
namespace WelviTor.Data;

/// <summary>Resolves IANA zones accepted by the current .NET runtime.</summary>
public static partial class SourceTimeZones
{
    /// <summary>
    /// Keys ignore case, so "jst" and "Japan" both map to Asia/Tokyo.
    /// </summary>
    static readonly IReadOnlyDictionary<string, string> Aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["UTC"] = "UTC", ["GMT"] = "UTC",
        ["JST"] = "Asia/Tokyo", ["Japan"] = "Asia/Tokyo", ["HKT"] = "Asia/Hong_Kong",
        ["KST"] = "Asia/Seoul", ["SGT"] = "Asia/Singapore",
    };

    /// <summary>
    /// FindSystemTimeZoneById throws when the runtime lacks the normalized id.
    /// </summary>
    public static TimeZoneInfo Resolve(string value) => TimeZoneInfo.FindSystemTimeZoneById(Normalize(value));

    public static IReadOnlyList<string> CommonZones { get; } = Array.AsReadOnly(
    [
        "UTC","Asia/Tokyo","Asia/Hong_Kong","Asia/Shanghai","Asia/Singapore","Asia/Seoul","Asia/Kolkata",
        "Asia/Dubai","America/New_York","America/Chicago","America/Denver","America/Los_Angeles",
        "America/Toronto","America/Sao_Paulo","Europe/London","Europe/Paris","Europe/Berlin",
        "Europe/Zurich","Australia/Sydney","Pacific/Auckland",
    ]);
}
