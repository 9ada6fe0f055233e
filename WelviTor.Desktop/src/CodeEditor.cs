/*
 * Hosts a Monaco code editor inside a locked-down WebView2 and keeps a C# mirror of its text,
 * selection, undo flags, scroll offsets and cached character rectangles. InitializeAsync checks
 * the packaged assets against a hash manifest, creates a private browser profile, blocks every
 * navigation and request outside the local editor origin, and loads the page. The page's "ready"
 * message starts CompleteStartupAsync, which pushes the text, theme and options, shows a static
 * cover until the control is visible, and checks the rendered DOM before marking the model ready.
 * After that, setters update the mirror first and send commands through Queue and
 * RequestCoreAsync, which match replies by id and stamp each with the current epoch. ApplyState
 * accepts incoming state only for the current epoch and a version that has not gone backwards,
 * while Fail and Dispose cancel startup and settle every pending request.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using WelviTor.StrategyHost;

namespace WelviTor.Desktop;

public sealed partial class CodeEditor : UserControl, IDisposable
{
    /// <summary>
    /// Compared against both the asset manifest and the version the page reports in its ready
    /// message, so the assets and the running script must agree.
    /// </summary>
    public const string MonacoVersion = "0.57.0";
    /// <summary>
    /// EditorHost is the virtual host name mapped to the asset folder; EditorUrl is the only
    /// top-level navigation the browser is allowed to complete.
    /// </summary>
    private const string EditorHost = "editor.welvitor.local";
    private const string EditorUrl = "https://editor.welvitor.local/index.html";
    private readonly WebView2 _web;
    private readonly TextBlock _loading;
    private readonly Grid _surface;
    /// <summary>
    /// Completed by CompleteStartupAsync once the render check passes, faulted by Fail, and
    /// cancelled by Dispose.
    /// </summary>
    private readonly TaskCompletionSource _ready;
    /// <summary>
    /// Pending round trips keyed by request id; an entry leaves the map when its reply arrives,
    /// when RequestCoreAsync finishes, or when Fail or Dispose settles it.
    /// </summary>
    private readonly Dictionary<long, TaskCompletionSource<JsonElement>> _requests;
    /// <summary>
    /// Screen rectangles the page reported, keyed by character index; SetText clears them because
    /// they only describe the previous text.
    /// </summary>
    private readonly Dictionary<int, Rect> _rects;
    private string _text;
    /// <summary>
    /// _lastVersion is the highest page version accepted in the current epoch and is reset to 0 by
    /// every SetText.
    /// </summary>
    private int _start, _length, _caret, _lastVersion;
    /// <summary>
    /// _epoch goes up with every host-side text replacement so that page messages describing older
    /// text are ignored; _requestId only ever increases and gives each request a fresh id.
    /// </summary>
    private long _epoch, _requestId;
    private bool _initializing, _modelReady, _disposed, _dark, _readOnly;
    private IReadOnlyList<CompilerDiagnostic> _diagnostics;
    private string _profileDirectory;
    private readonly TextBlock _startupSource;
    private readonly Border _startupPreview;
    private readonly CancellationTokenSource _startupLifetime;
    private FrameworkElement _statusSurface;
    /// <summary>
    /// Bumped by every StartupStateChanged; CompleteStartupAsync restarts its sync loop whenever
    /// this changes during one of its awaits.
    /// </summary>
    private long _startupRevision;
    /// <summary>
    /// The revision whose cover was last installed in the page; IsStartupPrepared compares it with
    /// _startupRevision.
    /// </summary>
    private long _preparedStartupRevision;
    /// <summary>
    /// Stops a second ready message from starting a startup sync while one is still running.
    /// </summary>
    private bool _synchronizingStartup;

    public event TextChangedEventHandler TextChanged;
    public event Action EditorStateChanged;
    public event Action SaveRequested;
    public event Action<CompilerDiagnostic> DiagnosticSelected;

    public string RuntimeVersion { get; private set; }
    public string InitializationError { get; private set; }
    public bool IsMonacoReady => _modelReady && !_disposed;
    public int BlockedExternalRequests { get; private set; }
    /// <summary>
    /// Tokenizes the mirrored text on every read rather than asking the browser.
    /// </summary>
    public int HighlightedTokenCount => CodeEditing.Tokenize(_text).Count;
    public bool CompletionIsOpen { get; private set; }
    public bool EditorCanUndo { get; private set; }
    public bool EditorCanRedo { get; private set; }
    /// <summary>
    /// Only diagnostics with a positive line number count as markers.
    /// </summary>
    public int DiagnosticMarkerCount => _diagnostics.Count(d => d.Line is > 0);
    public int VisibleGuideCount { get; private set; }
    public double VerticalOffset { get; private set; }
    public double HorizontalOffset { get; private set; }
    /// <summary>
    /// Before the model is ready Queue drops the options command, so the stored flag is what
    /// CompleteStartupAsync later sends.
    /// </summary>
    public bool IsReadOnly { get => _readOnly; set { _readOnly = value; StartupStateChanged(); Queue("options", new { readOnly = value }); } }
    /// <summary>
    /// Normalizes the value, puts the selection at 0 and asks the page to reset its undo history.
    /// </summary>
    public string Text { get => _text; set => SetText(CodeEditing.Normalize(value ?? ""), 0, 0, true); }
    public int SelectionStart { get => _start; set => Select(value, _length); }
    public int SelectionLength { get => _length; set => Select(_start, value); }
    public string SelectedText { get => _text.Substring(_start, _length); set => ReplaceSelection(value); }
    public int CaretIndex { get => _caret; set => Select(value, 0); }
    /// <summary>
    /// Counts newlines plus one, so "" gives 1 and "a\nb" gives 2.
    /// </summary>
    public int LineCount => _text.Count(c => c == '\n') + 1;
    /// <summary>
    /// Result is 1-based. For "ab\ncd" with the caret at 4, one newline comes before it, so the
    /// line start is 3 and the result is (2, 2).
    /// </summary>
    public (int Line, int Column) CaretLocation { get { int line = GetLineIndexFromCharacterIndex(CaretIndex); return (line + 1, CaretIndex - GetCharacterIndexFromLineIndex(line) + 1); } }

    /// <summary>
    /// Throws TimeoutException after 30 seconds, or rethrows the error Fail stored.
    /// </summary>
    public Task WaitForReadyAsync() => _ready.Task.WaitAsync(TimeSpan.FromSeconds(30));

    private async Task InitializeAsync()
    {
        // _initializing is never cleared, so a later Loaded event will not run the setup a second
        // time.
        if (_initializing || _disposed) return;
        _initializing = true;
        try
        {
            string folder = Path.Combine(AppContext.BaseDirectory, "Assets", "Monaco");
            // Hashing every asset runs on the thread pool; the token can only cancel it before it
            // starts.
            await Task.Run(() => VerifyAssets(folder), _startupLifetime.Token);
            if (_disposed) return;
            RuntimeVersion = CoreWebView2Environment.GetAvailableBrowserVersionString();
            // A profile folder unique to this process and instance, which Dispose deletes.
            _profileDirectory = Path.Combine(Path.GetTempPath(), "WelviTorer", "Monaco",
                $"{Environment.ProcessId}-{Guid.NewGuid():N}");
            // The command-line switches stop background traffic such as component updates and
            // sync.
            CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, _profileDirectory,
                new CoreWebView2EnvironmentOptions(
                    "--disable-background-networking --disable-component-update --disable-sync --no-first-run"));
            if (_disposed) return;
            await _web.EnsureCoreWebView2Async(environment);
            if (_disposed) return;
            CoreWebView2 core = _web.CoreWebView2;
            core.Settings.AreHostObjectsAllowed = false;
            core.Settings.AreDefaultScriptDialogsEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsZoomControlEnabled = false;
            core.Settings.IsBuiltInErrorPageEnabled = false;
            core.Settings.IsPasswordAutosaveEnabled = false;
            core.Settings.IsGeneralAutofillEnabled = false;
            core.Settings.AreBrowserAcceleratorKeysEnabled = false;
            // Maps the virtual host to the verified folder and denies cross-origin access to it.
            core.SetVirtualHostNameToFolderMapping(EditorHost, folder, CoreWebView2HostResourceAccessKind.DenyCors);
            // Only an exact, ordinal match of EditorUrl may load; every other top-level navigation
            // is cancelled.
            core.NavigationStarting += (_, args) => { if (!string.Equals(args.Uri, EditorUrl, StringComparison.Ordinal)) args.Cancel = true; };
            // No frame navigation is allowed, so the page cannot load iframes.
            core.FrameNavigationStarting += (_, args) => args.Cancel = true;
            core.NewWindowRequested += (_, args) => args.Handled = true;
            core.DownloadStarting += (_, args) => args.Cancel = true;
            // Grants only clipboard read, and only when the user started it from the editor
            // origin; every other permission is denied.
            core.PermissionRequested += (_, args) => args.State = args.PermissionKind == CoreWebView2PermissionKind.ClipboardRead && args.IsUserInitiated && IsEditorOrigin(args.Uri)
                ? CoreWebView2PermissionState.Allow
                : CoreWebView2PermissionState.Deny;
            core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
            // Every request that does not come from the editor origin is counted and answered with
            // an empty 403 instead of reaching the network.
            core.WebResourceRequested += (_, args) =>
            {
                if (IsEditorOrigin(args.Request.Uri)) return;
                BlockedExternalRequests++;
                args.Response = environment.CreateWebResourceResponse(new MemoryStream(), 403, "External requests are disabled", "Content-Type: text/plain");
            };
            core.WebMessageReceived += WebMessageReceived;
            // A failed page load goes to Fail, which also faults _ready.
            core.NavigationCompleted += (_, args) =>
            {
                if (!args.IsSuccess) Fail($"The packaged Monaco editor could not be loaded ({args.WebErrorStatus}).");
            };
            core.ProcessFailed += (_, args) => Fail($"The editor browser stopped ({args.ProcessFailedKind}). Studio retains the latest synchronized source. Save a copy before restarting; unreported browser edits may be missing.");
            core.Navigate(EditorUrl);
            // Waits for the ready handshake; while the control is hidden, a timeout only pauses
            // the wait until it becomes visible.
            await AwaitStartupOperationAsync(_ready.Task, TimeSpan.FromSeconds(30));
        }
        catch (Exception exception)
        {
            // Asset check errors, environment creation errors and startup timeouts all end up
            // here; Fail records only the first error.
            Fail("Monaco editor is unavailable. Install or repair the official Microsoft Edge WebView2 Evergreen Runtime, then restart Studio. No runtime is downloaded automatically. " + exception.Message);
        }
    }

    public static bool IsEditorOrigin(string uri) => Uri.TryCreate(uri, UriKind.Absolute, out Uri parsed)
        && parsed.Scheme == Uri.UriSchemeHttps && parsed.Host == EditorHost && parsed.Port == 443 && string.IsNullOrEmpty(parsed.UserInfo);

    /// <summary>
    /// Throws InvalidDataException when anything differs: the manifest versions, any listed file's
    /// path, size or hash, or any file on disk that the manifest does not list.
    /// </summary>
    public static void VerifyAssets(string directory)
    {
        string root = Path.GetFullPath(directory);
        using JsonDocument manifest = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(root, "monaco-assets.lock.json")));
        JsonElement lock_ = manifest.RootElement;
        if (lock_.GetProperty("schemaVersion").GetInt32() != 1 || lock_.GetProperty("monacoVersion").GetString() != MonacoVersion
            || lock_.GetProperty("webView2SdkVersion").GetString() != "1.0.4258.31") throw new InvalidDataException("The packaged editor manifest is incompatible.");
        // Starts with the manifest's own name so the final disk scan accepts it; ignoring case
        // also rejects entries that differ only in case.
        HashSet<string> expected = new(StringComparer.OrdinalIgnoreCase) { "monaco-assets.lock.json" };
        foreach (JsonElement file in lock_.GetProperty("files").EnumerateArray())
        {
            string relative = file.GetProperty("path").GetString() ?? "";
            // Rejects empty paths, colons, backslashes, leading slashes, empty, "." or ".."
            // segments and repeats, so "a//b" and "x/../y" both fail.
            if (relative.Length == 0 || relative.Contains(':') || relative.Contains('\\') || relative.StartsWith('/') ||
                relative.Split('/').Any(s => s is "" or "." or "..") || !expected.Add(relative)) throw new InvalidDataException("Unsafe or duplicate editor asset path.");
            string path = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
            // Checks again after full resolution; adding the separator stops a sibling folder
            // whose name merely starts with the root's name from matching.
            if (!path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Editor asset escapes its package.");
            FileInfo info = new(path);
            // Symbolic links are rejected, and the size is checked before the file is read for
            // hashing.
            if (!info.Exists || info.LinkTarget is not null || info.Length != file.GetProperty("bytes").GetInt64()) throw new InvalidDataException($"Editor asset is missing or has changed: {relative}");
            // The hash is lower-case hex compared ordinally, so the manifest must store lower-case
            // digests.
            if (Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(path))) != file.GetProperty("sha256").GetString()) throw new InvalidDataException($"Editor asset hash mismatch: {relative}");
        }
        // Reverse check: any file under the root that the manifest does not list fails, with the
        // path turned into forward slashes to match manifest entries.
        foreach (string path in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
            if (!expected.Contains(Path.GetRelativePath(root, path).Replace('\\', '/')))
                throw new InvalidDataException($"Unexpected editor asset: {Path.GetFileName(path)}");
    }

    /// <summary>
    /// An async void event handler, so every error is caught here and sent to Fail instead of
    /// escaping to the dispatcher.
    /// </summary>
    private async void WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs args)
    {
        // Messages from any other origin, or arriving after disposal, are dropped.
        if (_disposed || !IsEditorOrigin(args.Source)) return;
        try
        {
            using JsonDocument document = JsonDocument.Parse(args.WebMessageAsJson);
            JsonElement message = document.RootElement;
            string kind = message.GetProperty("kind").GetString();
            if (kind == "ready")
            {
                if (message.GetProperty("monacoVersion").GetString() != MonacoVersion) throw new InvalidDataException("Unexpected Monaco version.");
                await CompleteStartupAsync();
                return;
            }
            // Replies and save messages carry a state snapshot too; applying it before the pending
            // request resolves below means an awaiting caller already sees the updated mirror.
            if (_modelReady && kind is "state" or "reply" or "save") ApplyState(message);
            // A save request from older text (a stale epoch) is ignored.
            if (_modelReady && kind == "save" && message.GetProperty("epoch").GetInt64() == _epoch) SaveRequested?.Invoke();
            // The page's index is checked against the host's copy of the list before the
            // diagnostic is raised.
            if (kind == "diagnostic" && message.TryGetProperty("index", out JsonElement index)
                && index.TryGetInt32(out int selected) && selected >= 0 && selected < _diagnostics.Count)
                DiagnosticSelected?.Invoke(_diagnostics[selected]);
            // Any message that carries a known id settles that request; removing it means a
            // repeated reply is ignored.
            if (message.TryGetProperty("id", out JsonElement id) && id.TryGetInt64(out long requestId) && _requests.Remove(requestId, out var pending))
            {
                // The result is cloned because the JsonDocument is disposed when this method
                // returns.
                if (kind == "error") pending.TrySetException(new InvalidOperationException(message.GetProperty("message").GetString()));
                else pending.TrySetResult(message.Clone());
            }
        }
        catch (Exception exception) { Fail("The editor bridge could not synchronize: " + exception.Message); }
    }

    private void ApplyState(JsonElement state)
    {
        // Snapshots from an older epoch, or with no text, are ignored without error.
        if (!state.TryGetProperty("epoch", out JsonElement epoch) || epoch.GetInt64() != _epoch
            || !state.TryGetProperty("text", out JsonElement textElement)) return;
        int version = state.GetProperty("version").GetInt32();
        // An equal version is applied again but a lower one is dropped; after version 5, a late
        // version 4 has no effect.
        if (version < _lastVersion) return;
        _lastVersion = version;
        string next = textElement.GetString() ?? "";
        // The mirror holds LF-only text, which the line and caret helpers rely on.
        if (next.Contains('\r')) throw new InvalidDataException("Editor returned a non-LF source buffer.");
        bool changed = next != _text;
        _text = next;
        // Page offsets are clamped to the new text: with length 10, a start of 12 becomes 10 and
        // the length becomes 0.
        _start = Math.Clamp(state.GetProperty("start").GetInt32(), 0, _text.Length);
        _length = Math.Clamp(state.GetProperty("length").GetInt32(), 0, _text.Length - _start);
        // With no caret in the message, the caret goes to the end of the selection.
        _caret = state.TryGetProperty("caret", out JsonElement caret) ? Math.Clamp(caret.GetInt32(), 0, _text.Length) : _start + _length;
        EditorCanUndo = state.TryGetProperty("canUndo", out JsonElement undo) && undo.GetBoolean();
        EditorCanRedo = state.TryGetProperty("canRedo", out JsonElement redo) && redo.GetBoolean();
        // Scroll offsets fall back to 0 when the page leaves them out.
        VerticalOffset = state.TryGetProperty("scrollTop", out JsonElement top) ? top.GetDouble() : 0;
        HorizontalOffset = state.TryGetProperty("scrollLeft", out JsonElement left) ? left.GetDouble() : 0;
        if (state.TryGetProperty("guideCount", out JsonElement guides)) VisibleGuideCount = guides.GetInt32();
        if (state.TryGetProperty("suggestVisible", out JsonElement visible)) CompletionIsOpen = visible.GetBoolean();
        // Values under "dom" override the top-level guide count and completion flag.
        if (state.TryGetProperty("dom", out JsonElement dom))
        {
            if (dom.TryGetProperty("guideCount", out guides)) VisibleGuideCount = guides.GetInt32();
            if (dom.TryGetProperty("suggestVisible", out visible)) CompletionIsOpen = visible.GetBoolean();
        }
        // Reported rectangles are merged into the cache rather than replacing it.
        if (state.TryGetProperty("rects", out JsonElement rects))
            foreach (JsonElement entry in rects.EnumerateArray())
                _rects[entry.GetProperty("index").GetInt32()] = new Rect(entry.GetProperty("x").GetDouble(), entry.GetProperty("y").GetDouble(),
                    entry.GetProperty("width").GetDouble(), entry.GetProperty("height").GetDouble());
        // TextChanged fires only when the text really differs; EditorStateChanged fires for every
        // accepted snapshot.
        if (changed) TextChanged?.Invoke(this, new TextChangedEventArgs(TextBoxBase.TextChangedEvent, UndoAction.None));
        EditorStateChanged?.Invoke();
    }

    private async Task<JsonElement> RequestCoreAsync(string command, object payload = null, bool startupFrame = false)
    {
        if (_disposed) throw new ObjectDisposedException(nameof(CodeEditor));
        if (_web.CoreWebView2 is null) throw new InvalidOperationException("Monaco has not initialized.");
        long id = ++_requestId;
        TaskCompletionSource<JsonElement> pending = new(TaskCreationOptions.RunContinuationsAsynchronously);
        // The payload is turned into a dictionary through JSON so that id, epoch and command can
        // be added; those keys overwrite any payload property with the same name.
        Dictionary<string, object> envelope = payload is null ? new()
            : JsonSerializer.Deserialize<Dictionary<string, object>>(JsonSerializer.Serialize(payload));
        envelope["id"] = id; envelope["epoch"] = _epoch; envelope["command"] = command;
        // Registered before posting so that a reply arriving at once still finds its entry.
        _requests.Add(id, pending);
        _web.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(envelope));
        try
        {
            // Startup requests tolerate timeouts while the control is hidden and keep waiting for
            // the same reply.
            if (startupFrame)
            {
                await AwaitStartupOperationAsync(pending.Task, TimeSpan.FromSeconds(10));
                return await pending.Task;
            }
            // Outside startup a missing reply throws TimeoutException after 10 seconds.
            return await pending.Task.WaitAsync(TimeSpan.FromSeconds(10));
        }
        finally { _requests.Remove(id); }
    }

    /// <summary>
    /// Fire-and-forget command. It does nothing before the model is ready, because
    /// CompleteStartupAsync sends the stored state then; errors after disposal are ignored and all
    /// others go to Fail.
    /// </summary>
    private async void Queue(string command, object payload = null)
    {
        if (!_modelReady || _disposed) return;
        try { await RequestCoreAsync(command, payload); }
        catch (Exception exception) { if (!_disposed) Fail("The editor operation could not finish: " + exception.Message); }
    }

    public async Task FlushAsync()
    {
        if (_disposed) throw new ObjectDisposedException(nameof(CodeEditor));
        // Returns at once for an editor that is hidden and not started, instead of waiting 30
        // seconds; if a startup error is recorded, the wait below rethrows it.
        if (!_modelReady && !IsVisible && InitializationError.Length == 0) return;
        await WaitForReadyAsync();
        // The flush reply carries a snapshot that is applied before this await finishes, so the
        // mirror is current afterwards.
        await RequestCoreAsync("flush");
    }

    /// <summary>
    /// Flushes first so the inspection describes the latest page state.
    /// </summary>
    public async Task<JsonElement> InspectAsync(params int[] indices)
    {
        await FlushAsync();
        return await RequestCoreAsync("inspect", new { indices });
    }
    public async Task PerformActionAsync(string action) { await WaitForReadyAsync(); await RequestCoreAsync("action", new { action }); }
    /// <summary>
    /// Writes a PNG of the browser view to the caller's stream, which the caller keeps owning.
    /// </summary>
    public async Task CapturePreviewAsync(Stream output) { await WaitForReadyAsync(); await _web.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, output); }

    /// <summary>
    /// Raising the epoch makes any snapshot the page sent for the previous text stale; the caret
    /// always goes to the end of the new selection.
    /// </summary>
    private void SetText(string value, int start, int length, bool resetUndo)
    {
        bool changed = value != _text;
        _text = value; _epoch++; _lastVersion = 0; _rects.Clear();
        _start = Math.Clamp(start, 0, value.Length);
        _length = Math.Clamp(length, 0, value.Length - _start);
        _caret = _start + _length;
        StartupStateChanged();
        // Before the model is ready this is dropped, and the startup sync sends _text instead.
        Queue("setText", new { text = _text, selectionStart = _start, selectionLength = _length, resetUndo });
        if (changed) TextChanged?.Invoke(this, new TextChangedEventArgs(TextBoxBase.TextChangedEvent, UndoAction.None));
        EditorStateChanged?.Invoke();
    }

    public void ApplyEditorTheme(StudioThemeMode mode) { _dark = mode == StudioThemeMode.Dark; StartupStateChanged(); Queue("theme", new { dark = _dark }); }

    /// <summary>
    /// Keeps a copy so the indices in later diagnostic messages refer to the list that was sent;
    /// the current text goes along with the markers.
    /// </summary>
    public void SetDiagnostics(IReadOnlyList<CompilerDiagnostic> diagnostics)
    {
        _diagnostics = diagnostics.ToArray();
        Queue("diagnostics", new
        {
            text = _text,
            diagnostics = diagnostics.Select(d => new { severity = d.Severity, code = d.Code, message = d.Message + "\n" + EditorDiagnosticHints.For(d), line = d.Line, column = d.Column }).ToArray()
        });
    }

    /// <summary>
    /// The caret goes to the end: "ab" plus "c" gives "abc" with the caret at 3, and the undo
    /// history is kept.
    /// </summary>
    public void AppendText(string text) { var inserted = CodeEditing.Normalize(text); SetText(_text + inserted, _text.Length + inserted.Length, 0, false); }
    public void Clear() => Text = "";
    /// <summary>
    /// Clamps to the mirror's text, updates local state first and then tells the page without
    /// scrolling.
    /// </summary>
    public void Select(int start, int length) { _start = Math.Clamp(start, 0, _text.Length); _length = Math.Clamp(length, 0, _text.Length - _start); _caret = _start + _length; StartupStateChanged(); Queue("select", new { start = _start, length = _length, scroll = false }); EditorStateChanged?.Invoke(); }
    /// <summary>
    /// Text "hello" with start 1 and length 3, replaced by "X", becomes "hXo" with the caret at 2.
    /// </summary>
    public void ReplaceSelection(string replacement) { replacement = CodeEditing.Normalize(replacement); SetText(_text[.._start] + replacement + _text[(_start + _length)..], _start + replacement.Length, 0, false); }
    public void ApplyEdit(CodeEdit edit) => SetText(edit.Text, edit.SelectionStart, edit.SelectionLength, false);
    /// <summary>
    /// Editing actions run in the page, and their effect returns through the next state snapshot.
    /// </summary>
    public void IndentSelection(bool unindent = false) => Queue("action", new { action = unindent ? "outdent" : "indent" });
    public void InsertIndentedNewLine() => Queue("action", new { action = "newline" });
    public void ToggleLineComment() => Queue("action", new { action = "comment" });
    public void Undo() => Queue("action", new { action = "undo" });
    public void Redo() => Queue("action", new { action = "redo" });
    public void ShowCompletions() => Queue("action", new { action = "suggest" });
    public void AcceptCompletion() => Queue("action", new { action = "acceptSuggestion" });
    public void OpenFind(bool replace) => Queue("action", new { action = replace ? "replace" : "find" });
    public void RefreshSyntax() { }
    /// <summary>
    /// Counts newlines before the clamped index, which gives a 0-based line.
    /// </summary>
    public int GetLineIndexFromCharacterIndex(int index) => _text.AsSpan(0, Math.Clamp(index, 0, _text.Length)).Count('\n');
    public int GetCharacterIndexFromLineIndex(int line) { if (line < 0 || line >= LineCount) return -1; int start = 0; for (int i = 0; i < line; i++) start = _text.IndexOf('\n', start) + 1; return start; }
    /// <summary>
    /// A cache miss returns Rect.Empty and asks the page to measure, so a later call can find the
    /// rectangle.
    /// </summary>
    public Rect GetRectFromCharacterIndex(int index) { if (_rects.TryGetValue(index, out Rect rect)) return rect; Queue("inspect", new { indices = new[] { index } }); return Rect.Empty; }
    /// <summary>
    /// Turns the 0-based line into a clamped 1-based one: 0 gives 1, and 99 in a 3-line text gives
    /// 3.
    /// </summary>
    public void ScrollToLine(int line) => Queue("revealLine", new { line = Math.Clamp(line + 1, 1, LineCount) });
    public void ScrollToHome() => ScrollToVerticalOffset(0);
    /// <summary>
    /// The offset is set locally at once; the page's next snapshot overwrites it with the real
    /// value.
    /// </summary>
    public void ScrollToVerticalOffset(double offset) { VerticalOffset = Math.Max(0, offset); Queue("scroll", new { top = VerticalOffset, left = HorizontalOffset }); }
    public void ScrollToHorizontalOffset(double offset) { HorizontalOffset = Math.Max(0, offset); Queue("scroll", new { top = VerticalOffset, left = HorizontalOffset }); }

    /// <summary>
    /// True once the model is ready, or once the cover has been installed for the current startup
    /// revision.
    /// </summary>
    public bool IsStartupPrepared => !_disposed && InitializationError.Length == 0
        && (_modelReady || _preparedStartupRevision > 0 && _preparedStartupRevision == _startupRevision);

    /// <summary>
    /// The preview, browser and status layer stack in that order; the browser stays hidden and
    /// ignores clicks until startup completes.
    /// </summary>
    private void InitializeStartupSurface()
    {
        AutomationProperties.SetAutomationId(_startupPreview, "MonacoStartupPreview");
        AutomationProperties.SetAutomationId(_startupSource, "MonacoStartupSource");
        AutomationProperties.SetName(_startupSource, "Current strategy source");
        _startupPreview.Child = _startupSource;
        _web.Visibility = Visibility.Hidden;
        _web.IsHitTestVisible = false;
        _statusSurface = ErrorPresentation.Wrap(_loading, "MonacoStatus", null);
        _statusSurface.Visibility = Visibility.Collapsed;
        _surface.Children.Add(_startupPreview);
        _surface.Children.Add(_web);
        _surface.Children.Add(_statusSurface);
        StartupStateChanged();
    }

    /// <summary>
    /// Each call raises the revision, which makes a running startup sync start over, and recolours
    /// the host surfaces to match the page cover.
    /// </summary>
    private void StartupStateChanged()
    {
        _startupRevision++;
        Color background = _dark ? Color.FromRgb(16, 25, 37) : Color.FromRgb(247, 249, 252);
        Color foreground = _dark ? Color.FromRgb(228, 238, 252) : Color.FromRgb(24, 48, 78);
        _web.DefaultBackgroundColor = System.Drawing.Color.FromArgb(background.R, background.G, background.B);
        _surface.Background = new SolidColorBrush(background);
        _startupPreview.Background = _surface.Background;
        _startupSource.Foreground = new SolidColorBrush(foreground);
        // After startup the preview is hidden, so its text stops following the mirror.
        if (!_modelReady) _startupSource.Text = _text;
    }

    private async Task CompleteStartupAsync()
    {
        // Runs at most once successfully, and not after an error or disposal.
        if (_synchronizingStartup || _modelReady || _disposed || InitializationError.Length != 0) return;
        _synchronizingStartup = true;
        try
        {
            JsonElement inspected;
            // After each await the revision is checked again; if text, selection, theme or
            // read-only changed meanwhile, the whole sequence starts over so the page ends up with
            // the latest values.
            while (true)
            {
                _startupLifetime.Token.ThrowIfCancellationRequested();
                // The browser stays hidden during every attempt so half-synced content is never
                // shown.
                _web.Visibility = Visibility.Hidden;
                long revision = _startupRevision;
                await RequestCoreAsync("setText", new { text = _text, selectionStart = _start, selectionLength = _length, resetUndo = true });
                if (revision != _startupRevision) continue;
                await RequestCoreAsync("theme", new { dark = _dark });
                if (revision != _startupRevision) continue;
                await RequestCoreAsync("options", new { readOnly = _readOnly });
                if (revision != _startupRevision) continue;
                // The cover values are serialized as JSON, so the source text goes into the script
                // as a string literal.
                string cover = JsonSerializer.Serialize(new { text = _text, background = _dark ? "#101925" : "#f7f9fc", foreground = _dark ? "#e4eefc" : "#18304e" });
                // Hides the Monaco element and lays a full-size plain-text copy of the source over
                // the page in the same colours, so showing the browser looks the same as the host
                // preview.
                await _web.CoreWebView2.ExecuteScriptAsync("(() => {\n    const value =" + cover + "    ;\n" +
                    "    let style = document.getElementById('qr-startup-style');\n" +
                    "    if (!style) { style = document.createElement('style'); style.id = 'qr-startup-style'; document.head.appendChild(style); }\n" +
                    "    style.textContent = '#editor{visibility:hidden!important}';\n" +
                    "    let cover = document.getElementById('qr-startup-cover');\n" +
                    "    if (!cover) { cover = document.createElement('pre'); cover.id = 'qr-startup-cover'; cover.setAttribute('aria-hidden','true'); document.body.appendChild(cover); }\n" +
                    "    Object.assign(cover.style, {\n" +
                    "        position:'absolute', inset:'0', zIndex:'2147483647', margin:'0', padding:'10px 0 0 64px',\n" +
                    "        font:'14px/21px Consolas, monospace', whiteSpace:'pre', overflow:'hidden', pointerEvents:'none',\n" +
                    "        background:value.background, color:value.foreground\n" +
                    "    });\n" +
                    "    cover.textContent = value.text;\n" +
                    "})();");
                if (revision != _startupRevision) continue;
                _preparedStartupRevision = revision;
                // Startup pauses here until the control is actually visible.
                await WaitForStartupVisibilityAsync();
                if (revision != _startupRevision) continue;
                _web.Visibility = Visibility.Visible;
                if (revision != _startupRevision) continue;
                // An empty index list asks only for the DOM and state summary, and the startup
                // flag keeps hidden-control timeouts from failing it.
                inspected = await RequestCoreAsync("inspect", new { indices = Array.Empty<int>() }, true);
                if (revision == _startupRevision) break;
            }
            JsonElement dom = inspected.GetProperty("dom");
            JsonElement bounds = dom.GetProperty("editorBounds");
            // The page must show a sized editor with rendered lines for the same epoch and text as
            // the mirror; otherwise startup fails.
            if (!dom.GetProperty("editorPresent").GetBoolean() || dom.GetProperty("viewLines").GetInt32() == 0
                || bounds.GetProperty("width").GetDouble() <= 0 || bounds.GetProperty("height").GetDouble() <= 0
                || inspected.GetProperty("epoch").GetInt64() != _epoch || inspected.GetProperty("text").GetString() != _text)
                throw new InvalidOperationException("The editor did not render the current source.");
            // Set before the calls below so that SetDiagnostics and later Queue calls are actually
            // sent.
            _modelReady = true;
            ApplyState(inspected);
            // Once the editor is confirmed, the cover and the hiding style are removed.
            await _web.CoreWebView2.ExecuteScriptAsync("document.getElementById('qr-startup-cover')?.remove();\ndocument.getElementById('qr-startup-style')?.remove();");
            _startupLifetime.Token.ThrowIfCancellationRequested();
            _startupPreview.Visibility = Visibility.Collapsed;
            _statusSurface.Visibility = Visibility.Collapsed;
            _web.IsHitTestVisible = true;
            _ready.TrySetResult();
            // Sends again the diagnostics that Queue dropped before the model was ready.
            SetDiagnostics(_diagnostics);
            EditorStateChanged?.Invoke();
        }
        finally { _synchronizingStartup = false; }
    }

    /// <summary>
    /// Loops only on timeouts while the control is hidden: it waits for visibility, then waits
    /// again with a fresh timeout on the same task. Timeouts while visible, and cancellation, are
    /// passed to the caller.
    /// </summary>
    private async Task AwaitStartupOperationAsync(Task operation, TimeSpan timeout)
    {
        while (true)
        {
            try
            {
                await operation.WaitAsync(timeout, _startupLifetime.Token);
                return;
            }
            catch (TimeoutException) when (!IsVisible && !_disposed)
            {
                await WaitForStartupVisibilityAsync();
            }
        }
    }

    /// <summary>
    /// An async void Loaded handler; InitializeAsync catches its own errors.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs args)
    {
        await InitializeAsync();
    }

    /// <summary>
    /// Declared with new, so a call through a UIElement reference runs the base Focus only.
    /// </summary>
    public new bool Focus()
    {
        bool result = base.Focus();
        FocusEditor();
        return result;
    }

    private void FocusEditor()
    {
        if (!_modelReady) return;
        _web.Focus();
        Queue("action", new { action = "focus" });
    }

    /// <summary>
    /// Only focus that lands on the control itself is passed on to the browser.
    /// </summary>
    private void OnGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) { if (ReferenceEquals(e.NewFocus, this)) FocusEditor(); }

    private void Fail(string message)
    {
        // Only the first error is kept; later calls and calls after disposal do nothing.
        if (_disposed || InitializationError.Length != 0) return;
        _startupLifetime.Cancel();
        _startupPreview.Visibility = Visibility.Collapsed;
        _statusSurface.Visibility = Visibility.Visible;
        // The stored error is the sanitized text, while the on-screen message gets the message as
        // given.
        InitializationError = ErrorRecovery.Sanitize(message);
        _modelReady = false;
        ErrorPresentation.ShowMessage(_loading, message, "Save a copy of the latest synchronized source before restarting. If WebView2 is unavailable, install or repair the official Microsoft Edge WebView2 Evergreen Runtime, then reopen Studio.",
            ErrorContext.Strategy, "Code editor unavailable");
        _web.Visibility = Visibility.Collapsed;
        _ready.TrySetException(new InvalidOperationException(message));
        // Every waiter is faulted with the same error and the map is emptied, so no request waits
        // for its timeout.
        foreach (var pending in _requests.Values) pending.TrySetException(new InvalidOperationException(message));
        _requests.Clear();
        EditorStateChanged?.Invoke();
    }
    protected override AutomationPeer OnCreateAutomationPeer() => new CodeEditorAutomationPeer(this);

    /// <summary>
    /// Safe to call more than once. Waiters are cancelled rather than faulted, and the browser is
    /// disposed before its profile folder is deleted.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true; _modelReady = false;
        _startupLifetime.Cancel();
        _ready.TrySetCanceled();
        foreach (var pending in _requests.Values) pending.TrySetCanceled();
        _requests.Clear();
        _web.Dispose();
        string directory = _profileDirectory;
        // Errors from a locked or missing profile folder are ignored so that disposal does not
        // throw.
        if (directory is not null) try { Directory.Delete(directory, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
