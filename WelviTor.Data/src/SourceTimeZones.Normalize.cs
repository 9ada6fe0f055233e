namespace WelviTor.Data;

public static partial class SourceTimeZones
{
    /// <summary>
    /// Maps an alias such as "JST" to its IANA name and returns any other zone name unchanged once
    /// the runtime knows it; an unknown or blank zone is rejected rather than guessed.
    /// </summary>
    public static string Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException("A source time zone is required.", nameof(value));
        var name = value.Trim();
        if (Aliases.TryGetValue(name, out var alias)) return alias;
        try { _ = TimeZoneInfo.FindSystemTimeZoneById(name); }
        catch (Exception error) when (error is TimeZoneNotFoundException or InvalidTimeZoneException)
        { throw new ArgumentException($"Time zone '{name}' is not known to this computer. Choose an IANA zone such as Asia/Tokyo.", nameof(value), error); }
        return name;
    }
}
