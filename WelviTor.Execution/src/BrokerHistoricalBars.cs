namespace WelviTor.Execution;

/// <summary>One OHLC bar over the half-open interval [OpenUtc, EndUtc).</summary>
public sealed record BrokerHistoricalBar(
    DateTimeOffset OpenUtc,
    DateTimeOffset EndUtc,
    decimal Open,
    decimal High,
    decimal Low,
    decimal Close,
    bool IsPartial,
    decimal? Volume = null);

/// <summary>A bounded broker bar series for one symbol and period. A null delay means it is unknown.</summary>
public sealed record BrokerHistoricalBars(
    string Symbol,
    BrokerChartPeriod Period,
    BrokerHistoricalPriceBasis PriceBasis,
    BrokerHistoricalBar[] Bars,
    DateTimeOffset CapturedUtc,
    int? DelayedByMinutes = null,
    long? SourceRevision = null)
{
    public string? SourceDescription { get; init; }
}

/// <summary>Asks for the latest Count bars; a null basis lets the broker use the asset's native one.</summary>
public sealed record BrokerHistoricalBarsRequest(
    string Symbol,
    BrokerChartPeriod Period,
    int Count = 300,
    BrokerHistoricalPriceBasis? PriceBasis = null);

public static class BrokerHistoricalBarsValidation
{
    public const int MaximumCount = 1200;

    public static void Request(BrokerHistoricalBarsRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        ExecutionProtocol.Text(request.Symbol, 64);
        if (!Enum.IsDefined(request.Period) || request.Count is < 1 or > MaximumCount ||
            (request.PriceBasis is { } basis && !Enum.IsDefined(basis)))
            throw ExecutionProtocol.Error("HistoryRequest", "Request between 1 and 1200 bars of a supported period and price basis.");
    }

    /// <summary>The bar length in minutes: 1, 5, 15, 30, 60, 1440, 10080 or 43200.</summary>
    public static int Horizon(BrokerChartPeriod period) => period switch
    {
        BrokerChartPeriod.Minute1 => 1,
        BrokerChartPeriod.Minute5 => 5,
        BrokerChartPeriod.Minute15 => 15,
        BrokerChartPeriod.Minute30 => 30,
        BrokerChartPeriod.Hour1 => 60,
        BrokerChartPeriod.Daily => 1440,
        BrokerChartPeriod.Weekly => 10080,
        BrokerChartPeriod.Monthly => 43200,
        _ => throw ExecutionProtocol.Error("HistoryRequest", "Unsupported chart period.")
    };

    /// <summary>The exclusive end of a bar opened at open; a monthly bar ends one calendar month later.</summary>
    public static DateTimeOffset End(DateTimeOffset open, BrokerChartPeriod period) =>
        period == BrokerChartPeriod.Monthly ? open.AddMonths(1) : open.AddMinutes(Horizon(period));
}
