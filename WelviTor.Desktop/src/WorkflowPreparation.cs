/*
 * Derives a strategy's data requirements from its type and source hash, proposes a dataset set
 * from a catalog only when that set is unambiguous, and lists warnings about a set the user chose.
 * Requirements feeds both Suggest and Warnings. Suggest filters rows through Eligible, resolves
 * symbols from the parameters, gathers market chunks validated as one series per kind, and adds
 * exactly one matching information dataset per symbol. Warnings re-checks any selection against
 * the same requirements. The only shared state is the sample list, loaded once.
 */
namespace WelviTor.Desktop;
using WelviTor.Data;

/// <summary>
/// Requirements are metadata-derived and conservative. They make selected roles explicit; they do not
/// prove that arbitrary custom code only uses fields such as Bid/Ask or OtherSymbol.
/// </summary>
public static class WorkflowPreparation
{
    /// <summary>
    /// Loaded on first access; Lazy's default mode runs the factory once even under concurrent
    /// first access.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<StrategyLibraryEntry>> Originals = new(StrategyLibraryStore.OriginalSamples);

    public static WorkflowRequirements Requirements(string strategyType, string sourceSha256)
    {
        // Custom code matches only when both type and source hash equal a sample's; two samples
        // matching the same pair would make SingleOrDefault throw.
        var sample = Originals.Value.SingleOrDefault(item => item.StrategyType == strategyType && item.SourceSha256 == sourceSha256);
        // Unmatched code gets no required kinds, one symbol and IsOriginal false, so Warnings
        // later surfaces this description.
        if (sample is null) return new WorkflowRequirements("Custom strategy", "Custom code declares parameters, but no machine-readable data requirements. Review its input and execution assumptions.", Array.Empty<DataKind>(), 1, null, false, null);
        // An empty kind list means any single market kind per symbol is acceptable; unlisted
        // sample ids fall to that case.
        var kinds = sample.Id switch
        {
            "sample-ma-crossover" or "sample-mean-reversion" or "sample-channel-breakout" or "sample-multi-symbol-trend" => Array.Empty<DataKind>(),
            "sample-trade-momentum" or "sample-multi-timezone-session" => [DataKind.Trade],
            "sample-quote-momentum" or "sample-passive-ladder" => [DataKind.Quote],
            "sample-quote-trade-confirmation" => [DataKind.Trade, DataKind.Quote],
            "sample-news-filter-ma" => [DataKind.Information],
            "sample-jquants-statement-forecast" or "sample-jquants-fundamental-forecast" => [DataKind.Bar, DataKind.Information],
            _ => Array.Empty<DataKind>()
        };
        // Vendor and stream prefix narrow information datasets; null leaves that dimension
        // unconstrained.
        var vendor = sample.Id == "sample-news-filter-ma" ? "NewsAPIai" : sample.Id is "sample-jquants-statement-forecast" or "sample-jquants-fundamental-forecast" ? "JQuantsV2" : null;
        var prefix = sample.Id switch
        {
            "sample-news-filter-ma" => "history_news_",
            "sample-jquants-statement-forecast" => "jq_financialstatements_",
            "sample-jquants-fundamental-forecast" => "jq_fundamentals_",
            _ => null
        };
        // Only the multi-symbol trend sample needs two symbols; every matched sample is marked
        // original.
        return new WorkflowRequirements(sample.Name, sample.Description, kinds, sample.Id == "sample-multi-symbol-trend" ? 2 : 1, vendor, true, prefix);
    }

    /// <summary>
    /// Information datasets are never market data and so never execution candidates.
    /// </summary>
    public static bool IsMarket(DatasetManifest dataset) => dataset.Metadata.Kind is DataKind.Trade or DataKind.Quote or DataKind.Bar;

    public static bool Eligible(DatasetManifest dataset, WorkflowRequirements requirements)
    {
        if (!IsMarket(dataset)) return false;
        // When any market kind is required, the dataset must be one of them: for [Bar,
        // Information] only Bar passes, while [Information] alone accepts any market kind.
        if (requirements.RequiredKinds.Any(kind => kind is DataKind.Trade or DataKind.Quote or DataKind.Bar))
            return requirements.RequiredKinds.Contains(dataset.Metadata.Kind);
        return true;
    }

    public static WorkflowDataSuggestion Suggest(IReadOnlyList<DatasetManifest> catalog, WorkflowRequirements requirements, IReadOnlyDictionary<string, string> parameters)
    {
        var eligible = catalog.Where(row => Eligible(row, requirements)).ToArray();
        if (eligible.Length == 0) return new WorkflowDataSuggestion([], "Choose compatible execution data; no matching market-data kind is available.");

        // OtherSymbol counts only for multi-symbol requirements; blanks are dropped and duplicates
        // merged, so Symbol equal to OtherSymbol yields one symbol and fails a minimum of two.
        var referenced = parameters.Where(pair => pair.Key == "Symbol" || requirements.MinimumSymbols > 1 && pair.Key == "OtherSymbol")
            .Select(pair => pair.Value).Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.Ordinal).ToArray();
        var availableSymbols = eligible.Select(row => row.Metadata.Instrument.Symbol).Distinct(StringComparer.Ordinal).ToArray();
        string[] symbols;
        // Example: minimum 2 with Symbol "A" and OtherSymbol "B", both present among eligible
        // rows, selects [A, B]. Without usable parameters, the fallback applies only when one
        // symbol is needed and the catalog offers exactly one.
        if (referenced.Length >= requirements.MinimumSymbols && referenced.All(symbol => availableSymbols.Contains(symbol, StringComparer.Ordinal)))
            symbols = referenced;
        else if (requirements.MinimumSymbols == 1 && availableSymbols.Length == 1)
            symbols = availableSymbols;
        else return new WorkflowDataSuggestion([], "Choose data explicitly: the strategy symbols and available datasets do not identify one unambiguous selection.");

        var selected = new List<DatasetManifest>();
        foreach (var symbol in symbols)
        {
            var rows = eligible.Where(row => row.Metadata.Instrument.Symbol == symbol).ToArray();
            var kinds = requirements.RequiredKinds.Where(kind => kind is (DataKind.Trade or DataKind.Quote or DataKind.Bar)).ToArray();
            if (kinds.Length == 0)
            {
                // With no required market kind, the symbol's rows must all share one kind and
                // validate together as a series.
                if (rows.Select(x => x.Metadata.Kind).Distinct().Count() != 1 || !CompatibleChunks(rows)) return new WorkflowDataSuggestion([], $"Choose data for {symbol}: the available datasets do not form one compatible, non-overlapping feed.");
                selected.AddRange(rows);
            }
            else foreach (var kind in kinds)
            {
                var chunks = rows.Where(row => row.Metadata.Kind == kind).ToArray();
                // CompatibleChunks rejects an empty set, so a required market kind absent for this
                // symbol stops the suggestion.
                if (!CompatibleChunks(chunks)) return new WorkflowDataSuggestion([], $"Choose {kind} data for {symbol}: automatic selection requires one compatible, non-overlapping feed.");
                selected.AddRange(chunks);
            }

            if (requirements.RequiredKinds.Contains(DataKind.Information))
            {
                // Searches the full catalog because the eligible list never contains information
                // rows.
                var information = catalog.Where(row =>
                    row.Metadata.Kind == DataKind.Information &&
                    row.Metadata.Instrument.Symbol == symbol &&
                    (requirements.InformationVendor is null || row.Metadata.Vendor == requirements.InformationVendor) &&
                    (requirements.InformationStreamPrefix is null || row.Metadata.StreamId.StartsWith(requirements.InformationStreamPrefix, StringComparison.Ordinal))).ToArray();
                // Zero or several candidates both abort; automatic choice needs exactly one.
                if (information.Length != 1)
                    return new WorkflowDataSuggestion([], $"Choose same-symbol {requirements.InformationVendor ?? "information"} ancillary data for {symbol}: found {information.Length} candidates. Review the required information fields and timing.");
                selected.Add(information[0]);
            }
        }

        // A symbol holding more than one market kind, such as Trade and Quote for the confirmation
        // sample, is refused here so the user picks the fill feed.
        if (selected.Where(IsMarket).GroupBy(row => row.Metadata.Instrument.Symbol).Any(group => group.Select(x => x.Metadata.Kind).Distinct().Count() > 1))
            return new WorkflowDataSuggestion([], "The strategy needs multiple market feeds. Choose the datasets and explicitly select the execution feed that fills orders.");

        // Ids are sorted ordinally so the suggestion is stable regardless of catalog order.
        return new WorkflowDataSuggestion(selected.Select(row => row.DatasetId).Order(StringComparer.Ordinal).ToArray(), "Selected the unique compatible dataset set from catalog metadata. Review it before running.");
    }

    private static bool CompatibleChunks(DatasetManifest[] items)
    {
        if (items.Length == 0) return false;
        // Only InvalidOperationException from validation counts as incompatible; other exceptions
        // propagate to the caller.
        try { DatasetSeries.Validate(items); return true; } catch (InvalidOperationException) { return false; }
    }

    public static string[] Warnings(WorkflowRequirements requirements, IReadOnlyList<DatasetManifest> selected, IReadOnlyDictionary<string, string> parameters)
    {
        var warnings = new List<string>();
        var market = selected.Where(IsMarket).ToArray();
        // Without any market row the other checks are meaningless, so this is the only warning
        // returned.
        if (market.Length == 0) { warnings.Add("Choose at least one execution dataset."); return warnings.ToArray(); }
        if (!requirements.IsOriginal) warnings.Add(requirements.Description);
        var symbols = market.Select(row => row.Metadata.Instrument.Symbol).Distinct(StringComparer.Ordinal).ToArray();
        if (symbols.Length < requirements.MinimumSymbols) warnings.Add($"This sample requires {requirements.MinimumSymbols} distinct execution symbols.");
        // Symbols come from market rows only, so an information dataset for a symbol with no
        // execution data is never checked.
        foreach (var kind in requirements.RequiredKinds)
            foreach (var symbol in symbols)
            {
                var rows = selected.Where(row => row.Metadata.Kind == kind && row.Metadata.Instrument.Symbol == symbol).ToArray();
                if (rows.Length == 0) warnings.Add($"Missing {kind} data for {symbol}.");
                else if (kind == DataKind.Information)
                {
                    // The prefix is checked only when the vendor check passes, giving at most one
                    // information warning per symbol.
                    if (requirements.InformationVendor is not null && !rows.Any(row => row.Metadata.Vendor == requirements.InformationVendor)) warnings.Add($"The original sample expects {requirements.InformationVendor} information for {symbol}; the selected vendor differs.");
                    else if (requirements.InformationStreamPrefix is not null && !rows.Any(row => row.Metadata.StreamId.StartsWith(requirements.InformationStreamPrefix, StringComparison.Ordinal))) warnings.Add($"The selected information is not identified as this sample's expected dataset category ({requirements.InformationStreamPrefix}). Review its fields and availability timing.");
                }
            }
        if (requirements.RequiredKinds.Contains(DataKind.Information)) warnings.Add("Information kind/vendor metadata does not verify required payload fields. Review the sample's field names, publication/snapshot timing and coverage.");
        foreach (var key in requirements.MinimumSymbols > 1 ? new[] { "Symbol", "OtherSymbol" } : new[] { "Symbol" })
            if (parameters.TryGetValue(key, out var value) && !symbols.Contains(value, StringComparer.Ordinal)) warnings.Add($"{key} '{value}' does not match a chosen execution symbol. Explicit values were preserved.");
        if (requirements.MinimumSymbols > 1 && parameters.TryGetValue("Symbol", out var value1) && parameters.TryGetValue("OtherSymbol", out var value2) && value1 == value2) warnings.Add("Symbol and OtherSymbol must be distinct for this sample.");
        // Duplicates are removed because per-kind and per-symbol loops can repeat the same
        // message.
        return warnings.Distinct(StringComparer.Ordinal).ToArray();
    }
}
