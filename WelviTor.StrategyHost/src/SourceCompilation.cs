namespace WelviTor.StrategyHost;
/// <summary>
/// Each CompiledStrategy carries one of these, tying an artifact to the toolchain values it was
/// built with.
/// </summary>
public sealed record ToolchainIdentity(
    string SdkVersion,string CompilerSha256,string ReferenceSha256,
    string EngineSha256,string ApiSha256);
public sealed record CompiledStrategy(
    string AssemblyPath,string AssemblySha256,string SourceSha256,
    string LogicalName,ToolchainIdentity Toolchain);
/// <summary>
/// File, Line and Column are nullable, so a diagnostic need not name a source position.
/// </summary>
public sealed record CompilerDiagnostic(
    string Code,string Severity,string Message,string? File,
    int? Line,int? Column);
/// <summary>
/// Artifact is nullable, so a result can hold diagnostics and output without a compiled strategy.
/// </summary>
public sealed record CompilationResult(
    string Status,CompiledStrategy? Artifact,
    IReadOnlyList<CompilerDiagnostic> Diagnostics,string StandardOutput,
    string StandardError,bool OutputTruncated,double ElapsedMilliseconds);
