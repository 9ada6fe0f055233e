namespace WelviTor.Engine;

/// <summary>Broker-reported account facts handed to a live strategy; unavailable broker values stay null.</summary>
public sealed record LiveAccountSnapshot(
    string Currency,
    decimal? Cash,
    decimal Equity,
    decimal? BuyingPower,
    decimal? RealizedPnl,
    decimal? Commission,
    decimal? UnrealizedPnl,
    IReadOnlyList<LivePositionSnapshot> Positions,
    DateTimeOffset CapturedUtc);
