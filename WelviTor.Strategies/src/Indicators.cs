/*
 * Keeps indicator readings as immutable snapshot structs and wraps several of them in classes
 * whose snapshot is replaced on each input value. Each wrapper is built internally with a starting
 * snapshot, a validate action and an update function. Update runs validate, then stores whatever
 * snapshot the update function returns for the value. Reading Current, and so every wrapper
 * property, runs validate again first. Readiness is worked out from the period and count fields
 * inside each snapshot.
 */
using System;

namespace WelviTor.Strategies
{
    /// <summary>
    /// The constructor is internal, so outside this assembly only the default value can be made,
    /// and its Period of 0 is never ready.
    /// </summary>
    public readonly record struct SimpleMovingAverage
    {
        internal SimpleMovingAverage(int period, int count, decimal close)
        {
            Period = period;
            Count = count;
            Close = close;
        }

        public int Period { get; }

        public int Count { get; }

        public decimal Close { get; }

        /// <summary>
        /// Ready only when Count equals Period exactly: with Period 5, Count 5 gives true and Count
        /// 4 gives false. A Period of 0 or less is never ready.
        /// </summary>
        public bool IsReady => Period > 0 && Count == Period;
    }

    public readonly record struct ExponentialMovingAverage(int Period, int Count, decimal Close)
    {
        public bool IsReady => Period > 0 && Count == Period;
    }

    public readonly record struct RelativeStrengthIndex(int Period, int Count, decimal Close)
    {
        public bool IsReady => Period > 0 && Count == Period;
    }

    public readonly record struct BollingerBands(int Period, int Count, decimal Deviations, decimal Close, decimal Upper, decimal Lower)
    {
        /// <summary>
        /// The middle band is not stored on its own; it reads Close.
        /// </summary>
        public decimal Middle => Close;

        public bool IsReady => Period > 0 && Count == Period;
    }

    public readonly record struct MovingAverageConvergenceDivergence(int FastPeriod, int SlowPeriod, int SignalPeriod, int Count, decimal Close, decimal Signal, decimal Histogram)
    {
        /// <summary>
        /// The MACD line is the stored Close under another name.
        /// </summary>
        public decimal Line => Close;

        /// <summary>
        /// Ready when Count equals SlowPeriod + SignalPeriod - 1. For example, SlowPeriod 26 and
        /// SignalPeriod 9 need Count 34. FastPeriod plays no part in the check.
        /// </summary>
        public bool IsReady => SlowPeriod > 0 && SignalPeriod > 0 && Count == SlowPeriod + SignalPeriod - 1;
    }

    public readonly record struct AverageTrueRange(int Period, int Count, decimal Close)
    {
        public bool IsReady => Period > 0 && Count == Period;
    }

    /// <summary>
    /// Holds one snapshot and swaps it whole. Subclasses never change fields inside it.
    /// </summary>
    public abstract class ReusableIndicator<TValue>
    {
        /// <summary>
        /// Runs before every read of Current and before every Update. If it throws, nothing is
        /// returned and the snapshot stays as it was.
        /// </summary>
        private readonly Action validate;
        private TValue current;

        internal ReusableIndicator(TValue initial, Action validate)
        {
            current = initial;
            this.validate = validate;
        }

        public TValue Current
        {
            get
            {
                // Validation comes before the read, so any property built on Current can throw as
                // well.
                validate();
                return current;
            }
        }

        public abstract decimal Close { get; }

        public abstract bool IsReady { get; }

        protected void SetCurrent(TValue value) => current = value;

        protected void Validate() => validate();
    }

    public sealed class SimpleMovingAverageIndicator : ReusableIndicator<SimpleMovingAverage>
    {
        /// <summary>
        /// The class keeps no history of inputs. The next snapshot comes entirely from this
        /// function, given one input value.
        /// </summary>
        private readonly Func<decimal, SimpleMovingAverage> update;

        internal SimpleMovingAverageIndicator(SimpleMovingAverage initial, Action validate, Func<decimal, SimpleMovingAverage> update) : base(initial, validate) => this.update = update;

        public void Update(decimal value)
        {
            // Validating first means a failed check skips the update function and leaves the
            // previous snapshot in place.
            Validate();
            SetCurrent(update(value));
        }

        /// <summary>
        /// Each property reads Current separately, so validate runs once per property access.
        /// </summary>
        public override decimal Close => Current.Close;

        public override bool IsReady => Current.IsReady;

        public int Period => Current.Period;

        public int Count => Current.Count;
    }

    public sealed class ExponentialMovingAverageIndicator : ReusableIndicator<ExponentialMovingAverage>
    {
        private readonly Func<decimal, ExponentialMovingAverage> update;

        internal ExponentialMovingAverageIndicator(ExponentialMovingAverage initial, Action validate, Func<decimal, ExponentialMovingAverage> update) : base(initial, validate) => this.update = update;

        public void Update(decimal value)
        {
            Validate();
            SetCurrent(update(value));
        }

        public override decimal Close => Current.Close;

        public override bool IsReady => Current.IsReady;

        public int Period => Current.Period;

        public int Count => Current.Count;
    }

    public sealed class RelativeStrengthIndexIndicator : ReusableIndicator<RelativeStrengthIndex>
    {
        private readonly Func<decimal, RelativeStrengthIndex> update;

        internal RelativeStrengthIndexIndicator(RelativeStrengthIndex initial, Action validate, Func<decimal, RelativeStrengthIndex> update) : base(initial, validate) => this.update = update;

        public void Update(decimal value)
        {
            Validate();
            SetCurrent(update(value));
        }

        public override decimal Close => Current.Close;

        public override bool IsReady => Current.IsReady;

        public int Period => Current.Period;

        public int Count => Current.Count;
    }

    public sealed class BollingerBandsIndicator : ReusableIndicator<BollingerBands>
    {
        private readonly Func<decimal, BollingerBands> update;

        /// <summary>
        /// Upper, Lower and Deviations are taken as the update function produced them. None of them
        /// is computed in this class.
        /// </summary>
        internal BollingerBandsIndicator(BollingerBands initial, Action validate, Func<decimal, BollingerBands> update) : base(initial, validate) => this.update = update;

        public void Update(decimal value)
        {
            Validate();
            SetCurrent(update(value));
        }

        public override decimal Close => Current.Close;

        public override bool IsReady => Current.IsReady;

        /// <summary>
        /// Period and Count come from the latest snapshot and follow its IsReady rule.
        /// </summary>
        public int Period => Current.Period;

        public int Count => Current.Count;

        public decimal Deviations => Current.Deviations;

        public decimal Middle => Current.Middle;

        public decimal Upper => Current.Upper;

        public decimal Lower => Current.Lower;
    }

    public sealed class MovingAverageConvergenceDivergenceIndicator : ReusableIndicator<MovingAverageConvergenceDivergence>
    {
        private readonly Func<decimal, MovingAverageConvergenceDivergence> update;

        /// <summary>
        /// Readiness here follows the slow and signal periods. Count is compared with their
        /// combined length, not with one period.
        /// </summary>
        internal MovingAverageConvergenceDivergenceIndicator(MovingAverageConvergenceDivergence initial, Action validate, Func<decimal, MovingAverageConvergenceDivergence> update) : base(initial, validate) => this.update = update;

        public void Update(decimal value)
        {
            Validate();
            SetCurrent(update(value));
        }

        public override decimal Close => Current.Close;

        public override bool IsReady => Current.IsReady;

        public int FastPeriod => Current.FastPeriod;

        public int SlowPeriod => Current.SlowPeriod;

        public int SignalPeriod => Current.SignalPeriod;

        public int Count => Current.Count;

        /// <summary>
        /// Line, Signal and Histogram are read from the same latest snapshot, but each read
        /// validates again.
        /// </summary>
        public decimal Line => Current.Line;

        public decimal Signal => Current.Signal;

        public decimal Histogram => Current.Histogram;
    }
}
