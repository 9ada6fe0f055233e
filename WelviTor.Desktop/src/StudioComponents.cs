using System.Windows;
using System.Windows.Controls;
using WelviTor.Desktop;

namespace WelviTor.Studio;

/// <summary>Small WPF building blocks shared by the chart dialogs.</summary>
public static class StudioComponents
{
    /// <summary>Places a status line in the error presentation frame that offers Copy details.</summary>
    public static FrameworkElement Wrap(this TextBlock status, string automationId) => ErrorPresentation.Wrap(status, automationId);
}
