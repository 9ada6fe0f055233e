namespace WelviTor.Engine;

/// <summary>
/// An executed transaction.  There is intentionally no side, order type, or
/// status: an observation of a trade need not originate with an order.
/// </summary>
/// <remarks>
/// Volume is validated non-negative when supplied.  An absent volume reads as
/// zero, because a zero-volume and absent-volume observation are not the same
/// claim, HasVolume records that distinction instead of conflating it with
/// Volume == 0.
/// </remarks>
public sealed record Trade : MarketEvent
{
    public Trade(
        DateTimeOffset timestamp,
        string symbol,
        long sequence,
        decimal price,
        decimal? volume = null) : base(timestamp, symbol, sequence)
    {
        if (volume.HasValue)
            ArgumentOutOfRangeException.ThrowIfNegative(volume.Value, nameof(volume));

        Price = price;
        // An absent volume reads as zero here, so check HasVolume before treating zero as an
        // observed volume.
        Volume = volume.GetValueOrDefault();
        HasVolume = volume.HasValue;
    }

    public decimal Price { get; }
    public decimal Volume { get; }
    public bool HasVolume { get; }
}

/// <summary>
/// A top-of-book bid/ask observation.  A quote is a two-sided claim and never
/// pretends to be a transaction price.
/// </summary>
public sealed record Quote : MarketEvent
{
    public Quote(
        DateTimeOffset timestamp,
        string symbol,
        long sequence,
        decimal bid,
        decimal ask,
        decimal? bidSize = null,
        decimal? askSize = null) : base(timestamp, symbol, sequence)
    {
        // Equal bid and ask are accepted; only a crossed quote is rejected.
        if (bid > ask)
            throw new ArgumentException("A quote bid cannot exceed its ask.", nameof(bid));

        // A missing size is treated as zero for this check, so null sizes pass and stay null in
        // BidSize and AskSize.
        ArgumentOutOfRangeException.ThrowIfNegative(bidSize ?? 0m, nameof(bidSize));
        ArgumentOutOfRangeException.ThrowIfNegative(askSize ?? 0m, nameof(askSize));

        Bid = bid;
        Ask = ask;
        BidSize = bidSize;
        AskSize = askSize;
    }

    /// <summary>
    /// Non-authoritative receiver clock.  When the adapter supplies the
    /// provider's own epoch timestamps, <see cref="MarketEvent.Timestamp"/>
    /// carries that provider event time for live observations.
    /// </summary>
    public DateTimeOffset? ReceivedUtc { get; init; }
    public DateTimeOffset? ProviderEventUtc { get; init; }
    public DateTimeOffset? ProviderReceivedUtc { get; init; }
    public DateTimeOffset? ProviderSentUtc { get; init; }
    public decimal Bid { get; }
    public decimal Ask { get; }
    public decimal? BidSize { get; }
    public decimal? AskSize { get; }
    /// <summary>
    /// Computed as bid plus half the spread; for bid 10.00 and ask 10.05 the midpoint is 10.025.
    /// </summary>
    public decimal Midpoint => Bid + ((Ask - Bid) / 2m);
}

/// <summary>A bar's opening reference.  It is deliberately not a close.</summary>
public sealed record BarOpen : MarketEvent
{
    public BarOpen(
        DateTimeOffset timestamp,
        string symbol,
        long sequence,
        decimal open) : base(timestamp, symbol, sequence)
    {
        Open = open;
    }

    public decimal Open { get; }
}

/// <summary>A completed bar.</summary>
public sealed record BarClose : MarketEvent
{
    public BarClose(
        DateTimeOffset timestamp,
        string symbol,
        long sequence,
        decimal open,
        decimal high,
        decimal low,
        decimal close,
        decimal volume) : base(timestamp, symbol, sequence)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(volume, nameof(volume));
        // Checking low against high first rejects an inverted range even when open and close both
        // equal one bound.
        if (low > high || open < low || open > high || close < low || close > high)
            throw new ArgumentException("Bar prices must satisfy low <= open/close <= high.");

        Open = open;
        High = high;
        Low = low;
        Close = close;
        Volume = volume;
    }

    public decimal Open { get; }
    public decimal High { get; }
    public decimal Low { get; }
    public decimal Close { get; }
    public decimal Volume { get; }
}

/// <summary>An exchange-rate observation for one currency pair.</summary>
public sealed record FxRate : MarketEvent
{
    public FxRate(
        DateTimeOffset timestamp,
        string currency,
        long sequence,
        string baseCurrency,
        decimal rate) : base(timestamp, currency, sequence)
    {
        // The foreign currency doubles as the symbol, so it must pass the three-letter uppercase
        // rule as well as the base validation.
        Validation.Currency(currency);
        Validation.Currency(baseCurrency);
        // Ordinal comparison suffices because both codes are already restricted to uppercase A to
        // Z.
        if (string.Equals(currency, baseCurrency, StringComparison.Ordinal))
            throw new ArgumentException(
                "An FX observation must have differing foreign and base currencies.",
                nameof(baseCurrency));
        // Unlike trade, quote and bar prices, an FX rate must be strictly positive; zero is
        // rejected.
        Validation.Price(rate, nameof(rate));
        BaseCurrency = baseCurrency;
        Rate = rate;
    }

    public string Currency => Symbol;
    public string BaseCurrency { get; }
    public decimal Rate { get; }
}

public sealed record FuturesSettlement : MarketEvent
{
    public FuturesSettlement(
        DateTimeOffset timestamp,
        string symbol,
        long sequence,
        decimal price) : base(timestamp, symbol, sequence)
    {
        Price = price;
    }

    public decimal Price { get; }
}

internal static class Validation
{
    internal static void Symbol(string symbol)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(symbol);
        // A symbol with surrounding whitespace is refused rather than trimmed, so "ABC " and "ABC"
        // can never become separate dictionary keys by accident.
        if (!string.Equals(symbol, symbol.Trim(), StringComparison.Ordinal))
            throw new ArgumentException(
                "A symbol cannot have leading or trailing whitespace.",
                nameof(symbol));
    }

    internal static void Currency(string currency)
    {
        ArgumentNullException.ThrowIfNull(currency);
        // Only ASCII uppercase letters pass; lowercase or accented letters are rejected, and there
        // is no lookup against a list of real codes.
        if (currency.Length != 3 || currency.Any(c => c is < 'A' or > 'Z'))
            throw new ArgumentException(
                "Currency must be an explicit three-letter uppercase code, for example USD.",
                nameof(currency));
    }

    internal static void Price(decimal value, string parameterName)
    {
        if (value <= 0m)
            throw new ArgumentOutOfRangeException(parameterName, value,
                "Prices must be strictly positive.");
    }
}
