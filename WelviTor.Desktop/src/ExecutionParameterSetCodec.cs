/*
 * Saves and loads named sets of strategy parameter values as small JSON files. Each file has a
 * fixed set of fields and is tied to a strategy type and a SHA-256 fingerprint of the parameter
 * schema. Saving and loading both go through Create, which checks text lengths and checks the
 * values by passing them to a throwaway ResearchStrategy's ConfigureParameters. Loading reads the
 * whole file, rejects unknown, duplicate or missing fields and any type or fingerprint mismatch,
 * then rebuilds the selection. A stored source key that differs from the current one is kept and
 * flagged for review. Paths must be fully qualified local .qrparams files with no reparse point on
 * the way up.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text.Json;
using System.Security.Cryptography;
using System.Text;
using WelviTor.Execution;
using WelviTor.Studio;
using WelviTor.Strategies;

namespace WelviTor.Desktop;

/// <summary>
/// A detached, strongly typed selection marker. It does not know the active form
/// and its explicit values cannot be silently corrected to another strategy.
/// </summary>
public sealed record ExecutionParameterSelection(
    string DisplayName,
    IReadOnlyDictionary<string, string> Values,
    string SourceKey,
    string StrategyType,
    string SchemaFingerprint,
    string OriginSourceKey,
    bool RequiresCompatibilityReview);

public static class ExecutionParameterSetCodec
{
    public const string Extension = ".qrparams";
    public const int FormatVersion = 1;
    /// <summary>
    /// 4 * 1024 * 1024 = 4,194,304 bytes, enforced on the file length when reading and on the
    /// serialized bytes when saving.
    /// </summary>
    public const int MaximumFileBytes = 4 * 1024 * 1024;
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    /// <summary>
    /// Read requires each of these names exactly once and no others; their order in the file is not
    /// checked.
    /// </summary>
    private static readonly string[] DocumentFields =
    [
        "formatVersion",
        "displayName",
        "sourceKey",
        "strategyType",
        "schemaFingerprint",
        "values"
    ];

    /// <summary>
    /// Schema defaults are overlaid with the source's own parameters and then validated, so an
    /// override whose name is not in the schema changes the count and fails here.
    /// </summary>
    public static Dictionary<string, string> Defaults(ExecutionStrategySource source)
    {
        ArgumentNullException.ThrowIfNull(source);
        var defaults = WorkflowForms.Defaults(source.ParameterSchema);
        foreach (var value in source.Parameters) defaults[value.Key] = value.Value;
        ValidateValues(source, defaults);
        return defaults;
    }

    public static string SchemaFingerprint(ExecutionStrategySource source)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Runs the schema through ConfigureParameters with no values first, so anything that call
        // rejects surfaces before a hash is produced.
        new SchemaValidator(source.ParameterSchema).ConfigureParameters(
            new Dictionary<string, string>(StringComparer.Ordinal));
        // Sorting by name makes the hash independent of schema order, and only these six
        // properties feed it, so other schema changes leave the fingerprint unchanged.
        var material = JsonSerializer.SerializeToUtf8Bytes(
            source.ParameterSchema
                .OrderBy(static value => value.Name, StringComparer.Ordinal)
                .Select(static value => new
                {
                    value.Name,
                    Kind = value.Kind.ToString(),
                    value.DefaultValue,
                    value.Minimum,
                    value.Maximum,
                    value.Step
                }));
        // A 32-byte digest becomes 64 lowercase hex characters, which is the 64-character limit
        // Read applies to schemaFingerprint.
        return Convert.ToHexStringLower(SHA256.HashData(material));
    }

    public static ExecutionParameterSelection Create(
        ExecutionStrategySource source,
        string displayName,
        IReadOnlyDictionary<string, string> values)
    {
        ArgumentNullException.ThrowIfNull(source);
        // These limits match the ones ReadString applies when loading, so anything saved can be
        // read back.
        ValidateMetadata(source.Key, "validated strategy identity", 256);
        ValidateMetadata(source.StrategyType, "strategy type", 512);
        ValidateMetadata(displayName, "parameter set name", 120);
        ValidateValues(source, values);
        // A fresh selection has OriginSourceKey equal to SourceKey and no review flag; Read
        // replaces both with a with-expression.
        return new(
            displayName.Trim(),
            ReadOnly(values),
            source.Key,
            source.StrategyType,
            SchemaFingerprint(source),
            source.Key,
            false);
    }

    public static ExecutionParameterSelection LoadFromPath(
        string path,
        ExecutionStrategySource source)
    {
        using var stream = new FileStream(
            LocalPath(path, mustExist: true), FileMode.Open, FileAccess.Read, FileShare.Read);
        // The length is checked before allocating, so empty files and files over 4,194,304 bytes
        // are rejected without being read.
        if (stream.Length is < 1 or > MaximumFileBytes)
            throw new ArgumentException("The parameter set is empty or exceeds the 4 MB file limit.");

        var bytes = new byte[checked((int)stream.Length)];
        stream.ReadExactly(bytes);
        // Any byte left after reading Length bytes means the file grew during the read; a file
        // that shrank makes ReadExactly throw instead.
        if (stream.ReadByte() != -1)
            throw new ArgumentException(
                "The parameter set changed while it was being read. Choose the file again.");

        return Read(bytes, source);
    }

    public static ExecutionParameterSelection SaveToPath(
        string path,
        ExecutionStrategySource source,
        string displayName,
        IReadOnlyDictionary<string, string> values)
    {
        // Create validates everything before any file is touched, and the trimmed name it returns
        // is what gets written.
        var selection = Create(source, displayName, values);
        var target = LocalPath(path, mustExist: false);
        // These property names must match DocumentFields exactly, or Read will reject the file it
        // just saved.
        var document = new
        {
            formatVersion = FormatVersion,
            displayName = selection.DisplayName,
            sourceKey = selection.SourceKey,
            strategyType = selection.StrategyType,
            schemaFingerprint = selection.SchemaFingerprint,
            values = selection.Values
        };
        // The size is checked after serialization because indentation adds to the byte count.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(document, Json);
        if (bytes.Length > MaximumFileBytes)
            throw new ArgumentException(
                "The parameter set exceeds the 4 MB file limit.");

        var directory = Path.GetDirectoryName(target)!;
        // The temporary file sits in the target's directory, so the move stays on one volume and
        // the target is replaced by a fully written file instead of being written in place.
        var temporary = Path.Combine(
            directory,
            $".qrparams-{Guid.NewGuid():N}.tmp");
        try
        {
            using (var stream = new FileStream(
                temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes);
                // The data is flushed to disk before the move, so the renamed file is not left
                // holding unwritten bytes.
                stream.Flush(flushToDisk: true);
            }
            File.Move(temporary, target, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary name no longer exists, so this only deletes
            // leftovers from a failed write or move.
            if (File.Exists(temporary)) File.Delete(temporary);
        }

        return selection;
    }

    private static ExecutionParameterSelection Read(
        byte[] bytes,
        ExecutionStrategySource source)
    {
        try
        {
            // Nesting deeper than 8 levels throws JsonException, which the catch below turns into
            // the format message.
            using var document = JsonDocument.Parse(bytes, new() { MaxDepth = 8 });
            var root = document.RootElement;
            RequireObject(root, "parameter set");
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // JsonDocument keeps duplicate property names, so enumerating is how duplicates are
            // caught; GetProperty alone would silently pick one.
            foreach (var property in root.EnumerateObject())
            {
                if (!seen.Add(property.Name) || !DocumentFields.Contains(property.Name, StringComparer.Ordinal))
                    throw new ArgumentException(
                        "The parameter set contains duplicate or unsupported fields.");
            }
            // Every name seen is unique and listed, so a count of six means all required fields
            // are present.
            if (seen.Count != DocumentFields.Length)
                throw new ArgumentException(
                    "The parameter set is missing required identity or value fields.");
            // The version must be a JSON number that fits in Int32 and equals 1; a string "1" is
            // rejected.
            if (root.GetProperty("formatVersion") is not
                { ValueKind: JsonValueKind.Number } version
                || !version.TryGetInt32(out var format) || format != FormatVersion)
                throw new ArgumentException(
                    "This parameter set version is not supported. Save a new set using this version of Studio.");

            var displayName = ReadString(root, "displayName", 120);
            var sourceKey = ReadString(root, "sourceKey", 256);
            var strategyType = ReadString(root, "strategyType", 512);
            var schema = ReadString(root, "schemaFingerprint", 64);

            // Strategy type and schema fingerprint must match exactly, while a different source
            // key is still accepted and only flagged.
            if (!string.Equals(strategyType, source.StrategyType, StringComparison.Ordinal))
                throw new ArgumentException(
                    "This parameter set belongs to a different strategy type. Choose a set for the selected strategy.");
            if (!string.Equals(schema, SchemaFingerprint(source), StringComparison.Ordinal))
                throw new ArgumentException(
                    "This parameter set uses a different parameter schema. Review the current fields and save a new set.");

            var valuesElement = root.GetProperty("values");
            RequireObject(valuesElement, "parameter values");
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var property in valuesElement.EnumerateObject())
            {
                // The count is checked before adding, so a 129th entry throws; non-string values
                // and repeated names are rejected too.
                if (values.Count >= 128 ||
                    property.Value.ValueKind != JsonValueKind.String ||
                    !values.TryAdd(property.Name, property.Value.GetString()!))
                    throw new ArgumentException(
                        "Parameter values must be unique named values, with at most 128 entries.");
            }

            // Create re-validates the name and values against the current source and recomputes
            // the fingerprint. The with-expression then records the file's source key and sets the
            // review flag when it differs.
            return Create(source, displayName, values) with
            {
                OriginSourceKey = sourceKey,
                RequiresCompatibilityReview = sourceKey != source.Key
            };
        }
        catch (JsonException)
        {
            // Only JsonException is mapped here; ArgumentExceptions raised by the checks above
            // pass through with their own messages.
            throw new ArgumentException(
                "The selected file is not a valid Studio parameter set. Choose a saved .qrparams file.");
        }
    }

    /// <summary>
    /// A minimal strategy exposing the given schema, so the base class's ConfigureParameters can
    /// serve as the value validator.
    /// </summary>
    private sealed class SchemaValidator(StrategyParameter[] schema) : ResearchStrategy
    {
        public override IReadOnlyList<StrategyParameter> Parameters => schema;
    }

    public static void ValidateValues(
        ExecutionStrategySource source,
        IReadOnlyDictionary<string, string> values)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(values);
        // Equal counts plus every schema name present means no extra keys. For example, schema {a,
        // b} with values {a, c} has count 2 but lacks b, so it is rejected.
        if (values.Count != source.ParameterSchema.Length ||
            source.ParameterSchema.Any(value => !values.ContainsKey(value.Name)))
            throw new ArgumentException(
                "The parameter set must contain every current parameter exactly once. Missing or unknown parameters cannot be applied.");
        new SchemaValidator(source.ParameterSchema)
            .ConfigureParameters(values);
    }

    /// <summary>
    /// Values are copied into a new ordinal dictionary, so later changes to the caller's dictionary
    /// do not reach the selection.
    /// </summary>
    private static IReadOnlyDictionary<string, string> ReadOnly(
        IReadOnlyDictionary<string, string> values) =>
        new ReadOnlyDictionary<string, string>(
            new Dictionary<string, string>(values, StringComparer.Ordinal));

    private static string ReadString(JsonElement root, string name, int maximum)
    {
        var property = root.GetProperty(name);
        if (property.ValueKind != JsonValueKind.String)
            throw new ArgumentException(
                "The parameter set has invalid identity fields.");
        var text = property.GetString()!;
        ValidateMetadata(text, name, maximum);
        return text;
    }

    private static void ValidateMetadata(string value, string label, int maximum)
    {
        // Rejects null, empty or whitespace-only text, text longer than the maximum, and any
        // control character, including tabs and newlines.
        if (string.IsNullOrWhiteSpace(value) || value.Length > maximum ||
            value.Any(char.IsControl))
            throw new ArgumentException(
                $"Enter a valid {label} of at most {maximum} characters.");
    }

    private static void RequireObject(JsonElement element, string label)
    {
        if (element.ValueKind != JsonValueKind.Object)
            throw new ArgumentException(
                $"The {label} must use the supported Studio parameter-set format.");
    }

    private static string LocalPath(string path, bool mustExist)
    {
        // Relative paths and anything starting with two backslashes, such as UNC shares, are
        // refused before the path is normalized.
        if (string.IsNullOrWhiteSpace(path) ||
            !Path.IsPathFullyQualified(path) ||
            path.StartsWith(@"\\", StringComparison.Ordinal))
            throw new ArgumentException(
                "Choose a parameter file on a local drive.");
        var full = Path.GetFullPath(path);
        if (!string.Equals(Path.GetExtension(full), Extension, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException(
                "Choose a Studio parameter set with the .qrparams extension.");
        // Mapped network drives report DriveType.Network, so they are rejected even though the
        // path looks local.
        if (new DriveInfo(Path.GetPathRoot(full)!).DriveType == DriveType.Network)
            throw new ArgumentException(
                "Choose a parameter file on a local drive.");
        if (mustExist && !File.Exists(full))
            throw new ArgumentException(
                "The selected parameter file no longer exists.");
        // The walk starts at the file if it exists, otherwise at its parent folder, and climbs to
        // the root. Missing folders are skipped, and any existing link or junction along the way
        // is refused.
        FileSystemInfo item = File.Exists(full) ? new FileInfo(full) : new DirectoryInfo(Path.GetDirectoryName(full)!);
        for (; item is not null; item = item is FileInfo file ? file.Directory : ((DirectoryInfo)item).Parent)
            if (item.Exists && item.Attributes.HasFlag(FileAttributes.ReparsePoint))
                throw new ArgumentException(
                    "Choose a local parameter file outside linked files or folders.");
        return full;
    }
}
