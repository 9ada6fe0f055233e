/*
 * Reads what a compiled strategy declares about its input data straight from assembly metadata,
 * without loading the assembly, and checks selections and replay configurations against it. Read
 * and ReadData each verify the file's SHA-256 against the artifact, find the strategy type by full
 * metadata name and decode one custom-attribute blob. Validate combines both declarations before
 * any replay data is prepared. StrategyDataRequirement holds the decoded single-symbol declaration
 * and checks file selections and the symbol parameter against it.
 */
using System.Buffers;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Security.Cryptography;
using System.Text;
using WelviTor.Engine;
using WelviTor.Strategies;

namespace WelviTor.StrategyHost;

/// <summary>
/// Allowed and Required are flag sets of data kinds; SymbolParameter names the strategy parameter
/// that must carry the chosen symbol.
/// </summary>
public sealed record StrategyDataRequirement(
    MarketDataKinds Allowed,
    MarketDataKinds Required,
    string SymbolParameter)
{
    public string Description =>
        $"One symbol · allowed: {Allowed} · required: {Required}. Non-overlapping daily files may be combined. {SymbolParameter} must match that symbol.";

    public void ValidateDeclaration()
    {
        // Allowed must be non-empty and within these four kinds, and Required non-empty and within
        // Allowed, so Allowed=Quote|Trade with Required=Bar is rejected.
        const MarketDataKinds allowedMask = MarketDataKinds.Quote | MarketDataKinds.Trade | MarketDataKinds.Bar | MarketDataKinds.JpxAuction;
        // SymbolParameter must look like an identifier: 1 to 64 characters, first an ASCII letter
        // or underscore, the rest ASCII letters, digits or underscores; a null name fails the
        // whitespace check.
        if (Allowed == MarketDataKinds.None || (Allowed & ~allowedMask) != 0 || Required == MarketDataKinds.None || (Required & ~Allowed) != 0
            || string.IsNullOrWhiteSpace(SymbolParameter) || SymbolParameter.Length > 64
            || (!char.IsAsciiLetter(SymbolParameter[0]) && SymbolParameter[0] != '_')
            || SymbolParameter.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '_'))
        {
            throw new InvalidDataException("Invalid single-symbol data requirement declaration.");
        }
    }

    public string ValidateSelection(IEnumerable<(string Symbol, MarketDataKinds Kind)> inputs)
        => ValidateSelectionCore(inputs, requireAll: true);

    public string ValidateDraftSelection(IEnumerable<(string Symbol, MarketDataKinds Kind)> inputs)
        => ValidateSelectionCore(inputs, requireAll: false);

    /// <summary>
    /// All inputs must share one symbol and stay within Allowed; only full validation also demands
    /// every Required kind, so a draft may hold Quote alone when Quote|Trade is required. Returns
    /// that one symbol.
    /// </summary>
    private string ValidateSelectionCore(IEnumerable<(string Symbol, MarketDataKinds Kind)> inputs, bool requireAll)
    {
        ValidateDeclaration();
        var selected = inputs.ToArray();
        var symbols = selected.Select(x => x.Symbol).Distinct(StringComparer.Ordinal).ToArray();
        // Symbols compare ordinally, so "abc" and "ABC" count as two; empty input yields zero
        // symbols and throws as well. The message lists at most 12.
        if (symbols.Length != 1) throw new ArgumentException("This strategy requires exactly one market-data symbol. Select Quote and/or Trade files for the same instrument. Selected: " + string.Join(", ", symbols.Take(12)) + ".");
        var kinds = selected.Aggregate(MarketDataKinds.None, (k, x) => k | x.Kind);
        // Masking the combined kinds with ~Allowed isolates the unsupported ones, e.g. Quote|Bar
        // against Allowed=Quote leaves Bar.
        if ((kinds & ~Allowed) != 0) throw new ArgumentException($"This strategy allows {Allowed}; remove unsupported {kinds & ~Allowed} data for {symbols[0]}.");
        if (requireAll && (kinds & Required) != Required) throw new ArgumentException($"{symbols[0]} is missing required {Required & ~kinds} data. Allowed data: {Allowed}.");
        return symbols[0];
    }

    /// <summary>
    /// The configured value must equal the selected symbol exactly; an absent parameter passes
    /// unless requireParameter is set.
    /// </summary>
    public void ValidateSymbol(string symbol, IReadOnlyDictionary<string, string> parameters, bool requireParameter = false)
    {
        if (parameters.TryGetValue(SymbolParameter, out var configured))
        {
            if (configured != symbol) throw new ArgumentException($"Parameter {SymbolParameter}='{configured}' does not match selected data symbol '{symbol}'. Set {SymbolParameter} to '{symbol}' or choose matching data.");
        }
        else if (requireParameter)
        {
            throw new ArgumentException("The single-symbol declaration names missing parameter '" + SymbolParameter + "'.");
        }
    }
}

public static class StrategyInputRequirements
{
    /// <summary>
    /// Walks declaring types from the innermost outwards and reverses the list, giving
    /// Namespace.Outer+Inner; the namespace kept is the last one read, the outermost type's. The
    /// 128-level cap stops a malformed declaring-type chain from looping without end.
    /// </summary>
    internal static string TypeName(MetadataReader metadata, TypeDefinitionHandle handle)
    {
        var names = new List<string>();
        var namespaceName = "";
        while (!handle.IsNil)
        {
            if (names.Count >= 128) throw new InvalidDataException("Strategy type nesting exceeds the supported bound.");
            var type = metadata.GetTypeDefinition(handle);
            names.Add(metadata.GetString(type.Name));
            namespaceName = metadata.GetString(type.Namespace);
            handle = type.GetDeclaringType();
        }
        names.Reverse();
        return (namespaceName.Length == 0 ? "" : namespaceName + ".") + string.Join("+", names);
    }

    /// <summary>
    /// Returns the execution-feed mode declared on strategyType, or null when the type isn't found
    /// or carries no such attribute.
    /// </summary>
    public static ExecutionFeedMode? Read(CompiledStrategy artifact, string strategyType)
    {
        using var stream = new FileStream(artifact.AssemblyPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The hash is checked on the same open stream that is then parsed; the stream is rewound
        // because hashing read it to the end.
        if (Convert.ToHexStringLower(SHA256.HashData(stream)) != artifact.AssemblySha256) throw new InvalidDataException("Strategy assembly SHA256 mismatch during input preflight.");
        stream.Position = 0;
        using var pe = new PEReader(stream);
        var metadata = pe.GetMetadataReader();
        string Name(TypeDefinitionHandle handle) => TypeName(metadata, handle);
        foreach (var type in metadata.TypeDefinitions)
        {
            if (Name(type) != strategyType) continue;
            ExecutionFeedMode? mode = null;
            foreach (var handle in metadata.GetTypeDefinition(type).GetCustomAttributes())
            {
                var attribute = metadata.GetCustomAttribute(handle);
                // Only a .ctor reference on a type imported from an assembly named
                // WelviTor.Strategies counts; a lookalike attribute defined inside the strategy
                // assembly has a method-definition constructor and is skipped.
                if (attribute.Constructor.Kind != HandleKind.MemberReference) continue;
                var ctor = metadata.GetMemberReference((MemberReferenceHandle)attribute.Constructor);
                if (ctor.Parent.Kind != HandleKind.TypeReference || metadata.GetString(ctor.Name) != ".ctor") continue;
                var typeRef = metadata.GetTypeReference((TypeReferenceHandle)ctor.Parent);
                if (metadata.GetString(typeRef.Namespace) != "WelviTor.Strategies" || metadata.GetString(typeRef.Name) != "RequiresExecutionFeedAttribute"
                    || typeRef.ResolutionScope.Kind != HandleKind.AssemblyReference || metadata.GetString(metadata.GetAssemblyReference((AssemblyReferenceHandle)typeRef.ResolutionScope).Name) != "WelviTor.Strategies") continue;
                var reader = metadata.GetBlobReader(attribute.Value);
                // The blob must be exactly 8 bytes: prolog 1 (2 bytes), the enum argument as Int32
                // (4) and a named-argument count of 0 (2). A second matching attribute also
                // throws.
                if (mode is not null || reader.Length != 8 || reader.ReadUInt16() != 1) throw new InvalidDataException("Invalid execution-feed requirement declaration.");
                var value = (ExecutionFeedMode)reader.ReadInt32();
                if (!Enum.IsDefined(value) || reader.ReadUInt16() != 0) throw new InvalidDataException("Invalid execution-feed requirement declaration.");
                mode = value;
            }
            return mode;
        }
        return null;
    }

    /// <summary>
    /// A single-symbol declaration forces exactly one instrument whose feed mode maps to a kind
    /// within Allowed; then a declared execution feed must be used by every instrument.
    /// </summary>
    public static void Validate(CompiledStrategy artifact, string strategyType, ReplayConfig configuration)
    {
        var data = ReadData(artifact, strategyType);
        if (data is not null)
        {
            if (configuration.Instruments.Length != 1) throw new ArgumentException("This strategy requires exactly one market-data symbol. Combine Quote and Trade for the same symbol; do not select different instruments.");
            // A feed mode without a matching kind maps to None, which the next check rejects.
            MarketDataKinds kind = configuration.Instruments[0].ExecutionFeedMode switch { ExecutionFeedMode.Quote => MarketDataKinds.Quote, ExecutionFeedMode.Trade => MarketDataKinds.Trade, ExecutionFeedMode.BarOpen => MarketDataKinds.Bar, ExecutionFeedMode.JpxAuction => MarketDataKinds.JpxAuction, _ => MarketDataKinds.None };
            if (kind == MarketDataKinds.None || (data.Allowed & kind) == 0) throw new ArgumentException($"This strategy allows {data.Allowed} data; the selected execution feed is {kind}.");
        }
        var needed = Read(artifact, strategyType);
        // All is true for an empty instrument list, so without a single-symbol declaration zero
        // instruments pass.
        if (needed is null || configuration.Instruments.All(x => x.ExecutionFeedMode == needed.Value)) return;
        var actual = string.Join(", ", configuration.Instruments.Select(x => x.ExecutionFeedMode).Distinct());
        var guidance = needed.Value == ExecutionFeedMode.JpxAuction ? " Select prepared JPX auction datasets with opening-auction, session/status and depth evidence. Ordinary quotes, trades and candles cannot substitute for this data." : $" Select datasets configured for {needed}.";
        throw new ArgumentException($"{strategyType} requires {needed} for every instrument; the selected configuration uses {actual}.{guidance} No replay data has been prepared.");
    }

    /// <summary>
    /// Same hash check and attribute filtering as Read, for SingleSymbolDataAttribute; returns null
    /// when absent, and a duplicate or malformed declaration throws.
    /// </summary>
    public static StrategyDataRequirement? ReadData(CompiledStrategy artifact, string strategyType)
    {
        using var stream = new FileStream(artifact.AssemblyPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (Convert.ToHexStringLower(SHA256.HashData(stream)) != artifact.AssemblySha256) throw new InvalidDataException("Strategy assembly SHA256 mismatch during data preflight.");
        stream.Position = 0;
        using var pe = new PEReader(stream);
        var metadata = pe.GetMetadataReader();
        string Name(TypeDefinitionHandle handle)
        {
            var names = new List<string>();
            var namespaceName = "";
            while (!handle.IsNil)
            {
                if (names.Count >= 128) throw new InvalidDataException("Strategy type nesting exceeds the supported bound.");
                var type = metadata.GetTypeDefinition(handle);
                names.Add(metadata.GetString(type.Name));
                namespaceName = metadata.GetString(type.Namespace);
                handle = type.GetDeclaringType();
            }
            names.Reverse();
            return (namespaceName.Length == 0 ? "" : namespaceName + ".") + string.Join("+", names);
        }
        foreach (var type in metadata.TypeDefinitions)
        {
            if (Name(type) != strategyType) continue;
            StrategyDataRequirement? requirement = null;
            foreach (var handle in metadata.GetTypeDefinition(type).GetCustomAttributes())
            {
                var attribute = metadata.GetCustomAttribute(handle);
                if (attribute.Constructor.Kind != HandleKind.MemberReference) continue;
                var ctor = metadata.GetMemberReference((MemberReferenceHandle)attribute.Constructor);
                if (ctor.Parent.Kind != HandleKind.TypeReference || metadata.GetString(ctor.Name) != ".ctor") continue;
                var typeRef = metadata.GetTypeReference((TypeReferenceHandle)ctor.Parent);
                if (metadata.GetString(typeRef.Namespace) != "WelviTor.Strategies" || metadata.GetString(typeRef.Name) != "SingleSymbolDataAttribute"
                    || typeRef.ResolutionScope.Kind != HandleKind.AssemblyReference || metadata.GetString(metadata.GetAssemblyReference((AssemblyReferenceHandle)typeRef.ResolutionScope).Name) != "WelviTor.Strategies") continue;
                var reader = metadata.GetBlobReader(attribute.Value);
                // Blob layout: prolog 1, Allowed and Required as Int32, SymbolParameter as a
                // serialized string, then zero named arguments and no trailing bytes.
                if (requirement is not null || reader.ReadUInt16() != 1) throw new InvalidDataException("Invalid single-symbol data requirement declaration.");
                requirement = new StrategyDataRequirement((MarketDataKinds)reader.ReadInt32(), (MarketDataKinds)reader.ReadInt32(), reader.ReadSerializedString()!);
                if (reader.ReadUInt16() != 0 || reader.RemainingBytes != 0) throw new InvalidDataException("Unsupported named single-symbol requirement arguments.");
                // The enums are cast without range checks, so unknown flag bits are rejected here
                // by the kind mask.
                requirement.ValidateDeclaration();
            }
            return requirement;
        }
        return null;
    }
}
