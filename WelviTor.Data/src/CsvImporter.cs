namespace WelviTor.Data;

/// <summary>Outcome of reviewing one CSV: its metadata when the file resolves without review, and its symbol.</summary>
public sealed record CsvImportInspection(DatasetMetadata? Metadata, string Symbol);

public static class CsvImporter
{
    /// <summary>
    /// Prepares the file as an automatic import would. A file that needs review gets no metadata
    /// and the symbol inference found, or its file name.
    /// </summary>
    public static async Task<CsvImportInspection> InspectAsync(string path, CancellationToken token = default)
    {
        path = Path.GetFullPath(path);
        try
        {
            var request = await AutomaticCsvImport.PrepareAsync(path, token).ConfigureAwait(false);
            return new(request.Metadata, request.Metadata.Instrument.Symbol);
        }
        catch (InvalidDataException error) when (error.Message.StartsWith("Review file:", StringComparison.Ordinal))
        {
            var format = path.EndsWith(".gz", StringComparison.OrdinalIgnoreCase) ? DataFormat.CsvGzip : DataFormat.Csv;
            var inferred = await ImportInference.InspectAsync(path, format, null, token).ConfigureAwait(false);
            return new(null, inferred.Symbol ?? Path.GetFileNameWithoutExtension(path));
        }
    }
}
