namespace WelviTor.Desktop;

/// <summary>
/// A workflow page takes its request either from the typed form or from the advanced JSON editor.
/// The other names are the ones callers use for the same two modes.
/// </summary>
public enum WorkflowInputMode
{
    Form,
    AdvancedJson,
    Forms = Form,
    Typed = Form,
    Automatic = Form,
    Script = AdvancedJson
}
