/*
 * Compiles one small strategy source with the installed SDK and runs it in a separate worker
 * process through WorkerClient. A lazily started task shares one compiler, artifact and temporary
 * root across the tests. Each job writes a fresh NDJSON trade file and passes its hash with the
 * ReplayJob. The strategy's Mode parameter makes it buy, throw or spin, so the tests can reach the
 * succeeded, strategy_error and timed_out outcomes. The other tests round-trip every event type
 * through EventFiles, plain and gzipped, and check that StreamingReplayInput verifies the logical
 * hash of gzipped input.
 */
using System.IO.Compression;
using WelviTor.Engine;
using WelviTor.Strategies;
using WelviTor.StrategyHost;

namespace WelviTor.Tests.StrategyHost;

/// <summary>Compiles with the installed SDK and runs the strategy in the real worker process.</summary>
public sealed class StrategyHostJobTests
{
    /// <summary>
    /// Buyer submits one buy of Qty on its first trade. Mode "throw" raises inside OnTrade and Mode
    /// "hang" never returns, which gives the error and timeout cases. Qty is declared before Mode,
    /// and the inspect test expects the schema back in that order.
    /// </summary>
    private const string Source = """
        using WelviTor.Engine;
        using WelviTor.Strategies;
        namespace Demo;
        public sealed class Buyer : ResearchStrategy
        {
            [Parameter(DefaultValue = 2)] public int Qty { get; set; } = 2;
            [Parameter(DefaultValue = "none")] public string Mode { get; set; } = "none";
            private bool bought;
            public override void OnTrade(ReplayContext context, Trade trade)
            {
                if (Mode == "throw") throw new System.InvalidOperationException("boom");
                while (Mode == "hang") { }
                if (!bought) { bought = true; context.SubmitOrder("AAA", OrderSide.Buy, Qty); }
            }
        }
        """;
    private static readonly DateTimeOffset Day = new(2024, 1, 2, 0, 0, 0, TimeSpan.Zero);
    private static readonly string Worker = InstalledSdk.Worker;
    /// <summary>
    /// Compilation is slow, so the first test to read Value starts it and every later test awaits
    /// the same task. A failed compile fails every test that awaits it, with the status and the
    /// diagnostic messages as the assertion message.
    /// </summary>
    private static readonly Lazy<Task<(StrategyCompiler Compiler, CompiledStrategy Artifact, string Root)>> Compiled = new(async () =>
    {
        var root = Directory.CreateTempSubdirectory("welvitor-host-").FullName;
        var compiler = new StrategyCompiler(InstalledSdk.Toolchain(), Worker);
        var result = await compiler.CompileAsync(Source, "Buyer.cs", root, TimeSpan.FromMinutes(5));
        Assert.True(result.Status == "succeeded", result.Status + string.Join("\n", result.Diagnostics.Select(d => d.Message)));
        return (compiler, result.Artifact!, root);
    });

    /// <summary>
    /// Every client gets a workers directory under root, and the replay test asserts that this
    /// directory is empty after a run.
    /// </summary>
    private static WorkerClient Client(string root, PreparedDataCache? cache = null) =>
        new(InstalledSdk.Toolchain().DotnetPath, Worker, Path.Combine(root, "workers"), cache);

    private static ReplayJob Job(string root, string mode)
    {
        // A new file name on each call keeps repeated jobs in one root apart, while the events
        // written are the same every time.
        var path = Path.Combine(root, $"trades-{Guid.NewGuid():N}.ndjson");
        // Five trades priced 100 to 104, one minute apart.
        var sha = EventFiles.Write(path, Enumerable.Range(0, 5).Select(i => new Trade(Day.AddMinutes(i), "AAA", i, 100m + i, 10m)));
        // Only Mode is supplied, so Qty keeps its default of 2.
        return new ReplayJob("Demo.Buyer", new Dictionary<string, string> { ["Mode"] = mode },
            new ReplayConfig("USD", 10_000m, [new InstrumentConfig("AAA", "USD", ExecutionFeedMode.Trade)]),
            [new StreamFile("trades", path, sha)]);
    }

    [Fact]
    public async Task CompileGivesAnArtifactAndASourceErrorGivesCompilationFailed()
    {
        var (compiler, artifact, root) = await Compiled.Value;
        Assert.True(File.Exists(artifact.AssemblyPath));
        Assert.Equal("Buyer.cs", artifact.LogicalName);
        var failed = await compiler.CompileAsync("public sealed class Broken { int x = ; }", "Broken.cs", root, TimeSpan.FromMinutes(5));
        Assert.Equal("compilation_failed", failed.Status);
        Assert.Null(failed.Artifact);
        Assert.Contains(failed.Diagnostics, d => d.Severity == "error" && d.File == "Broken.cs" && d.Line == 1);
    }

    [Fact]
    public async Task InspectReturnsTheParameterSchemaFromTheWorker()
    {
        var (_, artifact, root) = await Compiled.Value;
        // The supplied Qty of 3 overrides the default in EffectiveParameters, the schema lists
        // both parameters in declaration order, and the worker process has exited by the time the
        // call returns.
        var outcome = await Client(root).InspectAsync(artifact, "Demo.Buyer", new Dictionary<string, string> { ["Qty"] = "3" }, TimeSpan.FromMinutes(2));
        Assert.True(outcome.Status == "succeeded", outcome.StandardError + outcome.Response?.Error);
        Assert.Equal(["Qty", "Mode"], outcome.Response!.ParameterSchema.Select(p => p.Name));
        Assert.Equal("3", outcome.Response.EffectiveParameters["Qty"]);
        Assert.True(outcome.ProcessExited);
    }

    [Fact]
    public async Task ReplayInTheWorkerFillsAndReportsProgressAndReusesCachedInputs()
    {
        var (_, artifact, root) = await Compiled.Value;
        // Cache rooted under root with a size limit of 1 << 20, which is 1,048,576.
        var cache = new PreparedDataCache(Path.Combine(root, "cache"), 1 << 20);
        var client = Client(root, cache);
        var stages = new List<string>();
        // Progress can be raised on another thread, hence the lock around the list.
        client.Progress += progress => { lock (stages) stages.Add(progress.Stage); };
        var outcome = await client.RunAsync(artifact, Job(root, "none"), TimeSpan.FromMinutes(2));
        Assert.True(outcome.Status == "succeeded", outcome.StandardError + outcome.Response?.Error);
        // All five trades are processed, but Buyer orders only once, so there is one fill.
        Assert.Equal(5, outcome.Response!.Result.EventsProcessed);
        Assert.Equal(1, outcome.Response.Result.Fills);
        Assert.Contains("Finalizing replay", stages);
        Assert.Empty(Directory.GetDirectories(Path.Combine(root, "workers")));
        // A second job over a new file with the same events counts one build, from the first run,
        // and one hit, from this run, and keeps the same RunSha256.
        var again = await client.RunAsync(artifact, Job(root, "none"), TimeSpan.FromMinutes(2));
        Assert.Equal(("succeeded", 1L, 1L), (again.Status, cache.Builds, cache.Hits));
        Assert.Equal(outcome.Response.Identity.RunSha256, again.Response!.Identity.RunSha256);
    }

    [Fact]
    public async Task AThrowingStrategyGivesStrategyErrorAndAHangingOneIsKilledOnTimeout()
    {
        var (_, artifact, root) = await Compiled.Value;
        // The exception's message and a stack frame in Buyer.cs both reach the response error.
        var thrown = await Client(root).RunAsync(artifact, Job(root, "throw"), TimeSpan.FromMinutes(2));
        Assert.Equal("strategy_error", thrown.Status);
        Assert.Contains("boom", thrown.Response!.Error);
        Assert.Contains("Buyer.cs:line", thrown.Response.Error);
        // With a five-second limit the spinning strategy is stopped: the status is timed_out, the
        // process has exited, and looking up its id then throws ArgumentException.
        var hung = await Client(root).RunAsync(artifact, Job(root, "hang"), TimeSpan.FromSeconds(5));
        Assert.Equal("timed_out", hung.Status);
        Assert.True(hung.ProcessExited);
        Assert.Throws<ArgumentException>(() => System.Diagnostics.Process.GetProcessById(hung.ProcessId!.Value));
    }

    [Fact]
    public void EventFilesRoundTripEveryEventTypePlainAndGzip()
    {
        var root = Directory.CreateTempSubdirectory("welvitor-events-").FullName;
        var jst = new DateTimeOffset(2024, 1, 4, 8, 0, 0, TimeSpan.FromHours(9));
        // One event of each type, including a trade without size, a quote with a null size and a
        // received time, an FX rate with many decimal places, and JPX events in a +09:00 offset.
        MarketEvent[] events =
        [
            new Trade(Day, "AAA", 0, 10.5m, 3m), new Trade(Day, "AAA", 1, 10.25m),
            new Quote(Day, "AAA", 2, 10m, 10.1m, 5m, null) { ReceivedUtc = Day.AddSeconds(1) },
            new BarOpen(Day, "AAA", 3, 10m), new BarClose(Day.AddMinutes(1), "AAA", 4, 10m, 11m, 9m, 10.5m, 100m),
            new FxRate(Day, "EUR", 5, "USD", 1.0912345678901234567890123m), new FuturesSettlement(Day, "ESH4", 6, 4800.25m),
            new StockSplit(Day, "AAA", 7, "split-1", 2m), new DividendEntitlement(Day, "AAA", 8, "div-1", 0.5m, Day.AddDays(3)),
            new DividendPayment(Day.AddDays(3), "AAA", 9, "div-1"),
            new InformationEvent(Day, "AAA", 10, "news", "n1", InformationCategory.News, "Headline", "https://example.com/a",
                Day.AddHours(-1), Day, InformationTimingBasis.SnapshotFetched, new Dictionary<string, decimal> { ["eps"] = -1.25m }),
            new JpxAuctionSession(jst, "7203", 11, new JpxAuctionSessionData(new DateOnly(2024, 1, 4), 2500m, false, true, "ref")),
            new JpxMarket(jst, "7203", 12, new JpxMarketData("A", null, null, new JpxTradeEvidence(2501m, 100m, true),
                [new JpxDepthLevel(2500m, 300m, "0")], [])),
            new ReplayTimer(Day, "AAA", 13, "close"),
        ];
        var plain = Path.Combine(root, "events.ndjson");
        // Write returns the same hash as Protocol.HashFile over the written file, and writes one
        // line per event.
        var sha = EventFiles.Write(plain, events);
        Assert.Equal(Protocol.HashFile(plain), sha);
        Assert.Equal(events.Length, File.ReadAllLines(plain).Length);
        // The gzip file is compressed from the plain bytes, so both paths must read back the same
        // events.
        var gzip = plain + ".gz";
        using (var input = File.OpenRead(plain))
        using (var output = new GZipStream(File.Create(gzip), CompressionLevel.Optimal)) input.CopyTo(output);
        foreach (var path in new[] { plain, gzip })
        {
            var read = EventFiles.Read(path).ToArray();
            Assert.Equal(events.Select(e => e.GetType()), read.Select(e => e.GetType()));
            // Value equality is asserted only for the first ten events; for all of them, rewriting
            // what was read must reproduce the original hash.
            Assert.Equal(events[0..10], read[0..10]);
            Assert.Equal(sha, EventFiles.Write(Path.Combine(root, Guid.NewGuid() + ".ndjson"), read));
        }
        // The appended trade carries an unknown "extra" field and is the fifteenth line, and the
        // read error must name that line.
        File.AppendAllText(plain, "{\"type\":\"trade\",\"timestamp\":\"2024-01-02T00:00:00+00:00\",\"symbol\":\"AAA\",\"sequence\":14,\"price\":1,\"extra\":1}\n");
        Assert.Contains("line 15", Assert.Throws<InvalidDataException>(() => EventFiles.Read(plain).ToArray()).Message);
    }

    [Fact]
    public void StreamingInputVerifiesItsLogicalEvidence()
    {
        var root = Directory.CreateTempSubdirectory("welvitor-stream-").FullName;
        var plain = Path.Combine(root, "events.ndjson");
        // Three trades; the plain file's hash becomes the logical hash of the gzip stream.
        var sha = EventFiles.Write(plain, Enumerable.Range(0, 3).Select(i => new Trade(Day.AddMinutes(i), "AAA", i, 1m + i)));
        var gzip = plain + ".gz";
        using (var input = File.OpenRead(plain))
        using (var output = new GZipStream(File.Create(gzip), CompressionLevel.Optimal)) input.CopyTo(output);
        // Stored describes the gzip file by its own hash, while ImportedEvidence carries a logical
        // hash, the plain and gzip lengths and an event count of 3.
        StreamFile Stored(string logical) => new("t", gzip, Protocol.HashFile(gzip))
        { ImportedEvidence = new(logical, new FileInfo(plain).Length, new FileInfo(gzip).Length, 3) };
        var good = new StreamingReplayInput(Stored(sha));
        // Verified is checked only after every event has been read.
        Assert.Equal(3, good.Read(CancellationToken.None).Count());
        Assert.True(good.Verified);
        // With a logical hash other than the one Write returned, reading throws
        // InvalidDataException and Verified stays false.
        var bad = new StreamingReplayInput(Stored(new string('0', 64)));
        Assert.Throws<InvalidDataException>(() => bad.Read(CancellationToken.None).ToArray());
        Assert.False(bad.Verified);
    }
}
