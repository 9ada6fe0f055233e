/*
 * Finds the installed dotnet, its newest SDK compiler and the net10.0 reference pack, and compiles
 * strategy source against them through StrategyCompiler. Paths are fixed once from the running
 * runtime's location and the test output folder. The Buy source is the shared strategy the
 * research tests compile and replay.
 */
using System.Runtime.InteropServices;
using WelviTor.StrategyHost;

namespace WelviTor.Tests;

/// <summary>The machine's dotnet with its newest SDK compiler and net10.0 reference pack, and the worker built beside the tests.</summary>
internal static class InstalledSdk
{
    /// <summary>
    /// The runtime folder sits at shared/Microsoft.NETCore.App/&lt;version&gt; under the dotnet
    /// root, so three levels up reach the root.
    /// </summary>
    public static readonly string Home = Path.GetFullPath(Path.Combine(RuntimeEnvironment.GetRuntimeDirectory(), "../../.."));
    public static readonly string Dotnet = Path.Combine(Home, OperatingSystem.IsWindows() ? "dotnet.exe" : "dotnet");
    public static readonly string Worker = Path.Combine(AppContext.BaseDirectory, "WelviTor.StrategyWorker.dll");

    /// <summary>Buys Qty on the trade after Skip trades.</summary>
    public const string Buy = """
        using WelviTor.Engine;
        using WelviTor.Strategies;
        public sealed class Buy : ResearchStrategy
        {
            [Parameter(DefaultValue = 1)] public int Qty { get; set; } = 1;
            [Parameter(DefaultValue = 0)] public int Skip { get; set; }
            private int seen;
            public override void OnTrade(ReplayContext context, Trade trade)
            {
                if (seen++ == Skip) context.SubmitOrder("AAA", OrderSide.Buy, Qty);
            }
        }
        """;

    public static CompilerToolchain Toolchain()
    {
        // Only SDK folders that hold csc.dll count; the version is parsed from the part before any
        // '-' suffix, an unparsable name sorts as 0.0, and Last takes the highest.
        var sdk = Directory.GetDirectories(Path.Combine(Home, "sdk")).Where(v => File.Exists(Path.Combine(v, "Roslyn/bincore/csc.dll")))
            .OrderBy(v => Version.TryParse(Path.GetFileName(v).Split('-')[0], out var version) ? version : new Version()).Last();
        // Max compares the candidate paths as strings.
        var pack = Directory.GetDirectories(Path.Combine(Home, "packs/Microsoft.NETCore.App.Ref"), "10.*")
            .Select(v => Path.Combine(v, "ref/net10.0")).Where(Directory.Exists).Max()!;
        return new CompilerToolchain(Dotnet, Path.Combine(sdk, "Roslyn/bincore/csc.dll"), pack, Path.GetFileName(sdk));
    }

    public static async Task<CompiledStrategy> CompileAsync(string source, string name)
    {
        // Each compile gets its own new temp folder and a five-minute limit.
        var result = await new StrategyCompiler(Toolchain(), Worker)
            .CompileAsync(source, name, Directory.CreateTempSubdirectory("welvitor-compile-").FullName, TimeSpan.FromMinutes(5));
        // On failure the assertion message carries the status and every compiler diagnostic.
        Assert.True(result.Artifact is not null, result.Status + string.Join("\n", result.Diagnostics.Select(d => d.Message)));
        return result.Artifact!;
    }
}
