using WelviTor.StrategyHost;

namespace WelviTor.Studio;

/// <summary>
/// Configuration owned by the Studio process: the workspace root, the compiler toolchain, and
/// an optional path to a local worker host executable.
/// </summary>
public sealed record StudioOptions(
    string WorkspaceRoot,
    CompilerToolchain Toolchain,
    string? WorkerPath);
