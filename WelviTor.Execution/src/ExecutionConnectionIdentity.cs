/*
 * Derives one canonical JSON form of a connection: it validates the connection, sorts instruments
 * by ordinal symbol and fills unset per-instrument values with defaults. Equivalent compares these
 * strings and Fingerprint hashes one. PreservesMappings checks the account, then requires every
 * prior instrument row to reappear unchanged. SameQuoteScope and SameAccount compare fields
 * directly without serializing.
 */
using System.Text;
using System.Text.Json;

namespace WelviTor.Execution;

/// <summary>
/// Pure connection identity and quoted-scope congruence without repository state.
/// </summary>
public static class ExecutionConnectionIdentity
{
    /// <summary>
    /// Compares connections ignoring submission order of instruments.
    /// </summary>
    public static bool Equivalent(ExecutionConnection left, ExecutionConnection right) => left is not null && right is not null && string.Equals(CanonicalJson(left), CanonicalJson(right), StringComparison.Ordinal);
    /// <summary>
    /// Compares only the requested quote streams in canonical order.
    /// </summary>
    public static bool SameQuoteScope(ExecutionConnection left, ExecutionConnection right) => left is not null && right is not null && ExecutionProtocol.AppliedQuoteSymbols(left).SequenceEqual(ExecutionProtocol.AppliedQuoteSymbols(right), StringComparer.Ordinal);
    /// <summary>
    /// Compares account identity portions of two connections.
    /// </summary>
    public static bool SameAccount(ExecutionConnection left, ExecutionConnection right) => left is not null && right is not null && left.Provider == right.Provider && left.Environment == right.Environment && string.Equals(left.AccountKey, right.AccountKey, StringComparison.Ordinal) && string.Equals(left.ClientKey, right.ClientKey, StringComparison.Ordinal) && left.Currency == right.Currency;
    /// <summary>
    /// Tests whether prior symbols are mapped exactly in the next connection.
    /// </summary>
    public static bool PreservesMappings(ExecutionConnection prior, ExecutionConnection next)
    {
        if (!SameAccount(prior, next)) return false;
        // Both sides go through the same catalogue restoration before serialization, so their
        // instrument rows are compared in the same form.
        prior = LightspeedStockPriceRules.RestoreCatalogue(prior); next = LightspeedStockPriceRules.RestoreCatalogue(next);
        // CanonicalJson throws for an invalid connection, so this method throws instead of
        // returning false.
        using var left = JsonDocument.Parse(CanonicalJson(prior)); using var right = JsonDocument.Parse(CanonicalJson(next));
        // Each instrument's raw JSON text is one whole row, so changing any field, such as an ID
        // or a tick size, makes the prior row missing. GetProperty relies on
        // ExecutionProtocol.JsonOptions naming the member "instruments" and throws
        // KeyNotFoundException otherwise.
        var newRows = right.RootElement.GetProperty("instruments").EnumerateArray().Select(i => i.GetRawText()).ToHashSet(StringComparer.Ordinal);
        // Extra rows in the next connection are allowed. An empty prior instrument list gives
        // true.
        return left.RootElement.GetProperty("instruments").EnumerateArray().All(i => newRows.Contains(i.GetRawText()));
    }
    /// <summary>
    /// Computes a lower-case SHA-256 fingerprint of canonical JSON.
    /// </summary>
    public static string Fingerprint(ExecutionConnection value) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(CanonicalJson(value)))).ToLowerInvariant();
    /// <summary>
    /// Serializes normalized connection in deterministic order.
    /// </summary>
    public static string CanonicalJson(ExecutionConnection value)
    {
        // Validation runs first, so an invalid connection throws here. Equivalent and Fingerprint
        // pass that exception on.
        ExecutionProtocol.ValidateConnection(value);
        // Instruments are sorted by symbol, so connections listing B,A and A,B serialize
        // identically. For example, with LimitPriceTickSize unset, no PriceTickBands and a
        // PriceTickSize of 0.01, the limit tick becomes 0.01. With bands present, it stays null.
        return JsonSerializer.Serialize(new
        {
            value.Provider,
            value.Environment,
            value.AccountKey,
            value.ClientKey,
            value.Currency,
            Instruments = value.Instruments.OrderBy(i => i.Symbol, StringComparer.Ordinal).Select(i => new
            {
                i.Symbol,
                i.BrokerInstrumentId,
                i.AssetType,
                i.PriceTickSize,
                i.QuantityStep,
                i.ContractMultiplier,
                i.ExchangeTimeZoneId,
                Currency = i.Currency ?? value.Currency,
                BaseCurrency = i.BaseCurrency,
                BrokerSymbol = value.Provider != default ? (i.BrokerSymbol ?? i.Symbol) : null,
                ContractExpiry = i.ContractExpiry,
                i.PipSize,
                MinimumQuantity = i.MinimumQuantity ?? i.QuantityStep,
                LimitPriceTickSize = i.LimitPriceTickSize ?? (i.PriceTickBands is null ? i.PriceTickSize : (decimal?)null),
                StopPriceTickSize = i.StopPriceTickSize ?? (i.PriceTickBands is null ? i.PriceTickSize : (decimal?)null),
                i.PriceTickBands
            }).ToArray()
        }, ExecutionProtocol.JsonOptions);
    }
}
