using WelviTor.Execution;

namespace WelviTor.Desktop;

public sealed partial class ExecutionWorkspace
{
    /// <summary>One background read of the broker and feed state, then the new strategy log entries.</summary>
    private async Task PollExecutionCoreAsync(CancellationToken token)
    {
        var session = RequireExecution();
        await session.PollBackgroundAsync(token);
        var refresh = new ExecutionRefreshState();
        ReadStrategyLogEntries(session, ref refresh);
        if (refresh.changed) _executionLogDirty = true;
    }

    /// <summary>
    /// The strategy polling loop's tick while a running strategy needs polling: a transient read
    /// failure becomes the recovery diagnostic (an empty one clears it), any other failure is kept
    /// for the status line; neither stops the loop.
    /// </summary>
    private async Task PollStrategyHeartbeatAsync(CancellationToken token)
    {
        if (_executionClosed || _execution is null) return;
        try
        {
            await PollExecutionCoreAsync(token);
            _strategyHeartbeatReadDiagnostic = "";
        }
        catch (Exception error) when (ExecutionRecoveryPolicy.IsTransientRead(error))
        {
            _strategyHeartbeatReadDiagnostic = "Broker refresh is temporarily unavailable; Studio will check again.";
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            _strategyHeartbeatError = error;
        }
        if (!_executionClosed) await Dispatcher.InvokeAsync(UpdateExecutionPresentation);
    }

    /// <summary>Runs one data-feed change; the busy flag and its cancellation are released whatever the outcome.</summary>
    private async Task ExecuteLiveFeedChange(Func<CancellationToken, Task> action, CancellationToken token)
    {
        try
        {
            await action(token);
            LiveDataFeedChanged?.Invoke();
        }
        finally
        {
            _liveFeedBusy = false;
            _liveFeedCancellation?.Dispose();
            _liveFeedCancellation = null;
            if (!_executionClosed)
            {
                RefreshLiveFeedPresentation();
                UpdateExecutionPresentation();
            }
        }
    }

    /// <summary>Asks the connected Saxo session for real-time prices; a refusal is shown, the connection stays.</summary>
    private async Task ExecuteSaxoRealtimeAsync(ExecutionSession execution, string reason)
    {
        try
        {
            await execution.RequestSaxoRealtimeSessionAsync();
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            if (!_executionClosed) ErrorPresentation.Show(_liveFeedStatus, error, ErrorContext.MarketData, "Saxo real-time prices (" + reason + ")");
        }
        finally
        {
            if (!_executionClosed) RefreshLiveFeedPresentation();
        }
    }

    internal Task<bool> ApplyExecutionInstanceInstrumentsAsync(ExecutionInstanceInstrumentsWindow dialog) => ApplyStrategyInstanceInstrumentsAsync(dialog);

    internal bool CanReconcileInstanceInstrumentCatalogue() => !_executionBusy && !_executionClosed && ReconcileExecutionButton?.IsEnabled == true;

    internal Task<DatabentoMinuteHistory> ReadDatabentoChartHistoryAsync(string dataset, LiveSymbolMapping mapping, string sessionId, CancellationToken token) =>
        LoadDatabentoChartHistoryAsync(sessionId, dataset, mapping, token);
}
