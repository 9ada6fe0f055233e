namespace WelviTor.Desktop;

/// <summary>An owned window that may be running a data operation the owner must not close under.</summary>
public interface IOwnedDataOperationDialog
{
    bool IsOperationActive { get; }
}
