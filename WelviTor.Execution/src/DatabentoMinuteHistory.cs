using WelviTor.StrategyHost;

namespace WelviTor.Execution;

/// <summary>Minute bars for one symbol over a bounded historical window.</summary>
public sealed record DatabentoMinuteHistory(
    string Dataset,
    string ProviderSymbol,
    string Symbol,
    BrokerHistoricalBar[] Bars,
    DateTimeOffset StartUtc,
    DateTimeOffset EndUtc);
