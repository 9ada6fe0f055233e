/*
 * Starts the Studio desktop app. Velopack update hooks run first. Startup then takes an exclusive
 * workspace lease, builds the session off the UI thread and shows the main window, and any failure
 * becomes an error dialog with exit code 1. The Exit handler releases the lease.
 * BoundedOutcomePreview serializes a workspace outcome into a stream that keeps the first 128 KiB
 * and throws beyond that, so a large outcome gives a clipped preview followed by a notice.
 */
using System.Linq;
using System.Windows;
using WelviTor.Studio;
using WelviTor.StrategyHost;
using WelviTor.Workspace;

namespace WelviTor.Desktop;

public sealed class App : Application
{
    [STAThread]
    public static int Main(string[] args)
    {
        // Runs the Velopack hooks before anything else, but pending updates are not applied
        // automatically at launch.
        Velopack.VelopackApp.Build()
            .SetAutoApplyOnStartup(false)
            .Run();
        StudioWindowChrome.SetApplicationIdentity();
        var application = new App { ShutdownMode = ShutdownMode.OnMainWindowClose };
        StudioWorkspaceLease? workspaceLease = null;
        // The lease stays null if startup failed before taking it, so the dispose is
        // null-conditional.
        application.Exit += (_, _) => workspaceLease?.Dispose();
        application.Startup += async (_, _) =>
        {
            try
            {
                var arguments = RuntimeArguments.Parse(args);
                // Reject a second Studio for the same protected workspace
                // before staging or compiling side-effecting user code.
                workspaceLease = new(arguments.Workspace);
                // Session construction runs on the thread pool, and the await resumes on the UI
                // thread, where the window is created.
                var session = await Task.Run(() => new StudioSession(arguments.ToStudioOptions()));
                var window = new MainWindow(session, null, null, null, ProtectedExecutionProfileStore
                    .ForWorkspace(arguments.ProfileWorkspace), null, true, false, null)
                { UpdateRestartArguments = [.. args] };
                application.MainWindow = window;
                StudioWindowStartup.ActivateOnFirstRender(window);
                window.Show();
            }
            catch (StudioWorkspaceInUseException)
            {
                // Another Studio already holds this workspace, so the app exits quietly with code
                // 0.
                application.Shutdown(0);
            }
            catch (Exception exception)
            {
                // Explicit shutdown keeps the failure dialog from ending the app when it closes,
                // even if it is the only window, so Shutdown(1) sets the exit code.
                application.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                var report = ErrorRecovery.Describe(exception, ErrorContext.General, "Studio could not start");
                if (exception is not StudioWorkspaceInUseException)
                    report = report with
                    {
                        Recovery = report.Recovery
                            + " Launch options: --workspace --dotnet --compiler --references --worker --sdk-version. All path values must be absolute."
                    };
                var failure = ErrorPresentation.CreateDialog(report);
                StudioWindowStartup.ActivateOnFirstRender(failure);
                failure.ShowDialog();
                application.Shutdown(1);
            }
        };
        // Run blocks until shutdown and returns the code passed to Shutdown.
        return application.Run();
    }
}

public static class BoundedOutcomePreview
{
    public const int MaximumBytes = 128 * 1024;

    public static string Create(WorkspaceOutcome outcome)
    {
        using var stream = new PreviewStream();
        var clipped = false;
        try
        {
            System.Text.Json.JsonSerializer.Serialize(
                stream,
                outcome,
                new System.Text.Json.JsonSerializerOptions(Protocol.JsonOptions) { WriteIndented = true });
        }
        catch (PreviewLimitException)
        {
            // When this throws, the stream holds exactly MaximumBytes, the leading part of the
            // JSON.
            clipped = true;
        }
        return System.Text.Encoding.UTF8.GetString(stream.ToArray()) +
            (clipped ? "\n\n[Preview limited to 128 KiB. Complete verified evidence remains in the saved result files.]" : "");
    }

    private sealed class PreviewStream : System.IO.MemoryStream
    {
        public override void Write(byte[] buffer, int offset, int count) =>
            Write(buffer.AsSpan(offset, count));

        public override void Write(ReadOnlySpan<byte> buffer)
        {
            // Keeps only what still fits. For example, with 131000 bytes stored and a 200-byte
            // write, 72 bytes are kept and the exception stops the serializer.
            var allowed = Math.Min(MaximumBytes - (int)Length, buffer.Length);
            base.Write(buffer[..allowed].ToArray(), 0, allowed);
            if (buffer.Length > allowed) throw new PreviewLimitException();
        }
    }

    private sealed class PreviewLimitException : System.IO.IOException;
}
