/*
 * Provider downloads, the on-disk catalogue of validated execution strategies, cross-tab journal
 * checks, dataset lifecycle and metadata changes, progress reporting, run deletion and sample
 * retirement for the Studio session. Most public operations share one shape: under the gate they
 * claim the single active-operation slot through Begin (which refuses when busy), snapshot their
 * inputs, release the gate, raise Changed, and hand the work to ExecuteAsync, which picks the
 * final status and frees the slot. The registry side writes each validated strategy as a
 * hash-checked JSON envelope named by its identity key. RestoreExecutionStrategyRegistry
 * re-verifies every such file against the current toolchain, worker and assembly bytes, recording
 * a per-key issue instead of throwing.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using WelviTor.Data;
using WelviTor.Engine;
using WelviTor.Execution;
using WelviTor.Providers;
using WelviTor.Research;
using WelviTor.Strategies;
using WelviTor.StrategyHost;
using WelviTor.Workspace;

namespace WelviTor.Studio;

public sealed partial class StudioSession
{
    /// <summary>
    /// Transport passed to every download service; it stays null unless the three-argument
    /// constructor supplied one, and null is then what each service receives.
    /// </summary>
    HttpMessageHandler? downloadHandler;
    /// <summary>
    /// Clock handed to the download services; only the three-argument constructor reassigns it, so
    /// the plain constructor leaves the system clock.
    /// </summary>
    readonly TimeProvider downloadTimeProvider = TimeProvider.System;
    /// <summary>
    /// Runs the main constructor first, so the strategy registry is already restored before the
    /// handler is stored; a null handler throws, while a null time provider falls back to the
    /// system clock.
    /// </summary>
    public StudioSession(StudioOptions options, TimeProvider? timeProvider, HttpMessageHandler downloadHandler)
        : this(options, timeProvider)
    {
        this.downloadHandler = downloadHandler ?? throw new ArgumentNullException(nameof(downloadHandler));
        downloadTimeProvider = timeProvider ?? TimeProvider.System;
    }
    /// <summary>
    /// True only for sessions built through the three-argument constructor, since that is the only
    /// place downloadHandler is assigned.
    /// </summary>
    public bool UsesInjectedProviderTransport => downloadHandler is not null;
    public Task<JQuantsDownloadResult> DownloadJQuantsAsync(
        JQuantsDailyRequest request, string apiKey, CancellationToken cancellationToken = default)
    {
        JQuantsDailyRequest snapshot;
        ActiveOperation operation;
        // The idle check, the request snapshot and Begin happen under one hold of the gate, so no
        // other operation can claim the active slot between the check and the claim, and the
        // download works from the snapshot rather than the caller's request object.
        lock (gate)
        {
            EnsureIdle();
            snapshot = JQuantsProtocol.Snapshot(request);
            operation = Begin("Downloading J-Quants daily bars…", cancellationToken);
        }
        // Raised after the gate is released, so subscriber code never runs while the gate is held.
        NotifyChanged();
        // The status callback runs only when the work returns normally; a result with no dataset
        // is reported as nothing imported, otherwise the row count and symbol are shown.
        return ExecuteAsync(operation, async token =>
        {
            // A fresh download service is created and disposed for each call, rooted at the
            // workspace and sharing the session's transport and clock.
            using var provider = new JQuantsDownloadService(
                Options.WorkspaceRoot, downloadHandler, downloadTimeProvider);
            return await provider.DownloadAsync(snapshot, apiKey, token).ConfigureAwait(false);
        }, result => result.Dataset is null
            ? "No usable daily bars were returned. No dataset was imported."
            : "Downloaded " + result.Dataset.Events.Rows + " daily bars for "
              + result.Dataset.Metadata.Instrument.Symbol + ".");
    }
    /// <summary>
    /// Same claim-snapshot-execute pattern as the daily-bar download; the optional progress sink
    /// goes straight to the download service, so it does not change the session status or
    /// OperationProgress.
    /// </summary>
    public Task<JQuantsHistoryResult> DownloadJQuantsHistoryAsync(
        JQuantsHistoryRequest request, string apiKey,
        CancellationToken cancellationToken = default,
        IProgress<JQuantsHistoryProgress>? progress = null)
    {
        JQuantsHistoryRequest snapshot;
        ActiveOperation operation;
        lock (gate)
        {
            EnsureIdle();
            snapshot = JQuantsHistoryProtocol.Snapshot(request);
            // The snapshot's Kind appears in the running status and again, with its Code, in the
            // completion message.
            operation = Begin("Downloading J-Quants " + snapshot.Kind + "…", cancellationToken);
        }
        NotifyChanged();
        return ExecuteAsync(operation, async token =>
        {
            using var provider = new JQuantsDownloadService(
                Options.WorkspaceRoot, downloadHandler, downloadTimeProvider);
            return await provider.DownloadHistoryAsync(snapshot, apiKey, token, progress)
                .ConfigureAwait(false);
        }, result => result.Dataset is null
            ? "No matching rows were returned. No dataset was imported."
            : "Downloaded " + result.Dataset.Events.Rows + " " + snapshot.Kind
              + " rows for " + snapshot.Code + ".");
    }
    /// <summary>
    /// Only snapshots of this version are registered; version 1 files still pass identity checks so
    /// their issue can name the strategy, and are then refused.
    /// </summary>
    const int ExecutionRegistryVersion = 2;
    /// <summary>
    /// Cap checked both on restore (more than 256 files is a whole-catalogue issue) and when saving
    /// a key that does not yet have a file.
    /// </summary>
    const int MaximumRegistryEntries = 256;
    /// <summary>
    /// Size limits enforced by ReadRegistryBytes: 8 MiB for a snapshot file here, 16 MiB for a
    /// strategy assembly below.
    /// </summary>
    const int MaximumRegistryFileBytes = 8 * 1024 * 1024;
    const int MaximumRegistryAssemblyBytes = 16 * 1024 * 1024;
    /// <summary>
    /// No byte-order mark and throwOnInvalidBytes set, so source text with an unpaired surrogate
    /// throws (an ArgumentException subtype) instead of being hashed with replacement characters.
    /// </summary>
    static readonly System.Text.UTF8Encoding RegistrySourceEncoding = new(false, true);
    /// <summary>
    /// Copies the shared protocol options with MaxDepth 16, so a deeper document fails with
    /// JsonException; the same options are used for writing and for re-hashing, because envelope
    /// integrity compares bytes this serializer produces.
    /// </summary>
    static readonly JsonSerializerOptions RegistryJson = new(Protocol.JsonOptions)
    { MaxDepth = 16 };
    /// <summary>
    /// Registered strategies sorted by logical name, then by key where names repeat, both ordinal,
    /// each passed through ExecutionProtocol.Snapshot.
    /// </summary>
    public ExecutionStrategySource[] GetExecutionStrategies()
    {
        lock (gate)
        {
            return executionSources.Values.OrderBy(s => s.LogicalName, StringComparer.Ordinal)
                .ThenBy(s => s.Key, StringComparer.Ordinal)
                .Select(ExecutionProtocol.Snapshot).ToArray();
        }
    }
    /// <summary>
    /// The journal root comes from the optional scope, so an invalid scope throws ArgumentException
    /// before any session is built; quote waiting is enabled for every session.
    /// </summary>
    public ExecutionSession CreateExecutionSession(
        IExecutionBroker broker, TimeProvider? clock = null,
        Action<ExecutionConnection>? authorizeOrderSubmission = null,
        string? journalScopeId = null,
        bool storageAvailable = false)
        => new(ExecutionJournalRoot(journalScopeId), broker,
            clock, authorizeOrderSubmission)
        {
            // Feed gaps are recovered automatically only where the session's storage is available.
            AutomaticallyRecoverFeedGaps = storageAvailable,
            AutomaticallyWaitForFreshQuotes = true
        };
    /// <summary>
    /// Reads the journal state at the scope's root without creating a session; the same scope rules
    /// as CreateExecutionSession apply.
    /// </summary>
    public ExecutionJournalRecovery GetExecutionJournalRecovery(
        string? journalScopeId = null)
        => ExecutionSession.InspectJournal(ExecutionJournalRoot(journalScopeId));
    /// <summary>
    /// Refuses a connection when any other journal root, meaning the workspace root itself or any
    /// folder under execution-tabs, holds unresolved intents for the same provider, environment and
    /// account key. The selected root is skipped, and a root that cannot be inspected blocks the
    /// connection with an ExecutionException.
    /// </summary>
    public void EnsureExecutionAccountScopeAvailable(
        ExecutionConnection connection,
        string? journalScopeId = null)
    {
        ArgumentNullException.ThrowIfNull(connection);
        string selectedRoot = ExecutionJournalRoot(journalScopeId);

        // Every writable scope has a hash in its file name.  Never infer
        // identity from a human-readable account_name, and never recurse
        // into a journal-looking directory that lacks the canonical name.
        void inspectOtherRoot(string candidate)
        {
            // Path equality follows the file system: case-insensitive on Windows, exact elsewhere,
            // so the selected scope is not checked against itself.
            if (string.Equals(candidate, selectedRoot,
                OperatingSystem.IsWindows()
                    ? StringComparison.OrdinalIgnoreCase
                    : StringComparison.Ordinal))
                return;
            ExecutionJournalRecovery recovery;
            try
            {
                // The reparse-point check comes first so a linked folder is refused before its
                // journal is read; every listed failure type becomes the same ExecutionException.
                CheckOwnedPath(candidate);
                recovery = ExecutionSession.InspectJournal(candidate);
            }
            catch (Exception error) when (
                error is IOException or UnauthorizedAccessException
                or System.Text.Json.JsonException
                or ExecutionException)
            {
                // An unverifiable journal is uncertain execution evidence,
                // not a license to connect another tab to the same account.
                throw new ExecutionException("Journal",
                    "Another execution tab's journal could not be verified. "
                    + "Restore or repair that journal before connecting another account session.");
            }
            // All three parts must match: provider, environment, and the account key compared
            // ordinally; an open connection to another account or environment does not block.
            if (recovery.HasUnresolvedIntents
                && recovery.Connection is { } openedConnection
                && openedConnection.Provider == connection.Provider
                && openedConnection.Environment == connection.Environment
                && string.Equals(
                    openedConnection.AccountKey,
                    connection.AccountKey,
                    StringComparison.Ordinal))
            {
                throw new ExecutionException("Journal",
                    "Another execution tab has an unresolved command for this "
                    + "broker account. Open the original tab and reconcile "
                    + "its broker orders before connecting this account in "
                    + "another tab.");
            }
        }
        // Journals kept at the workspace root are inspected too.
        inspectOtherRoot(Options.WorkspaceRoot);
        string tabsRoot = Path.Combine(Options.WorkspaceRoot, "execution-tabs");
        string[] rootsToInspect;
        try
        {
            CheckOwnedPath(tabsRoot);
            // Takes one more than the 4096 limit so an oversize folder is detected without listing
            // all of it; for example 5000 tab folders yield 4097 entries and throw below. A
            // missing execution-tabs folder means no other tabs, so the method returns once the
            // workspace root has been checked.
            rootsToInspect = Directory.EnumerateDirectories(tabsRoot)
                .Take(4097).ToArray();
        }
        catch (DirectoryNotFoundException) { return; }
        catch (Exception error) when (
            error is IOException or UnauthorizedAccessException)
        {
            throw new ExecutionException("Journal",
                "The retained execution journals could not be inspected. "
                + "Restore access or repair the execution journal folder "
                + "before connecting another account session.");
        }
        if (rootsToInspect.Length > 4096)
        {
            throw new ExecutionException("Journal",
                "There are too many retained execution journals to verify "
                + "safely. Contact support to review the retained journals "
                + "before connecting another account session.");
        }
        // Candidates are inspected in enumeration order, and the first blocking or unverifiable
        // one throws.
        foreach (string candidate in rootsToInspect)
            inspectOtherRoot(candidate);
    }
    /// <summary>
    /// Maps a scope to &lt;workspace&gt;/execution-tabs/&lt;scope&gt;, or to the workspace root
    /// when it is null. The scope must be 1–64 characters from a–z, 0–9 and '-': "tab-1" passes,
    /// while "Tab1", "../x" or a 65-character value throw, so the result stays a direct child of
    /// execution-tabs.
    /// </summary>
    string ExecutionJournalRoot(string? journalScopeId)
    {
        string root = Options.WorkspaceRoot;
        if (journalScopeId is not null)
        {
            // Keep this API at the owned workspace boundary instead of
            // accepting an arbitrary root.
            if (journalScopeId.Length is < 1 or > 64
                || journalScopeId.Any(c => c is not (>= 'a' and <= 'z'
                    or >= '0' and <= '9' or '-')))
            {
                throw new ArgumentException(
                    "An execution journal scope must contain 1 to 64 lowercase "
                    + "ASCII letters, digits or hyphens.",
                    nameof(journalScopeId));
            }
            root = Path.Combine(root, "execution-tabs", journalScopeId);
        }
        CheckOwnedPath(root);
        return root;
    }
    string ExecutionRegistryRoot => Path.Combine(Options.WorkspaceRoot, "validated-strategies");
    /// <summary>
    /// Issue texts sorted by key (a 64-character hash or "catalogue"), ordinal.
    /// </summary>
    public string[] ExecutionStrategyRegistryIssues
    {
        get
        {
            lock (gate)
                return executionRegistryIssues.OrderBy(x => x.Key, StringComparer.Ordinal)
                    .Select(x => x.Value).ToArray();
        }
    }
    void RestoreExecutionStrategyRegistry()
    {
        string[] files;
        try
        {
            CheckOwnedPath(ExecutionRegistryRoot);
            // A plain file at the catalogue path becomes a catalogue issue rather than an
            // enumeration error.
            if (File.Exists(ExecutionRegistryRoot))
                throw new RegistryValidationException("The saved-strategy catalogue path is not a directory.");
            // No folder means nothing was ever saved: no entries and no issue.
            if (!Directory.Exists(ExecutionRegistryRoot)) return;
            // Reads at most 257 names so more than 256 is detected without enumerating an
            // arbitrarily large folder.
            files = Directory.EnumerateFiles(ExecutionRegistryRoot, "*.json", SearchOption.TopDirectoryOnly)
                .Take(MaximumRegistryEntries + 1).ToArray();
            if (files.Length > MaximumRegistryEntries)
                throw new RegistryValidationException("The saved-strategy catalogue exceeds its 256-entry limit.");
        }
        catch (Exception error) when (RegistryReadFailure(error))
        {
            RecordRegistryIssue("catalogue", error);
            return;
        }
        // Both are computed lazily, at most once per pass, and only when an entry reaches the
        // environment check, so a catalogue of only malformed or version-1 files never hashes the
        // toolchain or worker.
        ToolchainIdentity? currentToolchain = null;
        string? workerHash = null;
        // Ordinal order keeps restoration and issue recording deterministic.
        foreach (string file in files.Order(StringComparer.Ordinal))
        {
            string key = Path.GetFileNameWithoutExtension(file);
            SavedExecutionSnapshot? saved = null;
            try
            {
                // The file name must itself be the 64-character lowercase hex key;
                // ValidateSavedIdentity later requires the snapshot's Key to equal it.
                if (!IsRegistryHash(key))
                    throw new RegistryValidationException("The saved identity is malformed.");
                var envelope = JsonSerializer.Deserialize<SavedExecutionEnvelope>(
                    ReadRegistryBytes(file, MaximumRegistryFileBytes), RegistryJson)
                    ?? throw new RegistryValidationException("The saved snapshot is empty.");
                // Integrity is checked by re-serializing the deserialized snapshot with
                // RegistryJson and hashing it, so PayloadSha256 must equal the hash of exactly
                // what this serializer writes back.
                if (envelope.Snapshot is null || !IsRegistryHash(envelope.PayloadSha256)
                    || Protocol.HashBytes(JsonSerializer.SerializeToUtf8Bytes(
                        envelope.Snapshot, RegistryJson)) != envelope.PayloadSha256)
                    throw new RegistryValidationException("The saved snapshot integrity check failed.");
                var snapshot = envelope.Snapshot;
                // Versions 1 and 2 continue to identity validation; any other version stops here,
                // before a name is known.
                if (snapshot.Version is not (1 or 2))
                    throw new RegistryValidationException("This saved snapshot version is not supported.");
                ValidateSavedIdentity(snapshot, key);
                // Set only after identity validation, so later failures (older version, changed
                // environment, bad assembly) are recorded with the strategy's name and type, while
                // earlier ones show only the short key.
                saved = snapshot;
                if (snapshot.Version != ExecutionRegistryVersion)
                    throw new RegistryValidationException("This version was validated by an earlier Studio build without the current runtime-host identity. Validate its source for this build.");
                currentToolchain ??= CurrentRegistryToolchain();
                workerHash ??= Protocol.HashFile(Options.WorkerPath);
                VerifySavedRegistryEnvironment(snapshot, currentToolchain, workerHash);
                // The worker is also checked against the saved toolchain, in addition to the hash
                // comparisons above.
                RuntimeCompatibility.VerifyWorker(Options.WorkerPath, snapshot.Toolchain);
                // The relative path must resolve inside this workspace's compiled output; those
                // assembly bytes are then re-hashed against the saved hash.
                string assembly = ResolveRegistryAssembly(snapshot.AssemblyRelativePath);
                if (Protocol.HashBytes(ReadRegistryBytes(assembly, MaximumRegistryAssemblyBytes)) != snapshot.AssemblySha256)
                    throw new RegistryValidationException("The saved strategy assembly integrity check failed.");
                // The artifact points at the resolved absolute path, not the stored relative one.
                var artifact = new CompiledStrategy(
                    assembly, snapshot.AssemblySha256, snapshot.SourceSha256,
                    snapshot.LogicalName, snapshot.Toolchain with { });
                // Registered under the file key; a later save of the same key replaces it.
                executionSources[key] = SnapshotForRegistry(
                    snapshot.SourceText, snapshot.LogicalName, snapshot.StrategyType,
                    artifact, snapshot.ParameterSchema, snapshot.ValidatedUtc);
            }
            catch (Exception error) when (RegistryReadFailure(error))
            {
                // Name and type are null when the failure came before identity validation.
                RecordRegistryIssue(key, error, saved?.LogicalName, saved?.StrategyType);
            }
        }
    }
    /// <summary>
    /// Writes a just-validated strategy into the catalogue and registers it. Both callers in this
    /// session hold the gate while calling it, because it updates executionSources and
    /// executionRegistryIssues. The snapshot is checked with the same ValidateSavedIdentity used on
    /// restore before anything is written, the assembly is re-hashed, and the bytes go to a
    /// temporary file that is then moved over &lt;key&gt;.json.
    /// </summary>
    ExecutionStrategySource PersistExecutionStrategySnapshot(
        string source, string name, string type, CompiledStrategy artifact,
        StrategyParameter[] schema, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var entry = SnapshotForRegistry(source, name, type, artifact, schema, DateTimeOffset.UtcNow);
        // Stored relative to the workspace with forward slashes; ResolveRegistryAssembly accepts
        // only compiled/compile-<32 hex>/Strategy.dll, so an artifact anywhere else fails before
        // anything is written.
        string relative = Path.GetRelativePath(Options.WorkspaceRoot, artifact.AssemblyPath).Replace('\\', '/');
        // The literal "1" is the API version VerifySavedRegistryEnvironment later requires; the
        // worker hash, runtime host hash and .NET runtime version recorded here are compared again
        // on restore.
        var saved = new SavedExecutionSnapshot(
            ExecutionRegistryVersion, entry.Key, source, name, type, relative,
            artifact.AssemblySha256, artifact.SourceSha256, artifact.Toolchain with { },
            Protocol.HashFile(Options.WorkerPath), Environment.Version.ToString(), "1",
            schema.Select(x => x with { }).ToArray(), RegistrySchemaHash(schema),
            Protocol.HashFile(typeof(StrategyCompiler).Assembly.Location), entry.ValidatedUtc);
        // Validating before writing means a snapshot that restore would reject is never stored.
        ValidateSavedIdentity(saved, entry.Key);
        // Re-reads the assembly to confirm it still has the hash the compiler reported.
        if (Protocol.HashBytes(ReadRegistryBytes(ResolveRegistryAssembly(relative), MaximumRegistryAssemblyBytes)) != artifact.AssemblySha256)
            throw new RegistryValidationException("The just-validated strategy assembly changed before it could be saved.");
        // Reference and worker compatibility are checked against the artifact's toolchain before
        // saving, so a failing check leaves the catalogue untouched.
        RuntimeCompatibility.VerifyReferences(
            typeof(ReplayEngine).Assembly.Location,
            typeof(ResearchStrategy).Assembly.Location,
            artifact.Toolchain);
        RuntimeCompatibility.VerifyWorker(Options.WorkerPath, artifact.Toolchain);
        // The envelope hash covers the serialized snapshot alone; restore recomputes it the same
        // way.
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(
            new SavedExecutionEnvelope(
                Protocol.HashBytes(JsonSerializer.SerializeToUtf8Bytes(saved, RegistryJson)), saved),
            RegistryJson);
        // Checked before writing so the file can always be read back under restore's 8 MiB limit.
        if (bytes.Length > MaximumRegistryFileBytes)
            throw new RegistryValidationException("The validated snapshot exceeds the saved-file limit.");
        CheckOwnedPath(ExecutionRegistryRoot);
        Directory.CreateDirectory(ExecutionRegistryRoot);
        string path = Path.Combine(ExecutionRegistryRoot, entry.Key + ".json");
        CheckOwnedPath(path);
        // The cap applies only to new keys: replacing an existing <key>.json never counts against
        // it. Take(256) stops counting at the limit, and temporary ".saving-*.tmp" files do not
        // match *.json.
        if (!File.Exists(path)
            && Directory.EnumerateFiles(ExecutionRegistryRoot, "*.json", SearchOption.TopDirectoryOnly)
                .Take(MaximumRegistryEntries).Count() >= MaximumRegistryEntries)
            throw new RegistryValidationException("The saved-strategy catalogue already contains 256 entries.");
        // The temporary file sits in the same folder under a random name, so the final move is a
        // rename within one directory.
        string temp = Path.Combine(ExecutionRegistryRoot, ".saving-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            // CreateNew fails instead of reusing an existing file, and Flush(true) asks the OS to
            // write the bytes to disk before the move.
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes);
                stream.Flush(true);
            }
            // Cancellation is honoured once more before the move; if it fires, the finally block
            // deletes the temporary file and any previous entry stays as it was.
            cancellationToken.ThrowIfCancellationRequested();
            CheckOwnedPath(path);
            // overwrite: true replaces an earlier snapshot of the same key.
            File.Move(temp, path, true);
        }
        finally
        {
            // After a successful move the temporary name no longer exists; after any failure it is
            // removed.
            if (File.Exists(temp)) File.Delete(temp);
        }
        // Memory is updated only after the file is in place, and any stale issue for this key is
        // cleared.
        executionSources[entry.Key] = entry;
        executionRegistryIssues.Remove(entry.Key);
        return entry;
    }
    /// <summary>
    /// Builds the in-memory entry. The key is the hash of "&lt;source hash&gt;\n&lt;strategy
    /// type&gt;", so one source validated for two types gives two entries, and a change to either
    /// part gives a new key. Toolchain and schema records are recreated with `with`, so the entry
    /// does not hold the caller's record instances.
    /// </summary>
    static ExecutionStrategySource SnapshotForRegistry(
        string source, string name, string type, CompiledStrategy artifact,
        StrategyParameter[] schema, DateTimeOffset? validatedUtc = null)
    {
        return new ExecutionStrategySource(
            Protocol.HashBytes(Encoding.UTF8.GetBytes(artifact.SourceSha256 + "\n" + type)),
            source, name, type,
            artifact with { Toolchain = artifact.Toolchain with { } },
            new Dictionary<string, string>(StringComparer.Ordinal))
        {
            ParameterSchema = schema.Select(x => x with { }).ToArray(),
            ValidatedUtc = validatedUtc
        };
    }
    /// <summary>
    /// These checks run on restore, before saving and before adoption, so all three paths agree on
    /// what a valid snapshot is. Most failures throw RegistryValidationException; the final step
    /// hands the schema to ResearchStrategy's parameter configuration with no values, so a schema
    /// it rejects fails with whatever that configuration throws.
    /// </summary>
    static void ValidateSavedIdentity(SavedExecutionSnapshot saved, string expectedKey)
    {
        // A missing time is allowed; a present one must have a zero offset and be later than the
        // Unix epoch.
        if (saved.ValidatedUtc is { } validated
            && (validated.Offset != TimeSpan.Zero || validated <= DateTimeOffset.UnixEpoch))
            throw new RegistryValidationException("The saved validation time is invalid.");
        // Only version 2 must carry the runtime host hash.
        if (saved.Version == 2 && !IsRegistryHash(saved.RuntimeHostSha256))
            throw new RegistryValidationException("The saved runtime-host identity is invalid.");
        if (!IsRegistryHash(saved.Key) || saved.Key != expectedKey
            || !IsRegistryHash(saved.SourceSha256) || !IsRegistryHash(saved.AssemblySha256)
            || !IsRegistryHash(saved.SchemaSha256) || !IsRegistryHash(saved.WorkerSha256)
            || saved.Toolchain is null
            || !IsRegistryHash(saved.Toolchain.CompilerSha256)
            || !IsRegistryHash(saved.Toolchain.ReferenceSha256)
            || !IsRegistryHash(saved.Toolchain.EngineSha256)
            || !IsRegistryHash(saved.Toolchain.ApiSha256))
            throw new RegistryValidationException("The saved snapshot identity is invalid.");
        // The source must encode strictly to at most 1 MiB of UTF-8 and hash to SourceSha256.
        if (saved.SourceText is null
            || RegistrySourceEncoding.GetByteCount(saved.SourceText) > 1024 * 1024
            || Protocol.HashBytes(RegistrySourceEncoding.GetBytes(saved.SourceText)) != saved.SourceSha256)
            throw new RegistryValidationException("The saved source integrity check failed.");
        // Binds the type to the key: recomputing the key from SourceSha256 and StrategyType must
        // give the file's key, so editing either field in the file fails.
        if (string.IsNullOrWhiteSpace(saved.StrategyType) || saved.StrategyType.Length > 512
            || saved.StrategyType.Any(char.IsControl)
            || saved.Key != Protocol.HashBytes(Encoding.UTF8.GetBytes(saved.SourceSha256 + "\n" + saved.StrategyType)))
            throw new RegistryValidationException("The saved strategy type does not match its identity.");
        // For example "DemoRoundTrip.cs" passes, while "dir/x.cs", "a..b.cs", "x.CS" or a name
        // containing a space fail.
        if (string.IsNullOrEmpty(saved.LogicalName) || saved.LogicalName.Length > 255
            || !saved.LogicalName.EndsWith(".cs", StringComparison.Ordinal)
            || saved.LogicalName.Contains("..", StringComparison.Ordinal)
            || saved.LogicalName.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not ('_' or '-' or '.')))
            throw new RegistryValidationException("The saved source filename is invalid.");
        // At most 128 parameters, none null, and the order-independent schema hash must match.
        if (saved.ParameterSchema is null || saved.ParameterSchema.Length > 128
            || saved.ParameterSchema.Any(x => x is null)
            || RegistrySchemaHash(saved.ParameterSchema) != saved.SchemaSha256)
            throw new RegistryValidationException("The saved parameter schema integrity check failed.");
        new RegistrySchemaValidator(saved.ParameterSchema)
            .ConfigureParameters(new Dictionary<string, string>());
    }
    /// <summary>
    /// Sorting by Name before hashing makes the hash independent of parameter order: [b, a] and [a,
    /// b] hash the same.
    /// </summary>
    static string RegistrySchemaHash(StrategyParameter[] schema)
        => Protocol.HashBytes(JsonSerializer.SerializeToUtf8Bytes(
            schema.OrderBy(x => x.Name, StringComparer.Ordinal).ToArray(), RegistryJson));
    /// <summary>
    /// Compares a saved snapshot with the current build: toolchain record equality, worker hash,
    /// runtime host assembly hash, .NET runtime version and API version "1". Each mismatch has its
    /// own message, which RecordRegistryIssue shows unchanged.
    /// </summary>
    static void VerifySavedRegistryEnvironment(
        SavedExecutionSnapshot saved, ToolchainIdentity currentToolchain, string currentWorkerHash)
    {
        if (saved.Toolchain != currentToolchain)
            throw new RegistryValidationException("The compiler, reference pack or engine/API build changed since this version was validated.");
        if (saved.WorkerSha256 != currentWorkerHash)
            throw new RegistryValidationException("The strategy inspection worker changed since this version was validated.");
        if (saved.RuntimeHostSha256 != Protocol.HashFile(typeof(StrategyCompiler).Assembly.Location))
            throw new RegistryValidationException("The strategy inspection host changed since this version was validated.");
        if (saved.RuntimeVersion != Environment.Version.ToString())
            throw new RegistryValidationException("The .NET runtime changed since this version was validated.");
        if (saved.ApiVersion != "1")
            throw new RegistryValidationException("The strategy API contract changed since this version was validated.");
    }
    /// <summary>
    /// Accepts only "compiled/compile-&lt;32 lowercase hex&gt;/Strategy.dll": "compile-" is 8
    /// characters and the folder name must be 40 in total. Backslashes, another segment count or
    /// other names, and paths over 160 characters throw, so the result stays under the workspace's
    /// compiled folder before CheckOwnedPath runs on it.
    /// </summary>
    string ResolveRegistryAssembly(string relative)
    {
        if (string.IsNullOrEmpty(relative) || relative.Length > 160 || relative.Contains('\\'))
            throw new RegistryValidationException("The saved assembly location is invalid.");
        string[] parts = relative.Split('/');
        if (parts.Length != 3 || parts[0] != "compiled" || parts[2] != "Strategy.dll"
            || !parts[1].StartsWith("compile-", StringComparison.Ordinal) || parts[1].Length != 40
            || parts[1][8..].Any(c => c is not (>= 'a' and <= 'f' or >= '0' and <= '9')))
            throw new RegistryValidationException("The saved assembly must remain inside this workspace's compiler output.");
        string full = Path.GetFullPath(Path.Combine(Options.WorkspaceRoot, parts[0], parts[1], parts[2]));
        CheckOwnedPath(full);
        return full;
    }
    /// <summary>
    /// Describes the current toolchain: SDK version, compiler file hash, one hash over the
    /// reference pack, and the hashes of the engine and strategy API assemblies. The pack hash is
    /// taken over a JSON array of {name, sha256} pairs in ordinal file-name order, so adding,
    /// removing, renaming or changing any DLL changes it.
    /// </summary>
    ToolchainIdentity CurrentRegistryToolchain()
    {
        string[] references = Directory.GetFiles(Options.Toolchain.ReferenceDirectory, "*.dll", SearchOption.TopDirectoryOnly)
            .OrderBy(x => Path.GetFileName(x), StringComparer.Ordinal).ToArray();
        // The pack must be non-empty and include System.Runtime.dll; a missing folder throws from
        // Directory.GetFiles instead.
        if (references.Length == 0 || !references.Any(x => Path.GetFileName(x) == "System.Runtime.dll"))
            throw new RegistryValidationException("The current reference pack is incomplete.");
        using var buffer = new MemoryStream();
        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartArray();
            foreach (string reference in references)
            {
                writer.WriteStartObject();
                writer.WriteString("name", Path.GetFileName(reference));
                writer.WriteString("sha256", Protocol.HashFile(reference));
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
        return new ToolchainIdentity(
            Options.Toolchain.SdkVersion,
            Protocol.HashFile(Options.Toolchain.CompilerPath),
            Protocol.HashBytes(buffer.ToArray()),
            Protocol.HashFile(typeof(ReplayEngine).Assembly.Location),
            Protocol.HashFile(typeof(ResearchStrategy).Assembly.Location));
    }
    /// <summary>
    /// Reads a whole file of 1 to maximum bytes. After reading exactly the length seen at open, one
    /// more byte means the file grew during the read, which is refused.
    /// </summary>
    static byte[] ReadRegistryBytes(string path, int maximum)
    {
        CheckOwnedPath(path);
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length < 1 || stream.Length > maximum)
            throw new RegistryValidationException("A saved strategy file is empty or exceeds its size limit.");
        var bytes = new byte[checked((int)stream.Length)];
        stream.ReadExactly(bytes);
        if (stream.ReadByte() != -1)
            throw new RegistryValidationException("A saved strategy file changed while being read.");
        return bytes;
    }
    /// <summary>
    /// Exactly 64 characters of lowercase hex; uppercase digits fail.
    /// </summary>
    static bool IsRegistryHash(string? value)
        => value is { Length: 64 } && value.All(c => c is >= 'a' and <= 'f' or >= '0' and <= '9');
    /// <summary>
    /// The failure types treated as a bad or unreadable entry; anything else propagates out of
    /// restore or verification.
    /// </summary>
    static bool RegistryReadFailure(Exception error)
        => error is RegistryValidationException or IOException or UnauthorizedAccessException
            or JsonException or ArgumentException or NotSupportedException
            or System.Security.SecurityException;
    /// <summary>
    /// Stores one user-facing message per key, replacing any earlier one. A key that is not a hash
    /// shows as "catalogue", a hash as its first 12 characters; with name and type known the label
    /// reads "&lt;name&gt; · &lt;type&gt; · &lt;12 hex&gt;". RegistryValidationException messages
    /// are shown as written, other types get a generic reason.
    /// </summary>
    void RecordRegistryIssue(string key, Exception error, string? name = null, string? type = null)
    {
        string shortKey = IsRegistryHash(key) ? key[..12] : "catalogue";
        string reason = error is RegistryValidationException ? error.Message
            : error is JsonException ? "The saved snapshot format is invalid."
            : error is ArgumentException ? "The saved source or parameter schema is invalid."
            : "The saved strategy files could not be read or verified.";
        string label = name is null ? shortKey : name + " · " + type + " · " + shortKey;
        executionRegistryIssues[key] = "Saved strategy " + label + ": " + reason
            + " Open this source on Strategies and Validate again using Validate C#, then refresh the strategy list.";
    }
    /// <summary>
    /// On-disk shape of one catalogue entry; the two optional members are left out of the JSON when
    /// null.
    /// </summary>
    sealed record SavedExecutionSnapshot(
        int Version,
        string Key,
        string SourceText,
        string LogicalName,
        string StrategyType,
        string AssemblyRelativePath,
        string AssemblySha256,
        string SourceSha256,
        ToolchainIdentity Toolchain,
        string WorkerSha256,
        string RuntimeVersion,
        string ApiVersion,
        StrategyParameter[] ParameterSchema,
        string SchemaSha256,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? RuntimeHostSha256 = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] DateTimeOffset? ValidatedUtc = null);
    /// <summary>
    /// Pairs the snapshot with PayloadSha256, the hash of the snapshot serialized with
    /// RegistryJson.
    /// </summary>
    sealed record SavedExecutionEnvelope(string PayloadSha256, SavedExecutionSnapshot Snapshot);
    /// <summary>
    /// Marks catalogue rule failures; its message becomes the issue reason directly.
    /// </summary>
    sealed class RegistryValidationException(string message) : Exception(message);
    /// <summary>
    /// A strategy with no behaviour of its own, used only so ValidateSavedIdentity can run
    /// ConfigureParameters against a saved schema.
    /// </summary>
    sealed class RegistrySchemaValidator(StrategyParameter[] schema) : ResearchStrategy
    {
        public override IReadOnlyList<StrategyParameter> Parameters => schema;
    }
    /// <summary>
    /// Read directly from the catalog, without claiming the active slot.
    /// </summary>
    public UnloadedDataset[] GetUnloadedDatasets() => Catalog.ListUnloaded();
    public Task<WelviTor.Data.DatasetLifecycleResult> UnloadDatasetsAsync(
        string[] datasetIds, CancellationToken cancellationToken = default)
        => ChangeDatasetsAsync(datasetIds, "Unload", cancellationToken);
    public Task<WelviTor.Data.DatasetLifecycleResult> RestoreDatasetsAsync(
        string[] datasetIds, CancellationToken cancellationToken = default)
        => ChangeDatasetsAsync(datasetIds, "Restore", cancellationToken);
    public Task<WelviTor.Data.DatasetLifecycleResult> DeleteUnloadedDatasetsAsync(
        string[] datasetIds, CancellationToken cancellationToken = default)
        => ChangeDatasetsAsync(datasetIds, "Delete", cancellationToken);
    /// <summary>
    /// Copies protectedIds before passing them on, so later changes to the caller's array are not
    /// seen.
    /// </summary>
    public Task<WelviTor.Data.DatasetLifecycleResult> UnloadPermanentlyAsync(
        string[] datasetIds, CancellationToken token = default,
        string[]? protectedIds = null)
        => ChangeDatasetsAsync(datasetIds, "Unload permanently", token,
            protectedIds is null ? null : protectedIds.ToArray());
    /// <summary>
    /// Runs one lifecycle action as the session's active operation, dispatching on the action
    /// string. The id array is cloned under the gate and must not be empty. "Unload permanently"
    /// and "Unload" go to the catalog as given; "Restore" and "Delete" first validate every id,
    /// reject duplicates and make sure bundled samples are protected.
    /// </summary>
    Task<WelviTor.Data.DatasetLifecycleResult> ChangeDatasetsAsync(
        string[] datasetIds, string action, CancellationToken cancellationToken,
        string[]? additionalProtectedIds = null)
    {
        ActiveOperation operation;
        string[] snapshot;
        lock (gate)
        {
            EnsureIdle(); ArgumentNullException.ThrowIfNull(datasetIds);
            snapshot = (string[])datasetIds.Clone(); if (snapshot.Length == 0) throw new ArgumentException("Select at least one dataset.");
            operation = Begin(action + " selected datasets…", cancellationToken);
        }
        NotifyChanged();
        return ExecuteAsync(operation, async token =>
        {
            // Progress reports change the status only while this operation is still the active
            // one.
            var progress = new LifecycleOperationProgress(this, operation, action);
            if (action == "Unload permanently")
                return await Catalog.UnloadPermanentlyAsync(
                    snapshot, progress, token, additionalProtectedIds)
                    .ConfigureAwait(false);
            // Bundled samples are identified to the catalog through SamplePack.IsBundledSample.
            if (action == "Unload")
                return await Catalog.UnloadAsync(
                    snapshot, progress, SamplePack.IsBundledSample, token)
                    .ConfigureAwait(false);
            // Ordinal duplicate check with a per-id cancellation and id check: ["a", "a"] throws
            // ArgumentException before the catalog changes anything.
            var unique = new HashSet<string>(StringComparer.Ordinal);
            foreach (string id in snapshot)
            {
                token.ThrowIfCancellationRequested(); DataProtocol.ValidateDatasetId(id);
                if (!unique.Add(id)) throw new ArgumentException("Dataset selection contains a duplicate ID.");
            }
            // Original sample data is sample-bundle starter data, not the
            // user's work. Protect it before restoring or deleting datasets.
            await EnsureSamplesProtectedAsync(token).ConfigureAwait(false);
            return action switch
            {
                "Restore" => await Catalog.RestoreAsync(snapshot, progress, token).ConfigureAwait(false),
                "Delete" => await Catalog.DeleteUnloadedAsync(snapshot, token).ConfigureAwait(false),
                _ => await Catalog.UnloadAsync(snapshot, token).ConfigureAwait(false)
            };
        }, result => DescribeLifecycle(action, result));
    }
    /// <summary>
    /// Runs sample retirement and then expiry cleanup as one operation. If retirement reports a
    /// failed item, the retirement result is returned alone and expiry cleanup is skipped;
    /// otherwise the items of both steps are combined.
    /// </summary>
    public Task<WelviTor.Data.DatasetLifecycleResult> PurgeExpiredDatasetsAsync(
        CancellationToken cancellationToken = default,
        WelviTor.Data.DatasetManifest[]? loadedDatasets = null)
    {
        ActiveOperation operation;
        lock (gate) operation = Begin("Checking retained datasets…", cancellationToken);
        NotifyChanged();
        return ExecuteAsync(operation, async token =>
        {
            // Never start expiry cleanup when retiring the original samples
            // failed. This keeps user data selection available.
            var retirement = await RetireOriginalSamplesForMaintenanceAsync(
                token, loadedDatasets).ConfigureAwait(false);
            if (retirement.Items.Any(item =>
                item.Status == "retirement_failed"))
                return retirement;
            var purge = await Catalog.PurgeExpiredAsync(token).ConfigureAwait(false);
            return new WelviTor.Data.DatasetLifecycleResult(
                [.. retirement.Items, .. purge.Items]);
        }, result => DescribeLifecycle("Retention cleanup", result));
    }
    public Task<WelviTor.Data.DatasetLifecycleResult> MaintainCatalogAsync(
        WelviTor.Data.DatasetManifest[] metadata, CancellationToken token = default)
    {
        // Same sequence as PurgeExpiredDatasetsAsync but without Begin: it does not claim the
        // active slot, change the status or raise Changed, so it can run while another operation
        // is active. The manifest array is copied first, and a null array throws
        // ArgumentNullException from ToArray.
        var captured = metadata.ToArray();
        return Task.Run(async () =>
        {
            var retirement = await RetireOriginalSamplesForMaintenanceAsync(
                token, captured).ConfigureAwait(false);
            if (retirement.Items.Any(item =>
                item.Status == "retirement_failed"))
                return retirement;
            var purge = await Catalog.PurgeExpiredAsync(token).ConfigureAwait(false);
            return new WelviTor.Data.DatasetLifecycleResult(
                [.. retirement.Items, .. purge.Items]);
        }, token);
    }
    /// <summary>
    /// Makes sure every bundled sample the catalog knows of is protected. Known datasets are the
    /// given loaded list (or Catalog.List()) plus unloaded entries whose ids the original
    /// retirement policy names. With no bundled sample found the catalog is not called; otherwise
    /// any item not reported as "protected" becomes an InvalidDataException naming each one.
    /// </summary>
    async Task EnsureSamplesProtectedAsync(CancellationToken token,
        WelviTor.Data.DatasetManifest[]? loadedDatasets = null)
    {
        token.ThrowIfCancellationRequested();
        var loaded = loadedDatasets ?? Catalog.List();
        var known = loaded.Concat(Catalog.ListUnloaded(
            SamplePack.OriginalRetirementPolicy().Definitions
                .Select(x => x.DatasetId).ToArray(), token)
            .Select(item => item.Manifest));
        var sampleIds = known.Where(SamplePack.IsBundledSample)
            .Select(item => item.DatasetId).Distinct(StringComparer.Ordinal)
            .ToArray();
        if (sampleIds.Length == 0) return;
        var lifecycle = await Catalog.ProtectAsync(sampleIds, token).ConfigureAwait(false);
        if (lifecycle.Items.Any(item => item.Status != "protected"))
            throw new InvalidDataException("Original sample protection could not be verified: " + string.Join("; ", lifecycle.Items
                .Where(item => item.Status != "protected")
                .Select(item => item.DatasetId + " " + item.Status + ": " + item.Error)));
        token.ThrowIfCancellationRequested();
    }
    /// <summary>
    /// Turns catalog lifecycle progress into session status and OperationProgress. Reports arriving
    /// after this operation stopped being active, or after cancellation, are dropped, so a late
    /// report cannot overwrite the status of a later operation. The status reads like "Delete ·
    /// &lt;stage&gt; · 3 / 10 source partitions".
    /// </summary>
    private sealed class LifecycleOperationProgress(
        StudioSession owner, ActiveOperation operation, string action)
        : IProgress<WelviTor.Data.DatasetLifecycleProgress>
    {
        public void Report(WelviTor.Data.DatasetLifecycleProgress value)
        {
            lock (owner.gate)
            {
                if (!ReferenceEquals(owner.active, operation)
                    || operation.Cancellation.IsCancellationRequested) return;
                owner.operationProgress = new WorkerProgress(
                    value.Stage, value.Completed, value.Total, null);
                owner.status = $"{action} · {value.Stage} · {value.Completed:N0} / {value.Total:N0} source partitions";
            }
            // Raised outside the gate, and only when the report was applied.
            owner.NotifyChanged();
        }
    }
    /// <summary>
    /// Counts items per status in ordinal status order, with underscores shown as spaces. For items
    /// [retired, retired, retirement_failed] the text is "Retention cleanup: 2 retired, 1
    /// retirement failed." followed by the postponement note and the first failed item's error; no
    /// items gives "nothing to do".
    /// </summary>
    static string DescribeLifecycle(string operation, WelviTor.Data.DatasetLifecycleResult result)
    {
        var counts = result.Items.GroupBy(item => item.Status)
            .OrderBy(group => group.Key, StringComparer.Ordinal)
            .Select(group => group.Count() + " " + group.Key.Replace('_', ' '));
        string message = operation + ": "
            + (result.Items.Length == 0 ? "nothing to do" : string.Join(", ", counts)) + ".";
        var retirementFailure = result.Items.FirstOrDefault(
            item => item.Status == "retirement_failed");
        if (retirementFailure is not null)
            return message + " Catalog remains available; cleanup was postponed. " + retirementFailure.Error;
        return message;
    }
    /// <summary>
    /// Bundled samples are always reported as protected with a fixed reason, whatever the catalog
    /// returned.
    /// </summary>
    public async Task<WelviTor.Data.DatasetMetadataEditInfo> ReadMetadataEditInfoAsync(
        string datasetId, CancellationToken token = default)
    {
        var info = await Catalog.ReadMetadataEditInfoAsync(datasetId, token)
            .ConfigureAwait(false);
        if (!SamplePack.IsBundledSample(info.Manifest)) return info;
        return info with
        {
            IsProtected = true,
            ProtectionReason =
                "Bundled demonstration samples are protected. Import your own dataset to change its source metadata."
        };
    }
    /// <summary>
    /// The protection check runs inside the operation, so a protected dataset faults the task with
    /// InvalidOperationException and that message becomes the final status.
    /// </summary>
    public Task<WelviTor.Data.DatasetMetadataRevisionPreview> PreviewMetadataRevisionAsync(
        WelviTor.Data.DatasetMetadataEdit edit, CancellationToken token = default)
    {
        ActiveOperation operation;
        lock (gate)
            operation = Begin("Previewing dataset metadata correction…", token);
        NotifyChanged();
        return ExecuteAsync(operation, async ownedToken =>
        {
            var info = await ReadMetadataEditInfoAsync(edit.DatasetId, ownedToken)
                .ConfigureAwait(false);
            if (info.IsProtected)
                throw new InvalidOperationException(info.ProtectionReason);
            return await Catalog.PreviewMetadataRevisionAsync(edit, ownedToken)
                .ConfigureAwait(false);
        }, _ => "Metadata preview ready. Save revision to validate all data and keep the original intact.");
    }
    /// <summary>
    /// Same protection rule as the preview; the completion text depends on whether the catalog
    /// reports a change.
    /// </summary>
    public Task<WelviTor.Data.DatasetMetadataRevisionResult> ReviseMetadataAsync(
        WelviTor.Data.DatasetMetadataEdit edit, CancellationToken token = default)
    {
        ActiveOperation operation;
        lock (gate)
            operation = Begin("Validating and saving dataset metadata revision…", token);
        NotifyChanged();
        return ExecuteAsync(operation, async ownedToken =>
        {
            var info = await ReadMetadataEditInfoAsync(edit.DatasetId, ownedToken)
                .ConfigureAwait(false);
            if (info.IsProtected)
                throw new InvalidOperationException(info.ProtectionReason);
            return await Catalog.ReviseMetadataAsync(edit, ownedToken)
                .ConfigureAwait(false);
        }, result => result.Changed
            ? "Saved revised dataset " + result.Dataset.Metadata.DisplayName
              + ". Original data and saved runs are unchanged."
            : "Metadata is unchanged.");
    }
    public event Action<Research.SearchTrialProgress>? SearchTrialProgress;
    /// <summary>
    /// Forwards trial progress only while an operation is active and the current research operation
    /// is Optimize. The check runs under the gate, handlers run after it is released, and each
    /// handler is called on its own so one throwing subscriber does not stop the rest.
    /// </summary>
    void ReportSearchTrial(Research.SearchTrialProgress value)
    {
        lock (gate)
        {
            if (active is null || researchProgressOperation != WorkflowOperation.Optimize)
                return;
        }
        foreach (var handler in SearchTrialProgress?.GetInvocationList()
            ?? Array.Empty<Delegate>())
        {
            try { ((Action<Research.SearchTrialProgress>)handler)(value); }
            catch (Exception) { }
        }
    }
    public WorkerProgress? OperationProgress
    {
        get { lock (gate) return operationProgress; }
    }
    /// <summary>
    /// Applies worker or workspace progress while a research run is enabled and not cancelled. For
    /// Stage "Replaying events", Percent 42.5, Completed 1200 and Total 5000 in a backtest, status
    /// becomes "Running backtest… Replaying events 42.5% · 1,200 / 5,000 events" (counts use
    /// current-culture grouping, the percentage the invariant culture); other stages omit event
    /// counts, and a non-empty Detail is appended.
    /// </summary>
    private void ReportResearchProgress(WorkerProgress value)
    {
        lock (gate)
        {
            if (!researchProgressEnabled || active is null || active.Cancellation.IsCancellationRequested)
                return;
            operationProgress = value;
            string percentText = value.Percent is { } percent
                ? " " + percent.ToString("0.0", CultureInfo.InvariantCulture) + "%"
                : "";
            bool eventProgress = value.Stage is "Replaying events" or "Warming indicators";
            status = "Running " + researchProgressOperation.ToString().ToLowerInvariant() + "… "
                + value.Stage + percentText
                + (eventProgress
                    ? (value.Total is null
                        ? $" · {value.Completed:N0} events"
                        : $" · {value.Completed:N0} / {value.Total:N0} events")
                    : "")
                + (string.IsNullOrEmpty(value.Detail) ? "" : " · " + value.Detail);
        }
        NotifyChanged();
    }
    /// <summary>
    /// Same claim-snapshot-execute pattern; both history downloads share HistoryStatus for their
    /// completion text.
    /// </summary>
    public Task<HistoryDownloadResult> DownloadFmpAsync(
        FmpHistoryRequest request, string apiKey,
        CancellationToken cancellationToken = default)
    {
        FmpHistoryRequest snapshot;
        ActiveOperation operation;
        lock (gate)
        {
            EnsureIdle();
            snapshot = HistoryProtocol.Snapshot(request);
            operation = Begin("Downloading FMP history…", cancellationToken);
        }
        NotifyChanged();
        return ExecuteAsync(operation, async token =>
        {
            using var provider = new HistoryDownloadService(
                Options.WorkspaceRoot, downloadHandler, downloadTimeProvider);
            return await provider.DownloadFmpAsync(snapshot, apiKey, token)
                .ConfigureAwait(false);
        }, HistoryStatus);
    }
    public Task<HistoryDownloadResult> DownloadNewsAsync(
        NewsHistoryRequest request, string apiKey,
        CancellationToken cancellationToken = default)
    {
        NewsHistoryRequest snapshot;
        ActiveOperation operation;
        lock (gate)
        {
            EnsureIdle();
            snapshot = HistoryProtocol.Snapshot(request);
            operation = Begin("Downloading NewsAPI.ai history…", cancellationToken);
        }
        NotifyChanged();
        return ExecuteAsync(operation, async token =>
        {
            using var provider = new HistoryDownloadService(
                Options.WorkspaceRoot, downloadHandler, downloadTimeProvider);
            return await provider.DownloadNewsAsync(snapshot, apiKey, token)
                .ConfigureAwait(false);
        }, HistoryStatus);
    }
    /// <summary>
    /// No dataset means nothing was imported; otherwise the row count and the receipt's provider
    /// are reported.
    /// </summary>
    static string HistoryStatus(HistoryDownloadResult result)
        => result.Dataset is null
            ? "No matching records were returned. No dataset was imported."
            : "Downloaded " + result.Dataset.Events.Rows + " records from "
              + result.Receipt.Provider + ".";
    /// <summary>
    /// Deletes distinct run ids one by one on a pool thread. A false from DeleteRun counts neither
    /// as deleted nor as a failure, listed exceptions become per-id failures, and once cancellation
    /// is seen one note is added and the remaining ids are left alone. Example: ["a", "a", "b"]
    /// processes "a" once, then "b".
    /// </summary>
    public Task<DeleteRunsResult> DeleteRunsAsync(
        string[] runIds, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(runIds);
        string[] ids = runIds.Distinct(StringComparer.Ordinal).ToArray();
        ActiveOperation operation;
        lock (gate)
            operation = Begin("Deleting selected saved results…", cancellationToken);
        NotifyChanged();
        return ExecuteAsync(operation, token => Task.Run(() =>
        {
            int deleted = 0; var failures = new List<string>();
            foreach (string runId in ids)
            {
                if (token.IsCancellationRequested)
                {
                    failures.Add("Deletion cancelled. Unprocessed results were kept.");
                    break;
                }
                try
                {
                    if (workspace.DeleteRun(runId, token)) deleted++;
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException or OperationCanceledException)
                {
                    failures.Add(runId + ": " + error.Message);
                }
            }
            return new DeleteRunsResult(deleted, failures.ToArray());
        }), result => $"{result.Deleted:N0} saved result(s) deleted; {result.Failures.Length:N0} issue(s).");
    }
    /// <summary>
    /// Deletes one run; false from DeleteRun is reported as already removed. A token cancelled
    /// before the pool task starts ends as "Cancelled.".
    /// </summary>
    public Task<bool> DeleteRunAsync(string runId, CancellationToken cancellationToken = default)
    {
        ActiveOperation operation;
        lock (gate)
            operation = Begin("Deleting selected saved result…", cancellationToken);
        NotifyChanged();
        return ExecuteAsync(operation, token => Task.Run(() =>
            workspace.DeleteRun(runId, token), token),
            removed => removed ? "Saved result deleted." : "Saved result was already removed.");
    }
    public sealed record DeleteRunsResult(int Deleted, string[] Failures);
    /// <summary>
    /// Installs the sample pack and then retires the original samples in one operation. retirement
    /// is captured by both lambdas: the work sets it, and the status callback, which runs after the
    /// work returns, reads it to choose the closing sentence.
    /// </summary>
    public Task<SampleInstallResult> InstallEnhancedSamplesAsync(CancellationToken cancellationToken = default)
    {
        ActiveOperation operation;
        lock (gate) operation = Begin("Installing sample pack v2 · 365 synthetic sessions…", cancellationToken);
        NotifyChanged();
        WelviTor.Data.DatasetLifecycleResult? retirement = null;
        return ExecuteAsync(operation, async token =>
        {
            // Samples may be the only data available to the user. Installing
            // them keeps imported data and saved runs; a failed retirement
            // of the original samples is reported, not thrown.
            var installed = await SamplePack.InstallEnhancedAsync(
                Options.WorkspaceRoot, token).ConfigureAwait(false);
            retirement = await RetireOriginalSamplesForMaintenanceAsync(
                token, null).ConfigureAwait(false);
            return installed;
        }, result => "Sample pack " + result.Version + $" ready: 365 synthetic sessions, {result.Datasets.Length} datasets. Imported data and saved runs are retained. " + (retirement?.Items.FirstOrDefault(item => item.Status == "retirement_failed") is { } failed
            ? "Original-sample retirement was postponed: " + failed.Error
            : "The four obsolete 90-row sample identities are retired from the catalog."));
    }
    /// <summary>
    /// Uses the core path directly, so a retirement failure faults the task and becomes the final
    /// status instead of becoming a retirement_failed item.
    /// </summary>
    public Task<WelviTor.Data.DatasetRetirementResult> RetireOriginalSamplesAsync(CancellationToken cancellationToken = default)
    {
        ActiveOperation operation;
        lock (gate) operation = Begin("Retiring obsolete original sample entries…", cancellationToken);
        NotifyChanged();
        return ExecuteAsync(operation, RetireOriginalSamplesCoreAsync,
            result => result.Receipt.Retired.Length + " original sample entries retired; immutable data and saved-run references retained.");
    }
    /// <summary>
    /// Single-parameter overload that fits ExecuteAsync's Func&lt;CancellationToken,
    /// Task&lt;T&gt;&gt; as a method group.
    /// </summary>
    async Task<WelviTor.Data.DatasetRetirementResult> RetireOriginalSamplesCoreAsync(CancellationToken token)
        => await RetireOriginalSamplesCoreAsync(token, null).ConfigureAwait(false);
    /// <summary>
    /// Protection runs first; if it throws, retirement is not attempted.
    /// </summary>
    async Task<WelviTor.Data.DatasetRetirementResult> RetireOriginalSamplesCoreAsync(
        CancellationToken token, WelviTor.Data.DatasetManifest[]? loadedDatasets)
    {
        await EnsureSamplesProtectedAsync(token, loadedDatasets).ConfigureAwait(false);
        return await Catalog.RetireProtectedAsync(SamplePack.OriginalRetirementPolicy(), token).ConfigureAwait(false);
    }
    /// <summary>
    /// Maintenance form of retirement that turns the listed failure types into one
    /// "retirement_failed" item for "original-synthetic-v1", with type name and message cut to 8192
    /// characters; other exceptions, including cancellation, propagate. An "already_retired"
    /// outcome yields no items; otherwise each retired entry yields a "retired" item.
    /// </summary>
    async Task<WelviTor.Data.DatasetLifecycleResult> RetireOriginalSamplesForMaintenanceAsync(
        CancellationToken token,
        WelviTor.Data.DatasetManifest[]? loadedDatasets = null)
    {
        try
        {
            // A policy that names no identity has nothing to retire (the catalog refuses empty
            // policies); the samples are still protected.
            if (SamplePack.OriginalRetirementPolicy().Definitions.Length == 0)
            {
                await EnsureSamplesProtectedAsync(token, loadedDatasets).ConfigureAwait(false);
                return new([]);
            }
            var retirement = await RetireOriginalSamplesCoreAsync(token, loadedDatasets)
                .ConfigureAwait(false);
            return new([.. retirement.Status == "already_retired"
                ? Array.Empty<WelviTor.Data.DatasetLifecycleItem>()
                : retirement.Receipt.Retired
                    .Select(entry => new WelviTor.Data.DatasetLifecycleItem(
                        entry.Manifest.DatasetId, "retired", null))]);
        }
        catch (Exception error) when (
            error is IOException or InvalidDataException or UnauthorizedAccessException
            or ArgumentException or InvalidOperationException or System.Text.Json.JsonException
            or OverflowException)
        {
            string message = error.GetType().Name + ": " + error.Message;
            return new([new WelviTor.Data.DatasetLifecycleItem(
                "original-synthetic-v1", "retirement_failed",
                message.Length > 8192 ? message[..8192] : message)]);
        }
    }
    sealed class BundledWorkerCleanupException(string message) : Exception(message);
}
