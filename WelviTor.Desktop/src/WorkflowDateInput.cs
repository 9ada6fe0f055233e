namespace WelviTor.Desktop;

using WelviTor.Data;
using WelviTor.Research;
using System.Text.RegularExpressions;

/// <summary>Parses canonical UTC catalog dates or editable local exchange dates for a selected market time zone.</summary>
public static class WorkflowDateInput
{
    /// <summary>Parses either canonical UTC catalog bounds or exchange-local analysis bounds.</summary>
    /// <param name="text">A catalog year or month such as 2024 or 2024-01, or a managed local date.</param>
    /// <param name="zoneId">The managed exchange or UTC time zone.</param>
    /// <param name="end"><see langword="true"/> for an exclusive analysis upper bound.</param>
    /// <returns>The UTC instant, or <see langword="null"/> for an empty boundary.</returns>
    public static DateTimeOffset? Parse(string text, string zoneId, bool end)
    {
        text = text.Trim();
        // A blank or whitespace-only boundary means "unbounded" and is filled from coverage by
        // Resolve.
        if (text.Length == 0)
        {
            return null;
        }
        // Only a bare four-digit year or a year with a two-digit month takes the catalog path;
        // anything else is parsed as a local exchange date.
        if (Regex.IsMatch(text, @"^\d{4}(?:-\d{2})?$", RegexOptions.CultureInvariant))
        {
            var month = CatalogDateInput.Parse(text, zoneId, end);
            // Catalog bounds come back inclusive, so one tick is added to an upper bound to make
            // it exclusive and match the half-open window.
            return end ? month.Value.AddTicks(1) : month.Value;
        }
        return ResearchDateInput.Parse(text, zoneId, end);
    }

    /// <summary>Resolves entered date boundaries to a UTC analysis window, filling blank boundaries from the selected market coverage.</summary>
    /// <param name="from">The earliest local or canonical date; blank uses the selected market coverage.</param>
    /// <param name="to">The latest local or canonical date; blank uses the selected market coverage.</param>
    /// <param name="zoneId">The managed exchange or UTC time zone.</param>
    /// <param name="datasets">Dataset manifests used to resolve blank boundaries.</param>
    /// <returns>A half-open window, or <see langword="null"/> when both boundaries are blank.</returns>
    public static TimeWindow? Resolve(string from, string to, string zoneId, IEnumerable<DatasetManifest> datasets)
    {
        var lower = Parse(from, zoneId, false);
        var upper = Parse(to, zoneId, true);
        if (lower is null && upper is null)
        {
            return null;
        }
        // Only trade, quote and bar datasets describe market coverage; other kinds are ignored
        // when filling blank bounds.
        var market = datasets
            .Where(x => x.Metadata.Kind is DataKind.Trade or DataKind.Quote or DataKind.Bar)
            .ToArray();
        // Coverage is consulted only when one boundary is blank; two entered bounds need no market
        // data.
        if ((lower is null || upper is null) && market.Length == 0)
        {
            throw new InvalidOperationException("Choose market data to determine the blank date boundary.");
        }
        // A blank start takes the earliest first event across the market datasets, so the window
        // covers all of them.
        lower ??= market.Min(x => x.Events.FirstUtc);
        // A coverage end of DateTimeOffset.MaxValue cannot take one more tick without overflowing,
        // so the user is asked for an explicit Date To instead.
        upper = upper is null
            ? market.Max(x => x.Events.LastUtc) == DateTimeOffset.MaxValue
                ? throw new FormatException("Enter a Date To within the supported range.")
                : market.Max(x => x.Events.LastUtc).AddTicks(1)
            : upper;
        // The window must be non-empty; equal bounds are rejected just like reversed ones.
        return lower >= upper
            ? throw new FormatException("Date To must be after Date From. A date without a time includes that whole day.")
            : new TimeWindow(lower.Value, upper.Value);
    }
}

/// <summary>Identifies a built-in workflow profile and its suitability requirements.</summary>
/// <param name="Name">The workflow business name.</param>
/// <param name="Description">The business outcome and data intent of the workflow.</param>
/// <param name="RequiredKinds">Canonical event kinds that must be present in every selected dataset. An empty array accepts any kind.</param>
/// <param name="MinimumSymbols">The minimum symbol coverage required before activation can be evaluated.</param>
/// <param name="InformationVendor">The concrete vendor whose information stream is required, or an empty string for any vendor.</param>
/// <param name="IsOriginal">Whether the workflow is a first-party application recipe or derived from a structured external contribution.</param>
/// <param name="InformationStreamPrefix">The content-hash-free information stream prefix required, or <see langword="null"/> for any information stream.</param>
public sealed record WorkflowRequirements(
    string Name,
    string Description,
    DataKind[] RequiredKinds,
    int MinimumSymbols,
    string InformationVendor,
    bool IsOriginal,
    string? InformationStreamPrefix = null);

/// <summary>Describes deterministic dataset choices for an explicit workflow goal.</summary>
/// <param name="DatasetIds">Zero or more suggested immutable dataset identifiers.</param>
/// <param name="Explanation">The plain-language rationale and any uncertainty to review.</param>
public sealed record WorkflowDataSuggestion(string[] DatasetIds, string Explanation);
