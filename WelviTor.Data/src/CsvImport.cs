/*
 * Validates the time zone and currency defaults for CSV imports, and checks a batch of CSV paths,
 * one at a time, for which of them lack that metadata. Paths ending in .jpx.csv, in any letter
 * case, are skipped.
 */
using WelviTor.Engine;

namespace WelviTor.Data;

public sealed record CsvImportDefaults(
    string? SourceTimeZone = null,
    string? Currency = null)
{
    public CsvImportDefaults Validated()
    {
        var normalizedTZ = string.IsNullOrWhiteSpace(SourceTimeZone) ? null
            : SourceTimeZones.Normalize(SourceTimeZone);
        var normalizedCurrency = string.IsNullOrWhiteSpace(Currency) ? null
            : Currency.Trim().ToUpperInvariant();
        // After trimming and upper-casing, a currency must be exactly three ASCII letters, so "
        // usd " becomes USD while US or US1 throw; blank input becomes null instead.
        if (normalizedCurrency is not null
            && (normalizedCurrency.Length != 3 || normalizedCurrency.Any(c => c is < 'A' or > 'Z')))
        {
            throw new ArgumentException(
                "Enter the three-letter price currency, such as JPY or USD.");
        }
        return new CsvImportDefaults(normalizedTZ, normalizedCurrency);
    }
}

public sealed record CsvMetadataReview(
    string Path,
    string Symbol,
    bool NeedsTimeZone,
    bool NeedsCurrency);

public static class CsvBatchReview
{
    /// <summary>
    /// Reviews a batch sequentially, skipping companion metadata files themselves.
    /// </summary>
    public static async Task<CsvMetadataReview[]> InspectAsync(
        IEnumerable<string> paths,
        CancellationToken token = default)
    {
        var results = new List<CsvMetadataReview>();
        foreach (var path in paths.Where(p => !p.EndsWith(
            ".jpx.csv", StringComparison.OrdinalIgnoreCase)))
        {
            token.ThrowIfCancellationRequested();
            // A null Metadata flags both needs and keeps the inferred symbol; otherwise the symbol
            // is the file name without its extension, so data/7203.csv gives 7203.
            results.Add(await CsvImporter.InspectAsync(path, token).ConfigureAwait(false)
                is { Metadata: null } inference
                ? new(path, inference.Symbol, true, true)
                : new(path, Path.GetFileNameWithoutExtension(path), false, false));
        }
        return [.. results];
    }
}
