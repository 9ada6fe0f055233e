/*
 * Collects the parameter names of a saved run, led by the properties the strategy type declares in
 * its compiled assembly. Schema takes the first parameter schema stored with a backtest, a search
 * or a research fold. Names reads property names from the artifact only while its hash still
 * matches the recorded one. It then appends names from that schema, the request's values and
 * domains and every trial, keeping the first occurrence of each name.
 */
namespace WelviTor.Desktop;

using System.Reflection.Metadata;
using WelviTor.StrategyHost;
using WelviTor.Strategies;
using WelviTor.Workspace;

public static class SavedParameterOrder
{
    /// <summary>
    /// Tried in order: backtest response schema, search schema, then the first research fold with a
    /// non-empty training schema; an empty array when none is found.
    /// </summary>
    public static StrategyParameter[] Schema(VerifiedRun saved) =>
        saved.Outcome.Backtest?.Response?.ParameterSchema ??
        saved.Outcome.Search?.Schema ??
        saved.Outcome.Research?.Folds.Select(static f => f.Training?.Schema).FirstOrDefault(static s => s is { Length: > 0 }) ??
        [];

    public static string[] Names(VerifiedRun saved)
    {
        var names = new List<string>();
        var artifact = saved.Request.Artifact;
        try
        {
            using (var source = new FileStream(artifact.AssemblyPath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete))
            {
                // Files over 16 MiB are not read and contribute no property names.
                if (source.Length <= 16 * 1024 * 1024)
                {
                    using var bytes = new MemoryStream();
                    source.CopyTo(bytes);
                    var assemblyBytes = bytes.ToArray();
                    // Names are read only from bytes matching the recorded hash, so a rebuilt file
                    // at the same path is ignored.
                    if (Protocol.HashBytes(assemblyBytes) == artifact.AssemblySha256)
                    {
                        bytes.Position = 0;
                        using var pe = new System.Reflection.PortableExecutable.PEReader(bytes);
                        var reader = pe.GetMetadataReader();
                        // If no type matches, the default nil handle comes back and AddType
                        // ignores it.
                        var type = reader.TypeDefinitions.FirstOrDefault(handle => TypeName(handle) == saved.Request.StrategyType);
                        var visited = new HashSet<System.Reflection.Metadata.TypeDefinitionHandle>();
                        AddType(type);
                        // Base types are walked first, so inherited properties come before the
                        // type's own. Only bases defined in this assembly are followed, and
                        // visited stops repeats.
                        void AddType(System.Reflection.Metadata.TypeDefinitionHandle handle)
                        {
                            if (handle.IsNil || !visited.Add(handle)) return;
                            var definition = reader.GetTypeDefinition(handle);
                            if (definition.BaseType.Kind == System.Reflection.Metadata.HandleKind.TypeDefinition)
                                AddType((System.Reflection.Metadata.TypeDefinitionHandle)definition.BaseType);
                            foreach (var propertyHandle in definition.GetProperties())
                                names.Add(reader.GetString(reader.GetPropertyDefinition(propertyHandle).Name));
                        }
                        // Builds reflection-style names with '+' between nested types and '.'
                        // after the namespace, e.g. Ns.Outer+Inner.
                        string TypeName(System.Reflection.Metadata.TypeDefinitionHandle handle)
                        {
                            var definition = reader.GetTypeDefinition(handle);
                            var declaring = definition.GetDeclaringType();
                            var ns = declaring.IsNil ? reader.GetString(definition.Namespace) : TypeName(declaring);
                            return (ns.Length == 0 ? "" : ns + (declaring.IsNil ? '.' : '+')) + reader.GetString(definition.Name);
                        }
                    }
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or BadImageFormatException or ArgumentException) { }
        // Distinct keeps first occurrences, so declared property order wins and names from these
        // other sources trail behind.
        names.AddRange(Schema(saved).Select(static p => p.Name));
        names.AddRange(saved.Request.Parameters.Keys);
        names.AddRange(saved.Request.Domains.Select(static d => d.Name));
        names.AddRange(ResultsRunSummary.AllTrials(saved.Outcome).SelectMany(static t => t.Candidate.Parameters.Keys));
        return names.Distinct(StringComparer.Ordinal).ToArray();
    }
}
