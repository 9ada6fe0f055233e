/*
 * Computes technical indicator series incrementally, one candle at a time. The constructor turns
 * each indicator specification into one or more output descriptors and a matching state object
 * that remembers the offset of its first output slot. Each call to Add gives every state the same
 * candle and a fresh array sized to the descriptors, so each state fills only its own slots and
 * leaves null where it has not yet seen enough data. Candles must arrive in series order through a
 * single engine instance, because the averages carry over between calls.
 */
using System.Globalization;
using System.IO;

namespace WelviTor.Charting;

internal sealed class IndicatorEngine
{
    private readonly State[] states;

    internal Descriptor[] Descriptors { get; }

    internal IndicatorEngine(IndicatorSpec[] specifications)
    {
        var descriptors = new List<Descriptor>();
        var accumulated = new List<State>();
        foreach (var spec in specifications)
        {
            // The offset is the number of descriptors registered before this spec, so SMA,
            // Bollinger and MACD in that order occupy slots 0, 1 to 3 and 4 to 6. Each state
            // writes relative to its offset in the same order its descriptors were added.
            var offset = descriptors.Count;
            var id = ChartValidation.Identifier(spec);
            var period = spec.Period.ToString(CultureInfo.InvariantCulture);
            switch (spec.Kind)
            {
                case IndicatorKind.Sma:
                    Add(id, $"SMA ({period})", "price");
                    accumulated.Add(new MeanState(spec.Period, offset));
                    break;
                case IndicatorKind.Ema:
                    Add(id, $"EMA ({period})", "price");
                    accumulated.Add(new EmaState(spec.Period, offset));
                    break;
                case IndicatorKind.Bollinger:
                    Add($"{id}:middle", $"Bollinger middle ({period})", "price");
                    Add($"{id}:upper", $"Bollinger upper ({period})", "price");
                    Add($"{id}:lower", $"Bollinger lower ({period})", "price");
                    accumulated.Add(new BollingerState(spec.Period, spec.Deviations, offset));
                    break;
                case IndicatorKind.Rsi:
                    Add(id, $"RSI ({period})", "rsi");
                    accumulated.Add(new RsiState(spec.Period, offset));
                    break;
                case IndicatorKind.Macd:
                    var label = $" ({spec.FastPeriod.ToString(CultureInfo.InvariantCulture)},{spec.SlowPeriod.ToString(CultureInfo.InvariantCulture)},{spec.SignalPeriod.ToString(CultureInfo.InvariantCulture)})";
                    Add($"{id}:line", $"MACD{label}", "macd");
                    Add($"{id}:signal", $"MACD signal{label}", "macd");
                    Add($"{id}:histogram", $"MACD histogram{label}", "macd");
                    accumulated.Add(new MacdState(spec.FastPeriod, spec.SlowPeriod, spec.SignalPeriod, offset));
                    break;
                case IndicatorKind.Atr:
                    Add(id, $"ATR ({period})", "atr");
                    accumulated.Add(new AtrState(spec.Period, offset));
                    break;
                default:
                    // An unrecognized kind rejects the whole specification list.
                    throw new ArgumentOutOfRangeException(nameof(specifications));
            }

            void Add(string seriesId, string name, string pane) =>
                descriptors.Add(new Descriptor(seriesId, name, spec.Kind, pane));
        }

        Descriptors = [.. descriptors];
        states = [.. accumulated];
    }

    /// <summary>
    /// Returns one value per descriptor for this candle, in descriptor order, with null for series
    /// still warming up.
    /// </summary>
    internal double?[] Add(ChartCandle candle)
    {
        var values = new double?[Descriptors.Length];
        foreach (var state in states)
            state.Add(candle, values);
        // Any NaN or infinity from any state aborts the call with InvalidDataException instead of
        // being returned, while nulls pass through.
        if (values.Any(value => value is { } number && !double.IsFinite(number)))
            throw new InvalidDataException("Indicator arithmetic produced a nonfinite value.");
        return values;
    }

    /// <summary>
    /// Pane is one of price, rsi, macd or atr, as assigned by the constructor.
    /// </summary>
    internal sealed record Descriptor(
        string Id,
        string Name,
        IndicatorKind Kind,
        string Pane);

    private abstract class State
    {
        internal abstract void Add(ChartCandle candle, double?[] values);
    }

    /// <summary>
    /// Fixed-size ring buffer of the last period observations. next is the slot to overwrite, and
    /// count stops growing once the buffer is full, so Ready stays true after the first period
    /// additions.
    /// </summary>
    private sealed class Window(int period)
    {
        private readonly double[] values = new double[period];
        private int count;
        private int next;

        internal bool Ready => count == values.Length;

        internal void Add(double value)
        {
            values[next] = value;
            next = (next + 1) % values.Length;
            if (count != values.Length) count++;
        }

        internal double Mean
        {
            get
            {
                // Averages the deviations from slot 0 and adds them back, which equals the plain
                // mean but keeps the accumulated sum small when the values are large and close
                // together. Slot order does not matter for a mean, and callers only read it once
                // Ready, so count is not zero here.
                var baseline = values[0];
                var delta = 0.0;
                for (var index = 1; index < count; index++)
                    delta += values[index] - baseline;
                return baseline + delta / count;
            }
        }

        /// <summary>
        /// Divides by count rather than count minus one, giving the population standard deviation
        /// of the window around the supplied mean.
        /// </summary>
        internal double PopulationDeviation(double mean)
        {
            var sum = 0.0;
            for (var index = 0; index < count; index++)
            {
                var difference = values[index] - mean;
                sum += difference * difference;
            }
            return Math.Sqrt(sum / count);
        }
    }

    private sealed class MeanState(int period, int offset) : State
    {
        private readonly Window window = new(period);

        internal override void Add(ChartCandle candle, double?[] values)
        {
            window.Add((double)candle.Close);
            // Writes nothing until period closes have been seen, so the slot stays null during
            // warm-up.
            if (window.Ready) values[offset] = window.Mean;
        }
    }

    private sealed class Exponential(int period)
    {
        private readonly Window seed = new(period);
        private double? value;

        internal double? Add(double observation)
        {
            // Once seeded, each observation moves the average by 2/(period+1) of the gap. With
            // period 3 the factor is 0.5, so a seed of 2 followed by 6 gives 4.
            if (value is double current)
                value = current + 2.0 / (period + 1) * (observation - current);
            else
            {
                // Until seeded, observations fill a window, and the first value is their simple
                // mean, reached on the period-th observation. Earlier calls return null.
                seed.Add(observation);
                if (seed.Ready) value = seed.Mean;
            }
            return value;
        }
    }

    private sealed class EmaState(int period, int offset) : State
    {
        private readonly Exponential mean = new(period);

        /// <summary>
        /// Assigns null during warm-up, which matches the slot's default.
        /// </summary>
        internal override void Add(ChartCandle candle, double?[] values) =>
            values[offset] = mean.Add((double)candle.Close);
    }

    private sealed class BollingerState(int period, double deviations, int offset) : State
    {
        private readonly double multiplier = deviations;
        private readonly Window window = new(period);

        internal override void Add(ChartCandle candle, double?[] values)
        {
            window.Add((double)candle.Close);
            if (!window.Ready)
                return;
            var middle = window.Mean;
            // With period 3 and 2 deviations over closes 1, 2, 3, the middle is 2 and the
            // population deviation is about 0.816, so upper is about 3.633 and lower about 0.367.
            // The slots follow the middle, upper, lower descriptor order.
            var width = multiplier * window.PopulationDeviation(middle);
            values[offset] = middle;
            values[offset + 1] = middle + width;
            values[offset + 2] = middle - width;
        }
    }

    private sealed class Wilder(int period)
    {
        private readonly Window seed = new(period);
        private double? value;

        internal double? Add(double observation)
        {
            if (value is double current)
                value = current + (observation - current) / period;
            else
            {
                seed.Add(observation);
                if (seed.Ready) value = seed.Mean;
            }
            return value;
        }
    }

    private sealed class RsiState(int period, int offset) : State
    {
        private readonly Wilder gains = new(period);
        private readonly Wilder losses = new(period);
        private double? previous;

        internal override void Add(ChartCandle candle, double?[] values)
        {
            var current = (double)candle.Close;
            // The first candle only records its close. Changes start on the second candle, so the
            // first RSI appears after period changes, on candle period + 1.
            if (previous is double last)
            {
                var change = current - last;
                // Gains and losses are both fed on every change, with the opposite side as zero,
                // so both averages seed on the same call.
                var gain = gains.Add(Math.Max(0, change));
                var loss = losses.Add(Math.Max(0, -change));
                if (gain is double averageGain && loss is double averageLoss)
                {
                    // A flat window gives 50, no losses gives 100 and no gains gives 0, which
                    // avoids division by zero. Otherwise an average gain of 2 and an average loss
                    // of 1 give 100 − 100/3 ≈ 66.67.
                    values[offset] = averageGain == 0 && averageLoss == 0 ? 50 :
                        averageLoss == 0 ? 100 :
                        averageGain == 0 ? 0 : 100 - 100 / (1 + averageGain / averageLoss);
                }
            }
            previous = current;
        }
    }

    private sealed class MacdState(
        int fastPeriod,
        int slowPeriod,
        int signalPeriod,
        int offset) : State
    {
        private readonly Exponential fast = new(fastPeriod);
        private readonly Exponential slow = new(slowPeriod);
        private readonly Exponential signal = new(signalPeriod);

        internal override void Add(ChartCandle candle, double?[] values)
        {
            var fastValue = fast.Add((double)candle.Close);
            var slowValue = slow.Add((double)candle.Close);
            // There is no output until both averages are seeded, on the later of the fast and slow
            // periods. Only then do line values start feeding the signal average.
            if (fastValue is not { } fastNumber || slowValue is not { } slowNumber)
                return;
            var line = fastNumber - slowNumber;
            values[offset] = line;
            var signalValue = signal.Add(line);
            // The signal slot stays null until signalPeriod line values have arrived, and the
            // histogram is written only alongside it.
            values[offset + 1] = signalValue;
            if (signalValue is double signalNumber)
                values[offset + 2] = line - signalNumber;
        }
    }

    private sealed class AtrState(int period, int offset) : State
    {
        private readonly Wilder average = new(period);
        private double? previousClose;

        internal override void Add(ChartCandle candle, double?[] values)
        {
            var high = (double)candle.High;
            var low = (double)candle.Low;
            var trueRange = high - low;
            // True range is high minus low on the first candle. After that it also considers gaps
            // from the prior close: a prior close of 10 with high 12 and low 11 gives max(1, 2, 1)
            // = 2.
            if (previousClose is double previous)
            {
                trueRange = Math.Max(trueRange, Math.Max(
                    Math.Abs(high - previous), Math.Abs(low - previous)));
            }
            // The first ATR appears on the period-th candle, since the first candle's range also
            // feeds the seed.
            values[offset] = average.Add(trueRange);
            // Stored after the range is computed, so the next candle compares against this close.
            previousClose = (double)candle.Close;
        }
    }
}
