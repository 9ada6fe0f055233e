/*
 * Compiles one strategy source by running the SDK's csc.dll through dotnet in a fresh private
 * directory and returns a CompilationResult with status succeeded, compilation_failed, cancelled,
 * timed_out or infrastructure_error. CompileAsync validates its inputs and the toolchain layout,
 * then fingerprints the compiler, reference pack, engine and API into a ToolchainIdentity. It
 * writes the source, a global-using file and a response file, and runs the compiler within the
 * remaining time budget. Diagnostics are read from the SARIF log the compiler must produce. The
 * engine, API and worker hashes are rechecked after compiling, and only then is the output DLL
 * hashed into a CompiledStrategy. Exceptions are turned into HOST0001 diagnostics rather than
 * thrown.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using WelviTor.Engine;
using WelviTor.Strategies;

namespace WelviTor.StrategyHost;

/// <summary>
/// Host-owned offline Roslyn lifecycle. Source and filenames are opaque data;
/// every invocation uses one explicit framework-reference profile and SARIF.
/// </summary>
public sealed class StrategyCompiler
{
    /// <summary>
    /// The limit is measured in UTF-8 bytes, not characters.
    /// </summary>
    private const int MaximumSourceBytes = 1024 * 1024;
    /// <summary>
    /// No BOM is written, and invalid text such as an unpaired surrogate throws during encoding,
    /// which ends as infrastructure_error.
    /// </summary>
    private static readonly UTF8Encoding SourceEncoding = new(false, true);

    private readonly CompilerToolchain toolchain;
    /// <summary>
    /// When set, the worker's sibling engine and API DLLs are verified both before and after
    /// compilation.
    /// </summary>
    private readonly string? workerAssemblyPath;

    public StrategyCompiler(CompilerToolchain toolchain, string? workerAssemblyPath = null)
    {
        ArgumentNullException.ThrowIfNull(toolchain);
        this.toolchain = toolchain;
        this.workerAssemblyPath = workerAssemblyPath;
    }

    public async Task<CompilationResult> CompileAsync(
        string sourceText,
        string logicalName,
        string outputRoot,
        TimeSpan timeout,
        CancellationToken cancellationToken = default)
    {
        // The stopwatch starts before validation and hashing, so that work also counts against the
        // timeout.
        var watch = Stopwatch.StartNew();
        // Stays null until the compiler has run; Result then reports empty output and no
        // truncation.
        ProcessOutcome? process = null;
        var diagnostics = new List<CompilerDiagnostic>();
        try
        {
            // The accepted range is above zero up to one hour inclusive. Because this runs inside
            // the try, a zero timeout comes back as infrastructure_error rather than an exception.
            if (timeout <= TimeSpan.Zero || timeout > TimeSpan.FromHours(1))
            {
                throw new ArgumentOutOfRangeException(nameof(timeout), "Timeout must be positive and at most one hour.");
            }
            cancellationToken.ThrowIfCancellationRequested();
            ArgumentNullException.ThrowIfNull(sourceText);
            ValidateLogicalName(logicalName);
            ArgumentException.ThrowIfNullOrWhiteSpace(outputRoot);
            // The size is counted before encoding, so an oversized source is never allocated:
            // 1,048,576 bytes pass, 1,048,577 fail.
            if (SourceEncoding.GetByteCount(sourceText) > MaximumSourceBytes)
            {
                throw new ArgumentException("Strategy source must not exceed 1 MiB of UTF-8 bytes.", nameof(sourceText));
            }
            var sourceBytes = SourceEncoding.GetBytes(sourceText);
            var sourceHash = Protocol.HashBytes(sourceBytes);
            var paths = ValidateToolchain();
            // The same identity is reused for the post-compile checks, so an engine, API or worker
            // file replaced during compilation is detected.
            var identity = new ToolchainIdentity(
                toolchain.SdkVersion,
                Protocol.HashFile(paths.Compiler),
                HashReferences(paths.References),
                Protocol.HashFile(paths.Engine),
                Protocol.HashFile(paths.Api));
            if (workerAssemblyPath is not null)
            {
                RuntimeCompatibility.VerifyWorker(workerAssemblyPath, identity);
            }
            cancellationToken.ThrowIfCancellationRequested();
            // Hashing every reference DLL can use up the budget before the compiler even starts.
            if (watch.Elapsed >= timeout)
            {
                return Result("timed_out");
            }

            // The root is canonical; the private compile directory is generated.
            var root = Path.GetFullPath(outputRoot);
            // A new GUID directory per call keeps concurrent compilations apart. Nothing in this
            // method removes it.
            var directory = Path.Combine(root, "compile-" + Guid.NewGuid().ToString("N"));
            // logicalName has already been validated as a plain filename, so the combined path
            // stays inside the private directory.
            var sourceForCompiler = Path.Combine(directory, logicalName);
            var assemblyPath = Path.Combine(directory, "Strategy.dll");
            var diagnosticsPath = Path.Combine(directory, "diagnostics.sarif");
            // These paths are embedded in double-quoted response-file arguments, where a quote or
            // line break would split or end the argument.
            foreach (var path in paths.References.Append(paths.Engine).Append(paths.Api).Append(directory))
            {
                if (path.IndexOfAny(['"', '\r', '\n', '\0']) >= 0)
                {
                    throw new ArgumentException("Compiler paths cannot contain quotes, line breaks or NUL characters.");
                }
            }
            Directory.CreateDirectory(directory);
            await File.WriteAllBytesAsync(sourceForCompiler, sourceBytes, cancellationToken).ConfigureAwait(false);

            // Every strategy is compiled with a global using of System.Linq supplied by the host.
            var importsDirectory = Path.Combine(directory, "host-imports");
            Directory.CreateDirectory(importsDirectory);
            await File.WriteAllTextAsync(
                Path.Combine(importsDirectory, "QrStrategyImports.g.cs"),
                "global using System.Linq;\n",
                SourceEncoding,
                cancellationToken).ConfigureAwait(false);
            // The output, error log and source paths are relative and resolve against the working
            // directory set below. -nostdlib+ limits references to the explicit pack. -pathmap
            // rewrites the private directory to /_/strategy in the embedded debug data, with = and
            // , escaped by EscapePathMap.
            string[] compilerArguments =
            [
                "-nostdlib+",
                "-nologo", "-target:library", "-deterministic+", "-optimize+", "-debug:embedded", "-nullable:enable",
                "-langversion:14.0", "-utf8output", "-preferreduilang:en-US", "-warn:4",
                "-out:Strategy.dll", "-errorlog:diagnostics.sarif,version=2.1",
                "-pathmap:\"" + EscapePathMap(directory) + "=/_/strategy\"",
                .. paths.References.Select(reference => "-reference:\"" + reference + "\""),
                "-reference:\"" + paths.Engine + "\"",
                "-reference:\"" + paths.Api + "\"",
                "host-imports/QrStrategyImports.g.cs",
                logicalName,
            ];
            // This second check covers every assembled argument, including the logical name and
            // the generated options.
            if (compilerArguments.Any(argument => argument.Any(c => c is '\0' or '\n' or '\r')))
            {
                throw new ArgumentException("Compiler paths cannot contain line breaks or NUL characters.");
            }
            // The response file holds one argument per line.
            await File.WriteAllLinesAsync(
                Path.Combine(directory, "compiler.rsp"),
                compilerArguments,
                SourceEncoding,
                cancellationToken).ConfigureAwait(false);

            // -noconfig skips the compiler's default response file, so only compiler.rsp supplies
            // options.
            var start = ProcessRunner.CreateStartInfo(paths.Dotnet);
            start.WorkingDirectory = directory;
            start.ArgumentList.Add("exec");
            start.ArgumentList.Add(paths.Compiler);
            start.ArgumentList.Add("-noconfig");
            start.ArgumentList.Add("@compiler.rsp");
            // The remaining time is recomputed after the file writes. For example, a 30 s timeout
            // with 29.5 s elapsed gives the process 0.5 s.
            var remaining = timeout - watch.Elapsed;
            if (remaining <= TimeSpan.Zero)
            {
                return Result("timed_out");
            }
            process = await ProcessRunner.RunAsync(start, remaining, cancellationToken).ConfigureAwait(false);
            // A termination error is recorded before status is decided, so it appears in whichever
            // result follows.
            if (process.TerminationError is not null)
            {
                diagnostics.Add(HostDiagnostic("HOST0002", process.TerminationError));
            }
            // Cancellation takes precedence over timeout, and both take precedence over exit-code
            // handling.
            if (process.Cancelled)
            {
                return Result("cancelled");
            }
            if (process.TimedOut)
            {
                return Result("timed_out");
            }
            // Without a clean exit and an exit code, the SARIF log is not read at all.
            if (!process.ProcessExited || process.TerminationError is not null ||
                process.ExitCode is not { } compilerExitCode)
            {
                return Result("infrastructure_error");
            }
            // Throwing here is caught below and reported as HOST0001 infrastructure_error.
            if (!File.Exists(diagnosticsPath))
            {
                throw new InvalidDataException("The selected compiler did not produce the required SARIF diagnostic log.");
            }
            diagnostics.AddRange(ReadDiagnostics(diagnosticsPath, logicalName));
            // Any error-level diagnostic fails the compilation even when the exit code is zero.
            if (compilerExitCode != 0 ||
                diagnostics.Any(item => item.Severity == "error"))
            {
                return Result("compilation_failed");
            }
            // An empty output file is treated the same as a missing one.
            if (!File.Exists(assemblyPath) || new FileInfo(assemblyPath).Length == 0)
            {
                throw new InvalidDataException("The compiler reported success without producing Strategy.dll.");
            }
            // The files are hashed again against the pre-compile identity before the artifact is
            // accepted.
            RuntimeCompatibility.VerifyReferences(paths.Engine, paths.Api, identity);
            if (workerAssemblyPath is not null)
            {
                RuntimeCompatibility.VerifyWorker(workerAssemblyPath, identity);
            }
            var artifact = new CompiledStrategy(
                assemblyPath, Protocol.HashFile(assemblyPath), sourceHash, logicalName, identity);
            return Result("succeeded", artifact);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return Result("cancelled");
        }
        catch (Exception exception)
        {
            // The exception type name is prefixed to the message, and HostDiagnostic truncates the
            // result.
            diagnostics.Add(HostDiagnostic("HOST0001", exception.GetType().Name + ": " + exception.Message));
            return Result("infrastructure_error");
        }

        // The local function captures diagnostics, process and watch, so every result reports the
        // diagnostics and elapsed time at the moment it returns.
        CompilationResult Result(string status, CompiledStrategy? artifact = null) => new(
            status,
            artifact,
            diagnostics.ToArray(),
            process?.StandardOutput ?? "",
            process?.StandardError ?? "",
            process?.OutputTruncated ?? false,
            watch.Elapsed.TotalMilliseconds);
    }

    private ToolchainPaths ValidateToolchain()
    {
        var dotnet = ExistingAbsoluteFile(toolchain.DotnetPath, "DotnetPath");
        var compiler = ExistingAbsoluteFile(toolchain.CompilerPath, "CompilerPath");
        if (!string.Equals(Path.GetFileName(dotnet), "dotnet", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(Path.GetFileName(dotnet), "dotnet.exe", StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("DotnetPath must explicitly select the installed dotnet host.");
        }
        if (!string.Equals(Path.GetFileName(compiler), "csc.dll", StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("CompilerPath must explicitly select an installed SDK csc.dll.");
        }
        ArgumentException.ThrowIfNullOrWhiteSpace(toolchain.SdkVersion);
        var compilerDirectory = new DirectoryInfo(Path.GetDirectoryName(compiler)!);
        // The compiler directory's ancestors are walked upward. For example, a path of the form
        // …/sdk/X/Roslyn/bincore/csc.dll passes only when X equals SdkVersion.
        if (compilerDirectory.Name != "bincore" || compilerDirectory.Parent?.Name != "Roslyn" ||
            compilerDirectory.Parent.Parent?.Name != toolchain.SdkVersion || compilerDirectory.Parent.Parent.Parent?.Name != "sdk")
        {
            throw new ArgumentException("CompilerPath must identify sdk/<SdkVersion>/Roslyn/bincore/csc.dll.");
        }
        ArgumentException.ThrowIfNullOrWhiteSpace(toolchain.ReferenceDirectory);
        if (!Path.IsPathFullyQualified(toolchain.ReferenceDirectory))
        {
            throw new ArgumentException("ReferenceDirectory must be an absolute net10.0 reference-pack path.");
        }
        var referenceRoot = Path.GetFullPath(toolchain.ReferenceDirectory);
        var referenceInfo = new DirectoryInfo(referenceRoot);
        // The version segment between Microsoft.NETCore.App.Ref and ref is not checked by name.
        if (!referenceInfo.Exists || referenceInfo.Name != "net10.0" || referenceInfo.Parent?.Name != "ref" ||
            referenceInfo.Parent.Parent?.Parent?.Name != "Microsoft.NETCore.App.Ref" ||
            referenceInfo.Parent.Parent.Parent.Parent?.Name != "packs")
        {
            throw new ArgumentException(
                "ReferenceDirectory must select packs/Microsoft.NETCore.App.Ref/<version>/ref/net10.0.");
        }
        // Sorting ordinally by file name makes the -reference order and HashReferences independent
        // of directory enumeration order.
        var references = Directory.GetFiles(referenceRoot, "*.dll", SearchOption.TopDirectoryOnly)
            .OrderBy(Path.GetFileName, StringComparer.Ordinal)
            .ToArray();
        if (references.Length == 0 || references.All(path => Path.GetFileName(path) != "System.Runtime.dll"))
        {
            throw new ArgumentException("The selected net10.0 reference pack is incomplete.");
        }
        // The engine and API are taken from where the host loaded its own assemblies, so the
        // strategy is compiled against the same files the host runs.
        var engine = ExistingAbsoluteFile(typeof(ReplayEngine).Assembly.Location, "Engine assembly");
        var api = ExistingAbsoluteFile(typeof(ResearchStrategy).Assembly.Location, "Strategies assembly");
        return new ToolchainPaths(dotnet, compiler, references, engine, api);
    }

    private static string ExistingAbsoluteFile(string value, string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value, name);
        if (!Path.IsPathFullyQualified(value))
        {
            throw new ArgumentException(name + " must be an absolute path.", name);
        }
        // Normalising resolves segments such as "..", so the returned path is the one actually
        // checked for existence.
        var fullPath = Path.GetFullPath(value);
        if (!File.Exists(fullPath))
        {
            throw new FileNotFoundException(name + " does not exist.", fullPath);
        }
        return fullPath;
    }

    private static void ValidateLogicalName(string logicalName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(logicalName, nameof(logicalName));
        // For example, "My-Strategy.cs" and "_x.cs" pass, while ".cs", "a..cs", "x/y.cs" and any
        // non-ASCII name fail.
        if (logicalName.Length > 255 || !logicalName.EndsWith(".cs", StringComparison.Ordinal) ||
            logicalName.Length <= 3 || logicalName.Contains("..", StringComparison.Ordinal) ||
            (!char.IsAsciiLetterOrDigit(logicalName[0]) && logicalName[0] != '_') ||
            logicalName.Any(character => !char.IsAsciiLetterOrDigit(character) && character is not '_' and not '-' and not '.'))
        {
            throw new ArgumentException("LogicalName must be a plain ASCII .cs filename without traversal or directories.", nameof(logicalName));
        }
        // The stem is the text before the first dot, so "con.cs" and "COM1.x.cs" are rejected,
        // while "COM0.cs" passes because the digit must be 1 to 9.
        var stem = logicalName.Split('.')[0];
        if (stem.Equals("CON", StringComparison.OrdinalIgnoreCase) ||
            stem.Equals("PRN", StringComparison.OrdinalIgnoreCase) ||
            stem.Equals("AUX", StringComparison.OrdinalIgnoreCase) ||
            stem.Equals("NUL", StringComparison.OrdinalIgnoreCase) ||
            (stem.Length == 4 && stem[3] is >= '1' and <= '9' &&
             (stem.StartsWith("COM", StringComparison.OrdinalIgnoreCase) ||
              stem.StartsWith("LPT", StringComparison.OrdinalIgnoreCase))))
        {
            throw new ArgumentException("LogicalName must be portable across supported operating systems.", nameof(logicalName));
        }
    }

    /// <summary>
    /// Doubling escapes the pathmap separators. For example, "/tmp/a=b,c" becomes "/tmp/a==b,,c".
    /// </summary>
    private static string EscapePathMap(string path) =>
        path.Replace("=", "==", StringComparison.Ordinal).Replace(",", ",,", StringComparison.Ordinal);

    /// <summary>
    /// Each reference's file name and file hash are written as JSON objects in list order, and the
    /// JSON bytes are hashed. Any rename, addition, removal or content change therefore alters the
    /// digest.
    /// </summary>
    private static string HashReferences(IReadOnlyList<string> references)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartArray();
            foreach (var reference in references)
            {
                writer.WriteStartObject();
                writer.WriteString("name", Path.GetFileName(reference));
                writer.WriteString("sha256", Protocol.HashFile(reference));
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
        return Protocol.HashBytes(stream.ToArray());
    }

    /// <summary>
    /// Reads every results entry of every run in the SARIF log: ruleId, level (defaulting to
    /// warning) and message text, plus only the first location. A missing ruleId or message throws,
    /// which the caller reports as HOST0001.
    /// </summary>
    private static IReadOnlyList<CompilerDiagnostic> ReadDiagnostics(string path, string logicalName)
    {
        using var document = JsonDocument.Parse(File.ReadAllBytes(path));
        var result = new List<CompilerDiagnostic>();
        foreach (var run in document.RootElement.GetProperty("runs").EnumerateArray())
        {
            if (!run.TryGetProperty("results", out var results)) continue;
            foreach (var item in results.EnumerateArray())
            {
                var code = item.GetProperty("ruleId").GetString() ?? "";
                var severity = item.TryGetProperty("level", out var level)
                    ? level.GetString() ?? "warning" : "warning";
                var message = item.GetProperty("message").GetProperty("text").GetString() ?? "";
                string? sourcePath = null;
                int? line = null;
                int? column = null;
                if (item.TryGetProperty("locations", out var locations) && locations.GetArrayLength() > 0)
                {
                    var physical = locations[0].GetProperty("physicalLocation");
                    // The artifact URI is uploader-controlled text.  A successful
                    // parse deliberately replaces it with the fixed logical name.
                    if (physical.TryGetProperty("artifactLocation", out _))
                    {
                        sourcePath = logicalName;
                    }
                    if (physical.TryGetProperty("region", out var region))
                    {
                        // GetInt32 throws if a position is not an integer, which again ends as
                        // infrastructure_error.
                        if (region.TryGetProperty("startLine", out var value)) line = value.GetInt32();
                        if (region.TryGetProperty("startColumn", out value)) column = value.GetInt32();
                    }
                }
                result.Add(new CompilerDiagnostic(code, severity, message, sourcePath, line, column));
            }
        }
        return result;
    }

    /// <summary>
    /// Host diagnostics are always error severity without a location, and their messages are cut to
    /// 8192 characters.
    /// </summary>
    private static CompilerDiagnostic HostDiagnostic(string code, string message) => new(
        code, "error", message.Length <= 8192 ? message : message[..8192], null, null, null);

    /// <summary>
    /// Holds the validated absolute paths; References is already in ordinal file-name order.
    /// </summary>
    private sealed record ToolchainPaths(
        string Dotnet,
        string Compiler,
        string[] References,
        string Engine,
        string Api);
}
