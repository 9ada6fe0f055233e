/*
 * Keeps validated custom strategies as JSON snapshot files in a workspace's strategy-library
 * folder and lists them alongside built-in samples and starter templates. Registration takes a
 * studio session's validated artifact, checks that it still matches the current source, derives a
 * content-based id from hashes and metadata, and writes the record through a temporary file. Every
 * stored record is re-verified on each read: schema, recomputed id, an assembly located under the
 * workspace's compiled folder, and assembly and source files that hash to the recorded values.
 * Paths are rejected if any existing ancestor is a reparse point.
 */
using System.Text;
using System.Text.Json;
using WelviTor.Execution;
using WelviTor.StrategyHost;
using WelviTor.Studio;

namespace WelviTor.Desktop;

public sealed class StrategyLibraryStore
{
    /// <summary>
    /// Library folder; each saved entry is a file named by its id plus ".json" directly inside it.
    /// </summary>
    private readonly string _root;
    /// <summary>
    /// Verify requires every stored assembly path to lie below this folder.
    /// </summary>
    private readonly string _compiled;
    /// <summary>
    /// Copies the shared protocol options and adds indentation; it is used both to write and to
    /// read saved records.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(Protocol.JsonOptions) { WriteIndented = true };

    /// <summary>
    /// Sample source with a trailing newline appended; Sample hashes this exact text, so any edit
    /// changes the sample's SourceSha256.
    /// </summary>
    private const string BuyAndHold = """
using WelviTor.Engine;
using WelviTor.Strategies;
namespace StudioExamples;
public sealed class BuyAndHold : Robot
{
    [Parameter("Quantity", Group = "Trading", DefaultValue = 1,
        MinValue = 1, MaxValue = 1000000, Step = 1)]
    public int Quantity { get; set; }

    [Parameter("Symbol", Key = "Symbol", Group = "Trading", DefaultValue = "DEMO")]
    public string SymbolName { get; set; } = "DEMO";

    // Keep Symbol metadata bound to this configured instrument in every callback.
    protected override string? SymbolNameOverride => SymbolName;

    public override void OnStart(ReplayContext context)
    {
        SubmitMarketOrder(Buy, SymbolName, Quantity);
    }
    // The ending portfolio retains the position; stopping does not liquidate it.
}
""" + "\n";

    /// <summary>
    /// Read-only sample source, hashed by Sample in the same way as BuyAndHold.
    /// </summary>
    private const string EventObserver = """
using System;
using WelviTor.Engine;
using WelviTor.Strategies;
namespace StudioExamples;
public sealed class EventObserver : Robot
{
    private long observedEvents;

    [Parameter("Symbol", Key = "Symbol", Group = "Data", DefaultValue = "DEMO")]
    public string SymbolName { get; set; } = "DEMO";

    // Keep Symbol metadata bound to this configured instrument in every callback.
    protected override string? SymbolNameOverride => SymbolName;

    public override void OnStart(ReplayContext context) { observedEvents = 0; }

    // OnEvent is intentional here: count every matching observation, including
    // information, FX and corporate actions. Use the typed observer for named hooks.
    public override void OnEvent(ReplayContext context, MarketEvent observation)
    {
        if (string.Equals(observation.Symbol, SymbolName, StringComparison.Ordinal))
            observedEvents++;
        // Add research logic here. This template deliberately submits no orders.
    }
}
""" + "\n";

    public StrategyLibraryStore(string workspace)
    {
        // A relative workspace would make both derived folders depend on the process's current
        // directory.
        if (!Path.IsPathFullyQualified(workspace)) throw new ArgumentException("The workspace must be absolute.", nameof(workspace));
        _root = Path.Combine(Path.GetFullPath(workspace), "strategy-library");
        _compiled = Path.Combine(Path.GetFullPath(workspace), "compiled");
    }

    public string DirectoryPath => _root;

    /// <summary>
    /// Saves the session's validated snapshot; the display name defaults to the logical file name
    /// without its extension, e.g. "Momentum.cs" gives "Momentum".
    /// </summary>
    public StrategyLibraryEntry RegisterValidated(StudioSession session, string? displayName = null, string? description = null)
    {
        var artifact = session.ValidatedArtifact ?? throw new InvalidOperationException("Explicitly validate the current source first.");
        // Captured once so that the later change check compares the session against these exact
        // values.
        var source = session.SourceText; var type = session.StrategyType; var file = session.LogicalName;
        // Rejects a validation made for different text or a different file name, e.g. when the
        // source was edited after validating.
        if (artifact.SourceSha256 != Hash(source) || artifact.LogicalName != file) throw new InvalidOperationException("Validation does not match the current source identity.");
        displayName = (displayName ?? Path.GetFileNameWithoutExtension(file)).Trim(); description = (description ?? "").Trim();
        ValidateMetadata(displayName, description);
        // The id covers the code and the metadata, so changing only the description produces a new
        // id and a new file, and the older file remains as a previous version.
        var id = MetadataIdentity(artifact.SourceSha256, file, type, artifact.AssemblySha256, displayName, description);
        var saved = new Saved(2, id, file, type, source, artifact.SourceSha256, artifact, DateTimeOffset.UtcNow) { DisplayName = displayName, Description = description };
        // Checks the new record against the compiled files on disk before anything is written.
        Verify(saved, id);
        // The artifact is compared by reference; any session change during the steps above aborts
        // the write.
        if (session.ValidatedArtifact != artifact || session.SourceText != source || session.StrategyType != type) throw new InvalidOperationException("The source changed during registration.");
        // Checked before and after creating the folder, so a link is caught whether it already
        // existed or appeared during creation.
        SafePath(_root); Directory.CreateDirectory(_root); SafePath(_root);
        var path = Path.Combine(_root, id + ".json"); SafePath(path);
        // The same id may be rewritten only if the stored record also verifies and holds the same
        // source, type and assembly hash.
        if (File.Exists(path))
        {
            var existing = Read(path); Verify(existing, id);
            if (existing.SourceText != source || existing.StrategyType != type || existing.Artifact.AssemblySha256 != artifact.AssemblySha256)
                throw new InvalidDataException("An existing library identity does not match this snapshot.");
        }
        // The temporary name does not end in ".json", so List never picks it up; the move replaces
        // the target, and finally removes the temporary file if the write or the move failed.
        var temporary = Path.Combine(_root, ".pending-" + Guid.NewGuid().ToString("N"));
        try { File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(saved, Json)); File.Move(temporary, path, true); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
        return Entry(saved);
    }
    /// <summary>
    /// Built-ins come first, then every top-level JSON file that verifies; files that fail are
    /// counted in the returned corrupted total instead of stopping the listing.
    /// </summary>
    public StrategyLibraryListing List(string search = "", bool includePreviousVersions = false)
    {
        var items = OriginalSamples().Concat(StarterTemplates()).ToList(); var corrupted = 0; SafePath(_root);
        if (Directory.Exists(_root)) foreach (var path in Directory.EnumerateFiles(_root, "*.json", SearchOption.TopDirectoryOnly))
        { try { var saved = Read(path); Verify(saved, Path.GetFileNameWithoutExtension(path)); items.Add(Entry(saved)); } catch (Exception exception) when (exception is InvalidDataException or IOException or UnauthorizedAccessException or ArgumentException or JsonException or InvalidOperationException) { corrupted++; } }
        // Without previous versions, entries are grouped by trimmed name ignoring case, and the
        // newest ValidatedUtc wins, ties going to the ordinal-smallest id; a custom entry named
        // like a sample competes in that sample's group.
        IEnumerable<StrategyLibraryEntry> visible = includePreviousVersions
            ? items
            : items.GroupBy(x => x.Name.Trim(), StringComparer.OrdinalIgnoreCase)
                .Select(group => group.OrderByDescending(x => x.ValidatedUtc).ThenBy(x => x.Id, StringComparer.Ordinal).First());
        var query = search.Trim();
        // A blank query keeps everything; otherwise a case-insensitive substring match runs over
        // the name, type, kind and description joined by spaces.
        var filtered = visible.Where(entry => query.Length == 0
            || (entry.Name + " " + entry.StrategyType + " " + entry.Kind + " " + entry.Description).Contains(query, StringComparison.OrdinalIgnoreCase));
        // Final order is original samples, then starter templates, then custom entries, each
        // sorted by name ignoring case.
        return new(filtered.OrderBy(entry => entry.Kind == "Original sample" ? 0
            : entry.Kind == "Starter template" ? 1 : 2).ThenBy(entry => entry.Name, StringComparer.OrdinalIgnoreCase).ToArray(), corrupted);
    }

    /// <summary>
    /// Shows the newest matching custom entry's display name for the source being executed, and
    /// falls back to the logical file name without its extension.
    /// </summary>
    public static string ExecutionName(ExecutionStrategySource source, IEnumerable<StrategyLibraryEntry> entries) =>
        entries.Where(x => x.Kind == "Validated custom" && x.SourceSha256 == source.Artifact.SourceSha256
            && x.LogicalName == source.LogicalName && x.StrategyType == source.StrategyType)
        .OrderByDescending(x => x.ValidatedUtc).ThenBy(x => x.Id, StringComparer.Ordinal).FirstOrDefault()?.Name
        ?? Path.GetFileNameWithoutExtension(source.LogicalName);

    public StrategyLibraryEntry ReadVerified(string id)
    {
        // Built-in ids are resolved first; SingleOrDefault would throw if two built-ins shared an
        // id.
        var sample = OriginalSamples().Concat(StarterTemplates()).SingleOrDefault(item => item.Id == id);
        if (sample is not null) return sample;
        // A 64-character hex id holds no path separators or dots, so joining it to the library
        // folder cannot leave that folder.
        if (id.Length != 64 || id.Any(c => !char.IsAsciiHexDigit(c))) throw new ArgumentException("Invalid library identity.", nameof(id));
        var saved = Read(Path.Combine(_root, id + ".json")); Verify(saved, id); return Entry(saved);
    }
    /// <summary>
    /// Its id contains non-hex letters, so it can never equal a saved entry's 64-character hex id.
    /// </summary>
    public static IReadOnlyList<StrategyLibraryEntry> StarterTemplates()
    {
        const string source = """
using System;
using WelviTor.Engine;
using WelviTor.Strategies;

namespace StudioExamples;

public sealed class TypedCallbackObserver : Robot
{
    public long BarsOpened { get; private set; }
    public long BarsClosed { get; private set; }
    public long TicksSeen { get; private set; }
    public long TradesSeen { get; private set; }
    public long QuotesSeen { get; private set; }

    [Parameter("Symbol", Key = "Symbol", Group = "Data", DefaultValue = "DEMO")]
    public string SymbolName { get; set; } = "DEMO";

    // Keep Symbol metadata bound to this configured instrument in every callback.
    protected override string? SymbolNameOverride => SymbolName;

    public override void OnStart(ReplayContext context)
    {
        BarsOpened = BarsClosed = TicksSeen = TradesSeen = QuotesSeen = 0;
    }

    public override void OnBarOpened(ReplayContext context, BarOpen bar)
    {
        if (Matches(bar)) BarsOpened++;
        // bar.Open is known; the final high, low, close and volume are not.
    }

    public override void OnBarClosed(ReplayContext context, BarClose bar)
    {
        if (Matches(bar)) BarsClosed++;
        // bar.Open, High, Low, Close and Volume now describe a completed bar.
    }

    public override void OnTick(ReplayContext context, MarketEvent tick)
    {
        if (!Matches(tick)) return;
        TicksSeen++;
        // Keep the default Trade/Quote dispatch when also overriding OnTick.
        base.OnTick(context, tick);
    }

    public override void OnTrade(ReplayContext context, Trade trade)
    {
        if (Matches(trade)) TradesSeen++;
        // trade.Price is a last-trade observation, not a bid or ask.
    }

    public override void OnQuote(ReplayContext context, Quote quote)
    {
        if (Matches(quote)) QuotesSeen++;
        // quote.Bid and quote.Ask remain distinct; this template sends no orders.
    }

    private bool Matches(MarketEvent observation) =>
        string.Equals(observation.Symbol, SymbolName, StringComparison.Ordinal);
}
""" + "\n";
        return [new StrategyLibraryEntry("template-typed-callback-observer", "Typed callback observer", "Starter template", "Beginner template: observe bar-open, completed-bar, trade and quote callbacks for one symbol. Counts events without placing orders; validate after opening.", "TypedCallbackObserver.cs", "StudioExamples.TypedCallbackObserver", source, Hash(source))];
    }

    /// <summary>
    /// Three inline samples plus every item from OriginalStrategySamples; each is labelled
    /// "Original sample" and hashed from its source.
    /// </summary>
    public static IReadOnlyList<StrategyLibraryEntry> OriginalSamples()
    {
        var samples = new List<StrategyLibraryEntry>
        { Sample("sample-round-trip", "Round trip", "Original demonstration: submit an entry, then an exit on the next eligible observation.", "DemoRoundTrip.cs", "StudioExamples.RoundTrip", SamplePack.StrategySource),
          Sample("sample-buy-hold", "Buy and hold", "Original example: submit one market entry at start; the position remains open until the run ends.", "BuyAndHold.cs", "StudioExamples.BuyAndHold", BuyAndHold),
          Sample("sample-observer", "Market event observer", "Original read-only template: count matching market events without submitting orders.", "EventObserver.cs", "StudioExamples.EventObserver", EventObserver) };
        samples.AddRange(OriginalStrategySamples.All().Select(item => Sample(item.Id, item.Name, item.Description, item.LogicalName, item.StrategyType, item.SourceText)));
        return [.. samples];
    }

    /// <summary>
    /// Hashes the source with the same UTF-8 rules as saved records, so built-in and custom hashes
    /// are comparable.
    /// </summary>
    private static StrategyLibraryEntry Sample(string id, string name, string description, string file, string type, string source) =>
        new(id, name, "Original sample", description, file, type, source, Hash(source));

    /// <summary>
    /// On-disk record; version 2 includes DisplayName and Description in the id, while version 1
    /// records use the plain Identity hash.
    /// </summary>
    private sealed record Saved(
        int SchemaVersion, string Id, string LogicalName, string StrategyType, string SourceText,
        string SourceSha256, CompiledStrategy Artifact, DateTimeOffset ValidatedUtc)
    { public string? DisplayName { get; init; } public string? Description { get; init; } }

    /// <summary>
    /// Throws InvalidDataException on the first failing check; List counts such failures as
    /// corrupted.
    /// </summary>
    private void Verify(Saved saved, string expectedId)
    {
        // LogicalName must be a bare ".cs" file name, the source hash must match the text and the
        // artifact, and the id must be recomputed to the expected value using the formula for the
        // record's version.
        if (saved.SchemaVersion is not (1 or 2) || string.IsNullOrWhiteSpace(saved.StrategyType) || string.IsNullOrWhiteSpace(saved.LogicalName)
            || saved.SourceText is null || saved.Artifact is null || saved.Id != expectedId
            || saved.SourceSha256 != Hash(saved.SourceText) || saved.Artifact.SourceSha256 != saved.SourceSha256
            || saved.LogicalName != saved.Artifact.LogicalName || Path.GetFileName(saved.LogicalName) != saved.LogicalName
            || !saved.LogicalName.EndsWith(".cs", StringComparison.Ordinal)
            || saved.Id != (saved.SchemaVersion == 1
                ? Identity(saved.SourceSha256, saved.LogicalName, saved.StrategyType, saved.Artifact.AssemblySha256)
                : MetadataIdentity(saved.SourceSha256, saved.LogicalName, saved.StrategyType, saved.Artifact.AssemblySha256, saved.DisplayName ?? "", saved.Description ?? "")))
            throw new InvalidDataException("Library source identity verification failed.");
        // Metadata limits apply only to version 2, since version 1 records carry no metadata.
        if (saved.SchemaVersion >= 2) ValidateMetadata(saved.DisplayName ?? "", saved.Description ?? "");
        var assembly = Path.GetFullPath(saved.Artifact.AssemblyPath);
        // The assembly must be named Strategy.dll at some depth below the compiled folder; the
        // prefix comparison ignores case only on Windows.
        if (!assembly.StartsWith(_compiled + Path.DirectorySeparatorChar, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)
            || Path.GetFileName(assembly) != "Strategy.dll")
            throw new InvalidDataException("Library assembly is outside this workspace's compilation directory.");
        SafePath(assembly);
        if (!File.Exists(assembly) || Protocol.HashFile(assembly) != saved.Artifact.AssemblySha256)
            throw new InvalidDataException("Library compiled assembly identity verification failed.");
        // The compiled source is expected next to the assembly; because LogicalName was already
        // checked to be a bare file name, the combined path stays in that folder.
        var compiledSource = Path.Combine(Path.GetDirectoryName(assembly)!, saved.LogicalName);
        SafePath(compiledSource);
        if (!File.Exists(compiledSource) || Protocol.HashFile(compiledSource) != saved.SourceSha256)
            throw new InvalidDataException("Library compiler source identity verification failed.");
    }
    /// <summary>
    /// Walks from the full path up to the root; missing parts are skipped, and any existing file or
    /// folder with the reparse-point attribute is rejected.
    /// </summary>
    private static void SafePath(string path)
    {
        for (var item = Path.GetFullPath(path); !string.IsNullOrEmpty(item); item = Path.GetDirectoryName(item))
            if ((File.Exists(item) || Directory.Exists(item)) && (File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("Library paths must not traverse links.");
    }
    /// <summary>
    /// Files over 2 MiB (2 × 1024 × 1024 bytes) are refused before reading, and a JSON null is
    /// reported as a missing entry.
    /// </summary>
    private Saved Read(string path) { SafePath(path); if (new FileInfo(path).Length > 2097152L) throw new InvalidDataException("Library entry exceeds the size limit."); return JsonSerializer.Deserialize<Saved>(File.ReadAllBytes(path), Json) ?? throw new InvalidDataException("Missing library entry."); }
    /// <summary>
    /// UTF-8 without a BOM and with invalid-data errors turned on, so text containing a lone
    /// surrogate throws instead of hashing.
    /// </summary>
    private static string Hash(string source) => Protocol.HashBytes(new UTF8Encoding(false, true).GetBytes(source));
    /// <summary>
    /// Version 1 identity: the four values joined by newlines, then hashed.
    /// </summary>
    private static string Identity(string hash, string name, string type, string assembly) => Hash(hash + "\n" + name + "\n" + type + "\n" + assembly);
    /// <summary>
    /// Version 2 identity: a JSON array of the version 1 identity, the name and the description,
    /// then hashed; JSON quoting keeps a newline inside the name from merging with the description.
    /// </summary>
    private static string MetadataIdentity(string hash, string name, string type, string assembly, string displayName, string description)
        => Hash(JsonSerializer.Serialize(new[] { Identity(hash, name, type, assembly), displayName, description }));
    private static void ValidateMetadata(string name, string description)
    {
        // Names must be 1 to 100 characters with no control characters; descriptions may have up
        // to 2,000 characters and may contain only newline, carriage return and tab among control
        // characters.
        if (string.IsNullOrWhiteSpace(name) || name.Length > 100 || name.Any(char.IsControl)
            || description.Length > 2000 || description.Any(c => char.IsControl(c) && c is not ('\n' or '\r' or '\t')))
            throw new ArgumentException("Use a strategy name of 1–100 characters and a description of at most 2,000 characters.");
    }
    /// <summary>
    /// Missing metadata falls back to the file name without its extension and a placeholder
    /// description; ValidatedUtc is carried over so that List and ExecutionName can pick the newest
    /// entry.
    /// </summary>
    private static StrategyLibraryEntry Entry(Saved saved) => new(
        saved.Id, saved.DisplayName ?? Path.GetFileNameWithoutExtension(saved.LogicalName),
        "Validated custom", string.IsNullOrWhiteSpace(saved.Description) ? "No description provided." : saved.Description,
        saved.LogicalName, saved.StrategyType, saved.SourceText, saved.SourceSha256) { ValidatedUtc = saved.ValidatedUtc };
}
