/*
 * Groups dataset catalog entries, keeps a crash-recovery copy of the strategy editor's state, and
 * records rejected import rows. CatalogRow presents either one dataset manifest or a series of
 * member manifests as a single entry. EditorDraftStore validates a draft, writes it to a temporary
 * file and moves it over one JSON file in the workspace. ImportDropReportWriter appends rejected
 * rows as JSON lines, and ImportDropReport.ReadPage pages back through one or more of those files
 * as a single sequence.
 */
using WelviTor.Data;
using System.Text.Json;
using WelviTor.StrategyHost;

namespace WelviTor.Studio;

/// <summary>
/// Counts and time ranges are aggregated over Members when it is set, while layout, symbol, kind,
/// format and vendor always come from Manifest. For example, members with 100 and 250 rows give
/// Records 350.
/// </summary>
public sealed record CatalogRow(DatasetManifest Manifest, string Folder)
{
    public DatasetManifest[]? Members { get; init; }
    public DatasetManifest[] Parts => Members ?? [Manifest];
    public string[] DatasetIds => Parts.Select(x => x.DatasetId).ToArray();
    public int PartCount => Members?.Length ?? 1;
    public string? SeriesName { get; init; }
    /// <summary>
    /// A non-null SeriesName replaces only the display name, in a copy of the manifest metadata.
    /// </summary>
    public DatasetMetadata Metadata => SeriesName is null ? Manifest.Metadata : Manifest.Metadata with { DisplayName = SeriesName };
    public CsvLayout Layout => Manifest.Layout;
    public string DatasetId => Manifest.DatasetId;
    public string DisplayName => SeriesName ?? Manifest.Metadata.DisplayName;
    public string Symbol => Manifest.Metadata.Instrument.Symbol;
    public DataKind Kind => Manifest.Metadata.Kind;
    public DataFormat Format => Manifest.Format;
    public string Vendor => Manifest.Metadata.Vendor;
    public string TimeZone => CatalogQuery.TimeZoneLabel(Manifest.Layout.Time);
    public long Records => Members?.Sum(x => x.Events.Rows) ?? Manifest.Events.Rows;
    public long Rows => Records;
    public DateTimeOffset FirstUtc => Members?.Min(x => x.Events.FirstUtc) ?? Manifest.Events.FirstUtc;
    public DateTimeOffset LastUtc => Members?.Max(x => x.Events.LastUtc) ?? Manifest.Events.LastUtc;
    public bool IsSample => SamplePack.IsBundledSample(Manifest);
}

public sealed record EditorDraft(int Version, string Source, string LogicalName, string StrategyType, string Name,
    string Description, string SavedSource, string SavedType, string SavedName, string SavedDescription,
    string? SourcePath, string? SourceFileSha256, int SelectionStart, int SelectionLength);

public sealed class EditorDraftStore
{
    /// <summary>
    /// The 16 MiB limit applies to the serialized JSON, both when reading and when saving.
    /// </summary>
    private const int MaximumBytes = 16 * 1_048_576;
    private readonly string path;
    /// <summary>
    /// Serializes concurrent SaveAsync calls on this instance so temporary-file moves do not
    /// interleave.
    /// </summary>
    private readonly SemaphoreSlim writer = new(1, 1);
    public EditorDraftStore(string workspace)
    {
        path = Path.Combine(Path.GetFullPath(workspace), "editor-draft.json");
        CheckPath();
    }
    private void CheckPath()
    {
        // Walks from the draft file up through every parent until GetDirectoryName returns null at
        // the root. It rejects any existing element that is a reparse point.
        for (var value = path; value is not null; value = Path.GetDirectoryName(value))
            if ((File.Exists(value) || Directory.Exists(value)) &&
                (File.GetAttributes(value) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Editor recovery path cannot contain a symbolic link.");
    }
    /// <summary>
    /// Selection must lie inside Source: with a 10-character source and start 8, length may be 0 to
    /// 2. SourcePath and its hash are both null or both set, and the hash must be 64 lowercase hex
    /// characters. LogicalName must be a bare file name with no directory part.
    /// </summary>
    private static EditorDraft Validate(EditorDraft draft)
    {
        if (draft.Version != 1 || draft.Source is null || draft.Source.Length > 2 * 1_048_576 ||
            draft.SavedSource is null || draft.SavedSource.Length > 2 * 1_048_576 ||
            string.IsNullOrWhiteSpace(draft.LogicalName) || draft.LogicalName.Length > 256 ||
            draft.LogicalName != Path.GetFileName(draft.LogicalName) || draft.StrategyType is null ||
            draft.StrategyType.Length > 4_096 || draft.Name is null || draft.Name.Length > 100 ||
            draft.Description is null || draft.Description.Length > 2_000 || draft.SavedType is null ||
            draft.SavedType.Length > 4_096 || draft.SavedName is null || draft.SavedName.Length > 100 ||
            draft.SavedDescription is null || draft.SavedDescription.Length > 2_000 ||
            draft.SelectionStart < 0 || draft.SelectionStart > draft.Source.Length ||
            draft.SelectionLength < 0 || draft.SelectionLength > draft.Source.Length - draft.SelectionStart ||
            draft.SourcePath is null != (draft.SourceFileSha256 is null) ||
            (draft.SourcePath is not null && (!Path.IsPathFullyQualified(draft.SourcePath) || draft.SourcePath.Length > 32_768)) ||
            (draft.SourceFileSha256 is not null && (draft.SourceFileSha256.Length != 64 || draft.SourceFileSha256.Any(x => !(x is >= '0' and <= '9' or >= 'a' and <= 'f')))))
            throw new InvalidDataException("Editor recovery document is invalid.");
        return draft;
    }
    public EditorDraft? Read()
    {
        CheckPath();
        if (!File.Exists(path)) return null;
        using var input = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Delete);
        if (input.Length > MaximumBytes)
            throw new InvalidDataException("Editor recovery document exceeds its size limit.");
        // Deserialize yields null when the file holds the JSON literal null.
        var value = JsonSerializer.Deserialize<EditorDraft>(input, Protocol.JsonOptions) ??
            throw new InvalidDataException("Editor recovery document is empty.");
        return Validate(value);
    }
    public async Task SaveAsync(EditorDraft draft)
    {
        // Validates before serializing, so a draft that Read would reject is never written.
        Validate(draft);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(draft, Protocol.JsonOptions);
        if (bytes.Length > MaximumBytes)
            throw new InvalidDataException("Editor recovery document exceeds its size limit.");
        await writer.WaitAsync().ConfigureAwait(false);
        // The temporary file sits next to the target so the final move stays within one directory.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            CheckPath();
            using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write,
                FileShare.None, 64 * 1024, FileOptions.Asynchronous))
            {
                await output.WriteAsync(bytes).ConfigureAwait(false);
                // Flushes to disk before the move, so the replaced draft is never left
                // half-written.
                output.Flush(true);
            }
            CheckPath();
            // Overwrite is enabled, so an existing draft is replaced in one move.
            File.Move(temporary, path, true);
        }
        finally
        {
            // After a successful move the temporary file is gone; after a failure any leftover is
            // removed before the lock is released.
            if (File.Exists(temporary)) File.Delete(temporary);
            writer.Release();
        }
    }
}

public sealed record ImportDropReport(string Path, long Count)
{
    public static ImportRejectedRow[] ReadPage(IEnumerable<ImportDropReport> reports, int offset, int count = 200)
    {
        if (offset < 0 || count is < 1 or > 1000) throw new ArgumentOutOfRangeException(nameof(offset));
        return reports.SelectMany(report => File.ReadLines(report.Path, System.Text.Encoding.UTF8))
            .Skip(offset).Take(count)
            .Select(line => JsonSerializer.Deserialize<ImportRejectedRow>(line) ??
                throw new InvalidDataException("Invalid dropped-row report.")).ToArray();
    }
}

internal sealed class ImportDropReportWriter(string path) : IDisposable
{
    private string? retainedPath = path;
    private StreamWriter? writer;
    private long count;
    public void Add(ImportRejectedRow row)
    {
        // The file is created on the first Add, so a writer that never receives rows leaves no
        // file. CreateNew fails if the path already exists.
        writer ??= new StreamWriter(new FileStream(retainedPath!, FileMode.CreateNew, FileAccess.Write,
            FileShare.Read), new System.Text.UTF8Encoding(false));
        writer.WriteLine(JsonSerializer.Serialize(row));
        count++;
    }
    public ImportDropReport? Finish()
    {
        writer?.Dispose();
        writer = null;
        // Closes the file first so the report is complete, and returns null when no rows were
        // added.
        return count == 0 ? null : new ImportDropReport(retainedPath!, count);
    }
    public void Dispose() => writer?.Dispose();
}
