namespace WelviTor.Engine;

/// <summary>Event consumer. It may read history and submit orders, but does not mutate engine state directly.</summary>
public interface IReplayStrategy
{
    /// <summary>Called before the first event.</summary>
    void OnStart(ReplayContext context) { }

    /// <summary>Processes exactly one event.</summary>
    void OnEvent(ReplayContext context, MarketEvent marketEvent);

    /// <summary>Called after the final processed event.</summary>
    void OnFinish(ReplayContext context) { }
}
