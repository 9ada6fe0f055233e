/*
 * Maps each dataset manifest's data kind to a market-data kind, drops unmapped kinds, and hands
 * the remaining symbol/kind pairs to the strategy's data requirement to select a symbol. Full
 * validation then passes that symbol to the requirement with the given parameters and with each
 * value of the matching parameter domain; draft validation only selects.
 */
using WelviTor.Data;
using WelviTor.Research;
using WelviTor.StrategyHost;
using WelviTor.Strategies;

namespace WelviTor.Workspace;

/// <summary>Applies the strategy-declared dataset contract over actually occurring symbol values.</summary>
public static class StrategyDatasetContract
{
    public static string? Validate(
        StrategyDataRequirement? rule, IEnumerable<DatasetManifest> datasets,
        IReadOnlyDictionary<string, string>? parameters = null, IEnumerable<ParameterDomain>? domains = null)
    {
        // With no requirement there is no contract to apply, so null is returned without reading
        // the datasets.
        if (rule is null) return null;
        var available = datasets.Select(x => (Dataset: x, Kind: Kind(x.Metadata.Kind)))
            .Where(x => x.Kind != MarketDataKinds.None).ToArray();
        var symbol = rule.ValidateSelection(available.Select(x => (x.Dataset.Metadata.Instrument.Symbol, x.Kind)));
        if (parameters is not null)
            rule.ValidateSymbol(symbol, parameters, false);
        foreach (var domain in domains ?? [])
        {
            if (domain.Name != rule.SymbolParameter) continue;
            foreach (var value in domain.Values)
                rule.ValidateSymbol(symbol, new Dictionary<string, string> { [domain.Name] = value }, false);
        }
        return symbol;
    }

    public static string? ValidateDraft(StrategyDataRequirement? rule, IEnumerable<DatasetManifest> datasets)
        => rule?.ValidateDraftSelection(datasets.Select(x => (x.Metadata.Instrument.Symbol, Kind(x.Metadata.Kind)))
            .Where(x => x.Item2 != MarketDataKinds.None));

    /// <summary>
    /// Kinds not listed map to None, which both callers filter out.
    /// </summary>
    private static MarketDataKinds Kind(DataKind kind) => kind switch
    {
        DataKind.Bar => MarketDataKinds.Bar,
        DataKind.JpxAuction => MarketDataKinds.JpxAuction,
        DataKind.Quote => MarketDataKinds.Quote,
        DataKind.Trade => MarketDataKinds.Trade,
        _ => MarketDataKinds.None
    };
}
