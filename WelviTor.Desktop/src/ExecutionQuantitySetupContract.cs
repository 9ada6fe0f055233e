/*
 * Immutable records carry a setup review's text, optional blocking issue and quantity parameter,
 * plus per-field issues that are advisory unless stated otherwise.
 */
using System;

namespace WelviTor.Desktop;

public sealed record ExecutionQuantityFieldIssue(
    ExecutionQuantityFieldTarget Target,
    string Name,
    string Message,
    bool IsAdvisory = true);

public sealed record ExecutionQuantitySetupReview(
    string? Text,
    string? BlockingIssue,
    string? QuantityParameter)
{
    /// <summary>
    /// Defaults to an empty array, so a review built without field issues can be enumerated without
    /// a null check.
    /// </summary>
    public ExecutionQuantityFieldIssue[] FieldIssues { get; init; } = Array.Empty<ExecutionQuantityFieldIssue>();
}
