/*
 * Base record for timestamped market events on one symbol, validating the symbol and a
 * non-negative sequence and storing the timestamp in UTC.
 */
namespace WelviTor.Engine;

public abstract record MarketEvent
{
    protected MarketEvent(DateTimeOffset timestamp, string symbol, long sequence)
    {
        Validation.Symbol(symbol);
        if (sequence < 0) throw new ArgumentOutOfRangeException(nameof(sequence));
        Timestamp = timestamp.ToUniversalTime();
        Symbol = symbol;
        Sequence = sequence;
    }

    public DateTimeOffset Timestamp { get; }
    public string Symbol { get; }
    public long Sequence { get; }
}
