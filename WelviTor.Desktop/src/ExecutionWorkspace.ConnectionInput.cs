/*
 * Reads and validates the execution connection settings from the workspace editors. Bad input is
 * shown by theming the control as invalid and throwing ExecutionException, and the result is an
 * ExecutionConnection checked by ExecutionProtocol.ValidateConnection. _executionInvalidInputs
 * links MarkExecutionInputError and ClearExecutionInputError, and editing a watched editor clears
 * its mark. Each connection attempt is bracketed by Begin and EndExecutionConnectionAttempt, which
 * own the cancellation source and progress timer. The file also shows FX reference status, fetches
 * daily rates only when arming, and gates direct trading on a readiness check that returns the
 * first blocking issue.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using WelviTor.Charting;
using WelviTor.Data;
using WelviTor.Execution;
using WelviTor.Studio;
using WelviTor.StrategyHost;
using WelviTor.Workspace;

namespace WelviTor.Desktop;

public sealed partial class ExecutionWorkspace : UserControl
{
    /// <summary>
    /// Besides adding the guidance box, this subscribes TextChanged and Tick handlers, so each
    /// further call would add another copy of every handler.
    /// </summary>
    private void BuildExecutionMappingGuidance(StackPanel body)
    {
        TextBox guidance = new()
        {
            Text = MappingGuidance,
            IsReadOnly = true,
            // Interactive read-only text remains visible during window resizing without using WPF's
            // disabled visual treatment, which made setup instructions appear washed out.
            IsReadOnlyCaretVisible = true,
            TextWrapping = TextWrapping.Wrap,
            AcceptsReturn = true,
            MinHeight = 0,
            MaxHeight = 240,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalContentAlignment = VerticalAlignment.Top,
            Padding = new Thickness(10),
            BorderThickness = new Thickness(0)
        };
        IntegrationControls.Identify(guidance, "ExecutionMappingGuidance");
        body.Children.Add(guidance);
        foreach (var editor in new[] { ExecutionInstrumentsEditor, ExecutionAccountKeyEditor, ExecutionClientKeyEditor, ExecutionCurrencyEditor })
        {
            // Each lambda captures its own loop variable, so typing in one editor clears only that
            // editor's invalid mark.
            editor.TextChanged += (_, _) => ClearExecutionInputError(editor);
        }
        // The tick re-renders the presentation so that elapsed connect progress keeps updating
        // while the timer runs between Begin and EndExecutionConnectionAttempt.
        _executionConnectProgressTimer.Tick += (_, _) => UpdateExecutionPresentation();
    }

    /// <summary>
    /// Parses the JSON catalogue, enforces 1 to 32 entries, passes it through RestoreCatalogue,
    /// then validates it. Every failure marks the instruments editor and throws ExecutionException
    /// with code "InstrumentMapping".
    /// </summary>
    private ExecutionInstrument[] ReadValidatedExecutionMappings()
    {
        ClearExecutionInputError(ExecutionInstrumentsEditor);
        ExecutionInstrument[]? instruments;
        try
        {
            // Text over 131,072 characters throws JsonException before parsing, so it reaches the
            // same catch and message as malformed JSON.
            if (ExecutionInstrumentsEditor.Text.Length > 131_072)
            {
                throw new JsonException();
            }
            instruments = JsonSerializer.Deserialize<ExecutionInstrument[]>(ExecutionInstrumentsEditor.Text, Json);
        }
        catch (JsonException)
        {
            MarkExecutionInputError(ExecutionInstrumentsEditor);
            throw new ExecutionException("InstrumentMapping", "The saved instrument catalogue contains invalid data. Clear the staged catalogue and add verified instruments again with Find instrument.");
        }
        // A JSON null literal gives null and "[]" gives length 0; both fail here, as do 33 or more
        // entries.
        if (instruments is null || instruments.Length is < 1 or > 32)
        {
            MarkExecutionInputError(ExecutionInstrumentsEditor);
            throw new ExecutionException("InstrumentMapping", "Add between 1 and 32 instruments with Find instrument in Strategy, then choose Apply instruments. Your account connection is separate.");
        }
        // RestoreCatalogue receives the selected broker and the trimmed currency text, and its
        // result replaces the parsed array before validation.
        instruments = LightspeedStockPriceRules.RestoreCatalogue(
            SelectedExecutionBroker,
            ExecutionCurrencyEditor.Text.Trim(),
            instruments);
        try
        {
            // Placeholder account, client and currency values let the catalogue be validated
            // before the real connection fields are filled in. The validator's message is carried
            // into the user-facing error.
            ExecutionProtocol.ValidateConnection(new ExecutionConnection(
                SelectedExecutionBroker, BrokerEnvironment.Simulation,
                "validation-account", "validation-client", "USD", instruments));
        }
        catch (ExecutionException exception)
        {
            MarkExecutionInputError(ExecutionInstrumentsEditor);
            throw new ExecutionException("InstrumentMapping", "Review the selected instruments: " + exception.Message + " Remove an invalid instrument and resolve its broker details again with Find instrument.");
        }
        return instruments;
    }

    /// <summary>
    /// Checks the account key, client key, currency and environment in that order and throws on the
    /// first failure, so one call marks at most one field. It starts with an empty instrument list,
    /// which may be replaced by the grid rows, and ends with ValidateConnection.
    /// </summary>
    private ExecutionConnection ReadValidatedExecutionConnection()
    {
        DemandSaxoSignInContext();
        ExecutionInstrument[] instruments = [];
        // Trimmed text must be 1 to 256 characters with no control characters. For example, "  abc
        // " passes as "abc", while whitespace alone trims to empty and fails.
        void Required(TextBox editor, string name)
        {
            ClearExecutionInputError(editor);
            string value = editor.Text.Trim();
            if (value.Length is < 1 or > 256 || value.Any(char.IsControl))
            {
                MarkExecutionInputError(editor);
                throw new ExecutionException("ConnectionInput", $"Enter the {name} for the selected broker and environment.");
            }
        }
        // Only the field label in the error message depends on the selected broker; the length and
        // control-character rules are the same.
        Required(ExecutionAccountKeyEditor, SelectedExecutionBroker == BrokerProvider.Saxo ? "Saxo AccountKey (not AccountId)" : "broker account identifier");
        Required(ExecutionClientKeyEditor, SelectedExecutionBroker == BrokerProvider.Saxo ? "Saxo ClientKey" : "client or gateway identifier");
        ClearExecutionInputError(ExecutionCurrencyEditor);
        // One provider ignores the currency editor and uses the fixed code "XXX", which passes the
        // check below. Other providers must enter exactly three letters A to Z, so "usd" or "US"
        // fails.
        string currency = SelectedExecutionBroker == BrokerProvider.InteractiveBrokers
            ? "XXX"
            : ExecutionCurrencyEditor.Text.Trim();
        if (currency.Length != 3 || currency.Any(c => c is < 'A' or > 'Z'))
        {
            MarkExecutionInputError(ExecutionCurrencyEditor);
            throw new ExecutionException("ConnectionInput", "Enter the account currency as a three-letter uppercase code, matching the broker account.");
        }
        // Because the throw sits inside the conditional expression, a missing environment raises
        // an error without marking any editor.
        BrokerEnvironment environment = ExecutionEnvironmentSelector.SelectedItem is BrokerEnvironment selected
            ? selected
            : throw new ExecutionException("ConnectionInput", "Select Simulation or Live to match your broker credentials.");
        // The flag is true only for the matching provider with the box checked; a null IsChecked
        // counts as unchecked.
        ExecutionConnection connection = new(
            SelectedExecutionBroker, environment,
            ExecutionAccountKeyEditor.Text.Trim(), ExecutionClientKeyEditor.Text.Trim(),
            currency, instruments)
        {
            QuoteSymbols = [],
            LightspeedMarginShortSelling = SelectedExecutionBroker == BrokerProvider.Lightspeed &&
                ExecutionLightspeedMarginShortSelling.IsChecked == true
        };
        // For this provider, the grid rows are tried as the instruments when no setup scope is
        // recorded or it matches the current scope.
        if (connection.Provider == BrokerProvider.Lightspeed &&
            (_executionSetupScope is null || _executionSetupScope == CurrentExecutionScope()))
        {
            try
            {
                ExecutionConnection editorConnection = connection with { Instruments = ReadExecutionInstrumentRows() };
                ExecutionProtocol.ValidateConnection(editorConnection);
                // Only a structurally identical account may retain staged mappings while a
                // journal recovery requires a connection.
                ExecutionConnection? expected = _session.GetExecutionJournalRecovery(JournalScopeId).RequiredConnection;
                // With no recovery requirement the grid instruments are taken. Otherwise they are
                // taken only if the account matches and mappings are preserved; if not, the
                // connection keeps its empty instrument list.
                if (expected is null || (ExecutionConnectionIdentity.SameAccount(expected, editorConnection) &&
                    ExecutionConnectionIdentity.PreservesMappings(expected, editorConnection)))
                {
                    connection = editorConnection;
                }
            }
            catch (Exception exception) when (exception is JsonException or ArgumentException or ExecutionException)
            {
                // Connection editing remains usable while an instrument-grid row is being retyped or
                // is invalid.
            }
        }
        // This runs on whichever connection was chosen. Grid errors swallowed above surface only
        // if this connection also fails, and any failure here propagates to the caller.
        ExecutionProtocol.ValidateConnection(connection);
        return connection;
    }

    /// <summary>
    /// Adds the control to _executionInvalidInputs and binds invalid theme resources, plus the
    /// caret brush for text boxes. For the instruments editor the grid is flagged and brought into
    /// view first, so the editor itself is scrolled to last.
    /// </summary>
    private void MarkExecutionInputError(Control input)
    {
        _executionInvalidInputs.Add(input);
        StudioTheme.SetIsInvalid(input, true);
        StudioTheme.Bind(input, Control.BackgroundProperty, "Studio.InvalidBackground");
        StudioTheme.Bind(input, Control.ForegroundProperty, "Studio.InvalidText");
        StudioTheme.Bind(input, Control.BorderBrushProperty, "Studio.InvalidBorder");
        if (input is TextBox)
        {
            StudioTheme.Bind(input, TextBoxBase.CaretBrushProperty, "Studio.InvalidText");
        }
        if (input == ExecutionInstrumentsEditor && ExecutionInstrumentGrid is not null)
        {
            StudioTheme.SetIsInvalid(ExecutionInstrumentGrid, true);
            ExecutionInstrumentGrid.BringIntoView();
        }
        input.BringIntoView();
    }

    /// <summary>
    /// The grid flag is cleared unconditionally. The other resets run only when Remove succeeds, so
    /// clearing a control that was never marked leaves its values untouched. ClearValue undoes the
    /// bindings set in MarkExecutionInputError.
    /// </summary>
    private void ClearExecutionInputError(Control input)
    {
        if (input == ExecutionInstrumentsEditor && ExecutionInstrumentGrid is not null)
        {
            StudioTheme.SetIsInvalid(ExecutionInstrumentGrid, false);
        }
        if (!_executionInvalidInputs.Remove(input))
        {
            return;
        }
        StudioTheme.SetIsInvalid(input, false);
        input.ClearValue(Control.BackgroundProperty);
        input.ClearValue(Control.ForegroundProperty);
        input.ClearValue(Control.BorderBrushProperty);
        if (input is TextBox)
        {
            input.ClearValue(TextBoxBase.CaretBrushProperty);
        }
    }

    /// <summary>
    /// Resets the user-cancel flag and creates a source that cancels itself after 45 seconds, using
    /// _executionClock when set and otherwise system time. It then restarts the stopwatch and
    /// timer. Pair each call with EndExecutionConnectionAttempt, which disposes the source.
    /// </summary>
    private void BeginExecutionConnectionAttempt()
    {
        _executionConnectCancelledByUser = false;
        _executionConnectCancellation = new CancellationTokenSource(TimeSpan.FromSeconds(45), _executionClock ?? TimeProvider.System);
        _executionConnectWatch.Restart();
        _executionConnectProgressTimer.Start();
        UpdateExecutionPresentation();
    }

    private void EndExecutionConnectionAttempt()
    {
        _executionConnectProgressTimer.Stop();
        _executionConnectWatch.Stop();
        // Nulling the source after disposal makes a later CancelExecutionConnection return without
        // doing anything.
        _executionConnectCancellation?.Dispose();
        _executionConnectCancellation = null;
    }

    /// <summary>
    /// Has no effect outside an attempt. The flag is set before Cancel so that code observing the
    /// cancellation can tell a user cancel from the 45-second timeout.
    /// </summary>
    public void CancelExecutionConnection()
    {
        if (_executionConnectCancellation is null)
        {
            return;
        }
        _executionConnectCancelledByUser = true;
        _executionConnectCancellation.Cancel();
        UpdateExecutionPresentation();
    }

    public CheckBox ExecutionReferenceFxFallback { get; } = new();
    public TextBlock ExecutionReferenceFxStatus { get; } = new();

    private void BuildExecutionCurrencyReference(Panel body)
    {
        IntegrationControls.Check(
            ExecutionReferenceFxFallback,
            "Use public daily FX estimates when broker FX quotes are unavailable",
            "ExecutionReferenceFxFallback");
        IntegrationControls.Identify(ExecutionReferenceFxStatus, "ExecutionReferenceFxStatus");
        StudioTheme.Bind(ExecutionReferenceFxStatus, TextBlock.ForegroundProperty, "Studio.Muted");
        body.Children.Add(ExecutionReferenceFxFallback);
        body.Children.Add(ExecutionReferenceFxStatus);
        // Both handlers re-render the status text, so it follows the checkbox in either direction.
        ExecutionReferenceFxFallback.Checked += (_, _) => RefreshExecutionCurrencyReference();
        ExecutionReferenceFxFallback.Unchecked += (_, _) => RefreshExecutionCurrencyReference();
    }

    // Fetch the daily rates only when arming a foreign-currency instrument. The published screen
    // continues to display its last fetched value without re-requesting on every refresh tick.
    private async Task<ExecutionDailyCurrencyRates?> ReferenceRatesForArmingAsync()
    {
        // Returns null when the fallback is off, there is no connection, or every instrument's
        // currency (null meaning the account currency) equals the account currency. For example, a
        // USD account with a USD instrument and a null-currency instrument gives null, while a EUR
        // instrument goes on to load rates.
        ExecutionConnection? connection = _execution?.Snapshot.Connection;
        if (ExecutionReferenceFxFallback.IsChecked != true || connection is null ||
            connection.Instruments.All(i => (i.Currency ?? connection.Currency) == connection.Currency))
        {
            return null;
        }
        DateTimeOffset now = (_executionClock ?? TimeProvider.System).GetUtcNow();
        // Rates are reloaded when none are cached or the cached date is not today's UTC date; if
        // loading still leaves none, the method returns null.
        if (_stockDefaultRates is null || _stockDefaultRates.Date != DateOnly.FromDateTime(now.UtcDateTime))
        {
            await LoadStockDefaultRatesAsync();
        }
        if (_stockDefaultRates is null) return null;
        // PerEuro is copied into a new ordinal dictionary, so the returned rates do not share the
        // cached dictionary. Validate may throw before anything is returned.
        var rates = new ExecutionDailyCurrencyRates(
            _stockDefaultRates.Date,
            new Dictionary<string, decimal>(_stockDefaultRates.PerEuro, StringComparer.Ordinal));
        rates.Validate();
        return rates;
    }

    /// <summary>
    /// Rebuilds the FX status text from the current snapshot or, before arming, from the checkbox
    /// and cached daily rates.
    /// </summary>
    private void RefreshExecutionCurrencyReference()
    {
        if (ExecutionReferenceFxStatus is null)
        {
            return;
        }
        ExecutionSnapshot? snapshot = _execution?.Snapshot;
        bool hasSnapshotReferenceRates = snapshot?.Risk is not null;
        // Once a snapshot carries Risk, the checkbox is locked and the status reflects what arming
        // captured. It is also locked while execution or the live feed is busy.
        ExecutionReferenceFxFallback.IsEnabled = !hasSnapshotReferenceRates && !_executionBusy && !_liveFeedBusy;
        // If armed with Risk but no ReferenceCurrencyRates, the public fallback is reported as off
        // even when the box is checked.
        bool usePublicFallback = hasSnapshotReferenceRates
            ? snapshot!.Risk!.ReferenceCurrencyRates is not null
            : ExecutionReferenceFxFallback.IsChecked == true;
        // Prefer the rates captured with this arming; the stored daily value is only the display fallback.
        ExecutionDailyCurrencyRates? rates = hasSnapshotReferenceRates
            ? snapshot!.Risk!.ReferenceCurrencyRates
            : _stockDefaultRates is { } d
                ? new ExecutionDailyCurrencyRates(d.Date, new Dictionary<string, decimal>(d.PerEuro, StringComparer.Ordinal))
                : null;
        var lines = new List<string>
        {
            usePublicFallback
                ? "FX conversion: current broker quotes first; ECB daily reference estimates as fallback for account-value limits. Stock order prices stay in the trading currency."
                : "FX conversion: current broker quotes only. Same-currency instruments need no FX rate."
        };
        if (usePublicFallback)
        {
            // The literal 4 is interpolated as a fixed number of expiry days.
            lines.Add(rates is null
                ? "Public reference rates will be requested when arming a foreign-currency instrument. No estimate is available yet."
                : $"ECB publication date: {rates.Date:yyyy-MM-dd}. Estimates expire after {4} calendar days; re-arm to refresh them.");
        }
        ExecutionConnection? connection = snapshot?.Connection;
        if (connection is not null)
        {
            DateTimeOffset now = (_executionClock ?? TimeProvider.System).GetUtcNow();
            // The quote-age limit comes from the risk settings, or 60,000 ms when there is no
            // Risk.
            int maximumQuoteAge = snapshot!.Risk?.MaximumMarketAgeMilliseconds ?? 60_000;
            // Produces one line per distinct foreign currency and looks up the quote of the first
            // instrument in each group. For example, a USD account with two EUR instruments and
            // one GBP instrument yields two lines, EUR using the first EUR instrument's quote.
            foreach (var instrument in connection.Instruments
                .Where(instrument => instrument.Currency != connection.Currency)
                .GroupBy(instrument => instrument.Currency, StringComparer.Ordinal)
                .Select(group => group.First()))
            {
                BrokerQuote? quote = snapshot.Broker?.Quotes.FirstOrDefault(quote =>
                    quote.Symbol.Equals(instrument.Symbol, StringComparison.Ordinal) &&
                    // A broker quote is in its instrument's currency; only one carrying a
                    // conversion to the account currency can give a rate.
                    quote.CurrencyToAccountRate is not null);
                decimal? brokerRate = ExecutionDailyCurrencyRates.BrokerRate(
                    quote, now, maximumQuoteAge);
                decimal? dailyRate = usePublicFallback
                    ? rates?.Rate(instrument.Currency, connection.Currency, now)
                    : null;
                // A valid broker rate wins; the daily estimate is considered only when the public
                // fallback is on, and the suffix names whichever source supplied the value.
                decimal? effective = brokerRate ?? dailyRate;
                lines.Add(
                    instrument.Currency + " → " + connection.Currency + ": " +
                    (effective?.ToString("0.########", System.Globalization.CultureInfo.InvariantCulture) ?? "unavailable") +
                    (brokerRate is not null ? " · broker quote" : dailyRate is not null ? " · ECB daily estimate" : " · update FX rates before trading"));
            }
        }
        ExecutionReferenceFxStatus.Text = string.Join("\n", lines);
    }

    /// <summary>
    /// Builds the Live acknowledgement checkbox and a muted, wrapping text block for the Live
    /// reason.
    /// </summary>
    private FrameworkElement BuildDirectTradingControls()
    {
        var body = new StackPanel();
        IntegrationControls.Check(ExecutionLiveAcknowledgement, "I understand that Live mode can place real orders in the identified broker account.", "ExecutionAcknowledgeLive");
        body.Children.Add(ExecutionLiveAcknowledgement);
        _executionLiveReason.TextWrapping = TextWrapping.Wrap;
        _executionLiveReason.Margin = new Thickness(0, 6, 0, 6);
        StudioTheme.Bind(_executionLiveReason, TextBlock.ForegroundProperty, "Studio.Muted");
        body.Children.Add(_executionLiveReason);
        return body;
    }

    /// <summary>
    /// Returns the first blocking message, or null when trading may proceed. Order: reconciled or
    /// armed state with a complete broker snapshot, environment authorization, required symbols,
    /// unresolved requests, snapshot age, Live authorization and acknowledgement, then quotes.
    /// </summary>
    internal string? DirectTradingReadinessIssue(IEnumerable<string> symbols, bool positionAction = false)
    {
        ExecutionSnapshot? snapshot = CurrentExecutionSnapshot;
        if (snapshot?.State is not (ExecutionState.Reconciled or ExecutionState.Armed) || snapshot.Broker?.Complete != true)
        {
            return "Connect and Reconcile account in Connection before submitting or starting a strategy.";
        }
        string[] required = [.. symbols.Distinct(StringComparer.Ordinal)];
        ExecutionConnection? snapshotConnection = snapshot.Connection;
        if (snapshotConnection is not null)
        {
            string? environmentIssue = OwnerWindow.OnlineExecutionAuthorizationIssue(snapshotConnection.Environment);
            if (environmentIssue is not null)
            {
                return environmentIssue;
            }
        }
        // An empty symbol list is itself an issue. Position actions ignore pending instrument
        // changes and check RequiredQuoteSymbols, while other actions check AppliedQuoteSymbols.
        if (required.Length == 0 || (!positionAction && HasPendingExecutionInstrumentChanges) ||
            required.Any(symbol => !(positionAction ? snapshot.RequiredQuoteSymbols : snapshot.AppliedQuoteSymbols)
                .Contains(symbol, StringComparer.Ordinal)))
        {
            return positionAction
                ? "The position instrument is not available in the reconciled account catalogue. Refresh Positions. No strategy instrument selection is required."
                : "Select and Apply instruments. Reconcile account runs automatically.";
        }
        ExecutionIntent? unresolved = ExecutionUnresolvedRequest(snapshot, required, !positionAction);
        if (unresolved is not null)
        {
            return ExecutionUnresolvedRequestGuidance(snapshot, unresolved);
        }
        DateTimeOffset now = (_executionClock ?? TimeProvider.System).GetUtcNow();
        // A capture time in the future also counts as stale. Without Risk the limit is 30,000 ms,
        // so a snapshot captured 31 s ago fails.
        if (now < snapshot.Broker.CapturedUtc ||
            (now - snapshot.Broker.CapturedUtc).TotalMilliseconds > (snapshot.Risk?.MaximumReconcileAgeMilliseconds ?? 30_000))
        {
            return "The account snapshot is stale. Reconcile account in Connection.";
        }
        if (snapshot.Connection?.Environment == BrokerEnvironment.Live)
        {
            if (OwnerWindow.HasLiveExecutionAuthorization != true)
            {
                return OwnerWindow.LiveExecutionAuthorizationHelp;
            }
            if (ExecutionLiveAcknowledgement.IsChecked != true)
            {
                return "Acknowledge Live trading in Connection before submitting or starting a strategy.";
            }
        }
        return ExecutionQuoteReadinessIssue(snapshot, snapshot.Risk, now, required);
    }

    /// <summary>
    /// Converts a readiness message into ExecutionException with code "ExecutionNotReady".
    /// </summary>
    internal void ValidateDirectTradingReadiness(IEnumerable<string> symbols, bool positionAction = false)
    {
        string? issue = DirectTradingReadinessIssue(symbols, positionAction);
        if (issue is not null) throw new ExecutionException("ExecutionNotReady", issue);
    }

    /// <summary>
    /// DemandExecutionFeature always runs first. If the snapshot is already Armed with Risk, the
    /// method returns without revalidating; otherwise it checks readiness and prepares trading with
    /// the deduplicated symbols and both acknowledgements.
    /// </summary>
    private async Task EnsureDirectTradingAsync(IEnumerable<string> symbols, bool acknowledgeTrustedCode = true)
    {
        string[] required = [.. symbols.Distinct(StringComparer.Ordinal)];
        DemandExecutionFeature();
        if (RequireExecution().Snapshot is { State: ExecutionState.Armed, Risk: not null })
        {
            return;
        }
        ValidateDirectTradingReadiness(required);
        await RequireExecution().PrepareTradingAsync(
            ExecutionLiveAcknowledgement.IsChecked == true,
            acknowledgeTrustedCode,
            required);
    }
}
