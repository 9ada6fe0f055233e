/*
 * Shows the first stored records of a dataset in a read-only grid, in a window that opens without
 * taking focus from its owner. The caller calls ShowLoading with the manifest, then either
 * ShowPreview with the loaded head or ShowFailure with a message. Render turns the records into a
 * DataTable with a record number, a display time and one column for each field key, and rebuilds
 * the grid columns to match. The window follows the owner's theme and display preferences through
 * events it removes on close. A preference change re-renders, so display times follow the chosen
 * time zone.
 */
using Microsoft.Win32;
using WelviTor.Data;
using WelviTor.Studio;
using System.Data;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace WelviTor.Desktop;

public sealed class DatasetPreviewWindow : Window
{
    private readonly MainWindow owner;
    /// <summary>
    /// Null while loading or after a failure, which turns Render into a no-op so a preference
    /// change cannot redraw rows that are stale.
    /// </summary>
    private DatasetHeadPreview? data;
    /// <summary>
    /// When set, the heading and the record, row and file counts come from this catalog row, summed
    /// over its parts, instead of the single manifest.
    /// </summary>
    private CatalogRow? series;
    private readonly TextBlock heading = new()
    {
        FontSize = 22, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap
    };
    private readonly TextBlock details = new()
    {
        TextWrapping = TextWrapping.Wrap,
        Margin = new(0, 10, 0, 12)
    };
    private readonly TextBlock status = new()
    {
        TextWrapping = TextWrapping.Wrap,
        Margin = new(0, 12, 0, 0)
    };
    public DataGrid RecordsGrid { get; } = new()
    {
        IsReadOnly = true, AutoGenerateColumns = false, CanUserAddRows = false,
        CanUserDeleteRows = false, SelectionUnit = DataGridSelectionUnit.Cell,
        HeadersVisibility = DataGridHeadersVisibility.Column
    };

    public DatasetPreviewWindow(MainWindow owner)
    {
        ExecutionChartRendering.Install(this);
        this.owner = owner;
        Title = "Dataset preview — WelviTorer Studio";
        Width = 1120; Height = 520; MinWidth = 740; MinHeight = 360;
        ShowActivated = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        StudioTheme.Install(this, owner.CurrentTheme);
        AutomationProperties.SetAutomationId(this, "DatasetPreviewWindow");
        AutomationProperties.SetAutomationId(RecordsGrid, "DatasetPreviewRecords");
        var layout = new DockPanel { Margin = new(22) };
        var header = new StackPanel();
        header.Children.Add(heading); header.Children.Add(details);
        DockPanel.SetDock(header, Dock.Top);
        layout.Children.Add(header);
        var statusElement = ErrorPresentation.Wrap(status, "DataPreviewStatus");
        DockPanel.SetDock(statusElement, Dock.Bottom);
        layout.Children.Add(statusElement);
        layout.Children.Add(RecordsGrid);
        Content = layout;
        StudioTheme.Bind(details, TextBlock.ForegroundProperty, "Studio.Muted");
        StudioTheme.Bind(status, TextBlock.ForegroundProperty, "Studio.Muted");
        owner.ThemeChanged += Theme;
        owner.DisplayPreferencesChanged += PreferencesChanged;
        // The handlers live on the owner, which outlives this window; removing them on close stops
        // the owner from keeping the closed window alive and re-rendering it.
        Closed += (_, _) =>
        {
            owner.ThemeChanged -= Theme;
            owner.DisplayPreferencesChanged -= PreferencesChanged;
        };
    }

    public string DatasetId { get; private set; } = "";
    public string StatusText => status.Text; public string DetailsText => details.Text;
    public DatasetHeadPreview? Preview => data;

    public void ShowLoading(DatasetManifest manifest)
    {
        DatasetId = manifest.DatasetId;
        data = null;
        RecordsGrid.ItemsSource = null;
        RecordsGrid.Columns.Clear();
        heading.Text = manifest.Metadata.DisplayName;
        details.Text = "Loading the first 10 stored records…";
        status.Text = "";
    }

    /// <summary>
    /// Heading, details and grid columns stay as ShowLoading left them; only the rows are cleared
    /// and the message goes to the status line.
    /// </summary>
    public void ShowFailure(string message)
    {
        data = null;
        RecordsGrid.ItemsSource = null;
        ErrorPresentation.ShowMessage(status, message,
            "Review the selected dataset and its source evidence. Refresh the catalog or re-import the original source if its stored files are unavailable.",
            ErrorContext.DataCatalog);
    }

    public void ShowPreview(DatasetHeadPreview value, CatalogRow? selectedSeries = null)
    {
        data = value;
        series = selectedSeries;
        DatasetId = value.Manifest.DatasetId;
        Render();
    }

    private void Render()
    {
        if (data is null) return;
        var manifest = data.Manifest;
        // Describes how the source timestamps were interpreted; any mode not listed here means the
        // source rows carry their own offsets.
        string source = manifest.Layout.Time.Mode switch
        {
            TimestampMode.FixedOffset => $"UTC offset {manifest.Layout.Time.OffsetMinutes} minutes",
            TimestampMode.TimeZone => manifest.Layout.Time.ZoneId!,
            TimestampMode.Utc => "UTC",
            _ => "explicit offsets in source"
        };
        heading.Text = series?.DisplayName ?? manifest.Metadata.DisplayName;
        details.Text = $"{manifest.Metadata.Instrument.Symbol} · {manifest.Metadata.Kind} · {manifest.Metadata.Instrument.Currency} · {manifest.Metadata.Vendor} · {manifest.Format}\nSource timestamps: {source}. Display timestamps: {owner.Preferences.DisplayTimeZoneId}. Stored UTC values remain available in their original columns.";
        // Union of field keys across all records, compared case-sensitively; e.g. records with
        // {timestamp, price} and {timestamp, size} give the three columns timestamp, price and
        // size.
        var columns = data.Records.SelectMany(row => row.Fields.Keys).Distinct(StringComparer.Ordinal).ToArray();
        var table = new DataTable();
        // Record and display time are added before the field columns; field columns get generated
        // names with the field name as caption, so a field named "Record" or "Display time" cannot
        // collide with them.
        table.Columns.Add("Record", typeof(int));
        table.Columns.Add("Display time", typeof(string));
        foreach (var column in columns) table.Columns.Add().Caption = column;
        foreach (var record in data.Records)
        {
            var row = table.NewRow();
            row[0] = record.Record;
            // A record with no timestamp field gets "", which TryParse rejects, so its display
            // time cell is blank.
            var timestamp = record.Fields.GetValueOrDefault("timestamp") ?? "";
            row[1] = DateTimeOffset.TryParse(
                timestamp, CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out var instant)
                ? owner.FormatDisplayTime(instant, "yyyy-MM-dd HH:mm:ss.fffffff zzz") : "";
            // The field columns start at index 2, after Record and Display time; a field missing
            // from a record becomes DBNull, shown as an empty cell.
            for (var i = 0; i < columns.Length; i++) row[2 + i] = record.Fields.GetValueOrDefault(columns[i]) is { } value
                ? value : DBNull.Value;
            table.Rows.Add(row);
        }
        // AutoGenerateColumns is off, so columns must be rebuilt by hand on every render to match
        // the current field set.
        RecordsGrid.Columns.Clear();
        // Headers come from Caption, which holds the field name for generated columns, while
        // bindings use the generated ColumnName, so a field name containing brackets cannot break
        // the indexer path.
        foreach (DataColumn column in table.Columns)
            RecordsGrid.Columns.Add(new DataGridTextColumn
            {
                Header = column.Caption,
                Binding = new System.Windows.Data.Binding($"[{column.ColumnName}]"),
                MinWidth = 80, MaxWidth = 460,
                Width = DataGridLength.SizeToCells
            });
        RecordsGrid.ItemsSource = table.DefaultView;
        // With a series, the total is summed over its parts; e.g. parts of 4,000 and 6,000 events
        // give "First 10 of 10,000".
        status.Text = $"First {data.Records.Length} of {(series is null
            ? manifest.Events.Count
            : series.Parts.Sum(x => x.Events.Count)):N0} stored normalized records · read only · {series?.Rows ?? manifest.Events.Rows:N0} source rows · {series?.PartCount ?? 1} file(s). Bars have separate open/close records. This bounded preview does not verify the complete file.";
    }

    private void Theme(StudioThemeMode value) => StudioTheme.Apply(this, value);
    private void PreferencesChanged(StudioPreferences _) => Render();
}
