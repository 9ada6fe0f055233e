/*
 * Declares which market data kinds a strategy class allows and requires and which parameter names
 * its symbol, plus a request for a count of history bars.
 */
using WelviTor.Engine;

namespace WelviTor.Strategies;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
public sealed class SingleSymbolDataAttribute(
    MarketDataKinds allowed,
    MarketDataKinds required,
    string symbolParameter
) : Attribute
{
    public MarketDataKinds Allowed { get; } = allowed;
    public MarketDataKinds Required { get; } = required;
    public string SymbolParameter { get; } = symbolParameter;
}

public sealed record IndicatorHistoryRequest(
    string Symbol,
    TimeSpan Timeframe,
    BarPriceSource Source,
    int Count
);
