/*
 * Turns Studio form input into typed, checked values and a durable run request. The text parsers
 * convert raw field text into decimals, UTC timestamps, candidate lists, pip sizes, increments or
 * time zones, or they throw with a message meant for the user. The Apply methods rebuild a
 * ReplayConfig through ToEngine and FromEngine and then fill per-instrument conventions, but only
 * for symbols that are already selected. They reject any override that disagrees with a value the
 * dataset metadata declares. Build checks the chosen datasets against the strategy's input
 * requirement, separates swept parameters from fixed ones, and snapshots the result into a
 * WorkspaceRequest whose fields become the returned StudioRunRequest.
 */
using System.Security.Cryptography;
using WelviTor.Data;
using WelviTor.Engine;
using WelviTor.Research;
using WelviTor.Strategies;
using WelviTor.StrategyHost;
using WelviTor.Workspace;

namespace WelviTor.Studio;

/// <summary>Validated conversion from structured Studio controls to the durable request.</summary>
public static class WorkflowForms
{
    /// <summary>
    /// Null, empty or whitespace text returns null, meaning unspecified. Any other text goes
    /// through ParseDecimal, so "0.01" gives 0.01m, while "0" or "-1" throws with the given field
    /// name at the start of the message.
    /// </summary>
    public static decimal? ParseInstrumentIncrement(string? text, string field)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var value = ParseDecimal(text);
        if (value <= 0m) throw new FormatException(field + " must be positive, or left blank when unspecified.");
        return value;
    }

    /// <summary>
    /// Every supplied key must be one of the configuration's selected symbols. Per instrument, a
    /// value declared by the dataset is kept and must equal any supplied value, and a missing
    /// declared value is filled from the supplied one. For example, a declared tick of 0.01 with a
    /// supplied 0.05 throws, while a null declared tick with a supplied 0.05 becomes 0.05.
    /// </summary>
    public static ReplayConfig ApplyInstrumentIncrements(
        ReplayConfig configuration,
        IReadOnlyDictionary<string, RunInstrumentConvention> supplied)
    {
        var copy = ReplayConfig.FromEngine(configuration.ToEngine());
        // Symbols are compared with string equality, which is ordinal, so "eurusd" does not match
        // "EURUSD" and throws here.
        if (supplied.Keys.Any(key => copy.Instruments.All(i => i.Symbol != key)))
            throw new ArgumentException("Instrument convention supplied for an unselected symbol.");
        return copy with
        {
            Instruments = copy.Instruments.Select(i =>
            {
                if (!supplied.TryGetValue(i.Symbol, out var increments)) return i;
                // For a nullable decimal, the pattern `is <= 0m` is false when the value is null.
                // So only increments that are present and not positive are rejected.
                if (increments.PriceTickSize is <= 0m || increments.QuantityStep is <= 0m)
                    throw new ArgumentException("Instrument increments must be positive.");
                // && binds tighter than ||, so a conflict in either the tick size or the quantity
                // step is enough to throw.
                if (i.PriceTickSize is decimal priceTick && increments.PriceTickSize is decimal suppliedTick && priceTick != suppliedTick
                    || i.QuantityStep is decimal quantityStep && increments.QuantityStep is decimal suppliedStep && quantityStep != suppliedStep)
                    throw new ArgumentException($"Instrument increments for '{i.Symbol}' conflict with declared dataset metadata.");
                return i with
                {
                    PriceTickSize = i.PriceTickSize ?? increments.PriceTickSize,
                    QuantityStep = i.QuantityStep ?? increments.QuantityStep
                };
            }).ToArray()
        };
    }

    /// <summary>
    /// Builds a ParameterSpace from the schema alone, with no settings and no domains, and returns
    /// whatever base parameters it derives.
    /// </summary>
    public static Dictionary<string, string> Defaults(StrategyParameter[] schema)
        => new ParameterSpace(schema, new Dictionary<string, string>(StringComparer.Ordinal), []).BaseParameters;

    /// <summary>
    /// Surrounding whitespace is trimmed before the exact decimal parse. A null reference throws
    /// ArgumentNullException rather than FormatException.
    /// </summary>
    public static decimal ParseDecimal(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return DataProtocol.ExactDecimal(text.Trim());
    }

    public static DateTimeOffset ParseUtc(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        text = text.Trim();
        // The check looks only at the text's suffix, so a valid timestamp with any other offset,
        // such as -05:00, is rejected before it is parsed.
        if (!text.EndsWith('Z') && !text.EndsWith("+00:00", StringComparison.Ordinal))
            throw new FormatException("Enter an explicit UTC timestamp ending in Z or +00:00, for example 2026-01-02T00:00:00Z.");
        return DataProtocol.Timestamp(text, new TimestampRule(TimestampMode.ExplicitOffset));
    }

    /// <summary>
    /// Empty text yields no candidates. CRLF is turned into LF before splitting, and lines are not
    /// trimmed, so "a\r\nb" gives ["a","b"]. A blank line, a trailing newline such as "a\n" or a
    /// lone \r throws.
    /// </summary>
    public static string[] ParseCandidates(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        if (text.Length == 0) return [];
        var candidates = text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
        if (candidates.Any(value => value.Length == 0 || value.Contains('\r')))
            throw new FormatException("Candidate lists require one nonempty value per line, without blank lines. Use advanced JSON for empty or multiline text candidates.");
        return candidates;
    }

    public static StudioRunRequest Build(
        WorkflowFormSettings settings,
        IEnumerable<DatasetManifest> datasets,
        StrategyParameter[] schema,
        CompiledStrategy validatedArtifact,
        string strategyType,
        IReadOnlyDictionary<string, ExecutionFeedMode>? executionModes = null)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(datasets);
        var selected = datasets.Select(DataProtocol.ValidateManifest).ToArray();
        // The returned identity is discarded, so this line matters only through any exception or
        // side effect of the call.
        _ = WorkspaceProtocol.DataIdentity(selected);
        var requirement = StrategyInputRequirements.ReadData(validatedArtifact, strategyType);
        // This first check uses the parameters and domains exactly as the form supplied them.
        StrategyDatasetContract.Validate(requirement, selected, settings.Parameters, settings.Domains);
        // executionModes may be null when the caller supplies no per-symbol feed modes.
        var instruments = WorkflowDatasetSelection.ResolveInstruments(selected, executionModes);
        var candidateFree = new ParameterSpace(schema, settings.Parameters, settings.Domains);
        var domains = candidateFree.Domains;
        var fixedParameters = candidateFree.BaseParameters;
        // The effective fixed value is the exposed domain default when a parameter is swept.
        // Its original concrete setting was validated above and remains recoverable from the
        // domain; validating the request defaults here would reject a valid candidate default.
        foreach (var domain in domains) fixedParameters.Remove(domain.Name);
        StrategyDatasetContract.Validate(requirement, selected, fixedParameters, domains);
        var configuration = new ReplayConfig(
            settings.Currency,
            settings.InitialCash,
            instruments,
            settings.CommissionPerFill,
            settings.MarginModel,
            settings.Liquidity,
            settings.FxMaximumAgeTicks)
        { MarketRules = settings.MarketRules };
        // The returned request is built from the snapshot's fields, not from settings, so anything
        // Snapshot normalizes is what the caller receives. The artifact and the strategy type are
        // not carried into StudioRunRequest.
        var request = WorkspaceProtocol.Snapshot(new WorkspaceRequest(
            settings.Operation,
            validatedArtifact,
            strategyType,
            fixedParameters,
            selected.Select(item => item.DatasetId).ToArray(),
            configuration,
            domains,
            settings.Search,
            settings.Folds,
            settings.Window,
            settings.ValidationShortlist,
            settings.TimeoutMilliseconds));
        return new StudioRunRequest(
            request.Operation,
            request.DatasetIds,
            request.Configuration,
            request.Parameters,
            request.Domains,
            request.Options,
            request.Folds,
            request.Window,
            request.ValidationShortlist,
            request.TimeoutMilliseconds);
    }

    /// <summary>
    /// Convert the optional text field to a validated pip size. Blank means
    /// leave metadata unspecified.
    /// </summary>
    public static decimal? ParsePipSize(string? text)
    {
        // A null reference throws ArgumentNullException even though the parameter is nullable.
        // Empty or whitespace text returns null.
        ArgumentNullException.ThrowIfNull(text);
        if (string.IsNullOrWhiteSpace(text)) return null;
        var value = ParseDecimal(text);
        if (value <= 0m) throw new FormatException("Pip size must be positive, or left blank when unspecified.");
        return value;
    }

    /// <summary>Apply normalized pip overrides to exactly the selected instruments.</summary>
    public static ReplayConfig ApplyPipSizes(
        ReplayConfig configuration,
        IReadOnlyDictionary<string, decimal?> pipSizes)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(pipSizes);
        var copy = ReplayConfig.FromEngine(configuration.ToEngine());
        var symbols = copy.Instruments
            .Select(item => item.Symbol)
            .ToHashSet(StringComparer.Ordinal);
        // Every override is checked before any instrument changes. A null value passes this check
        // and later means "leave unchanged".
        foreach (var (symbol, pipSize) in pipSizes)
            if (!symbols.Contains(symbol))
                throw new ArgumentException($"Pip size supplied for an unselected symbol '{symbol}'.");
            else if (pipSize is <= 0m)
                throw new ArgumentException($"Pip size for '{symbol}' must be positive.");

        var instruments = copy.Instruments.Select(item =>
        {
            // A null override leaves the instrument as it is, including any declared pip size.
            if (!pipSizes.TryGetValue(item.Symbol, out var pipSize) || pipSize is null) return item;
            // A matching override is accepted. For example, a declared 0.0001 with a supplied
            // 0.0001 passes, but a supplied 0.01 throws.
            if (item.PipSize is decimal declared && declared != pipSize)
                throw new ArgumentException($"Pip size for '{item.Symbol}' conflicts with its declared dataset metadata.");
            return item with { PipSize = pipSize };
        }).ToArray();
        // Revalidate the updated convention and unchanged account settings as one record.
        return ReplayConfig.FromEngine((copy with { Instruments = instruments }).ToEngine());
    }

    /// <summary>
    /// Convert the optional text field to a validated IANA zone. Blank leaves the execution
    /// contract unspecified rather than inventing a site-specific venue default.
    /// </summary>
    public static string? ParseExchangeTimeZone(string? text)
        => string.IsNullOrWhiteSpace(text) ? null : ExchangeTimeZones.Normalize(text);

    /// <summary>Apply normalized exchange-time overrides to exactly the selected symbols.</summary>
    public static ReplayConfig ApplyExchangeTimeZones(
        ReplayConfig configuration,
        IReadOnlyDictionary<string, string?> zones)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(zones);
        var copy = ReplayConfig.FromEngine(configuration.ToEngine());
        var symbols = copy.Instruments.Select(item => item.Symbol).ToHashSet(StringComparer.Ordinal);
        // Each zone is normalized before any symbol check, so an unrecognized zone can throw from
        // Normalize before an unselected symbol is reported. Keys are re-indexed with ordinal
        // comparison to match the symbol set.
        var normalized = zones.ToDictionary(
            pair => pair.Key,
            pair => pair.Value is null ? null : ExchangeTimeZones.Normalize(pair.Value),
            StringComparer.Ordinal);
        foreach (var key in normalized.Keys)
            if (!symbols.Contains(key))
                throw new ArgumentException($"Exchange time zone supplied for an unselected symbol '{key}'.");
        return copy with
        {
            Instruments = copy.Instruments.Select(item =>
            {
                if (!normalized.TryGetValue(item.Symbol, out var zone) || zone is null) return item;
                var declared = item.ExchangeTimeZoneId;
                // The declared zone is compared with the normalized override, so an override equal
                // to the declared value only after normalization still passes.
                if (declared is not null && declared != zone)
                    throw new ArgumentException($"Exchange time zone for '{item.Symbol}' conflicts with its declared dataset metadata.");
                return item with { ExchangeTimeZoneId = zone };
            }).ToArray()
        };
    }

}
