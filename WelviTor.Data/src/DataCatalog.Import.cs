/*
 * Imports a source file into the catalogue as a content-addressed dataset. ImportAsync snapshots
 * the request and runs ImportCore on the thread pool. ImportCore works in its own staging
 * directory: it copies the source, decodes it to a CSV payload, and streams the payload's events
 * into events.ndjson while statistics and quality evidence are gathered. It then writes a manifest
 * whose id is derived from that content and passes the directory to Publish. Publish moves the
 * directory into the datasets root under that id, or reuses the dataset already stored there.
 * ImportParquetAsync decodes a Parquet file once to infer its table, then imports it through
 * ImportAsync.
 */
using System.Text.Json;
using WelviTor.Engine;
using WelviTor.StrategyHost;

namespace WelviTor.Data;

public sealed partial class DataCatalog
{
    /// <summary>
    /// Copies the source into staging, decodes it, writes its events and publishes the dataset
    /// under its content identity. Importing the same source and settings again returns the
    /// dataset already stored (and reactivates it when it was unloaded).
    /// </summary>
    public Task<DatasetManifest> ImportAsync(ImportRequest request, CancellationToken token = default,
        Action<ImportRejectedRow>? onRejected = null, Action<string>? onWaiting = null)
    {
        // The request is snapshotted on the caller's thread, before the work is queued.
        var snapshot = DataProtocol.Snapshot(request);
        return Task.Run(() => ImportCore(snapshot, null, token, onRejected, onWaiting), token);
    }

    /// <summary>
    /// revision is null for a plain import; ReviseMetadataAsync passes evidence naming the parent
    /// dataset and its manifest hash.
    /// </summary>
    private DatasetManifest ImportCore(ImportRequest request, DatasetRevisionEvidence? revision, CancellationToken token,
        Action<ImportRejectedRow>? onRejected, Action<string>? onWaiting)
    {
        CheckCatalog();
        var limits = request.Limits ?? new ImportLimits();
        // The staging directory is removed in the finally block, unless Publish has already moved
        // it into the datasets root.
        string prepared = Path.Combine(staging, "import-" + Revision());
        CreateSafeDirectory(prepared);
        try
        {
            string source = Path.Combine(prepared, "source.bin"), payload = Path.Combine(prepared, "payload.csv"), events = Path.Combine(prepared, "events.ndjson");
            FileEvidence copied;
            // Every later step reads the staged copy, not the caller's path; Copy enforces
            // MaximumSourceBytes and returns the hash and length of what it wrote.
            using (var input = new FileStream(request.SourcePath, FileMode.Open, FileAccess.Read, FileShare.Read)) copied = Copy(input, source, limits.MaximumSourceBytes, token);
            // A preview hash that no longer matches the staged bytes aborts the import before
            // anything is decoded.
            if (request.ExpectedSourceSha256 is { } expected && expected != copied.Hash) throw new InvalidDataException("Source changed since preview.");
            var decoded = Decode(source, payload, request, token, false);
            // Only Parquet and DbnZstd read a conversion receipt, which is checked against the
            // source hash and the decoded payload's hash and size; other formats record no
            // conversion.
            var conversion = request.Format is DataFormat.Parquet or DataFormat.DbnZstd
                ? BinaryImport.ReadEvidence(Path.Combine(prepared, "conversion-receipt.json"), request.Format, copied.Hash, decoded.Hash, decoded.Bytes, request.Binary!) : null;
            var statistics = new EventStatistics(request.Metadata, request.Layout);
            var quality = new ImportQualityCollector();
            // Events are streamed rather than buffered: Observe feeds each event to the statistics
            // as EventFiles.Write consumes it, so the counts describe exactly the rows written.
            // Rejected rows go to onRejected and quality findings go to the collector.
            EventFiles.Write(events, Observe(CsvEventReader.Read(payload, request, null, token, quality.Add, onRejected)));
            // Finish runs only after Write has enumerated every event.
            statistics.Finish();
            var stored = PhysicalEvidence(events, token);
            // The event limit is checked on the stored file after writing; on failure the finally
            // block discards the whole staging directory.
            if (stored.Bytes > limits.MaximumEventBytes) throw new InvalidDataException("Events exceed MaximumEventBytes.");
            // DatasetId starts empty so that the identity can be computed from the rest of the
            // manifest and then filled in.
            var manifest = new DatasetManifest(1, DataProtocol.Version, "", request.Metadata, request.Format, request.Layout, request.ArchiveEntry!,
                new SourceEvidence(Path.GetFileName(request.SourcePath), copied.Hash, copied.Bytes, decoded.Hash, decoded.Bytes) { Conversion = conversion, Quality = quality.Evidence, Revision = revision },
                new EventEvidence(stored.Sha256, stored.Bytes, statistics.Rows, statistics.Count, statistics.First, statistics.Last), Now());
            manifest = DataProtocol.ValidateManifest(manifest with { DatasetId = DataProtocol.DatasetIdentity(manifest) });
            // Reader leftovers (bridge copy, request and receipt) are not dataset files.
            foreach (var file in Directory.EnumerateFiles(prepared).Where(f => !DatasetFiles.Contains(Path.GetFileName(f), StringComparer.Ordinal)).ToArray()) File.Delete(file);
            using (var output = new FileStream(Path.Combine(prepared, "manifest.json"), FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(output, manifest, Protocol.JsonOptions);
                // The size is checked after serialising, so an oversized manifest is written, then
                // thrown away with the staging directory.
                if (output.Length > MaximumManifestBytes) throw new InvalidDataException("Dataset manifest exceeds 1 MiB.");
                output.Flush(true);
            }
            // After a successful move, the finally block finds no staging directory left to
            // delete.
            return Publish(manifest, prepared, token, onWaiting);

            IEnumerable<MarketEvent> Observe(IEnumerable<MarketEvent> values)
            {
                foreach (var value in values) { statistics.Add(value); yield return value; }
            }
        }
        finally
        {
            CheckSafePath(prepared);
            if (Directory.Exists(prepared)) Directory.Delete(prepared, true);
        }
    }

    /// <summary>
    /// The caller's waiting text is fixed here, and the control lock is held only while the target
    /// is checked and the directory moved.
    /// </summary>
    private DatasetManifest Publish(DatasetManifest manifest, string prepared, CancellationToken token, Action<string>? onWaiting)
    {
        string id = manifest.DatasetId, target = Path.Combine(datasets, id);
        Action? waiting = onWaiting is null ? null : () => onWaiting("Waiting for another catalogue operation to finish…");
        using (AcquireControl(token, true, waiting))
        {
            // A retired identity can never be republished, even when its content is imported
            // again.
            if (IsRetiredIdentity(id)) throw new InvalidOperationException("This obsolete dataset identity is retired.");
            CheckSafePath(target);
            if (!Directory.Exists(target))
            {
                // The identity is reactivated first, and cancellation is checked one last time,
                // because once the directory is moved the dataset is live.
                ReactivatePermanentIdentity(id, token);
                token.ThrowIfCancellationRequested();
                Directory.Move(prepared, target);
                // The active state records the hash of the manifest as it sits in its final
                // directory.
                WriteState(NewActive(manifest, HashManifest(target), false));
                return manifest;
            }
        }
        // The target already exists, so this content was imported before; the stored dataset is
        // reused after the lock is released, and the new staging copy is deleted by ImportCore.
        return ReuseExplicitImport(id, token, waiting);
    }

    /// <summary>
    /// Converts a Parquet file with the local reader, infers its table like a CSV import and imports
    /// it. Anything inference cannot settle is returned as issues instead of a dataset.
    /// </summary>
    public Task<ParquetImportResult> ImportParquetAsync(string path, BinaryImportOptions reader, Action<string>? detail,
        CancellationToken token, Action<DatasetManifest>? imported = null, Action<ImportRejectedRow>? rejected = null) => Task.Run(async () =>
    {
        // The full path is used for the copy, the display name and the later import.
        path = Path.GetFullPath(path);
        CheckCatalog();
        string prepared = Path.Combine(staging, "parquet-" + Revision());
        CreateSafeDirectory(prepared);
        ImportInferenceResult inferred;
        try
        {
            detail?.Invoke("Reading the Parquet schema with the local reader");
            string source = Path.Combine(prepared, "source.bin"), payload = Path.Combine(prepared, "payload.csv");
            FileEvidence copied;
            // The probe copy is capped by the default source limit, not by any caller-supplied
            // limits.
            using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) copied = Copy(input, source, new ImportLimits().MaximumSourceBytes, token);
            var probe = new ImportRequest(source, DataFormat.Parquet, null!, null!, null, new ImportLimits()) { Binary = reader };
            // This decode passes true where ImportCore passes false.
            Decode(source, payload, probe, token, true);
            inferred = await ImportInference.InspectPayloadAsync(payload, path, token).ConfigureAwait(false);
        }
        finally { if (Directory.Exists(prepared)) Directory.Delete(prepared, true); }
        var issues = inferred.Issues.ToList();
        if (inferred.Kind is not (DataKind.Bar or DataKind.Quote or DataKind.Trade)) issues.Add("Data type is missing or ambiguous.");
        if (inferred.Symbol is null || inferred.Currency is null || inferred.Time is null || inferred.Delimiter is null) issues.Add("Symbol, currency or source time zone is missing; review the file.");
        // All problems are reported together, with duplicates removed, and no dataset is written
        // when any remain.
        if (issues.Count > 0) return new ParquetImportResult([], 0, [.. issues.Distinct(StringComparer.Ordinal)]);
        // Kind is already one of the three values here, so the default branch covers only Trade.
        var mode = inferred.Kind switch { DataKind.Quote => ExecutionFeedMode.Quote, DataKind.Bar => ExecutionFeedMode.BarOpen, _ => ExecutionFeedMode.Trade };
        // The source key is "parquet_", the first 16 characters of the sample hash, "_" and the
        // kind; the vendor falls back to "Unknown".
        var metadata = new DatasetMetadata(Path.GetFileName(path), "parquet_" + inferred.SampleSha256[..16] + "_" + inferred.Kind, inferred.Vendor ?? "Unknown", inferred.Kind!.Value, new InstrumentConfig(inferred.Symbol!, inferred.Currency!, mode));
        // The decoded payload is comma-separated; explicit open/close bars carry no interval, and
        // invalid rows are skipped and reported instead of failing the import.
        var layout = new CsvLayout(new Dictionary<string, string>(inferred.Mapping, StringComparer.Ordinal), ',', inferred.Time, inferred.BarStamp,
            inferred.BarStamp == BarStamp.ExplicitOpenClose ? null : inferred.BarIntervalTicks) { SkipInvalidRows = true };
        long dropped = 0;
        // dropped counts every rejected row before passing it on to the caller's callback.
        var manifest = await ImportAsync(new ImportRequest(path, DataFormat.Parquet, metadata, layout) { Binary = reader }, token,
            row => { dropped++; rejected?.Invoke(row); }, detail).ConfigureAwait(false);
        imported?.Invoke(manifest);
        return new ParquetImportResult([manifest], dropped, []);
    }, token);
}
