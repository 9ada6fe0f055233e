namespace WelviTor.Desktop;

/// <summary>Local storage paths with every existing parent directory link (junction or symbolic link) resolved.</summary>
public static class LocalStoragePath
{
    public static string ResolveParentDirectories(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // A relative path is returned as given, so the caller's absolute-path check still sees it.
        if (!Path.IsPathFullyQualified(path)) return path;
        var full = Path.GetFullPath(path);
        var root = Path.GetPathRoot(full) ?? throw new ArgumentException("The storage path has no root.", nameof(path));
        var resolved = root;
        foreach (var part in full[root.Length..].Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
        {
            resolved = Path.Combine(resolved, part);
            var directory = new DirectoryInfo(resolved);
            if (directory.Exists && directory.LinkTarget is not null)
                resolved = directory.ResolveLinkTarget(true)?.FullName ?? resolved;
        }
        return Path.TrimEndingDirectorySeparator(resolved);
    }
}
