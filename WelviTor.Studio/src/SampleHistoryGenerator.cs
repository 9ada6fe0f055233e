/*
 * Writes a reproducible synthetic market history as four CSV files: trades, quotes, one-minute
 * bars and daily bars. Write draws from two xorshift generators with fixed seeds. One moves an
 * integer mid-price held in hundredths; the other picks the spread, the trade side and the sizes.
 * Each weekday session yields four observations per minute, and each trade feeds a minute
 * accumulator and a daily accumulator, which WriteBar flushes when their period ends. The output
 * depends only on the seeds and the exact order of Next calls, so adding, removing or reordering a
 * draw changes every later value.
 */
using System.Collections.Frozen;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using WelviTor.Data;
using WelviTor.Workspace;

namespace WelviTor.Studio;

/// <summary>A labelled synthetic/sample dataset. It is not an exchange-original provider dataset.</summary>
public sealed record SampleDefinition(string Key, string FileName, string DisplayName, string Description, string SourceSha256);

/// <summary>Immutable first-run datasets owned by this Studio build.</summary>
public sealed record SampleInstallResult(string Version, DatasetManifest[] Datasets);

/// <summary>
/// Deterministic bundled-data generator. It is intentionally dependency-free so every
/// platform produces identical decimal text before the canonical data reader validates it.
/// </summary>
internal static class SampleHistoryGenerator
{
    internal static readonly DateTimeOffset FirstSession = new(2025, 1, 1, 0, 0, 0, TimeSpan.Zero);
    internal static readonly DateTimeOffset LastSession = new(2026, 5, 26, 0, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// Fixed seeds make every run produce byte-identical files; a zero seed would leave the
    /// xorshift state stuck at zero.
    /// </summary>
    internal const uint PriceSeed = 0x51A7_E002U;
    internal const uint LiquiditySeed = 0xC0FF_EE12U;
    /// <summary>
    /// Counts trading sessions, not calendar days, because weekends are skipped, so the last
    /// session falls well past a year after FirstSession.
    /// </summary>
    internal const int Sessions = 365;
    internal const int MinutesPerSession = 390;
    internal const int ObservationsPerMinute = 4;

    /// <summary>
    /// A Volume of zero marks a bar that has received nothing yet, so the first Add seeds Open,
    /// High and Low; callers always pass sizes of at least 1.
    /// </summary>
    private struct BarAccumulator
    {
        internal int Open, High, Low, Close;
        internal long Volume;
        internal void Add(int value, int volume)
        {
            if (Volume == 0) Open = High = Low = value;
            High = Math.Max(High, value);
            Low = Math.Min(Low, value);
            Close = value;
            Volume += volume;
        }
    }

    /// <summary>
    /// A 32-bit xorshift step (shifts 13, 17, 5) whose result is reduced modulo exclusiveMaximum,
    /// giving 0 to exclusiveMaximum-1; the maximum must be positive.
    /// </summary>
    private sealed class IntegerNoise(uint seed)
    {
        private uint state = seed;
        internal int Next(int exclusiveMaximum)
        {
            state ^= state << 13;
            state ^= state >> 17;
            state ^= state << 5;
            return (int)(state % (uint)exclusiveMaximum);
        }
    }

    internal static void Write(string directory, CancellationToken token)
    {
        // CreateNew throws if a file already exists; the encoding has no BOM and throws on invalid
        // text, and "\n" keeps line endings identical across platforms.
        StreamWriter Writer(string name)
            => new(new FileStream(Path.Combine(directory, name), FileMode.CreateNew, FileAccess.Write,
                FileShare.None, 64 * 1024, FileOptions.SequentialScan), new UTF8Encoding(false, true), 64 * 1024)
            { NewLine = "\n" };
        token.ThrowIfCancellationRequested();
        using var trades = Writer("sample_v2_trades.csv");
        using var quotes = Writer("sample_v2_quotes.csv");
        using var minutes = Writer("sample_v2_1m.csv");
        using var daily = Writer("sample_v2_daily.csv");
        trades.WriteLine("timestamp,price,volume");
        quotes.WriteLine("timestamp,bid,ask,bidSize,askSize");
        minutes.WriteLine("timestamp,open,high,low,close,volume");
        daily.WriteLine("timestamp,open,high,low,close,volume");
        var priceNoise = new IntegerNoise(PriceSeed);
        var liquidityNoise = new IntegerNoise(LiquiditySeed);
        var session = FirstSession;
        // Prices are integer hundredths, so 10000 is 100.00.
        var mid = 10000;
        for (var sessionIndex = 0; sessionIndex < Sessions; sessionIndex++)
        {
            while (session.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday) session = session.AddDays(1);
            // Drift of 1 to 5 scales every move in this session; it is drawn even for the first
            // session, which keeps the draw sequence fixed.
            var drift = 1 + priceNoise.Next(5);
            // Overnight gap: three draws of -15..15 give -45..45 ticks, times drift.
            if (sessionIndex > 0) mid += (priceNoise.Next(31) - 15 + priceNoise.Next(31) - 15 + priceNoise.Next(31) - 15) * drift;
            if (mid < 1000) mid = 2000 - mid; // reflect, never clamp to a support/resistance rail
            var dayBar = new BarAccumulator();
            for (var minuteIndex = 0; minuteIndex < MinutesPerSession; minuteIndex++)
            {
                token.ThrowIfCancellationRequested();
                var minuteBar = new BarAccumulator();
                var start = session.AddMinutes(minuteIndex);
                for (var observation = 0; observation < ObservationsPerMinute; observation++)
                {
                    // Intraminute step of -6..6 ticks, times drift.
                    mid += (priceNoise.Next(5) - 2 + priceNoise.Next(5) - 2 + priceNoise.Next(5) - 2) * drift;
                    // About one draw in 4096 adds a jump of 40 to 120 ticks in either direction.
                    if (priceNoise.Next(4096) == 0) mid += (priceNoise.Next(2) == 0 ? -1 : 1) * (40 + priceNoise.Next(81));
                    // For example, a mid of 990 becomes 1010.
                    if (mid < 1000) mid = 2000 - mid;
                    // Bid and ask sit 1 to 3 ticks either side of mid, and the trade prints at one
                    // of them.
                    var spread = 1 + liquidityNoise.Next(4);
                    var bid = mid - spread;
                    var ask = mid + spread;
                    var trade = liquidityNoise.Next(2) == 0 ? bid : ask;
                    var size = 1 + liquidityNoise.Next(250);
                    var bidSize = 100 + liquidityNoise.Next(9901);
                    var askSize = 100 + liquidityNoise.Next(9901);
                    // The four observations fall at 0, 15, 30 and 45 seconds past the minute.
                    var time = Stamp(start.AddSeconds(observation * 15));
                    trades.Write(time); Price(trades, trade); Integer(trades, size); trades.WriteLine();
                    quotes.Write(time); Price(quotes, bid); Price(quotes, ask); Integer(quotes, bidSize); Integer(quotes, askSize); quotes.WriteLine();
                    minuteBar.Add(trade, size);
                    dayBar.Add(trade, size);
                }
                WriteBar(minutes, start, minuteBar);
            }
            // The daily bar is stamped at the session's midnight.
            WriteBar(daily, session, dayBar);
            session = session.AddDays(1);
        }
        token.ThrowIfCancellationRequested();
    }

    private static string Stamp(DateTimeOffset value)
        => value.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
    /// <summary>
    /// Splits ticks into whole and two-digit parts, so 10123 writes ",101.23" and 1005 writes
    /// ",10.05".
    /// </summary>
    private static void Price(TextWriter writer, int ticks)
    {
        writer.Write(',');
        writer.Write((ticks / 100).ToString(CultureInfo.InvariantCulture));
        writer.Write('.');
        writer.Write((ticks % 100).ToString("D2", CultureInfo.InvariantCulture));
    }
    private static void Integer(TextWriter writer, long value)
    {
        writer.Write(',');
        writer.Write(value.ToString(CultureInfo.InvariantCulture));
    }
    private static void WriteBar(TextWriter writer, DateTimeOffset time, BarAccumulator bar)
    {
        writer.Write(Stamp(time)); Price(writer, bar.Open); Price(writer, bar.High); Price(writer, bar.Low); Price(writer, bar.Close); Integer(writer, bar.Volume); writer.WriteLine();
    }
}
