/*
 * Keeps each workflow operation's per-instrument price tick and quantity step editors in step with
 * the selected datasets, and turns them into replay settings. RememberWorkflowIncrements and
 * RetainAddedInputConventions stage values in _loadedIncrements under a selection key.
 * RefreshWorkflowIncrementForms uses those staged values when it rebuilds each panel, and
 * ApplyInstrumentIncrementForm refreshes the panels and then parses the editors into the
 * ReplayConfig. A panel is rebuilt only when its signature changes, so code that stages values
 * removes the signature to force the next rebuild. JPX raw-price confirmations and loaded tick
 * periods are shared dictionaries keyed by operation, selection key and symbol.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using WelviTor.Data;
using WelviTor.Engine;
using WelviTor.StrategyHost;
using WelviTor.Studio;
using WelviTor.Workspace;

namespace WelviTor.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Records the increments a workflow was loaded with so the next form rebuild shows them. Two
    /// instruments with the same symbol make ToDictionary throw before any state changes.
    /// </summary>
    private void RememberWorkflowIncrements(WorkflowOperation operation, IEnumerable<InstrumentConfig> instruments, IEnumerable<string> datasetIds)
    {
        var selection = RunInstrumentConventions.SelectionKey(datasetIds);
        var values = instruments.ToDictionary(
            i => i.Symbol,
            i =>
            {
                // The estimate flags survive only when the remembered value still matches. A
                // remembered estimated tick of 0.5 against a loaded 0.5 stays an estimate, but
                // against 1 it becomes a plain value.
                var remembered = RunConventions.Get(selection, i.Symbol);
                // Empty or null period arrays leave any earlier loaded rules for this key in
                // place. A copy is stored so later changes to the instrument's array do not reach
                // it.
                if (i.JpxTickPeriods is { Length: > 0 })
                    _jpxLoadedRules[(operation, selection, i.Symbol)] = i.JpxTickPeriods.ToArray();
                _jpxRawConfirmations[(operation, selection, i.Symbol)] = i.JpxRawPricesConfirmed;
                return new RunInstrumentConvention(i.PriceTickSize, i.QuantityStep)
                {
                    JpxRawPricesConfirmed = i.JpxRawPricesConfirmed,
                    PriceTickIsEstimate = remembered?.PriceTickIsEstimate == true && remembered.PriceTickSize == i.PriceTickSize,
                    QuantityStepIsEstimate = remembered?.QuantityStepIsEstimate == true && remembered.QuantityStep == i.QuantityStep
                };
            },
            StringComparer.Ordinal);
        _loadedIncrements[operation] = (selection, values);
        _incrementSignatures.Remove(operation);
        // Update an already-visible form in place; the signature reset
        // above is what rebuilds it the next time it becomes visible.
        if (!_incrementEditors.TryGetValue(operation, out var editors)) return;
        // Iterates a snapshot of the editors. A symbol missing from the loaded values clears its
        // text box.
        foreach (var (symbol, controls) in editors.ToArray())
        {
            // Read-only boxes hold configured or JPX-derived values, so they are left untouched.
            if (!controls.Price.IsReadOnly)
                controls.Price.Text = values.GetValueOrDefault(symbol)?.PriceTickSize?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "";
            if (!controls.Quantity.IsReadOnly)
                controls.Quantity.Text = values.GetValueOrDefault(symbol)?.QuantityStep?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "";
        }
    }

    /// <summary>
    /// Rebuilds each operation's increment panel from the instruments its current datasets resolve
    /// to. An unchanged signature leaves the panel and any typed text alone.
    /// </summary>
    private void RefreshWorkflowIncrementForms()
    {
        foreach (var (operation, panel) in _incrementPanels)
        {
            InstrumentConfig[] instruments;
            try
            {
                // These exception types mean the form cannot resolve instruments yet. The panel is
                // emptied and its signature dropped, so a later valid selection rebuilds it.
                instruments = WorkflowDatasetSelection.ResolveInstruments(ResolveFormDatasets(operation), FormExecutionModes(operation));
            }
            catch (Exception candidateConfigurationException) when (
                candidateConfigurationException is InvalidOperationException or ArgumentException or InvalidDataException or JsonException)
            {
                panel.Children.Clear();
                _incrementEditors[operation].Clear();
                _incrementSignatures.Remove(operation);
                continue;
            }
            var selection = IncrementSelection(operation);
            // For example, a selection key "S" with instrument AAA, tick 0.01 and no step gives
            // "S:AAA:0.01:". Typed text is not part of the signature, so typing never triggers a
            // rebuild.
            var signature = $"{selection}:{string.Join(";", instruments.Select(i => $"{i.Symbol}:{i.PriceTickSize}:{i.QuantityStep}"))}";
            if (_incrementSignatures.GetValueOrDefault(operation) == signature) continue;
            _incrementSignatures[operation] = signature;
            panel.Children.Clear();
            _incrementEditors[operation].Clear();
            if (instruments.Any(i => i.Currency == "JPY"))
            {
                var loadJpx = new Button { Content = "Load JPX tick references…", HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 8) };
                loadJpx.Click += (_, _) => ImportJpxTickReferences();
                panel.Children.Add(loadJpx);
            }
            foreach (var instrument in instruments)
            {
                // Staged values apply only if they were staged for this same selection key.
                // Otherwise the stored run conventions for the selection are used.
                var loaded = _loadedIncrements.GetValueOrDefault(operation);
                var remembered = loaded.SelectionId == selection ? loaded.Values.GetValueOrDefault(instrument.Symbol) : null;
                remembered ??= RunConventions.Get(selection, instrument.Symbol);
                var price = Entry($"{operation}PriceTick_{instrument.Symbol}", (instrument.PriceTickSize ?? remembered?.PriceTickSize)?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "");
                var quantity = Entry($"{operation}QuantityStep_{instrument.Symbol}", (instrument.QuantityStep ?? remembered?.QuantityStep)?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "");
                // A value configured on the instrument wins over any remembered one and cannot be
                // edited.
                price.IsReadOnly = instrument.PriceTickSize is not null;
                quantity.IsReadOnly = instrument.QuantityStep is not null;
                AutomationProperties.SetName(price, $"{instrument.Symbol} Price tick size");
                AutomationProperties.SetName(quantity, $"{instrument.Symbol} Quantity step");
                price.ToolTip = "Used by Symbol.TickSize and Symbol.NormalizePrice. An observed estimate is a fixed research increment, not verified exchange price bands.";
                quantity.ToolTip = "Optional positive quantity increment in instrument units; for example, a 100-share trading unit.";
                // Add throws if a symbol repeats within one operation's instruments.
                _incrementEditors[operation].Add(instrument.Symbol, (price, quantity));
                price.TextChanged += (_, _) => RefreshWorkflowPresentation();
                quantity.TextChanged += (_, _) => RefreshWorkflowPresentation();
                var row = new WrapPanel();
                row.Children.Add(Field($"{instrument.Symbol} · Price tick size", price, 260));
                row.Children.Add(Field($"{instrument.Symbol} · Quantity step", quantity, 260));
                panel.Children.Add(row);
                var help = Label("", 11, brush: Muted);
                help.TextWrapping = TextWrapping.Wrap;
                help.Margin = new Thickness(0, 0, 0, 8);
                panel.Children.Add(help);
                // The confirmation box appears only for JPY futures that have at least one
                // raw-priced dataset and whose datasets resolve to the Asia/Tokyo exchange zone.
                if (instrument.Currency == "JPY"
                    && instrument.Accounting == InstrumentAccounting.Futures
                    && ResolveFormDatasets(operation).Any(x => x.Metadata.Instrument.Symbol == instrument.Symbol
                        && x.Metadata.PriceBasis == PriceBasis.Raw)
                    && InstrumentObservationEstimates.ExchangeZone(
                            ResolveFormDatasets(operation).Where(x => x.Metadata.Instrument.Symbol == instrument.Symbol)) == "Asia/Tokyo")
                {
                    // A raw JPX tick rule is only correct for exchange prices.
                    var key = (operation, selection, instrument.Symbol);
                    // The checked state comes from this session's choice first, then from the
                    // remembered convention, and otherwise starts unchecked.
                    var confirm = new CheckBox { Content = "These are raw, unadjusted JPX prices (required for exchange tick rules)", IsChecked = _jpxRawConfirmations.TryGetValue(key, out var ok) ? ok : remembered?.JpxRawPricesConfirmed ?? false, Margin = new Thickness(0, 0, 0, 8) };
                    // Removing the signature makes the recursive refresh rebuild this panel, so
                    // the JPX rules and help text reflect the new choice.
                    confirm.Click += (_, _) => { _jpxRawConfirmations[key] = confirm.IsChecked == true; _incrementSignatures.Remove(operation); RefreshWorkflowIncrementForms(); RefreshWorkflowPresentation(); };
                    panel.Children.Add(confirm);
                }
                // For example, periods using table "03" with no configured tick show 0.1. Periods
                // using only other tables show 1.
                var periods = JpxRules(operation, instrument);
                if (periods is not null && periods.Length > 0)
                {
                    // Base increment: 0.1 when any period uses table 03, otherwise 1.
                    price.Text = (instrument.PriceTickSize ?? (periods.Any(x => x.Table == "03") ? 0.1m : 1m)).ToString(System.Globalization.CultureInfo.InvariantCulture);
                    price.IsReadOnly = true;
                    price.Tag = "jpx-bands";
                    // A quantity step is filled in only when none is configured and none was
                    // already placed in the box. The Tag records that the value was derived here.
                    if (instrument.QuantityStep is null && string.IsNullOrWhiteSpace(quantity.Text)) { quantity.Text = "100"; quantity.Tag = "jpx-unit"; }
                    help.Text = $"JPX price bands · dated FLEX BP references ({periods.Length} sessions). Tick varies with each order price; the number above is a base increment. Missing reference dates stop replay. Ordinary-share trading unit: 100 shares.";
                    price.ToolTip = "Dated JPX price bands override the base increment shown. Symbol.NormalizePrice and TickSizeAt use the proposed price.";
                }
                else AttachInstrumentEstimates(operation, instrument, selection, price, quantity, help, remembered);
                if (_jpxReferenceError is not null) help.Text += $" · {_jpxReferenceError}";
            }
            // Staged values are used once. After the rebuild, the editors hold them.
            _loadedIncrements.Remove(operation);
        }
    }
    /// <summary>
    /// Forces a refresh first so the editors match the current datasets before they are parsed. JPX
    /// tick rules are applied after the plain increments.
    /// </summary>
    private ReplayConfig ApplyInstrumentIncrementForm(WorkflowOperation operation, ReplayConfig configuration)
    {
        RefreshWorkflowIncrementForms();
        // Each editor's text is parsed together with a label naming its symbol and field.
        return ApplyJpxTickRules(operation, WorkflowForms.ApplyInstrumentIncrements(configuration,
            _incrementEditors[operation].ToDictionary(
                p => p.Key,
                p => new RunInstrumentConvention(WorkflowForms.ParseInstrumentIncrement(p.Value.Price.Text, $"{p.Key} price tick size"),
                    WorkflowForms.ParseInstrumentIncrement(p.Value.Quantity.Text, $"{p.Key} quantity step")),
                StringComparer.Ordinal)));
    }

    /// <summary>
    /// Carries visible increments and exchange zones across a dataset selection change, but only
    /// for a symbol that gains the second data kind.
    /// </summary>
    private void RetainAddedInputConventions(WorkflowOperation operation, DatasetManifest[] selected)
    {
        // Ids that are no longer in the catalog index are dropped before grouping.
        var previous = FormDatasetIds(operation).Select(id => _catalogIndex.ById.GetValueOrDefault(id)).Where(x => x is not null).ToArray();
        var nextIds = selected.Select(x => x.DatasetId).ToHashSet(StringComparer.Ordinal);
        var values = new Dictionary<string, RunInstrumentConvention>(StringComparer.Ordinal);
        var zones = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var group in previous.GroupBy(x => x.Metadata.Instrument.Symbol, StringComparer.Ordinal))
        {
            var previousKinds = group.Select(x => x.Metadata.Kind).ToHashSet();
            var currentKinds = selected.Where(x => x.Metadata.Instrument.Symbol == group.Key).Select(x => x.Metadata.Kind).ToHashSet();
            // For example, a symbol that had only a Bar dataset and now has Bar and Trade is
            // carried over. A symbol that had both kinds, or whose earlier dataset was removed, is
            // skipped.
            if (!group.All(x => nextIds.Contains(x.DatasetId)) || previousKinds.Count != 1) continue;
            if (!previousKinds.All(k => k is DataKind.Bar or DataKind.Trade) ||
                !currentKinds.SetEquals([DataKind.Bar, DataKind.Trade])) continue;
            // Increments are carried only when this symbol's editor exists. The
            // "observed-estimate" tag on a box keeps its value marked as an estimate.
            if (_incrementEditors.TryGetValue(operation, out var editors) &&
                editors.TryGetValue(group.Key, out var visible))
            {
                values[group.Key] = new RunInstrumentConvention(Parse(visible.Price.Text), Parse(visible.Quantity.Text))
                {
                    PriceTickIsEstimate = Equals(visible.Price.Tag, "observed-estimate"),
                    QuantityStepIsEstimate = Equals(visible.Quantity.Tag, "observed-estimate")
                };
            }
            // Zones are carried independently of the increments. A zone text that cannot be parsed
            // is skipped, and its symbol keeps no saved zone.
            if (_zoneEditors.TryGetValue(operation, out var zoneEditors) &&
                zoneEditors.TryGetValue(group.Key, out var zone))
            {
                try
                {
                    zones[group.Key] = WorkflowForms.ParseExchangeTimeZone(zone.Text);
                }
                catch (Exception zoneException) when (zoneException is ArgumentException or FormatException)
                {
                }
            }
        }
        var nextSelection = RunInstrumentConventions.SelectionKey(nextIds);
        foreach (var instrument in values.Keys)
        {
            // The JPX confirmation is re-keyed from the old selection to the new one, and only for
            // symbols whose increments were carried.
            var old = (operation, RunInstrumentConventions.SelectionKey(previous.Select(x => x.DatasetId)), instrument);
            if (_jpxRawConfirmations.TryGetValue(old, out var confirmed))
                _jpxRawConfirmations[(operation, nextSelection, instrument)] = confirmed;
        }
        // The staged values go under the new selection key, so the next refresh uses them only if
        // it sees that selection.
        if (values.Count > 0) _loadedIncrements[operation] = (nextSelection, values);
        if (zones.Count > 0) { _savedExchangeZones[operation] = zones; _savedZoneSelections[operation] = nextSelection; }
    }
}
