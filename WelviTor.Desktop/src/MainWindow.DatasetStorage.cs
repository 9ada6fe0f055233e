/*
 * Keeps at most one dataset storage window open: a second request activates the existing one, and
 * closing it clears the reference so the next request opens a new one.
 */
using WelviTor.Studio;
using System.Windows;

namespace WelviTor.Desktop;

public sealed partial class MainWindow
{
    public DatasetStorageWindow? StorageWindow { get; private set; }

    private void OpenDatasetStorage()
    {
        if (StorageWindow is { } window) { window.Activate(); return; }
        var next = new DatasetStorageWindow(this, _session.Catalog, _session.Options.WorkspaceRoot);
        StorageWindow = next;
        next.Closed += (_, _) => StorageWindow = null;
        next.Show();
    }
}
