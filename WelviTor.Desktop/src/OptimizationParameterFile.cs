/*
 * Loads, validates and saves optimizer settings files that record, per strategy parameter, whether
 * it is optimized and its range or explicit candidate values, plus the fixed values. Create, Load
 * and Save all end in or begin with Validate, which ties a set to the strategy type and a schema
 * fingerprint, so a file written for a different parameter schema is rejected. Load and Save route
 * the path through LocalPath and share one serializer configuration and one 4 MiB size limit. Save
 * writes to a unique temporary file beside the target and then moves it into place, so a failed
 * write does not truncate an existing file.
 */
using System.IO;
using System.Text.Json;
using WelviTor.Execution;
using WelviTor.Research;
using WelviTor.Strategies;
using WelviTor.StrategyHost;

namespace WelviTor.Desktop;

/// <summary>Exact restart state.</summary>
public sealed record OptimizationParameterDraft(bool Selected, string Minimum, string Maximum, string Step,
    bool ExplicitValues, string[] Values, string? InputError = null, bool RangeEdited = false);

public sealed record OptimizationParameterSet(int FormatVersion, string SourceKey, string StrategyType,
    string SchemaFingerprint, Dictionary<string, string> FixedValues,
    Dictionary<string, OptimizationParameterDraft> Parameters);

public static class OptimizationParameterSetCodec
{
    public const string Extension = ".qroptparams";
    public const int MaximumBytes = 4 * 1024 * 1024;

    /// <summary>
    /// Sorting the parameters by ordinal name makes the hash independent of schema order, while
    /// each name's choices still affect it.
    /// </summary>
    public static string Fingerprint(ExecutionStrategySource source) => Protocol.HashBytes(
        JsonSerializer.SerializeToUtf8Bytes(new
        {
            digest = ExecutionParameterSetCodec.SchemaFingerprint(source),
            parameters = source.ParameterSchema.OrderBy(p => p.Name, StringComparer.Ordinal)
                .Select(p => new { p.Name, choices = p.Choices })
        }, Json));

    public static OptimizationParameterSet Create(ExecutionStrategySource source,
        Dictionary<string, string> fixedValues,
        Dictionary<string, OptimizationParameterDraft> parameters)
    {
        // Copies both dictionaries with ordinal keys and gives each draft its own Values array, so
        // later changes to the caller's collections do not reach the returned set.
        OptimizationParameterSet result = new(1, source.Key, source.StrategyType,
            Fingerprint(source), new(fixedValues, StringComparer.Ordinal),
            parameters.ToDictionary(p => p.Key,
                p => p.Value with { Values = p.Value.Values.ToArray() },
                StringComparer.Ordinal));
        Validate(result, source);
        return result;
    }

    public static void Validate(OptimizationParameterSet set, ExecutionStrategySource source)
    {
        if (set.FormatVersion != 1)
            throw new ArgumentException("Unsupported optimization parameter file version.");
        // Limits the source key to 256 characters with no control characters; the key is not
        // compared with source.Key here.
        if (string.IsNullOrWhiteSpace(set.SourceKey) || set.SourceKey.Length > 256 ||
            set.SourceKey.Any(char.IsControl))
            throw new ArgumentException("The optimization parameter file has an invalid " +
                "source identity.");
        if (set.StrategyType != source.StrategyType || set.SchemaFingerprint != Fingerprint(source))
            throw new ArgumentException("This optimization parameter file belongs to a " +
                "different strategy type or parameter schema. Select a compatible validated " +
                "strategy.");
        ExecutionParameterSetCodec.ValidateValues(source, set.FixedValues);
        // Equal counts plus every schema name being present means the file has no extra keys,
        // assuming schema names are distinct; the 128 cap bounds the per-parameter loop.
        if (set.Parameters.Count != source.ParameterSchema.Length || set.Parameters.Count > 128 ||
            source.ParameterSchema.Any(p => !set.Parameters.ContainsKey(p.Name)))
            throw new ArgumentException("The file must contain every current optimization " +
                "parameter exactly once.");
        foreach (StrategyParameter definition in source.ParameterSchema)
        {
            OptimizationParameterDraft value = set.Parameters[definition.Name];
            // Size limits apply to every parameter, including unselected ones, before any content
            // checks.
            if (value is null || value.Values is null || value.Values.Length > 10_000 ||
                new[] { value.Minimum, value.Maximum, value.Step }.Any(s => s is null || s.Length > 256) ||
                value.Values.Any(s => s is null || s.Length > 65_536) || value.InputError?.Length > 4096)
                throw new ArgumentException($"{definition.Name}: invalid or oversized optimization settings.");
            // Unselected drafts are kept as typed and never parsed, so they may hold text that
            // would not validate.
            if (!value.Selected) continue;
            if (value.InputError is not null)
                throw new ArgumentException($"{definition.Name}: correct its candidate values " +
                    "before saving or loading.");
            // Numeric parameters without explicit values are checked by expanding the range, and
            // the expanded list is discarded. Every other case checks the stored Values list,
            // including non-numeric kinds with ExplicitValues false.
            if (definition.Kind is ParameterKind.Int32 or ParameterKind.Decimal &&
                !value.ExplicitValues) OptimizationParameterValues.Range(definition,
                    value.Minimum, value.Maximum, value.Step);
            else OptimizationParameterValues.Validate(definition, value.Values);
        }
    }

    public static OptimizationParameterSet Load(string path, ExecutionStrategySource source)
    {
        path = LocalPath(path);
        using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length > MaximumBytes) throw new ArgumentException(
            "Optimization parameter files may be at most 4 MiB.");
        // The length was checked against MaximumBytes above, so the cast to int cannot overflow.
        // ReadExactly throws if the file became shorter.
        byte[] bytes = new byte[(int)stream.Length];
        stream.ReadExactly(bytes);
        // Any extra byte means the file grew after its length was taken.
        if (stream.ReadByte() != -1) throw new IOException("The parameter file changed while being read.");
        try
        {
            using JsonDocument document = JsonDocument.Parse(bytes, new JsonDocumentOptions
            {
                MaxDepth = 12
            });
            // Duplicates are rejected on the parsed tree before deserialization, which would
            // otherwise silently keep one of the repeated values.
            RejectDuplicateFields(document.RootElement);
            OptimizationParameterSet? value = JsonSerializer.Deserialize<OptimizationParameterSet>(bytes, Json);
            if (value is null) throw new ArgumentException("The optimization parameter file is empty.");
            Validate(value, source);
            return value;
        }
        catch (JsonException)
        {
            throw new ArgumentException("Invalid optimization parameter file. Choose a saved " +
                ".qroptparams file.");
        }
    }

    public static void Save(string path, OptimizationParameterSet set, ExecutionStrategySource source)
    {
        Validate(set, source);
        path = LocalPath(path);
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(set, Json);
        if (bytes.Length > MaximumBytes) throw new ArgumentException(
            "Optimization parameter files may be at most 4 MiB.");
        // The temporary name sits in the target's directory, so the final Move stays on the same
        // volume.
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // CreateNew fails rather than reuse an existing file with the same name.
            using (FileStream stream = new(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes);
                stream.Flush(flushToDisk: true);
            }
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            // Runs after a failed write or move. After a successful Move the temporary no longer
            // exists, so nothing is deleted.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>
    /// Recurses through nested objects and arrays, checking names ordinally, so keys differing only
    /// in case are not duplicates.
    /// </summary>
    private static void RejectDuplicateFields(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            HashSet<string> names = new(StringComparer.Ordinal);
            foreach (JsonProperty property in element.EnumerateObject())
            {
                if (!names.Add(property.Name)) throw new ArgumentException(
                    "Duplicate fields in optimization parameter file.");
                RejectDuplicateFields(property.Value);
            }
        }
        else if (element.ValueKind == JsonValueKind.Array)
            foreach (JsonElement item in element.EnumerateArray()) RejectDuplicateFields(item);
    }

    private static string LocalPath(string path)
    {
        // The leading double-backslash test rejects UNC and device-style paths that
        // IsPathFullyQualified accepts.
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path) || path.StartsWith(@"\\", StringComparison.Ordinal))
            throw new ArgumentException("Choose an optimization parameter file on a local drive.");
        string full = Path.GetFullPath(path);
        if (!string.Equals(Path.GetExtension(full), Extension, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Use the .qroptparams extension for optimization settings; " +
                ".qrparams contains fixed strategy values only.");
        // The extension check is case-insensitive. The drive type is looked up from the root of
        // the normalized path.
        if (new DriveInfo(Path.GetPathRoot(full)!).DriveType == DriveType.Network)
            throw new ArgumentException("Choose an optimization parameter file on a local drive.");
        // Reject linked leaf and directories before opening or creating beneath
        // them; parent traversal may itself contain system links.
        FileSystemInfo? current =
            File.Exists(full) ? new FileInfo(full) : new DirectoryInfo(Path.GetDirectoryName(full)!);
        // Ancestors that do not exist are skipped but the walk continues upward, ending when
        // Parent returns null at the root.
        while (current is not null)
        {
            if (current.Exists && current.Attributes.HasFlag(FileAttributes.ReparsePoint))
                throw new ArgumentException("Choose an optimization parameter file outside " +
                    "linked files or folders.");
            current = current is FileInfo f ? f.Directory : ((DirectoryInfo)current).Parent;
        }
        return full;
    }

    /// <summary>
    /// Web defaults give camelCase property names. Name matching stays case-sensitive, and unknown
    /// members, nulls in non-nullable members and missing constructor parameters all cause
    /// deserialization to fail.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = false,
        MaxDepth = 12,
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true
    };
}
