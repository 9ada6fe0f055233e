/*
 * Shuts down an execution tab and runs its guarded UI actions. CloseAsync first marks the tab
 * closed and stops polling, sign-in and timers. It then awaits each outstanding task, disconnects
 * the feed and session, and closes child windows. Each step catches its own error so later steps
 * still run, and the kept error is rethrown at the end. RunAsync lets one action run at a time and
 * keeps a blocking error code that was shown while connected.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using WelviTor.Execution;

namespace WelviTor.Desktop;

public sealed partial class ExecutionWorkspace : UserControl
{
	public async Task CloseAsync()
	{
		Dispatcher.VerifyAccess();
		// Setting this flag first makes RunAsync refuse new actions, and it makes RunAsync stop an
		// action that is waiting on a poll.
		_executionClosed = true;
		CancelExecutionRecovery();
		_strategyPollingLoop?.Dispose();
		if (_strategyPollingLoop is not null)
			await _strategyPollingLoop.WaitIdleAsync();
		SaxoSignIn.Invalidate();
		await SaxoSignIn.OperationTask;
		CurrentManualOrderWindow?.Close();
		CurrentPendingOrderAmendWindow?.Close();
		_executionHistoryCancellation?.Cancel();
		CloseExecutionStrategyEditors();
		_executionConnectCancellation?.Cancel();
		ExecutionCredentialEditor.Clear();
		_executionDiscoveryCredential = "";
		_executionTimer.Stop();

		Exception? cleanupError = null;
		try
		{
			await CloseExecutionInstrumentFinderAsync();
		}
		catch (Exception error)
		{
			cleanupError = error;
		}

		// A failure here replaces any error from closing the instrument finder. The later steps
		// keep the first error they record.
		Task? executionTask = ExecutionTask;
		if (executionTask is { IsCompleted: false })
		{
			try
			{
				await executionTask;
			}
			catch (Exception error)
			{
				cleanupError = error;
			}
		}

		Task? pollTask = _executionPollTask;
		if (pollTask is { IsCompleted: false })
		{
			try
			{
				await pollTask;
			}
			catch (Exception error)
			{
				cleanupError ??= error;
			}
		}

		Task? historyTask = _executionHistoryTask;
		if (historyTask is { IsCompleted: false })
		{
			// While the history task is still running, an armed session or a running strategy is
			// disarmed before that task is awaited.
			if (_execution?.Snapshot is { } snapshot &&
				(snapshot.State == ExecutionState.Armed || snapshot.StrategyRunning))
			{
				try
				{
					await _execution!.DisarmAsync(CancellationToken.None);
				}
				catch (Exception error)
				{
					cleanupError ??= error;
				}
			}
			try
			{
				await historyTask;
			}
			catch (Exception error)
			{
				cleanupError ??= error;
			}
		}

		try
		{
			await CloseLiveDataFeedAsync();
		}
		catch (Exception error)
		{
			cleanupError ??= error;
		}

		ExecutionSession? session = _execution;
		if (session is not null)
		{
			// Unsubscribing before disposal keeps OnExecutionChanged from running while the
			// session is being torn down.
			session.Changed -= OnExecutionChanged;
			try
			{
				await session.DisposeAsync();
			}
			catch (Exception error)
			{
				cleanupError ??= error;
			}
			finally
			{
				_execution = null;
			}
		}

		try
		{
			_liveFeedWindow?.Close();
		}
		catch (Exception error)
		{
			cleanupError ??= error;
		}
		// The loop goes over a copy of the list, so its enumeration still works if closing a
		// window changes _executionMarketWindows.
		foreach (ExecutionMarketWindow marketWindow in _executionMarketWindows.ToArray())
		{
			try
			{
				marketWindow.Close();
			}
			catch (Exception error)
			{
				cleanupError ??= error;
			}
		}
		SaxoSignIn.Dispose();
		// The flag raises Closed only once, even when a cleanup error leads the user to call
		// CloseAsync again.
		if (!_closeNotified)
		{
			_closeNotified = true;
			Closed?.Invoke(this, EventArgs.Empty);
		}
		OwnerWindow.UpdateExecutionWorkspaceHeaders();
		// The throw comes only after every cleanup step has run, so the tab is already
		// disconnected when the error appears.
		if (cleanupError is not null)
			throw new InvalidOperationException(
				"This tab was disconnected and its windows were closed, but a connection reported a cleanup error. Review the error, then close again.",
				cleanupError);
	}

	private async Task<DatabentoMinuteHistory> LoadDatabentoChartHistoryAsync(
		string sessionId,
		string dataset,
		LiveSymbolMapping mapping,
		CancellationToken token)
	{
		LiveMarketSnapshot snapshot = CurrentLiveMarketSnapshot;
		// History loads only if the selected source is Databento, the snapshot's session and
		// dataset match, the mapping is subscribed and a non-empty credential exists.
		if (_selectedMarketSource is not DatabentoLiveFeed ||
			snapshot.Kind != LiveMarketSourceKind.Databento ||
			snapshot.SessionId != sessionId ||
			snapshot.Dataset != dataset ||
			snapshot.Subscription is not { } subscription ||
			!((ReadOnlySpan<LiveSymbolMapping>)subscription.Symbols).Contains(mapping) ||
			_databentoChartCredential is not { Length: > 0 } credential)
			throw new ExecutionException("HistoryUnavailable", "Connect the selected Databento feed before loading its chart history.");

		using DatabentoChartHistory history = new((HttpMessageHandler?)null);
		return await history.ReadAsync(dataset, mapping, credential, ExecutionMarketObservedUtc, token);
	}

	private async Task RunAsync(Func<Task> action, bool preserveDiagnostic = false)
	{
		// A busy, finding or closed tab ignores the call silently instead of queuing it.
		if (_executionBusy || _liveFeedBusy || IsInstrumentFinderOpen || _executionClosed)
			return;

		_executionBusy = true;
		CancelExecutionRecovery();
		UpdateExecutionPresentation();
		try
		{
			if (_executionPollTask is { IsCompleted: false } poll)
				await poll;
			if (_strategyPollingLoop is not null)
				await _strategyPollingLoop.WaitIdleAsync();
			if (_executionClosed)
				return;

			// If the tab is connected and an error code is set, that code and its report are
			// saved. They are restored after the action if the tab is still connected. If the tab
			// is no longer connected, the code is cleared unless preserveDiagnostic is set.
			string? blockedErrorCode = _execution?.Snapshot.State == ExecutionState.Connected
				? LastExecutionErrorCode
				: null;
			ErrorReport? blockedReport = blockedErrorCode is null ? null : ErrorPresentation.GetReport(_executionStatus);
			if (!preserveDiagnostic && blockedErrorCode is null)
				LastExecutionErrorCode = null;

			await action();

			if (blockedErrorCode is not null &&
				_execution?.Snapshot.State == ExecutionState.Connected)
			{
				LastExecutionErrorCode = blockedErrorCode;
				if (blockedReport is not null)
					ErrorPresentation.ShowReport(_executionStatus, blockedReport);
			}
			else if (!preserveDiagnostic && blockedErrorCode is not null)
			{
				LastExecutionErrorCode = null;
			}
		}
		catch (Exception error)
		{
			ReportExecutionError(error);
		}
		finally
		{
			// The finally block always clears the busy flag, even when the action fails, so later
			// actions are not blocked.
			_executionBusy = false;
			UpdateExecutionPresentation();
		}
	}
}
