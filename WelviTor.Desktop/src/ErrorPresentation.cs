/*
 * Shows error reports in WPF status TextBlocks and lets the user copy their details. Each
 * TextBlock gets one State entry in a weak table that holds its current report, its optional
 * wrapping panel and its copy writer. Call Wrap before ShowReport: a wrapped block shows reports
 * in a bordered, selectable box, while an unwrapped one only gets the display text and a context
 * menu. A wrapped panel watches its TextBlock's Text, so any other code writing a plain status
 * there hides the box and drops the report.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace WelviTor.Desktop;

public sealed record ErrorReport(string Operation, string Code, string Diagnostic, string Recovery)
{
    /// <summary>
    /// For example, Operation "Save", Diagnostic "Disk full" and Recovery "Free space" give
    /// "Save\nDisk full\n\nNext step: Free space".
    /// </summary>
    public string DisplayText => Operation + "\n" + Diagnostic + "\n\nNext step: " + Recovery;
    public string CopyText => "WelviTorer Studio\nOperation: " + Operation + "\nCode: " + Code +
        "\nDiagnostic: " + Diagnostic + "\nNext step: " + Recovery;
}

public static class ErrorPresentation
{
    /// <summary>
    /// Weak keys let a TextBlock and its state be collected together, so no entry has to be removed
    /// by hand.
    /// </summary>
    private static readonly ConditionalWeakTable<TextBlock, State> States = new();
    /// <summary>
    /// Repeated calls return the first panel but always replace the copy writer. The target is
    /// added as the panel's child, so it must not already have a parent.
    /// </summary>
    public static FrameworkElement Wrap(TextBlock target, string automationId, Action<string>? copyWriter = null)
    {
        var state = States.GetOrCreateValue(target);
        state.CopyWriter = copyWriter;
        return state.Panel ??= new ErrorStatusPanel(target, automationId, state);
    }
    public static void Show(TextBlock target, Exception error, ErrorContext context, string? operation = null) =>
        ShowReport(target, ErrorRecovery.Describe(error, context, operation));
    /// <summary>
    /// With no operation the heading becomes the context name followed by " needs attention", and
    /// the context name is also used as the code.
    /// </summary>
    public static void ShowMessage(TextBlock target, string diagnostic, string recovery, ErrorContext context,
        string? operation = null) =>
        ShowReport(target, ErrorRecovery.Create(operation ?? context + " needs attention", context.ToString(), diagnostic, recovery));
    /// <summary>One line for a status field: the operation and the sanitized diagnostic.</summary>
    public static string Summarize(Exception error, ErrorContext context, string? operation = null)
    {
        var report = ErrorRecovery.Describe(error, context, operation);
        return report.Operation + ": " + report.Diagnostic;
    }
    public static ErrorReport? GetReport(TextBlock target) => States.TryGetValue(target, out var state) ? state.Report : null;
    public static void ShowReport(TextBlock target, ErrorReport report)
    {
        var state = States.GetOrCreateValue(target);
        // Rebuilt through ErrorRecovery.Create, so reports built by callers take the same path as
        // those from Show and ShowMessage.
        report = ErrorRecovery.Create(report.Operation, report.Code, report.Diagnostic, report.Recovery);
        state.Report = report;
        if (state.Panel is { } panel) panel.Show(report);
        else { target.Text = report.DisplayText; InstallCopyMenu(target); }
    }
    public static Window CreateDialog(ErrorReport report, Window? owner = null)
    {
        var window = new Window
        {
            Title = "WelviTorer Studio · error details",
            Width = Math.Min(780, SystemParameters.WorkArea.Width),
            SizeToContent = SizeToContent.Height,
            MaxHeight = SystemParameters.WorkArea.Height,
            ResizeMode = ResizeMode.CanResizeWithGrip,
            WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner
        };
        if (owner is not null) window.Owner = owner;
        // A dialog with an owner takes the owner's theme mode. One without an owner uses Silver.
        StudioTheme.Install(window, owner is null ? StudioThemeMode.Silver : StudioTheme.GetMode(owner));
        var panel = new StackPanel { Margin = new Thickness(20) };
        var text = new TextBlock { TextWrapping = TextWrapping.Wrap };
        // Wrap must run before ShowReport so the report goes into the error box and not only into
        // plain text.
        panel.Children.Add(Wrap(text, "DialogStatus"));
        ShowReport(text, report);
        // IsCancel lets Escape close the dialog.
        var close = new Button { Content = "Close", IsCancel = true, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
        close.Click += (_, _) => window.Close();
        panel.Children.Add(close);
        window.Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        return window;
    }
    private static void InstallCopyMenu(TextBlock target)
    {
        var menu = new ContextMenu(); var copy = new MenuItem { Header = "Copy details" };
        // The writer is looked up when the item is clicked, so a later Wrap call's writer is used.
        // Without a stored report, the TextBlock's current text is sanitized and copied instead.
        // No notice is given, so a busy clipboard fails silently.
        copy.Click += (_, _) => TryCopy(GetReport(target)?.CopyText ?? ErrorRecovery.Sanitize(target.Text), null,
            States.TryGetValue(target, out var state) ? state.CopyWriter : null);
        menu.Items.Add(copy); target.ContextMenu = menu;
    }
    private static void TryCopy(string text, TextBlock? notice, Action<string>? writer = null)
    {
        // Only COMException and ThreadStateException are caught, for a clipboard held by another
        // process or a call from a thread that is not STA. Any other exception reaches the caller.
        try { (writer ?? Clipboard.SetText)(text); if (notice is not null) notice.Text = "Details copied."; }
        catch (Exception error) when (error is COMException or ThreadStateException)
        { if (notice is not null) notice.Text = "Clipboard is busy. Select the text and retry Copy when it is available."; }
    }
    private sealed class State { public ErrorReport? Report; public ErrorStatusPanel? Panel; public Action<string>? CopyWriter; }
    private sealed class ErrorStatusPanel : StackPanel
    {
        private readonly TextBlock target; private readonly State state; private readonly Border errorBox;
        private readonly TextBox details; private readonly TextBlock notice; private bool showing;
        /// <summary>
        /// Private property that mirrors the target's Text through a one-way binding. Its change
        /// callback is how the panel learns that other code has replaced the status.
        /// </summary>
        private static readonly DependencyProperty StatusMirrorProperty = DependencyProperty.Register(nameof(StatusMirror), typeof(string), typeof(ErrorStatusPanel),
            new PropertyMetadata(string.Empty, (owner, _) => ((ErrorStatusPanel)owner).StatusChanged()));
        private string StatusMirror { get => (string)GetValue(StatusMirrorProperty); set => SetValue(StatusMirrorProperty, value); }
        public ErrorStatusPanel(TextBlock target, string id, State state)
        {
            this.target = target; this.state = state; Children.Add(target); InstallCopyMenu(target);
            // Read-only with a visible caret so the user can select part of the text. Its height
            // is capped at 144, with a vertical scroll bar beyond that.
            details = new TextBox { IsReadOnly = true, IsReadOnlyCaretVisible = true, TextWrapping = TextWrapping.Wrap, AcceptsReturn = true,
                BorderThickness = new Thickness(0), Padding = new Thickness(8), FontSize = 12, MinHeight = 0,
                MaxHeight = 144, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalContentAlignment = VerticalAlignment.Top };
            StudioTheme.Bind(details, Control.BackgroundProperty, "Studio.Raised");
            StudioTheme.Bind(details, Control.ForegroundProperty, "Studio.Text");
            AutomationProperties.SetAutomationId(details, id + "ErrorDetails"); AutomationProperties.SetName(details, "Error details. Select text and copy.");
            var copy = new Button { Content = "Copy details", MinHeight = 28, Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0,0,8,0) };
            AutomationProperties.SetAutomationId(copy, id + "CopyDetails"); copy.ToolTip = "Copy the sanitized diagnostic, error code and next step.";
            notice = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap, FontSize = 11 };
            StudioTheme.Bind(notice, TextBlock.ForegroundProperty, "Studio.Muted");
            // Does nothing until a report is stored.
            copy.Click += (_, _) => { if (state.Report is not null) TryCopy(state.Report.CopyText, notice, state.CopyWriter); };
            var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 0, 8, 6) };
            actions.Children.Add(copy); actions.Children.Add(notice);
            var body = new StackPanel(); body.Children.Add(details); body.Children.Add(actions);
            errorBox = new Border { Child = body, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4), Visibility = Visibility.Collapsed, Margin = new Thickness(0, 4, 0, 4) };
            StudioTheme.Bind(errorBox, Border.BorderBrushProperty, "Studio.InvalidBorder");
            StudioTheme.Bind(errorBox, Border.BackgroundProperty, "Studio.Raised");
            Children.Add(errorBox);
            // Binding fires StatusChanged right away if the target already holds text. Text that
            // matches the stored report's DisplayText survives, and the next line moves that
            // report into the box.
            SetBinding(StatusMirrorProperty, new Binding(nameof(TextBlock.Text)) { Source = target, Mode = BindingMode.OneWay });
            if (state.Report is { } report) Show(report);
        }
        public void Show(ErrorReport report)
        {
            // Writing target.Text below fires StatusChanged, and this flag stops it from clearing
            // the report being shown. The finally block resets the flag even if a step throws.
            showing = true;
            try
            {
                // The collapsed target keeps DisplayText, so the equality check in StatusChanged
                // recognises it later.
                target.Text = report.DisplayText;
                // Clears any earlier "Details copied." or busy message.
                details.Text = report.DisplayText; notice.Text = string.Empty;
                state.Report = report;
                target.Visibility = Visibility.Collapsed; errorBox.Visibility = Visibility.Visible;
            }
            finally { showing = false; }
        }
        private void StatusChanged()
        {
            if (showing || errorBox is null) return;
            // A text change that still equals the stored report's DisplayText leaves the box open.
            // Any other text counts as a new status, which closes the box and shows the TextBlock
            // again.
            if (state.Report is { } report && target.Text == report.DisplayText) return;
            state.Report = null; details.Text = string.Empty;
            errorBox.Visibility = Visibility.Collapsed; target.Visibility = Visibility.Visible;
        }
    }
}
