using WelviTor.Engine;

namespace WelviTor.Strategies;

/// <summary>History requests supported by one strategy or model.</summary>
public interface IBarHistoryStrategy
{
    /// <summary>The history requests to be served.</summary>
    IReadOnlyList<IndicatorHistoryRequest> HistoryRequests { get; }

    /// <summary>Seed state from the bars supplied for the request.</summary>
    /// <returns>How many of those bars were actually used.</returns>
    int SeedHistory(IndicatorHistoryRequest request, IReadOnlyList<StrategyBar> bars);
}
