/*
 * Validates a run's chosen datasets and reconciles them into one merged instrument description per
 * symbol and market data kind, from which an execution feed is picked. Describe does the core
 * work: it checks the selection, groups Trade, Quote, Bar and JpxAuction datasets by symbol in
 * ordinal order, and merges per-symbol metadata that must agree. AutomaticExecutionModes,
 * ResolveInstruments and RetainAvailableChoices all start from Describe, so they share its
 * exceptions and differ only in how they choose or keep a feed per symbol. MergeComplementary
 * works on raw manifests and does not call Describe.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelviTor.Data;
using WelviTor.Engine;
using WelviTor.Strategies;
using WelviTor.StrategyHost;
using WelviTor.Workspace;

namespace WelviTor.Studio;

/// <summary>
/// One symbol's panel holding one merged InstrumentConfig per market data kind; the feed pickers
/// match entries by their ExecutionFeedMode.
/// </summary>
public sealed record WorkflowExecutionFeedGroup(
    string Symbol,
    InstrumentConfig[] AvailableInstruments);

/// <summary>Keeps a multi-select run self-consistent when a later file picker changes one of its choices.</summary>
public static class WorkflowDatasetSelection
{
    /// <summary>Preserves previously chosen Trade/Quote datasets of a symbol whose selection now holds only the other of those kinds.</summary>
    public static DatasetManifest[] MergeComplementary(
        IEnumerable<DatasetManifest> previous,
        IEnumerable<DatasetManifest> selected)
    {
        // Materialized once because the selection is read both to build the kind map and as the
        // head of the result.
        var current = selected.ToArray();
        // Maps each symbol to the Trade/Quote kinds now selected for it. For example, if the new
        // selection holds only AAPL Quote and the previous one held AAPL Trade and Quote,
        // choices[AAPL] is {Quote}. The previous AAPL Trade comes back and the previous Quote does
        // not. Symbols absent from the new selection get nothing back.
        var choices = current
            .Where(x => x.Metadata.Kind is DataKind.Trade or DataKind.Quote)
            .GroupBy(x => x.Metadata.Instrument.Symbol, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Select(x => x.Metadata.Kind).ToHashSet(), StringComparer.Ordinal);
        // Current items come first, so when DistinctBy meets a repeated DatasetId it keeps the
        // current manifest.
        return current
            .Concat(previous.Where(x => x.Metadata.Kind is DataKind.Trade or DataKind.Quote &&
                choices.TryGetValue(x.Metadata.Instrument.Symbol, out var kinds) &&
                !kinds.Contains(x.Metadata.Kind)))
            .DistinctBy(x => x.DatasetId, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>Picks an execution feed per symbol from a valid override, a single available feed, or top of book when trades and quotes are both selected.</summary>
    public static Dictionary<string, ExecutionFeedMode> AutomaticExecutionModes(
        IEnumerable<DatasetManifest> datasets,
        IReadOnlyDictionary<string, ExecutionFeedMode>? overrides = null)
    {
        // Symbols are keyed ordinally, the same way Describe groups them.
        var result = new Dictionary<string, ExecutionFeedMode>(StringComparer.Ordinal);
        foreach (var group in Describe(datasets))
        {
            // Describe yields at most one instrument per kind, so these modes are distinct.
            var kinds = group.AvailableInstruments.Select(x => x.ExecutionFeedMode).ToArray();
            // An override is honoured only if the panel offers that feed; otherwise the rules
            // below apply. A Trade+Quote panel defaults to Quote, and any other multi-feed mix,
            // such as Bar+Trade, gets no entry.
            if (overrides is not null && overrides.TryGetValue(group.Symbol, out var chosen) &&
                kinds.Contains(chosen))
                result[group.Symbol] = chosen;
            else if (kinds.Length == 1)
                result[group.Symbol] = kinds[0];
            else if (kinds.Length == 2 && kinds.Contains(ExecutionFeedMode.Trade) &&
                kinds.Contains(ExecutionFeedMode.Quote))
                result[group.Symbol] = ExecutionFeedMode.Quote;
        }
        // Symbols may be missing here; ResolveInstruments throws for any that still have several
        // feeds.
        return result;
    }

    /// <summary>Lists dataset panels and the execution feeds each could supply.</summary>
    public static WorkflowExecutionFeedGroup[] Describe(IEnumerable<DatasetManifest> datasets)
    {
        ArgumentNullException.ThrowIfNull(datasets);
        var selected = datasets.ToArray();
        // Counted after materializing, so the cap covers every kind, ancillary ones included.
        if (selected.Length > 256)
            throw new InvalidOperationException("Select up to 256 datasets per run. Use folders or search to choose a smaller period.");
        // Duplicate ids are detected ordinally across the whole selection.
        if (selected.Select(item => item.DatasetId).Distinct(StringComparer.Ordinal).Count() != selected.Length)
            throw new InvalidOperationException("A dataset cannot be chosen twice.");
        // JPX auction data is accepted here even though the message names only Trade, Quote and Bar.
        var market = selected.Where(item => item.Metadata.Kind is DataKind.Trade or DataKind.Quote or DataKind.Bar or DataKind.JpxAuction).ToArray();
        // A selection made only of non-market kinds has no panel to fill orders.
        if (market.Length == 0)
            throw new InvalidOperationException("Choose at least one Trade, Quote or Bar dataset; ancillary data alone cannot execute orders.");
        // Ordinal ordering by symbol keeps the output order independent of selection order.
        return market.GroupBy(item => item.Metadata.Instrument.Symbol, StringComparer.Ordinal)
            .OrderBy(group => group.Key, StringComparer.Ordinal)
            .Select(group =>
            {
                DatasetSeries.Validate(group);
                // The first market item's instrument is the reference that currency, multiplier
                // and accounting are compared against below.
                var instrument = group.First().Metadata.Instrument;
                // Covers every kind of this symbol except stock splits and dividends, so other
                // non-market datasets also take part in the metadata agreement.
                var sameSymbol = selected.Where(x => x.Metadata.Instrument.Symbol == group.Key && x.Metadata.Kind is not (DataKind.StockSplit or DataKind.DividendEntitlement or DataKind.DividendPayment)).ToArray();
                // Missing metadata remains nullable, but explicit settings must not fork on its calendar date.
                decimal? EffectiveMetadata(Func<InstrumentConfig, decimal?> get, string name)
                {
                    // Nulls are ignored and only distinct set values count. For example, 0.01,
                    // null and 0.01 give 0.01; 0.01 and 0.05 throw; all null gives null.
                    var values = sameSymbol.Select(x => get(x.Metadata.Instrument)).Where(x => x.HasValue).Distinct().ToArray();
                    if (values.Length > 1)
                        throw new InvalidOperationException($"Dataset {name} values conflict for {group.Key}.");
                    return values.SingleOrDefault();
                }
                var tickSize = EffectiveMetadata(x => x.PriceTickSize, "price tick");
                var quantityStep = EffectiveMetadata(x => x.QuantityStep, "quantity step");
                // Price basis is taken from the first market dataset and checked only against
                // market datasets of the symbol.
                var priceBasis = group.First().Metadata.PriceBasis;
                // FX pips are independent of the numeric tick: a five-decimal quote has pip 0.0001 and tick 0.00001.
                var pipValues = selected.Where(item => item.Metadata.Instrument.Symbol == group.Key &&
                    item.Metadata.Kind is not (DataKind.StockSplit or DataKind.DividendEntitlement or DataKind.DividendPayment)).Select(item => item.Metadata.Instrument.PipSize).
                    Where(value => value is not null).Distinct().ToArray();
                // Same rule as EffectiveMetadata: unset pip sizes are ignored, and two different
                // set values throw.
                if (pipValues.Length > 1)
                    throw new InvalidOperationException($"Dataset pip sizes conflict for {group.Key}.");
                var pipSize = pipValues.SingleOrDefault();
                // Zones are compared after ExchangeTimeZones.Normalize, so only normalized values
                // must agree.
                var zones = selected.Where(item => item.Metadata.Instrument.Symbol == group.Key &&
                    item.Metadata.Kind is not (DataKind.StockSplit or DataKind.DividendEntitlement or DataKind.DividendPayment))
                    .Select(item => item.Metadata.Instrument.ExchangeTimeZoneId)
                    .Where(value => value is not null).Select(value => ExchangeTimeZones.Normalize(value)!).Distinct(StringComparer.Ordinal).ToArray();
                if (zones.Length > 1)
                    throw new InvalidOperationException($"Dataset exchange time zones conflict for {group.Key}.");
                var exchangeZone = zones.SingleOrDefault();
                // JPX effective-period intervals model the ladder; independent identical files should not look ambiguous.
                var tickSchedules = selected.Where(x =>
                    x.Metadata.Instrument.Symbol == group.Key)
                    .Select(x => x.Metadata.Instrument.JpxTickPeriods)
                    .Where(x => x is { Length: > 0 }).Cast<JpxTickPeriod[]>().ToArray();
                // This check takes every dataset of the symbol, corporate actions included. Each
                // nonempty schedule must match the first one element by element in order.
                if (tickSchedules.Skip(1).Any(x => !x.SequenceEqual(tickSchedules[0])))
                    throw new InvalidOperationException($"Dataset JPX tick schedules conflict for {group.Key}.");
                var tickSchedule = tickSchedules.FirstOrDefault();
                // Checked before building instruments, so a mixed basis never produces a panel.
                if (group.Any(item => item.Metadata.PriceBasis != priceBasis))
                    throw new InvalidOperationException($"Market datasets for {group.Key} must use the same price basis; raw, adjusted and unspecified prices cannot be mixed.");
                foreach (var item in selected.Where(x => x.Metadata.Instrument.Symbol == group.Key && x.Metadata.Kind is not (DataKind.StockSplit or DataKind.DividendEntitlement or DataKind.DividendPayment)))
                {
                    var metadata = item.Metadata.Instrument;
                    // Tick size and quantity step are already reconciled above; this loop compares
                    // the remaining fields exactly.
                    if (metadata.Currency != instrument.Currency || metadata.ContractMultiplier != instrument.ContractMultiplier ||
                        metadata.Accounting != instrument.Accounting)
                        throw new InvalidOperationException($"Dataset metadata conflicts for {group.Key}. Currency, price tick, quantity step, multiplier and accounting must match.");
                }
                // One value per kind: orders and target-lot rounding are intraday-vs-EOD independent.
                var instruments = group.GroupBy(item => item.Metadata.Kind).Select(items => items.First())
                    .OrderBy(item => item.Metadata.Kind).Select(item =>
                {
                    // The filter above admits only these four kinds, so each panel entry maps to
                    // exactly one feed.
                    var executionMode = item.Metadata.Kind switch
                    {
                        DataKind.Trade => ExecutionFeedMode.Trade,
                        DataKind.Quote => ExecutionFeedMode.Quote,
                        DataKind.Bar => ExecutionFeedMode.BarOpen,
                        DataKind.JpxAuction => ExecutionFeedMode.JpxAuction,
                        _ => throw new InvalidOperationException("Unsupported market data kind.")
                    };
                    // A dataset whose stored feed mode disagrees with its kind is rejected rather
                    // than trusted.
                    if (item.Metadata.Instrument.ExecutionFeedMode != executionMode)
                        throw new InvalidOperationException($"The {item.Metadata.Kind} dataset for {group.Key} has inconsistent execution-feed metadata.");
                    // Copies the first dataset of the kind and overwrites the merged fields, so
                    // every entry in a panel shares the same tick, step, pip, zone and schedule.
                    return item.Metadata.Instrument with { PriceTickSize = tickSize, QuantityStep = quantityStep, PipSize = pipSize,
                        ExchangeTimeZoneId = exchangeZone, JpxTickPeriods = tickSchedule };
                }).ToArray();
                return new WorkflowExecutionFeedGroup(group.Key, instruments);
            })
            .ToArray();
    }

    /// <summary>Returns complete instrument metadata once execution feeds are explicit or unambiguous.</summary>
    public static InstrumentConfig[] ResolveInstruments(
        IEnumerable<DatasetManifest> datasets,
        IReadOnlyDictionary<string, ExecutionFeedMode>? executionModes = null)
        // Auto-selection is only unambiguous when a panel has exactly one fill source.
        => Describe(datasets).Select(group =>
        {
            // An explicit mode must exist in the panel; unlike AutomaticExecutionModes there is no
            // fallback when it does not.
            if (executionModes is not null && executionModes.TryGetValue(group.Symbol, out var explicitMode))
                return group.AvailableInstruments.SingleOrDefault(item => item.ExecutionFeedMode == explicitMode) ??
                    throw new InvalidOperationException($"The chosen execution feed {explicitMode} for {group.Symbol} is not among the selected datasets.");
            // A single feed is unambiguous; a Trade+Quote panel without an explicit mode still
            // throws here.
            if (group.AvailableInstruments.Length == 1)
                return group.AvailableInstruments[0];
            // The message lists the panel's feeds in kind order, for example "Trade / Quote".
            throw new InvalidOperationException($"Choose an execution feed for {group.Symbol}: " + string.Join(" / ",
                group.AvailableInstruments.Select(item => item.ExecutionFeedMode)) +
                ". Other selected kinds do not fill orders; no execution feed is chosen automatically.");
        }).ToArray();

    /// <summary>Keeps only selections that still have a live market feed after dataset checkboxes change.</summary>
    public static Dictionary<string, ExecutionFeedMode> RetainAvailableChoices(
        IEnumerable<DatasetManifest> datasets,
        IReadOnlyDictionary<string, ExecutionFeedMode> previous)
        => Describe(datasets).Where(group => previous.TryGetValue(group.Symbol, out var mode) &&
            group.AvailableInstruments.Any(item => item.ExecutionFeedMode == mode))
            .ToDictionary(group => group.Symbol, group => previous[group.Symbol], StringComparer.Ordinal);
}
