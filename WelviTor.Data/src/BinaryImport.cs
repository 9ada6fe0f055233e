/*
 * Checks the options for binary imports, runs a pinned Python bridge that converts a source file
 * into a payload, and verifies its results. Validate binds the options and checks their paths,
 * hash and DBN settings. Convert calls Validate, copies the bridge into the payload's directory
 * and rechecks its hash, writes a request file there, and runs the copy under a one-hour limit. It
 * then checks the hashes and the payload size again. ReadEvidence compares a conversion receipt
 * with the request field by field. ValidateEvidence checks stored evidence against the same pins
 * without a receipt.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace WelviTor.Data;

/// <summary>Pinned Python adapter for Parquet and DBN imports.</summary>
public static class BinaryImport
{
    /// <summary>
    /// ReadEvidence and ValidateEvidence compare these pins to recorded values by exact string
    /// match.
    /// </summary>
    public const string BridgeVersion = "welvitor-binary-bridge-1";
    public const string ParquetVersions = "pyarrow=25.0.1";
    public const string DbnVersions = "databento=0.86.0;databento-dbn=0.69.0";

    public static BinaryImportOptions Validate(BinaryImportOptions options, DataFormat format)
    {
        options = BundledImportReader.Bind(options);
        // Paths are rejected unless fully qualified, and only then normalized, so a relative path
        // never reaches GetFullPath.
        if (!Path.IsPathFullyQualified(options.PythonPath) || !Path.IsPathFullyQualified(options.BridgePath)) throw new ArgumentException("Python and bridge paths must be absolute.");
        // A timestamp source may be set only for DbnZstd, and only as "ts_recv"; null means none
        // was requested.
        if (options.TimestampSource is not null && (format != DataFormat.DbnZstd || options.TimestampSource != "ts_recv")) throw new ArgumentException("Only DBN receive timestamps are an optional timestamp source.");
        if (!ValidHash(options.BridgeSha256)) throw new ArgumentException("The bridge SHA256 must be pinned.");
        // A null ID or a value of zero fails the pattern and throws.
        if (format == DataFormat.DbnZstd) _ = options.DbnInstrumentId is > 0 and var _ ? 0 : throw new ArgumentException("DBN requires an explicit positive numeric instrument ID.");
        if (format == DataFormat.Parquet && options.DbnInstrumentId.HasValue) throw new ArgumentException("A DBN instrument ID is not used by Parquet.");
        return options with { PythonPath = Path.GetFullPath(options.PythonPath), BridgePath = Path.GetFullPath(options.BridgePath) };
    }

    /// <summary>
    /// Accepts only 64 lowercase hex characters, so an uppercase digest or null returns false.
    /// </summary>
    public static bool ValidHash(string? value) => value?.Length == 64 && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    public static string FileHash(string path)
    {
        using var stream = File.OpenRead(path);
        // Lowercase hex output matches the form ValidHash accepts, so these digests compare
        // directly with pinned values.
        return System.Convert.ToHexStringLower(SHA256.HashData(stream));
    }

    internal static BinaryConversionEvidence ReadEvidence(string path, DataFormat format, string sourceHash, string payloadHash, long payloadBytes, BinaryImportOptions options)
    {
        using var stream = File.OpenRead(path);
        // The receipt's size is capped at 64 KiB before it is parsed.
        if (stream.Length > 64 * 1024) throw new InvalidDataException("Conversion receipt exceeds 64KiB.");
        using var document = JsonDocument.Parse(stream);
        var root = document.RootElement;
        string Text(string name) => root.GetProperty(name).GetString() ?? throw new InvalidDataException("Missing conversion receipt field.");
        var expected = format == DataFormat.Parquet ? ParquetVersions : DbnVersions;
        // Reader versions are sorted by name and joined, so {"b":"2","a":"1"} becomes "a=1;b=2",
        // which must equal the pinned string exactly.
        var versions = string.Join(';', root.GetProperty("versions").EnumerateObject().OrderBy(p => p.Name, StringComparer.Ordinal).Select(p => $"{p.Name}={p.Value.GetString()}"));
        // The expected policy text comes from the request option, not from the receipt.
        var policy = options.AllowSubTickNormalization ? "floor-to-100ns-retain-original-ns-and-source-order" : "exact-100ns-required";
        // The property must exist, because GetProperty throws if it is absent; JSON null maps to
        // no ID.
        var instrumentIdProperty = root.GetProperty("dbnInstrumentId"); uint? recorded = instrumentIdProperty.ValueKind == JsonValueKind.Null ? null : instrumentIdProperty.GetUInt32();
        // An absent property counts as null and must match a request that set no timestamp source.
        var recordedTimestamp = root.TryGetProperty("timestampSource", out var timestampProperty) ? timestampProperty.GetString() : null;
        if (recordedTimestamp != options.TimestampSource) throw new InvalidDataException("DBN timestamp source differs from the request.");
        // Any single mismatch rejects the receipt, and a receipt reporting zero rows fails as
        // well.
        if (root.GetProperty("schemaVersion").GetInt32() != 1 || Text("bridgeVersion") != BridgeVersion || Text("bridgeSha256") != options.BridgeSha256 || Text("format") != format.ToString() || Text("sourceSha256") != sourceHash || Text("payloadSha256") != payloadHash || root.GetProperty("payloadBytes").GetInt64() != payloadBytes || root.GetProperty("rows").GetInt64() <= 0 || versions != expected || Text("timestampPolicy") != policy || recorded != options.DbnInstrumentId || root.GetProperty("allowSubTickNormalization").GetBoolean() != options.AllowSubTickNormalization) throw new InvalidDataException("Binary conversion receipt is inconsistent with the exact source, bridge, reader pins or output.");
        return new("welvitor-binary-bridge-1", options.BridgeSha256, versions, policy, recorded) { TimestampSource = recordedTimestamp };
    }

    internal static void Convert(string sourcePath, string payloadPath, string sourceHash, ImportRequest request, CancellationToken token, bool inspectOnly = false)
    {
        var options = Validate(request.Binary, request.Format);
        var directory = Path.GetDirectoryName(payloadPath)!;
        // The bridge copy, request and receipt use fixed names beside the payload.
        var bridgePath = Path.Combine(directory, "import_binary_bridge.py");
        var requestPath = Path.Combine(directory, "binary-request.json");
        var receiptPath = Path.Combine(directory, "conversion-receipt.json");
        if (!File.Exists(options.PythonPath)) throw new FileNotFoundException("Configured Python interpreter is unavailable.", options.PythonPath);
        using (var input = File.OpenRead(options.BridgePath))
        using (var owned = new FileStream(bridgePath, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { if (input.Length > 1024 * 1024) throw new InvalidDataException("Import bridge exceeds 1MiB."); input.CopyTo(owned); }
        // The hash is taken from the copy that will run, not from the configured file.
        if (FileHash(bridgePath) != options.BridgeSha256) throw new InvalidDataException("Import bridge no longer matches its pinned SHA256.");
        var limits = request.Limits;
        // In inspect-only mode, Kind and BarIntervalTicks are serialized as null.
        var payload = new
        {
            SourcePath = sourcePath,
            PayloadPath = payloadPath,
            ReceiptPath = receiptPath,
            SourceSha256 = sourceHash,
            Format = request.Format.ToString(),
            Kind = inspectOnly ? null : request.Metadata.Kind.ToString(),
            BarIntervalTicks = inspectOnly ? (long?)null : request.Layout.BarIntervalTicks,
            options.DbnInstrumentId,
            options.AllowSubTickNormalization,
            options.TimestampSource,
            limits.MaximumSourceBytes,
            limits.MaximumPayloadBytes,
            limits.MaximumRows,
            limits.MaximumRecordCharacters,
            limits.MaximumFields,
        };
        // The camelCase policy turns SourcePath into sourcePath and DbnInstrumentId into
        // dbnInstrumentId.
        File.WriteAllText(requestPath, JsonSerializer.Serialize(payload, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase }));
        // Python's -I runs in isolated mode and -B stops it writing bytecode files. ArgumentList
        // passes each argument without shell quoting.
        using var process = Process.Start(new ProcessStartInfo(options.PythonPath) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = directory, ArgumentList = { "-I", "-B", bridgePath, "--request", requestPath } }) ?? throw new IOException("Cannot start the configured import reader.");
        // Both pipes start draining before the wait, so a child that fills a pipe buffer cannot
        // stall.
        var stdout = ReadBounded(process.StandardOutput);
        var stderr = ReadBounded(process.StandardError);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        // Cancellation comes from the caller's token or from the one-hour limit, whichever fires
        // first.
        timeout.CancelAfter(TimeSpan.FromHours(1));
        try { process.WaitForExitAsync(timeout.Token).GetAwaiter().GetResult(); }
        catch { if (!process.HasExited) process.Kill(entireProcessTree: true); throw; }
        // Standard output is drained to completion and then discarded.
        stdout.GetAwaiter().GetResult();
        var error = stderr.GetAwaiter().GetResult();
        // The error text holds at most the first 16 KiB characters of standard error.
        if (process.ExitCode != 0) throw new InvalidDataException("Local binary reader failed: " + error);
        // Both hashes are checked again after the run.
        if (FileHash(bridgePath) != options.BridgeSha256 || FileHash(sourcePath) != sourceHash) throw new InvalidDataException("Owned source or converter changed during conversion.");
        // The payload must exist, and its size is checked against the request's limit.
        if (!File.Exists(payloadPath) || new FileInfo(payloadPath).Length > limits.MaximumPayloadBytes) throw new InvalidDataException("Binary reader did not produce a bounded payload.");
    }

    private static async Task<string> ReadBounded(StreamReader reader)
    {
        var result = new System.Text.StringBuilder(); var buffer = new char[2048]; int count;
        while ((count = await reader.ReadAsync(buffer).ConfigureAwait(false)) > 0) if (result.Length < 16 * 1024) result.Append(buffer, 0, Math.Min(count, 16 * 1024 - result.Length));
        return result.ToString();
    }

    internal static void ValidateEvidence(BinaryConversionEvidence? evidence, DataFormat format)
    {
        // CSV and other non-binary formats must carry no evidence.
        if (format is not (DataFormat.Parquet or DataFormat.DbnZstd)) { if (evidence is not null) throw new InvalidDataException("CSV imports cannot carry binary conversion evidence."); return; }
        // Applies the same rules as Validate to stored evidence and accepts either
        // timestamp-policy string.
        if (evidence is null || evidence.BridgeVersion != BridgeVersion || !ValidHash(evidence.BridgeSha256) || (evidence.TimestampSource is not null && (format != DataFormat.DbnZstd || evidence.TimestampSource != "ts_recv")) || evidence.ReaderVersions != (format == DataFormat.Parquet ? ParquetVersions : DbnVersions) || evidence.TimestampPolicy is not ("exact-100ns-required" or "floor-to-100ns-retain-original-ns-and-source-order") || (format == DataFormat.DbnZstd && evidence.DbnInstrumentId is not > 0) || (format == DataFormat.Parquet && evidence.DbnInstrumentId.HasValue)) throw new InvalidDataException("Invalid binary conversion provenance.");
    }
}
