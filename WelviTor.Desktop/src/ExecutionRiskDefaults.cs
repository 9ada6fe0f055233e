using System.Globalization;
using WelviTor.Execution;

namespace WelviTor.Desktop;

/// <summary>Explicit-edit-aware policy defaults that never distinguish spot FX from futures by a slash.</summary>
internal sealed class ExecutionRiskDefaults
{
    /// <summary>Editable policy fields, in the same order as the risk panel.</summary>
    internal static readonly string[] Fields =
    {
        "MaximumOrderQuantity",
        "MaximumAbsolutePosition",
        "MaximumOpenOrders",
        "MaximumOrderNotional"
    };

    /// <summary>
    /// This map holds the last value this class set for each field. A current value that differs
    /// from it is treated as a user edit.
    /// </summary>
    private readonly Dictionary<string, string> managed = Fields.ToDictionary(
        name => name,
        name => name == "MaximumOrderNotional" ? "1000" : "1", StringComparer.Ordinal);
    private readonly HashSet<string> explicitFields = new(StringComparer.Ordinal);

    /// <summary>Called by field event handlers; programmatic policy refreshes must not call it.</summary>
    internal void Edited(string field)
    {
        if (managed.ContainsKey(field))
            explicitFields.Add(field);
    }

    /// <summary>After explicit StageRisk, no later setup may overwrite that exact policy value.</summary>
    internal void Freeze() => explicitFields.UnionWith(Fields);

    /// <summary>True-FX opening orders need denominated units; futures retain native lots/contracts.</summary>
    internal Dictionary<string, string> Changes(
        bool usesFxSpot,
        IReadOnlyDictionary<string, string> current) =>
        Changes(usesFxSpot, false, null, current);

    /// <summary>Asset-specific editable defaults; no symbol suffix or futures exception can choose the policy shape.</summary>
    internal Dictionary<string, string> Changes(
        bool usesFxSpot,
        bool usesStock,
        decimal? stockNotional,
        IReadOnlyDictionary<string, string> current)
    {
        var changes = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var field in Fields)
        {
            var next = field == "MaximumOrderNotional"
                ? usesStock ? stockNotional?.ToString("0.##", CultureInfo.InvariantCulture) : "1000"
                : usesFxSpot ? "1000" : usesStock ? "100" : "1";
            // A null stock notional leaves the field unchanged. Fields the user has edited, and
            // fields missing from the current values, are never overwritten.
            if (next is null || explicitFields.Contains(field) || !current.TryGetValue(field, out var value))
                continue;
            // A value that no longer matches the managed one was changed outside this class. It is
            // frozen permanently, even if it later matches a default again.
            if (!string.Equals(value, managed[field], StringComparison.Ordinal))
            {
                explicitFields.Add(field);
                continue;
            }

            if (value == next)
                continue;
            // The managed value is updated only when a change is actually emitted, which keeps it
            // in step with what the panel will show.
            managed[field] = next;
            changes.Add(field, next);
        }

        return changes;
    }

    /// <summary>Uses the broker-confirmed selected set when an account connection is attached; otherwise the staged local set.</summary>
    internal static bool UsesFxSpot(
        ExecutionInstrument[] stagedCatalogue,
        IEnumerable<string> stagedSymbols,
        ExecutionSnapshot? snapshot) =>
        UsesAssetType("FxSpot", stagedCatalogue, stagedSymbols, snapshot);

    /// <summary>True when any relevant symbol has exactly one catalogue entry of the named asset type.</summary>
    internal static bool UsesAssetType(
        string assetType,
        ExecutionInstrument[] stagedCatalogue,
        IEnumerable<string> stagedSymbols,
        ExecutionSnapshot? snapshot)
    {
        ExecutionInstrument[] catalogue;
        IEnumerable<string> symbols;
        // While the snapshot is loading, the staged local set is used, because the connection's
        // instrument list may not be final yet.
        if (snapshot is { State: not ExecutionState.Disconnected, Connection: { } connection })
        {
            catalogue = connection.Instruments;
            symbols = snapshot.AppliedQuoteSymbols.Concat(snapshot.RequiredQuoteSymbols)
                .Concat(snapshot.Broker?.Positions.Where(position => position.Quantity != 0)
                    .Select(position => position.Symbol) ?? [])
                .Concat(snapshot.Broker?.Orders.Select(order => order.Symbol) ??
                    Array.Empty<string>())
                .Concat(snapshot.Intents
                    .Where(intent => intent.Status is ExecutionIntentStatus.Prepared or
                        ExecutionIntentStatus.Prepared or ExecutionIntentStatus.Acknowledged or ExecutionIntentStatus.Reconciled)
                    .Select(intent => intent.Order.Symbol));
        }
        else
        {
            catalogue = stagedCatalogue;
            symbols = stagedSymbols;
        }

        return symbols.Distinct(StringComparer.Ordinal).Any(symbol =>
        {
            var instruments = catalogue.Where(instrument => instrument.Symbol == symbol).ToArray();
            // A symbol that appears in the catalogue zero times or more than once never selects an
            // asset type, so an ambiguous catalogue keeps the non-FX defaults.
            return instruments.Length == 1 && instruments[0].AssetType == assetType;
        });
    }
}
