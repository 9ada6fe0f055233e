/*
 * Holds one indicator's latest and prior values over a bar series. Every read first runs the
 * supplied validate callback, and Close and IsReady are computed from Current by the functions
 * passed to the constructor.
 */
namespace WelviTor.Strategies;

/// <summary>A live indicator value over a bar series, with its previous value.</summary>
public sealed class BarIndicator<T>
{
    readonly Func<T, decimal> close;
    readonly Func<T, bool> ready;
    readonly Action validate;
    T current;
    T previous;

    internal BarIndicator(StrategyBarSeries bars, T initial, Func<T, decimal> close, Func<T, bool> ready, Action validate)
    {
        Bars = bars;
        current = initial;
        previous = initial;
        this.close = close;
        this.ready = ready;
        this.validate = validate;
    }

    public StrategyBarSeries Bars { get; }
    public T Current { get { validate(); return current; } }
    public T Previous { get { validate(); return previous; } }
    public decimal Close => close(Current);
    public bool IsReady => ready(Current);

    internal void Set(T value)
    {
        // The old current becomes previous, so after the first Set, Previous still equals the
        // initial value.
        previous = current;
        current = value;
    }
}
