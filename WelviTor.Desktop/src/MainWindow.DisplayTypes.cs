/*
 * Display and validation helpers for the main window. Trade history rows are built from position
 * round trips with formatted times and explanatory texts. Workflow field checks mark the offending
 * control and add a message to a validation scope that the caller passes by reference. The nested
 * converters, records and form-state classes supply values to WPF data bindings. They also hold
 * the execution tab layout, the parameter form state and the trial display rows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using WelviTor.Data;
using WelviTor.Distribution;
using WelviTor.Engine;
using WelviTor.Research;
using WelviTor.Strategies;
using WelviTor.StrategyHost;
using WelviTor.Studio;

namespace WelviTor.Desktop;

public sealed partial class MainWindow : Window
{
    private TradeHistoryRow CreateTradeHistoryRow(PositionRoundTrip trip)
    {
        // Both times use a format that includes the UTC offset. When ClosedUtc is null, the close
        // time is an empty string. The close note depends on IsClosed. The drawdown text includes
        // the worst-loss time only when MaximumLossUtc has a value.
        TradeHistoryRow row = new(FormatDisplayTime(trip.Position.OpenedUtc, "yyyy-MM-dd HH:mm:ss zzz"), trip)
        {
            CloseTime = trip.Position.ClosedUtc is { } closed ? FormatDisplayTime(closed, "yyyy-MM-dd HH:mm:ss zzz") : string.Empty,
            CloseDetails = trip.IsClosed ? "Final close time. Scaling and partial exits are combined; a reversal starts a separate position." : "This position was still open at replay end; no close is synthesized.",
            DDDetails = $"Position MAE: {trip.Position.MaximumAdverseExcursion:0.00} {trip.Position.Currency}. {(trip.Position.MaximumLossUtc is { } worst ? $"Worst observed loss: {FormatDisplayTime(worst, "yyyy-MM-dd HH:mm:ss zzz")}. " : "No observed unrealized loss. ")}Entry quantity {trip.EntryQuantity}; exited quantity {trip.ExitQuantity}. Corporate actions can change share counts."
        };
        return row;
    }

    /// <summary>
    /// Returns null when the id is absent from the catalog index.
    /// </summary>
    private DatasetManifest? FindDatasetManifest(string id) =>
        _catalogIndex.ById.GetValueOrDefault(id);

    private void FlagWorkflowField(Control field, string? message, ref WorkflowValidationScope scope)
    {
        // The control is marked first, then the same message is added to the scope's list, so each
        // flagged field adds one entry.
        MarkWorkflowField(field, message);
        scope.messages.Add(message!);
    }

    private void ValidateWholeNumberField(string name, int min, int max, ref WorkflowValidationScope scope)
    {
        // Names missing from the scope's fields are skipped silently. The text is trimmed, and
        // NumberStyles.None then rejects signs and separators. For example, with min 1 and max 10,
        // " 5 " passes, while "12", "-3" and "1,000" are flagged.
        if (scope.state.Fields.TryGetValue(name, out TextBox? field) && (!int.TryParse(field.Text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int value) || value < min || value > max))
            FlagWorkflowField(field, $"{name}: enter a whole number from {min} to {max}.", ref scope);
    }


    private sealed class DataDisplayTimeConverter(MainWindow owner) : System.Windows.Data.IValueConverter
    {
        /// <summary>
        /// Values other than DateTimeOffset pass through unchanged. Unlike the trade rows, this
        /// format omits seconds.
        /// </summary>
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
            value is DateTimeOffset time ? owner.FormatDisplayTime(time, "yyyy-MM-dd HH:mm zzz") : value;

        /// <summary>
        /// Binding is one-way only, so writing a value back throws.
        /// </summary>
        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }

    private sealed record ExecutionTabLayout(int Version, int NextNumber, ExecutionTabDescriptor[] Tabs);

    private sealed record ExecutionTabDescriptor(int Number, string JournalScopeId, string ProfileScope)
    {
        public ExecutionSetupState? Setup { get; init; }
    }

    private sealed class CompactParameterForm
    {
        public string? DraftOwner;
        public string? RowsOwner;
        public bool UpdatingRows;
        /// <summary>
        /// Keys are compared ordinally, so parameter names that differ only in case are kept as
        /// separate drafts.
        /// </summary>
        public Dictionary<string, (StrategyParameter Parameter, OptimizationParameterDraft Draft)> Drafts { get; } = new(StringComparer.Ordinal);
        public Button SelectAll = new();
        public Button SelectNone = new();
        public TextBlock Selection = new();
    }

    private sealed class ParameterCaptionConverter : System.Windows.Data.IValueConverter
    {
        /// <summary>
        /// Any value that is not a StrategyParameter shows as an empty caption.
        /// </summary>
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
            value is StrategyParameter strategyParameter ? ParameterCaption(strategyParameter) : "";
        /// <summary>
        /// DoNothing leaves the binding source unchanged.
        /// </summary>
        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
            System.Windows.Data.Binding.DoNothing;
    }

    private readonly record struct ParameterGroupKey(string Value)
    {
        /// <summary>
        /// Grouping compares the raw Value through record equality, while the group header shows
        /// the caption produced by ToString.
        /// </summary>
        public override string ToString() => ParameterGroupCaption(Value);
    }

    private sealed class ParameterGroupConverter : System.Windows.Data.IValueConverter
    {
        /// <summary>
        /// Null, non-string or whitespace groups all map to the empty key, so ungrouped parameters
        /// share one group.
        /// </summary>
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
            new ParameterGroupKey(value is string group && !string.IsNullOrWhiteSpace(group) ? group : "");
        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
            System.Windows.Data.Binding.DoNothing;
    }

    public sealed record TrialDisplay(
        string Phase,
        TrialRecord Trial,
        TimeWindow? Window = null,
        ResultsRunSummary? Statistics = null)
    {
        /// <summary>
        /// These statistic properties are null when the trial has no Statistics.
        /// </summary>
        public long? TradeCount => Statistics?.TradeCount;
        public decimal? ProfitPercent => Statistics?.ProfitPercent;
        public decimal? DrawdownPercent => Statistics?.DrawdownPercent;
        public double? SharpeRatio => Statistics?.SharpeRatio;
        public Candidate Candidate => Trial.Candidate;
        /// <summary>
        /// Pairs are sorted ordinally by key, so parameters {b:2, a:1} display as "a=1, b=2"
        /// whatever their stored order.
        /// </summary>
        public string Parameters => string.Join(", ", Candidate.Parameters.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Key + "=" + p.Value));
        public string Status => Trial.Status;
        public decimal? Score => Trial.Score;
        public WorkerOutcome Outcome => Trial.Outcome;
    }

    public sealed record SavedStrategyLog(string Scope, WorkerOutcome Outcome);

    private sealed partial class WorkflowFormControls
    {
        public bool WritingCandidates { get; set; }
        public StudioRunRequest? SeedRequest { get; set; }
    }
}
