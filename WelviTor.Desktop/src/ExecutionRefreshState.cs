namespace WelviTor.Desktop;

public sealed partial class ExecutionWorkspace
{
    /// <summary>One poll of the execution session: set when anything shown has changed.</summary>
    private struct ExecutionRefreshState
    {
        public bool changed;
    }
}
