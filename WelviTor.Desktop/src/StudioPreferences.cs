using System.Globalization;
using System.Text.Json.Serialization;
using WelviTor.Data;
using WelviTor.Studio;

namespace WelviTor.Desktop;

/// <summary>
/// Workspace display and research defaults. The display zone also supplies a CSV source zone
/// that a file leaves out, and the base currency a missing CSV price currency.
/// </summary>
public sealed record StudioPreferences(string DisplayTimeZoneId, string BaseCurrency, string UpdateManifestUrl = "", string UpdatePublicKey = "")
{
    public static StudioPreferences Default { get; } = CreateDefault();

    [JsonIgnore]
    public TimeZoneInfo DisplayTimeZone => TimeZoneInfo.FindSystemTimeZoneById(DisplayTimeZoneId);

    public string FormatTime(DateTimeOffset instant, string format = "yyyy-MM-dd HH:mm:ss zzz") =>
        TimeZoneInfo.ConvertTime(instant, DisplayTimeZone).ToString(format, CultureInfo.InvariantCulture);

    public CsvImportDefaults MissingCsvImportDefaults() => new CsvImportDefaults(DisplayTimeZoneId, BaseCurrency).Validated();

    private static StudioPreferences CreateDefault()
    {
        var local = TimeZoneInfo.Local.Id;
        var zone = TimeZoneInfo.TryConvertWindowsIdToIanaId(local, out var iana) ? iana : local;
        return new(zone, RegionalCurrencyDefaults.ForTimeZone(zone));
    }
}
