/*
 * Loads, checks and serves per-symbol JPX tick-size periods for Tokyo cash equities. Read rejects
 * a reference file unless its header, its symbols and every dated period match the audit hashes
 * listed in its sources. Both the constructor and Import go through Read: the constructor fills a
 * symbol map from the workspace copy, and Import writes a checked copy into a workspace. Resolve
 * returns a tick table only when the instrument and all its selected datasets fit the JPY,
 * cash-equity, raw-price, Tokyo-zone case.
 */
using System.ComponentModel;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;
using WelviTor.Data;
using WelviTor.Engine;
using WelviTor.Providers;
using WelviTor.Research;
using WelviTor.StrategyHost;
using WelviTor.Strategies;
using WelviTor.Workspace;

namespace WelviTor.Studio;

/// <summary>
/// Read inspects Sources as raw JSON by property name; MissingWeekdays is carried through
/// unchecked.
/// </summary>
public sealed record JpxReferenceFile(
    int SchemaVersion,
    string Origin,
    string RuleSource,
    JpxReferenceInstrument[] Instruments,
    JsonElement[]? Sources = null,
    string[]? MissingWeekdays = null);

/// <summary>
/// Immutable local JPX tick-table overlay. Values are evidence associated with the audited JPX
/// source hashes, not general rules or broker-discovered market constants.
/// </summary>
public sealed class JpxInstrumentReferences
{
    public const string FileName = "jpx-tick-references.json";
    /// <summary>
    /// Keys are exact symbol text; the map stays empty without a workspace file, so Resolve then
    /// returns null unless the instrument embeds its own periods.
    /// </summary>
    private readonly Dictionary<string, JpxTickPeriod[]> instruments = new(StringComparer.Ordinal);

    public JpxInstrumentReferences(string workspace)
    {
        string path = Path.Combine(workspace, FileName);
        if (File.Exists(path))
            foreach (var row in Read(path).Instruments) instruments.Add(row.Symbol, row.Periods);
    }

    /// <summary>Read one explicit checked JPX reference/overlay file without consulting an ambient user setting.</summary>
    public static JpxReferenceFile Read(string path)
    {
        // The size cap is enforced before the whole text is loaded.
        if (new FileInfo(path).Length > 16 * 1024 * 1024) throw new InvalidDataException("JPX reference file exceeds 16 MiB.");
        var document = JsonSerializer.Deserialize<JpxReferenceFile>(File.ReadAllText(path),
            Protocol.JsonOptions) ?? throw new InvalidDataException("Missing JPX references.");
        bool valid = document.SchemaVersion == 1
            && document.Origin == "JPX FLEX BP"
            && document.RuleSource == "https://www.jpx.co.jp/english/equities/trading/domestic/07.html"
            && document.Instruments is { Length: >= 1 and <= 5_000 };
        // The null check runs first so the symbol projection never meets a null row; a distinct
        // count below the length means a repeated symbol.
        if (!valid || document.Instruments!.Any(x => x is null)
            || document.Instruments.Select(x => x.Symbol).Distinct(StringComparer.Ordinal).Count() != document.Instruments.Length)
            throw new InvalidDataException("Unsupported or duplicate JPX reference definitions.");
        // Maps each audit date to the one combined hash that periods starting on that date must
        // carry.
        var hashes = new Dictionary<DateOnly, string>();
        if (document.Sources is null || document.Sources.Length == 0)
            throw new InvalidDataException("Daily BP and issue-information audit evidence is required.");
        foreach (var row in document.Sources)
        {
            DateOnly date = DateOnly.ParseExact(row.GetProperty("date").GetString()!,
                "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            string hash = row.GetProperty("sha256").GetString()!;
            string issue = row.GetProperty("issueSha256").GetString()!;
            if (!IsSha256(hash) || !IsSha256(issue)
                || !row.GetProperty("wholeFileCrcChecked").GetBoolean()
                || !row.GetProperty("issueWholeFileCrcChecked").GetBoolean())
                throw new InvalidDataException("Daily JPX reference integrity checks did not pass.");
            // The hex strings are hashed exactly as written, so the same source given in
            // upper-case hex yields a different combined value.
            string combined = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(
                Encoding.ASCII.GetBytes(hash + "\n" + issue)));
            // A second source row for an already seen date is rejected rather than overwriting the
            // first.
            if (!hashes.TryAdd(date, combined))
                throw new InvalidDataException("Duplicate JPX reference audit date.");
        }
        foreach (var instrument in document.Instruments!)
        {
            // Only four-character ASCII letter-or-digit symbols with security type "01", trading
            // unit 100 and at least one period pass.
            if (instrument.SecurityType != "01" || instrument.TradingUnit != 100m
                || instrument.Symbol is null || instrument.Symbol.Length != 4
                || instrument.Symbol.Any(c => !char.IsAsciiLetterOrDigit(c))
                || instrument.Periods is null || instrument.Periods.Length == 0)
                throw new InvalidDataException("JPX references require ordinary-share symbols and dated evidence.");
            JpxTickSchedules.Validate(instrument.Periods);
            foreach (var period in instrument.Periods)
            {
                // Each period must cover exactly one day and carry the combined hash of its start
                // date; a period whose date has no source row fails.
                if (period.ThroughExclusive != period.From.AddDays(1)
                    || !hashes.TryGetValue(period.From, out var expected) || expected != period.EvidenceSha256)
                    throw new InvalidDataException("JPX table period is not bound to its checked BP and issue-information source hashes.");
            }
        }
        return document;
    }

    public static void Import(string path, string workspace)
    {
        var document = Read(path);
        string destination = Path.Combine(workspace, FileName);
        Directory.CreateDirectory(workspace);
        // Writing a uniquely named temporary file and then moving it over the destination leaves
        // any existing reference file intact if the write fails.
        string tmp = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(tmp, JsonSerializer.Serialize(document, Protocol.JsonOptions));
            // After a successful move the temporary file is gone; otherwise the finally block
            // deletes the leftover.
            File.Move(tmp, destination, true);
        }
        finally { if (File.Exists(tmp)) File.Delete(tmp); }
    }

    public JpxTickPeriod[]? Resolve(InstrumentConfig instrument, IEnumerable<DatasetManifest> selected,
        bool rawConfirmed = false)
    {
        var selection = selected.Where(x => x.Metadata.Instrument.Symbol == instrument.Symbol).ToArray();
        // Any failed precondition returns null, meaning no tick table applies. Unspecified prices
        // count as raw only when the caller confirms them. Every selected dataset for the symbol must meet the
        // rule, and an empty selection also yields null.
        if (instrument.Currency != "JPY" || instrument.Accounting != InstrumentAccounting.CashEquity
            || instrument.ContractMultiplier != 1m
            || selection.Length == 0 || selection.Any(x => x.Metadata.PriceBasis != PriceBasis.Raw
                && (!rawConfirmed || x.Metadata.PriceBasis != PriceBasis.Unspecified))
            || InstrumentObservationEstimates.ExchangeZone(selection) != "Asia/Tokyo") return null;
        // Periods embedded in the instrument config take precedence over the workspace overlay and
        // are validated on each call.
        if (instrument.JpxTickPeriods is { Length: > 0 } embedded) return JpxTickSchedules.Validate(embedded);
        // ToArray gives the caller a new array, so edits to it never reach the stored overlay.
        return instruments.TryGetValue(instrument.Symbol, out var resolved) ? resolved.ToArray() : null;
    }

    /// <summary>
    /// Accepts exactly 64 hex digits in either case; null or any other length gives false.
    /// </summary>
    internal static bool IsSha256(string? value) => value is { Length: 64 } && value.All(char.IsAsciiHexDigit);
}

/// <summary>Immutable metadata and exact original source text for one file-backed TOYRBFX example.</summary>
public sealed record OriginalStrategySample(
    string Id,
    string Name,
    string Description,
    string LogicalName,
    string StrategyType,
    string SourceText);
