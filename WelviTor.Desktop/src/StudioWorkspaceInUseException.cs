namespace WelviTor.Desktop;

/// <summary>Another Studio already holds the workspace lease.</summary>
public sealed class StudioWorkspaceInUseException(string workspace, Exception? inner = null)
    : InvalidOperationException($"Another WelviTorer Studio is already using the workspace {workspace}.", inner)
{
    public string Workspace { get; } = workspace;
}
