/*
 * Defines the records for stored library strategies and for a listing that carries the accepted
 * entries together with a count of rejected ones.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using WelviTor.Strategies;

namespace WelviTor.Desktop;

public sealed record StrategyLibraryEntry(
    string Id,
    string Name,
    string Kind,
    string Description,
    string LogicalName,
    string StrategyType,
    string SourceText,
    string SourceSha256)
{
    public DateTimeOffset? ValidatedUtc { get; init; }

    /// <summary>
    /// Unvalidated entries show their Kind. Validated entries show the time converted to UTC as
    /// year-month-day and hours:minutes:seconds, followed by a literal UTC.
    /// </summary>
    public string ValidationDisplay => ValidatedUtc.HasValue
        ? "Validated " + ValidatedUtc.Value.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss 'UTC'")
        : Kind;
}

public sealed record StrategyLibraryListing(
    IReadOnlyList<StrategyLibraryEntry> Entries,
    int RejectedEntries);
