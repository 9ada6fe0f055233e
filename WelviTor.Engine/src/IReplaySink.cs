namespace WelviTor.Engine;

/// <summary>Observer notified after engine state updates for one event. It must not call back into the running replay.</summary>
public interface IReplaySink
{
    /// <summary>Observes a raw input event consumed only for warmup before the first tradable event.</summary>
    /// <param name="marketEvent">Original, unchanged event.</param>
    /// <param name="warmupOrdinal">Zero-based warmup ordinal.</param>
    void OnWarmup(MarketEvent marketEvent, long warmupOrdinal) { }

    /// <summary>Observes a processed raw event.</summary>
    /// <param name="marketEvent">Original, unchanged event.</param>
    /// <param name="eventOrdinal">Caller-supplied monotonic ordinal.</param>
    void OnEvent(MarketEvent marketEvent, long eventOrdinal) { }

    /// <summary>Observes a fill produced by this event.</summary>
    void OnFill(ExecutionFill fill) { }

    /// <summary>Observes order state changes produced by this event.</summary>
    void OnOrderUpdate(OrderUpdate update) { }
}
