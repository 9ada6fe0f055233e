/*
 * Defines the bindable row model for one strategy instance in the execution workspace, plus small
 * nested types that carry parameter schemas and captured context. The setters on the draft raise
 * PropertyChanged for the property itself and for each computed display property that reads it, so
 * bound cells and hints refresh together. SourceUnavailable, InstrumentsApplied and Symbols
 * together decide what the Strategy and Instruments cells show and which StateHint text appears.
 */
using WelviTor.Activation;
using WelviTor.Charting;
using WelviTor.Data;
using WelviTor.Engine;
using WelviTor.Execution;
using WelviTor.Strategies;
using WelviTor.StrategyHost;
using WelviTor.Studio;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO.Compression;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace WelviTor.Desktop;

public sealed partial class ExecutionWorkspace : UserControl
{
    public sealed class StrategyInstanceDraft : INotifyPropertyChanged
    {
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens; init-only, so the id stays fixed
        /// after construction.
        /// </summary>
        public string Id { get; init; } = Guid.NewGuid().ToString("N");
        public string Name { get; set; } = "Strategy 1";
        public string SourceKey { get; set; }
        public string SourceName { get; set; } = "Choose a validated strategy";
        private bool sourceUnavailable;
        public string ParametersJson { get; set; } = "{}";
        public ExecutionMarketMode Mode { get; set; }
        public bool Trusted { get; set; }
        public bool AutomaticUpdates { get; set; }
        /// <summary>
        /// The ordinal comparer is case-sensitive, so "eurusd" and "EURUSD" count as two
        /// instruments.
        /// </summary>
        private HashSet<string> symbols = new(StringComparer.Ordinal);
        public HashSet<string> Symbols
        {
            get => symbols;
            set
            {
                // Copies the incoming set into a new ordinal set, so later edits to the caller's
                // collection do not reach the draft and any comparer on it is replaced; a null
                // value throws from the HashSet constructor.
                var replacement = new HashSet<string>(value, StringComparer.Ordinal);
                // SetEquals ignores order and duplicates, so assigning ["B","A","A"] over
                // {"A","B"} changes nothing and raises no events.
                if (symbols.SetEquals(replacement)) return;
                symbols = replacement;
                // Adding to the returned set directly raises none of these notifications; only
                // assignment refreshes the dependent cells.
                PropertyChanged?.Invoke(this, new(nameof(Symbols)));
                PropertyChanged?.Invoke(this, new(nameof(Instruments)));
                PropertyChanged?.Invoke(this, new(nameof(InstrumentsCellText)));
                PropertyChanged?.Invoke(this, new(nameof(StateHint)));
            }
        }
        public string BarSeconds { get; set; } = "60";
        public string UpdateStatus { get; internal set; } = "";
        private string state = "Needs setup";
        public string ParameterSetName { get; set; } = "Default values";
        private string parameterReviewMessage = "";
        private string strategyCellHint = "Choose a validated strategy";
        public event PropertyChangedEventHandler? PropertyChanged;
        public string State
        {
            get => state;
            // CanEdit is derived from State, so it must be re-announced whenever State changes.
            set { if (state == value) return; state = value; PropertyChanged?.Invoke(this, new(nameof(State))); PropertyChanged?.Invoke(this, new(nameof(CanEdit))); }
        }
        public string ParameterReviewMessage
        {
            get => parameterReviewMessage; internal set
            {
                if (parameterReviewMessage == value) return;
                parameterReviewMessage = value;
                PropertyChanged?.Invoke(this, new(nameof(ParameterReviewMessage)));
                PropertyChanged?.Invoke(this, new(nameof(ParametersNeedReview)));
            }
        }
        /// <summary>
        /// Any non-empty message marks the parameters as needing review; an empty string clears it.
        /// </summary>
        public bool ParametersNeedReview => ParameterReviewMessage.Length != 0;
        /// <summary>
        /// Exact ordinal match on "Running"; every other state, including "Needs setup", allows
        /// editing.
        /// </summary>
        public bool CanEdit => State != "Running";
        /// <summary>
        /// Sorted ordinally for a stable display, e.g. {"MSFT","AAPL"} gives "AAPL, MSFT";
        /// uppercase sorts before lowercase.
        /// </summary>
        public string Instruments => Symbols.Count == 0 ? "Choose instruments" : string.Join(", ", Symbols.Order(StringComparer.Ordinal));
        public bool SourceUnavailable
        {
            get => sourceUnavailable;
            internal set
            {
                if (sourceUnavailable == value) return;
                sourceUnavailable = value;
                PropertyChanged?.Invoke(this, new(nameof(SourceUnavailable)));
                PropertyChanged?.Invoke(this, new(nameof(StrategyCellText)));
                PropertyChanged?.Invoke(this, new(nameof(InstrumentsCellText)));
                PropertyChanged?.Invoke(this, new(nameof(StateHint)));
            }
        }
        private string? availableSourceName;
        internal string? AvailableSourceName
        {
            get => availableSourceName; set
            {
                if (availableSourceName == value) return;
                availableSourceName = value;
                PropertyChanged?.Invoke(this, new(nameof(StrategyCellText)));
            }
        }
        public string StrategyCellHint
        {
            get => strategyCellHint; internal set
            {
                if (strategyCellHint == value) return;
                strategyCellHint = value; PropertyChanged?.Invoke(this, new(nameof(StrategyCellHint)));
            }
        }
        /// <summary>
        /// Stays blank while the source is unavailable, even if AvailableSourceName still holds a
        /// value, and also when no name is set.
        /// </summary>
        public string StrategyCellText => SourceUnavailable ? "" : AvailableSourceName ?? "";
        private bool instrumentsApplied;
        /// <summary>
        /// These two fields are plain fields and raise no change notifications when assigned.
        /// </summary>
        internal WelviTor.Execution.ExecutionSession? AppliedInstrumentSession;
        internal string? AppliedInstrumentIdentity;
        public bool InstrumentsApplied
        {
            get => instrumentsApplied;
            internal set
            {
                if (instrumentsApplied == value) return;
                instrumentsApplied = value;
                PropertyChanged?.Invoke(this, new(nameof(InstrumentsApplied)));
                PropertyChanged?.Invoke(this, new(nameof(InstrumentsCellText)));
                PropertyChanged?.Invoke(this, new(nameof(StateHint)));
            }
        }
        /// <summary>
        /// The cell stays blank until the instruments are applied and at least one symbol exists,
        /// while StateHint explains what to do.
        /// </summary>
        public string InstrumentsCellText => !InstrumentsApplied || Symbols.Count == 0 ? "" : Instruments;
        /// <summary>
        /// SourceUnavailable takes priority; only when the source is available does
        /// InstrumentsApplied choose between the two remaining hints.
        /// </summary>
        public string StateHint => SourceUnavailable
            ? "This saved validated strategy is unavailable. Click its blank Strategy cell to choose a validated version. Saved instruments are retained until you confirm a strategy choice."
            : InstrumentsApplied
                ? "Needs setup: choose code, instruments and valid parameters. Not started: setup is complete; reconcile the account and explicitly start this strategy when ready."
                : "Instruments are blank until applied to the connected account. Double-click Instruments to review this strategy's saved selection, then Apply instruments. Connect the account first if disconnected.";
    }

    /// <summary>
    /// Overrides only Parameters, exposing the supplied schema through the ResearchStrategy base so
    /// parameter values can be checked against it.
    /// </summary>
    private sealed class ExecutionParameterValidator(StrategyParameter[] schema) : ResearchStrategy
    {
        public override IReadOnlyList<StrategyParameter> Parameters => schema;
    }
    /// <summary>
    /// Captures the draft's source, parameters, symbols, account and session together, so the
    /// popup's starting values can be compared with the draft later.
    /// </summary>
    private sealed record StrategyPopupOrigin(StrategyInstanceDraft Draft, string SourceKey, string Parameters, string[] Symbols, string Account, ExecutionSession Session);
    internal sealed partial record AutomaticUpdateTarget(ExecutionWorkspace Workspace, StrategyInstanceDraft Draft, string Fingerprint, ExecutionSession Session, string? ActivationId, ExecutionStrategyInstanceState? State, string StrategyType, string SourceKey);
    /// <summary>
    /// Groups the broker, account and instrument details needed to size a manual order;
    /// MinimumQuantity is nullable, so it can be absent while QuantityStep is always given.
    /// </summary>
    private sealed record ManualExecutionVolumeContext(
        ExecutionSession Session,
        BrokerProvider Provider,
        BrokerEnvironment Environment,
        string AccountKey,
        string ClientKey,
        string Currency,
        string Symbol,
        int BrokerInstrumentId,
        string AssetType,
        decimal QuantityStep,
        decimal? MinimumQuantity);
}
