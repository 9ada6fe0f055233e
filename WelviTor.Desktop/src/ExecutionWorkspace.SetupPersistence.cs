/*
 * Keeps a separate execution setup for each broker account in one tab, keyed by the profile's
 * scope id, and validates that setup when it is saved or loaded. Each setup holds the connection
 * profile with its credential blanked, the instrument catalogue JSON and the strategy instance
 * drafts. CacheCurrentExecutionSetup copies the widgets into _executionAccountSetups.
 * AcceptConnectedExecutionSetupScope and RestoreProfileExecutionSetup switch the active scope and
 * then apply the stored setup or reset the rows. The _restoringExecutionSetup and
 * _loadingExecutionProfile flags stop caching and persisting while a swap writes to the widgets.
 * The Demand methods throw when the drafts on screen belong to a different scope than the current
 * profile.
 */
using Microsoft.Win32;
using WelviTor.Activation;
using WelviTor.Data;
using WelviTor.Engine;
using WelviTor.Execution;
using WelviTor.Studio;
using WelviTor.StrategyHost;
using WelviTor.Workspace;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace WelviTor.Desktop;
public sealed partial class ExecutionWorkspace : UserControl
{
    /// <summary>
    /// Stores the displayed setup under the cached scope, with "" used when there is no scope. If
    /// the profile widgets now show a different scope, the drafts are stored under the previous
    /// scope, using that scope's confirmed connection, so they are not filed under the pending one.
    /// Otherwise the connection is built from the widgets.
    /// </summary>
    private void CacheCurrentExecutionSetup()
    {
        // Skipped while a restore is writing to the widgets, so a half-applied setup is never
        // cached.
        if (!_executionSetupReady || _restoringExecutionSetup)
        {
            return;
        }
        string? scope = CurrentExecutionScope();
        ExecutionProfile? currentConnection = null;
        // With no confirmed connection for the previous scope there is nothing to attach the
        // drafts to, so nothing is cached.
        if (_executionSetupScope is string previous && scope != previous)
        {
            // The changed widgets already present the pending profile. Preserve
            // the confirmed account's draft rows and its dependent selections so
            // the disconnected multi-account editor cannot overwrite them.
            if (!_executionAccountSetups.TryGetValue(previous, out ExecutionAccountSetup? confirmed)
                || confirmed.Connection is null)
            {
                return;
            }
            ReadExecutionInstrumentRows();
            currentConnection = confirmed.Connection with { Credential = "", InstrumentsJson = ExecutionInstrumentsEditor.Text };
            scope = previous;
        }
        else if (scope is not null)
        {
            ReadExecutionInstrumentRows();
            // The credential is always blanked. ValidateExecutionSetupAccount rejects any
            // connection that carries one.
            ExecutionProfile profile = CurrentExecutionProfile("") with { Credential = "" };
            // The endpoint is normalized for the broker. The environment falls back to Simulation
            // when the selector holds no BrokerEnvironment.
            currentConnection = profile with
            {
                Endpoint = ExecutionProfileScope.NormalizeEndpoint(
                    SelectedExecutionBroker,
                    ExecutionEnvironmentSelector.SelectedItem is BrokerEnvironment environment ? environment : BrokerEnvironment.Simulation,
                    ExecutionEndpointEditor.Text)
            };
        }
        // Symbols are sorted ordinally so saved output is stable. Without a scope there is no
        // catalogue, and validation would reject any symbol, so the symbols are dropped.
        ExecutionSavedStrategy[] strategies = _executionInstances.Select(draft => new ExecutionSavedStrategy(
            draft.Id,
            draft.Name,
            draft.SourceKey,
            draft.SourceName,
            draft.ParametersJson,
            scope is null
                ? []
                : draft.Symbols.Order(StringComparer.Ordinal).ToArray(),
            draft.Mode,
            draft.BarSeconds,
            draft.ParameterSetName) { AutomaticUpdates = draft.AutomaticUpdates }).ToArray();
        ExecutionAccountSetup setup = new(
            currentConnection,
            _selectedExecutionInstance?.Id,
            strategies);
        // Validating before storing means an invalid setup throws and leaves the previous entry
        // for this scope in place.
        ValidateExecutionSetupAccount(setup);
        // The 32-account cap matches ValidateExecutionSetup's limit. Replacing an existing key is
        // still allowed once the cap is reached.
        if (!_executionAccountSetups.ContainsKey(scope ?? "") && _executionAccountSetups.Count >= 32)
        {
            throw new InvalidDataException("This tab already retains setup for 32 accounts. Use another tab for a different account.");
        }
        // A null scope maps to "", the same key that ValidateExecutionSetup derives from a missing
        // connection.
        _executionAccountSetups[scope ?? ""] = setup;
        _executionSetupScope = scope;
    }
    /// <summary>
    /// Saves through the owner window's layout save, but only outside every load or restore phase,
    /// so a partially applied setup is not written.
    /// </summary>
    internal void PersistExecutionSetup()
    {
        if (!_executionSetupReady || _restoringExecutionSetup || _loadingExecutionProfile
            || _loadingExecutionInstance)
        {
            return;
        }
        OwnerWindow.SaveExecutionWorkspaceLayout();
    }
    /// <summary>
    /// Runs when a connection confirms a scope. The old drafts are cached first, and then the new
    /// scope is adopted.
    /// </summary>
    private void AcceptConnectedExecutionSetupScope()
    {
        string? scope = CurrentExecutionScope();
        if (scope is null || scope == _executionSetupScope)
        {
            return;
        }
        string? previous = _executionSetupScope;
        // This must run before _executionSetupScope changes. When previous is null, the cache
        // takes the widget branch and stores the current rows under the newly connected scope.
        CacheCurrentExecutionSetup();
        _executionSetupScope = scope;
        // On the first scope the displayed drafts simply become that account's setup, so nothing
        // is replaced.
        if (previous is null)
        {
            return;
        }
        // The flag stops the widget edits inside ApplyExecutionSetup from re-caching. The finally
        // block clears it even when applying throws.
        _restoringExecutionSetup = true;
        try
        {
            if (_executionAccountSetups.TryGetValue(scope, out ExecutionAccountSetup? saved))
            {
                ApplyExecutionSetup(saved, restoreConnection: false);
            }
            else if (previous != scope)
            {
                ResetExecutionSetupRows();
            }
        }
        finally
        {
            _restoringExecutionSetup = false;
        }
    }
    /// <summary>
    /// Throws before any instrument choice while the profile widgets differ from the scope that
    /// owns the displayed drafts. It does nothing until a scope has been set.
    /// </summary>
    private void DemandExecutionSetupInstrumentScope()
    {
        if (_executionSetupScope is not null && CurrentExecutionScope() != _executionSetupScope)
        {
            throw new ExecutionException("InstrumentMapping", "The displayed strategy setup belongs to the previous connection profile. Restore that profile, or explicitly load or connect the intended account before choosing its instruments. The existing draft has been retained.");
        }
    }
    /// <summary>
    /// Leaves one fresh strategy instance, because a saved account needs at least one strategy. It
    /// also clears both consent checkboxes.
    /// </summary>
    private void ResetExecutionSetupRows()
    {
        ExecutionInstrumentsEditor.Text = "[]";
        _executionInstances.Clear();
        _selectedExecutionInstance = null;
        AddExecutionStrategyInstance(duplicateSelected: false);
        ExecutionTrustedCodeAcknowledgement.IsChecked = false;
        ExecutionLiveAcknowledgement.IsChecked = false;
    }
    /// <summary>
    /// Writes a stored setup into the widgets. The previous _loadingExecutionProfile value is
    /// restored in the finally block, so a nested call leaves an outer load still marked as
    /// loading.
    /// </summary>
    private void ApplyExecutionSetup(ExecutionAccountSetup saved, bool restoreConnection)
    {
        bool wasLoading = _loadingExecutionProfile;
        _loadingExecutionProfile = true;
        try
        {
            ExecutionProfile? connection = saved.Connection;
            // Connection fields are written only on request. The credential editor is cleared
            // because stored setups never hold a credential.
            if (restoreConnection && connection is not null)
            {
                _executionCurrencyIsExplicit = true;
                ExecutionCredentialEditor.Clear();
                ExecutionBrokerSelector.SelectedItem = connection.Provider;
                ExecutionEnvironmentSelector.SelectedItem = connection.Environment;
                ExecutionEndpointEditor.Text = connection.Endpoint;
                ExecutionAccountKeyEditor.Text = connection.AccountKey;
                ExecutionClientKeyEditor.Text = connection.ClientKey;
                ExecutionCurrencyEditor.Text = connection.Currency;
                ExecutionRouteEditor.Text = connection.Route;
                ExecutionCertificatePinEditor.Text = connection.CertificatePin;
                ExecutionLightspeedMarginShortSelling.IsChecked =
                    connection.Provider == BrokerProvider.Lightspeed
                    && connection.LightspeedMarginShortSelling;
                RestoreSaxoAuthentication(connection);
                _editedExecutionScope = connection.ScopeId;
            }
            // A setup without a connection gets an empty catalogue.
            ExecutionInstrumentsEditor.Text = saved.Connection?.InstrumentsJson ?? "[]";
            // For Lightspeed the catalogue text is replaced with the rows as parsed and serialized
            // again.
            if (SelectedExecutionBroker == BrokerProvider.Lightspeed)
            {
                ExecutionInstrumentsEditor.Text = JsonSerializer.Serialize(
                    ReadExecutionInstrumentRows(), Json);
            }
            _executionInstances.Clear();
            _selectedExecutionInstance = null;
            // The display name comes from the currently validated strategies when the key is
            // found. A missing key keeps the old name behind an "Unavailable validated strategy ·
            // " prefix that is never added twice. For example, "X" becomes "Unavailable validated
            // strategy · X", and restoring again leaves it as it is.
            foreach (ExecutionSavedStrategy row in saved.Strategies)
            {
                _executionInstances.Add(new StrategyInstanceDraft
                {
                    Id = row.Id,
                    Name = row.Name,
                    SourceKey = row.SourceKey,
                    SourceName = _executionStrategies.FirstOrDefault(x => x.Key == row.SourceKey) is { } s
                        ? s.LogicalName + " · " + s.StrategyType
                        : row.SourceKey is null ? "Choose a validated strategy"
                        : row.SourceName.StartsWith("Unavailable validated strategy", StringComparison.Ordinal)
                            ? row.SourceName
                            : "Unavailable validated strategy · " + row.SourceName,
                    ParametersJson = row.ParametersJson,
                    Symbols = new(row.Symbols, StringComparer.Ordinal),
                    Mode = row.Mode,
                    BarSeconds = row.BarSeconds,
                    ParameterSetName = row.ParameterSetName,
                    // Trust is deliberately not persisted for arbitrary code.
                    Trusted = false,
                    AutomaticUpdates = row.AutomaticUpdates
                });
            }
            RefreshExecutionInstanceRows();
            // Validation guarantees at least one strategy, so index 0 exists when no selection was
            // saved.
            SelectExecutionStrategyInstance(saved.SelectedInstanceId ?? _executionInstances[0].Id);
            ExecutionTrustedCodeAcknowledgement.IsChecked = false;
            ExecutionLiveAcknowledgement.IsChecked = false;
        }
        finally { _loadingExecutionProfile = wasLoading; }
        // These refreshes run after the loading flag is restored. A profile failure that
        // ProfileFailure accepts is reported, and the remaining refreshes still run.
        UpdateBrokerConfiguration();
        try { ReloadExecutionProfileList(); UpdateExecutionProfileStatus(); }
        catch (Exception ex) when (ProfileFailure(ex))
        { ErrorPresentation.ShowReport(_executionProfileStatus, ErrorRecovery.ProtectedProfile(ex, "Execution setup was restored, but saved credentials could not be opened for this Windows user.")); }
        RefreshExecutionInstrumentChoices();
        UpdateExecutionPresentation();
    }
    /// <summary>
    /// Called when a complete profile is restored. The scope is switched first. A stored setup is
    /// applied without overwriting the connection widgets the profile has just set.
    /// </summary>
    private void RestoreProfileExecutionSetup(ExecutionProfile profile)
    {
        string? previous = _executionSetupScope;
        _executionSetupScope = profile.ScopeId;
        _restoringExecutionSetup = true;
        try
        {
            if (_executionAccountSetups.TryGetValue(profile.ScopeId, out ExecutionAccountSetup? saved))
            {
                ApplyExecutionSetup(saved, restoreConnection: false);
                return;
            }
            // Rows are reset only when switching away from another scope. On the first scope the
            // current drafts are kept.
            if (previous is not null && previous != profile.ScopeId)
            {
                ResetExecutionSetupRows();
            }
            // Without a stored setup, the instrument catalogue comes from the profile itself.
            ExecutionInstrumentsEditor.Text = profile.InstrumentsJson;
            if (SelectedExecutionBroker == BrokerProvider.Lightspeed)
            {
                ExecutionInstrumentsEditor.Text = JsonSerializer.Serialize(
                    ReadExecutionInstrumentRows(), Json);
            }
            // The consent checkboxes give their decision no provenance.
            // Selecting another complete profile must therefore clear them and
            // require an explicit human decision for this account.
            ExecutionTrustedCodeAcknowledgement.IsChecked = false;
            ExecutionLiveAcknowledgement.IsChecked = false;
        }
        finally
        {
            _restoringExecutionSetup = false;
        }
    }
    /// <summary>
    /// Called before connecting. It first checks that the connection still matches the widgets, and
    /// then selects that account's journal.
    /// </summary>
    private void DemandExecutionSetupJournalScope(ExecutionConnection connection)
    {
        if (!MatchesExecutionSetupAccount(connection))
        {
            throw new ExecutionException("Journal", "The connection no longer matches the selected execution setup. Review the account settings before connecting.");
        }
        SelectExecutionAccountJournal(connection);
        ExecutionJournalRecovery recovery = _session.GetExecutionJournalRecovery(ActiveExecutionJournalScopeId);
        // A retained journal for the same account but a different complete profile scope is
        // refused, so its history is not mixed with another endpoint, route or certificate.
        if (recovery.Connection is not null && ExecutionConnectionIdentity.SameAccount(recovery.Connection, connection))
        {
            string? journalScope = ActiveExecutionJournalProfileScope;
            if (journalScope is not null && !string.Equals(journalScope, CurrentExecutionScope(), StringComparison.Ordinal))
            {
                throw new ExecutionException("Journal", "This tab retains a journal for a different complete connection profile. Restore its original account, endpoint, route and certificate settings, or use a separate execution tab for the different profile. The retained journal was not changed.");
            }
        }
    }
    /// <summary>
    /// Compares trimmed widget text with the connection. It is false while the widgets yield no
    /// scope.
    /// </summary>
    private bool MatchesExecutionSetupAccount(ExecutionConnection connection) =>
        CurrentExecutionScope() is not null
        && connection.Provider == SelectedExecutionBroker
        && connection.Environment == (BrokerEnvironment)ExecutionEnvironmentSelector.SelectedItem!
        && connection.AccountKey == ExecutionAccountKeyEditor.Text.Trim()
        && connection.ClientKey == ExecutionClientKeyEditor.Text.Trim()
        && connection.Currency == ExecutionCurrencyEditor.Text.Trim();

    /// <summary>
    /// Merges instruments retained in a journal into the catalogue editor. Symbols missing from the
    /// editor are appended. Symbols already present must be equivalent, or the method throws before
    /// anything is written.
    /// </summary>
    private void MergeExecutionSetupJournalMappings(ExecutionInstrument[] retained)
    {
        List<ExecutionInstrument> rows = [.. ReadExecutionInstrumentRows()];
        bool changed = false;
        // The retained rows first pass through the Lightspeed price-rule catalogue restore, using
        // the selected broker and currency.
        foreach (ExecutionInstrument item in LightspeedStockPriceRules.RestoreCatalogue(
            SelectedExecutionBroker, ExecutionCurrencyEditor.Text.Trim(), retained))
        {
            ExecutionInstrument? current = rows.FirstOrDefault(x => x.Symbol == item.Symbol);
            if (current is null)
            {
                rows.Add(item);
                changed = true;
                continue;
            }
            // Builds a one-instrument connection from the widgets so the identity check compares
            // only the instrument mapping.
            ExecutionConnection currentScope = new(
                SelectedExecutionBroker,
                (BrokerEnvironment)ExecutionEnvironmentSelector.SelectedItem!,
                ExecutionAccountKeyEditor.Text.Trim(),
                ExecutionClientKeyEditor.Text.Trim(),
                ExecutionCurrencyEditor.Text.Trim(),
                [current]);
            if (!ExecutionConnectionIdentity.Equivalent(currentScope, currentScope with { Instruments = [item] }))
            {
                throw new InvalidDataException($"The saved catalogue and retained journal disagree on {item.Symbol}. Both were retained; review the account mapping before applying instruments.");
            }
        }
        // The merged list must pass connection validation before it replaces the editor text.
        // Quote symbols are left empty here.
        ExecutionProtocol.ValidateConnection(new ExecutionConnection(
            SelectedExecutionBroker,
            (BrokerEnvironment)ExecutionEnvironmentSelector.SelectedItem!,
            ExecutionAccountKeyEditor.Text.Trim(),
            ExecutionClientKeyEditor.Text.Trim(),
            ExecutionCurrencyEditor.Text.Trim(),
            rows.ToArray()) { QuoteSymbols = [] });
        string merged = JsonSerializer.Serialize(rows, Json);
        // The text is also rewritten when no row was added but the serialized form differs from
        // the current text.
        if (changed || merged != ExecutionInstrumentsEditor.Text)
        {
            ExecutionInstrumentsEditor.Text = merged;
        }
    }
    /// <summary>
    /// Checks a whole loaded setup. It needs version 1, 1 to 32 accounts, valid journal bindings
    /// and every account valid. Scopes must be unique, with a missing connection counted as "". The
    /// active scope, where null also counts as "", must be one of them. A journal profile scope,
    /// when present, must also be one of them. For example, two accounts with no connection give
    /// ["", ""] and fail as duplicates.
    /// </summary>
    internal static void ValidateExecutionSetup(ExecutionSetupState value)
    {
        if (value.Version != 1 || value.Accounts is not { Length: > 0 and <= 32 })
        {
            throw new InvalidDataException("The saved execution setup has an unsupported version or account count.");
        }
        ValidateExecutionAccountJournalBindings(value.JournalBindings);
        foreach (ExecutionAccountSetup account in value.Accounts)
        {
            ValidateExecutionSetupAccount(account);
        }
        var scopes = value.Accounts.Select(x => x.Connection?.ScopeId ?? "").ToArray();
        if (scopes.Distinct(StringComparer.Ordinal).Count() != scopes.Length
            || !scopes.Contains(value.ActiveScope ?? "", StringComparer.Ordinal)
            || value.JournalProfileScope is not null
               && !scopes.Contains(value.JournalProfileScope, StringComparer.Ordinal))
        {
            throw new InvalidDataException("The saved execution setup has duplicate or missing account identities.");
        }
    }
    /// <summary>
    /// Also used for live caching, so a draft that could not be reloaded is refused when it is
    /// cached.
    /// </summary>
    private static void ValidateExecutionSetupAccount(ExecutionAccountSetup account)
    {
        if (account is null || account.Strategies is not { Length: > 0 and <= 32 })
        {
            throw new InvalidDataException("The saved execution setup has an invalid strategy count.");
        }
        HashSet<string> symbols = new(StringComparer.Ordinal);
        if (account.Connection is { } connection)
        {
            // Reading ScopeId makes any exception from computing it surface here.
            _ = connection.ScopeId;
            connection.SaxoSignIn?.Validate();
            if (connection.SaxoSignIn is not null && connection.Provider != BrokerProvider.Saxo)
            {
                throw new InvalidDataException("PKCE settings require Saxo.");
            }
            // A stored connection must never carry a credential. The catalogue text is capped at
            // 131,072 characters.
            if (connection.Credential.Length != 0 || connection.InstrumentsJson.Length > 131_072)
            {
                throw new InvalidDataException("The saved execution setup contains invalid connection data.");
            }
            // The JSON literal null yields null and is rejected here.
            ExecutionInstrument[] parsed = JsonSerializer.Deserialize<ExecutionInstrument[]>(
                    connection.InstrumentsJson, Json)
                ?? throw new InvalidDataException("The saved execution catalogue is empty.");
            ExecutionProtocol.ValidateConnection(new ExecutionConnection(
                connection.Provider,
                connection.Environment,
                connection.AccountKey,
                connection.ClientKey,
                connection.Currency,
                parsed) { QuoteSymbols = [] });
            // The catalogue symbols become the only symbols a strategy may reference.
            symbols.UnionWith(parsed.Select(x => x.Symbol));
        }
        foreach (ExecutionSavedStrategy instance in account.Strategies)
        {
            // The id must be 1 to 64 ASCII letters, digits or hyphens, and the name 1 to 80
            // characters without control characters. There are size caps on the source,
            // parameters, set name and bar text. The mode must be a defined value. There can be at
            // most 32 symbols, each present in the catalogue and none repeated.
            if (instance is null || instance.Id is not { Length: >= 1 and <= 64 }
                || instance.Id.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-')
                || instance.Name is not { Length: >= 1 and <= 80 }
                || instance.Name.Any(char.IsControl)
                || instance.SourceKey?.Length > 512
                || instance.SourceKey?.Any(char.IsControl) == true
                || instance.SourceName is not { Length: <= 1_024 } || instance.SourceName.Any(char.IsControl)
                || instance.ParametersJson is not { Length: <= 65_536 }
                || instance.ParameterSetName is not { Length: <= 200 }
                || instance.ParameterSetName.Any(char.IsControl)
                || instance.BarSeconds is not { Length: <= 32 }
                || instance.BarSeconds.Any(char.IsControl)
                || !Enum.IsDefined(instance.Mode)
                || instance.Symbols is not { Length: <= 32 } || instance.Symbols.Any(x => x is null || !symbols.Contains(x))
                || instance.Symbols.Distinct(StringComparer.Ordinal).Count() != instance.Symbols.Length)
            {
                throw new InvalidDataException("The saved execution strategy setup is invalid.");
            }
            // Parameters must parse as a string-to-string map. The literal null is rejected.
            _ = JsonSerializer.Deserialize<Dictionary<string, string>>(
                instance.ParametersJson, Json) ?? throw new InvalidDataException("The saved strategy parameters are invalid.");
        }
        // Strategy ids must be unique. A selected id, when set, must name one of the strategies.
        if (account.Strategies.Select(x => x.Id).Distinct(StringComparer.Ordinal).Count()
                != account.Strategies.Length
            || account.SelectedInstanceId is not null
               && account.Strategies.All(x => x.Id != account.SelectedInstanceId))
        {
            throw new InvalidDataException("The saved execution strategy identities are invalid.");
        }
    }

    public DataGrid ExecutionStrategyInstancesGrid { get; }
    public TextBox ExecutionStrategyNameEditor { get; }
    public Button ExecutionUseSelectedSymbolButton { get; private set; }
    public Button AddExecutionStrategyButton { get; private set; }
    public Button DuplicateExecutionStrategyButton { get; private set; }
    public Button RemoveExecutionStrategyButton { get; private set; }
    /// <summary>
    /// A read-only wrapper over the live list, so it reflects later edits.
    /// </summary>
    public IReadOnlyList<StrategyInstanceDraft> ExecutionStrategyInstances => _executionInstances.AsReadOnly();
    public string? SelectedExecutionStrategyInstanceId => _selectedExecutionInstance?.Id;
    /// <summary>
    /// The dictionary indexer throws KeyNotFoundException for an unknown parameter name.
    /// </summary>
    public Control ExecutionParameterInput(string name) => _executionParameterInputs[name];
}
