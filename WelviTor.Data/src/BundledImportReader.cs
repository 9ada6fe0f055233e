/*
 * Finds the bundled Python reader beside the application and supplies its paths when the caller
 * gives none. TryResolve reads import-reader.json, checks its schema and the platform-specific
 * interpreter path, and checks both files against their recorded SHA256 values. Every listed
 * failure becomes one InvalidDataException with the repair message. Bind either keeps a complete
 * custom reader or swaps in the bundled one.
 */
using System.Text.Json;

namespace WelviTor.Data;

/// <summary>Repair-only Python import reader verified against its pinned hashes.</summary>
public static class BundledImportReader
{
    public const string RepairMessage = "The bundled data reader is missing or damaged. Repair or reinstall QR Studio using the current installer; no separate Python setup is required.";

    public static BinaryImportOptions? TryResolve(string? applicationDirectory = null)
    {
        var root = Path.GetFullPath(applicationDirectory ?? AppContext.BaseDirectory);
        var binding = Path.Combine(root, "import-reader.json");
        // Null is returned only when both files are absent. If the inventory exists without the
        // binding, opening it fails and the repair message is raised.
        if (!File.Exists(binding) && !File.Exists(Path.Combine(root, "installed-inventory.json"))) return null;
        try
        {
            using var stream = File.OpenRead(binding);
            if (stream.Length > 64 * 1024) throw new InvalidDataException();
            using var document = JsonDocument.Parse(stream);
            var relative = OperatingSystem.IsWindows() ? "import-reader/python.exe" : "import-reader/bin/python3.14";
            if (document.RootElement.GetProperty("schemaVersion").GetInt32() != 1 || document.RootElement.GetProperty("pythonRelativePath").GetString() != relative) throw new InvalidDataException();
            var python = Path.Combine(root, relative);
            var bridge = Path.Combine(root, "import_binary_bridge.py");
            var pythonHash = document.RootElement.GetProperty("pythonSha256").GetString();
            var bridgeHash = document.RootElement.GetProperty("bridgeSha256").GetString();
            // A malformed recorded hash fails before any file is hashed.
            if (!BinaryImport.ValidHash(pythonHash) || !BinaryImport.ValidHash(bridgeHash) || BinaryImport.FileHash(python) != pythonHash || BinaryImport.FileHash(bridge) != bridgeHash) throw new InvalidDataException();
            return new BinaryImportOptions(python, bridge, bridgeHash);
        }
        catch (Exception exception) when (exception is InvalidDataException or IOException or FormatException or UnauthorizedAccessException or JsonException or KeyNotFoundException or InvalidOperationException) { throw new InvalidDataException(RepairMessage, exception); }
    }

    /// <summary>Fills omitted importer paths from the running application without accepting half-bound custom paths.</summary>
    public static BinaryImportOptions Bind(BinaryImportOptions? options)
    {
        // A custom reader is accepted only when all three values are non-blank, and it is returned
        // unchanged.
        if (options is not null && !string.IsNullOrWhiteSpace(options.PythonPath) && !string.IsNullOrWhiteSpace(options.BridgePath) && !string.IsNullOrWhiteSpace(options.BridgeSha256)) return options;
        if (options is not null && (!string.IsNullOrWhiteSpace(options.PythonPath) || !string.IsNullOrWhiteSpace(options.BridgePath) || !string.IsNullOrWhiteSpace(options.BridgeSha256))) throw new ArgumentException("A custom reader requires PythonPath, BridgePath and BridgeSha256 together; omit all three to use the bundled reader.");
        var bundled = TryResolve() ?? throw new InvalidDataException(RepairMessage);
        // The bundled paths and hash replace the blanks, and every other option is kept.
        return options is null ? bundled : options with { PythonPath = bundled.PythonPath, BridgePath = bundled.BridgePath, BridgeSha256 = bundled.BridgeSha256 };
    }
}
