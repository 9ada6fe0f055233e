/*
 * Supplies the WPF pieces around a CodeEditor: a UI Automation peer that exposes the editor text
 * through the Value pattern; a lexical brace scanner that turns multi-line brace pairs into
 * vertical guide spans; an overlay that draws those guides and diagnostic squiggles; a narrow
 * strip that places diagnostics by line and raises a selection event on click; and a bordered
 * shell with a header and a status footer. The overlay rescans braces only when the editor text
 * differs from the text it last scanned. The shell forwards the editor's DiagnosticSelected event
 * and rebuilds its status line on Loaded and on each EditorStateChanged.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using WelviTor.StrategyHost;

namespace WelviTor.Desktop;

public sealed class CodeEditorAutomationPeer(CodeEditor owner) : FrameworkElementAutomationPeer(owner), IValueProvider
{
    /// <summary>
    /// Only the Value pattern is answered by this peer itself, so automation clients can read and
    /// write the whole text; every other pattern request goes to the base peer.
    /// </summary>
    public override object? GetPattern(PatternInterface patternInterface) =>
        patternInterface == PatternInterface.Value ? this : base.GetPattern(patternInterface);
    bool IValueProvider.IsReadOnly => owner.IsReadOnly;
    string IValueProvider.Value => owner.Text;
    void IValueProvider.SetValue(string value)
    {
        // Writes through automation obey the same read-only and enabled state as the editor; the
        // exception is the one UI Automation defines for a disabled element.
        if (owner.IsReadOnly || !owner.IsEnabled) throw new ElementNotEnabledException();
        owner.Text = value;
    }
    protected override string GetClassNameCore() => "WelviTorMonacoEditor";
    protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Edit;
}

/// <summary>
/// Lines are zero-based. IndentColumn is the width of the leading whitespace on the opening line,
/// with tabs expanded to stops of 4, not the column of the brace itself.
/// </summary>
public readonly record struct CodeBraceGuide(int OpeningLine, int ClosingLine, int IndentColumn);

/// <summary>Cheap lexical block model; braces inside strings and comments are ignored.</summary>
public static class CodeBraceGuides
{
    public static IReadOnlyList<CodeBraceGuide> Build(string text)
    {
        // The loop advances one index through these regions and never moves back, so they must be
        // ordered by Start.
        var regions = CodeEditing.Tokenize(text).Where(t => t.Kind is CodeTokenKind.String or CodeTokenKind.Comment).ToArray();
        var guides = new List<CodeBraceGuide>();
        var braces = new Stack<(int Line, int Indent)>();
        // column counts only the leading whitespace of the current line; code stays true until the
        // first character that is neither a space nor a tab.
        int region = 0, line = 0, column = 0; bool code = true;
        for (int i = 0; i < text.Length; i++)
        {
            while (region < regions.Length && regions[region].Start + regions[region].Length <= i) region++;
            // After skipping regions that end at or before i, the current region covers i only if
            // it has already started.
            bool inRegion = region < regions.Length && regions[region].Start <= i;
            char c = text[i];
            if (c == '\n') { line++; column = 0; code = true; continue; }
            // A tab moves to the next multiple of 4: column 2 becomes 4, column 4 becomes 8.
            if (code && c == ' ') column++;
            else if (code && c == '\t') column += 4 - column % 4;
            else code = false;
            // Indentation is measured before this check, so a comment or string at the start of a
            // line still ends that line's indent run.
            if (inRegion) continue;
            // A brace pair on a single line is popped and dropped. A closing brace with an empty
            // stack is ignored.
            if (c == '{') braces.Push((line, column));
            else if (c == '}' && braces.TryPop(out var open) && line > open.Line) guides.Add(new(open.Line, line, open.Indent));
        }
        // Braces still open at the end of the text get a guide that runs to the last line.
        foreach (var open in braces) if (line > open.Line) guides.Add(new(open.Line, line, open.Indent));
        // Sorting gives a stable order by opening line and then by indent, whatever order the
        // stack produced.
        return guides.OrderBy(item => item.OpeningLine).ThenBy(item => item.IndentColumn).ToArray();
    }
}

/// <summary>Non-interactive positional overlays. Actual text, selection, accessibility, and commands remain in Monaco.</summary>
internal sealed class CodeAnnotationLayer : FrameworkElement
{
    readonly CodeEditor _editor;
    /// <summary>
    /// Setting this does not redraw the layer by itself; the new list is used on the next OnRender.
    /// </summary>
    public IReadOnlyList<CompilerDiagnostic> Diagnostics { get; set; } = [];
    /// <summary>
    /// Reset on every render and counts only the guides that were actually drawn.
    /// </summary>
    public int VisibleGuideCount { get; private set; }
    IReadOnlyList<CodeBraceGuide> _guides = [];
    /// <summary>
    /// Text the cached guides were built from; compared by value on each render.
    /// </summary>
    string? _source;

    public CodeAnnotationLayer(CodeEditor editor)
    {
        _editor = editor;
        // The layer never takes mouse input, so clicks go to whatever lies under it.
        IsHitTestVisible = false;
        ClipToBounds = true;
        AutomationProperties.SetAutomationId(this, "EditorIndentGuides");
    }

    protected override void OnRender(DrawingContext drawing)
    {
        base.OnRender(drawing);
        VisibleGuideCount = 0;
        if (!_editor.IsLoaded || _editor.ActualHeight <= 0) return;
        if (_source != _editor.Text) { _source = _editor.Text; _guides = CodeBraceGuides.Build(_source); }
        // CaretLocation lines are 1-based and guide lines are zero-based, hence the minus one.
        var cursorLine = _editor.CaretLocation.Line - 1;
        var borderBrush = TryFindResource("Studio.Border") as Brush ?? Brushes.SlateGray;
        var accentBrush = TryFindResource("Studio.Accent") as Brush ?? Brushes.SteelBlue;
        double pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        // Width of one space in the editor font, used to place guides at the indent column.
        double characterWidth = new FormattedText(" ", CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface(_editor.FontFamily, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal), _editor.FontSize, borderBrush, pixelsPerDip).WidthIncludingTrailingWhitespace;
        foreach (var guide in _guides)
        {
            // Each guide is anchored to the rectangle of the first character of its opening and
            // closing lines; lines with no rectangle are skipped.
            var open = _editor.GetRectFromCharacterIndex(_editor.GetCharacterIndexFromLineIndex(guide.OpeningLine));
            var close = _editor.GetRectFromCharacterIndex(_editor.GetCharacterIndexFromLineIndex(guide.ClosingLine));
            if (open.IsEmpty || close.IsEmpty) continue;
            // Example: line left 40, indent 8, space width 7 gives x = 40 + 56 + 0.5 = 96.5; the
            // half pixel centres the thin line on a pixel.
            double x = open.Left + guide.IndentColumn * characterWidth + 0.5;
            double top = Math.Clamp(open.Bottom, 0, ActualHeight), bottom = Math.Clamp(close.Top, 0, ActualHeight);
            // Guides in the rightmost 20 units, or whose clamped span has collapsed, are skipped.
            if (x < 0 || x > Math.Max(0, ActualWidth - 20) || bottom <= top) continue;
            // Only blocks that strictly enclose the caret line use the accent brush; the brace
            // lines themselves do not.
            var active = cursorLine > guide.OpeningLine && cursorLine < guide.ClosingLine;
            var pen = new Pen(active ? accentBrush : borderBrush, 0.7) { DashStyle = DashStyles.Dot };
            drawing.PushOpacity(.65); drawing.DrawLine(pen, new(x, top), new(x, bottom)); drawing.Pop(); VisibleGuideCount++;
        }
        foreach (var diagnostic in Diagnostics.Where(d => d.Line is > 0))
        {
            int line = diagnostic.Line!.Value - 1;
            if (line >= _editor.LineCount) continue;
            int start = _editor.GetCharacterIndexFromLineIndex(line);
            // end is the index of the newline before the next line, or the text length on the last
            // line.
            int end = line + 1 < _editor.LineCount ? _editor.GetCharacterIndexFromLineIndex(line + 1) - 1 : _editor.Text.Length;
            // Columns are 1-based, and a missing column means 1. Example: start 100 and column 5
            // give 104; column 500 on a line ending at 130 is clamped to 130.
            int index = Math.Clamp(start + Math.Max(0, (diagnostic.Column ?? 1) - 1), start, end);
            var rect = _editor.GetRectFromCharacterIndex(index);
            // Diagnostics above the top, or within 12 units of the bottom edge, are not drawn.
            if (rect.IsEmpty || rect.Top < 0 || rect.Bottom > ActualHeight - 12) continue;
            const double waveWidth = 4;
            var pen = new Pen(diagnostic.Severity == "error" ? (Brush)Brushes.IndianRed : Brushes.DarkGoldenrod, 1.2);
            // Keeping left at most ActualWidth minus 36 leaves room for the whole 20-unit
            // squiggle.
            double left = Math.Clamp(rect.Left, 0, Math.Max(0, ActualWidth - 36));
            double bottom = rect.Bottom - 1;
            // Draws five zigzag periods of 4 units each, a 20-unit squiggle two units high,
            // sitting just under the character.
            for (int i = 0; i < 5; i++) { var x = left + i * waveWidth; drawing.DrawLine(pen, new Point(x, bottom), new Point(x + waveWidth / 2, bottom - 2)); drawing.DrawLine(pen, new Point(x + waveWidth / 2, bottom - 2), new Point(x + waveWidth, bottom)); }
        }
    }

}

/// <summary>Native VS Code-like whole-file marker overview; Monaco still owns navigation and source position.</summary>
internal sealed class CodeDiagnosticOverview : FrameworkElement
{
    readonly CodeEditor _editor;
    public event Action<CompilerDiagnostic>? DiagnosticSelected;
    public IReadOnlyList<CompilerDiagnostic> Diagnostics { get; set; } = [];
    public CodeDiagnosticOverview(CodeEditor editor)
    {
        _editor = editor;
        Width = 12;
        Cursor = System.Windows.Input.Cursors.Hand;
        AutomationProperties.SetAutomationId(this, "EditorDiagnosticOverview");
        AutomationProperties.SetName(this, "Compiler diagnostics overview; choose a marker to navigate to the problem");
        MouseMove += OnMouseMove;
    }
    protected override void OnRender(DrawingContext drawing)
    {
        base.OnRender(drawing);
        drawing.DrawRectangle(TryFindResource("Studio.Raised") as Brush ?? Brushes.Transparent, null, new(0, 0, ActualWidth, ActualHeight));
        // Errors are sorted last, so they paint over warnings that land at the same height.
        foreach (var d in Diagnostics.Where(item => item.Line is > 0).OrderBy(item => item.Severity == "error" ? 1 : 0))
        drawing.DrawRoundedRectangle(d.Severity == "error" ? Brushes.IndianRed : Brushes.DarkGoldenrod, null, new(2, Math.Clamp(Y(d), 0, Math.Max(0, ActualHeight - 4)), 8, 4), 1, 1);
    }
    double Y(CompilerDiagnostic item) => 4 + (Math.Max(0, (item.Line ?? 1) - 1) / (double)Math.Max(1, _editor.LineCount - 1)) * Math.Max(0, ActualHeight - 10);
    /// <summary>
    /// Returns the marker whose Y is closest to the pointer, or null when no diagnostic has a
    /// positive line.
    /// </summary>
    CompilerDiagnostic? Nearest(double y) => Diagnostics.Where(d => d.Line is > 0).OrderBy(d => Math.Abs(Y(d) - y)).FirstOrDefault();
    protected override void OnMouseLeftButtonDown(System.Windows.Input.MouseButtonEventArgs e)
    {
        // Marks the click handled only when a diagnostic was found and the event was raised.
        if (Nearest(e.GetPosition(this).Y) is { } d) { DiagnosticSelected?.Invoke(d); e.Handled = true; }
        base.OnMouseLeftButtonDown(e);
    }
    void OnMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        var d = Nearest(e.GetPosition(this).Y);
        // The tooltip always follows the nearest marker, however far the pointer is from it.
        ToolTip = d is null ? "Compiler diagnostics overview" : $"Line {d.Line}: {d.Code} {d.Message}\n{EditorDiagnosticHints.For(d)}";
    }
}

/// <summary>Native, low-risk chrome around the Monaco host; Monaco remains the canonical tokenizer/editor.</summary>
public sealed class CodeEditorChrome : Border
{
    readonly TextBlock _status = new() { FontSize = 11, Margin = new(12, 3, 12, 3) }, _file = new() { FontSize = 12, Margin = new(14, 3, 14, 3), FontWeight = FontWeights.SemiBold };
    readonly CodeEditor _editor;
    public event Action<CompilerDiagnostic>? DiagnosticSelected;
    public int DiagnosticMarkerCount => _editor.DiagnosticMarkerCount;
    public int VisibleGuideCount => _editor.VisibleGuideCount;
    public void SetDiagnostics(IReadOnlyList<CompilerDiagnostic> diagnostics) => _editor.SetDiagnostics(diagnostics);
    /// <summary>
    /// The setter adds a "C#   " prefix, so the getter returns the prefixed text, not the value
    /// that was set.
    /// </summary>
    public string FileName { get => _file.Text; set => _file.Text = "C#   " + value; }
    public string StatusText => _status.Text;

    public CodeEditorChrome(CodeEditor editor, string fileName)
    {
        _editor = editor;
        // Lets callers subscribe on the chrome without reaching the editor itself.
        _editor.DiagnosticSelected += diagnostic => DiagnosticSelected?.Invoke(diagnostic);
        AutomationProperties.SetAutomationId(this, "CodeEditorChrome"); AutomationProperties.SetAutomationId(_status, "EditorCaretStatus"); AutomationProperties.SetAutomationId(_file, "EditorFileTab");
        // Compact editor shell with a header tab and a status footer.
        CornerRadius = new(7); BorderThickness = new(1);
        StudioTheme.Bind(this, BorderBrushProperty, "Studio.Border");
        StudioTheme.Bind(this, BackgroundProperty, "Studio.Surface");
        // Three rows: an auto-height header, the editor filling the remaining space, and an
        // auto-height footer.
        var panel = new Grid(); panel.RowDefinitions.Add(new() { Height = GridLength.Auto }); panel.RowDefinitions.Add(new()); panel.RowDefinitions.Add(new() { Height = GridLength.Auto });
        var header = new Grid(); header.ColumnDefinitions.Add(new()); header.ColumnDefinitions.Add(new() { Width = GridLength.Auto }); var headerBar = new Border { Child = header, BorderThickness = new(0, 0, 0, 1) };
        StudioTheme.Bind(headerBar, BackgroundProperty, "Studio.Raised"); StudioTheme.Bind(headerBar, BorderBrushProperty, "Studio.Border"); FileName = fileName;
        StudioTheme.Bind(_file, TextBlock.ForegroundProperty, "Studio.Text"); header.Children.Add(_file);
        var hint = new TextBlock { Text = "Monaco  ·  Ctrl+F find  ·  Ctrl+H replace  ·  Ctrl+Z undo", FontSize = 10, Margin = new(4), VerticalAlignment = VerticalAlignment.Center };
        StudioTheme.Bind(hint, TextBlock.ForegroundProperty, "Studio.Muted"); Grid.SetColumn(hint, 1); header.Children.Add(hint);
        panel.Children.Add(headerBar);
        var editSurface = new Grid { ClipToBounds = true }; editSurface.Children.Add(editor); Grid.SetRow(editSurface, 1); panel.Children.Add(editSurface);
        var footer = new Border { Child = _status, BorderThickness = new(0, 1, 0, 0) };
        StudioTheme.Bind(footer, BackgroundProperty, "Studio.Raised"); StudioTheme.Bind(footer, BorderBrushProperty, "Studio.Border"); StudioTheme.Bind(_status, TextBlock.ForegroundProperty, "Studio.Muted"); Grid.SetRow(footer, 2); panel.Children.Add(footer);
        Child = panel;
        // Refresh also runs on Loaded, so the footer is filled before the editor raises any state
        // change.
        editor.EditorStateChanged += Refresh; Loaded += (_, _) => Refresh();
    }

    void Refresh()
    {
        var (line, column) = _editor.CaretLocation;
        var lengthBeforeIndent = _editor.SelectionLength;
        // A negative result means there is no matching bracket at the caret, and no bracket part
        // is shown.
        var match = CodeEditing.MatchBracket(_editor.Text, _editor.CaretIndex);
        var bracketPosition = match < 0 ? "" : $"  ·  matching bracket: line {_editor.GetLineIndexFromCharacterIndex(match) + 1} (Ctrl+])";
        // The tab check scans the whole text on every refresh; the footer then shows either "Tabs
        // in source" or "Spaces: 4".
        _status.Text = $"Ln {line}, Col {column}  ·  {(_editor.Text.Contains('\t') ? "Tabs in source" : "Spaces: 4")}  ·  UTF-8  ·  LF  ·  C#  ·  {_editor.LineCount:N0} lines"
            + (lengthBeforeIndent > 0 ? $"  ·  {lengthBeforeIndent:N0} selected" : "") + bracketPosition
            + (_editor.InitializationError.Length > 0 ? "  ·  Editor unavailable" : "  ·  Monaco 0.57.0");
    }
}
