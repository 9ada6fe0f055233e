/*
 * Declares two immutable records: one holds a bundled strategy's source text with its identifiers,
 * the other a snapshot of preparation counts, the current name and issues.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text.Json;
using WelviTor.StrategyHost;

namespace WelviTor.Studio;

public sealed record BundledStrategySource(
    string Id,
    string Name,
    string SourceText,
    string LogicalName,
    string StrategyType);

public sealed record BundledStrategyPreparation(
    string State,
    int Total,
    int Ready,
    int Compiled,
    int Reused,
    string CurrentName,
    string[] Issues)
{
    /// <summary>
    /// Defaults to an empty array, not null, when an object initializer leaves it unset.
    /// </summary>
    public string[] RetainedNames { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Defaults to 1 when an object initializer leaves it unset.
    /// </summary>
    public int ParallelWorkers { get; init; } = 1;
}
