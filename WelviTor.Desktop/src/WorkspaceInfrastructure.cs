/*
 * Provides a timer-driven poll loop that never runs two reads at once. It also holds a source-file
 * wrapper that keeps a file's encoding, byte-order mark and line endings when saving, and refuses
 * to overwrite a file changed on disk since it was read. The button helper hooks every ButtonBase
 * class-wide to give it a tooltip with its full label, without overwriting tooltips set elsewhere.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using WelviTor.StrategyHost;

namespace WelviTor.Desktop;

/// <summary>Serializes timed reads so a slow read never overlaps the next one.</summary>
internal sealed class StrategyPollingLoop : IDisposable
{
    private readonly Func<CancellationToken, Task> poll;
    private bool disposed;
    private readonly object sync = new();
    private readonly Timer timer;
    private CancellationTokenSource? activeRead;
    /// <summary>
    /// Holds the task of the current or most recent read. It starts completed so the first pulse
    /// begins a read.
    /// </summary>
    private Task pending = Task.CompletedTask;

    internal StrategyPollingLoop(Func<CancellationToken, Task> poll, TimeSpan? interval = null)
    {
        this.poll = poll;
        var due = interval ?? TimeSpan.FromMilliseconds(50);
        // Timer callbacks run on the thread pool every interval (50 ms by default), and the task
        // returned by Pulse is discarded.
        timer = new(_ => _ = Pulse(), null, due, due);
    }

    /// <summary>
    /// If a read is still running, its own task is returned instead of starting another, so ticks
    /// during a slow read are dropped rather than queued. Each read gets a fresh cancellation
    /// source. The finally block clears activeRead only if no newer read has replaced it, then
    /// disposes the source.
    /// </summary>
    internal Task Pulse()
    {
        lock (sync)
        {
            if (disposed) return Task.CompletedTask;
            if (!pending.IsCompleted) return pending;
            var read = activeRead = new();
            return pending = Task.Run(async () =>
            {
                try { await poll(read.Token).ConfigureAwait(false); }
                finally { lock (sync) { if (ReferenceEquals(activeRead, read)) activeRead = null; read.Dispose(); } }
            });
        }
    }
    /// <summary>
    /// Affects only the read in flight. The loop keeps running, so the next tick after that read
    /// ends starts a new one.
    /// </summary>
    internal void CancelRead() { lock (sync) activeRead?.Cancel(); }
    /// <summary>
    /// Returns the task as it is at the moment of the call, so a read started afterwards is not
    /// awaited.
    /// </summary>
    internal Task WaitIdleAsync() { lock (sync) return pending; }

    /// <summary>
    /// Can be called more than once. It stops the timer and cancels the read in flight but does not
    /// wait for it; WaitIdleAsync can be awaited for that.
    /// </summary>
    public void Dispose()
    {
        lock (sync)
        {
            if (disposed) return;
            disposed = true;
            timer.Dispose();
            activeRead?.Cancel();
        }
    }
}

/// <summary>Preserves the encoding and line-ending policy of an existing source file.</summary>
public sealed class StrategySourceFile
{
    private readonly Encoding _encoding;
    private readonly string _newline;
    public string Path { get; }
    public string Source { get; private set; }
    private string _hash;
    public string FileSha256 => _hash;

    /// <summary>
    /// The hash covers the raw bytes, including any byte-order mark, and SaveAsync compares against
    /// it. Decoding defaults to strict UTF-8 unless a byte-order mark selects another encoding. Any
    /// CRLF in the text makes CRLF the save newline; otherwise, including for an empty file, it is
    /// LF.
    /// </summary>
    private StrategySourceFile(string path, byte[] bytes)
    {
        Path = System.IO.Path.GetFullPath(path);
        _hash = Protocol.HashBytes(bytes);
        using var reader = new StreamReader(new MemoryStream(bytes), new UTF8Encoding(false, throwOnInvalidBytes: true), detectEncodingFromByteOrderMarks: true);
        var text = reader.ReadToEnd();
        _encoding = reader.CurrentEncoding;
        // For the code page tested here, the encoding is rebuilt so its byte-order-mark flag
        // matches whether the file started with the listed prefix, and invalid bytes still throw.
        if (_encoding.CodePage == 65001) _encoding = new UTF8Encoding(((ReadOnlySpan<byte>)bytes).StartsWith(new byte[] { 0xEF, 0xBB, 0xBF }), true);
        _newline = text.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";
        Source = CodeEditing.Normalize(text);
    }

    public static async Task<StrategySourceFile> OpenAsync(string path)
    {
        var bytes = await File.ReadAllBytesAsync(path);
        return new(path, bytes);
    }

    /// <summary>
    /// The hash is of zero bytes, the encoding writes no byte-order mark and the newline is LF.
    /// </summary>
    public static StrategySourceFile New(string path) => new(path, Array.Empty<byte>());

    /// <summary>
    /// Writes a uniquely named temporary file beside the target first, so a failed write never
    /// truncates the original. For example, with CRLF line endings, "a\nb" is saved as "a\r\nb",
    /// preceded by the preamble when one was present. Source and the hash change only after the
    /// move or replace succeeds, and the finally block removes any leftover temporary file.
    /// </summary>
    public async Task SaveAsync(string source, bool newFile = false)
    {
        var normalized = CodeEditing.Normalize(source);
        var body = _encoding.GetBytes(normalized.Replace("\n", _newline, StringComparison.Ordinal));
        var bytes = _encoding.GetPreamble().Concat(body).ToArray();
        var temporary = Path + "." + Guid.NewGuid().ToString("N") + ".saving";
        try
        {
            await File.WriteAllBytesAsync(temporary, bytes);
            // Move without overwrite throws if the path already exists.
            if (newFile) File.Move(temporary, Path, overwrite: false);
            else
            {
                // The stream stays open until this block ends, after File.Replace runs, so the
                // share mode must also allow deletion.
                using var original = new FileStream(Path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
                using var memory = new MemoryStream();
                await original.CopyToAsync(memory);
                if (Protocol.HashBytes(memory.ToArray()) != _hash)
                    throw new IOException("The source file changed outside Studio. Your editor changes are retained. Open the latest file or save to another file before replacing it.");
                File.Replace(temporary, Path, null);
            }
            Source = normalized;
            _hash = Protocol.HashBytes(bytes);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}

/// <summary>Adds reliable full-label disclosure to truncated button chrome.</summary>
public static class StudioButtonHelp
{
    /// <summary>
    /// Keyed by AutomationId; these labels take precedence over every other source in FullLabel.
    /// </summary>
    private static readonly Dictionary<string, string> ExpandedLabels = new(StringComparer.Ordinal)
    {
        ["DownloadHistoryData"] = "Download historical data from Financial Modeling Prep or NewsAPI.ai",
        ["ImportRequest"] = "Import data using a mapped import request",
        ["ImportData"] = "Import historical data",
        ["DownloadApiData"] = "Download API data",
        ["RestoreUnloaded"] = "Restore unloaded datasets",
        ["ManageUnloaded"] = "Restore unloaded datasets",
        ["SaveSource"] = "Save strategy source",
        ["LoadSource"] = "Open strategy source"
    };
    /// <summary>
    /// A weak table so the per-button record never keeps a button alive. Last remembers the tooltip
    /// this helper wrote, so it can refresh its own text without replacing tooltips set elsewhere.
    /// </summary>
    private static readonly ConditionalWeakTable<ButtonBase, GeneratedLabel> Generated = new();
    private static bool _installed;
    private sealed class GeneratedLabel { public string? Last; }

    /// <summary>
    /// Runs once per process; the handlers fire for every ButtonBase when it loads and again just
    /// before its tooltip opens.
    /// </summary>
    public static void Install()
    {
        if (_installed) return;
        _installed = true;
        EventManager.RegisterClassHandler(typeof(ButtonBase), FrameworkElement.LoadedEvent, new RoutedEventHandler((sender, _) => Apply((ButtonBase)sender)));
        EventManager.RegisterClassHandler(typeof(ButtonBase), FrameworkElement.ToolTipOpeningEvent, new ToolTipEventHandler((sender, _) => Apply((ButtonBase)sender)));
    }

    /// <summary>
    /// Looks for a label in this order: the expanded map, the automation name, the content text,
    /// and finally the AutomationId. Ellipses are stripped from the content text, so "Save..."
    /// becomes "Save".
    /// </summary>
    public static string FullLabel(ButtonBase button)
    {
        var id = AutomationProperties.GetAutomationId(button);
        if (ExpandedLabels.TryGetValue(id, out var expanded)) return expanded;
        var accessibleName = AutomationProperties.GetName(button);
        if (!string.IsNullOrWhiteSpace(accessibleName)) return accessibleName;
        var text = Text(button.Content);
        return string.IsNullOrWhiteSpace(text) ? id : text.Replace("...", "", StringComparison.Ordinal).Replace("…", "", StringComparison.Ordinal).Trim();
    }

    /// <summary>
    /// Replaces the tooltip only when it is missing, blank, or the one this helper last wrote;
    /// non-string tooltips are left alone. An empty label changes nothing.
    /// </summary>
    public static void Apply(ButtonBase button)
    {
        var generated = Generated.GetOrCreateValue(button);
        if (button.ToolTip is null || button.ToolTip is string existing && (string.IsNullOrWhiteSpace(existing) || existing == generated.Last))
        {
            var label = FullLabel(button);
            if (label.Length > 0) { button.ToolTip = label; generated.Last = label; }
        }
        ToolTipService.SetShowOnDisabled(button, true);
        ToolTipService.SetInitialShowDelay(button, 350);
        ToolTipService.SetShowDuration(button, 30000);
    }

    /// <summary>
    /// Recurses into content controls and panels. A panel joins its non-empty child texts with
    /// spaces, so an image plus a TextBlock reading "Open" yields "Open".
    /// </summary>
    private static string Text(object? content) => content switch
    {
        string value => value,
        TextBlock block => block.Text,
        ContentControl control => Text(control.Content),
        Panel panel => string.Join(" ", panel.Children.Cast<UIElement>().Select(Text).Where(value => value.Length > 0)),
        _ => ""
    };
}
