/*
 * Builds the immutable inputs for a deterministic replay. Each InstrumentDefinition checks its own
 * contract when it is constructed, and the dated JPX tick rules also constrain its currency,
 * accounting, multiplier, feed, time zone and lot step. ReplayConfiguration then takes the
 * finished instruments and rejects settings that do not fit together, such as a foreign currency
 * with no FX age limit or EventVolume with BarOpen. It indexes the instruments by symbol, freezes
 * the market rules and builds SessionRules only when a calendar is supplied; GetInstrument and
 * ResolveDayExpiry read that state afterwards.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Collections.Frozen;
using System.Text.Json.Serialization;

namespace WelviTor.Engine;

/// <summary>
/// Immutable per-instrument execution, valuation and pricing contract.
/// </summary>
public sealed record InstrumentDefinition
{
    /// <summary>
    /// Holds the validated tick periods behind a read-only wrapper; the public JpxTickPeriods
    /// property returns it as is.
    /// </summary>
    private readonly IReadOnlyList<JpxTickPeriod> jpxTickPeriods;

    public InstrumentDefinition(
        string symbol,
        string currency,
        ExecutionFeedMode executionFeedMode,
        decimal? priceTickSize = null,
        decimal? quantityStep = null,
        decimal contractMultiplier = 1m,
        InstrumentAccounting accounting = InstrumentAccounting.CashEquity,
        decimal? pipSize = null,
        string? exchangeTimeZoneId = null,
        IEnumerable<JpxTickPeriod>? jpxTickPeriods = null,
        bool jpxRawPricesConfirmed = false)
    {
        Validation.Symbol(symbol);
        Validation.Currency(currency);
        // Enum.IsDefined also rejects integers cast to the enum that match no named member.
        if (!Enum.IsDefined(executionFeedMode)) throw new ArgumentOutOfRangeException(nameof(executionFeedMode));
        // Optional values are checked only when supplied; null leaves that rule unset rather than
        // replacing it with a default.
        if (priceTickSize is not null) Validation.Price(priceTickSize.Value, nameof(priceTickSize));
        if (quantityStep is not null) Validation.Price(quantityStep.Value, nameof(quantityStep));
        Validation.Price(contractMultiplier, nameof(contractMultiplier));
        if (!Enum.IsDefined(accounting)) throw new ArgumentOutOfRangeException(nameof(accounting));
        (Symbol, Currency, ExecutionFeedMode) = (symbol, currency, executionFeedMode);
        (PriceTickSize, QuantityStep) = (priceTickSize, quantityStep);
        (ContractMultiplier, Accounting) = (contractMultiplier, accounting);
        if (pipSize is not null) Validation.Price(pipSize.Value, nameof(pipSize));
        PipSize = pipSize;
        // ExchangeTimeZoneId is assigned before the JPX check below, so that check compares the
        // normalized id, not the raw argument.
        ExchangeTimeZoneId = exchangeTimeZoneId is null ? null : ExchangeTimeZones.Normalize(exchangeTimeZoneId);
        var ticks = JpxTickSchedules.Validate(jpxTickPeriods);
        // When any dated tick period exists, every listed condition must hold: for example, a USD
        // instrument or a JpxAuction feed with tick periods throws here.
        if (ticks.Length > 0 &&
            (currency != "JPY" || accounting != InstrumentAccounting.CashEquity || contractMultiplier != 1m ||
             executionFeedMode == ExecutionFeedMode.JpxAuction || ExchangeTimeZoneId != "Asia/Tokyo"))
        {
            throw new ArgumentException("Dated JPX ticks require JPY cash-equity replay with Asia/Tokyo exchange time.");
        }
        // The lot step must be a multiple of 100 shares: 100 and 200 pass, 150 fails because 150 %
        // 100 = 50, and a null step fails whenever tick periods exist.
        if (ticks.Length > 0 && (quantityStep is null || quantityStep.Value % 100m != 0m))
        {
            throw new ArgumentException("Dated ordinary-share JPX rules require a quantity step in whole 100-share trading units.");
        }
        this.jpxTickPeriods = Array.AsReadOnly(ticks);
        JpxRawPricesConfirmed = jpxRawPricesConfirmed;
    }

    /// <summary>
    /// Backing field for the init-only property below; it stays null unless an object initializer
    /// assigns it.
    /// </summary>
    private TimeSpan? marketOrderQuoteMaximumAge;
    /// <summary>
    /// Opt-in trade-replay control describing the only situation in which a market order may execute against quotes.
    /// A null value preserves strict Trade-feed execution.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public TimeSpan? MarketOrderQuoteMaximumAge
    {
        get => marketOrderQuoteMaximumAge;
        init
        {
            // Init accessors run after the constructor, so ExecutionFeedMode is already set here.
            // Null is always accepted, while TimeSpan.Zero, or 5 seconds on a BarOpen instrument,
            // throws.
            if (value is { } age && (age <= TimeSpan.Zero || ExecutionFeedMode != ExecutionFeedMode.Trade))
            {
                throw new ArgumentException("Mixed market-order quotes require Trade execution and a positive quote maximum age.");
            }
            marketOrderQuoteMaximumAge = value;
        }
    }

    /// <summary>Only explicitly dated effective session-specific tick tables. Empty preserves flat runs.</summary>
    public IReadOnlyList<JpxTickPeriod> JpxTickPeriods => jpxTickPeriods;
    /// <summary>Required authority that uploaded historical Trade/BBO prices are the exact raw JPX basis.</summary>
    public bool JpxRawPricesConfirmed { get; }
    public string Symbol { get; }
    public string Currency { get; }
    public ExecutionFeedMode ExecutionFeedMode { get; }
    /// <summary>No implicit tick, lot or mark adjustment.</summary>
    public decimal? PriceTickSize { get; }
    public decimal? QuantityStep { get; }
    public decimal ContractMultiplier { get; }
    public InstrumentAccounting Accounting { get; }
    /// <summary>
    /// With WhenWritingNull, JSON output leaves out null pip sizes and time zones instead of
    /// writing them as null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public decimal? PipSize { get; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ExchangeTimeZoneId { get; }
}

/// <summary>
/// Immutable execution assumptions for one deterministic replay. Currency is the ledger currency; every instrument has its
/// own explicit execution feed and contract accounting so missing market data remains a signal rejection, not fake liquidity.
/// </summary>
public sealed class ReplayConfiguration
{
    /// <summary>
    /// Ordinal lookup table, so "abc" and "ABC" are different symbols.
    /// </summary>
    private readonly IReadOnlyDictionary<string, InstrumentDefinition> _bySymbol;
    /// <summary>
    /// Validated only when an initializer assigns RunMode; otherwise the field keeps the enum's
    /// default value.
    /// </summary>
    private StrategyRunMode runMode;

    public StrategyRunMode RunMode
    {
        get => runMode;
        // Only the three offline modes are accepted; any other value throws while the object is
        // being initialized.
        init => runMode = value is StrategyRunMode.Backtest or StrategyRunMode.Optimize or StrategyRunMode.Research
            ? value
            : throw new ArgumentOutOfRangeException(nameof(value), "Replay requires Backtest, Optimize or Research mode.");
    }

    public ReplayConfiguration(
        string currency,
        decimal initialCash,
        IEnumerable<InstrumentDefinition> instruments,
        decimal commissionPerFill = 0m,
        MarginModel marginModel = MarginModel.ResearchLedger,
        LiquidityModel liquidityModel = LiquidityModel.Unbounded,
        TimeSpan? fxMaximumAge = null,
        MarketRulesConfiguration? marketRules = null,
        bool captureEquityTrace = false,
        bool captureTradeHistory = false,
        bool currentQuoteMarketOrders = false,
        DateTimeOffset? warmupBefore = null)
    {
        Validation.Currency(currency);
        // Zero cash and zero commission are allowed; only negative values throw.
        ArgumentOutOfRangeException.ThrowIfNegative(initialCash);
        ArgumentOutOfRangeException.ThrowIfNegative(commissionPerFill);

        ArgumentNullException.ThrowIfNull(instruments);
        // Gross, undeclared-policy and unbounded-leverage requests never enter execution accounting.
        if (marginModel is not (MarginModel.ResearchLedger or MarginModel.ExplicitGross))
        {
            throw new NotSupportedException(
                $"Margin model '{marginModel}' is not implemented. Supply original ExplicitGross assumptions or use ResearchLedger.");
        }
        if (!Enum.IsDefined(liquidityModel)) throw new ArgumentOutOfRangeException(nameof(liquidityModel));
        // Null means no FX age budget was given; a zero or negative budget is rejected rather than
        // read as "no limit".
        if (fxMaximumAge is { } requestedFxAge && requestedFxAge <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(fxMaximumAge), "FX maximum age must be strictly positive.");
        // Only offset zero is accepted: 09:00+09:00 throws even though it is the same instant as
        // 00:00Z.
        if (warmupBefore is { } boundary && boundary.Offset != TimeSpan.Zero)
            throw new ArgumentException("The indicator warm-up boundary must be UTC.", nameof(warmupBefore));

        var bySymbol = new Dictionary<string, InstrumentDefinition>(StringComparer.Ordinal);
        // Each instrument is checked against the account-level settings, because several rules
        // depend on pairs such as ledger currency with FX age, and liquidity model with feed mode.
        foreach (var instrument in instruments)
        {
            ArgumentNullException.ThrowIfNull(instrument);
            // Every instrument must either share the ledger currency or supply an explicit finite FX-age budget here.
            // Leaving the budget unspecified is not treated as authority to use rates from arbitrarily long ago.
            if (!string.Equals(currency, instrument.Currency, StringComparison.Ordinal) && fxMaximumAge is null)
            {
                throw new NotSupportedException(
                    $"Instrument '{instrument.Symbol}' uses {instrument.Currency}, but the account uses {currency}. "
                    + $"Set Account currency to {instrument.Currency} to report this backtest in the data currency, or include historical "
                    + $"{instrument.Currency}→{currency} FX-rate data and set Oldest allowed FX rate in seconds "
                    + "(86400 = 24 hours). The age setting limits reuse of a past rate; it does not supply an exchange rate.");
            }
            if (liquidityModel == LiquidityModel.EventVolume && instrument.ExecutionFeedMode == ExecutionFeedMode.BarOpen)
            {
                throw new NotSupportedException(
                    "EventVolume cannot execute at BarOpen because final bar volume is not yet observable.");
            }
            // TryAdd returns false when the symbol is already present, so the second definition
            // with the same ordinal symbol throws instead of replacing the first.
            if (!bySymbol.TryAdd(instrument.Symbol, instrument))
                throw new ArgumentException("Duplicate instrument '" + instrument.Symbol + "'.", nameof(instruments));
        }
        // Checked after the loop, so an empty sequence is rejected even though it passes every
        // per-instrument check.
        if (bySymbol.Count == 0) throw new ArgumentException("At least one instrument must be explicitly configured.", nameof(instruments));

        // Freeze supplied exchange-calendar rules so later setting changes cannot alter a loaded run.
        MarketRules = marketRules?.Snapshot(bySymbol.Values, currency);
        // Both or neither: ExplicitGross without a Margin policy throws, and so does
        // ResearchLedger with one.
        if ((marginModel == MarginModel.ExplicitGross) != (MarketRules?.Margin is not null))
            throw new ArgumentException("ExplicitGross margin and an explicit gross margin policy must be supplied together.");
        // Sessions stays null when there are no rules or no calendar; ResolveDayExpiry then
        // returns the requested expiry unchanged.
        if (MarketRules?.Calendar is { } marketCalendar) Sessions = new(marketCalendar);

        Currency = currency;
        CaptureEquityTrace = captureEquityTrace;
        CaptureTradeHistory = captureTradeHistory;
        CurrentQuoteMarketOrders = currentQuoteMarketOrders;
        WarmupBefore = warmupBefore;
        InitialCash = initialCash;
        CommissionPerFill = commissionPerFill;
        MarginModel = marginModel;
        LiquidityModel = liquidityModel;
        FxMaximumAge = fxMaximumAge;
        // Wraps the local dictionary, which nothing else references after the constructor returns.
        _bySymbol = new ReadOnlyDictionary<string, InstrumentDefinition>(bySymbol);
        // Sorted with ordinal comparison, so Instruments has the same order whatever order the
        // caller supplied.
        Instruments = Array.AsReadOnly(bySymbol.Values.OrderBy(i => i.Symbol, StringComparer.Ordinal).ToArray());
    }

    public string Currency { get; }
    public decimal InitialCash { get; }
    public bool CaptureEquityTrace { get; }
    public bool CaptureTradeHistory { get; }
    public bool CurrentQuoteMarketOrders { get; }
    /// <summary>UTC indicator warm-up boundary; null preserves a complete replay.</summary>
    public DateTimeOffset? WarmupBefore { get; }
    public decimal CommissionPerFill { get; }
    public MarginModel MarginModel { get; }
    public LiquidityModel LiquidityModel { get; }
    public TimeSpan? FxMaximumAge { get; }
    public MarketRulesConfiguration? MarketRules { get; }
    internal SessionRules? Sessions { get; }
    public IReadOnlyList<InstrumentDefinition> Instruments { get; }

    /// <summary>Broker-normalize a finite expiry to the symbol's configured exchange close.</summary>
    /// <remarks>
    /// Without SessionRules this method returns the supplied expiry unchanged.
    /// </remarks>
    public DateTimeOffset? ResolveDayExpiry(string symbol, DateTimeOffset? currentTimestamp, DateTimeOffset? requestedExpiry)
    {
        GetInstrument(symbol); // Always reject unknown instruments before returning the no-calendar pass-through.
        // With a calendar, the session rules receive the symbol, the current timestamp and the
        // request, and their result is returned as is.
        return Sessions is null ? requestedExpiry : Sessions.ResolveExpiry(symbol, currentTimestamp, requestedExpiry);
    }

    internal InstrumentDefinition GetInstrument(string symbol)
    {
        // The symbol format is validated before lookup, so a malformed symbol fails in validation
        // rather than with the "not configured" error.
        Validation.Symbol(symbol);
        if (!_bySymbol.TryGetValue(symbol, out var instrument))
            throw new ArgumentException("Instrument '" + symbol + "' is not configured.", nameof(symbol));
        return instrument;
    }
}

/// <summary>Thrown when pending quantity is required but the broker did not expose filled quantity.</summary>
public sealed class PendingOrderAccountingUnavailableException : InvalidOperationException
{
    /// <summary>
    /// Parameterless, with a fixed message that points callers to HasFilledQuantity and
    /// FilledQuantityOrNull.
    /// </summary>
    public PendingOrderAccountingUnavailableException() : base(
        "The broker does not expose this order's filled quantity. Check HasFilledQuantity or use " +
        "FilledQuantityOrNull before calculating filled or remaining quantities.")
    {
    }
}
