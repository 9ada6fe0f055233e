using System.Text.Json.Serialization;

namespace WelviTor.Execution;

/// <summary>Authoritative mutable state owned by the desktop process.</summary>
public sealed record ExecutionSnapshot(
    int SchemaVersion,
    ExecutionState State,
    ExecutionConnection Connection,
    ExecutionRiskLimits Risk,
    BrokerSnapshot? Broker,
    ExecutionIntent[] Intents,
    bool StrategyRunning,
    string? StrategyKey,
    string? SourceSha256,
    string? Diagnostic,
    long EventOrdinal)
{
    /// <summary>Internal transition flag; persisted snapshots remain schema v12 compatible.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool DirectTrading { get; init; }

    /// <summary>Ordered broker fills used for displayed positions; empty means use Broker.Fills.</summary>
    public BrokerFill[] DisplayFills { get; init; } = Array.Empty<BrokerFill>();

    /// <summary>Broker state whose positions match the selected blotter page.</summary>
    [JsonIgnore]
    public BrokerSnapshot? PositionDisplaySnapshot => Broker is null || DisplayFills.Length == 0
        ? Broker
        : Broker with { Fills = DisplayFills };

    /// <summary>Price-only instruments proven by their current broker quote subscription.</summary>
    public ExecutionInstrument[] VerifiedPriceInstruments { get; init; } = Array.Empty<ExecutionInstrument>();

    /// <summary>Returns an instrument enriched with a concurrently verified quote, keyed by broker market identity.</summary>
    public ExecutionInstrument WithVerifiedPrices(ExecutionInstrument instrument) =>
        VerifiedPriceInstruments.SingleOrDefault(i =>
            i.Symbol == instrument.Symbol &&
            i.BrokerInstrumentId == instrument.BrokerInstrumentId &&
            i.AssetType == instrument.AssetType)
        ?? instrument;

    /// <summary>Typed operator-started strategies by attempted versus actual broker state.</summary>
    public ExecutionStrategyInstanceSnapshot[] StrategyInstances { get; init; } =
        Array.Empty<ExecutionStrategyInstanceSnapshot>();

    /// <summary>At least one stopped strategy still has an unknown working-order status.</summary>
    public bool StrategyOrderCleanupPending { get; init; }

    /// <summary>Service-confirmed quote subscriptions. Schema v12 missing field means unconfirmed.</summary>
    public string[] AppliedQuoteSymbols { get; init; } = Array.Empty<string>();

    /// <summary>Every active strategy's declared quote universe.</summary>
    public string[] RequiredQuoteSymbols { get; init; } = Array.Empty<string>();

    /// <summary>Mode and unsubscribed bounded-history horizon; absent on schema v12 upgrade.</summary>
    public ExecutionMarketFeed MarketFeed { get; init; } = new(ExecutionMarketMode.Quotes, 60);

    /// <summary>Current broker quotes and durable bounded-OHLCV history; prices are absent on failure.</summary>
    public LiveMarketSnapshot MarketData { get; init; } = LiveMarketSnapshot.DisconnectedBroker;

    /// <summary>Latest compact historical record projected into the strategy worker's exact signal schema.</summary>
    public LiveMarketRecord? CurrentMarketRecord { get; init; }
}

/// <summary>Expected failure reported to the UI without losing non-terminal order state.</summary>
public sealed class ExecutionException(string code, string message, Exception? innerException = null) : InvalidOperationException(message, innerException)
{
    /// <summary>Stable machine-readable code.</summary>
    public string Code { get; } = code;

    /// <summary>Set only for a confirmed unresolved Databento symbol mapping.</summary>
    internal bool RequiresInstrumentMapping { get; init; }

    /// <summary>Set only when IBKR confirms no live quote subscription exists.</summary>
    internal bool QuoteUnavailable { get; init; }

    /// <summary>Typed unavailable interval discovered before a backfilling chart was admitted.</summary>
    public LiveMarketHistoryGap? HistoryGap { get; init; }

    /// <summary>Structured deterministic risk gate rejection, when applicable.</summary>
    public ExecutionRiskViolation? RiskViolation { get; init; }

    /// <summary>Redacted precise broker or service command outcome when one was confirmed.</summary>
    public ExecutionCommandDiagnostic? CommandDiagnostic { get; set; }
}
