/*
 * Keeps uncertain broker requests and faulted market observations under automatic re-checking, and
 * tells the operator where that process stands. UpdateExecutionRecoveryPolling decides from each
 * snapshot whether the timer runs and resets the shared recovery fields (_executionRecoveryKey,
 * attempt and failure counts, pause reason, next due times). CanRecoverExecution gates each
 * attempt on those due times, and RecoverExecutionObservationsAsync performs one read and then
 * reschedules with exponential backoff. ExecutionRecoveryStatusText and
 * UpdateExecutionReconciliationControls read the same fields to explain the state on the Journal
 * page. The rest wires the Saxo authentication choice into the account editors and restores or
 * captures the saved execution setup.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Win32;
using WelviTor.Charting;
using WelviTor.Data;
using WelviTor.Execution;
using WelviTor.Providers;
using WelviTor.StrategyHost;
using WelviTor.Workspace;
using static WelviTor.Desktop.DesktopStyle;

namespace WelviTor.Desktop;

public sealed partial class ExecutionWorkspace : UserControl
{
	/// <summary>
	/// Sets the review button's state, then picks the status text in priority order: broker-state
	/// recovery, then operator resolution, then an unresolved status (Unknown, Prepared,
	/// Acknowledged), then general text. Each case returns as soon as it applies.
	/// </summary>
	private void UpdateExecutionReconciliationControls()
	{
		var selected = ExecutionIntentsGrid.SelectedItem as ExecutionIntent;
		var snapshot = PresentationSnapshot;
		var recoveryText = ExecutionRecoveryStatusText;
		// With no selected row, the first unresolved request from the snapshot is used instead. A
		// null result means nothing blocks review, and the tooltip then falls back to the general
		// guidance.
		var clearance = ExecutionRecoveryReview.UnavailableReason(selected ?? ExecutionUnresolvedRequest(snapshot), snapshot?.Connection);
		if (ExecutionRecoveryReviewButton is not null)
		{
			var intent = selected ?? ExecutionUnresolvedRequest(snapshot);
			// Every condition must hold: no busy or closed flag, a Reconciled snapshot with no
			// strategy running, a complete broker view, a target intent, and CanReview agreeing.
			ExecutionRecoveryReviewButton.IsEnabled = !_executionBusy && !_liveFeedBusy && !_executionClosed && snapshot is not null &&
				snapshot.State == ExecutionState.Reconciled && !snapshot.StrategyRunning && snapshot.Broker is { Complete: true } && intent is not null &&
				ExecutionRecoveryReview.CanReview(intent, snapshot.Connection);
			ExecutionRecoveryReviewButton.ToolTip = clearance ?? "Select an Unknown submission, stop its strategies and reconcile the original account, then record independent broker confirmation. The original journal record is preserved.";
		}
		var brokerState = selected?.BrokerStateRecovery;
		if (brokerState is not null)
		{
			ExecutionReconciliationStatus.Text = "Local request " + selected!.LocalOrderId + " · State recovered at " + FormatDisplayTime(brokerState.Evidence.RecoveredUtc, "yyyy-MM-dd HH:mm:ss zzz") + ". " + ExecutionIntentPresentation.Description(selected);
			return;
		}
		if (selected?.Resolution is { } resolution)
		{
			ExecutionReconciliationStatus.Text = "Local request " + selected.LocalOrderId + " was resolved by operator declaration at " + FormatDisplayTime(resolution.ReviewedUtc, "yyyy-MM-dd HH:mm:ss zzz") +
				". Original outcome: " + resolution.PreviousStatus + ". This historical operator evidence is retained in the journal.\nEvidence: " + ErrorRecovery.Sanitize(resolution.OperatorEvidence) +
				(recoveryText.Length == 0 ? "" : "\n" + recoveryText);
			return;
		}
		// The guidance prefix needs a snapshot. Clearance and recovery text are each appended on
		// their own line only when present.
		if (selected is not null && selected.Status is ExecutionIntentStatus.Unknown or ExecutionIntentStatus.Prepared or ExecutionIntentStatus.Acknowledged)
		{
			ExecutionReconciliationStatus.Text = (snapshot is null ? "" : ExecutionUnresolvedRequestGuidance(snapshot, selected) + " ") + ExecutionIntentPresentation.Description(selected) +
				(clearance is null ? "" : "\n" + clearance) +
				(recoveryText.Length == 0 ? "" : "\n" + recoveryText);
			return;
		}
		// Only when there is no recovery text is the general hint shown, followed by the selected
		// row's description if one is selected.
		ExecutionReconciliationStatus.Text = recoveryText.Length == 0
			? "Broker requests and their acknowledgements are retained here. Select a row for available diagnostic details." + (selected is null ? "" : "\n" + ExecutionIntentPresentation.Description(selected))
			: recoveryText;
	}
	/// <summary>
	/// A null snapshot yields false, because both null-conditional results are compared with true.
	/// </summary>
	private static bool HasUnresolvedExecutionRequests(ExecutionSnapshot? snapshot) => snapshot?.StrategyOrderCleanupPending == true || snapshot?.Intents.Any(intent => WelviTor.Execution.ExecutionRecoveryPolicy.NeedsConfirmation(intent.Status)) == true;

	private bool AutomaticExecutionReadPending
	{
		get
		{
			var snapshot = PresentationSnapshot;
			// Reads are pending only while the view is open, recovery is not paused, and a
			// connection exists that is not Disconnected. Either uncertain requests or an active
			// fault-observation recovery must also be present.
			return !_executionClosed && _executionRecoveryPaused is null && snapshot?.Connection is not null && snapshot.State != ExecutionState.Disconnected &&
				(HasUnresolvedExecutionRequests(snapshot) || _faultObservationRecoveryActive);
		}
	}

	public string ExecutionRecoveryStatusText
	{
		get
		{
			var snapshot = PresentationSnapshot;
			// The checks run in order and the first match wins, so feed recovery outranks every
			// uncertain-request message.
			if (snapshot?.StrategyInstances.Any(strategy => strategy.IsRecoveringFeed) == true)
				return "Recovering feed history · confirming strategy-owned order cleanup and fresh quotes before automatic restart. Stop cancels recovery; no uncertain request is resent.";
			if (!HasUnresolvedExecutionRequests(snapshot))
				return "All recorded requests have a known outcome. Strategies and orders run only when you explicitly start or submit them.";
			if (snapshot?.State == ExecutionState.Disconnected && snapshot.Connection is null)
				return "Connect this account to resume automatic broker confirmation. Uncertain requests are retained in this journal.";
			if (_executionRecoveryReadDiagnostic is not null) return _executionRecoveryReadDiagnostic;
			// Reaching this line means HasUnresolvedExecutionRequests returned true, which
			// requires a non-null snapshot.
			if (snapshot!.State == ExecutionState.Armed)
				return "The account is ready. Outstanding requests are being checked; order reservations and required trading holds remain in effect. No order is resent.";
			if (_executionRecoveryPaused is not null)
				return "Automatic broker confirmation is paused: " + _executionRecoveryPaused + " Correct the account access or evidence error, then Reconcile account in Connection.";
			if (_executionRecoveryCancellation is not null)
				return "Checking broker records for the exact uncertain requests. No order is being resent.";
			// Before any recovery key exists the countdown shows a fixed 5. Otherwise it is the
			// remaining time rounded up and clamped at 0, so 12.3 s remaining shows as 13.
			var seconds = _executionRecoveryKey is null ? 5.0 : Math.Max(0, Math.Ceiling((_nextExecutionRecoveryUtc - (_executionClock ?? TimeProvider.System).GetUtcNow()).TotalSeconds));
			return "Awaiting broker confirmation · next automatic check in " + seconds.ToString(CultureInfo.InvariantCulture) + " s. Checks slow to once a minute while the outcome is unknown. No order is resent.";
		}
	}

	private void UpdateExecutionRecoveryPolling(ExecutionSnapshot? snapshot)
	{
		// Losing the view or the connection cancels in-flight reads and clears every backoff and
		// pause field, so a later connection starts again from the first delay.
		if (_executionClosed || snapshot?.Connection is null || snapshot.State == ExecutionState.Disconnected)
		{
			CancelExecutionRecovery();
			_executionRecoveryKey = null;
			_executionRecoveryAttempts = 0;
			_executionRecoveryPaused = null;
			_nextFaultObservationUtc = default;
			_faultObservationRecoveryActive = false;
			_faultObservationFailures = 0;
			_executionTimer.Stop();
			return;
		}
		// While Armed the timer is started without touching any recovery state.
		if (snapshot.State == ExecutionState.Armed) { _executionTimer.Start(); return; }
		if (HasUnresolvedExecutionRequests(snapshot))
		{
			// The key joins the connection fingerprint with the sorted LocalOrderIds that need
			// confirmation, so journal order does not matter. A new account or a changed set of
			// uncertain requests resets attempts and the pause, and schedules the first check 5 s
			// ahead.
			var key = WelviTor.Execution.ExecutionConnectionIdentity.Fingerprint(snapshot.Connection) + "|" + string.Join(",", snapshot.Intents.Where(intent => WelviTor.Execution.ExecutionRecoveryPolicy.NeedsConfirmation(intent.Status)).Select(intent => intent.LocalOrderId).Order());
			if (_executionRecoveryKey != key) { _executionRecoveryKey = key; _executionRecoveryAttempts = 0; _executionRecoveryPaused = null; _nextExecutionRecoveryUtc = (_executionClock ?? TimeProvider.System).GetUtcNow().AddSeconds(5); }
			// A pause lifts on its own once the account is Reconciled again with no recorded error
			// code.
			if (_executionRecoveryPaused is not null && snapshot.State == ExecutionState.Reconciled && LastExecutionErrorCode is null) _executionRecoveryPaused = null;
			if (_executionRecoveryPaused is null && !HasExecutionConnectionCleanupFailure) _executionTimer.Start(); else _executionTimer.Stop();
		}
		else
		{
			_executionRecoveryKey = null;
			_executionRecoveryAttempts = 0;
			if (snapshot.State == ExecutionState.Faulted)
			{
				// Fault observation starts only for faulted market data or one of these
				// transport-type error codes, and only if it is not already active, so an existing
				// due time is not pushed back. The first check comes after 2 s for faulted market
				// data, otherwise after 5 s.
				if (!_faultObservationRecoveryActive && (snapshot.MarketData.State == LiveMarketState.Faulted || LastExecutionErrorCode is "RateLimit" or "Timeout" or "Transport" or "Http" or "MarketDataUnavailable"))
				{
					_faultObservationRecoveryActive = true;
					_nextFaultObservationUtc = (_executionClock ?? TimeProvider.System).GetUtcNow().AddSeconds(snapshot.MarketData.State == LiveMarketState.Faulted ? 2 : 5);
				}
				if (_faultObservationRecoveryActive && _executionRecoveryPaused is null && !HasExecutionConnectionCleanupFailure) _executionTimer.Start(); else _executionTimer.Stop();
			}
			else
			{
				// Any state other than Faulted, with nothing uncertain, ends both the pause and
				// fault observation.
				_executionRecoveryPaused = null;
				_faultObservationRecoveryActive = false;
				_faultObservationFailures = 0;
			}
		}
	}
	private bool CanRecoverExecution(ExecutionSnapshot snapshot)
	{
		// No recovery read runs while strategies can trade or while connection cleanup has failed.
		if (snapshot.State == ExecutionState.Armed || snapshot.StrategyRunning || HasExecutionConnectionCleanupFailure) return false;
		var now = (_executionClock ?? TimeProvider.System).GetUtcNow();
		// Uncertain requests take precedence: then only the request due time matters, and fault
		// observation is not considered.
		return HasUnresolvedExecutionRequests(snapshot) ? _executionRecoveryKey is not null && _executionRecoveryPaused is null && now >= _nextExecutionRecoveryUtc : snapshot.State == ExecutionState.Faulted && _faultObservationRecoveryActive && _executionRecoveryPaused is null && now >= _nextFaultObservationUtc;
	}
	private async Task RecoverExecutionObservationsAsync(bool uncertain)
	{
		using var cancellation = new CancellationTokenSource();
		// Publishing the source lets CancelExecutionRecovery stop this read, and it makes the
		// status text report "Checking broker records".
		_executionRecoveryCancellation = cancellation;
		try
		{
			_executionRecoveryReadDiagnostic = null;
			if (uncertain)
			{
				// The attempt is counted before the call, so failed reads also lengthen the
				// backoff. The cap of 1000 keeps the counter bounded.
				_executionRecoveryAttempts = Math.Min(1000, _executionRecoveryAttempts + 1);
				await RequireExecution().RecoverRequestsAsync(cancellation.Token);
				LastExecutionErrorCode = null;
			}
			else
			{
				await RequireExecution().RefreshObservationsAsync(cancellation.Token);
				_faultObservationFailures = 0;
			}
		}
		catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
		catch (Exception exception)
		{
			// Only fault-observation failures are counted here, because uncertain attempts were
			// already counted before the call.
			if (!uncertain) _faultObservationFailures = Math.Min(1000, _faultObservationFailures + 1);
			// These codes stop automatic confirmation until UpdateExecutionRecoveryPolling sees a
			// clean Reconciled snapshot or a new recovery key. DemandSaxoSignInContext throws
			// "Auth", which lands here.
			if (exception is ExecutionException recoveryException && recoveryException.Code is "Auth" or "Authentication" or "Credential" or "Permission" or "Forbidden" or "Reconcile" or "MarketDataAccess" or "Journal" or "ReconciliationConflict" or "Response") _executionRecoveryPaused = recoveryException.Code + ". Broker access or evidence needs attention.";
			// Transient reads only set a diagnostic, which the status text shows ahead of the
			// countdown. Every other failure goes to ReportExecutionError.
			if (WelviTor.Execution.ExecutionRecoveryPolicy.IsTransientRead(exception)) _executionRecoveryReadDiagnostic = "Broker confirmation is temporarily unavailable; Studio will check again.";
			else ReportExecutionError(exception);
		}
		finally
		{
			_executionRecoveryCancellation = null;
			var observed = (_executionClock ?? TimeProvider.System).GetUtcNow();
			// Both due times are recomputed after every read, success or not. Request delay is
			// 5·2^min(4, attempts) capped at 60 s: attempts 0→5 s, 1→10, 2→20, 3→40, 4 or more→60.
			_nextExecutionRecoveryUtc = observed.AddSeconds(Math.Min(60, 5 * (1 << Math.Min(4, _executionRecoveryAttempts))));
			// With no failures the next fault check is 2 s away. Otherwise it is 5·2^min(4,
			// failures−1) capped at 60: 1→5 s, 2→10, 3→20, 4→40, 5 or more→60.
			_nextFaultObservationUtc = observed.AddSeconds(_faultObservationFailures == 0 ? 2 : Math.Min(60, 5 * (1 << Math.Min(4, _faultObservationFailures - 1))));
		}
	}

	private void CancelExecutionRecovery()
	{
		// Only signals cancellation; it does not wait for the reads to finish.
		_executionRecoveryCancellation?.Cancel();
		_executionPollCancellation?.Cancel();
		_strategyPollingLoop?.CancelRead();
	}

	private void UpdateExecutionJournalRows(ExecutionSnapshot? snapshot)
	{
		var journal = snapshot?.Intents ?? Array.Empty<ExecutionIntent>();
		var presentedJournal = _presentedJournal;
		// A rebuild is skipped only when the snapshot's array has the same length and holds the
		// same instances in the same positions. Replacing any intent object forces a rebuild.
		if (presentedJournal is not null && presentedJournal.Length == journal.Length)
		{
			var unchanged = true;
			for (var index = 0; index < journal.Length; index++)
				if (!ReferenceEquals(presentedJournal[index], journal[index])) { unchanged = false; break; }
			if (unchanged) return;
		}
		_presentedJournal = journal;
		// Newest rows come first, with ties broken by LocalOrderId descending. The grid update
		// matches rows by LocalOrderId.
		_presentedJournalRows = journal.OrderByDescending(value => value.RecordedUtc).ThenByDescending(value => value.LocalOrderId).ToArray();
		UpdateExecutionGridItems(ExecutionIntentsGrid, _presentedJournalRows, value => value.LocalOrderId);
	}

	private void RefreshExecutionTimeSensitivePresentation()
	{
		// The flag blocks re-entry from handlers fired during this update.
		if (_executionClosed || _liveFeedClosed || _updatingExecutionPresentation) return;
		// The snapshot is held only for the duration of this refresh and cleared in finally.
		_presentationSnapshot = _execution?.Snapshot;
		_updatingExecutionPresentation = true;
		try
		{
			var snapshot = _presentationSnapshot;
			var busy = _executionBusy || _liveFeedBusy || IsInstrumentFinderOpen;
			var running = snapshot?.State == ExecutionState.Armed;
			var live = snapshot?.Connection?.Environment == BrokerEnvironment.Live;
			// Arming needs a Reconciled account with applied quote symbols, a ready market, no
			// pending instrument edits and the trusted-code acknowledgement. A live environment
			// also needs owner authorization and the live acknowledgement.
			ArmExecutionButton.IsEnabled = !busy && snapshot?.State == ExecutionState.Reconciled && snapshot.AppliedQuoteSymbols.Length > 0 && ExecutionMarketReady && !HasPendingExecutionInstrumentChanges &&
				ExecutionTrustedCodeAcknowledgement.IsChecked == true && (!live || OwnerWindow.HasLiveExecutionAuthorization && ExecutionLiveAcknowledgement.IsChecked == true);
			UpdateDirectStartReadiness(busy, snapshot);
			RefreshLiveFeedPresentation();
			if (CurrentExecutionPage == ExecutionWorkspacePage.Account) RefreshPositionQuoteMarks();
			// Re-rendered here because the recovery countdown text changes with time.
			if (CurrentExecutionPage == ExecutionWorkspacePage.Journal) UpdateExecutionReconciliationControls();
		}
		finally { _updatingExecutionPresentation = false; _presentationSnapshot = null; }
	}
	public TextBlock ExecutionStockDefaultStatus { get; }
	private async Task LoadStockDefaultRatesAsync()
	{
		// Yielding lets the caller continue before the load starts.
		await Task.Yield();
		// The listed failures are swallowed, leaving the previous rates in place.
		try { _stockDefaultRates = await ExecutionStockDefaultRates.LoadAsync(); }
		catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or IOException or System.Xml.XmlException or FormatException or InvalidOperationException or ArgumentException or OverflowException) { }
		finally { _stockDefaultRatesRetryAfter = (_executionClock ?? TimeProvider.System).GetUtcNow().AddMinutes(5); if (!_executionClosed) UpdateExecutionPresentation(); }
	}
	private void MarkExecutionRiskDefaultEdited(string field) => _executionRiskDefaults.Edited(field);
	private void RefreshExecutionRiskDefaults()
	{
	}
	public ComboBox SaxoAuthenticationSelector { get; }
	public SaxoSignInPanel SaxoSignIn { get; private set; } = null!;
	/// <summary>
	/// Index 0 is PKCE sign-in and index 1 is the session token, matching the item order set in
	/// BuildSaxoSignIn.
	/// </summary>
	private bool UsesSaxoSignIn => SelectedExecutionBroker == BrokerProvider.Saxo && SaxoAuthenticationSelector.SelectedIndex == 0;
	private void BuildSaxoSignIn(StackPanel body)
	{
		SaxoAuthenticationSelector.ItemsSource = new[] { "Saxo sign-in (PKCE)", "Session access token" };
		SaxoAuthenticationSelector.SelectedIndex = 1;
		IntegrationControls.Identify(SaxoAuthenticationSelector, "SaxoAuthentication");
		_saxoAuthenticationField = Field("Authentication", SaxoAuthenticationSelector, 350);
		_saxoAuthenticationField.HorizontalAlignment = HorizontalAlignment.Left;
		// If the selector does not hold a BrokerEnvironment, the sign-in panel is given
		// Simulation.
		SaxoSignIn = new SaxoSignInPanel(() => ExecutionEnvironmentSelector.SelectedItem is BrokerEnvironment environment ? environment : BrokerEnvironment.Simulation);
		body.Children.Add(_saxoAuthenticationField);
		body.Children.Add(SaxoSignIn);
		if (ExecutionCurrencyEditor.Parent is Panel currencyField) currencyField.Children.Add(_saxoCurrencyHint);
		// Sign-in fills the account fields and clears both acknowledgements, so the user must
		// confirm again for the newly chosen account.
		SaxoSignIn.Authenticated += account =>
		{
			ExecutionAccountKeyEditor.Text = account.AccountKey;
			ExecutionClientKeyEditor.Text = account.ClientKey;
			ExecutionCurrencyEditor.Text = account.Currency;
			_executionCurrencyIsExplicit = true;
			ExecutionTrustedCodeAcknowledgement.IsChecked = false;
			ExecutionLiveAcknowledgement.IsChecked = false;
			PersistExecutionSetup();
		};
		SaxoSignIn.Changed += () =>
		{
			UpdateSaxoAuthenticationVisibility();
			UpdateExecutionProfileStatus();
			UpdateExecutionPresentation();
		};
		SaxoAuthenticationSelector.SelectionChanged += (_, _) =>
		{
			// Switching method drops the sign-in session, the typed credential and both
			// acknowledgements.
			SaxoSignIn.Invalidate();
			ExecutionCredentialEditor.Clear();
			ExecutionTrustedCodeAcknowledgement.IsChecked = false;
			ExecutionLiveAcknowledgement.IsChecked = false;
			UpdateBrokerConfiguration();
			UpdateExecutionProfileStatus();
		};
		ExecutionCredentialEditor.PasswordChanged += (_, _) =>
		{
			// Typing a token in sign-in mode switches to session-token mode. Changing the
			// selection clears the credential editor, so the password is saved first and written
			// back afterwards.
			if (ExecutionCredentialEditor.Password.Length > 0 && UsesSaxoSignIn)
			{
				var password = ExecutionCredentialEditor.Password;
				SaxoAuthenticationSelector.SelectedIndex = 1;
				ExecutionCredentialEditor.Password = password;
			}
		};
	}
	private void UpdateSaxoAuthenticationVisibility()
	{
		// Returns early until BuildSaxoSignIn has created the panel and field.
		if (SaxoSignIn is null || _saxoAuthenticationField is null) return;
		var saxo = SelectedExecutionBroker == BrokerProvider.Saxo;
		_saxoAuthenticationField.Visibility = saxo ? Visibility.Visible : Visibility.Collapsed;
		SaxoSignIn.Visibility = UsesSaxoSignIn ? Visibility.Visible : Visibility.Collapsed;
		_executionAccountField.Visibility = UsesSaxoSignIn ? Visibility.Collapsed : Visibility.Visible;
		if (UsesSaxoSignIn)
		{
			_executionClientField.Visibility = _executionCredentialField.Visibility = Visibility.Collapsed;
			_executionBrokerHelp.Text = "Saxo OpenAPI: sign in with PKCE and choose your account. Studio retrieves the account keys and currency. Choose Connect below; Studio reconciles the account automatically. Sign-in does not start strategies or submit orders.";
		}
		// Currency is read-only whenever the broker supplies it: Saxo sign-in or Interactive
		// Brokers.
		ExecutionCurrencyEditor.IsReadOnly = UsesSaxoSignIn || SelectedExecutionBroker == BrokerProvider.InteractiveBrokers;
		// In sign-in mode, until an account is chosen the editor is replaced by the hint.
		var currencyPending = UsesSaxoSignIn && SaxoSignIn.Account is null;
		ExecutionCurrencyEditor.Visibility = currencyPending ? Visibility.Collapsed : Visibility.Visible;
		_saxoCurrencyHint.Visibility = currencyPending ? Visibility.Visible : Visibility.Collapsed;
		ExecutionCurrencyEditor.ToolTip = UsesSaxoSignIn ? "Currency reported by Saxo for the selected account." : SelectedExecutionBroker == BrokerProvider.InteractiveBrokers ? "Detected automatically from the selected IBKR account when you connect." : null;
	}
	private void RestoreSaxoAuthentication(ExecutionProfile profile)
	{
		if (SaxoSignIn is null) return;
		// The selection is set before Restore because a changed index fires the handler that
		// invalidates the sign-in panel. Doing it in the other order would discard the restored
		// session.
		SaxoAuthenticationSelector.SelectedIndex = profile.SaxoSignIn is null ? 1 : 0;
		SaxoSignIn.Restore(profile.SaxoSignIn);
	}

	private void DemandSaxoSignInContext()
	{
		if (!UsesSaxoSignIn) return;
		// Passes only when an idle session for the selected environment and a chosen account
		// exist, and the account id, keys and currency all still match the trimmed editor values.
		if (SaxoSignIn is { Session: { } session, Account: { } account, IsBusy: false } && session.Environment == (BrokerEnvironment)ExecutionEnvironmentSelector.SelectedItem!
			&& account.AccountId == SaxoSignIn.Settings.AccountId && account.AccountKey == ExecutionAccountKeyEditor.Text.Trim() && account.ClientKey == ExecutionClientKeyEditor.Text.Trim() && account.Currency == ExecutionCurrencyEditor.Text.Trim())
			return;
		throw new ExecutionException("Auth", "Saxo sign-in is not ready for this account. " + SaxoSignIn.StatusText);
	}

	internal void RestoreExecutionSetup(ExecutionSetupState? saved, string? legacyProfileScope)
	{
		// While this flag is set, CaptureExecutionSetup skips caching the editors, so a
		// half-applied restore is not captured.
		_restoringExecutionSetup = true;
		try
		{
			if (saved is not null)
			{
				// Validation runs before anything is added, so invalid saved state throws without
				// partial changes.
				ValidateExecutionSetup(saved);
				foreach (var account in saved.Accounts)
				{
					// Accounts without a connection are stored under the empty scope key, and the
					// active setup is looked up the same way.
					_executionAccountSetups.Add(account.Connection?.ScopeId ?? "", account);
					if (account.Connection is { } setupProfile) RestoreSaxoRealtimePreference(setupProfile);
				}
				_executionSetupScope = saved.ActiveScope;
				_executionJournalProfileScope = saved.JournalProfileScope;
				_executionAccountJournals.AddRange(saved.JournalBindings);
				ApplyExecutionSetup(_executionAccountSetups[saved.ActiveScope ?? ""], true);
			}
			else
			{
				_executionSetupScope = CurrentExecutionScope();
				// The legacy scope is adopted only when it equals the current scope and the
				// journal's required connection matches this account setup. Its instrument
				// mappings are then merged.
				if (legacyProfileScope is not null && legacyProfileScope == _executionSetupScope && _session.GetExecutionJournalRecovery(JournalScopeId).RequiredConnection is WelviTor.Execution.ExecutionConnection savedConnection && MatchesExecutionSetupAccount(savedConnection))
				{
					_executionJournalProfileScope = legacyProfileScope;
					MergeExecutionSetupJournalMappings(savedConnection.Instruments);
				}
			}
		}
		finally
		{
			_restoringExecutionSetup = false;
			// Both flags are set even when restoring throws.
			_executionSetupReady = true;
		}
		// Runs after the restore flag is cleared.
		RestoreExecutionAccountJournalSelection();
	}

	internal ExecutionSetupState? CaptureExecutionSetup()
	{
		// Editor values are cached first, unless a restore is in progress.
		if (!_restoringExecutionSetup) CacheCurrentExecutionSetup();
		var state = new ExecutionSetupState(1, _executionSetupScope, _executionAccountSetups.Values.ToArray()) { JournalProfileScope = _executionJournalProfileScope, JournalBindings = _executionAccountJournals.ToArray() };
		// The captured state is validated before it is returned, so invalid state throws instead
		// of being saved.
		ValidateExecutionSetup(state);
		return state;
	}
}
