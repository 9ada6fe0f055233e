using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Security.Cryptography;

namespace WelviTor.StrategyHost;

/// <summary>
/// Lists the strategies a compiled artifact declares, from metadata alone: public, concrete,
/// non-generic classes whose base chain reaches WelviTor.Strategies.ResearchStrategy (Robot
/// included). Names use the reflection form that the worker resolves, such as Ns.Outer+Inner.
/// </summary>
public static class StrategyTypeDiscovery
{
    public static string[] Read(CompiledStrategy artifact)
    {
        ArgumentNullException.ThrowIfNull(artifact);
        using var stream = new FileStream(artifact.AssemblyPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Metadata is read only from the exact compiled artifact.
        if (Convert.ToHexStringLower(SHA256.HashData(stream)) != artifact.AssemblySha256) throw new InvalidDataException("Strategy assembly SHA256 mismatch during type discovery.");
        stream.Position = 0;
        using var pe = new PEReader(stream);
        var metadata = pe.GetMetadataReader();
        var result = new List<string>();
        foreach (var handle in metadata.TypeDefinitions)
        {
            var type = metadata.GetTypeDefinition(handle);
            if (!Visible(metadata, type) || (type.Attributes & (TypeAttributes.Abstract | TypeAttributes.Interface)) != 0
                || type.GetGenericParameters().Count != 0 || !DerivesFromStrategy(metadata, type)) continue;
            result.Add(StrategyInputRequirements.TypeName(metadata, handle));
        }
        return [.. result.Order(StringComparer.Ordinal)];
    }

    static bool Visible(MetadataReader metadata, TypeDefinition type)
    {
        // A nested type is reachable only when it and every declaring type are public.
        for (var depth = 0; depth < 128; depth++)
        {
            var visibility = type.Attributes & TypeAttributes.VisibilityMask;
            if (type.GetDeclaringType().IsNil) return visibility == TypeAttributes.Public;
            if (visibility != TypeAttributes.NestedPublic) return false;
            type = metadata.GetTypeDefinition(type.GetDeclaringType());
        }
        throw new InvalidDataException("Strategy type nesting exceeds the supported bound.");
    }

    static bool DerivesFromStrategy(MetadataReader metadata, TypeDefinition type)
    {
        for (var depth = 0; depth < 128; depth++)
        {
            var baseType = type.BaseType;
            switch (baseType.Kind)
            {
                case HandleKind.TypeDefinition:
                    type = metadata.GetTypeDefinition((TypeDefinitionHandle)baseType);
                    continue;
                case HandleKind.TypeReference:
                    // The base is matched by namespace, name and defining assembly, so a
                    // same-named class elsewhere is not a strategy.
                    var reference = metadata.GetTypeReference((TypeReferenceHandle)baseType);
                    return metadata.GetString(reference.Namespace) == "WelviTor.Strategies"
                        && metadata.GetString(reference.Name) is "ResearchStrategy" or "Robot"
                        && reference.ResolutionScope.Kind == HandleKind.AssemblyReference
                        && metadata.GetString(metadata.GetAssemblyReference((AssemblyReferenceHandle)reference.ResolutionScope).Name) == "WelviTor.Strategies";
                default:
                    return false;
            }
        }
        throw new InvalidDataException("Strategy inheritance exceeds the supported bound.");
    }
}
