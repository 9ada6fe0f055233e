/*
 * Edits a dataset's name, symbol, vendor, price currency and source-time interpretation, and saves
 * the result as a new revised dataset through the owning MainWindow. Field values are gathered by
 * Current() into a DatasetMetadataEdit. A preview that reports changes stores a JSON fingerprint
 * of that edit, and saving proceeds only if the freshly built edit still matches it. Any field
 * change calls Invalidate, so every save needs a new preview. Preview and save both run through
 * RunOperationAsync, which allows one operation at a time, locks the editors, supplies a
 * cancellable token and restores the controls afterwards.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using WelviTor.Data;
using WelviTor.StrategyHost;

namespace WelviTor.Desktop;

/// <summary>
/// The public accessors return the same control instances the dialog uses, so outside code can read
/// or drive the editors and buttons directly.
/// </summary>
public sealed class DatasetMetadataWindow : Window, IOwnedDataOperationDialog
{
    private readonly MainWindow owner;
    private readonly DatasetMetadataEditInfo original;
    private readonly TextBox name = new(), symbol = new(), vendor = new(), offset = new(), currency = new();
    /// <summary>
    /// The zone box is editable, so users can type zone IDs that are not in the common list; its
    /// typed text is watched through the routed TextChanged event.
    /// </summary>
    private readonly ComboBox zone = new() { IsEditable = true, IsTextSearchEnabled = false, ItemsSource = SourceTimeZones.CommonZones };
    private readonly ComboBox mode = new() { DisplayMemberPath = nameof(TimeChoice.Caption), SelectedValuePath = nameof(TimeChoice.Value) };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap }, summary = new() { TextWrapping = TextWrapping.Wrap, Margin = new(0, 12, 0, 8) };
    private readonly DataGrid preview = new() { IsReadOnly = true, AutoGenerateColumns = true, MinHeight = 120 };
    private readonly Button inspect = new() { Content = "Preview revision" }, save = new() { Content = "Save revised dataset", IsEnabled = false }, cancel = new() { Content = "Cancel operation", IsEnabled = false }, close = new() { Content = "Close" };
    private readonly StackPanel editors = new();
    /// <summary>
    /// operation is non-null only while RunOperationAsync runs; approved holds the fingerprint of
    /// the last previewed edit that had changes; active blocks overlapping operations and closing.
    /// </summary>
    private CancellationTokenSource? operation; private string? approved; private bool active;
    public bool IsOperationActive => active;
    public TextBox DisplayNameEditor => name; public TextBox SymbolEditor => symbol; public TextBox VendorEditor => vendor;
    public ComboBox SourceZoneEditor => zone; public TextBox CurrencyEditor => currency;
    public TextBox FixedOffsetEditor => offset; public ComboBox SourceTimeModeSelector => mode;
    public Button PreviewButton => inspect; public Button SaveButton => save; public Button CancelOperationButton => cancel; public Button CloseButton => close;
    public DataGrid EventPreviewGrid => preview;
    public string StatusText => status.Text; public DatasetMetadataRevisionResult? SavedRevision { get; private set; }
    public DatasetMetadataWindow(MainWindow owner, DatasetMetadataEditInfo original)
    {
        this.owner = owner; this.original = original;
        Title = "Edit metadata — WelviTorer Studio"; Width = 940; Height = 790; MinWidth = 760; MinHeight = 650;
        WindowStartupLocation = WindowStartupLocation.CenterOwner; StudioTheme.Install(this, owner.CurrentTheme);
        AutomationProperties.SetAutomationId(this, "DatasetMetadataWindow");
        var m = original.Manifest; var t = m.Layout.Time;
        // Keeps at most 246 characters of the old name before the 10-character suffix, so the
        // result is at most 256 characters; a 300-character name becomes its first 246 characters
        // plus " (revised)".
        name.Text = m.Metadata.DisplayName.Length <= 246 ? m.Metadata.DisplayName + " (revised)" : m.Metadata.DisplayName[..246] + " (revised)";
        // Currency can be edited only for bar, quote and trade data; other kinds keep the field
        // read-only but still submit its text.
        currency.Text = m.Metadata.Instrument.Currency; currency.IsEnabled = m.Metadata.Kind is DataKind.Bar or DataKind.Quote or DataKind.Trade;
        symbol.Text = m.Metadata.Instrument.Symbol; vendor.Text = m.Metadata.Vendor;
        mode.ItemsSource = new[] { new TimeChoice(TimestampMode.ExplicitOffset, "Source includes UTC offsets"), new TimeChoice(TimestampMode.Utc, "Source wall time is UTC"), new TimeChoice(TimestampMode.TimeZone, "Named source timezone"), new TimeChoice(TimestampMode.FixedOffset, "Fixed source UTC offset") };
        // When the manifest has no zone or offset, the editors show "Asia/Tokyo" and 0; Current()
        // ignores them unless the matching mode is selected.
        mode.SelectedValue = t.Mode; zone.Text = t.ZoneId ?? "Asia/Tokyo"; offset.Text = (t.OffsetMinutes ?? 0).ToString(System.Globalization.CultureInfo.InvariantCulture);
        Content = Build(); owner.ThemeChanged += ApplyTheme;
        // Any text change drops the approved preview, so Save stays disabled until the new values
        // are previewed.
        foreach (var box in new[] { name, symbol, vendor, currency, offset }) box.TextChanged += (_, _) => Invalidate();
        // A ComboBox raises no TextChanged of its own; the routed event from its inner edit box is
        // caught here instead.
        zone.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler((_, _) => Invalidate()));
        mode.SelectionChanged += (_, _) => { UpdateTimeControls(); Invalidate(); };
        inspect.Click += async (_, _) => await PreviewAsync(); save.Click += async (_, _) => await SaveAsync();
        // Cancel only signals the token; active stays true until RunOperationAsync's finally block
        // runs, so closing remains blocked until cleanup ends.
        cancel.Click += (_, _) => { operation?.Cancel(); cancel.IsEnabled = false; status.Text = "Cancellation requested. Waiting for validation and staging cleanup to finish…"; };
        close.Click += (_, _) => Close();
        Closing += (_, args) => { if (active) { args.Cancel = true; status.Text = "An operation is still running. Use Cancel operation, then close after cleanup finishes."; } };
        // Unsubscribing from the owner's ThemeChanged event stops the owner holding this closed
        // window through the handler.
        Closed += (_, _) => { owner.ThemeChanged -= ApplyTheme; operation?.Dispose(); }; UpdateTimeControls();
        // Build has already set the initial status, so for a protected dataset the protection
        // reason replaces it and only Close stays usable.
        if (original.IsProtected) { editors.IsEnabled = false; inspect.IsEnabled = false; status.Text = original.ProtectionReason; }
    }
    private FrameworkElement Build()
    {
        var root = new DockPanel { Margin = new Thickness(22) };
        var footer = new StackPanel { Margin = new(0, 10, 0, 0) };
        DockPanel.SetDock(footer, Dock.Bottom);
        var details = ErrorPresentation.Wrap(status, "MetadataErrorDetails", null);
        details.MaxHeight = 200;
        footer.Children.Add(details);
        var commands = new WrapPanel { Margin = new(0, 10, 0, 0) };
        foreach (var button in new[] { inspect, save, cancel, close }) { button.Margin = new(0, 0, 8, 0); commands.Children.Add(button); }
        AutomationProperties.SetAutomationId(inspect, "MetadataPreview"); AutomationProperties.SetAutomationId(save, "MetadataSaveRevision");
        AutomationProperties.SetAutomationId(cancel, "MetadataCancelOperation"); AutomationProperties.SetAutomationId(close, "MetadataClose");
        StudioTheme.Primary(save); footer.Children.Add(commands); root.Children.Add(footer);
        // The editor area gets twice the height of the event preview grid beneath it, with minimum
        // heights for both.
        var grid = new Grid(); grid.RowDefinitions.Add(new RowDefinition { Height = new(2, GridUnitType.Star), MinHeight = 180 });
        grid.RowDefinitions.Add(new RowDefinition { Height = new(1, GridUnitType.Star), MinHeight = 120 });
        var stack = new StackPanel();
        stack.Children.Add(Text("Edit metadata", 23)); stack.Children.Add(Text("Save a corrected dataset while keeping the original data and saved results intact. Preview first; saving validates every retained row and needs space for an independent copy.", 12));
        stack.Children.Add(Text("Original: " + original.Manifest.Metadata.DisplayName + " · " + original.Manifest.DatasetId, 11));
        if (original.Manifest.Source.Revision is { } revision) stack.Children.Add(Text("This dataset was revised from " + revision.ParentDatasetId, 11));
        var fields = new WrapPanel();
        fields.Children.Add(Field("Dataset name", name, "MetadataName", 370)); fields.Children.Add(Field("Symbol", symbol, "MetadataSymbol", 145)); fields.Children.Add(Field("Currency", currency, "MetadataCurrency", 100)); fields.Children.Add(Field("Vendor", vendor, "MetadataVendor", 200));
        editors.Children.Add(fields);
        editors.Children.Add(Text("Source " + original.Manifest.Format + " · " + original.Manifest.Metadata.Kind + " · price currency " + original.Manifest.Metadata.Instrument.Currency + ". Currency corrections change the price currency declaration; they do not convert numeric prices.", 11));
        var sourceHeading = Text("Source time interpretation", 15);
        StudioTheme.Bind(sourceHeading, TextBlock.ForegroundProperty, "Studio.SectionHeading"); editors.Children.Add(sourceHeading);
        var timeFields = new WrapPanel();
        timeFields.Children.Add(Field("Timestamp meaning", mode, "MetadataTimeMode", 255));
        timeFields.Children.Add(Field("Source time zone · JST is accepted", zone, "MetadataTimeZone", 245));
        timeFields.Children.Add(Field("UTC offset · minutes", offset, "MetadataOffset", 165));
        editors.Children.Add(timeFields);
        editors.Children.Add(Text("Changing an offset-free source timezone recalculates its UTC event times. Timestamps with their own offset or Unix epoch already identify exact instants. To change only how dates look, use Settings → Display timezone.", 11));
        stack.Children.Add(editors); stack.Children.Add(summary);
        grid.Children.Add(new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Grid.SetRow(preview, 1); grid.Children.Add(preview); root.Children.Add(grid);
        status.Text = "Review the proposed name, symbol, vendor and source time, then preview the first 10 normalized events.";
        return root;
    }
    private void UpdateTimeControls()
    {
        var time = original.Manifest.Layout.Time;
        // Locking depends on the original manifest, not on the current selection: offset-carrying
        // or Unix-epoch timestamps already fix exact instants, so their time settings cannot be
        // edited.
        bool locked = time.Mode == TimestampMode.ExplicitOffset || time.TextFormat is TimestampTextFormat.UnixSeconds or TimestampTextFormat.UnixMilliseconds or TimestampTextFormat.UnixMicroseconds or TimestampTextFormat.UnixNanoseconds;
        // The zone editor is enabled only in TimeZone mode and the offset editor only in
        // FixedOffset mode, and neither while an operation is running.
        mode.IsEnabled = !locked && !active; zone.IsEnabled = !locked && !active && mode.SelectedValue is TimestampMode.TimeZone; offset.IsEnabled = !locked && !active && mode.SelectedValue is TimestampMode.FixedOffset;
    }
    private DatasetMetadataEdit Current()
    {
        // The ArgumentExceptions thrown here reach RunOperationAsync's general catch and are shown
        // in the status area.
        var modeValue = mode.SelectedValue is TimestampMode timestampMode ? timestampMode : throw new ArgumentException("Select the source timestamp meaning.");
        int? fixedOffset = null;
        if (modeValue is TimestampMode.FixedOffset)
        {
            // Only an optional sign and digits are accepted: "+540" parses, but "5.5" and " 540"
            // are rejected. The range ±840 minutes is ±14 hours.
            if (!int.TryParse(offset.Text, System.Globalization.NumberStyles.AllowLeadingSign, System.Globalization.CultureInfo.InvariantCulture, out var parsedOffset) || parsedOffset is < -840 or > 840) throw new ArgumentException("Enter an offset from −840 to 840 whole minutes. JST is +540.");
            fixedOffset = parsedOffset;
        }
        // The with-expression keeps the other time-layout fields and clears ZoneId or
        // OffsetMinutes unless the chosen mode uses them.
        var time = original.Manifest.Layout.Time with { Mode = modeValue, ZoneId = modeValue == TimestampMode.TimeZone ? SourceTimeZones.Normalize(zone.Text) : null, OffsetMinutes = fixedOffset };
        // The original manifest hash goes into the edit alongside the ID. The currency is trimmed
        // and upper-cased, so "usd " becomes "USD".
        return new DatasetMetadataEdit(original.Manifest.DatasetId, original.ManifestSha256, name.Text.Trim(), symbol.Text.Trim(), vendor.Text.Trim(), time) { Currency = currency.Text.Trim().ToUpperInvariant() };
    }
    /// <summary>
    /// Comparing serialized strings compares every field of the edit that the protocol options
    /// serialize.
    /// </summary>
    private static string Fingerprint(DatasetMetadataEdit edit) => System.Text.Json.JsonSerializer.Serialize(edit, Protocol.JsonOptions);
    private void Invalidate() { approved = null; save.IsEnabled = false; SavedRevision = null; }
    public Task PreviewAsync() => RunOperationAsync(PreviewCoreAsync, "Preview metadata revision");
    public Task SaveAsync() => RunOperationAsync(SaveCoreAsync, "Save metadata revision");
    private async Task PreviewCoreAsync()
    {
        // Invalidating first means a preview that fails or is cancelled leaves Save disabled.
        Invalidate(); var edit = Current();
        var preview = await owner.PreviewDatasetMetadataAsync(edit, operation?.Token ?? CancellationToken.None);
        // AutoGenerateColumns turns these anonymous rows into Time, Type, Symbol and Value
        // columns.
        this.preview.ItemsSource = preview.FirstEvents.Select(item => new { Time = item.Timestamp.ToString("O"), Type = item.GetType().Name, Symbol = item.Symbol, Value = item.ToString() }).ToArray();
        // The byte estimate is divided by 1,048,576, so 5,242,880 bytes shows as 5.0 MiB.
        summary.Text = $"{preview.FirstEvents.Length} preview events · {(preview.ChangesEvents ? "Normalized symbol or UTC times will change" : "Event values and UTC times stay the same")} · Estimated additional space {preview.EstimatedAdditionalBytes / 1_048_576d:N1} MiB. Original UTC coverage: {preview.Original.Manifest.Events.FirstUtc:O} — {preview.Original.Manifest.Events.LastUtc:O}.";
        // active is still true here, so Save stays disabled; the finally block in
        // RunOperationAsync enables it when approved is set.
        approved = preview.HasChanges ? Fingerprint(edit) : null; save.IsEnabled = preview.HasChanges && !active;
        status.Text = preview.HasChanges ? "Preview ready. Save revised dataset validates all source rows and preserves the original." : "No metadata changes to save.";
    }
    private async Task SaveCoreAsync()
    {
        // The edit is rebuilt from the current fields, so a mismatch with the previewed
        // fingerprint stops the save before the owner is called.
        var edit = Current(); if (approved is null || approved != Fingerprint(edit)) throw new InvalidOperationException("Preview these exact changes before saving the revision.");
        var (result, catalogRefreshed) = await owner.SaveDatasetMetadataRevisionAsync(edit, operation?.Token ?? CancellationToken.None);
        SavedRevision = result;
        // Clearing approval means the same edit cannot be saved twice without a new preview.
        approved = null; save.IsEnabled = false;
        // "Saved and selected" is shown only when the catalog refreshed and the owner's selection
        // contains the new dataset ID, compared ordinally.
        status.Text = result.Changed ? (catalogRefreshed && owner.SelectedDatasetIds.Contains(result.Dataset.DatasetId, StringComparer.Ordinal) ? "Saved and selected: " : "Saved: ") + result.Dataset.Metadata.DisplayName + " · " + result.Dataset.DatasetId + ". Original dataset and saved results are unchanged." : "Metadata was unchanged.";
        // A failed catalog refresh does not undo the save; it only adds guidance to the status
        // text.
        if (!catalogRefreshed) status.Text += " Catalog refresh did not complete. Your revision is already saved; use Data → Refresh catalog to locate and select it.";
    }
    private async Task RunOperationAsync(Func<Task> action, string description)
    {
        // A second click while an operation runs returns at once. Every command except Cancel is
        // disabled for the duration.
        if (active) return; active = true; operation = new(); editors.IsEnabled = false; inspect.IsEnabled = save.IsEnabled = close.IsEnabled = false; cancel.IsEnabled = true;
        // Only cancellation requested through this dialog's token is reported as a clean cancel;
        // other exceptions, including other cancellations, go to ErrorPresentation. The finally
        // block restores the controls for unprotected datasets and enables Save only if a preview
        // approved an edit.
        try { await action(); }
        catch (OperationCanceledException) when (operation.IsCancellationRequested) { status.Text = "Cancelled. Uncommitted staging files were cleaned; original data is unchanged."; }
        catch (Exception ex) { ErrorPresentation.Show(status, ex, ErrorContext.DataCatalog, description); }
        finally { operation.Dispose(); operation = null; active = false; editors.IsEnabled = !original.IsProtected; inspect.IsEnabled = !original.IsProtected; close.IsEnabled = true; cancel.IsEnabled = false; save.IsEnabled = approved is not null && !original.IsProtected; UpdateTimeControls(); }
    }
    /// <summary>
    /// Runs whenever the owner changes theme, until the window closes and the handler is removed.
    /// </summary>
    private void ApplyTheme(StudioThemeMode theme) => StudioTheme.Apply(this, theme);
    /// <summary>
    /// Builds the wrapping labels and text blocks used throughout the layout.
    /// </summary>
    private static TextBlock Text(string text, double size) => new() { Text = text, FontSize = size, TextWrapping = TextWrapping.Wrap, Margin = new(0, 5, 0, 6) };
    /// <summary>
    /// Sets the automation ID on the control itself and stacks it under its label at a fixed width.
    /// </summary>
    private static FrameworkElement Field(string label, Control control, string id, double width) { AutomationProperties.SetAutomationId(control, id); var panel = new StackPanel { Width = width, Margin = new(0, 0, 12, 7) }; panel.Children.Add(Text(label, 11)); panel.Children.Add(control); return panel; }
    /// <summary>
    /// Pairs a timestamp mode with the caption shown in the mode combo box through its display and
    /// value paths.
    /// </summary>
    private sealed record TimeChoice(TimestampMode Value, string Caption);
}
