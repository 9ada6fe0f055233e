using System;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;
using WelviTor.Engine;

namespace WelviTor.StrategyHost;

/// <summary>A JSON-serializable subset of the engine replay configuration.</summary>
/// <param name="Currency">Portfolio currency code.</param>
/// <param name="InitialCash">Initial portfolio cash.</param>
/// <param name="Instruments">Typed instrument definitions.</param>
/// <param name="CommissionPerFill">Fixed commission charged per fill.</param>
/// <param name="MarginModel">Margin model.</param>
/// <param name="LiquidityModel">Fill liquidity model.</param>
/// <param name="FxMaximumAgeTicks">Maximum cross-market quote age in ticks.</param>
public sealed record ReplayConfig(
    string Currency,
    decimal InitialCash,
    InstrumentConfig[] Instruments,
    decimal CommissionPerFill = 0m,
    MarginModel MarginModel = MarginModel.ResearchLedger,
    LiquidityModel LiquidityModel = LiquidityModel.Unbounded,
    long? FxMaximumAgeTicks = null)
{
    /// <summary>Optional market rules.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public MarketRulesConfiguration? MarketRules { get; init; }

    /// <summary>Strategy run mode.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public StrategyRunMode RunMode { get; init; }

    /// <summary>Captures every historical equity sample.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool CaptureEquityTrace { get; init; }

    /// <summary>Captures each portfolio fill.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool CaptureTradeHistory { get; init; }

    /// <summary>Allows market orders to fill from the current quote snapshot.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool CurrentQuoteMarketOrders { get; init; }

    /// <summary>Optional UTC start of the streaming replay window.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTimeOffset? WarmupBefore { get; init; }

    /// <summary>Exclusive UTC timestamp which streaming replay must not dispatch.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTimeOffset? ReplayThroughExclusive { get; init; }

    /// <summary>Converts this protocol value to an immutable engine configuration.</summary>
    public ReplayConfiguration ToEngine()
    {
        // A null instrument array is rejected before any conversion, so the engine never receives
        // a partial configuration.
        ArgumentNullException.ThrowIfNull(Instruments);
        // If an end is given, a start is also required, both must have a zero UTC offset, and the
        // start must be strictly earlier. For example, 09:00+00:00 to 09:00+00:00 is rejected, and
        // so is any +09:00 value. A start with no end is not checked here.
        if (ReplayThroughExclusive is { } exclusive
            && (exclusive.Offset != TimeSpan.Zero
                || WarmupBefore is not { } warmup
                || warmup.Offset != TimeSpan.Zero
                || warmup >= exclusive))
        {
            throw new ArgumentException("A streaming replay window requires increasing UTC start/end values.");
        }

        return new(
            Currency,
            InitialCash,
            Instruments.Select(instrument =>
            {
                // Select runs lazily, so a null entry throws only when the engine enumerates the
                // sequence, not when this line is reached.
                ArgumentNullException.ThrowIfNull(instrument);
                // Ages travel as 100-nanosecond ticks; for example, 50,000,000 ticks is 5 seconds.
                // A null tick count leaves the quote-age limit unset.
                var definition = new InstrumentDefinition(
                    instrument.Symbol,
                    instrument.Currency,
                    instrument.ExecutionFeedMode,
                    instrument.PriceTickSize,
                    instrument.QuantityStep,
                    instrument.ContractMultiplier,
                    instrument.Accounting,
                    instrument.PipSize,
                    instrument.ExchangeTimeZoneId,
                    instrument.JpxTickPeriods,
                    instrument.JpxRawPricesConfirmed)
                {
                    MarketOrderQuoteMaximumAge = instrument.MarketOrderQuoteMaximumAgeTicks is { } ticks
                        ? TimeSpan.FromTicks(ticks)
                        : null
                };
                return definition;
            }),
            CommissionPerFill,
            MarginModel,
            LiquidityModel,
            FxMaximumAgeTicks is { } maximumAgeTicks ? TimeSpan.FromTicks(maximumAgeTicks) : null,
            MarketRules,
            CaptureEquityTrace,
            CaptureTradeHistory,
            CurrentQuoteMarketOrders,
            WarmupBefore)
        {
            // RunMode is not a constructor parameter of the engine configuration, so it is copied
            // through the initializer.
            RunMode = RunMode
        };
    }

    /// <summary>Converts an immutable engine configuration to the strategy-host protocol.</summary>
    public static ReplayConfig FromEngine(ReplayConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        // This is the inverse of ToEngine. Every TimeSpan is turned back into its tick count, and
        // null stays null.
        return new(
            configuration.Currency,
            configuration.InitialCash,
            [.. configuration.Instruments.Select(instrument => new InstrumentConfig(
                instrument.Symbol,
                instrument.Currency,
                instrument.ExecutionFeedMode,
                instrument.PriceTickSize,
                instrument.QuantityStep,
                instrument.ContractMultiplier,
                instrument.Accounting,
                instrument.PipSize,
                instrument.ExchangeTimeZoneId)
            {
                JpxTickPeriods = instrument.JpxTickPeriods.Count == 0
                    ? null
                    : [.. instrument.JpxTickPeriods],
                MarketOrderQuoteMaximumAgeTicks = instrument.MarketOrderQuoteMaximumAge?.Ticks,
                JpxRawPricesConfirmed = instrument.JpxRawPricesConfirmed
            })],
            configuration.CommissionPerFill,
            configuration.MarginModel,
            configuration.LiquidityModel,
            configuration.FxMaximumAge?.Ticks)
        {
            // These values are not positional parameters of ReplayConfig, so they are restored as
            // init properties after construction.
            RunMode = configuration.RunMode,
            MarketRules = configuration.MarketRules,
            CaptureEquityTrace = configuration.CaptureEquityTrace,
            CaptureTradeHistory = configuration.CaptureTradeHistory,
            CurrentQuoteMarketOrders = configuration.CurrentQuoteMarketOrders,
            WarmupBefore = configuration.WarmupBefore
        };
    }
}

/// <summary>A streaming replay input file identifier and byte SHA-256 content hash.</summary>
public sealed record StreamFile(string Id, string Path, string Sha256)
{
    /// <summary>Imported replay evidence, omitted from JSON when absent.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ReplayDataEvidence? ImportedEvidence { get; init; }
}

/// <summary>Stable evidence for a replay stream independent of its storage container.</summary>
/// <param name="LogicalSha256">Lowercase hexadecimal SHA-256 of the canonical logical byte stream.</param>
/// <param name="LogicalBytes">Canonical logical byte length.</param>
/// <param name="StoredBytes">Persisted byte length.</param>
/// <param name="Events">Decoded market collection event count.</param>
public sealed record ReplayDataEvidence(
    string LogicalSha256, long LogicalBytes, long StoredBytes, long Events)
{
    /// <summary>Rejects negative dimensions and malformed logical identities.</summary>
    public void Validate()
    {
        // Requires exactly 64 lowercase hexadecimal characters, which are the 32 bytes of a
        // SHA-256 digest. Uppercase digits or a null value are rejected. Zero lengths and zero
        // events are accepted; only negative values fail.
        if (LogicalSha256 is not { Length: 64 }
            || LogicalSha256.Any(c => !char.IsAsciiHexDigitLower(c))
            || LogicalBytes < 0 || StoredBytes < 0 || Events < 0)
        {
            throw new InvalidDataException("Invalid imported replay evidence.");
        }
    }
}
