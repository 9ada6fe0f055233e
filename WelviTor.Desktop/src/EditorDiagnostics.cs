/*
 * Runs debounced, compile-only analysis of strategy source and returns detached snapshots tagged
 * with a generation number and a hash of the UTF-8 source. Each AnalyzeAsync call cancels the
 * previous pending call, waits out the debounce, then takes a one-slot semaphore so that only one
 * compile runs at a time. Each compile writes into its own temporary folder, which is deleted
 * afterwards. Cancel, Dispose and every new call bump a shared generation counter, and a snapshot
 * is marked current only if its generation is still the latest when the compile finishes. A hint
 * table turns diagnostic codes into fix advice, and a WebView2 subclass lets the hosted editor
 * receive navigation keys.
 */
using System.Text;
using System.Windows;
using System.Windows.Input;
using Microsoft.Web.WebView2.Core;
using WelviTor.StrategyHost;

namespace WelviTor.Desktop;

/// <summary>A detached, source-bound diagnostic result.</summary>
public sealed record EditorDiagnosticSnapshot(
    long Generation,
    string SourceSha256,
    string LogicalName,
    string Status,
    IReadOnlyList<CompilerDiagnostic> Diagnostics,
    bool IsCurrent)
{
    /// <summary>Compilable strategy types from the exposed compile-only path; never a save artifact.</summary>
    public string[] StrategyTypes { get; init; } = [];
}

/// <summary>Evidence-based human hints for known compiler and inspection codes.</summary>
public static class EditorDiagnosticHints
{
    /// <summary>
    /// Known codes are matched first. An unknown code gets the error hint only when Severity is
    /// exactly "error"; every other severity falls through to the warning text.
    /// </summary>
    public static string For(CompilerDiagnostic diagnostic) => diagnostic.Code switch
    {
        "CS1002" => "Add the missing semicolon at the end of this statement; also inspect the preceding line.",
        "CS1513" => "Close the unmatched block with }. Follow the brace guides to its opening block.",
        "CS1026" => "Add the missing closing parenthesis ). Check the matching opening parenthesis.",
        "CS0103" => "Check this name's spelling and scope, or declare it before use.",
        "CS0246" => "Check the type name and using directive. Only the pinned framework and strategy API references are available.",
        "CS0115" => "Match the base strategy method's exact name, return type and parameters.",
        "CS0534" => "Implement each required abstract member of ResearchStrategy with the compiler's exact signature.",
        "CS1503" or "CS1501" => "Check the called method's parameters and argument types against the strategy API.",
        "CS0266" or "CS0029" => "Use compatible types; convert explicitly only when the intended conversion is correct.",
        "CS1001" => "Supply an identifier, such as a variable, method or type name, at this position.",
        "CS1039" or "CS1010" => "Close the string literal; escape embedded quotes or use an appropriate multiline string.",
        "CS0219" or "CS0168" => "Remove the unused variable or use it in the intended calculation.",
        "CS8602" => "Check this value for null before accessing its members.",
        "CS8618" => "Initialize the non-nullable member or explicitly allow null when appropriate.",
        "HOST0001" or "HOST0002" => "Check the configured .NET SDK and compiler paths in Settings; source editing remains available.",
        "INSPECTION" => "Review the strategy type and parameter declarations, then use Validate C# again.",
        _ when diagnostic.Severity == "error" => "Review the compiler message and the preceding statement. Fix the earliest error, then check again.",
        _ => "Review this compiler warning and confirm that the code expresses the intended behavior.",
    };
}

/// <summary>
///     Debounced, immutable-source compiler analysis. Compile is deliberately not part of this path.
///     A newer source or explicit cancellation atomically supersedes a pending attempt.
/// </summary>
public sealed class EditorDiagnosticsService : IDisposable
{
    private readonly StrategyCompiler _compiler;
    /// <summary>
    /// Serializes compiles across overlapping calls. It is released only by a call that actually
    /// acquired it.
    /// </summary>
    private readonly SemaphoreSlim _serial = new(1, 1);
    /// <summary>
    /// Guards _pending, _generation and _disposed.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Unique per instance, so two services never share a folder.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "WelviTorer-editor-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Token source of the most recent call; a newer call or Cancel cancels it.
    /// </summary>
    private CancellationTokenSource? _pending;
    /// <summary>
    /// Bumped by each AnalyzeAsync, Cancel and Dispose, so any of these makes older snapshots
    /// non-current.
    /// </summary>
    private long _generation;
    private bool _disposed;

    public EditorDiagnosticsService(CompilerToolchain toolchain, string? workerAssemblyPath = null) =>
        _compiler = new StrategyCompiler(toolchain, workerAssemblyPath);

    /// <summary>
    /// Example: calls at 0 ms and 400 ms with the default 650 ms. The second call cancels the first
    /// during its delay, so only the second compiles, starting at about 1050 ms.
    /// </summary>
    public TimeSpan Debounce { get; init; } = TimeSpan.FromMilliseconds(650);

    /// <summary>The service-owned compile-only directory.</summary>
    public string TemporaryRoot => _root;

    public async Task<EditorDiagnosticSnapshot> AnalyzeAsync(string source, string logicalName,
        Action? compiling = null, CancellationToken cancellationToken = default)
    {
        CancellationTokenSource cancellation;
        long generation;
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            _pending?.Cancel();
            // The linked source means either the caller's token or supersession by a newer call
            // cancels this attempt.
            _pending = cancellation =
                CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            generation = ++_generation;
        }

        // The hash is taken before the delay, so a cancelled snapshot still identifies its source.
        var sourceHash = Protocol.HashBytes(Encoding.UTF8.GetBytes(source));
        var compileStarted = false;
        var runRoot = Path.Combine(_root, "analysis-" + Guid.NewGuid().ToString("N"));
        try
        {
            await Task.Delay(Debounce, cancellation.Token).ConfigureAwait(false);
            // If cancellation wins while waiting, nothing is acquired and compileStarted stays
            // false, so finally does not release.
            await _serial.WaitAsync(cancellation.Token).ConfigureAwait(false);
            compileStarted = true;
            // Catches a cancellation that arrived while the slot was being acquired.
            cancellation.Token.ThrowIfCancellationRequested();
            // Because of ConfigureAwait(false), the callback may run off the caller's thread.
            compiling?.Invoke();
            var compile = await Task.Run(() => _compiler.CompileAsync(
                source, logicalName, runRoot, TimeSpan.FromSeconds(30), cancellation.Token),
                cancellation.Token).ConfigureAwait(false);
            bool current;
            lock (_gate)
            {
                // Already false when a later call, Cancel or Dispose ran during the compile, even
                // though the compile finished normally.
                current = !_disposed && generation == _generation && !cancellation.IsCancellationRequested;
            }

            // The diagnostics are copied into an array so the snapshot does not depend on the
            // compile result.
            return new EditorDiagnosticSnapshot(generation, sourceHash, logicalName, compile.Status,
                compile.Diagnostics.ToArray(), current)
            { StrategyTypes = compile.Artifact is not null ? StrategyTypeDiscovery.Read(compile.Artifact) : [] };
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // The filter catches only this attempt's own cancellation; other
            // OperationCanceledExceptions propagate.
            return new EditorDiagnosticSnapshot(generation, sourceHash, logicalName, "cancelled",
                [], false);
        }
        finally
        {
            try
            {
                // Cleanup is best effort; IO and access errors are swallowed.
                if (Directory.Exists(runRoot)) Directory.Delete(runRoot, true);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }

            if (compileStarted) _serial.Release();
            // A newer call may already have replaced _pending, so it is cleared only if it is
            // still this call's source.
            lock (_gate) if (ReferenceEquals(_pending, cancellation)) _pending = null;
            // The source is disposed only after being unlinked under the lock, so Cancel never
            // reaches a disposed source.
            cancellation.Dispose();
            try
            {
                // The shared root is removed only when empty; a concurrent run's folder keeps it
                // alive.
                if (Directory.Exists(_root) && !Directory.EnumerateFileSystemEntries(_root).Any())
                    Directory.Delete(_root);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>Clears pending work; the editor must apply the snapshot generation before replacing markers.</summary>
    public void Cancel()
    {
        lock (_gate)
        {
            // Bumping the generation marks an in-flight result non-current even if its compile is
            // past the cancellation points.
            _generation++;
            _pending?.Cancel();
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            // Repeated calls do nothing.
            if (_disposed) return;
            _disposed = true;
            _generation++;
            _pending?.Cancel();
        }
    }
}

/// <summary>
///     A WebView2 host for the Monaco editor that skips the host's preview handling of
///     page, home/end and arrow navigation keys, so the editor receives them.
/// </summary>
internal sealed class EditorWebView2 : Microsoft.Web.WebView2.Wpf.WebView2
{
    // Intentionally omits Enter/Tab: Monaco owns completion and selection acceptance.
    protected override void OnPreviewKeyDown(KeyEventArgs args)
    {
        // Returning skips the base preview handling; the event is not marked handled.
        if (IsEditorNavigation(args)) return;
        base.OnPreviewKeyDown(args);
    }

    protected override void OnPreviewKeyUp(KeyEventArgs args)
    {
        if (IsEditorNavigation(args)) return;
        base.OnPreviewKeyUp(args);
    }

    private static bool IsEditorNavigation(KeyEventArgs args)
    {
        // When Alt is held, WPF reports Key.System, so SystemKey is used and Alt+arrow
        // combinations also reach the editor.
        var key = args.Key == Key.System ? args.SystemKey : args.Key;
        return key is Key.Prior or Key.Next or Key.End or Key.Home
            or Key.Left or Key.Up or Key.Right or Key.Down;
    }
}
