namespace WelviTor.Desktop;

/// <summary>
/// Holds the workspace's lock file open without sharing for the life of one Studio, so a second
/// Studio on the same workspace fails with StudioWorkspaceInUseException. The OS drops the lock
/// if the process ends.
/// </summary>
public sealed class StudioWorkspaceLease : IDisposable
{
    public const string LockFileName = ".studio.lock";
    private readonly FileStream _lock;

    public StudioWorkspaceLease(string workspace)
    {
        if (!Path.IsPathFullyQualified(workspace)) throw new ArgumentException("The workspace must be an absolute path.", nameof(workspace));
        Directory.CreateDirectory(workspace);
        var path = Path.Combine(workspace, LockFileName);
        try
        {
            _lock = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.None);
        }
        catch (IOException error) when (File.Exists(path))
        {
            throw new StudioWorkspaceInUseException(workspace, error);
        }
        _lock.SetLength(0);
        var owner = System.Text.Encoding.UTF8.GetBytes(Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture));
        _lock.Write(owner);
        _lock.Flush(true);
    }

    public void Dispose() => _lock.Dispose();
}
