/*
 * Fills the Backtest, Optimize and Research forms from the current compiled strategy while they
 * are in automatic mode, and builds the run-summary panel shown beside a workflow editor.
 * PrepareAutomaticWorkflowInputs uses two flags to stop re-entry, suggests datasets unless the
 * user cleared or chose data, and derives the time window from dataset event times without
 * overwriting fields the user edited. PreserveWorkflowParameterValues copies parameter box text
 * into a caller's dictionary. WithWorkflowSummary registers the readiness line and the summary
 * value blocks per operation in shared dictionaries, then switches to a stacked layout when the
 * width drops below 1020.
 */
using System;
using System.Buffers.Binary;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Security;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Automation.Peers;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shell;
using System.Windows.Threading;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using WelviTor.Activation;
using WelviTor.Charting;
using WelviTor.Data;
using WelviTor.Distribution;
using WelviTor.Engine;
using WelviTor.Execution;
using WelviTor.Providers;
using WelviTor.Research;
using WelviTor.Strategies;
using WelviTor.StrategyHost;
using WelviTor.Studio;
using WelviTor.Workspace;

namespace WelviTor.Desktop;

public sealed partial class MainWindow : Window
{
    private void PrepareAutomaticWorkflowInputs()
    {
        // A call made while this method is already running, or while another automatic change or a
        // session job is in progress, returns at once; the flags set below are what make nested
        // calls stop here.
        if (_refreshingWorkflowInputs || _automaticWorkflowChange || _session.IsBusy)
        {
            return;
        }

        CompiledStrategy artifact = CurrentEditorArtifact();
        if (artifact is null)
        {
            return;
        }

        _refreshingWorkflowInputs = true;
        _automaticWorkflowChange = true;
        try
        {
            // Requirements depend only on the strategy type and source hash, so they are computed
            // once and shared by all three operations.
            WorkflowRequirements requirements = WorkflowPreparation.Requirements(_session.StrategyType, artifact.SourceSha256);
            foreach (WorkflowOperation operation in new[] { WorkflowOperation.Backtest, WorkflowOperation.Optimize, WorkflowOperation.Research })
            {
                // Operations without a built form, or whose form is not in automatic mode, are
                // left untouched.
                if (!_workflowForms.TryGetValue(operation, out WorkflowFormControls state) || WorkflowMode(operation) != WorkflowInputMode.Automatic)
                {
                    continue;
                }

                WorkflowEdits edits = WorkflowEditsFor(operation);
                // Data is suggested only if the user has not cleared it and the form has no
                // datasets yet or its datasets were picked automatically earlier. Data the user
                // chose by hand is never replaced.
                if (!edits.DataCleared && (FormDatasetIds(operation).Length == 0 || edits.AutomaticData))
                {
                    // Parameters the user edited take their box text and all others take the
                    // schema default. Duplicate schema names make ToDictionary throw
                    // ArgumentException, which the catch below reports.
                    Dictionary<string, string> parameters = _workflowSchema.ToDictionary(
                        parameter => parameter.Name,
                        parameter => edits.Parameters.ContainsKey(parameter.Name) ? state.Parameters[parameter.Name].Text : parameter.DefaultValue,
                        StringComparer.Ordinal);
                    WorkflowDataSuggestion suggestion = CachedWorkflowSuggestion(requirements, parameters);
                    edits.Note = suggestion.Explanation;
                    // A non-empty suggestion replaces the choice and marks it automatic. An empty
                    // suggestion removes only a choice that was made automatically, and leaves a
                    // manual choice in place.
                    if (suggestion.DatasetIds.Length != 0)
                    {
                        _workflowDatasetChoices[operation] = suggestion.DatasetIds;
                        edits.AutomaticData = true;
                    }
                    else if (edits.AutomaticData)
                    {
                        _workflowDatasetChoices.Remove(operation);
                        edits.AutomaticData = false;
                    }
                }

                // Resolved after any change above. With no datasets, the currency, parameter
                // defaults and window are left as they are.
                DatasetManifest[] datasets = ResolveFormDatasets(operation);
                if (datasets.Length == 0)
                {
                    continue;
                }

                if (operation == WorkflowOperation.Backtest)
                {
                    // Only Backtest adjusts the account currency to match the data.
                    AutoAdjustDataCurrency(operation, datasets);
                }

                ApplyDatasetParameterDefaults(operation, false);

                if (operation != WorkflowOperation.Research && !edits.Fields.Contains("WindowStart") && state.Fields.TryGetValue("WindowStart", out TextBox start))
                {
                    // The start is the earliest first event across all datasets, written in
                    // round-trip "O" format in UTC.
                    start.Text = datasets.Min(row => row.Events.FirstUtc).ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
                }

                if (operation != WorkflowOperation.Research && !edits.Fields.Contains("WindowEnd") && state.Fields.TryGetValue("WindowEnd", out TextBox end))
                {
                    // The end is the latest last event plus one tick, so the final event falls
                    // inside an end-exclusive window: a last event at tick T gives an end of T+1.
                    DateTimeOffset last = datasets.Max(row => row.Events.LastUtc);
                    // Adding a tick to MaxValue would overflow, so in that case the end box keeps
                    // its current text.
                    if (last.UtcTicks < DateTimeOffset.MaxValue.UtcTicks)
                    {
                        end.Text = last.AddTicks(1).ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
                    }
                }

                // For data the user chose, this fixed note replaces the suggestion's explanation.
                if (!edits.AutomaticData)
                {
                    edits.Note = "Chosen data preserved. Untouched instrument parameters and date bounds follow the selected metadata or explicit run conventions. Account currency follows a new same-currency data selection; cash and commission amounts are not converted.";
                }
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException || ex is ArgumentException)
        {
            // A failure in any operation writes its message to all three notes, including
            // operations skipped above. Boxes already filled before the failure keep their new
            // values, and other exception types propagate.
            foreach (WorkflowOperation operation in new[] { WorkflowOperation.Backtest, WorkflowOperation.Optimize, WorkflowOperation.Research })
            {
                WorkflowEditsFor(operation).Note = ex.Message;
            }
        }
        finally
        {
            // Cleared even on failure; otherwise every later call would return early at the guard.
            _automaticWorkflowChange = false;
            _refreshingWorkflowInputs = false;
        }
    }

    /// <summary>
    /// Overwrites the entries for schema parameters that have a box on this form and leaves other
    /// keys as they were. A null schema leaves the dictionary unchanged.
    /// </summary>
    private void PreserveWorkflowParameterValues(WorkflowOperation operation, IDictionary<string, string> parameters)
    {
        if (_workflowSchema == null)
        {
            return;
        }

        WorkflowFormControls form = _workflowForms[operation];
        foreach (StrategyParameter parameter in _workflowSchema)
        {
            if (form.Parameters.TryGetValue(parameter.Name, out TextBox box))
            {
                parameters[parameter.Name] = box.Text;
            }
        }
    }

    public WorkflowRunSummary CurrentWorkflowSummary(WorkflowOperation operation) => _workflowSummaries[operation];

    /// <summary>
    /// Research is returned unwrapped, so no readiness line or summary fields are registered for
    /// it.
    /// </summary>
    private FrameworkElement WithWorkflowSummary(WorkflowOperation operation, FrameworkElement editor, Button run)
    {
        if (operation == WorkflowOperation.Research)
        {
            return editor;
        }

        // Column 0 stretches for the editor and column 1 holds the 384-wide card. The auto-sized
        // row 0 is used only in the narrow layout, where the card moves above the editor.
        Grid layout = new Grid();
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(384) });
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        // In the wide layout the editor does not scroll vertically; the resize handler turns
        // scrolling on in the narrow layout.
        ScrollViewer editorScroll = new ScrollViewer
        {
            Content = editor,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        // Automation ids are prefixed with the operation name, for example
        // "BacktestWorkflowEditorScroll".
        AutomationProperties.SetAutomationId(editorScroll, operation + "WorkflowEditorScroll");
        Grid.SetRow(editorScroll, 1);
        layout.Children.Add(editorScroll);

        StackPanel panel = new StackPanel();
        TextBlock heading = Label("Run summary", 17, FontWeights.SemiBold, null);
        StudioTheme.Bind(heading, TextBlock.ForegroundProperty, "Studio.SectionHeading");
        panel.Children.Add(heading);

        TextBlock readiness = Label("Review settings before running", 11, null, Muted);
        // Registered per operation so that later refreshes can update this text.
        _workflowSummaryReadiness.Add(operation, readiness);
        panel.Children.Add(readiness);

        run.Margin = new Thickness(0, 4, 0, 6);
        run.HorizontalAlignment = HorizontalAlignment.Stretch;
        panel.Children.Add(run);

        if (operation == WorkflowOperation.Backtest)
        {
            // Only navigates to Optimize and refreshes it; no optimization is started.
            Button explore = Button("Explore parameter ranges", "BacktestExploreParameters", () =>
            {
                Navigate(StudioPage.Optimize);
                RefreshWorkflowPresentation();
                _status.Text = "Optimize uses the same current validated strategy. Review its data and enter candidate values; existing optimization edits are preserved. Nothing has run.";
            }, false);
            explore.Margin = new Thickness(0, 0, 0, 8);
            explore.HorizontalAlignment = HorizontalAlignment.Stretch;
            explore.ToolTip = "Open Optimize for the current strategy. Existing optimization selections and edits remain unchanged; no search runs automatically.";
            panel.Children.Add(explore);
        }

        StackPanel details = new StackPanel();
        Dictionary<string, TextBlock> fields = new Dictionary<string, TextBlock>(StringComparer.Ordinal);
        _workflowSummaryFields.Add(operation, fields);
        // Each field's value block is stored under its key. "Window" is captioned "Time range" but
        // keeps "Window" as its key and automation id.
        foreach (string field in new[] { "Authority", "Strategy", "Data", "Window", "Account", "Execution", "Parameters", "Warnings" })
        {
            TextBlock caption = Label(field == "Window" ? "Time range" : field, 10, FontWeights.SemiBold, Muted);
            caption.Margin = new Thickness(0, 10, 0, 3);
            details.Children.Add(caption);

            TextBlock value = Label("", 11, null, null);
            value.Margin = new Thickness(0);
            value.TextWrapping = TextWrapping.Wrap;
            AutomationProperties.SetAutomationId(value, operation + "RunSummary" + field);
            fields.Add(field, value);
            // Only the Warnings value is wrapped for error styling; the other fields are added
            // directly.
            details.Children.Add(field == "Warnings" ? ErrorPresentation.Wrap(value, operation + "RunSummaryWarning", null) : (UIElement)value);
        }

        ScrollViewer scroll = new ScrollViewer
        {
            Content = details,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        Expander expander = new Expander
        {
            Header = "Review inputs and assumptions",
            IsExpanded = true,
            Content = scroll
        };
        AutomationProperties.SetAutomationId(expander, operation + "RunSummaryDetails");
        panel.Children.Add(expander);

        Border card = Card(panel, 14);
        card.Margin = new Thickness(16, 0, 0, 0);
        card.VerticalAlignment = VerticalAlignment.Top;
        AutomationProperties.SetAutomationId(card, operation + "RunSummaryPanel");
        Grid.SetColumn(card, 1);
        Grid.SetRow(card, 1);
        layout.Children.Add(card);

        // Starts as null so the first SizeChanged always applies one of the two layouts.
        bool? narrowBefore = null;
        layout.SizeChanged += (_, _) =>
        {
            // Layout changes happen only when the width crosses 1020. Narrow puts the card in row
            // 0, column 0, collapses column 1 to zero width, collapses the details and lets the
            // editor scroll.
            bool narrow = layout.ActualWidth < 1020;
            if (narrowBefore != narrow)
            {
                narrowBefore = narrow;
                expander.IsExpanded = !narrow;
                layout.ColumnDefinitions[1].Width = narrow ? new GridLength(0) : new GridLength(384);
                Grid.SetRow(card, narrow ? 0 : 1);
                Grid.SetColumn(card, narrow ? 0 : 1);
                card.Margin = narrow ? new Thickness(0, 0, 0, 12) : new Thickness(16, 0, 0, 0);
                editorScroll.VerticalScrollBarVisibility = narrow ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled;
                if (!narrow)
                {
                    // Resets any offset left from the narrow layout, where the editor could
                    // scroll.
                    editorScroll.ScrollToTop();
                }
            }

            // Recomputed on every resize. Narrow: a height of 700 gives min(340, 220) = 220, and
            // 500 gives 140. Wide: 700 gives 505, and 300 gives the floor of 180.
            scroll.MaxHeight = narrow
                ? Math.Clamp(layout.ActualHeight - 360, 0, 220)
                : Math.Max(180, layout.ActualHeight - 195);
        };

        return layout;
    }
}
