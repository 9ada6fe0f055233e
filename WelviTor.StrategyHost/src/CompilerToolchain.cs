namespace WelviTor.StrategyHost;

/// <summary>
/// The installed dotnet host, the SDK's csc.dll (sdk/&lt;SdkVersion&gt;/Roslyn/bincore/csc.dll) and the
/// net10.0 reference pack directory that StrategyCompiler checks and runs.
/// </summary>
public sealed record CompilerToolchain(
    string DotnetPath,
    string CompilerPath,
    string ReferenceDirectory,
    string SdkVersion);
