using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;
namespace WelviTor.Execution;

public sealed partial class SaxoOpenApiBroker : IExecutionCommandPreflight, IExecutionBroker, IAsyncDisposable, IExecutionInstrumentSelectionConfiguration, IExecutionInstrumentConfiguration, IExecutionHistoryScopedReconciliation, IExecutionScopedReconciliation, IExecutionHistoricalBars, IExecutionBrokerDisplayFeed, IExecutionPositionCloseBroker, IExecutionPositionHistoryBroker {
    private sealed class SessionSubscription {
        internal const string Reference = "Session";
        private long seenTicks;

        internal DateTimeOffset Seen {
            get => new(Interlocked.Read(ref seenTicks), TimeSpan.Zero);
            set => Interlocked.Exchange(ref seenTicks, value.UtcTicks);
        }
        internal int TimeoutSeconds = 60;
        internal volatile bool Created, NeedsRead, Retired;
    }
    private sealed class QuoteSubscription(ExecutionInstrument instrument, string reference, DateTimeOffset now) {
        internal readonly ExecutionInstrument Instrument = instrument;
        internal readonly string Reference = reference;
        internal JsonObject Snapshot = new();
        internal DateTimeOffset Seen = now;
        internal int TimeoutSeconds = 60;
        internal bool Disabled, Deleted;
    }
    private sealed record ParsedQuote(decimal Bid, decimal Ask, DateTimeOffset Timestamp, bool? Delayed, bool MarketOpen);
    private sealed partial record ConversionPair;

#if SAXO_LOCAL_QUOTE_BATCH // older local-function copy of CollectRequiredQuotes (SaxoOpenApiBroker.PositionsAndQuotes.cs)
    private bool IncludesConversionSource(ExecutionInstrument i) => includeCurrencyConversion &&
        (i.Currency ?? selected.Currency) != selected.Currency;
    private async Task<T> Request<T>(ExecutionInstrument instrument, string stage, Func<Task<T>> request) {
        // Every call takes one slot from the shared limiter before doing any work. The wait gives
        // up as soon as the batch is cancelled, and in that case no slot is held.
        await concurrency.WaitAsync(batch.Token).ConfigureAwait(false);
        try {
            // Rechecks after the slot is granted, so work queued behind the limit stops once a
            // sibling has failed.
            batch.Token.ThrowIfCancellationRequested();
            return await request().ConfigureAwait(false);
        } catch (Exception exception) when (exception is not OperationCanceledException) {
            var candidate = exception is ExecutionException ? exception : IsResponseShapeError(exception)
                ? ResponseField("response structure") : exception;
            Exception evidence = candidate is ExecutionException known ? ExecutionProtocol.Error(known.Code, QuoteStage(stage, instrument) + ": " + known.Message) : candidate;
            // Only the first failure across all parallel requests is stored. Later failures leave
            // it as it is.
            Interlocked.CompareExchange(ref firstFailure, evidence, null);
            // Cancelling the shared token stops every other pending request in the batch.
            batch.Cancel();
            // Rethrows the original exception. The stage-tagged version is kept only in
            // firstFailure.
            throw;
        } finally {
            concurrency.Release();
        }
    }
    private Task<(decimal? Rate, DateTimeOffset? Observed, bool? Delayed)> OptionalConversion(ExecutionInstrument i) => Request(i, "account-currency conversion quote",
        () => OptionalConversion(i, batch.Token));
    private async Task<BrokerQuote> Quote(ExecutionInstrument instrument) {
        var parsed = await Request(instrument, "instrument quote",
            () => Quote(instrument, batch.Token, loadSnapshot: true, strict: true)).ConfigureAwait(false);
        // Instruments without a started conversion get null rate fields. An instrument with no
        // currency falls back to the account currency.
        var conversion = conversions.TryGetValue(instrument.Currency ?? selected.Currency, out var task)
            ? await task.ConfigureAwait(false) : (Rate: null, Observed: null, Delayed: null);
        return new BrokerQuote(instrument.Symbol, parsed.Bid, parsed.Ask, parsed.Timestamp,
            parsed.Delayed is not false, parsed.MarketOpen) {
            CurrencyToAccountRate = conversion.Rate, ConversionObservedUtc = conversion.Observed,
            IsConversionDelayed = conversion.Delayed
        };
    }
#endif
}
