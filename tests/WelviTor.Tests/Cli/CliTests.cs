using System.Text.Json;
using WelviTor.Cli;
using WelviTor.Data;
using WelviTor.Research;
using WelviTor.StrategyHost;
using WelviTor.Workspace;

namespace WelviTor.Tests.Cli;

/// <summary>
/// Calls Program.Main and reads its JSON and exit code. The licence check refuses gated commands
/// here, so the README example begins right behind it by calling what each command calls.
/// </summary>
public sealed class CliTests : IDisposable
{
    /// <summary>
    /// Three bars one minute apart. The declared width of 600000000 ticks is 60 seconds at 100 ns
    /// per tick.
    /// </summary>
    private const string Csv = "time,o,h,l,c,v\n2024-01-02 09:00:00,10,11,9,10.5,100\n2024-01-02 09:01:00,10.5,12,10,11,50\n2024-01-02 09:02:00,11,12,10,11.5,70\n";
    private const string ImportJson = """
        {"sourcePath":"SOURCE","format":"csv",
         "metadata":{"displayName":"ES bars","streamId":"es_bars","vendor":"Example","kind":"bar",
                     "instrument":{"symbol":"ES","currency":"USD","executionFeedMode":"barOpen"}},
         "layout":{"columns":{"timestamp":"time","open":"o","high":"h","low":"l","close":"c","volume":"v"},
                   "time":{"mode":"utc"},"barStamp":"open","barIntervalTicks":600000000}}
        """;
    private const string Source = """
        using WelviTor.Engine;
        using WelviTor.Strategies;
        namespace Demo;
        public sealed class FirstBarBuyer : ResearchStrategy
        {
            [Parameter(DefaultValue = 1)] public int Qty { get; set; } = 1;
            private bool bought;
            public override void OnBarOpened(ReplayContext context, BarOpen bar)
            {
                if (!bought) { bought = true; context.SubmitOrder("ES", OrderSide.Buy, Qty); }
            }
        }
        """;
    /// <summary>
    /// Qty is passed as the string "2". ARTIFACT is replaced by a JSON object, so it is left
    /// unquoted.
    /// </summary>
    private const string RunJson = """
        {"operation":"backtest","artifact":ARTIFACT,"strategyType":"Demo.FirstBarBuyer","parameters":{"Qty":"2"},
         "datasetIds":["DATASET"],
         "configuration":{"currency":"USD","initialCash":100000,
                          "instruments":[{"symbol":"ES","currency":"USD","executionFeedMode":"barOpen"}]},
         "domains":[],"options":{},"folds":[]}
        """;
    private readonly string root = Directory.CreateTempSubdirectory("welvitor-cli-").FullName;
    private string Workspace => Path.Combine(root, "ws");

    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// Console is process-wide, so the original writers are restored in finally even when Main
    /// throws.
    /// </summary>
    private static async Task<(int Code, string Out, string Error)> Run(params string[] args)
    {
        TextWriter output = new StringWriter(), error = new StringWriter(), oldOut = Console.Out, oldError = Console.Error;
        Console.SetOut(output);
        Console.SetError(error);
        try { return (await Program.Main(args), output.ToString(), error.ToString()); }
        finally { Console.SetOut(oldOut); Console.SetError(oldError); }
    }

    /// <summary>Fills the workspace as the import command does.</summary>
    private async Task<DatasetManifest> Import()
    {
        var csv = Path.Combine(root, "es.csv");
        File.WriteAllText(csv, Csv);
        var request = JsonSerializer.Deserialize<ImportRequest>(ImportJson.Replace("SOURCE", csv), Protocol.JsonOptions)!;
        return await new DataCatalog(Workspace).ImportAsync(request);
    }

    [Fact]
    public async Task UsageErrorsExitTwoAndTheLicenceCheckRefusesGatedCommands()
    {
        // Each argument set is a usage error: exit code 2 with the usage text on stderr. The usage
        // asks for an absolute workspace, which "ws" is not.
        foreach (var args in new string[][]
        {
            ["backtest", "--workspace", root], ["list", "--workspace", "ws"], ["show", "--workspace", root, "--workspace", root, "--id", "x"],
            ["show", "--workspace", root], ["runs", "--workspace", root, "--id", "x"],
        })
        {
            var (code, _, error) = await Run(args);
            Assert.Equal(2, code);
            Assert.Contains("Usage: activation-status --workspace ABS |", error);
        }
        // The request file does not exist: the check refuses before the command reads it.
        var refused = await Run("import", "--workspace", root, "--request", Path.Combine(root, "r.json"));
        // A refused command exits 1 and writes nothing to stdout.
        Assert.Equal((1, ""), (refused.Code, refused.Out));
        Assert.Contains("ActivationException: Activate this PC with a headless licence before running this command.", refused.Error);
    }

    [Fact]
    public async Task ActivationCommandsAnswerWithoutTheLicenceCheck()
    {
        // The activation commands bypass the licence check. Status still answers, and reports the
        // PC as unlicensed.
        var status = await Run("activation-status", "--workspace", Workspace);
        Assert.Equal(0, status.Code);
        Assert.False(JsonDocument.Parse(status.Out).RootElement.GetProperty("isLicensed").GetBoolean());
        var imported = await Run("activation-import", "--workspace", Workspace, "--license", Path.Combine(root, "a.qrlicense"));
        Assert.Equal(1, imported.Code);
        // This edition refuses offline license import and removal with exit 1, pointing to online
        // activation instead.
        Assert.Contains("This edition uses online PC activation.", imported.Error);
        var removed = await Run("activation-remove", "--workspace", Workspace);
        Assert.Equal(1, removed.Code);
        Assert.Contains("Use Deactivate this PC.", removed.Error);
    }

    [Fact]
    public async Task StorageAndExportCommandsWorkOnAWorkspaceWithData()
    {
        var id = (await Import()).DatasetId;
        var dataset = await Run("compact-dataset", "--workspace", Workspace, "--id", id);
        Assert.Equal((0, "compacted"), (dataset.Code, JsonDocument.Parse(dataset.Out).RootElement.GetProperty("status").GetString()));
        var storage = await Run("compact-storage", "--workspace", Workspace);
        // compact-dataset has already run, so compact-storage counts the one dataset as already
        // compact.
        Assert.Equal((0, 1), (storage.Code, JsonDocument.Parse(storage.Out).RootElement.GetProperty("progress").GetProperty("alreadyCompact").GetInt32()));
        var reclaim = await Run("reclaim-storage", "--workspace", Workspace);
        Assert.Equal(0, reclaim.Code);
        Assert.Equal(1, JsonDocument.Parse(reclaim.Out).RootElement.GetProperty("referencedObjects").GetInt32());
        var source = Path.Combine(root, "source.csv");
        var decoded = Path.Combine(root, "decoded.csv");
        // The reply is one line of JSON ending in a newline.
        Assert.Equal($"{{\"status\":\"exported\",\"id\":\"{id}\"}}\n", (await Run("export-source", "--workspace", Workspace, "--id", id, "--output", source)).Out);
        Assert.Equal(0, (await Run("export-decoded", "--workspace", Workspace, "--id", id, "--output", decoded)).Code);
        // Both exports reproduce the imported CSV exactly.
        Assert.Equal(Csv, File.ReadAllText(source));
        Assert.Equal(Csv, File.ReadAllText(decoded));
        // Only compacted or already_compact exit with 0.
        var missing = await Run("compact-dataset", "--workspace", Workspace, "--id", new string('a', 64));
        Assert.Equal((1, "not_found"), (missing.Code, JsonDocument.Parse(missing.Out).RootElement.GetProperty("status").GetString()));
    }

    [Fact]
    public async Task LicenseAndUpdateCommandsAnswerWithNoServerOrInstalledPackage()
    {
        // license with no subcommand is a usage error.
        Assert.Equal(2, (await Run("license")).Code);
        var status = await Run("license", "status");
        Assert.Equal((1, "This PC is not activated. Start a trial or activate a licence key.\n"), (status.Code, status.Out));
        Assert.Equal(1, (await Run("license", "deactivate")).Code);
        // Each of these needs a confirmed server answer. None arrives, so each exits 1.
        foreach (var args in new[] { ["license", "key"], ["license", "renew"], new[] { "update", "check" } })
        {
            var (code, _, error) = await Run(args);
            Assert.Equal(1, code);
            Assert.StartsWith("The operation could not be confirmed.", error);
        }
    }

    [Fact]
    public async Task ReadmeExampleRunsBehindTheLicenceCheck()
    {
        // import and list
        var manifest = await Import();
        Assert.Equal(manifest.DatasetId, new DataCatalog(Workspace).List().Single().DatasetId);
        // compile with the toolchain the build lays out beside the CLI and the machine's dotnet
        var beside = AppContext.BaseDirectory;
        // The first dotnet on PATH is used. First throws, failing the test, when there is none.
        var dotnet = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)
            .Select(directory => Path.Combine(directory, OperatingSystem.IsWindows() ? "dotnet.exe" : "dotnet")).First(File.Exists);
        // These paths must match the toolchain layout the build copies beside the test binaries.
        var toolchain = new CompilerToolchain(dotnet, Path.Combine(beside, "toolchain/sdk/10.0.113/Roslyn/bincore/csc.dll"),
            Path.Combine(beside, "toolchain/packs/Microsoft.NETCore.App.Ref/10.0.13/ref/net10.0"), "10.0.113");
        var compiled = await new StrategyCompiler(toolchain).CompileAsync(Source, "FirstBarBuyer.cs", Path.Combine(Workspace, "compiled"), TimeSpan.FromMinutes(10));
        // On failure, the assertion message carries the compiler diagnostics and stderr.
        Assert.True(compiled.Status == "succeeded", string.Join("\n", compiled.Diagnostics.Select(d => d.Message)) + compiled.StandardError);
        // run, reading the request as the command does, in the worker laid out beside the CLI
        var request = JsonSerializer.Deserialize<WorkspaceRequest>(RunJson.Replace("ARTIFACT", JsonSerializer.Serialize(compiled.Artifact, Protocol.JsonOptions))
            .Replace("DATASET", manifest.DatasetId), Protocol.JsonOptions)!;
        // Runs go through the worker process beside the CLI, with its files under the workspace's
        // workers folder.
        var service = new WorkspaceService(Workspace, new WorkerResearchExecutor(new WorkerClient(dotnet,
            Path.Combine(beside, "worker/WelviTor.StrategyWorker.dll"), Path.Combine(Workspace, "workers"))));
        var outcome = await service.RunAsync(request);
        Assert.True(outcome.Status == "succeeded", outcome.Error);
        // runs and show
        Assert.Equal(outcome.RunId, service.ListRuns().Single().RunId);
        Assert.Equal(outcome.Status, service.ReadRun(outcome.RunId).Status);
    }
}
