/*
 * Two async window routines live here: one rebuilds the outcomes grid from the session's run ids,
 * and the other reloads a saved editor draft into the editor fields. The grid refresh reads each
 * run summary on a background thread, one at a time behind a shared gate. When the grid starts
 * empty, rows appear as they are read; the full array then replaces them while sort order and
 * selection are kept. Both routines capture a counter before awaiting and drop their work if a
 * newer refresh or an edit has changed it. Both raise _updating while assigning control contents.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using WelviTor.Studio;

namespace WelviTor.Desktop;

public sealed partial class MainWindow : Window
{
    async Task RefreshRunsAsync(string? completedRunId = null)
    {
        // Each call bumps the version, so an older call still in its loop stops at its next check
        // and only the newest call reaches the grid.
        int readVersion = ++_runListReadVersion;
        string[] runIds = await Task.Run<string[]>(_session.ListRunIds);
        List<ResultsRunSummary> summaries = [];
        ObservableCollection<ResultsRunSummary> progressiveRows = [];
        // Rows are shown one by one only when the grid is empty, so an existing list is not
        // replaced by a partial one while reading.
        bool showProgressively = OutcomesGrid.Items.Count == 0;
        if (showProgressively)
            OutcomesGrid.ItemsSource = progressiveRows;
        foreach (string id in runIds)
        {
            // Checked before each read, so closing the window or starting a newer refresh abandons
            // the loop between runs.
            if (_ownerWindowClosed || readVersion != _runListReadVersion)
                return;
            ResultsRunSummary summary;
            // Cache setup and the summary read run under the gate, which is released in finally
            // even when the read throws.
            await _resultReadGate.WaitAsync();
            try
            {
                try
                {
                    EnsureResultCache();
                    summary = await Task.Run(() => ReadRunSummary(id));
                }
                catch (Exception exception)
                {
                    // A run whose summary cannot be read still gets a row marked unverified,
                    // instead of aborting the whole list.
                    summary = ResultsRunSummary.Unverified(id, exception);
                }
            }
            finally
            {
                _resultReadGate.Release();
            }
            summary.SetDisplayTimeZone(Preferences.DisplayTimeZone);
            summaries.Add(summary);
            if (showProgressively)
            {
                // The flag is saved and restored rather than cleared, so a caller that had already
                // set _updating keeps it set.
                bool wasUpdating = _updating;
                _updating = true;
                try
                {
                    progressiveRows.Add(summary);
                }
                finally
                {
                    _updating = wasUpdating;
                }
            }
        }

        ResultsRunSummary[] runs = summaries.ToArray();
        if (readVersion != _runListReadVersion)
            return;
        // Reapplied so every row uses the preference value current at this point, including rows
        // tagged earlier in the loop.
        foreach (ResultsRunSummary run in runs)
            run.SetDisplayTimeZone(Preferences.DisplayTimeZone);
        SortDescription[] sorts = OutcomesGrid.Items.SortDescriptions.ToArray();
        // A just-completed run forces newest-first order so it appears at the top, and the same
        // order is the default when no sort exists.
        if (completedRunId is not null || sorts.Length == 0)
            sorts = [new SortDescription("CompletedUtc", ListSortDirection.Descending)];
        // Multi-selection is carried over only on a plain refresh; after a completed run, only
        // that run is selected.
        HashSet<string> selectedIds = completedRunId is null
            ? OutcomesGrid.SelectedItems.OfType<ResultsRunSummary>().Select(r => r.RunId).ToHashSet(StringComparer.Ordinal)
            : new HashSet<string>(StringComparer.Ordinal);
        // The first non-null wins, for example: no completed id and no grid selection falls back
        // to LastOutcome's run id.
        string? selectedId = completedRunId ?? (OutcomesGrid.SelectedItem as ResultsRunSummary)?.RunId ?? LastOutcome?.RunId;
        bool updating = _updating;
        _updating = true;
        try
        {
            OutcomesGrid.ItemsSource = runs;
            // Deferring batches the clear and re-add into a single view refresh.
            using (OutcomesGrid.Items.DeferRefresh())
            {
                OutcomesGrid.Items.SortDescriptions.Clear();
                foreach (SortDescription sort in sorts)
                    OutcomesGrid.Items.SortDescriptions.Add(sort);
            }
            // If no row matches selectedId, including when it is null, the selection becomes null.
            OutcomesGrid.SelectedItem = runs.FirstOrDefault(r => r.RunId == selectedId);
            foreach (ResultsRunSummary run in runs.Where(r => selectedIds.Contains(r.RunId)))
            {
                if (!OutcomesGrid.SelectedItems.Contains(run))
                    OutcomesGrid.SelectedItems.Add(run);
            }
            if (completedRunId is not null)
            {
                // The header arrows are synced to the forced newest-first sort.
                foreach (DataGridColumn column in OutcomesGrid.Columns)
                    column.SortDirection = column.SortMemberPath == "CompletedUtc" ? ListSortDirection.Descending : null;
                if (OutcomesGrid.SelectedItem is ResultsRunSummary selected)
                {
                    OutcomesGrid.CurrentCell = new DataGridCellInfo(selected, OutcomesGrid.Columns[0]);
                    OutcomesGrid.ScrollIntoView(selected);
                }
            }
        }
        finally
        {
            _updating = updating;
        }
        _runCount.Text = runs.Length.ToString(CultureInfo.InvariantCulture);
    }

    async Task RestoreEditorDraftAsync()
    {
        // If the user edits while the draft loads, the revision changes and the restore is dropped
        // rather than overwriting the new text.
        long revision = _editorRevision;
        try
        {
            try
            {
                _draftStore = new EditorDraftStore(_session.Options.WorkspaceRoot);
                EditorDraft? draft = await Task.Run<EditorDraft>(_draftStore.Read);
                if (draft is null || revision != _editorRevision)
                    return;
                StrategySourceFile? sourceFile = null;
                string? sourcePath = draft.SourcePath;
                if (sourcePath is not null)
                {
                    try
                    {
                        // Files larger than 4 MiB (4,194,304 bytes) are not reopened; the draft
                        // text still restores, but without a linked file.
                        if (new FileInfo(sourcePath).Length <= 4 * 1024 * 1024L)
                        {
                            StrategySourceFile opened = await StrategySourceFile.OpenAsync(sourcePath);
                            // The file is linked only if its hash matches the one stored with the
                            // draft, so a file changed on disk is not taken as the draft's source.
                            if (opened.FileSha256 == draft.SourceFileSha256)
                                sourceFile = opened;
                        }
                    }
                    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                    {
                    }
                }
                // Checked again because the file open awaited.
                if (revision != _editorRevision)
                    return;
                _updating = true;
                try
                {
                    _logicalName = draft.LogicalName;
                    SourceEditor.Text = draft.Source;
                    StrategyTypeEditor.Text = draft.StrategyType;
                    StrategyNameEditor.Text = draft.Name;
                    StrategyDescriptionEditor.Text = draft.Description;
                    _savedEditorSource = draft.SavedSource;
                    _savedEditorType = draft.SavedType;
                    _savedStrategyName = draft.SavedName;
                    _savedStrategyDescription = draft.SavedDescription;
                    _sourceFile = sourceFile;
                    _sourceDocument++;
                    // Selection is restored after the text, since its offsets refer to the
                    // restored source.
                    SourceEditor.Select(draft.SelectionStart, draft.SelectionLength);
                    if (_editorChrome is not null)
                        _editorChrome.FileName = sourceFile is null ? draft.LogicalName : Path.GetFileName(sourceFile.Path);
                }
                finally
                {
                    _updating = false;
                }
                UpdateSource();
                DraftMessage("Recovered your last editor session, including unsaved edits. Validate C# before running."
                    + (draft.SourcePath is not null && sourceFile is null ? " The source file changed or is unavailable; Save source will ask for a destination." : ""));
            }
            catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException or JsonException)
            {
                // Only these exception types become a message; any other exception propagates.
                DraftMessage("Could not restore the last editor session: " + exception.Message);
            }
        }
        finally
        {
            // Set on every exit path, including early returns and failures.
            _draftReady = true;
        }
    }
}
