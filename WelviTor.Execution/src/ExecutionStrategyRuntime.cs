/*
 * Loads a compiled strategy assembly into a collectible load context and then creates and
 * configures the strategy instance. Before loading, it checks that the source text, the assembly
 * bytes and the engine and API assemblies hash to the values recorded in the artifact. A phase
 * name decides error handling: failures in the strategy's own constructor or parameter setup
 * become StrategyError diagnostics, while load failures propagate unchanged. Describe reuses the
 * loaded assembly to report later callback failures, and Dispose unloads the context.
 */
using WelviTor.Engine;
using WelviTor.Strategies;
using WelviTor.StrategyHost;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.Loader;
using System.Text;

namespace WelviTor.Execution;

internal sealed class ExecutionStrategyRuntime : IDisposable
{
    private readonly ExecutionStrategySource source;
    private readonly StrategyAssemblyContext loader = new();
    private Assembly? strategyAssembly;
    public ResearchStrategy Strategy { get; }

    public ExecutionStrategyRuntime(ExecutionStrategySource source)
    {
        this.source = source;
        // While the phase is still Load, any exception is rethrown as it is, including hash
        // mismatches and a type that cannot be found.
        string phase = "Load";
        try
        {
            ExecutionProtocol.Text(source.Key, 128);
            ExecutionProtocol.Text(source.StrategyType, 512);
            // Strict UTF-8 without a byte order mark throws on invalid text instead of replacing
            // it, so the hash matches only exact text.
            if (source.Artifact.LogicalName != source.LogicalName
                || Protocol.HashBytes(new UTF8Encoding(false, true).GetBytes(source.SourceText))
                   != source.Artifact.SourceSha256)
                throw ExecutionProtocol.Error("Source", "The selected source does not match its validated artifact.");
            ExecutionProtocol.SafePath(source.Artifact.AssemblyPath);
            // The size is checked before the read, so an oversized file is never pulled into
            // memory.
            if (new FileInfo(source.Artifact.AssemblyPath).Length > 16777216)
                throw ExecutionProtocol.Error("Source", "The strategy assembly exceeds the size bound.");
            var bytes = File.ReadAllBytes(source.Artifact.AssemblyPath);
            if (Protocol.HashBytes(bytes) != source.Artifact.AssemblySha256
                || Protocol.HashFile(typeof(ReplayContext).Assembly.Location) != source.Artifact.Toolchain.EngineSha256
                || Protocol.HashFile(typeof(ResearchStrategy).Assembly.Location) != source.Artifact.Toolchain.ApiSha256)
                throw ExecutionProtocol.Error("Source", "The strategy artifact or engine/API identity changed.");
            // The bytes loaded here are the same bytes that were hashed, so later changes to the
            // file cannot take effect.
            using var stream = new MemoryStream(bytes, false);
            var assembly = loader.LoadFromStream(stream);
            // The assembly is stored before the type checks so that Describe can attribute later
            // failures to it.
            strategyAssembly = assembly;
            var declared = assembly.GetType(source.StrategyType, true)!;
            if (!declared.IsPublic || declared.IsAbstract || !typeof(ResearchStrategy).IsAssignableFrom(declared)
                || declared.GetConstructor(Type.EmptyTypes) is null)
                throw ExecutionProtocol.Error("Source", "The selected type must be a public concrete ResearchStrategy with a public default constructor.");
            phase = "Constructor";
            Strategy = (ResearchStrategy)Activator.CreateInstance(declared)!;
            phase = "ConfigureParameters";
            // Copying the parameters gives the strategy its own map and makes key lookups ordinal
            // and case-sensitive.
            Strategy.ConfigureParameters(new Dictionary<string, string>(source.Parameters, StringComparer.Ordinal));
        }
        catch (Exception error)
        {
            // An ExecutionException or a cancellation keeps its identity even in later phases. The
            // context is unloaded here because Dispose is never reached when the constructor
            // fails.
            var failure = phase == "Load" || error is ExecutionException or OperationCanceledException
                ? error : Describe(error, phase);
            loader.Unload();
            // Capture and Throw keep the original stack trace, so the bare throw after it is never
            // reached.
            ExceptionDispatchInfo.Capture(failure).Throw();
            throw;
        }
    }

    public ExecutionException Describe(Exception error, string callback)
        => ExecutionProtocol.Error("StrategyError", StrategyFailureDiagnostic.Describe(error, strategyAssembly, source.LogicalName, callback));
    public void Dispose() => loader.Unload();

    private sealed class StrategyAssemblyContext : AssemblyLoadContext
    {
        public StrategyAssemblyContext() : base(isCollectible: true) { }
        /// <summary>
        /// The API and engine assemblies resolve to the host's own copies, so ResearchStrategy is
        /// one shared type. Returning null for the listed system names falls back to the default
        /// context, and every other dependency throws.
        /// </summary>
        protected override Assembly? Load(AssemblyName name)
        {
            if (name.Name == typeof(ResearchStrategy).Assembly.GetName().Name) return typeof(ResearchStrategy).Assembly;
            if (name.Name == typeof(ReplayContext).Assembly.GetName().Name) return typeof(ReplayContext).Assembly;
            bool trusted = name.Name?.StartsWith("System.", StringComparison.Ordinal) == true
                || name.Name is "System" or "netstandard" or "mscorlib";
            return trusted ? null : throw ExecutionProtocol.Error("Source", "External strategy dependencies are not supported by execution v1.");
        }
    }
}
