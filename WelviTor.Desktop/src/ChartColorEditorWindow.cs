/*
 * Builds a window with one color row per chart series target, each row holding a preview swatch, a
 * hex text box, eight preset swatch buttons and a theme-default reset. The text boxes are the only
 * editable state: the preset and reset buttons write into them, and each text change repaints that
 * row's preview. Editors are stored in the same order as the copied targets, so TryApplyColors
 * pairs them by index. It validates every non-blank entry before writing any color back to the
 * chart surface, and reports failures in the status line instead of closing.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using WelviTor.Charting;
using WelviTor.Studio;
using static WelviTor.Desktop.ErrorPresentation;
using static WelviTor.Studio.StudioComponents;

namespace WelviTor.Desktop;

public sealed class ChartColorEditorWindow : Window
{
    private readonly ChartCanvas _surface;
    /// <summary>
    /// Filled by AddEditor in target order, so editor i always belongs to _targets[i];
    /// TryApplyColors depends on that pairing.
    /// </summary>
    private readonly List<TextBox> _editors = [];
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new(0,8,0,10) };
    private readonly ChartSeriesColorTarget[] _targets;
    public IReadOnlyList<TextBox> ColorEditors => _editors;
    public IReadOnlyList<ChartSeriesColorTarget> Targets => _targets;
    public string StatusText => _status.Text;
    /// <summary>
    /// Set to true only after TryApplyColors has written every color without an exception; Cancel
    /// leaves it false.
    /// </summary>
    public bool Applied { get; private set; }

    public ChartColorEditorWindow(ChartCanvas surface, ChartSeriesColorTarget[] targets, string label)
    {
        _surface = surface;
        // Copies the array so that later replacement of elements in the caller's array cannot
        // misalign Targets with the editors built below.
        _targets = targets.ToArray();
        Title = label + " · indicator colors";
        Width = 640; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // Uses the theme mode of the chart surface, so the dialog follows the light or dark mode
        // of the chart it edits.
        StudioTheme.Install(this, StudioTheme.GetMode(surface));
        AutomationProperties.SetAutomationId(this, "ChartIndicatorColorEditor");
        var panel = new StackPanel { Margin = new(22) };
        panel.Children.Add(new TextBlock { Text = label + " colors", FontSize = 22, FontWeight = FontWeights.SemiBold, Margin = new(0,0,0,7) });
        panel.Children.Add(new TextBlock { Text = "Choose a swatch or enter #RRGGBB. Colors stay with this chart window.\nTheme default follows light/dark mode; custom colors stay as chosen.", TextWrapping = TextWrapping.Wrap, Margin = new(0,0,0,16) });
        for (int index = 0; index < targets.Length; index++) AddEditor(panel, targets[index], index);
        StudioTheme.Bind(_status, TextBlock.ForegroundProperty, "Studio.Accent");
        panel.Children.Add(_status.Wrap("ChartColorStatus"));
        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        var cancel = new Button { Content = "Cancel", IsCancel = true, Margin = new(0,0,8,0) }; cancel.Click += (_,_) => Close();
        var apply = new Button { Content = "Apply colors", IsDefault = true };
        AutomationProperties.SetAutomationId(apply, "ChartApplyColors");
        StudioTheme.Primary(apply);
        // Closes only on success; on failure the window stays open with the error shown in the
        // status line.
        apply.Click += (_,_) => { if (TryApplyColors()) Close(); };
        actions.Children.Add(cancel); actions.Children.Add(apply); panel.Children.Add(actions);
        Content = panel;
    }

    private void AddEditor(StackPanel panel, ChartSeriesColorTarget target, int index)
    {
        var row = new StackPanel { Margin = new(0,0,0,16) };
        row.Children.Add(new TextBlock { Text = target.Label, FontWeight = FontWeights.SemiBold, Margin = new(0,0,0,6) });
        var grid = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
        var swatch = new Border { Width = 30, Height = 30, CornerRadius = new(4), BorderThickness = new(1), BorderBrush = Brushes.Gray, Margin = new(0,0,8,0) };
        // Starts from the series' stored override; when there is none the box is empty, which
        // stands for the theme default.
        var initial = _surface.GetSeriesColorOverride(target.SeriesId, target.NegativeHistogram) ?? "";
        var editor = new TextBox { Width = 102, Text = initial, VerticalContentAlignment = VerticalAlignment.Center, ToolTip = "Opaque #RRGGBB; leave blank to use the theme default." };
        AutomationProperties.SetAutomationId(editor, "ChartSeriesColor" + index);
        AutomationProperties.SetName(editor, target.Label + " hexadecimal color");
        _editors.Add(editor);
        editor.TextChanged += (_,_) => UpdateSwatch();
        grid.Children.Add(swatch); grid.Children.Add(editor);
        foreach (var hex in new[] { "#2970C7", "#008C8D", "#8664C7", "#C18829", "#C55E89", "#79A9F0", "#E6BC66", "#63CBB8" })
        {
            var swatchButton = new Button { Content = new Border { Background = new SolidColorBrush(ChartCanvas.ParseColor(hex)), Width = 16, Height = 16, CornerRadius = new(2) }, Padding = new(4), MinHeight=28,Width=28,Height=28,Margin = new(5,0,0,0), ToolTip = target.Label + ": " + hex };
            AutomationProperties.SetName(swatchButton, target.Label + " " + hex);
            // Each button copies its own hex into the editor, and that change repaints the preview
            // through TextChanged.
            var selected = hex; swatchButton.Click += (_,_) => editor.Text = selected; grid.Children.Add(swatchButton);
        }
        var reset = new Button { Content = "Theme default", Padding = new(8,5,8,5), Margin = new(8,0,0,0) };
        AutomationProperties.SetAutomationId(reset, "ChartSeriesColorReset" + index);
        reset.Click += (_,_) => editor.Clear();
        grid.Children.Add(reset);
        // Blank text previews the surface's default color for this series. Text that ParseColor
        // rejects with FormatException or ArgumentException shows a transparent swatch, so the
        // exception does not leave the TextChanged handler.
        void UpdateSwatch()
        {
            try { swatch.Background = new SolidColorBrush(ChartCanvas.ParseColor(string.IsNullOrWhiteSpace(editor.Text) ? _surface.GetDefaultSeriesColor(target.SeriesId, target.NegativeHistogram) : editor.Text)); }
            catch (Exception ex) when (ex is FormatException or ArgumentException) { swatch.Background = Brushes.Transparent; }
        }
        // Paints the first preview here because the initial text was set before the TextChanged
        // handler was attached.
        UpdateSwatch(); row.Children.Add(grid); panel.Children.Add(row);
    }

    public bool TryApplyColors()
    {
        try
        {
            // The first pass only parses, so an invalid entry in any row aborts before any series
            // color is changed.
            foreach (var editor in _editors)
                if (!string.IsNullOrWhiteSpace(editor.Text)) ChartCanvas.ParseColor(editor.Text);
            // Queries every target before writing, so an ArgumentException or FormatException
            // raised here also aborts with nothing set.
            foreach (var target in _targets) _surface.GetSeriesColor(target.SeriesId, target.NegativeHistogram);
            // Writes each editor's text to the target at the same index, passing blank text
            // through as it is.
            for (int index = 0; index < _targets.Length; index++) _surface.SetSeriesColor(_targets[index].SeriesId, _editors[index].Text, _targets[index].NegativeHistogram);
            Applied = true; _status.Text = "Colors applied."; return true;
        }
        catch (Exception exception) when (exception is ArgumentException or FormatException) { ShowMessage(_status, exception.Message, "Choose a valid color for the indicated indicator line, then apply the colors again.", ErrorContext.Chart); return false; }
    }
}
