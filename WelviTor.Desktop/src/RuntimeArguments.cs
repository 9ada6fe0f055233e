/*
 * Turns command-line option pairs into the paths and SDK version the studio runs with, filling
 * each omitted option from a toolchain beside the executable or else a dotnet install under
 * Program Files. Parse checks the pairs, derives compiler, reference and worker defaults from the
 * chosen dotnet folder, then rejects any relative path. ToStudioOptions regroups the result into
 * the options the studio takes.
 */
namespace WelviTor.Desktop;

using WelviTor.Activation;
using WelviTor.StrategyHost;
using WelviTor.Studio;

public sealed record RuntimeArguments(string Workspace, string Dotnet, string Compiler, string References, string Worker, string SdkVersion)
{
    /// <summary>
    /// Parse sets this to the full path of the requested profile folder, while Workspace holds what
    /// LocalStoragePath resolves from that folder.
    /// </summary>
    public string ProfileWorkspace { get; init; } = Workspace;

    public StudioOptions ToStudioOptions() => new(
        Workspace,
        new CompilerToolchain(Dotnet, Compiler, References, SdkVersion),
        Worker);

    public static RuntimeArguments Parse(string[] args)
    {
        ArgumentNullException.ThrowIfNull(args);
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        string Value(string key, string fallback) => values.GetValueOrDefault(key, fallback);
        var knownOptions = new HashSet<string>(["--workspace", "--dotnet", "--compiler", "--references", "--worker", "--sdk-version"], StringComparer.Ordinal);
        // Arguments must come as strict option/value pairs: an unknown option, a trailing option
        // without a value or a repeated option throws.
        for (var index = 0; index < args.Length; index += 2)
            if (!knownOptions.Contains(args[index]) || index + 1 >= args.Length || !values.TryAdd(args[index], args[index + 1]))
                throw new ArgumentException("Use each named option once with a value: --workspace --dotnet --compiler --references --worker --sdk-version.");
        var sdk = Value("--sdk-version", "10.0.113");
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var bundledDotnet = Path.Combine(AppContext.BaseDirectory, "toolchain", "dotnet.exe");
        // Whether the bundled dotnet.exe exists also decides the default profile folder and the
        // worker location below.
        var installedDotnet = File.Exists(bundledDotnet) ? bundledDotnet : Path.Combine(programFiles, "dotnet", "dotnet.exe");
        var dotnet = Value("--dotnet", installedDotnet);
        var dotnetRoot = Path.GetDirectoryName(dotnet) ?? string.Empty;
        var referencePackagesRoot = Path.Combine(dotnetRoot, "packs", "Microsoft.NETCore.App.Ref");
        // Picks the highest 10.0.* reference pack by numeric version, so 10.0.13 beats 10.0.9 even
        // though it sorts lower as text; folder names that do not parse count as 0.0.
        var referencePackage = Directory.Exists(referencePackagesRoot)
            ? Directory.EnumerateDirectories(referencePackagesRoot).Where(static path => Path.GetFileName(path).StartsWith("10.0.", StringComparison.Ordinal)).OrderByDescending(static path => Version.TryParse(Path.GetFileName(path), out var value) ? value : new Version()).FirstOrDefault() : null;
        var profile = Value("--workspace", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelviTorer", File.Exists(bundledDotnet) ? "Studio" : "IndependentPreview"));
        var parameterStorage = LocalStoragePath.ResolveParentDirectories(profile);
        var parsed = new RuntimeArguments(parameterStorage, dotnet, Value("--compiler", Path.Combine(dotnetRoot, "sdk", sdk, "Roslyn", "bincore", "csc.dll")), Value("--references", Path.Combine(referencePackage ?? Path.Combine(referencePackagesRoot, "10.0.13"), "ref", "net10.0")), Value("--worker", Path.Combine(AppContext.BaseDirectory, File.Exists(bundledDotnet) ? "worker" : "", "WelviTor.StrategyWorker.dll")), sdk) { ProfileWorkspace = Path.GetFullPath(profile) };
        // Runs after defaults are filled, so a relative derived default fails like a relative user
        // value, e.g. a bare --dotnet file name gives an empty root and a relative compiler path.
        foreach (var (name, path) in new[] { ("workspace", parsed.Workspace), ("dotnet", parsed.Dotnet), ("compiler", parsed.Compiler), ("references", parsed.References), ("worker", parsed.Worker) })
            if (!Path.IsPathFullyQualified(path)) throw new ArgumentException($"--{name} must be an absolute path.");
        if (string.IsNullOrWhiteSpace(parsed.SdkVersion)) throw new ArgumentException("--sdk-version cannot be blank.");
        return parsed;
    }
}
