/*
 * Defines a strategy parameter record whose copying and equality treat its choice list by contents
 * rather than by reference.
 */
using System.Text.Json.Serialization;

namespace WelviTor.Strategies;

public sealed class StrategyParameterValidationException(string message, string? parameterName = null)
    : ArgumentException(message, parameterName);

public sealed record StrategyParameter(
    string Name,
    ParameterKind Kind,
    string DefaultValue,
    string? Minimum = null,
    string? Maximum = null,
    string? Step = null)
{
    /// <summary>
    /// Null metadata is left out of serialized JSON.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? DisplayName { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Group { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? Choices { get; init; }

    /// <summary>
    /// Copies Choices into a new read-only array, so later edits to the source list don't reach the
    /// snapshot.
    /// </summary>
    public StrategyParameter Snapshot() => this with
    {
        Choices = Choices is null ? null : Array.AsReadOnly([.. Choices])
    };

    /// <summary>
    /// Record equality would compare the lists by reference, so both sides drop Choices, then the
    /// lists are matched item by item, case-sensitively; null equals only null.
    /// </summary>
    public bool HasSameDefinition(StrategyParameter other) =>
        this with { Choices = null } == other with { Choices = null } &&
        (Choices is null
            ? other.Choices is null
            : other.Choices is not null && Choices.SequenceEqual(other.Choices, StringComparer.Ordinal));
}
