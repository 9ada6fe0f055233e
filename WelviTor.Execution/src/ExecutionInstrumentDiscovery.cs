/*
 * Defines the request and result shapes for broker instrument search. It also defines a per-broker
 * discovery contract that first searches and then resolves a chosen result into an
 * ExecutionInstrument, plus a static table of asset types for each broker. A caller searches with
 * an InstrumentSearchRequest, picks one InstrumentSearchResult, and passes it back to ResolveAsync
 * on the same discovery. The table hands out shared read-only lists, so no caller can alter
 * another caller's view.
 */
namespace WelviTor.Execution;

public sealed record InstrumentSearchRequest(
    string Query,
    string AssetType = "Stock",
    string? Exchange = null,
    string? Currency = null,
    int? BrokerInstrumentId = null,
    string? Expiry = null,
    int MaximumResults = 50);

public sealed record InstrumentSearchResult(
    int BrokerInstrumentId,
    string AssetType,
    string Symbol,
    string Name,
    string? Currency = null,
    string? Exchange = null,
    string? Expiry = null)
{
    /// <summary>
    /// Omitted from JSON when null, so a result with no requested currency or expiry serializes
    /// without these properties.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? RequestedCurrency { get; init; }

    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? RequestedExpiry { get; init; }
}

public interface IExecutionInstrumentDiscovery
{
    /// <summary>
    /// Selects the row of ExecutionInstrumentCapabilities that the default SupportedAssetTypes
    /// uses. For InteractiveBrokers, that default narrows the four listed types to Stock alone.
    /// </summary>
    BrokerProvider Provider { get; }

    /// <summary>
    /// Returned only for asset types that can be submitted by the native
    /// executor.
    /// </summary>
    IReadOnlyList<string> SupportedAssetTypes => Provider == BrokerProvider.InteractiveBrokers
        ? ["Stock"]
        : ExecutionInstrumentCapabilities.SupportedAssetTypes(Provider);

    Task<InstrumentSearchResult[]> SearchAsync(
        ExecutionDiscoveryContext context,
        string credential,
        InstrumentSearchRequest request,
        CancellationToken cancellationToken = default);

    Task<ExecutionInstrument> ResolveAsync(
        ExecutionDiscoveryContext context,
        string credential,
        InstrumentSearchResult selection,
        CancellationToken cancellationToken = default);
}

public static class ExecutionInstrumentCapabilities
{
    private static readonly IReadOnlyList<string> SaxoTypes = Array.AsReadOnly(
    [
        "Stock", "FxSpot",
        "CfdOnStock", "CfdOnIndex",
        "CfdOnFutures", "ContractFutures"
    ]);
    private static readonly IReadOnlyList<string> IbkrTypes = Array.AsReadOnly(
    [
        "Stock", "FxSpot",
        "CfdOnStock", "ContractFutures"
    ]);
    private static readonly IReadOnlyList<string> CashStock =
        Array.AsReadOnly(["Stock"]);
    private static readonly IReadOnlyList<string> None =
        Array.AsReadOnly(Array.Empty<string>());

    /// <summary>
    /// A provider with no arm, including a value outside the enum, gets the empty list rather than
    /// null, so callers can enumerate the result without a null check.
    /// </summary>
    public static IReadOnlyList<string> SupportedAssetTypes(BrokerProvider provider) => provider switch
    {
        BrokerProvider.Saxo => SaxoTypes,
        BrokerProvider.InteractiveBrokers => IbkrTypes,
        BrokerProvider.Lightspeed => CashStock,
        _ => None
    };
}
