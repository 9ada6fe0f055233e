/*
 * Tracks the strategy's name, description and type against the last saved values and pushes type
 * and name changes into the session. It also runs find, replace and replace-all over the source
 * editor and keeps the editor's height and the find bar's layout in step with the window. Every
 * find operation first builds a fresh literal pattern from the Find box, so a case or whole-word
 * toggle takes effect on the next search without extra state. Layout work is deferred to the
 * dispatcher and coalesced through a single flag.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace WelviTor.Desktop;

public sealed partial class MainWindow
{
    /// <summary>
    /// Set while a compact-layout callback is waiting on the dispatcher and cleared when it runs,
    /// so at most one callback is pending at a time.
    /// </summary>
    private bool _layoutQueued;

    private async Task ValidateSourceAsync() => await ValidateStrategyAsync();

    private void ShowTradingExamples() => new StrategyApiExamplesWindow(CurrentTheme) { Owner = this }.Show();

    /// <summary>Records the name and description as saved, so later edits count as unsaved metadata.</summary>
    private void RememberStrategyMetadata()
    {
        // Stored trimmed because StrategyTextChanged compares trimmed editor text, so leading or
        // trailing spaces alone never count as an unsaved change.
        _savedStrategyName = StrategyNameEditor.Text.Trim();
        _savedStrategyDescription = StrategyDescriptionEditor.Text.Trim();
    }

    /// <summary>A name, description or strategy-type edit: the type choice replaces the source's type and invalidates validation.</summary>
    private void StrategyTextChanged()
    {
        // While _updating is set, programmatic editor writes are ignored, so they neither rewrite
        // the source nor queue a draft save.
        if (_updating) return;
        // UpdateSource runs only when the selector holds a type that differs from the type editor,
        // so picking the current type again leaves the source untouched.
        if (StrategyTypeSelector.SelectedItem is string type && type != StrategyTypeEditor.Text)
        {
            StrategyTypeEditor.Text = type;
            UpdateSource();
        }
        // A saved value that was never recorded compares as empty, so before
        // RememberStrategyMetadata runs, any non-blank name or description counts as changed.
        var changed = StrategyNameEditor.Text.Trim() != (_savedStrategyName ?? "") ||
            StrategyDescriptionEditor.Text.Trim() != (_savedStrategyDescription ?? "");
        if (changed) _liveCompilerStatus.Text = "Name or description changed · Validate C# to save";
        // The draft save is queued for every edit, whether or not the metadata differs from the
        // saved values.
        QueueEditorDraftSave();
    }

    /// <summary>The strategy name becomes the source's logical file name (name.cs); a blank name keeps the current one.</summary>
    private void ApplyStrategyName()
    {
        var name = StrategyNameEditor.Text.Trim();
        if (name.Length == 0)
        {
            // A blank name restores the box from the current logical name without its extension,
            // so "Trend.cs" shows as "Trend", and a null logical name shows as empty.
            StrategyNameEditor.Text = Path.GetFileNameWithoutExtension(_logicalName) ?? "";
            return;
        }
        if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            throw new ArgumentException("A strategy name cannot contain \\ / : * ? \" < > | or control characters.");
        // The suffix check ignores case, so "Trend.CS" is kept as typed while "Trend" becomes
        // "Trend.cs".
        var logical = name.EndsWith(".cs", StringComparison.OrdinalIgnoreCase) ? name : name + ".cs";
        // The comparison is case-sensitive, and an unchanged file name skips the session update.
        if (logical == _logicalName) return;
        _logicalName = logical;
        // The session receives the current source text and type together with the new logical
        // name.
        _session.SetStrategy(SourceEditor.Text, _logicalName, StrategyTypeEditor.Text);
    }

    private void FindNext() => Find(true);

    private void FindPrevious() => Find(false);

    /// <summary>Selects the next (or previous) match of the Find text, wrapping around the source.</summary>
    private bool Find(bool forward)
    {
        // FindPattern has already written the reason into the find message when it returns null.
        var pattern = FindPattern();
        if (pattern is null) return false;
        var text = SourceEditor.Text;
        var matches = pattern.Matches(text);
        if (matches.Count == 0)
        {
            _findMessage.Text = "No matches";
            return false;
        }
        var caret = SourceEditor.SelectionStart;
        // Forward search takes the first match after the caret, or one at the caret only when
        // nothing is selected, so a selected match is stepped past. Backward search takes the last
        // match before the caret. Both wrap to the opposite end. With matches at 5, 20 and 40 and
        // a selected match at 20, forward picks 40 and backward picks 5.
        var match = forward
            ? matches.FirstOrDefault(m => m.Index > caret || m.Index == caret && SourceEditor.SelectionLength == 0) ?? matches[0]
            : matches.LastOrDefault(m => m.Index < caret) ?? matches[^1];
        SourceEditor.Select(match.Index, match.Length);
        SourceEditor.ScrollToLine(SourceEditor.GetLineIndexFromCharacterIndex(match.Index));
        // Matches are recomputed on each call, so the 1-based position reflects the current text.
        _findMessage.Text = $"{matches.Cast<Match>().ToList().IndexOf(match) + 1} of {matches.Count}";
        return true;
    }

    /// <summary>Replaces the selection when it is a match, then moves to the next match.</summary>
    private void ReplaceCurrent()
    {
        var pattern = FindPattern();
        if (pattern is null) return;
        var selected = SourceEditor.SelectedText;
        // The selection is replaced only when the pattern matches its whole length. Anything else
        // is left alone, and the call just moves on to the next match.
        if (selected.Length > 0 && pattern.Match(selected) is { Success: true } hit && hit.Length == selected.Length)
            SourceEditor.ReplaceSelection(_replace.Text);
        Find(true);
    }

    private void ReplaceAll()
    {
        var pattern = FindPattern();
        if (pattern is null) return;
        // The count is taken before replacing, because the replaced text may no longer contain
        // matches.
        var count = pattern.Matches(SourceEditor.Text).Count;
        if (count == 0) { _findMessage.Text = "No matches"; return; }
        // Each "$" is doubled so Regex.Replace inserts the replacement literally; typing "$1"
        // inserts "$1", not a captured group.
        SourceEditor.Text = pattern.Replace(SourceEditor.Text, _replace.Text.Replace("$", "$$", StringComparison.Ordinal));
        _findMessage.Text = $"Replaced {count}";
    }

    private Regex? FindPattern()
    {
        if (_find.Text.Length == 0)
        {
            _findMessage.Text = "Enter text to find";
            return null;
        }
        // The Find text is escaped so it is always matched literally. Whole-word mode rejects a
        // letter, digit or underscore right before or after, so "val" does not match inside
        // "value" or "_val".
        var escaped = Regex.Escape(_find.Text);
        if (_findWord.IsChecked == true) escaped = @"(?<![\p{L}\p{N}_])" + escaped + @"(?![\p{L}\p{N}_])";
        // Matching ignores case unless Match case is checked, and CultureInvariant makes the case
        // folding independent of the current culture.
        return new Regex(escaped, (_findCase.IsChecked == true ? RegexOptions.None : RegexOptions.IgnoreCase) | RegexOptions.CultureInvariant);
    }

    /// <summary>Keeps the editor at least as tall as the viewport leaves for it.</summary>
    private void SyncStrategyEditorHeight(ScrollViewer viewport)
    {
        // Nothing happens until the editor chrome exists and the viewport has been measured,
        // because a height of zero would collapse the editor to its minimum.
        if (_editorChrome is null || viewport.ViewportHeight <= 0) return;
        // The height is 60% of the viewport but never below MinHeight: a 1000-pixel viewport gives
        // 600, or 700 if MinHeight is 700.
        _editorChrome.Height = Math.Max(_editorChrome.MinHeight, viewport.ViewportHeight * 0.6);
    }

    /// <summary>Collapses the find bar's replace row on narrow pages, once per layout pass.</summary>
    private void QueueCompactStrategyPageLayout()
    {
        // Repeated requests before the callback runs are dropped, because the one pending callback
        // reads the width at the time it runs.
        if (_layoutQueued) return;
        _layoutQueued = true;
        // Loaded priority runs the callback after layout, so ActualWidth reflects the new size.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            // The flag is cleared before any other work so a later resize can queue a new pass.
            _layoutQueued = false;
            if (_replaceRow is not null && _findBar.IsVisible)
                _replaceRow.Visibility = ActualWidth < 900 && _replace.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        });
    }
}
