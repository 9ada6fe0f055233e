/*
 * Defines live-market records and a console capture that sends Console output written inside a
 * Begin scope to a callback for that async flow. Begin swaps in Router writers once per process,
 * then sets a Capture in an AsyncLocal. Each Router write checks that AsyncLocal and either
 * buffers into the capture or passes through to the original writer. Disposing a capture flushes
 * both channels and restores the capture it replaced.
 */
namespace WelviTor.Execution;

using System.Collections.Concurrent;
using System.Runtime;
using System.Threading.Channels;
using WelviTor.Engine;
using WelviTor.Strategies;

public sealed record LiveMarketHistoryGap(
    string SessionId,
    long RequestedOrdinal,
    long FirstAvailableOrdinal,
    long LastOrdinal);

public sealed record ExecutionStrategyLogEntry(
    long Sequence,
    DateTimeOffset TimestampUtc,
    string StrategyInstanceId,
    string StrategyName,
    string ActivationId,
    string Channel,
    string Text);

public sealed record ExecutionMarketFeed(
    ExecutionMarketMode Mode = ExecutionMarketMode.Quotes,
    int BarIntervalSeconds = 60);

internal static class ExecutionStrategyConsole
{
    private static readonly object Gate = new();
    private static readonly AsyncLocal<Capture?> Current = new();
    private static bool installed;

    private sealed class Router(TextWriter original, string channel) : TextWriter
    {
        public override System.Text.Encoding Encoding => original.Encoding;

        public override void Write(char value)
        {
            var capture = Current.Value;
            if (capture is not null) capture.Write(channel, value);
            else original.Write(value);
        }

        public override void Write(string? value)
        {
            var capture = Current.Value;
            if (capture is null)
            {
                original.Write(value);
                return;
            }
            if (value is not null)
                foreach (var character in value)
                    capture.Write(channel, character);
        }

        public override void Flush()
        {
            var capture = Current.Value;
            if (capture is not null) capture.Flush(channel);
            else original.Flush();
        }
    }

    private sealed class Capture(Action<string, string> append, Capture? previous) : IDisposable
    {
        private readonly object gate = new();
        private readonly System.Text.StringBuilder stdout = new();
        private readonly System.Text.StringBuilder stderr = new();

        internal void Write(string channel, char value)
        {
            lock (gate)
            {
                // Any channel other than "stderr" buffers into stdout.
                var buffer = channel == "stderr" ? stderr : stdout;
                // Carriage returns are dropped and each newline emits the buffered line, so
                // "a\r\nb" emits "a" and leaves "b" pending.
                if (value == '\r') return;
                if (value == '\n') Emit(channel, buffer);
                else
                {
                    // Control characters other than tab are discarded, and a line reaching 2048
                    // characters is emitted as a chunk while the rest continues in the cleared
                    // buffer.
                    if (!char.IsControl(value) || value == '\t') buffer.Append(value);
                    if (buffer.Length >= 2048) Emit(channel, buffer);
                }
            }
        }

        internal void Flush(string channel)
        {
            lock (gate)
            {
                var buffer = channel == "stderr" ? stderr : stdout;
                if (buffer.Length > 0) Emit(channel, buffer);
            }
        }

        private void Emit(string channel, System.Text.StringBuilder buffer)
        {
            var text = buffer.ToString();
            buffer.Clear();
            // Exceptions from the callback are swallowed, so a failing callback does not make the
            // caller's Console write throw.
            try { append(channel, text); } catch { }
        }

        public void Dispose()
        {
            Flush("stdout");
            Flush("stderr");
            // Restoring previous relies on scopes being disposed in reverse order of Begin.
            Current.Value = previous;
        }
    }

    internal static IDisposable Begin(Action<string, string> append)
    {
        lock (Gate)
        {
            // Installed only once, so later Begin calls reuse the same Routers, which forward to
            // the writers that were current at that first install.
            if (!installed)
            {
                Console.SetOut(new Router(Console.Out, "stdout"));
                Console.SetError(new Router(Console.Error, "stderr"));
                installed = true;
            }
        }
        var capture = new Capture(append, Current.Value);
        Current.Value = capture;
        return capture;
    }
}
