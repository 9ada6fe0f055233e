namespace WelviTor.Engine;

/// <summary>One broker-reported position inside a <see cref="LiveAccountSnapshot"/>.</summary>
public sealed record LivePositionSnapshot(
    string Symbol,
    decimal Quantity,
    decimal? AveragePrice,
    decimal? Mark,
    decimal? MarketValue,
    decimal? RealizedPnl,
    decimal? Commission,
    decimal? UnrealizedPnl)
{
    /// <summary>
    /// Outside the positional list, so these stay null unless an object initializer sets them.
    /// </summary>
    public string? Currency { get; init; }
    public string? MarketValueCurrency { get; init; }
    public decimal? NotionalExposureInAccountCurrency { get; init; }
}
