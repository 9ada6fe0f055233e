/*
 * Chart intervals from bid/ask ticks up to monthly candles, shortest first.
 */
namespace WelviTor.Desktop;

public enum ExecutionChartTimeframe
{
    BidAskTicks,
    Minute1,
    Minute5,
    Minute15,
    Minute30,
    Hour1,
    Daily,
    Weekly,
    Monthly
}
