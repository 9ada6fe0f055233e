/*
 * Takes a chosen import source into the form and validates the form's fields. SetSource first
 * drops everything that belonged to the previous source: the running detection, the prepared
 * preview, mapped settings, approval, validation and parser errors. It then either loads a saved
 * import request or picks a format from the file extension and starts detection tagged with the
 * current sourceRevision. configuringSource is true while the form is being filled and is reset in
 * finally, before applicable fields and actions are refreshed. FindErrors maps each offending
 * control to one message. Its headerProbe mode stops after the fields needed to read the source.
 */
using System.Globalization;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using WelviTor.Data;
using DataFormat = WelviTor.Data.DataFormat;

namespace WelviTor.Desktop;

public sealed partial class ImportDataWindow
{
    /// <summary>
    /// Takes a new source: a saved import request (.json) replaces the form, any other file sets
    /// the format from its extension (ZIP members are listed) and starts detecting its settings.
    /// </summary>
    private void SetSource(string? path)
    {
        // While an operation is busy a new source is ignored outright, and none of the state below
        // is reset.
        if (busy) return;
        // sourceRevision changes on every call, so a detection started for an earlier path carries
        // an older number than the current sourceRevision.
        inferenceCancellation?.Cancel();
        sourceRevision++;
        // The prepared source is disposed before the reference is dropped. preparedRequest and
        // mappedRequest also describe the old source and go with it.
        prepared?.Dispose();
        prepared = null;
        preparedRequest = null;
        mappedRequest = null;
        mappedJson.Text = "";
        mappedJson.Visibility = Visibility.Collapsed;
        InvalidateApproval();
        ClearValidation();
        ClearParserErrors();
        // Stays true through every early return below, because only the finally block clears it.
        configuringSource = true;
        try
        {
            source.Text = path ?? "";
            // An empty or whitespace path only prompts for a file. The return exits after finally
            // runs, so no detection starts.
            if (string.IsNullOrWhiteSpace(path))
            {
                status.Text = "Choose a file to import.";
                return;
            }
            // A .json file is treated as a saved request before any extension-to-format check, and
            // format, name and ZIP members are left untouched.
            if (path.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    // A file whose JSON deserializes to null becomes an InvalidDataException, so
                    // it is reported by the same handler as a parse failure.
                    mappedRequest = DataProtocol.Snapshot(JsonSerializer.Deserialize<ImportRequest>(File.ReadAllText(path), WelviTor.StrategyHost.Protocol.JsonOptions)
                        ?? throw new InvalidDataException("The file holds no import settings."));
                    mappedJson.Text = DescribeSavedImport(mappedRequest);
                    mappedJson.Visibility = Visibility.Visible;
                    status.Text = "Saved import settings loaded. Choose Import data to validate and save.";
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException or InvalidDataException or ArgumentException)
                {
                    // On failure mappedRequest stays null, but the return after this block still
                    // prevents detection for the .json file.
                    ErrorPresentation.Show(status, error, ErrorContext.Import, "Saved import settings could not be read");
                }
                return;
            }
            // The first matching suffix wins. For example, "prices.dbn.zst" gives DbnZstd,
            // "prices.csv.gz" gives CsvGzip, and any unmatched extension such as ".txt" falls back
            // to Csv.
            format = path.EndsWith(".dbn.zst", StringComparison.OrdinalIgnoreCase) ? DataFormat.DbnZstd
                : path.EndsWith(".parquet", StringComparison.OrdinalIgnoreCase) ? DataFormat.Parquet
                : path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) ? DataFormat.ZipCsv
                : path.EndsWith(".gz", StringComparison.OrdinalIgnoreCase) ? DataFormat.CsvGzip
                : DataFormat.Csv;
            // A name typed by hand (recorded in manualFields as ImportName) survives unless it is
            // blank. Otherwise it becomes the file name up to the first dot, so "aapl.daily.csv"
            // gives "aapl".
            if (string.IsNullOrWhiteSpace(name.Text) || !manualFields.Contains("ImportName"))
                name.Text = Path.GetFileName(path).Split('.')[0];
            // The member list is cleared for every format, so a previous ZIP's members never
            // remain for a CSV or binary source.
            archive.ItemsSource = null;
            if (format == DataFormat.ZipCsv)
            {
                try
                {
                    var entries = DataCatalog.ListCsvArchiveEntries(path);
                    archive.ItemsSource = entries;
                    // The first member is preselected. An archive with no CSV members leaves
                    // nothing selected, and FindErrors then flags the archive field.
                    archive.SelectedIndex = entries.Length > 0 ? 0 : -1;
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException)
                {
                    ErrorPresentation.Show(status, error, ErrorContext.Import, "ZIP members could not be listed");
                }
            }
            status.Text = "Detecting source settings…";
        }
        finally
        {
            // Runs on every exit path, so the applicable fields and action buttons always reflect
            // the new source, even after a read error.
            configuringSource = false;
            UpdateApplicableFields();
            UpdateOperationActions();
        }
        // Detection starts only for a non-JSON, non-empty source. Its task is kept in
        // inferenceTask together with the revision current at this call.
        if (mappedRequest is null && source.Text.Length > 0) inferenceTask = AnalyzeSourceAsync(sourceRevision);
    }

    /// <summary>
    /// The fields that block reading the source (headerProbe) or previewing and importing, with
    /// the message each shows. Fields that do not apply to the chosen kind or mode are skipped.
    /// </summary>
    private Dictionary<Control, string> FindErrors(bool headerProbe)
    {
        // Keyed by control, so each field carries at most one message.
        var errors = new Dictionary<Control, string>();
        void Check(Control field, bool invalid, string message)
        {
            // A field that does not apply to the chosen kind, mode or format is never reported,
            // even when its value is invalid. The first message recorded for a field is kept.
            if (invalid && IsFieldApplicable(field) && !errors.ContainsKey(field)) errors[field] = message;
        }
        // Accepts only digits with an optional decimal point, with no sign or thousands separator,
        // and requires a value above zero. "0.25" passes, while "0", "-1" and "1,000" fail.
        static bool Positive(string text) =>
            decimal.TryParse(text.Trim(), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var value) && value > 0;
        Check(source, string.IsNullOrWhiteSpace(source.Text), "Choose a source file.");
        Check(kind, kind.SelectedItem is not DataKind, "Select the data type.");
        Check(timeMode, timeMode.SelectedItem is not TimestampMode, "Select how the source states time.");
        Check(textFormat, textFormat.SelectedItem is not TimestampTextFormat, "Select the timestamp format.");
        // A zone is required only when the time mode is TimeZone. FixedOffset checks the offset
        // field instead.
        Check(zone, timeMode.SelectedItem is TimestampMode.TimeZone && string.IsNullOrWhiteSpace(zone.Text), "Enter the source time zone, such as America/New_York.");
        // Whole minutes with an optional leading sign: "-300" passes and "5.5" fails.
        Check(offset, timeMode.SelectedItem is TimestampMode.FixedOffset &&
            !int.TryParse(offset.Text.Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out _), "Enter the UTC offset in whole minutes.");
        Check(archive, format == DataFormat.ZipCsv && archive.SelectedItem is not string, "Choose the CSV member of the ZIP archive.");
        // Both binary formats need an interpreter path and a reader script that exists on disk.
        // The interpreter is only checked for being non-blank.
        Check(python, format is DataFormat.Parquet or DataFormat.DbnZstd && string.IsNullOrWhiteSpace(python.Text), "Choose the Python interpreter for the binary reader.");
        Check(bridge, format is DataFormat.Parquet or DataFormat.DbnZstd && !File.Exists(bridge.Text.Trim()), "Choose the reader script.");
        // NumberStyles.None allows digits only. The text is trimmed first, and the value must fit
        // a uint, so "-1" and "4294967296" both fail.
        Check(dbnId, format == DataFormat.DbnZstd && !uint.TryParse(dbnId.Text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out _), "Enter the DBN instrument ID.");
        // A header probe stops here, so the dataset metadata and column mappings below do not
        // block reading the source.
        if (headerProbe) return errors;
        Check(name, string.IsNullOrWhiteSpace(name.Text), "Enter a dataset name.");
        Check(symbol, string.IsNullOrWhiteSpace(symbol.Text), "Enter the instrument symbol.");
        // Exactly three ASCII uppercase letters after trimming: "USD" passes, while "usd" and "US"
        // fail.
        Check(currency, currency.Text.Trim() is not { Length: 3 } code || !code.All(char.IsAsciiLetterUpper), "Enter the three-letter price currency, such as USD.");
        Check(priceBasis, priceBasis.SelectedItem is not PriceBasis, "Select the price basis.");
        Check(accounting, accounting.SelectedItem is not WelviTor.Engine.InstrumentAccounting, "Select the instrument accounting.");
        Check(multiplier, !Positive(multiplier.Text), "Enter a positive contract multiplier.");
        // Tick and quantity step are optional: blank text passes, and only a non-blank value must
        // be positive.
        Check(tick, tick.Text.Trim().Length > 0 && !Positive(tick.Text), "Enter a positive price tick, or leave it blank.");
        Check(quantity, quantity.Text.Trim().Length > 0 && !Positive(quantity.Text), "Enter a positive quantity step, or leave it blank.");
        // For FX rates only the length of the base currency is checked, not its letters.
        Check(fxBase, kind.SelectedItem is DataKind.FxRate && fxBase.Text.Trim().Length != 3, "Enter the three-letter FX base currency.");
        // Column mappings are checked only for text formats. A required field with no selector in
        // map is skipped, and a selector with no chosen column is reported.
        if (kind.SelectedItem is DataKind selected && format is not (DataFormat.Parquet or DataFormat.DbnZstd))
            foreach (var field in Required(selected))
                if (map.TryGetValue(field, out var choice))
                    Check(choice, string.IsNullOrEmpty(choice.SelectedItem as string), "Map the " + field + " column.");
        return errors;
    }
}
