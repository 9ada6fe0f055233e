/*
 * Builds the broker client and supplies the parts it uses for quote streaming and request pacing.
 * Create accepts only the Saxo provider. A web-socket factory opens authenticated quote streams.
 * SaxoQuoteStreamDecoder turns their raw binary frames into reference-tagged JSON payloads, and
 * Merge folds each delta into the last snapshot. SaxoRequestPacer keeps one shared pacer per
 * environment and client key within a clock scope: callers attach, await WaitAsync before each
 * request, pass each response to Observe so rate-limit headers lengthen later waits, and detach
 * when done.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Runtime.CompilerServices;
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace WelviTor.Execution;

/// <summary>Constructs execution broker clients.</summary>
public static class ExecutionBrokers {
    /// <summary>
    /// Any provider other than Saxo throws before anything is built, so an unsupported choice never
    /// creates a broker. The optional handler and clock are passed straight to the Saxo broker.
    /// </summary>
    public static IExecutionBroker Create(BrokerProvider provider, HttpMessageHandler? handler = null, TimeProvider? clock = null) {
        if (provider != BrokerProvider.Saxo)
            throw ExecutionProtocol.Error("UnsupportedProvider", "This provider's authenticated execution protocol is not implemented. No connection was attempted.");
        return new SaxoOpenApiBroker(handler, clock);
    }
}

public sealed record SaxoMarketDataSession(string? TradeLevel, bool UpgradePending, string Description);
internal sealed class SaxoQuoteStreamFactory : ISaxoQuoteStreamFactory {
    /// <summary>
    /// The access token goes out as a bearer Authorization header on the upgrade request, and the
    /// socket sends keep-alives every 20 seconds. If the connect fails or is cancelled, the socket
    /// is disposed before the exception propagates, so the caller owns a socket only on success.
    /// </summary>
    public async Task<WebSocket> ConnectAsync(Uri endpoint, string accessToken, CancellationToken token) {
        var socket = new ClientWebSocket();
        socket.Options.SetRequestHeader("Authorization", "Bearer " + accessToken);
        socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
        try { await socket.ConnectAsync(endpoint, token).ConfigureAwait(false); return socket; }
        catch { socket.Dispose(); throw; }
    }
}
/// <summary>
/// This class keeps state: bytes from a partial frame are held between Append calls, so one decoder
/// must be fed one stream in arrival order.
/// </summary>
public sealed class SaxoQuoteStreamDecoder {
    byte[] pending = [];
    /// <summary>
    /// Caps both the buffered bytes plus the new chunk and any single frame at 1,048,576 bytes.
    /// </summary>
    const int Limit = 1024 * 1024;
    /// <summary>
    /// Frames are read as follows. Byte 10 holds the reference length n, and bytes 11 to 10+n hold
    /// the ASCII reference. Byte 11+n must be zero, bytes 12+n to 15+n hold the little-endian
    /// payload length, and the JSON payload starts at 16+n. For example, with n = 3 and a 50-byte
    /// payload, the frame is 19 + 50 = 69 bytes.
    /// </summary>
    public (string ReferenceId, JsonNode Payload)[] Append(ReadOnlySpan<byte> bytes) {
        if (pending.Length + bytes.Length > Limit)
            throw new InvalidDataException("Saxo quote envelope exceeds its bound.");
        var all = new byte[pending.Length + bytes.Length];
        pending.CopyTo(all, 0);
        bytes.CopyTo(all.AsSpan(pending.Length));
        int offset = 0;
        var messages = new List<(string, JsonNode)>();
        // Eleven bytes is the minimum needed to read the reference length, so a shorter tail waits
        // for more data.
        while (all.Length - offset >= 11) {
            int referenceLength = all[offset + 10];
            int header = 16 + referenceLength;
            // The header is incomplete, so decoding stops and the tail is kept for the next call.
            if (all.Length - offset < header) break;
            var payloadLength = BinaryPrimitives.ReadUInt32LittleEndian(all.AsSpan(offset + 12 + referenceLength, 4));
            // The length check keeps header plus payload within the bound, which also keeps the
            // int casts below from overflowing. A nonzero format byte is rejected rather than
            // skipped.
            if (payloadLength > Limit - header || all[offset + 11 + referenceLength] != 0)
                throw new InvalidDataException("Unsupported Saxo quote payload.");
            // The payload is incomplete, so the whole frame waits for more bytes.
            if (all.Length - offset < header + payloadLength) break;
            var id = Encoding.ASCII.GetString(all, offset + 11, referenceLength);
            // A reference must be non-empty and may contain only ASCII letters, digits, hyphens
            // and underscores.
            if (id.Length == 0 || id.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '_'))
                throw new InvalidDataException("Invalid Saxo quote reference.");
            // A payload of JSON null parses to null and is rejected.
            messages.Add((id, JsonNode.Parse(all.AsSpan(offset + header, (int)payloadLength)) ?? throw new InvalidDataException("Empty Saxo quote payload.")));
            offset += header + (int)payloadLength;
        }
        // Any unconsumed bytes, possibly none, become the start of the next call's buffer.
        pending = all.AsSpan(offset).ToArray();
        return [.. messages];
    }
    /// <summary>
    /// Returns a new object and leaves both inputs unchanged: the snapshot is cloned first and
    /// delta values are cloned in. Keys that are objects on both sides merge recursively. Any other
    /// delta value, including an explicit null, replaces the snapshot value, and keys absent from
    /// the delta are kept.
    /// </summary>
    public static JsonObject Merge(JsonObject snapshot, JsonObject delta) {
        var result = (JsonObject)snapshot.DeepClone();
        foreach (var item in delta)
            result[item.Key] = result[item.Key] is JsonObject current && item.Value is JsonObject change
                ? Merge(current, change)
                : item.Value?.DeepClone();
        return result;
    }
}

/// <summary>Cross-process Saxo budget guard. It deliberately coordinates platform/session rather than an account or token label.</summary>
internal sealed class SaxoRequestPacer {
    /// <summary>
    /// There is one registry per clock scope. ConditionalWeakTable lets a registry be collected
    /// with its TimeProvider instead of keeping it alive.
    /// </summary>
    sealed class Registry { internal readonly Dictionary<string, SaxoRequestPacer> Sessions = new(StringComparer.Ordinal); }
    static readonly ConditionalWeakTable<TimeProvider, Registry> Registries = [];
    TimeProvider clock; readonly object gate; readonly Dictionary<string, Bucket> groups;
    /// <summary>
    /// ordersUntil gates commands and allUntil gates every request, both as clock timestamps. users
    /// counts attached connections.
    /// </summary>
    long ordersUntil, allUntil; DateTimeOffset lastUse; int users;
    /// <summary>
    /// Each service group has its own bucket. Until is a header-driven block, and Starts holds the
    /// timestamps of requests started within the last 60 seconds.
    /// </summary>
    sealed class Bucket { internal long Until; internal readonly Queue<long> Starts = new(); }
    public SaxoRequestPacer(TimeProvider clock) { this.clock = clock; gate = new(); groups = new(StringComparer.Ordinal); lastUse = clock.GetUtcNow(); }
    /// <summary>
    /// Connections with the same environment and client key share one pacer within a scope, so
    /// their requests draw on one budget. The client key is SHA-256 hashed before being used as the
    /// dictionary key. Idle pacers are pruned first, and once 256 sessions exist a new key throws.
    /// </summary>
    internal static SaxoRequestPacer Attach(ExecutionConnection connection, TimeProvider scope, TimeProvider requestClock) {
        var registry = Registries.GetValue(scope, static _ => new Registry());
        var key = connection.Environment + ":" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(connection.ClientKey)));
        lock (registry.Sessions) {
            foreach (var stale in registry.Sessions.Where(x => x.Value.Idle).Select(x => x.Key).ToArray()) registry.Sessions.Remove(stale);
            if (!registry.Sessions.TryGetValue(key, out var pacer)) {
                if (registry.Sessions.Count >= 256) throw ExecutionProtocol.Error("Limit", "The Saxo pacing session bound was reached. Close unused connections before reconnecting.");
                registry.Sessions.Add(key, pacer = new(requestClock));
            }
            // The count is raised while the registry lock is held, so pruning cannot remove a
            // pacer between lookup and attach.
            lock (pacer.gate) pacer.users++;
            return pacer;
        }
    }
    /// <summary>
    /// A pacer is prunable only when it has no users, has not been used for over a day, and every
    /// block (orders, app-wide and each group) has passed. DefaultIfEmpty makes an empty group
    /// table count as 0.
    /// </summary>
    bool Idle { get { lock (gate) return users == 0 && clock.GetUtcNow() - lastUse > TimeSpan.FromDays(1) &&
        clock.GetTimestamp() >= Math.Max(allUntil, Math.Max(ordersUntil, groups.Values.Select(b => b.Until).DefaultIfEmpty().Max())); } }
    /// <summary>
    /// Each Attach needs a matching Detach. Refreshing the use time here starts the day-long idle
    /// countdown.
    /// </summary>
    internal void Detach() { lock (gate) { users--; lastUse = clock.GetUtcNow(); } }
    /// <summary>
    /// Converts seconds to clock ticks, rounding up so a wait never ends early; overflow throws
    /// instead of wrapping. For example, at 10,000,000 ticks per second, 1.05 s adds 10,500,000
    /// ticks.
    /// </summary>
    long After(long now, double seconds) => checked(now + (long)Math.Ceiling(seconds * clock.TimestampFrequency));
    Bucket Group(string group) { if (!groups.TryGetValue(group, out var bucket)) groups.Add(group, bucket = new()); return bucket; }
    /// <summary>
    /// Takes the path segment right after "openapi", so /sim/openapi/trade/v2/orders gives "trade".
    /// A path with no later segment throws from First.
    /// </summary>
    internal static string ServiceGroup(Uri uri) => uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries).SkipWhile(segment => segment != "openapi").Skip(1).First();
    /// <summary>
    /// Loops because another caller may claim capacity during the delay. Each pass re-checks under
    /// the lock and records a start only when nothing blocks.
    /// </summary>
    internal async Task WaitAsync(string group, bool command, CancellationToken token) {
        while (true) {
            token.ThrowIfCancellationRequested();
            TimeSpan wait;
            lock (gate) {
                var now = clock.GetTimestamp(); var bucket = Group(group);
                while (bucket.Starts.Count != 0 && clock.GetElapsedTime(bucket.Starts.Peek(), now) >= TimeSpan.FromSeconds(60)) bucket.Starts.Dequeue();
                long until = Math.Max(allUntil, bucket.Until);
                if (command) until = Math.Max(until, ordersUntil);
                // With 120 starts in the window, the request waits until the oldest is 60.05 s
                // old. For example, if the oldest start is at 10 s, the request waits until 70.05
                // s.
                if (bucket.Starts.Count >= 120) until = Math.Max(until, After(bucket.Starts.Peek(), 60.05));
                // Cancellation is checked again before the slot is recorded, so a cancelled caller
                // uses no budget. A command also pushes the next command back by 1.05 s.
                if (until <= now) { token.ThrowIfCancellationRequested(); bucket.Starts.Enqueue(now); if (command) ordersUntil = After(now, 1.05); lastUse = clock.GetUtcNow(); return; }
                wait = TimeSpan.FromSeconds((until - now) / (double)clock.TimestampFrequency);
            }
            // The delay runs on the pacer's own clock, so a substituted TimeProvider controls it.
            await Task.Delay(wait, clock, token).ConfigureAwait(false);
        }
    }
    internal void Observe(string group, bool command, HttpResponseMessage response) {
        // A header counts as seconds only if it has exactly one value of at most 32 characters
        // that parses as a finite decimal from 0 to 86,400. Anything else is treated as absent.
        double? Number(HttpResponseMessage x, string header) { if (!x.Headers.TryGetValues(header, out var values)) return null; var text = values.Take(2).ToArray(); return text.Length == 1 && text[0].Length <= 32 && double.TryParse(text[0], System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out var value) && double.IsFinite(value) && value >= 0 && value <= 86400 ? value : null; }
        lock (gate) {
            var now = clock.GetTimestamp(); bool throttled = response.StatusCode == HttpStatusCode.TooManyRequests; bool limitSignal = false;
            foreach (var name in new[] { "Session", "SessionOrders", "AppDay" }) {
                var remaining = Number(response, "X-RateLimit-" + name + "-Remaining"); var reset = Number(response, "X-RateLimit-" + name + "-Reset");
                // A limit applies when Remaining is 0, or when the response is 429 and Remaining
                // is missing. The block lasts Reset plus 0.05 s. Session blocks this group,
                // SessionOrders blocks commands, and AppDay blocks everything; Max keeps any
                // longer earlier block.
                if (reset is not null && (remaining is 0 || throttled && remaining is null)) {
                    var until = After(now, reset!.Value + 0.05);
                    if (name == "SessionOrders") ordersUntil = Math.Max(ordersUntil, until); else if (name == "AppDay") allUntil = Math.Max(allUntil, until); else Group(group).Until = Math.Max(Group(group).Until, until);
                    limitSignal = true;
                }
            }
            if (throttled) {
                // Retry-After may be a delta or a date. A date is converted to seconds against the
                // clock's current time, and values outside 0 to 86,400 s are ignored.
                var retry = response.Headers.RetryAfter?.Delta?.TotalSeconds ?? (response.Headers.RetryAfter?.Date is { } date ? (date - clock.GetUtcNow()).TotalSeconds : (double?)null);
                if (retry is double seconds && seconds >= 0 && seconds <= 86400) { Group(group).Until = Math.Max(Group(group).Until, After(now, seconds + .05)); limitSignal = true; }
                // A 429 with no usable header still backs off: 1.05 s for commands, and 60.05 s on
                // the group otherwise.
                if (!limitSignal) {
                    if (command) ordersUntil = Math.Max(ordersUntil, After(now, 1.05));
                    else Group(group).Until = Math.Max(Group(group).Until, After(now, 60.05));
                }
            }
            lastUse = clock.GetUtcNow();
        }
    }
}
