/*
 * Builds one display row for a saved workspace run, or for one trial inside it, from a verified
 * run record. FromVerified and ForTrial both pass into FromResult. FromResult picks a replay
 * result, computes profit, drawdown, Sharpe, CAGR, Pain Index and K-ratio, and pairs each value
 * with help text that says how it was derived or why it is missing. Unverified instead builds a
 * row that carries only a sanitized error. After construction the only mutable state is the
 * display time zone. The static helpers read a WorkspaceOutcome for other callers: which result
 * counts, which trials exist, and why equity is absent.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using WelviTor.Engine;
using WelviTor.Research;
using WelviTor.StrategyHost;
using WelviTor.Workspace;

namespace WelviTor.Desktop;

public sealed class ResultsRunSummary : INotifyPropertyChanged
{
    /// <summary>
    /// The only field that changes after construction. CompletedDisplay, DrawdownHelp and
    /// CompletionHelp read it, and Details reads it through the last two. It starts as UTC until
    /// SetDisplayTimeZone replaces it.
    /// </summary>
    private TimeZoneInfo _zone = TimeZoneInfo.Utc;

    public string RunId { get; init; } = "";
    public DateTimeOffset? CompletedUtc { get; init; }
    /// <summary>
    /// A missing completion time shows as an em dash. Otherwise the time is converted to the
    /// display zone and formatted with the invariant culture, so the text does not depend on the
    /// user's culture settings.
    /// </summary>
    public string CompletedDisplay => CompletedUtc is not { } completed
        ? "—" : TimeZoneInfo.ConvertTime(completed, _zone)
            .ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
    public string Symbols { get; init; } = "—";
    public string StrategyName { get; init; } = "—";
    public string StrategyType { get; init; } = "—";
    public double? ElapsedMinutes { get; init; }
    public string ElapsedHelp => "Wall-clock duration of the complete saved run, in minutes, including preparation. Not the simulated date range or the sum of candidate times.";
    /// <summary>
    /// Keeps the text after the last '.' or '+', whichever comes later. For "A.B+C" the indexes are
    /// 1 and 3, so the slice starts at 4 and gives "C". When neither character is present, both
    /// indexes are −1, the slice starts at 0, and the whole name is returned.
    /// </summary>
    public static string ShortStrategyName(string name) => name[(Math.Max(name.LastIndexOf('.'), name.LastIndexOf('+')) + 1)..];
    public string SymbolsHelp => $"Symbols: {Symbols}\nDistinct symbols from saved datasets; configured instruments are used if dataset metadata is unavailable.";
    public string SourceName { get; init; } = "—";
    public string SourceSha256 { get; init; } = "";
    public string Operation { get; init; } = "—";
    public string Status { get; init; } = "";
    public string Scope { get; init; } = "";
    public long? TradeCount { get; init; }
    public string TradesHelp => "Completed round trips (flat to flat or reversal) in the displayed result. Scaling and partial exits belong to one position; still-open positions are excluded. Raw fill counts remain in the result metrics.";
    public decimal? ProfitPercent { get; init; }
    public decimal? DrawdownPercent { get; init; }
    public double? SharpeRatio { get; init; }
    public double? CagrPercent { get; init; }
    public double? PainIndexPercent { get; init; }
    public double? Smoothness { get; init; }
    public DateTimeOffset? MaximumDrawdownUtc { get; init; }
    public bool ExactFirstDrawdownTime { get; init; }
    public string DrawdownHelp
    {
        get
        {
            string value = DrawdownDefinition;
            // Appends one line to the stored definition. A recorded time is labelled as either
            // first reached or merely recorded, depending on ExactFirstDrawdownTime. With no time,
            // a positive drawdown says the time was not kept, and zero says no drawdown happened.
            // A null drawdown adds nothing, because the definition already states why it is
            // unavailable.
            value += MaximumDrawdownUtc is { } at
                ? $"{(ExactFirstDrawdownTime ? "\nMaximum DD% first reached: " : "\nMaximum DD% recorded at: ")}{TimeZoneInfo.ConvertTime(at, _zone).ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF zzz", CultureInfo.InvariantCulture)} · {_zone.Id}"
                : DrawdownPercent is > 0m
                    ? "\nThe exact time was not retained in this older result; rerun to record it."
                    : DrawdownPercent == 0m ? "\nNo positive drawdown occurred." : "";
            return value;
        }
    }
    /// <summary>
    /// Pulls the reason out of SharpeHelp by slicing after the 14-character " Unavailable: " marker
    /// that the Sharpe method writes. Unverified rows use "Sharpe unavailable:" with a lowercase
    /// word and no leading space. That does not match the ordinal search, so those rows get the
    /// generic message.
    /// </summary>
    public string SharpeAvailability => SharpeRatio.HasValue
        ? ""
        : !SharpeHelp.Contains(" Unavailable: ", StringComparison.Ordinal)
            ? "Saved evidence is unavailable."
            : SharpeHelp[(SharpeHelp.IndexOf(" Unavailable: ", StringComparison.Ordinal) + 14)..];
    public string CompletionEvidence { get; init; } = "";
    public string CompletionHelp => $"{CompletionEvidence}\nDisplay time zone: {_zone.Id} ({_zone.DisplayName}).";
    public string OutcomeFileSha256 { get; init; } = "";
    public string RequestFileSha256 { get; init; } = "";
    public string? VerificationError { get; init; }
    /// <summary>
    /// A verification error replaces the strategy and source lines. The hash lines and every help
    /// text still follow, so an unverified row shows its default unavailable wording.
    /// </summary>
    public string Details =>
        $"Run: {RunId}\n{Scope}\n" +
        (VerificationError ?? ($"Strategy: {StrategyType}\nSource: {SourceName}\nSource SHA-256: {SourceSha256}")) +
        $"\nRequest file SHA-256: {RequestFileSha256}" +
        $"\nOutcome file SHA-256: {OutcomeFileSha256}" +
        $"\n{CompletionHelp}\n{ProfitHelp}\n{DrawdownHelp}\n{SharpeHelp}" +
        $"\n{CagrHelp}\n{PainHelp}\n{SmoothnessHelp}";
    /// <summary>
    /// These defaults are the unverified wording. FromResult always sets all three, so only rows
    /// from Unverified keep them.
    /// </summary>
    public string CagrHelp { get; init; } = "CAGR unavailable: saved evidence did not verify.";
    public string PainHelp { get; init; } = "Pain Index unavailable: saved evidence did not verify.";
    public string SmoothnessHelp { get; init; } = "Smoothness unavailable: saved evidence did not verify.";
    public string ProfitHelp { get; init; } = "";
    public string DrawdownDefinition { get; init; } = "";
    public string SharpeHelp { get; init; } = "";

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// A null zone throws before any state changes. Details is notified along with the others
    /// because it embeds CompletionHelp and DrawdownHelp.
    /// </summary>
    public void SetDisplayTimeZone(TimeZoneInfo zone)
    {
        _zone = zone ?? throw new ArgumentNullException(nameof(zone));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CompletedDisplay)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CompletionHelp)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Details)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DrawdownHelp)));
    }

    /// <summary>
    /// An exact, case-sensitive match against three statuses. "completed_with_failures" still
    /// counts as success.
    /// </summary>
    public static bool IsSuccessful(WorkspaceOutcome outcome) =>
        outcome.Status is "succeeded" or "completed" or "completed_with_failures";

    /// <summary>
    /// Returns null for unsuccessful runs. Otherwise it takes the first result found, in this
    /// order: the direct backtest, then the best search candidate, then the last research fold's
    /// out-of-sample result. This order matches the labels ResultScope gives.
    /// </summary>
    public static ReplayResult? SelectedResult(WorkspaceOutcome outcome) =>
        !IsSuccessful(outcome) ? null : outcome.Backtest?.Response?.Result ??
        outcome.Search?.Best?.Outcome.Response?.Result ??
        (outcome.Research ?? null)?
            .Folds.LastOrDefault()?.OutOfSample?.Outcome.Response?.Result;

    /// <summary>
    /// The label depends only on Operation, not on which result was actually found. Any operation
    /// not listed is labelled "Backtest".
    /// </summary>
    public static string ResultScope(WorkspaceOutcome outcome) => outcome.Operation switch
    {
        "Optimize" => "Best successful candidate",
        "Research" => "Final independent OOS fold",
        _ => "Backtest",
    };

    /// <summary>
    /// Uses the search trials when present. Otherwise it flattens research folds in order: each
    /// fold's training trials, then its validation trials, then its out-of-sample record if there
    /// is one. With neither source it returns an empty array, never null.
    /// </summary>
    public static TrialRecord[] AllTrials(WorkspaceOutcome outcome) =>
        outcome.Search?.Trials
        ?? (outcome.Research is { } research
            ? research.Folds.SelectMany(f => (f.Training?.Trials ?? []).Concat(f.Validation)
                .Concat(f.OutOfSample is { } o ? [o] : [])).ToArray()
            : null)
        ?? [];

    public static string FailureDetails(WorkspaceOutcome outcome)
    {
        // Blank messages are dropped. Duplicates are removed by ordinal comparison, so the
        // first-seen order of top-level, backtest, search and research errors is kept.
        List<string> errors = new[] { outcome.Error, outcome.Backtest?.Response?.Error,
            outcome.Search?.Error, outcome.Research?.Error }
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value!).Distinct(StringComparer.Ordinal).ToList();
        var d = AllTrials(outcome);
        // The trial diagnostic is added only when it is non-empty and not already contained in a
        // collected error, so the same text is not repeated. The result is newline-joined and is
        // empty when nothing was found.
        string candidate = TrialDiagnostics.Failure(d);
        if (candidate.Length > 0 && !errors.Any(error => error.Contains(candidate, StringComparison.Ordinal)))
            errors.Add(candidate);
        return string.Join("\n", errors);
    }

    /// <summary>
    /// Returns an empty string only for a successful run whose result has a trace and at least one
    /// processed event. Every other path returns a message, and the order of the checks decides
    /// which one.
    /// </summary>
    public static string EquityAvailabilityMessage(
        WorkspaceOutcome outcome,
        ReplayResult? result,
        bool? savedCaptureEnabled = null)
    {
        if (!IsSuccessful(outcome))
        {
            string failure = FailureDetails(outcome);
            return $"No equity curve: this run ended with status {outcome.Status}." +
                (failure.Length == 0 ? "" : $"\n{failure}") +
                "\nCorrect the reported problem and run the strategy again.";
        }
        if (result is null)
            return "No authoritative replay result is available for this saved run.";
        if (result.EquityTrace is not null)
            return result.EventsProcessed == 0
                ? "No market events were processed; only the initial balance was recorded."
                : "";
        // This test passes when EquityCapture is null or has capture enabled. A non-null setting
        // with no trace is reported as a contradiction. A null setting falls back to
        // savedCaptureEnabled, where false means the request never enabled capture and null or
        // true means no metadata exists. Only an explicit Enabled false reaches the final message.
        if (outcome.EquityCapture is not { Enabled: false })
        {
            return outcome.EquityCapture is not null
                ? "This saved run has no recorded equity history despite its capture setting. No curve can be reconstructed from final values."
                : savedCaptureEnabled is false
                ? "This older saved run's request did not enable equity capture. No equity history was retained; enable capture for a new run to record its path."
                : "This older saved run has no recorded equity history or capture metadata. A new run with equity capture is required; a past path cannot be reconstructed from final values.";
        }
        return "Equity capture was disabled for this saved run. Enable capture for a new run to record its equity and drawdown.";
    }

    /// <summary>
    /// The error message is sanitized before it is stored. Metrics stay null, and the help texts
    /// give the unverified reason so that Details and the tooltips still read sensibly.
    /// </summary>
    public static ResultsRunSummary Unverified(string runId, Exception error) => new()
    {
        RunId = runId,
        Status = "Verification failed",
        VerificationError = ErrorRecovery.Sanitize(error.Message),
        ProfitHelp = "Profit unavailable: saved evidence did not verify.",
        DrawdownDefinition = "Drawdown unavailable: saved evidence did not verify.",
        SharpeHelp = "Sharpe unavailable: saved evidence did not verify.",
        CompletionEvidence = "Completion date unavailable: saved evidence did not verify.",
    };

    /// <summary>
    /// A null record throws. Success is judged at run level, and the result is the one
    /// SelectedResult picks.
    /// </summary>
    public static ResultsRunSummary FromVerified(VerifiedRun saved)
    {
        ArgumentNullException.ThrowIfNull(saved);
        return FromResult(saved, SelectedResult(saved.Outcome), IsSuccessful(saved.Outcome));
    }

    /// <summary>
    /// Only a trial with status "succeeded" passes its result on. Run-level fields such as RunId,
    /// times, symbols and Scope still come from the saved outcome, not from the trial.
    /// </summary>
    public static ResultsRunSummary ForTrial(VerifiedRun saved, TrialRecord trial) => FromResult(
        saved,
        trial.Status == "succeeded" ? trial.Outcome.Response?.Result : null,
        trial.Status == "succeeded");

    private static ResultsRunSummary FromResult(VerifiedRun saved, ReplayResult? result, bool succeeded)
    {
        WorkspaceOutcome outcome = saved.Outcome;
        WorkspaceRequest request = saved.Request;
        // A result with zero processed events holds only the initial balance, so no metric is
        // computed from it. The reason text is chosen in order: not successful, then no result,
        // then no events.
        bool canCalculate = result is not null && result.EventsProcessed > 0;
        string unavailable = !succeeded ? "Run did not complete successfully." : result is null
            ? "No authoritative replay result." : "No market events were processed.";
        decimal? profit = null;
        string profitHelp = "Profit % = (final equity − saved initial cash) / saved initial cash × 100, after recorded costs.";
        // Worked example: initial cash 10,000 and final equity 11,250 give 1,250 / 10,000 × 100 =
        // 12.5. Cash that is not positive is skipped so the division cannot fail, and decimal
        // overflow is caught and explained instead.
        if (canCalculate && request.Configuration.InitialCash > 0m)
        {
            try { profit = (result!.Portfolio.Equity - request.Configuration.InitialCash) / request.Configuration.InitialCash * 100m; }
            catch (OverflowException) { profitHelp += " Unavailable: percentage exceeds supported arithmetic."; }
        }
        else profitHelp += $" Unavailable: {(canCalculate ? "saved initial cash is not positive." : unavailable)}";
        EquityTrace? savedTrace = result?.EquityTrace;
        // Every path metric below reads the trace returned by ValidateAndCopy, checked against the
        // result, not the saved trace directly.
        EquityTrace? trace = savedTrace is null ? null : EquityTraceCollector.ValidateAndCopy(savedTrace, result!);
        // The drawdown is null when there are no events or no trace, or when the trace reports no
        // maximum. The definition blames the last case on a missing positive running peak.
        decimal? drawdown = canCalculate ? trace?.MaximumDrawdownPercent : null;
        string definition = "Maximum drawdown % across every recorded post-event valuation, before display downsampling.";
        if (drawdown is null)
            definition += $" Unavailable: {(!canCalculate ? unavailable : trace is null ? "no equity history was retained." : "a positive running peak is unavailable.")}";
        (double? sharpe, string sharpeHelp) = Sharpe(trace, canCalculate, unavailable);
        (double? painIndex, double? smoothness, string painHelp, string smoothnessHelp) =
            PathMetrics(trace, canCalculate, unavailable);
        // CAGR uses the first and last event times, not the run's wall-clock times. A null from
        // CompoundGrowth.Percent selects the unavailable wording below.
        double? cagr = canCalculate
            ? CompoundGrowth.Percent(request.Configuration.InitialCash, result!.Portfolio.Equity,
                result.FirstEventTime, result.LastEventTime)
            : null;
        string cagrHelp = "CAGR: (final equity / initial cash)^(365.25 / elapsed simulation days) − 1, shown as a percent. " +
            "Uses the displayed result’s first/last observed event, after recorded costs; Research uses its displayed final OOS " +
            "fold. Endpoint growth only, not a measure of the equity path or a forecast.";
        cagrHelp += cagr is null
            ? " Unavailable: requires positive initial cash, nonnegative final equity, a positive simulation duration and finite arithmetic."
            : $" Observed period: {result!.FirstEventTime:O} to {result.LastEventTime:O}. Short periods can produce extreme annualized values.";
        // The round-trip "O" format keeps the offset and full precision. When the clock went
        // backwards, the observed wall-clock finish is reported separately from the logical
        // completion time.
        string completionEvidence = "Completed: " + outcome.FinishedUtc.ToString("O", CultureInfo.InvariantCulture) + ".";
        if (outcome.ClockAnomaly is { } anomaly)
            completionEvidence += " The system clock moved backwards; this is ordered logical completion from the monotonic duration. Observed wall-clock finish: " +
                anomaly.ObservedFinishedUtc.ToString("O", CultureInfo.InvariantCulture) + ".";
        // TradeCount counts excursions that have a closing time. Without excursions it is 0 only
        // when there were no fills, and unknown otherwise. Elapsed time is null when the start is
        // unset or the finish comes before it. Dataset symbols are preferred over configured
        // instruments. The drawdown time comes from the recorded observation, or else from the
        // first point whose drawdown equals a positive maximum. It counts as exact when that
        // observation exists or the trace was not downsampled.
        return new ResultsRunSummary
        {
            RunId = saved.Receipt.RunId,
            CompletedUtc = outcome.FinishedUtc,
            StrategyName = ShortStrategyName(request.StrategyType),
            StrategyType = request.StrategyType,
            TradeCount = result?.PositionExcursions?.LongCount(x => x.ClosedUtc is not null) ??
                (result?.Fills == 0 ? 0 : null),
            ElapsedMinutes = outcome.StartedUtc == default || outcome.FinishedUtc < outcome.StartedUtc
                ? null : (outcome.FinishedUtc - outcome.StartedUtc).TotalMinutes,
            Symbols = FormatSymbols(outcome.Datasets.Length > 0
                ? outcome.Datasets.Select(d => d.Metadata.Instrument.Symbol)
                : request.Configuration.Instruments.Select(i => i.Symbol)),
            SourceName = request.Artifact.LogicalName,
            SourceSha256 = request.Artifact.SourceSha256,
            Operation = outcome.Operation,
            Status = outcome.Status,
            Scope = ResultScope(outcome),
            ProfitPercent = profit,
            DrawdownPercent = drawdown,
            SharpeRatio = sharpe,
            CagrPercent = cagr,
            CagrHelp = cagrHelp,
            PainIndexPercent = painIndex,
            Smoothness = smoothness,
            PainHelp = painHelp,
            SmoothnessHelp = smoothnessHelp,
            ProfitHelp = profitHelp,
            DrawdownDefinition = definition,
            MaximumDrawdownUtc = trace?.MaximumPercentObservation?.TimestampUtc
                ?? (drawdown is > 0m ? trace?.Points.FirstOrDefault(p => p.DrawdownPercent == drawdown)?.TimestampUtc : null),
            ExactFirstDrawdownTime = trace?.MaximumPercentObservation is not null || trace?.SamplingStride == 1,
            SharpeHelp = sharpeHelp,
            CompletionEvidence = completionEvidence,
            OutcomeFileSha256 = saved.Receipt.OutcomeFileSha256,
            RequestFileSha256 = saved.Receipt.RequestFileSha256,
        };
    }

    private static string FormatSymbols(IEnumerable<string> symbols)
    {
        // Blank symbols are dropped, then duplicates are removed and the rest sorted by ordinal
        // comparison, so the order is stable across cultures. For example, "NQ", "ES", "NQ" and ""
        // give "ES, NQ". An empty set shows an em dash.
        string[] sorted = symbols.Where(s => !string.IsNullOrWhiteSpace(s))
                .Distinct(StringComparer.Ordinal)
                .Order(StringComparer.Ordinal)
                .ToArray();
        return sorted.Length == 0 ? "—" : string.Join(", ", sorted);
    }

    /// <summary>
    /// Each guard returns the same method description followed by " Unavailable: " and a reason.
    /// That marker is what SharpeAvailability slices on, so it must keep that exact spelling.
    /// </summary>
    private static (double? Ratio, string Help) Sharpe(EquityTrace? trace, bool hasEvents, string unavailable)
    {
        if (!hasEvents)
            return (null, "Observed UTC-day returns · not annualized · risk-free return assumed 0. Last recorded close of each " +
                "observed UTC date; first date is the baseline. Mean simple return / sample standard deviation (n−1). " +
                "Missing dates are not filled. Unavailable: " + unavailable);
        if (trace is null)
            return (null, "Observed UTC-day returns · not annualized · risk-free return assumed 0. Last recorded close of each " +
                "observed UTC date; first date is the baseline. Mean simple return / sample standard deviation (n−1). " +
                "Missing dates are not filled. Unavailable: no retained equity history.");
        // A trace with stride 1 still holds every point, so daily returns can be rebuilt from it.
        // A downsampled trace without stored daily statistics may lack real daily closes, so no
        // ratio is given.
        if (trace.DailyReturns is null && trace.SamplingStride != 1)
            return (null, "Observed UTC-day returns · not annualized · risk-free return assumed 0. Last recorded close of each " +
                "observed UTC date; first date is the baseline. Mean simple return / sample standard deviation (n−1). " +
                "Missing dates are not filled. Unavailable: this older trace was downsampled and has no exact daily-return summary.");
        EquityDailyReturnStatistics daily = trace.DailyReturns ?? EquityDailyReturnCollector.FromCompleteTrace(trace);
        string coverage =
            $" {daily.ObservedDayCount:N0} observed dates, {daily.ReturnCount:N0} returns; " +
            $"{daily.FirstUtcDate:yyyy-MM-dd} to {daily.LastUtcDate:yyyy-MM-dd}; maximum gap " +
            $"{daily.MaximumGapCalendarDays:N0} calendar day(s). The final observed date may cover a partial session.";
        // Known reason codes map to readable text. An unrecognised code is shown as it is rather
        // than being hidden.
        if (daily.UndefinedReason is { } reason)
            return (null, "Observed UTC-day returns · not annualized · risk-free return assumed 0. Last recorded close of each " +
                "observed UTC date; first date is the baseline. Mean simple return / sample standard deviation (n−1). " +
                "Missing dates are not filled." + coverage + " Unavailable: " + reason switch
                {
                    "no_observed_days" => "no observed UTC dates.",
                    "insufficient_daily_returns" => "at least three observed dates / two returns are required.",
                    "nonpositive_daily_close" => "one or more observed daily closing equities are not positive.",
                    "zero_return_variance" => "daily return variance is zero.",
                    "arithmetic_overflow" => "daily return arithmetic exceeded its supported range.",
                    _ => reason,
                });
        // Rechecks the statistics directly, so missing fields or a non-positive sum of squares
        // cannot reach the division, even without an undefined reason.
        if (daily.ReturnCount < 2 || daily.MeanReturn is not { } mean || daily.SumSquaredDeviations is not { } ss || ss <= 0m)
            return (null, "Observed UTC-day returns · not annualized · risk-free return assumed 0. Last recorded close of each " +
                "observed UTC date; first date is the baseline. Mean simple return / sample standard deviation (n−1). " +
                "Missing dates are not filled." + coverage + " Unavailable: insufficient valid daily-return statistics.");
        // The sample standard deviation uses n−1. With returns of 0.01 and 0.03, the mean is 0.02
        // and ss is 0.0002, so sd = √0.0002 ≈ 0.01414 and the ratio ≈ 1.414.
        double ratio = (double)mean / Math.Sqrt((double)ss / (daily.ReturnCount - 1));
        // An infinite or NaN ratio from the double arithmetic becomes null with its own reason,
        // instead of being displayed.
        return double.IsFinite(ratio)
            ? (ratio, "Observed UTC-day returns · not annualized · risk-free return assumed 0. Last recorded close of each " +
                "observed UTC date; first date is the baseline. Mean simple return / sample standard deviation (n−1). " +
                "Missing dates are not filled." + coverage)
            : (null, "Observed UTC-day returns · not annualized · risk-free return assumed 0. Last recorded close of each " +
                "observed UTC date; first date is the baseline. Mean simple return / sample standard deviation (n−1). " +
                "Missing dates are not filled." + coverage + " Unavailable: nonfinite ratio.");
    }

    private static (double? PainIndex, double? Smoothness, string PainHelp, string SmoothnessHelp)
        PathMetrics(EquityTrace? trace, bool hasEvents, string unavailable)
    {
        // Uses the same gating as Sharpe: no events, no trace, or a downsampled trace without
        // stored path statistics. One shared reason fills both help texts.
        if (!hasEvents || trace is null || (trace.PathStatistics is null && trace.SamplingStride != 1))
        {
            string reason = !hasEvents ? unavailable
                : trace is null ? "no retained equity history."
                : "this older run has no full-path statistics. Rerun to calculate them; sampled chart points are insufficient.";
            return (
                null, null,
                "Pain Index: time-weighted mean percentage drawdown from the running equity peak. " +
                "Lower is better; 0% means no sustained drawdown. Every post-event mark is held until the next event, including overnight/weekend gaps; duplicate timestamps have zero duration. " +
                "Covers first to last observed event, before chart downsampling. Unavailable: " + reason,
                "Smoothness: Zephyr K-ratio = slope / standard error of slope for cumulative equity at consecutive observed UTC-day closes. " +
                "Higher positive values indicate more consistent upward growth; negative values indicate decline. No annualization; missing dates are not filled. " +
                "Compare like durations and observation frequency; the last date may be partial. Intraday drawdowns can be absent from daily closes. " +
                "Unavailable: " + reason);
        }
        // Stored full-path statistics are preferred. Rebuilding from the trace is allowed only
        // here, where stride 1 guarantees that every point is present.
        EquityPathStatistics statistics = trace.PathStatistics ?? EquityPathCollector.FromCompleteTrace(trace);
        // Pain Index and K-ratio can each be null on their own, so each help text appends only its
        // own unavailable reason.
        double? painIndex = EquityPathCollector.PainIndex(statistics, trace.InitialEquity);
        double? kRatio = EquityPathCollector.KRatio(statistics, trace.InitialEquity);
        // Both help texts share this coverage line, which gives the observed dates, the
        // first-to-last span and the widest calendar gap.
        string coverage = $" {statistics.ObservedDayCount:N0} observed dates; " +
            $"{statistics.FirstUtc:O} to {statistics.LastUtc:O}; maximum gap " +
            $"{statistics.MaximumGapCalendarDays} calendar day(s). Research uses the displayed final independent OOS fold.";
        return (
            painIndex,
            kRatio,
            "Pain Index: time-weighted mean percentage drawdown from the running equity peak. " +
            "Lower is better; 0% means no sustained drawdown. Every post-event mark is held until the next event, including overnight/weekend gaps; duplicate timestamps have zero duration. " +
            "Covers first to last observed event, before chart downsampling." + coverage +
            (painIndex is null ? " Unavailable: requires positive initial equity and positive elapsed simulation time." : ""),
            "Smoothness: Zephyr K-ratio = slope / standard error of slope for cumulative equity at consecutive observed UTC-day closes. " +
            "Higher positive values indicate more consistent upward growth; negative values indicate decline. No annualization; missing dates are not filled. " +
            "Compare like durations and observation frequency; the last date may be partial. Intraday drawdowns can be absent from daily closes." + coverage +
            (kRatio is null ? " Unavailable: requires positive initial equity, at least three observed dates and nonzero regression residual. Flat or numerically perfect straight lines have no finite ratio." : ""));
    }
}
