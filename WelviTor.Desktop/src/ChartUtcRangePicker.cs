/*
 * Pairs a caller-supplied text box with a calendar button whose popup picks a UTC date. The text
 * remains the value, and the calendar only rewrites its date part. The caller's parse delegate
 * turns the text into an optional instant, and report receives the error messages. OpenCalendar
 * loads the calendar from the parsed text while _synchronizing mutes the selection handler, so
 * opening never edits the text. A user selection then goes through SelectDate, which keeps the
 * existing time of day, formats the result and closes the popup. The exclusive flag changes only
 * names, help text and caption.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using WelviTor.Studio;
using static WelviTor.Studio.StudioComponents;
using Path = System.Windows.Shapes.Path;

namespace WelviTor.Desktop;

/// <summary>Text-editing UTC bound with a compact calendar affordance.</summary>
public sealed class ChartUtcRangePicker : Grid
{
    private readonly Func<string, DateTimeOffset?> _parse;
    private readonly Action<string> _report;
    private readonly Popup _popup;
    /// <summary>
    /// True only while OpenCalendar assigns SelectedDate, so that assignment is not treated as a
    /// user's choice.
    /// </summary>
    private bool _synchronizing;
    public System.Windows.Controls.Calendar Calendar { get; } = new() { SelectionMode = CalendarSelectionMode.SingleDate };
    public TextBox Editor { get; }
    public Button CalendarButton { get; }
    public bool IsCalendarOpen => _popup.IsOpen;

    public ChartUtcRangePicker(TextBox editor, string id, bool exclusive, Func<string, DateTimeOffset?> parse, Action<string> report)
    {
        Editor = editor; _parse = parse; _report = report;
        ColumnDefinitions.Add(new ColumnDefinition()); ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Children.Add(editor);
        var icon = new Path
        {
            Data = Geometry.Parse(
                "M 2,4 L 16,4 L 16,17 L 2,17 Z M 2,8 L 16,8 M 6,1 L 6,6 M 12,1 L 12,6 M 5,11 L 7,11 M 10,11 L 12,11 M 5,14 L 7,14"),
            StrokeThickness = 1.4, Width = 18, Height = 18, Stretch = Stretch.Uniform,
        };
        StudioTheme.Bind(icon, Shape.StrokeProperty, "Studio.Text");
        CalendarButton = new() { Content = icon, Width = 36, Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(5, 0, 0, 0) };
        AutomationProperties.SetAutomationId(CalendarButton, id);
        AutomationProperties.SetName(CalendarButton, exclusive ? "Choose exclusive Through UTC date" : "Choose From UTC date");
        string help = "Choose a UTC date; an existing valid time and fractional seconds are retained. Blank uses 00:00:00 UTC." +
            (exclusive ? " Through is exclusive: choose the following date to include a complete day." : "") + " Select Load range to apply.";
        CalendarButton.ToolTip = help; AutomationProperties.SetHelpText(CalendarButton, help);
        SetColumn(CalendarButton, 1); Children.Add(CalendarButton);
        AutomationProperties.SetAutomationId(Calendar, id + "Calendar");
        AutomationProperties.SetName(Calendar, exclusive ? "Exclusive Through UTC calendar" : "From UTC calendar");
        // Set native colours as a fail-safe even if desktop application resources are absent.
        Calendar.Background = Brushes.White; Calendar.Foreground = Brushes.Black; Calendar.BorderBrush = Brushes.Gray;
        // Overrides system brush keys inside the calendar, so parts of its template that read
        // these keys use the same dark-on-white palette as the popup border.
        Calendar.Resources[SystemColors.WindowBrushKey] = Brushes.White; Calendar.Resources[SystemColors.WindowTextBrushKey] = Brushes.Black;
        Calendar.Resources[SystemColors.ControlBrushKey] = Brushes.WhiteSmoke; Calendar.Resources[SystemColors.ControlTextBrushKey] = Brushes.Black;
        Calendar.Resources[SystemColors.HighlightBrushKey] = Brushes.LightSteelBlue; Calendar.Resources[SystemColors.HighlightTextBrushKey] = Brushes.Black;
        var panel = new StackPanel { };
        panel.Children.Add(Calendar);
        panel.Children.Add(new TextBlock { Text = exclusive ? "UTC · Through is exclusive" : "UTC · time is preserved", Foreground = Brushes.Black, Margin = new Thickness(10, 3, 10, 8), FontSize = 11 });
        // StaysOpen = false lets the popup close when the user clicks outside it; the white border
        // matches the calendar's fixed palette.
        _popup = new() { Placement = PlacementMode.Bottom, PlacementTarget = CalendarButton, StaysOpen = false, AllowsTransparency = true, Child = new Border { Background = Brushes.White, BorderBrush = Brushes.Gray, BorderThickness = new(1), Child = panel } };
        Children.Add(_popup);
        // Toggles the popup: a second click closes an open popup instead of reopening it.
        CalendarButton.Click += (_,_) => { if (_popup.IsOpen) _popup.IsOpen = false; else OpenCalendar(); };
        // Ignores cleared selections (a null SelectedDate) and the programmatic assignment made
        // inside OpenCalendar.
        Calendar.SelectedDatesChanged += (_,_) => { if (!_synchronizing && Calendar.SelectedDate is { } date) SelectDate(date); };
        // Handles Escape here so that focus returns to the button instead of staying in the closed
        // popup.
        Calendar.PreviewKeyDown += (_, args) => { if (args.Key == Key.Escape) { _popup.IsOpen = false; CalendarButton.Focus(); args.Handled = true; } };
        // Closes the popup when the picker is unloaded, so it is not left floating.
        Unloaded += (_,_) => _popup.IsOpen = false;
    }

    /// <summary>Opens calendar navigation using the current UTC text without a useless day selected in every month.</summary>
    public bool OpenCalendar()
    {
        try
        {
            // If _parse throws one of the caught exceptions, the popup never opens; the message is
            // reported and focus goes back to the text box.
            var current = _parse(Editor.Text); _synchronizing = true;
            try
            {
                // An empty box has no displayed date until the user chooses one: opening is presentational
                // only and must never ignore or overwrite a manual From value by selecting “today.”
                Calendar.SelectedDate = current?.UtcDateTime.Date; Calendar.DisplayDate = current?.UtcDateTime.Date ?? DateTime.UtcNow.Date;
            }
            finally { _synchronizing = false; }
            // Focuses the calendar so that keyboard navigation and the Escape handler work at
            // once.
            _popup.IsOpen = true; Calendar.Focus(); return true;
        }
        catch (Exception exception) when (exception is ArgumentException or FormatException or OverflowException) { _report(exception.Message); Editor.Focus(); return false; }
    }

    /// <summary>Keeps the current time-of-day, or uses 00:00:00.000000000 when time was never supplied.</summary>
    public bool SelectDate(DateTime date)
    {
        try
        {
            // Parses the text again instead of caching it, so manual edits made since the popup
            // opened are kept.
            var current = _parse(Editor.Text);
            // Treats the chosen day as a UTC date and adds the parsed time-of-day ticks, and a
            // null parse result gives midnight. For example, an existing time of 13:45:30.5 on a
            // newly chosen day yields that day at 13:45:30.5 UTC. A result past DateTime.MaxValue
            // throws ArgumentOutOfRangeException, which the ArgumentException filter catches.
            var value = DateTime.SpecifyKind(date.Date, DateTimeKind.Utc).AddTicks(current?.UtcDateTime.TimeOfDay.Ticks ?? 0L);
            // FFFFFFF keeps up to seven fractional digits and drops trailing zeros, so .5000000
            // prints as .5. The invariant culture keeps the separators fixed.
            Editor.Text = value.ToString("yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'", CultureInfo.InvariantCulture);
            // Puts the caret at the end so the user can go on editing the time.
            _popup.IsOpen = false; Editor.Focus(); Editor.CaretIndex = Editor.Text.Length; return true;
        }
        catch (Exception exception) when (exception is ArgumentException or FormatException or OverflowException) { _report(exception.Message); return false; }
    }
}
