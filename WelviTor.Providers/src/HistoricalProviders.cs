/*
 * Immutable records carry a symbol and a From–Through date range for historical fetches, and
 * another record logs each fetched page.
 */
using WelviTor.Data;

namespace WelviTor.Providers;

/// <summary>
/// Unless passed, both consent flags stay false, prices default to split-adjusted with a 0.01 tick,
/// and financials default to quarterly in USD.
/// </summary>
public sealed record FmpHistoryRequest(
    string Symbol,
    DateOnly From,
    DateOnly Through,
    FmpHistoryKind Kind,
    PriceBasis PriceBasis = PriceBasis.SplitAdjusted,
    string FinancialPeriod = "quarter",
    HistoryAvailabilityMode Availability = HistoryAvailabilityMode.SnapshotFetchedUtc,
    bool ConfirmLicensedUse = false,
    bool AcceptResearchConventions = false,
    decimal PriceTickSize = 0.01m,
    decimal QuantityStep = 1m,
    string Currency = "USD");

/// <summary>
/// Keeps the same availability, consent, tick, step and currency defaults, and adds a keyword and a
/// language.
/// </summary>
public sealed record NewsHistoryRequest(
    string Symbol,
    string Keyword,
    DateOnly From,
    DateOnly Through,
    string Language = "eng",
    HistoryAvailabilityMode Availability = HistoryAvailabilityMode.SnapshotFetchedUtc,
    bool ConfirmLicensedUse = false,
    bool AcceptResearchConventions = false,
    decimal PriceTickSize = 0.01m,
    decimal QuantityStep = 1m,
    string Currency = "USD");

/// <summary>
/// Record equality compares all eight fields, Sha256 and Rows included.
/// </summary>
public sealed record HistoryPageReceipt(
    int Number,
    string EntryName,
    string Method,
    string RequestUri,
    string RequestJson,
    string Sha256,
    long Bytes,
    int Rows);
