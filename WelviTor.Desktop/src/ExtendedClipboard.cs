using System.Windows;
using System.Windows.Threading;

namespace WelviTor.Desktop;

/// <summary>
/// Copies a secret as text that Windows keeps out of clipboard history and cloud sync, and clears
/// it after ten minutes unless something else was copied meanwhile.
/// </summary>
public static class ExtendedClipboard
{
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(10);

    public static bool TrySetText(string text)
    {
        if (string.IsNullOrEmpty(text)) return false;
        try
        {
            var data = new DataObject();
            data.SetText(text);
            // Registered format names Windows reads to skip history, cloud upload and monitors.
            data.SetData("ExcludeClipboardContentFromMonitorProcessing", new MemoryStream(new byte[4]));
            data.SetData("CanIncludeInClipboardHistory", new MemoryStream(new byte[4]));
            data.SetData("CanUploadToCloudClipboard", new MemoryStream(new byte[4]));
            Clipboard.SetDataObject(data, false);
            var timer = new DispatcherTimer { Interval = Lifetime };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                try { if (Clipboard.ContainsText() && Clipboard.GetText() == text) Clipboard.Clear(); }
                catch (System.Runtime.InteropServices.ExternalException) { }
            };
            timer.Start();
            return true;
        }
        catch (System.Runtime.InteropServices.ExternalException)
        {
            return false;
        }
    }
}
