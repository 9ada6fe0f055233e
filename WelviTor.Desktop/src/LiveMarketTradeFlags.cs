namespace WelviTor.Desktop;

/// <summary>
/// Databento record flag bits on a live trade that mark it as not a clean print: a snapshot
/// replay (32), a bad receive time (8) or a possibly bad book (4). Execution ignores such trades
/// for strategy callbacks; the chart ignores them too.
/// </summary>
internal static class LiveMarketTradeFlags
{
    public const byte Corrected = 0b101100;
}
