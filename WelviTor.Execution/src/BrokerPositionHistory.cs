/*
 * Immutable records for one account's broker position snapshot at a capture time: closed round
 * trips with side, quantity and optional prices, times and realized PnL, plus still-open entries.
 * Most broker-supplied values are nullable, so readers must handle gaps.
 */
namespace WelviTor.Execution;

public sealed record BrokerClosedPosition(
    string Id,
    string Symbol,
    WelviTor.Engine.OrderSide Side,
    decimal Quantity,
    decimal? OpenPrice,
    decimal? ClosePrice,
    DateTimeOffset? EntryTimeUtc,
    DateTimeOffset? ExitTimeUtc) {
    public decimal? RealizedPnl { get; init; }

    public string? PnlCurrency { get; init; }
}

public sealed record BrokerPositionEntry(
    string Symbol,
    decimal Quantity,
    DateTimeOffset? EntryTimeUtc) {
    public string? Id { get; init; }

    public decimal? OpenPrice { get; init; }
}

public sealed record BrokerPositionHistory(
    string AccountKey,
    BrokerClosedPosition[] ClosedPositions,
    BrokerPositionEntry[] OpenPositions,
    DateTimeOffset CapturedUtc) {
    // Null means closed-round-trip enumeration is present.
    public string? ClosedPositionsUnavailableReason { get; init; }

    /// <summary>
    /// Init-only flag that stays false unless it is set when the record is created.
    /// </summary>
    public bool IsExecutionDerived { get; init; }

    // Human-readable provenance.
    public string? SourceDescription { get; init; }
}
