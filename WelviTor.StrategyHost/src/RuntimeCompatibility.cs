/*
 * Checks that the engine and strategy API assemblies on disk carry the SHA256 digests recorded in
 * a ToolchainIdentity. VerifyWorker finds those two DLLs beside the worker assembly and passes
 * them to VerifyReferences, which checks each one through Verify. Any mismatch throws, so a caller
 * continues only when both digests match.
 */
using System.Security.Cryptography;

namespace WelviTor.StrategyHost;

/// <summary>
/// Prevents the long-lived Studio and isolated Roslyn/worker processes from
/// applying one strategy contract while executing another implementation.
/// </summary>
public static class RuntimeCompatibility
{
    public static void VerifyWorker(string workerAssemblyPath, ToolchainIdentity identity)
    {
        ArgumentNullException.ThrowIfNull(identity);
        ArgumentException.ThrowIfNullOrWhiteSpace(workerAssemblyPath);
        if (!Path.IsPathFullyQualified(workerAssemblyPath))
        {
            throw new ArgumentException("The worker assembly path must be absolute.");
        }
        if (!File.Exists(workerAssemblyPath))
        {
            throw new FileNotFoundException(
                "The strategy worker is missing. Launch a complete verified Studio bundle.",
                workerAssemblyPath);
        }
        // The engine and API assemblies are expected as siblings of the worker assembly, in its
        // normalised directory.
        var directory = Path.GetDirectoryName(Path.GetFullPath(workerAssemblyPath))!;
        VerifyReferences(
            Path.Combine(directory, "WelviTor.Engine.dll"),
            Path.Combine(directory, "WelviTor.Strategies.dll"),
            identity);
    }

    public static void VerifyReferences(string enginePath, string apiPath, ToolchainIdentity identity)
    {
        ArgumentNullException.ThrowIfNull(identity);
        Verify(enginePath, identity.EngineSha256);
        Verify(apiPath, identity.ApiSha256);
    }

    private static void Verify(string path, string expectedHash)
    {
        // The expected digest must be exactly 64 lowercase hex characters. For example, an
        // uppercase digest fails here as an ArgumentException instead of being reported as a file
        // mismatch.
        if (expectedHash is null || expectedHash.Length != 64 ||
            expectedHash.Any(value => value is not ((>= '0' and <= '9') or (>= 'a' and <= 'f'))))
        {
            throw new ArgumentException("The expected runtime identity must contain lowercase SHA256 digests.");
        }
        // A relative path, a missing file and a differing digest all produce the same error, which
        // names only the file name.
        if (!Path.IsPathFullyQualified(path) || !File.Exists(path) || Protocol.HashFile(path) != expectedHash)
        {
            throw new InvalidDataException(
                $"Strategy runtime mismatch for '{Path.GetFileName(path)}'. The compiler and " +
                "strategy worker must use the same verified build. Close Studio and launch a " +
                "complete verified bundle; do not replace individual DLLs or regenerate a " +
                "manifest around them. SHA256 verification remains enforced.");
        }
    }
}
