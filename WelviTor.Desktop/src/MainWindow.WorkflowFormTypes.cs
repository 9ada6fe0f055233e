/*
 * Defines helper types nested in the main window for its workflow form and trade history views.
 * WorkflowFormControls groups the combo box, panels, grid and text boxes of one workflow form,
 * keyed by name. TradeHistoryRow exposes a position round trip as flat display properties.
 * WorkflowEdits records which fields, parameters and candidates were edited, plus a status note.
 * DisplayZone pairs an id with a label.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using WelviTor.Activation;
using WelviTor.Charting;
using WelviTor.Data;
using WelviTor.Distribution;
using WelviTor.Execution;
using WelviTor.Engine;
using WelviTor.Providers;
using WelviTor.Research;
using WelviTor.Strategies;
using WelviTor.StrategyHost;
using WelviTor.Studio;
using Velopack;
using Velopack.Sources;

namespace WelviTor.Desktop;

public sealed partial class MainWindow : Window
{
    private sealed partial class WorkflowFormControls
    {
        internal ComboBox Mode { get; } = new();
        internal StackPanel ParameterPanel { get; } = new();
        /// <summary>
        /// Every dictionary here uses an ordinal comparer, so keys match case-sensitively: "Period"
        /// and "period" would be two separate entries.
        /// </summary>
        internal Dictionary<string, TextBox> Fields { get; } = new(StringComparer.Ordinal);
        internal Dictionary<string, TextBox> Parameters { get; } = new(StringComparer.Ordinal);
        internal Dictionary<string, TextBox> Candidates { get; } = new(StringComparer.Ordinal);
        internal Dictionary<string, string[]> StructuredCandidates { get; } = new(StringComparer.Ordinal);
        internal Dictionary<string, OptimizationParameterRow> OptimizationRows { get; } = new(StringComparer.Ordinal);
        internal DataGrid Folds { get; } = new();
        /// <summary>
        /// The collection-expression initializer creates an empty ObservableCollection, which
        /// raises change notifications as rows are added or removed.
        /// </summary>
        internal ObservableCollection<WorkflowFoldRow> FoldRows { get; } = [];
        internal CheckBox ContinueOnFailure { get; } = new();
    }

    private sealed record DisplayZone(string Id, string Label);

    /// <summary>
    /// Time comes from the caller, and the expression-bodied columns read Trip on every access.
    /// CloseTime, CloseDetails and DDDetails are fixed at init and default to empty strings.
    /// </summary>
    public sealed record TradeHistoryRow(string Time, PositionRoundTrip Trip)
    {
        public DateTimeOffset OpenedUtc => Trip.Position.OpenedUtc;
        public DateTimeOffset? ClosedUtc => Trip.Position.ClosedUtc;
        /// <summary>
        /// Yields null while the trip is open; only a closed trip reports its ExitPrice.
        /// </summary>
        public decimal? ClosePrice => Trip.IsClosed ? Trip.ExitPrice : null;
        public string CloseTime { get; init; } = "";
        public string CloseDetails { get; init; } = "";
        public decimal DD => Trip.Position.MaximumAdverseExcursion;
        public string DDDetails { get; init; } = "";
        public string OrderIds => string.Join(", ", Trip.OrderIds);
        public string Symbol => Trip.Position.Symbol;
        /// <summary>
        /// Any side other than Buy is shown as "Short".
        /// </summary>
        public string Side => Trip.EntrySide == OrderSide.Buy ? "Long" : "Short";
        public string Status => Trip.IsClosed ? "Closed" : "Open";
        public decimal Quantity => Trip.EntryQuantity;
        public decimal Price => Trip.EntryPrice;
        public decimal RealizedPnl => Trip.RealizedPnl;
        public decimal Commission => Trip.Commission;
        public string Currency => Trip.Position.Currency;
        public string Label => Trip.Label;
        public string Comment => Trip.Comment;
    }

    private sealed class WorkflowEdits
    {
        internal string? ParameterOwner;
        internal bool AutomaticData;
        internal bool DataCleared;
        internal HashSet<string> Fields { get; } = new(StringComparer.Ordinal);
        /// <summary>
        /// Each edited parameter name maps to its kind together with its raw text value.
        /// </summary>
        internal Dictionary<string, (ParameterKind Kind, string Value)> Parameters { get; } = new(StringComparer.Ordinal);
        internal Dictionary<string, string> Candidates { get; } = new(StringComparer.Ordinal);
        internal HashSet<string> LoadedDatasetSymbols { get; } = new(StringComparer.Ordinal);
        /// <summary>
        /// Note starts as a default hint and is a plain mutable field that callers can overwrite.
        /// </summary>
        internal string Note = "Validate a strategy, then review its declared defaults and compatible data.";
    }
}
