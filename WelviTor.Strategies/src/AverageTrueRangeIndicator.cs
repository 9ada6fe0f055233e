/*
 * Wraps an externally supplied update function that turns each completed bar's high, low and close
 * into a new AverageTrueRange snapshot, and exposes that snapshot's fields through the base
 * indicator.
 */
using WelviTor.Engine;

namespace WelviTor.Strategies;

/// <summary>True-range ATR indicator.</summary>
public sealed class AverageTrueRangeIndicator : ReusableIndicator<AverageTrueRange>
{
    private readonly Func<decimal, decimal, decimal, AverageTrueRange> update;

    internal AverageTrueRangeIndicator(
        AverageTrueRange initial,
        Action validate,
        Func<decimal, decimal, decimal, AverageTrueRange> update) : base(initial, validate) => this.update = update;

    /// <summary>Apply a completed bar.</summary>
    public void Update(decimal high, decimal low, decimal close)
    {
        // Validation runs first, so if the check throws, the update function is never called and
        // the current snapshot stays unchanged.
        Validate();
        SetCurrent(update(high, low, close));
    }

    public override decimal Close => Current.Close;
    public override bool IsReady => Current.IsReady;
    public int Period => Current.Period;
    public int Count => Current.Count;
}
