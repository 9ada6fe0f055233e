using System.Buffers;
using System.Text.Json;
using WelviTor.Data;
using WelviTor.Execution;

namespace WelviTor.Desktop;

internal sealed record ExecutionSetupState(
    int Version,
    string ActiveScope,
    ExecutionAccountSetup[] Accounts)
{
    /// <summary>
    /// Optional journal fields sit outside the positional constructor so older saved states without
    /// them still deserialize, with bindings defaulting to empty rather than null.
    /// </summary>
    public string? JournalProfileScope { get; init; }
    public ExecutionAccountJournal[] JournalBindings { get; init; } = Array.Empty<ExecutionAccountJournal>();
}

internal sealed record ExecutionAccountJournal(string JournalScopeId, string ProfileScope);

/// <summary>
/// Each account pairs one connection profile with its saved strategies; SelectedInstanceId names
/// which strategy entry is active.
/// </summary>
internal sealed record ExecutionAccountSetup(
    ExecutionProfile Connection,
    string SelectedInstanceId,
    ExecutionSavedStrategy[] Strategies);

internal sealed record ExecutionSavedStrategy(
    string Id,
    string Name,
    string SourceKey,
    string SourceName,
    string ParametersJson,
    string[] Symbols,
    ExecutionMarketMode Mode,
    string BarSeconds,
    string ParameterSetName)
{
    // Optional run intent preserved by schema v1. Existing callers keep the prior constructor
    // shape; automatic updates therefore default to off without changing older setup formats.
    public bool AutomaticUpdates { get; init; }
}
