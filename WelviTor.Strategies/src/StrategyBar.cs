using WelviTor.Engine;

namespace WelviTor.Strategies;

/// <summary>A completed bar for one symbol, timeframe and price source.</summary>
public sealed record StrategyBar(
    string Symbol,
    TimeSpan Timeframe,
    BarPriceSource Source,
    DateTimeOffset OpenTime,
    DateTimeOffset EndTime,
    DateTimeOffset ObservedTime,
    decimal Open,
    decimal High,
    decimal Low,
    decimal Close,
    decimal Volume
);
