/*
 * Opens an imported input once for reading, checks its length against any imported evidence, and
 * keeps that stream (plus a ProtectedFile on Windows) open so that later replay attempts can test
 * IsCurrent and snapshot the same file through LinkOrCopyAsync. The lease owns both handles and
 * releases them in Dispose, so it must outlive every attempt that uses it.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace WelviTor.StrategyHost;

/// <summary>Holds an imported input open across all replay attempts for its lifetime.</summary>
public sealed class ReplayFileLease : IDisposable
{
    private readonly FileStream handle;
    private readonly ProtectedFile? protection;
    private readonly string path;
    private readonly long length;

    public ReplayFileLease(StreamFile source)
    {
        // Evidence is validated before anything is opened, so a failure here leaves no handle to
        // release.
        source.ImportedEvidence?.Validate();
        path = Path.GetFullPath(source.Path);
        ProtectedFile.RejectLinks(path);
        // Other openers are granted only Read and Delete sharing.
        handle = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
        try
        {
            length = handle.Length;
            var evidence = source.ImportedEvidence;
            if (evidence is not null && length != evidence.StoredBytes)
            {
                throw new InvalidDataException("Imported input length changed.");
            }
            if (OperatingSystem.IsWindows())
            {
                protection = new(path, true);
            }
        }
        catch
        {
            // A throwing constructor never returns an object that callers could dispose, so the
            // stream is closed here before rethrowing.
            handle.Dispose();
            throw;
        }
    }

    public bool IsCurrent
    {
        get
        {
            try
            {
                // The open handle's length must still match the captured one. On Windows the
                // ProtectedFile decides the rest; elsewhere the path must still exist with that
                // same length. An IOException counts as not current.
                return handle.Length == length &&
                    (protection?.IsCurrent() ??
                     (File.Exists(path) && new FileInfo(path).Length == length));
            }
            catch (IOException)
            {
                return false;
            }
        }
    }

    public async Task LinkOrCopyAsync(string destination, string hash, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        ProtectedFile.RejectLinks(destination);
        // A hard link (through ProtectedFile on Windows, libc link returning 0 on Linux) shares
        // the leased content, so no copy or hash is needed.
        if ((OperatingSystem.IsWindows() && ProtectedFile.TryCreateHardLink(destination, path)) ||
            (OperatingSystem.IsLinux() && Link(path, destination) == 0))
        {
            return;
        }
        using var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // CreateNew throws if the destination already exists, so an existing snapshot is never
        // overwritten.
        await using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None,
            65536, FileOptions.Asynchronous);
        // The handle is shared across calls, so it is rewound before every copy.
        handle.Position = 0;
        var buffer = new byte[65536];
        int read;
        while ((read = await handle.ReadAsync(buffer, token).ConfigureAwait(false)) != 0)
        {
            digest.AppendData(buffer, 0, read);
            await output.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
        }
        // The digest covers exactly the bytes written, and it must equal the expected value as
        // lowercase hex.
        if (Convert.ToHexStringLower(digest.GetHashAndReset()) != hash)
        {
            throw new InvalidDataException("Imported input changed during snapshot copy.");
        }
    }

    [DllImport("libc", EntryPoint = "link", SetLastError = true)]
    private static extern int Link(string source, string destination);

    public void Dispose()
    {
        protection?.Dispose();
        handle.Dispose();
    }
}
