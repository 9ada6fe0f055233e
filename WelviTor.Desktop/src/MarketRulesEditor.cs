/*
 * A WPF panel that edits a market rules configuration: a master switch, a corporate-actions
 * switch, a trading calendar with a session grid, a funding-rate grid and six margin-ratio boxes.
 * The constructor builds the control tree and routes edits to the Changed event through Notify.
 * LoadPolicy validates a saved configuration, then fills every control with the loading flag
 * raised, so Changed fires once at the end. ReadPolicy commits pending grid edits and parses the
 * text back into a configuration. Bad input throws ArgumentException naming the field. Percentages
 * appear as whole numbers and are stored as fractions, so 5 on screen is 0.05.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using WelviTor.Engine;
using WelviTor.Studio;

namespace WelviTor.Desktop;

public sealed class MarketRulesEditor : StackPanel
{
    /// <summary>
    /// Holds raw cell text only; parsing waits until ReadPolicy, so invalid text can sit in the
    /// grid without any error until a read. The class raises no property-change notifications, so
    /// grid edits reach Changed through CellEditEnding.
    /// </summary>
    public sealed class SessionRow
    {
        public string Symbol { get; set; } = "";
        public string SessionId { get; set; } = "";
        public string OpenUtc { get; set; } = "";
        public string CloseUtc { get; set; } = "";
    }

    public sealed class FundingRow
    {
        public string Currency { get; set; } = "";
        /// <summary>
        /// The "0" defaults let a freshly added row parse to zero rates rather than fail.
        /// </summary>
        public string CreditPercent { get; set; } = "0";
        public string DebitPercent { get; set; } = "0";
        public string ShortBorrowPercent { get; set; } = "0";
    }
    /// <summary>
    /// Keys are fixed by the constructor's key list; ReadPolicy's Ratio calls and LoadPolicy's
    /// ratio dictionary index with the same strings, and any mismatch throws KeyNotFoundException.
    /// </summary>
    private readonly Dictionary<string, TextBox> marginFields = [];
    /// <summary>
    /// True only inside LoadPolicy's try block; it silences Notify and stops the calendar Unchecked
    /// handler from resetting the outside-session selector.
    /// </summary>
    private bool loading;

    public CheckBox EnabledChoice { get; } = new()
    {
        Content = "Use explicit calendar and accounting rules"
    };
    public CheckBox CalendarChoice { get; } = new() { Content = "Use supplied trading sessions" };
    public CheckBox FundingChoice { get; } = new()
    {
        Content = "Apply funding and short borrow rates"
    };
    public CheckBox MarginChoice { get; } = new() { Content = "Use explicit gross margin ratios" };
    public CheckBox CorporateActionsChoice { get; } = new()
    {
        Content = "Apply stock splits and cash dividends from the chosen datasets"
    };
    public TextBox CalendarIdEditor { get; } = new();
    public TextBox CoverageStartEditor { get; } = new();
    public TextBox CoverageEndEditor { get; } = new();
    /// <summary>
    /// ReadPolicy casts SelectedItem straight to OutsideSessionPolicy, so the selection must stay
    /// one of these enum values.
    /// </summary>
    public ComboBox OutsideSessionSelector { get; } = new()
    {
        ItemsSource = Enum.GetValues<OutsideSessionPolicy>(),
        SelectedItem = OutsideSessionPolicy.ObserveOnly
    };
    public ObservableCollection<SessionRow> Sessions { get; } = [];
    public ObservableCollection<FundingRow> FundingRates { get; } = [];
    public DataGrid SessionsGrid { get; } = EditableGrid();
    public DataGrid FundingGrid { get; } = EditableGrid();
    /// <summary>
    /// Exposes the same dictionary read-only, so callers see the live text boxes, not copies of
    /// their text.
    /// </summary>
    public IReadOnlyDictionary<string, TextBox> MarginEditors => marginFields;

    public event Action? Changed;

    public MarketRulesEditor(string automationPrefix)
    {
        void Identify(DependencyObject control, string suffix)
        {
            AutomationProperties.SetAutomationId(control, automationPrefix + suffix);
        }

        // Every automation id is automationPrefix plus a fixed suffix, so two editors with
        // different prefixes get distinct ids.
        AutomationProperties.SetAutomationId(this, automationPrefix + "StructuredMarketRules");
        var options = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        Identify(EnabledChoice, "Enabled");
        Children.Add(EnabledChoice);
        // All sub-sections go into options, which ApplyVisibility disables as a whole when the
        // master switch is off.
        Children.Add(options);

        Identify(CorporateActionsChoice, "CorporateActions");
        options.Children.Add(CorporateActionsChoice);
        options.Children.Add(Note(
            "Corporate actions use only the stock-split and dividend datasets you explicitly select. Futures settlement continues to use the selected settlement data and instrument accounting type."));

        var calendar = new StackPanel();
        Identify(CalendarChoice, "CalendarEnabled");
        calendar.Children.Add(CalendarChoice);
        var calendarBody = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        calendar.Children.Add(calendarBody);
        var fields = new WrapPanel();
        Identify(CalendarIdEditor, "CalendarId");
        Identify(CoverageStartEditor, "CoverageStart");
        Identify(CoverageEndEditor, "CoverageEnd");
        fields.Children.Add(Field("Calendar name", CalendarIdEditor, 230));
        fields.Children.Add(Field("Coverage start · UTC", CoverageStartEditor, 260));
        fields.Children.Add(Field("Coverage end · UTC, exclusive", CoverageEndEditor, 260));
        calendarBody.Children.Add(fields);
        Identify(OutsideSessionSelector, "OutsideSession");
        calendarBody.Children.Add(Field("Outside supplied sessions", OutsideSessionSelector, 280));
        calendarBody.Children.Add(Note(
            "Enter UTC dates and times, for example 2026-01-02T09:00:00Z. Add one row per open interval; split sessions can share a session name. No exchange holidays or trading hours are inferred."));
        // Rows are added and removed through the bound collection; the grid only displays and
        // edits them.
        SessionsGrid.ItemsSource = Sessions;
        // The 140d literals make the tuple element a double, matching Column's width parameter.
        foreach (var (label, property, width) in new[]
        {
            ("Strategy symbol", nameof(SessionRow.Symbol), 140d),
            ("Session name", nameof(SessionRow.SessionId), 140d),
            ("Open UTC", nameof(SessionRow.OpenUtc), 240d),
            ("Close UTC", nameof(SessionRow.CloseUtc), 240d)
        })
        {
            SessionsGrid.Columns.Add(Column(label, property, width));
        }
        Identify(SessionsGrid, "Sessions");
        calendarBody.Children.Add(SessionsGrid);
        calendarBody.Children.Add(GridActions(SessionsGrid,
            () => Sessions.Add(new SessionRow()),
            () => { if (SessionsGrid.SelectedItem is SessionRow row) Sessions.Remove(row); },
            "session"));
        options.Children.Add(Section("Trading calendar", calendar));

        var funding = new StackPanel();
        Identify(FundingChoice, "FundingEnabled");
        funding.Children.Add(FundingChoice);
        var fundingBody = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        fundingBody.Children.Add(Note("Annual percentages: enter 5 for 5%. Supply an explicit rate, including zero, for the account currency and every instrument currency. Accrual is noncompounding actual/365."));
        FundingGrid.ItemsSource = FundingRates;
        foreach (var (label, property) in new[]
        {
            ("Currency", nameof(FundingRow.Currency)),
            ("Credit interest · % / year", nameof(FundingRow.CreditPercent)),
            ("Debit interest · % / year", nameof(FundingRow.DebitPercent)),
            ("Short borrow · % / year", nameof(FundingRow.ShortBorrowPercent))
        })
        {
            // The Currency column is 110 wide; the three rate columns are 205.
            FundingGrid.Columns.Add(Column(label, property, property == nameof(FundingRow.Currency) ? 110 : 205));
        }
        Identify(FundingGrid, "FundingRates");
        fundingBody.Children.Add(FundingGrid);
        fundingBody.Children.Add(GridActions(FundingGrid,
            () => FundingRates.Add(new FundingRow()),
            () => { if (FundingGrid.SelectedItem is FundingRow row) FundingRates.Remove(row); },
            "currency"));
        funding.Children.Add(fundingBody);
        options.Children.Add(Section("Funding", funding));

        var margin = new StackPanel();
        Identify(MarginChoice, "MarginEnabled");
        margin.Children.Add(MarginChoice);
        var marginBody = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        marginBody.Children.Add(Note("Percent of gross exposure: enter 20 for 20%. Each initial ratio must be positive; maintenance must be between zero and its initial ratio. Select ExplicitGross as the margin policy above to enforce these ratios."));
        var ratios = new WrapPanel();
        foreach (var (key, label) in new (string Key, string Label)[]
        {
            ("LongInitial", "Long initial · %"),
            ("LongMaintenance", "Long maintenance · %"),
            ("ShortInitial", "Short initial · %"),
            ("ShortMaintenance", "Short maintenance · %"),
            ("FuturesInitial", "Futures initial · %"),
            ("FuturesMaintenance", "Futures maintenance · %")
        })
        {
            var textBox = new TextBox();
            Identify(textBox, key);
            // Registers the box under its key before the TextChanged hookup.
            marginFields.Add(key, textBox);
            ratios.Children.Add(Field(label, textBox, 220));
            textBox.TextChanged += (_, _) => Notify();
        }
        marginBody.Children.Add(ratios);
        margin.Children.Add(marginBody);
        options.Children.Add(Section("Margin ratios", margin));
        options.Children.Add(Note(
            "An initial-margin limit can reject a fill. A maintenance breach restricts increases; it does not fabricate a forced liquidation."));

        // Collapsing a body hides it but keeps its values; ReadPolicy decides what to include from
        // the checkboxes, not from visibility.
        void ApplyVisibility()
        {
            options.IsEnabled = EnabledChoice.IsChecked == true;
            calendarBody.Visibility = CalendarChoice.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            fundingBody.Visibility = FundingChoice.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            marginBody.Visibility = MarginChoice.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        }

        foreach (var enableState in new[] { EnabledChoice, CalendarChoice, FundingChoice, MarginChoice, CorporateActionsChoice })
        {
            enableState.Margin = new Thickness(0, 5, 0, 5);
            enableState.Checked += (_, _) => { ApplyVisibility(); Notify(); };
            enableState.Unchecked += (_, _) =>
            {
                if (!loading && ReferenceEquals(enableState, CalendarChoice))
                    OutsideSessionSelector.SelectedItem = OutsideSessionPolicy.ObserveOnly;
                ApplyVisibility();
                Notify();
            };
        }
        foreach (var field in new[] { CalendarIdEditor, CoverageStartEditor, CoverageEndEditor })
            field.TextChanged += (_, _) => Notify();
        OutsideSessionSelector.SelectionChanged += (_, _) => Notify();
        // Add, Remove and Clear on either collection raise Changed; cell text edits are covered by
        // CellEditEnding below.
        Sessions.CollectionChanged += CollectionChanged;
        FundingRates.CollectionChanged += CollectionChanged;
        SessionsGrid.CellEditEnding += (_, _) => Notify();
        FundingGrid.CellEditEnding += (_, _) => Notify();
        // Runs once after every control exists, so the bodies start collapsed while their
        // checkboxes are unchecked.
        ApplyVisibility();
    }

    /// <summary>
    /// Returns null when the master switch is off; otherwise each section is null unless its
    /// checkbox is on. For example, with only funding enabled and one row "USD", "5", "7", "0", it
    /// yields one FundingRate with rates 0.05, 0.07 and 0.
    /// </summary>
    public MarketRulesConfiguration? ReadPolicy()
    {
        // Cell then row commits push text still being typed into the row objects; without them the
        // last edited cell could be missing from the result. They run even when the method then
        // returns null.
        SessionsGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        SessionsGrid.CommitEdit(DataGridEditingUnit.Row, true);
        FundingGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        FundingGrid.CommitEdit(DataGridEditingUnit.Row, true);
        if (EnabledChoice.IsChecked != true) return null;

        SessionCalendar? calendar = null;
        if (CalendarChoice.IsChecked == true)
        {
            // Only the name is checked here; blank timestamps fail inside Utc with the field's
            // label.
            if (string.IsNullOrWhiteSpace(CalendarIdEditor.Text))
                throw new ArgumentException("Calendar name is required when supplied sessions are enabled.");
            // The first argument, 1, is the only calendar SchemaVersion that LoadPolicy accepts
            // back. Session labels count from 1, so the third row's bad open time reports "Session
            // 3 open". Null symbols and ids become empty strings after trimming.
            calendar = new SessionCalendar(
                1,
                CalendarIdEditor.Text.Trim(),
                Utc(CoverageStartEditor.Text, "Calendar coverage start"),
                Utc(CoverageEndEditor.Text, "Calendar coverage end"), [.. Sessions.Select((row, index) =>
                new TradingSession((row.Symbol ?? "").Trim(), (row.SessionId ?? "").Trim(),
                    Utc(row.OpenUtc, $"Session {index + 1} open"),
                    Utc(row.CloseUtc, $"Session {index + 1} close")))]);
        }

        // Funding on with no rows gives an empty array, not null; LoadPolicy maps that back to a
        // checked funding box with an empty grid.
        var fundingRates = FundingChoice.IsChecked == true
            ? FundingRates.Select((row, index) => new FundingRate((row.Currency ?? "").Trim(),
                Percent(row.CreditPercent, $"Funding row {index + 1} credit rate"),
                Percent(row.DebitPercent, $"Funding row {index + 1} debit rate"),
                Percent(row.ShortBorrowPercent, $"Funding row {index + 1} short borrow rate"))).ToArray()
            : null;

        // The key doubles as the error label, for example "LongInitial margin percentage"; "20"
        // becomes 0.2.
        decimal Ratio(string key) => Percent(marginFields[key].Text, $"{key} margin percentage");
        var margin = MarginChoice.IsChecked == true
            ? new GrossMarginPolicy(Ratio("LongInitial"), Ratio("LongMaintenance"), Ratio("ShortInitial"),
                Ratio("ShortMaintenance"), Ratio("FuturesInitial"), Ratio("FuturesMaintenance"))
            : null;
        // The outside-session choice is always written, even when no calendar is supplied.
        return new MarketRulesConfiguration(1, calendar,
            (OutsideSessionPolicy)OutsideSessionSelector.SelectedItem, fundingRates, margin,
            CorporateActionsChoice.IsChecked == true);
    }

    /// <summary>
    /// All validation and conversion happen before any control changes, so a rejected policy leaves
    /// the editor as it was. A null policy clears every field and unchecks every box.
    /// </summary>
    public void LoadPolicy(MarketRulesConfiguration? policy)
    {
        // Accepts only schema version 1 for the policy and its calendar, and an outside-session
        // value that names a defined enum member.
        if (policy is not null && (policy.SchemaVersion != 1 ||
            policy.Calendar is { SchemaVersion: not 1 } ||
            !Enum.IsDefined(policy.OutsideSessionPolicy)))
        {
            throw new ArgumentException("The saved calendar and accounting policy has an unsupported version or outside-session choice.");
        }
        // This check must come before the Any call below, which would throw NullReferenceException
        // on a null sessions list.
        if (policy?.Calendar is { Sessions: null })
        {
            throw new ArgumentException("The saved calendar must include its sessions list.");
        }
        if (policy?.Calendar?.Sessions.Any(row => row is null) == true ||
            policy?.FundingRates?.Any(row => row is null) == true)
        {
            throw new ArgumentException("The saved policy contains an empty session or funding row.");
        }
        // Timestamps are written in the round-trip "O" format, with the offset included.
        var sessions = policy?.Calendar?.Sessions.Select(row => new SessionRow
        {
            Symbol = row.Symbol,
            SessionId = row.SessionId,
            OpenUtc = row.OpenUtc.ToString("O", CultureInfo.InvariantCulture),
            CloseUtc = row.CloseUtc.ToString("O", CultureInfo.InvariantCulture)
        }).ToArray() ?? [];
        var fundingRates = policy?.FundingRates?.Select(row => new FundingRow
        {
            Currency = row.Currency,
            CreditPercent = AsPercent(row.CreditAnnualRate),
            DebitPercent = AsPercent(row.DebitAnnualRate),
            ShortBorrowPercent = AsPercent(row.ShortBorrowAnnualRate)
        }).ToArray() ?? [];
        var margin = policy?.Margin;
        // A missing margin policy leaves all six boxes empty rather than showing zero.
        var ratios = new Dictionary<string, decimal?>
        {
            ["LongInitial"] = margin?.LongInitial,
            ["LongMaintenance"] = margin?.LongMaintenance,
            ["ShortInitial"] = margin?.ShortInitial,
            ["ShortMaintenance"] = margin?.ShortMaintenance,
            ["FuturesInitial"] = margin?.FuturesInitial,
            ["FuturesMaintenance"] = margin?.FuturesMaintenance
        }.ToDictionary(pair => pair.Key, pair => pair.Value is null ? "" : AsPercent(pair.Value.Value));
        // Set inside try/finally so a failure while assigning controls cannot leave Changed
        // suppressed for good.
        loading = true;
        try
        {
            EnabledChoice.IsChecked = policy is not null;
            CalendarChoice.IsChecked = policy?.Calendar is not null;
            FundingChoice.IsChecked = policy?.FundingRates is not null;
            MarginChoice.IsChecked = policy?.Margin is not null;
            CorporateActionsChoice.IsChecked = policy?.CorporateActions == true;
            CalendarIdEditor.Text = policy?.Calendar?.CalendarId ?? "";
            CoverageStartEditor.Text = policy?.Calendar?.CoverageStartUtc.ToString("O", CultureInfo.InvariantCulture) ?? "";
            CoverageEndEditor.Text = policy?.Calendar?.CoverageEndUtc.ToString("O", CultureInfo.InvariantCulture) ?? "";
            OutsideSessionSelector.SelectedItem = policy?.OutsideSessionPolicy ?? OutsideSessionPolicy.ObserveOnly;
            Sessions.Clear();
            foreach (var row in sessions) Sessions.Add(row);
            FundingRates.Clear();
            foreach (var row in fundingRates) FundingRates.Add(row);
            foreach (var (key, value) in ratios) marginFields[key].Text = value;
        }
        finally { loading = false; }
        // One Changed notification replaces the many that the assignments above would otherwise
        // have raised.
        Notify();
    }

    /// <summary>
    /// Multiplies by 100, and "G29" on a decimal drops trailing zeros, so 0.05 becomes "5" rather
    /// than "5.00", and 0.125 becomes "12.5".
    /// </summary>
    private static string AsPercent(decimal value) => (value * 100).ToString("G29", CultureInfo.InvariantCulture);

    /// <summary>
    /// Converts a whole-number percentage to a fraction: "12.5" gives 0.125. Negative values are
    /// rejected through the same path as parse failures, so every error reaches the caller as
    /// ArgumentException with the label.
    /// </summary>
    private static decimal Percent(string text, string label)
    {
        try
        {
            var value = WorkflowForms.ParseDecimal(text);
            if (value < 0) throw new FormatException();
            return value / 100m;
        }
        catch (Exception exception) when (exception is FormatException or OverflowException)
        {
            throw new ArgumentException($"{label} must be a nonnegative number, using a period for decimals. Enter 5 for 5%.", exception);
        }
    }

    /// <summary>
    /// Wraps the parser's ArgumentException and FormatException in one ArgumentException that names
    /// the field and shows the expected form.
    /// </summary>
    private static DateTimeOffset Utc(string text, string label)
    {
        try { return WorkflowForms.ParseUtc(text); }
        catch (Exception exception) when (exception is ArgumentException or FormatException)
        {
            throw new ArgumentException($"{label} must be an explicit UTC timestamp, such as 2026-01-02T09:00:00Z.", exception);
        }
    }

    private void CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs _) => Notify();
    /// <summary>
    /// Every change path funnels through here, so the loading flag alone controls whether Changed
    /// fires.
    /// </summary>
    private void Notify() { if (!loading) Changed?.Invoke(); }

    /// <summary>
    /// With CanUserAddRows off, rows appear only through the Add button. CanUserDeleteRows lets the
    /// Delete key remove the selected row from the bound collection, which also raises Changed.
    /// </summary>
    private static DataGrid EditableGrid() => new()
    {
        AutoGenerateColumns = false,
        IsReadOnly = false,
        CanUserAddRows = false,
        CanUserDeleteRows = true,
        HeadersVisibility = DataGridHeadersVisibility.Column,
        MinHeight = 105,
        MaxHeight = 260,
        Margin = new Thickness(0, 8, 0, 8),
        SelectionMode = DataGridSelectionMode.Single
    };

    /// <summary>
    /// PropertyChanged updates the row object on every keystroke while the cell is in edit mode.
    /// </summary>
    private static DataGridTextColumn Column(string label, string property, double width) => new()
    {
        Header = label,
        Width = width,
        Binding = new System.Windows.Data.Binding(property) { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged }
    };

    private static TextBlock Note(string text)
    {
        var note = new TextBlock
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 11,
            Margin = new Thickness(0, 5, 0, 8)
        };
        // Binds the foreground to a theme resource key, so the colour follows theme changes.
        StudioTheme.Bind(note, TextBlock.ForegroundProperty, "Studio.Muted");
        return note;
    }

    private static FrameworkElement Field(string label, FrameworkElement input, double width)
    {
        // The fixed width keeps labelled inputs aligned when the WrapPanel flows them onto several
        // lines.
        var panel = new StackPanel { Width = width, Margin = new Thickness(0, 0, 12, 8) };
        panel.Children.Add(Note(label));
        panel.Children.Add(input);
        return panel;
    }

    private static FrameworkElement Section(string title, UIElement body)
    {
        // Starts from a Note and restyles it, so headings keep the Note wrapping and margins.
        var heading = Note(title);
        heading.FontSize = 14;
        heading.FontWeight = FontWeights.SemiBold;
        StudioTheme.Bind(heading, TextBlock.ForegroundProperty, "Studio.SectionHeading");
        var panel = new StackPanel { Margin = new Thickness(0, 12, 0, 4) };
        panel.Children.Add(heading);
        panel.Children.Add(body);
        return panel;
    }

    private static FrameworkElement GridActions(DataGrid grid, Action add, Action remove, string rowName)
    {
        var panel = new WrapPanel();
        var addButton = new Button { Content = $"Add {rowName}", Margin = new Thickness(0, 0, 8, 0) };
        var removeButton = new Button { Content = "Remove selected", IsEnabled = false };
        // Scrolls to the last item, which relies on the add action appending to the end of the
        // bound collection.
        addButton.Click += (_, _) => { add(); grid.ScrollIntoView(grid.Items[^1]); };
        removeButton.Click += (_, _) => remove();
        // Remove stays disabled until a row is selected, and turns off again when the selection
        // clears.
        grid.SelectionChanged += (_, _) => removeButton.IsEnabled = grid.SelectedItem is not null;
        panel.Children.Add(addButton);
        panel.Children.Add(removeButton);
        return panel;
    }
}
