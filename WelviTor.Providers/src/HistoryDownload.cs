/*
 * Defines what a public-history import hands back: an audit receipt, an optional dataset manifest,
 * and an exception that carries a string code next to its message.
 */
using WelviTor.Data;

namespace WelviTor.Providers;

/// <summary>Durable, non-secret audit facts for a completed public-history import.</summary>
public sealed record HistoryDownloadReceipt(
    int SchemaVersion,
    string Provider,
    string NormalizationVersion,
    string TimestampConvention,
    DateTimeOffset FetchedUtc,
    FmpHistoryRequest FmpRequest,
    NewsHistoryRequest NewsRequest,
    HistoryPageReceipt[] Pages,
    int SourceRows,
    int ImportedRows,
    int ExcludedRows,
    string Coverage,
    string CsvSha256,
    long CsvBytes);
/// <summary>
/// The receipt is required but the dataset may be null, so an import can report its audit facts
/// even when it yields no dataset.
/// </summary>
public sealed record HistoryDownloadResult(
    DatasetManifest? Dataset,
    HistoryDownloadReceipt Receipt)
{
    /// <summary>
    /// True only when Dataset is non-null.
    /// </summary>
    public bool HasData => Dataset is not null;
}

public sealed class HistoryDownloadException : Exception
{
    /// <summary>
    /// The code is stored apart from the message, so callers can branch on it without parsing
    /// message text.
    /// </summary>
    public HistoryDownloadException(string code, string message)
        : base(message) => Code = code;
    public string Code { get; }
}
