/*
 * Records for a J-Quants daily price download: the request, a receipt per fetched page, a receipt
 * for the whole download, and a result pairing an optional dataset with that receipt.
 */
using System.Security.Cryptography;
using System.Text.Json;
using WelviTor.Data;

namespace WelviTor.Providers;

/// <summary>
/// Omitted tick size and quantity step default to 0.01 and 1.
/// </summary>
public sealed record JQuantsDailyRequest(string Code, DateOnly From, DateOnly Through, PriceBasis PriceBasis, bool AcceptDailySessionConvention, bool ConfirmLicensedUse, decimal PriceTickSize = .01m, decimal QuantityStep = 1m);
public sealed record JQuantsPageReceipt(int Number, string EntryName, string RequestUri, string Sha256, long Bytes, int Rows);

public sealed record JQuantsDownloadReceipt(int SchemaVersion, string Provider, string NormalizationVersion, string SessionConvention, DateTimeOffset FetchedUtc, JQuantsDailyRequest Request, JQuantsPageReceipt[] Pages, int SourceRows, int ImportedRows, DateOnly[] SkippedDates, string CsvSha256, long CsvBytes);
/// <summary>
/// HasData is false when no dataset was produced, yet a receipt is still returned.
/// </summary>
public sealed record JQuantsDownloadResult(DatasetManifest? Dataset, JQuantsDownloadReceipt Receipt) { public bool HasData => Dataset is not null; }
/// <summary>
/// Code carries a caller-supplied identifier kept apart from the message text.
/// </summary>
public sealed class JQuantsDownloadException : Exception { public JQuantsDownloadException(string code, string message) : base(message) { Code = code; } public string Code { get; } }
