namespace WelviTor.Desktop;

public sealed partial class MainWindow
{
    /// <summary>One validation pass over a workflow form: the form and the messages it collected.</summary>
    private struct WorkflowValidationScope(WorkflowFormControls state)
    {
        public readonly WorkflowFormControls state = state;
        public readonly List<string> messages = [];
    }
}
