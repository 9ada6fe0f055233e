/*
 * Gives strategies a live view of their selected instruments: both classes hold delegates rather
 * than values, so every access re-reads the current ReplayContext and symbol name. StrategySymbol
 * checks on each read that its name is still among the context's Symbols by ordinal match. It then
 * forwards tick-size, time-zone and limit-price questions to the context, and turns a missing tick
 * size or zone into an InvalidOperationException that explains how to configure it.
 * StrategySymbolCollection lists the context's symbol names and hands out StrategySymbol instances
 * bound to the same context delegate and a fixed name.
 */
using WelviTor.Engine;

namespace WelviTor.Strategies;

/// <summary>One selected instrument and its resolved conventions.</summary>
public sealed class StrategySymbol
{
    private readonly Func<ReplayContext> context;
    private readonly Func<string> name;
    /// <summary>
    /// Cache of the last resolved zone, keyed by its id, so a different id coming back from the
    /// context forces a fresh Resolve.
    /// </summary>
    private string? cachedZoneId;
    private TimeZoneInfo? cachedZone;

    internal StrategySymbol(Func<ReplayContext> context, Func<string> name)
    {
        this.context = context;
        this.name = name;
    }

    /// <summary>
    /// Called at the start of every public member, so a symbol that has left the selection makes
    /// all of them throw ArgumentException.
    /// </summary>
    private (ReplayContext Context, string Name) Read()
    {
        var ctx = context();
        var symbolName = name();
        if (!ctx.Symbols.Contains(symbolName, StringComparer.Ordinal))
            throw new ArgumentException($"Select instrument '{symbolName}' for this strategy.", nameof(Name));
        return (ctx, symbolName);
    }

    public string Name => Read().Name;

    /// <summary>The instrument's price increment; configure it in the run's Instrument conventions or resolve broker metadata.</summary>
    public decimal TickSize { get { var read = Read(); return RequireTick(read.Context.PriceTickSize(read.Name), read.Name); } }

    public decimal TickSizeAt(decimal price) { var read = Read(); return RequireTick(read.Context.PriceTickSizeAt(read.Name, price), read.Name); }

    /// <summary>The instrument exchange timezone.</summary>
    public TimeZoneInfo TimeZone
    {
        get
        {
            var read = Read();
            var id = read.Context.ExchangeTimeZoneId(read.Name);
            if (string.IsNullOrWhiteSpace(id))
                throw new InvalidOperationException(
                    $"Instrument '{read.Name}' has no exchange time zone. Set Exchange time zone in the run's Instrument conventions, or resolve its broker mapping, before using Symbol.TimeZone or ToLocalTime.");
            if (cachedZone is null || cachedZoneId != id)
            {
                cachedZone = ExchangeTimeZones.Resolve(id);
                cachedZoneId = id;
            }
            return cachedZone;
        }
    }

    /// <summary>
    /// ConvertTime keeps the same instant and only changes the offset to the exchange zone's.
    /// </summary>
    public DateTimeOffset ToLocalTime(DateTimeOffset timestamp) => TimeZoneInfo.ConvertTime(timestamp, TimeZone);

    /// <summary>
    /// Normalize a limit price to this instrument's tick grid.
    /// </summary>
    public decimal NormalizePrice(decimal price, OrderSide side, int levelsAway = 0)
    {
        var read = Read();
        if (price <= 0) throw new ArgumentOutOfRangeException(nameof(price));
        if (!Enum.IsDefined(side)) throw new ArgumentOutOfRangeException(nameof(side));
        // levelsAway must be 0 to 10000 inclusive; NormalizeLimitPrice below passes its arguments
        // to the context without these three checks.
        if (levelsAway is < 0 or > 10000) throw new ArgumentOutOfRangeException(nameof(levelsAway));
        return read.Context.NormalizeLimitPrice(read.Name, price, side, levelsAway)
               ?? throw MissingTick(read.Name);
    }

    public decimal NormalizeLimitPrice(decimal price, OrderSide side, int levelsAway = 0)
    {
        var read = Read();
        return read.Context.NormalizeLimitPrice(read.Name, price, side, levelsAway)
               ?? throw MissingTick(read.Name);
    }

    /// <summary>
    /// Zero, negative and null tick sizes all count as missing, so a configured 0 throws rather
    /// than being returned.
    /// </summary>
    private static decimal RequireTick(decimal? value, string symbol) =>
        value is > 0 ? value.Value : throw MissingTick(symbol);

    private static InvalidOperationException MissingTick(string symbol) => new(
        $"Instrument '{symbol}' has no configured price increment. Set Price tick size in the run's Instrument conventions for Backtest, Optimize or Research; resolve its broker mapping for Paper/Live. TickSize and price normalization require this value.");
}

/// <summary>Ordered selected instruments available to the strategy.</summary>
public sealed class StrategySymbolCollection : IReadOnlyList<string>
{
    private readonly Func<ReplayContext> context;

    internal StrategySymbolCollection(Func<ReplayContext> context) => this.context = context;

    private IReadOnlyList<string> Names => context().Symbols;

    public int Count => Names.Count;
    public string this[int index] => Names[index];
    public IEnumerator<string> GetEnumerator() => Names.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

    public StrategySymbol GetSymbol(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        if (!Names.Contains(name, StringComparer.Ordinal))
            throw new ArgumentException($"Select instrument '{name}' for this strategy.", nameof(name));
        // The name is captured once, so the returned symbol keeps pointing at this name and throws
        // on use if it later leaves the selection.
        return new StrategySymbol(context, () => name);
    }
}
