using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Web.WebView2.Wpf;

namespace WelviTor.Desktop;

public sealed partial class CodeEditor
{
    /// <summary>
    /// Creates the editor surface: a WPF preview of the text that is shown until the packaged
    /// Monaco page reports ready, the WebView2 host and the status line. The browser starts on Loaded.
    /// </summary>
    public CodeEditor(string automationId)
    {
        _web = new WebView2();
        _loading = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(12) };
        _surface = new Grid();
        _ready = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _requests = [];
        _rects = [];
        _text = "";
        _diagnostics = [];
        RuntimeVersion = "";
        InitializationError = "";
        _startupSource = new TextBlock { FontFamily = new FontFamily("Consolas"), FontSize = 13, Margin = new Thickness(12, 8, 12, 8) };
        _startupPreview = new Border();
        _startupLifetime = new CancellationTokenSource();
        _statusSurface = _loading;
        AutomationProperties.SetAutomationId(this, automationId);
        Focusable = true;
        InitializeStartupSurface();
        Content = _surface;
        Loaded += OnLoaded;
    }

    /// <summary>Completes when the editor becomes visible (or is disposed), so startup resumes on the first show.</summary>
    private Task WaitForStartupVisibilityAsync()
    {
        if (IsVisible || _disposed) return Task.CompletedTask;
        var shown = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        DependencyPropertyChangedEventHandler? handler = null;
        handler = (_, _) =>
        {
            if (!IsVisible && !_disposed) return;
            IsVisibleChanged -= handler;
            shown.TrySetResult();
        };
        IsVisibleChanged += handler;
        _startupLifetime.Token.Register(() => shown.TrySetCanceled());
        return shown.Task;
    }
}
