using System.Runtime.InteropServices;

namespace WelviTor.StrategyHost;

/// <summary>
/// Holds a file open with write sharing denied, so it cannot be changed in place while pinned,
/// and records its length and last write time to tell whether the path still names that file.
/// With allowDelete the path may still be deleted or renamed (IsCurrent then reports it);
/// without it, delete sharing is denied as well. The sharing rules are enforced by Windows;
/// elsewhere they bind only cooperating processes and IsCurrent does the checking.
/// </summary>
public sealed class ProtectedFile : IDisposable
{
    private readonly FileStream handle;
    private readonly string path;
    private readonly DateTime lastWriteUtc;

    public ProtectedFile(string path, bool allowDelete)
    {
        this.path = Path.GetFullPath(path);
        RejectLinks(this.path);
        handle = new FileStream(this.path, FileMode.Open, FileAccess.Read,
            allowDelete ? FileShare.Read | FileShare.Delete : FileShare.Read);
        try
        {
            Length = handle.Length;
            lastWriteUtc = File.GetLastWriteTimeUtc(handle.SafeFileHandle);
        }
        catch
        {
            handle.Dispose();
            throw;
        }
    }

    /// <summary>The length when the file was pinned.</summary>
    public long Length { get; }

    /// <summary>True while the pinned file is unchanged and its path still names it.</summary>
    public bool IsCurrent() => Matches(path);

    /// <summary>
    /// True when another path (such as a hard link) shows this pinned file unchanged: same length
    /// and last write time as the open handle and as when it was pinned, and not a link.
    /// </summary>
    public bool Matches(string other)
    {
        try
        {
            var info = new FileInfo(other);
            return handle.Length == Length && File.GetLastWriteTimeUtc(handle.SafeFileHandle) == lastWriteUtc &&
                info.Exists && info.LinkTarget is null && info.Length == Length && info.LastWriteTimeUtc == lastWriteUtc;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ObjectDisposedException)
        {
            return false;
        }
    }

    /// <summary>Throws when the path exists as a symbolic link or other reparse point.</summary>
    public static void RejectLinks(string path)
    {
        var info = new FileInfo(Path.GetFullPath(path));
        if (info.LinkTarget is not null ||
            ((info.Exists || Directory.Exists(info.FullName)) && (info.Attributes & FileAttributes.ReparsePoint) != 0))
            throw new IOException("Links and reparse points are not accepted: " + info.Name);
    }

    /// <summary>Creates newPath as a hard link to existing; false when the platform or volume refuses.</summary>
    public static bool TryCreateHardLink(string newPath, string existing)
    {
        if (OperatingSystem.IsWindows()) return CreateHardLink(newPath, existing, IntPtr.Zero);
        if (OperatingSystem.IsLinux() || OperatingSystem.IsMacOS()) return Link(existing, newPath) == 0;
        return false;
    }

    [DllImport("kernel32", EntryPoint = "CreateHardLinkW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateHardLink(string fileName, string existingFileName, IntPtr securityAttributes);

    [DllImport("libc", EntryPoint = "link", SetLastError = true)]
    private static extern int Link(string source, string destination);

    public void Dispose() => handle.Dispose();
}
