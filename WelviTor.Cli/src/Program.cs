/*
 * Runs a command-line tool that parses a command and its --name value options, executes one data,
 * activation, compile or run operation against an absolute workspace directory, and writes the
 * result to standard output as JSON. Main first lets the update framework handle startup, then
 * passes license and update commands on before parsing. Every other command goes through Parse, an
 * activation check for most commands, and a switch that calls the service for that command.
 * Failures become messages on standard error and an exit code: 2 for usage errors, 130 for
 * cancellation, 1 for other failures. A single Ctrl+C token is shared by all work.
 */
using System.Text;
using System.Text.Json;
using WelviTor.Data;
using WelviTor.Providers;
using WelviTor.Distribution;
using WelviTor.Activation;
using WelviTor.Research;
using WelviTor.StrategyHost;
using WelviTor.Workspace;
using Velopack;

namespace WelviTor.Cli;

public static class Program
{
    /// <summary>
    /// Marks errors in how the command was typed. Main catches these apart from other failures,
    /// prints the usage line with them, and exits with 2.
    /// </summary>
    private sealed class UsageException(string message) : Exception(message);
    /// <summary>
    /// Throttles progress from storage compaction so standard error is not flooded. A report prints
    /// when at least 5000 ms have passed since the last printed one, or at once when the failed
    /// count has changed.
    /// </summary>
    private sealed class StorageProgress : IProgress<StorageCompactionProgress>
    {
        /// <summary>
        /// Starts 5000 ms in the past so the first report always prints. Example: reports at 0 ms
        /// and 3000 ms with no new failures print only the first; a report at 3000 ms with failures
        /// up from 0 to 1 also prints.
        /// </summary>
        private long last = Environment.TickCount64 - 5000;
        private long failed;
        public void Report(StorageCompactionProgress value)
        {
            long now = Environment.TickCount64;
            if (now - last < 5000 && value.Failed == failed) return;
            last = now; failed = value.Failed;
            Diagnostic($"Storage: {value.Examined} examined, {value.Compacted} compacted, {value.AlreadyCompact} already compact, {value.Protected} protected, {value.Skipped} skipped, {value.Failed} failed.");
        }
    }
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);
    private const int MaximumRequestBytes = 4 * 1024 * 1024;

    public static async Task<int> Main(string[] args)
    {
        VelopackApp.Build()
            .SetAutoApplyOnStartup(false)
            .Run();
        // These commands are handled before Parse and the activation check. That lets licensing
        // and updates work on a PC that is not yet activated, and with options Parse would reject.
        if (args.FirstOrDefault() is "license" or "update")
        {
            return await DistributionCommands.Run(args);
        }
        // Adds defaults from the installed copy before parsing, so Parse sees the arguments with
        // those defaults in place.
        args = DistributionCommands.WithInstalledDefaults(args);
        using var cancellation = new CancellationTokenSource();
        ConsoleCancelEventHandler handler = (_, eventArgs) =>
        {
            // Setting Cancel stops Ctrl+C from ending the process at once. The token is signalled
            // instead, so running work can stop and report, and Main can return 130.
            eventArgs.Cancel = true;
            // Cancel can throw AggregateException if a registered callback throws. Swallowing it
            // here keeps the console handler from failing.
            try { cancellation.Cancel(); } catch (AggregateException) { }
        };
        Console.CancelKeyPress += handler;
        try
        {
            var parsed = Parse(args);
            string workspace = Absolute(parsed.Values["workspace"], "workspace");
            CancellationToken token = cancellation.Token;
            var online = OnlineActivationClient.Default;
            // Commands starting with "activation-" and the local storage and export commands skip
            // the online check. All other commands need a fresh licence status with the "headless"
            // feature, and start background renewal before they run.
            if (online is not null && !parsed.Command.StartsWith("activation-", StringComparison.Ordinal)
                && parsed.Command is not "compact-storage" and not "compact-dataset" and not "reclaim-storage" and not "export-source" and not "export-decoded")
            {
                await online.RefreshAsync(token);
                if (!online.Status.HasFeature("headless"))
                    throw new ActivationException("Activate this PC with a headless licence before running this command.");
                online.StartRenewing();
            }
            switch (parsed.Command)
            {
                case "import":
                    Output(await new DataCatalog(workspace).ImportAsync(ReadJson<ImportRequest>(
                        Absolute(parsed.Values["request"], "request")), token).ConfigureAwait(false));
                    return 0;
                case "activation-status":
                    Output(new ActivationService(workspace).GetStatus());
                    return 0;
                case "activation-import":
                    Output(new ActivationService(workspace).ImportLicense(
                        Absolute(parsed.Values["license"], "license")));
                    return 0;
                case "activation-remove":
                    // Status is read from a fresh service after removal, so the output shows the
                    // state that removal left behind.
                    new ActivationService(workspace).RemoveLicense();
                    Output(new ActivationService(workspace).GetStatus());
                    return 0;
                case "download-fmp":
                    using (var history = new HistoryDownloadService(workspace))
                        Output(await history.DownloadFmpAsync(ReadJson<FmpHistoryRequest>(
                            Absolute(parsed.Values["request"], "request")),
                            ApiKey(parsed.Values["api-key-env"]), token).ConfigureAwait(false));
                    return 0;
                case "download-news":
                    using (var history = new HistoryDownloadService(workspace))
                        Output(await history.DownloadNewsAsync(ReadJson<NewsHistoryRequest>(
                            Absolute(parsed.Values["request"], "request")),
                            ApiKey(parsed.Values["api-key-env"]), token).ConfigureAwait(false));
                    return 0;
                case "verify-history":
                    using (var history = new HistoryDownloadService(workspace))
                        Output(await history.VerifyDownloadAsync(parsed.Values["id"], token).ConfigureAwait(false));
                    return 0;
                case "download-jquants":
                    var jquantsRequest = ReadJson<JQuantsDailyRequest>(
                        Absolute(parsed.Values["request"], "request"));
                    string apiKeyEnvironmentName = parsed.Values["api-key-env"];
                    // Same name rules as ApiKey: 1 to 128 characters, first an ASCII letter or
                    // underscore, then only ASCII letters, digits or underscores. Because && binds
                    // tighter than ||, the check fails on a bad length, a bad first character, or
                    // any bad character.
                    if (apiKeyEnvironmentName.Length is < 1 or > 128 ||
                        !char.IsAsciiLetter(apiKeyEnvironmentName[0]) &&
                        apiKeyEnvironmentName[0] is not '_' ||
                        apiKeyEnvironmentName.Any(character =>
                            !char.IsAsciiLetterOrDigit(character) && character is not '_'))
                        throw new UsageException(
                            "--api-key-env requires an environment variable name, not an API key.");
                    string? apiKey = Environment.GetEnvironmentVariable(
                        apiKeyEnvironmentName);
                    if (string.IsNullOrWhiteSpace(apiKey))
                        throw new UsageException(
                            "Set the variable selected by --api-key-env to your own J-Quants API key. " +
                            "Do not pass the key as a command-line argument.");
                    using (var downloads = new JQuantsDownloadService(workspace))
                        Output(await downloads.DownloadAsync(
                            jquantsRequest, apiKey, token).ConfigureAwait(false));
                    return 0;
                case "verify-jquants":
                    using (var downloads = new JQuantsDownloadService(workspace))
                        Output(await downloads.VerifyDownloadAsync(
                            parsed.Values["id"], token).ConfigureAwait(false));
                    return 0;
                case "compact-storage":
                    var compaction = await new DataCatalog(workspace).CompactStorageAsync(
                        new StorageProgress(), token).ConfigureAwait(false);
                    Output(compaction);
                    // Exit 130 if compaction reports it was cancelled. Exit 0 only when no object
                    // failed and none was skipped; otherwise 1, even though the full result has
                    // already been printed.
                    return compaction.Cancelled ? 130 : compaction.Progress.Failed == 0 &&
                        compaction.Progress.Skipped == 0 ? 0 : 1;
                case "compact-dataset":
                    var datasetCompaction = await new DataCatalog(workspace)
                        .CompactDatasetAsync(parsed.Values["id"], token)
                        .ConfigureAwait(false);
                    Output(datasetCompaction);
                    // Only the "compacted" and "already_compact" statuses count as success; any
                    // other status exits with 1.
                    return datasetCompaction.Status is "compacted" or "already_compact" ? 0 : 1;
                case "reclaim-storage":
                    Output(await new DataCatalog(workspace).ReclaimUnusedStorageObjectsAsync(token)
                        .ConfigureAwait(false));
                    return 0;
                case "export-source":
                case "export-decoded":
                    await new DataCatalog(workspace).ExportSourceAsync(parsed.Values["id"],
                        Absolute(parsed.Values["output"], "output"), parsed.Command == "export-decoded", token)
                        .ConfigureAwait(false);
                    Output(new { status = "exported", id = parsed.Values["id"] });
                    return 0;
                case "list":
                    Output(new DataCatalog(workspace).List());
                    return 0;
                case "compile":
                    return await CompileAsync(parsed.Values, workspace, token).ConfigureAwait(false);
                case "run":
                    var runRequest = ReadJson<WorkspaceRequest>(
                        Absolute(parsed.Values["request"], "request"));
                    string dotnetPath = Absolute(parsed.Values["dotnet"], "dotnet");
                    string workerPath = Absolute(parsed.Values["worker"], "worker");
                    // Checked before the workers directory is given to the worker client, so
                    // worker files are not placed through a symbolic link or other reparse point.
                    CheckOwnedPath(Path.Combine(workspace, "workers"));
                    var service = new WorkspaceService(workspace,
                        new WorkerResearchExecutor(new WorkerClient(
                            dotnetPath,
                            workerPath,
                            Path.Combine(workspace, "workers"))));
                    var outcome = await service.RunAsync(runRequest, token).ConfigureAwait(false);
                    Output(outcome);
                    // A cancelled token returns 130 whatever status the outcome reports. Otherwise
                    // the outcome status maps to an exit code through ExitStatus.
                    return token.IsCancellationRequested ? 130 : ExitStatus(outcome.Status);
                case "runs":
                    Output(new WorkspaceService(workspace, new ReadOnlyExecutor()).ListRuns());
                    return 0;
                case "show":
                    Output(new WorkspaceService(workspace, new ReadOnlyExecutor())
                        .ReadRun(parsed.Values["id"]));
                    return 0;
                default:
                    throw new UsageException("Unknown command.");
            }
        }
        catch (UsageException failure)
        {
            Diagnostic(failure.Message);
            // Shows only the commands listed here. Storage, export and licence commands are
            // accepted elsewhere but are not described in this text.
            Diagnostic("Usage: activation-status --workspace ABS | activation-import --workspace ABS --license ABS | activation-remove --workspace ABS | download-fmp --workspace ABS --request ABS --api-key-env NAME | download-news --workspace ABS --request ABS --api-key-env NAME | verify-history --workspace ABS --id ID | import --workspace ABS --request ABS | download-jquants --workspace ABS --request ABS --api-key-env NAME | verify-jquants --workspace ABS --id ID | list --workspace ABS | compile --workspace ABS --source ABS --name NAME.cs --dotnet ABS --compiler ABS --references ABS --sdk-version 10.0.113 --output ABS | run --workspace ABS --request ABS --dotnet ABS --worker ABS | runs --workspace ABS | show --workspace ABS --id ID");
            return 2;
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            Diagnostic("Cancelled.");
            return 130;
        }
        catch (Exception failure)
        {
            Diagnostic(failure.GetType().Name + ": " + failure.Message);
            // Work interrupted by Ctrl+C may fail with a different exception type, so the token is
            // checked again to keep exit code 130.
            return cancellation.IsCancellationRequested ? 130 : 1;
        }
        finally
        {
            // Removes the handler so Ctrl+C no longer signals this source once the using block has
            // disposed it.
            Console.CancelKeyPress -= handler;
        }
    }
    /// <summary>
    /// Validates the compile options, compiles the source in a scratch folder under the workspace,
    /// and writes the artifact JSON only when compilation succeeded. The compiler result is printed
    /// in all cases, and its status sets the exit code.
    /// </summary>
    private static async Task<int> CompileAsync(Dictionary<string, string> values, string workspace, CancellationToken token)
    {
        string sourcePath, outputPath;
        sourcePath = Absolute(values["source"], "source");
        outputPath = Absolute(values["output"], "output");
        // Checked before compiling so an existing file or directory fails fast. FileMode.CreateNew
        // below still refuses to overwrite if something appears at this path during compilation.
        if (File.Exists(outputPath) || Directory.Exists(outputPath))
        {
            throw new IOException("Artifact output already exists and will not be overwritten.");
        }
        if (values["sdk-version"] != "10.0.113")
        {
            throw new UsageException("This milestone requires --sdk-version 10.0.113.");
        }
        var toolchain = new CompilerToolchain(Absolute(values["dotnet"], "dotnet"), Absolute(values["compiler"],
            "compiler"), Absolute(values["references"], "references"), values["sdk-version"]);
        // Source is limited to 1 MiB. The strict decoder throws on invalid UTF-8 rather than
        // silently replacing bad bytes.
        byte[] sourceBytes = ReadBounded(sourcePath, 1024 * 1024);
        // Skips the three-byte prefix when the file starts with it. Example: a 100-byte file with
        // the prefix decodes bytes 3 to 99, which is 97 bytes.
        string source = StrictUtf8.GetString(sourceBytes, sourceBytes.AsSpan().StartsWith(
            (ReadOnlySpan<byte>)[239, 187, 191]) ? 3 : 0, sourceBytes.Length - (sourceBytes.AsSpan().StartsWith((ReadOnlySpan<byte>)[239, 187, 191]) ? 3 : 0));
        var service = new WorkspaceService(workspace, new ReadOnlyExecutor());
        string scratchParent = Path.Combine(workspace, "compiled");
        CheckOwnedPath(scratchParent);
        var result = await new StrategyCompiler(toolchain).CompileAsync(source,
            values["name"], scratchParent,
            TimeSpan.FromMinutes(10), token).ConfigureAwait(false);
        if (result.Status == "succeeded")
        {
            if (result.Artifact is null)
            {
                throw new InvalidDataException("Compiler success did not include an artifact.");
            }
            byte[] artifactBytes = JsonSerializer.SerializeToUtf8Bytes(result.Artifact,
                Protocol.JsonOptions);
            // CreateNew with FileShare.None makes the write fail rather than replace a file.
            // Flushing to disk means the artifact is on storage before success is printed.
            using var artifact = new FileStream(outputPath,
                FileMode.CreateNew, FileAccess.Write, FileShare.None);
            artifact.Write(artifactBytes);
            artifact.Flush(flushToDisk: true);
        }
        Output(result);
        return ExitStatus(result.Status);
    }

    /// <summary>
    /// Parses "command --name value ..." and requires every option allowed for the command exactly
    /// once. Allowed therefore means required here. Example:
    /// ["show","--workspace","C:\w","--id","r1"] gives ("show", {workspace, id}); leaving out --id
    /// throws "Missing option --id".
    /// </summary>
    private static (string Command, Dictionary<string, string> Values) Parse(string[] args)
    {
        if (args.Length == 0)
        {
            throw new UsageException("A command is required.");
        }
        // An unknown command throws inside this switch, before any option is looked at.
        string[] allowed = args[0] switch
        {
            "import" => ["workspace", "request"],
            "download-jquants" => ["workspace", "request", "api-key-env"],
            "download-fmp" or "download-news" => ["workspace", "request", "api-key-env"],
            "verify-history" => ["workspace", "id"],
            "activation-status" or "activation-remove" => ["workspace"],
            "activation-import" => ["workspace", "license"],
            "verify-jquants" => ["workspace", "id"],
            "list" or "runs" or "compact-storage" or "reclaim-storage" => ["workspace"],
            "compact-dataset" => ["workspace", "id"],
            "export-source" or "export-decoded" => ["workspace", "id", "output"],
            "compile" => ["workspace", "source", "name", "dotnet", "compiler", "references",
                "sdk-version", "output"],
            "run" => ["workspace", "request", "dotnet", "worker"],
            "show" => ["workspace", "id"],
            _ => throw new UsageException("Unknown command: " + args[0])
        };
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        for (int index = 1; index < args.Length; index += 2)
        {
            // Options are read two at a time. Each name must be "--" plus at least one character.
            // Its value must exist, must not start with "--", and must not be blank, so "list
            // --workspace" or "--workspace --id" is rejected.
            if (!args[index].StartsWith("--", StringComparison.Ordinal) ||
                args[index].Length == 2 || index + 1 == args.Length ||
                args[index + 1].StartsWith("--", StringComparison.Ordinal) ||
                string.IsNullOrWhiteSpace(args[index + 1]))
            {
                throw new UsageException("Options must be explicit --name value pairs.");
            }
            string name = args[index][2..];
            if (!allowed.Contains(name, StringComparer.Ordinal))
            {
                throw new UsageException("Unsupported option --" + name);
            }
            // TryAdd fails on a repeated name, so "--id a --id b" is rejected rather than the last
            // value winning.
            if (!values.TryAdd(name, args[index + 1]))
            {
                throw new UsageException("Duplicate option --" + name);
            }
        }
        foreach (string required in allowed)
        {
            if (!values.ContainsKey(required))
            {
                throw new UsageException("Missing option --" + required);
            }
        }
        return (args[0], values);
    }

    /// <summary>
    /// Takes the name of an environment variable, never the key itself, and returns that variable's
    /// value. Names such as "MY_KEY" pass; a string with "-" or one longer than 128 characters is
    /// rejected, which catches most keys pasted in by mistake.
    /// </summary>
    private static string ApiKey(string name)
    {
        if (name.Length is < 1 or > 128 || !char.IsAsciiLetter(name[0]) &&
            name[0] is not '_' || name.Any(character =>
            !char.IsAsciiLetterOrDigit(character) && character is not '_'))
            throw new UsageException("--api-key-env requires an environment variable name, not an API key.");
        string? value = Environment.GetEnvironmentVariable(name);
        if (string.IsNullOrWhiteSpace(value))
            throw new UsageException("Set the named environment variable to your own provider API key. Do not pass credentials on the command line.");
        return value;
    }
    /// <summary>
    /// IsPathFullyQualified rejects both relative and drive-relative paths. GetFullPath then
    /// normalises segments such as "..", so callers get a canonical absolute path.
    /// </summary>
    private static string Absolute(string value, string name)
    {
        if (!Path.IsPathFullyQualified(value))
        {
            throw new UsageException("--" + name + " requires an absolute path.");
        }
        return Path.GetFullPath(value);
    }

    /// <summary>
    /// Requests are capped at MaximumRequestBytes (4 MiB) before they are deserialised. A document
    /// that is the literal null is rejected, so callers never receive null.
    /// </summary>
    private static T ReadJson<T>(string path)
    {
        T? value = JsonSerializer.Deserialize<T>(ReadBounded(path,
            MaximumRequestBytes), Protocol.JsonOptions);
        return value ?? throw new InvalidDataException("Request JSON cannot be null.");
    }

    /// <summary>
    /// Reads a whole file only if its size is between 1 and maximum bytes, so empty files are
    /// rejected too. If the file shrinks during the read, ReadExactly throws; if it grows, the
    /// extra-byte check below throws.
    /// </summary>
    private static byte[] ReadBounded(string path, int maximum)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length is < 1 or > int.MaxValue || stream.Length > maximum)
        {
            throw new InvalidDataException("Input file size is out of bounds.");
        }
        var bytes = new byte[checked((int)stream.Length)];
        stream.ReadExactly(bytes);
        if (stream.ReadByte() != -1)
        {
            throw new InvalidDataException("Input file changed while reading.");
        }
        return bytes;
    }

    /// <summary>
    /// Maps a service status to an exit code: success and completed runs, even those with failures,
    /// give 0; "cancelled" gives 130; any other status gives 1.
    /// </summary>
    private static int ExitStatus(string status) => status switch
    {
        "succeeded" or "completed" or "completed_with_failures" => 0,
        "cancelled" => 130,
        _ => 1
    };

    private static void Output<T>(T value) => Console.Out.WriteLine(JsonSerializer.Serialize(value,
        Protocol.JsonOptions));
    /// <summary>
    /// Limits each message to 8192 characters so a very long exception message cannot flood
    /// standard error.
    /// </summary>
    private static void Diagnostic(string message)
    {
        Console.Error.WriteLine(message.Length > 8192 ? message[..8192] : message);
    }
    /// <summary>
    /// Walks from the full path up to the root and fails if any existing part is a reparse point.
    /// Parts that do not exist yet are skipped, and GetDirectoryName returns null at the root,
    /// which ends the loop.
    /// </summary>
    private static void CheckOwnedPath(string path)
    {
        string? current = Path.GetFullPath(path);
        while (current is not null)
        {
            if ((File.Exists(current) || Directory.Exists(current)) &&
                (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
            {
                throw new IOException("Owned CLI workspace paths cannot traverse symbolic links or reparse points.");
            }
            current = Path.GetDirectoryName(current);
        }
    }

    /// <summary>
    /// Executor for commands that only read or list runs. Every method throws, so a path that tried
    /// to run a strategy here would fail at once.
    /// </summary>
    private sealed class ReadOnlyExecutor : IResearchExecutor
    {
        public Task<WorkerOutcome> InspectAsync(CompiledStrategy artifact, string strategyType,
            IReadOnlyDictionary<string, string> parameters, TimeSpan timeout,
            CancellationToken cancellationToken) =>
            throw new InvalidOperationException("No executor is configured for this read-only command.");

        public Task<WorkerOutcome> RunAsync(CompiledStrategy artifact, ReplayJob job,
            TimeSpan timeout, CancellationToken cancellationToken) =>
            throw new InvalidOperationException("No executor is configured for this read-only command.");
    }
}
