/*
 * Connects to a broker over an injected transport (a WebSocket transport by default), logs on with
 * a credential, and turns the broker's JSON messages into in-memory order, position, fill and
 * balance state that callers read as snapshots and use to dispatch commands. ReceiveLoop
 * reassembles text frames into a bounded channel, and a single ProcessLoop applies them under
 * stateGate. Public operations run one at a time behind operationGate, and sendGate serializes
 * socket writes. Each connect bumps a generation counter so that loops from an earlier session
 * cannot change the new one. Any protocol fault poisons the session, marks outstanding commands
 * unknown and cancels the loops until ConnectAsync runs again. Completed commands above a small
 * in-memory limit move to a temporary file archive, and exposure on symbols outside the catalogue
 * is held back until discovery or reconfiguration maps it.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using WelviTor.Engine;

namespace WelviTor.Execution;

/// <summary>
/// The primary constructor requires options; the transport factory and clock are optional and fall
/// back to defaults below.
/// </summary>
public sealed class LightspeedExecutionBroker(LightspeedBrokerOptions options, Func<ILightspeedTransport>? transportFactory = null, TimeProvider? clock = null) : IExecutionAccountInstrumentDiscovery, IExecutionBroker, IAsyncDisposable, IExecutionCommandRecovery, IExecutionCurrentStateRecovery, IExecutionInstrumentSelectionConfiguration, IExecutionInstrumentConfiguration, IExecutionScopedReconciliation, IExecutionCommandPreflight
{
    /// <summary>
    /// A null options argument fails construction at once rather than on first use.
    /// </summary>
    private readonly LightspeedBrokerOptions options = options ?? throw new ArgumentNullException(nameof(options));
    /// <summary>
    /// A factory rather than a single instance, because ConnectAsync asks for a fresh transport on
    /// every connection and StopTransport disposes the old one.
    /// </summary>
    private readonly Func<ILightspeedTransport> transportFactory = transportFactory ?? (() => new LightspeedWebSocketTransport());
    /// <summary>
    /// The clock supplies future-timestamp checks, send and response timing, and snapshot ages;
    /// CancelAfter timeouts still run on real time.
    /// </summary>
    private readonly TimeProvider clock = clock ?? TimeProvider.System;
    /// <summary>
    /// Guards every mutable session field below. It is held only for synchronous work and released
    /// before any await.
    /// </summary>
    private readonly object stateGate = new();
    /// <summary>
    /// Lets one public operation (discover, connect, configure, reconcile or execute) run at a
    /// time. ExecuteCoreAsync holds it across the send and the acknowledgement wait, so commands
    /// are serialized end to end.
    /// </summary>
    private readonly SemaphoreSlim operationGate = new(1, 1);
    /// <summary>
    /// Cancelled by FaultCore and replaced on each connect; both loops observe its token.
    /// </summary>
    private CancellationTokenSource? lifetime;
    private ILightspeedTransport? transport;
    private Task? receiveTask, processTask;
    private ExecutionConnection? connection;
    private BrokerAccount? account;
    /// <summary>
    /// fault holds the first failure code of the current session (FaultCore assigns it with ??=),
    /// and a non-null value blocks all further trading until reconnect.
    /// </summary>
    private string? sessionId, fault;
    private ExecutionCommandDiagnostic? faultDiagnostic;
    /// <summary>
    /// Serializes transport writes so two messages never interleave on the socket.
    /// </summary>
    private readonly SemaphoreSlim sendGate = new(1, 1);
    /// <summary>
    /// Open orders keyed by broker order ID. A submit may first appear under its client reference
    /// until the broker's own ID replaces that key in ProcessOrder.
    /// </summary>
    private readonly Dictionary<string, BrokerOrder> orders = new(StringComparer.Ordinal);
    /// <summary>
    /// Terminal orders by broker order ID. ConnectAsync does not clear these, so final states
    /// survive a reconnect.
    /// </summary>
    private readonly Dictionary<string, BrokerOrder> history = new(StringComparer.Ordinal);
    /// <summary>
    /// The last confirmed version of each order, used as the base for fill reports. On reconnect
    /// only entries whose order is in history are kept.
    /// </summary>
    private readonly Dictionary<string, BrokerOrder> confirmedOrderVersions = new(StringComparer.Ordinal);
    /// <summary>
    /// Positions by symbol, fills by execution ID and pending commands by idempotency key.
    /// </summary>
    private readonly Dictionary<string, BrokerPosition> positions = new(StringComparer.Ordinal);
    private readonly Dictionary<string, BrokerFill> fills = new(StringComparer.Ordinal);
    private readonly Dictionary<string, PendingCommand> commands = new(StringComparer.Ordinal);
    private readonly CompletedCommandArchive completedCommands = new();
    /// <summary>
    /// Every symbol ever commanded in this instance. ConnectAsync does not clear it, and
    /// ConfigureInstrumentsCoreAsync requires each of these symbols to remain mapped.
    /// </summary>
    private readonly HashSet<string> commandSymbols = new(StringComparer.Ordinal);
    /// <summary>
    /// Last broker timestamp seen per order, used to reject messages that move an order backwards
    /// in time.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> orderTimes = new(StringComparer.Ordinal);
    /// <summary>
    /// Starts at -1 so it cannot equal accountEvidenceRevision (reset to 0 on connect) until
    /// ReconcileAsync has succeeded at least once.
    /// </summary>
    private long reconciledAccountEvidenceRevision = -1;
    /// <summary>
    /// Incremented per connect. Loops and Fault compare it with the value captured at start, so
    /// callbacks from an older session are ignored.
    /// </summary>
    private long generation;
    /// <summary>
    /// messageOrdinal counts applied messages and forms the snapshot cursor. The two versions count
    /// complete balance and position snapshots, so ReconcileAsync can wait for newer ones.
    /// accountEvidenceRevision moves on any account message or new fill.
    /// </summary>
    private long messageOrdinal, balanceVersion, positionVersion, accountEvidenceRevision;
    /// <summary>
    /// tradingAvailable is set only by a Logon reply with code 0. The complete flags gate execution
    /// and reconciliation.
    /// </summary>
    private bool orderSnapshotComplete, positionsComplete, balanceComplete, tradingAvailable, disposed;
    /// <summary>
    /// Once more than this many commands are held in memory, completed ones are moved to the file
    /// archive.
    /// </summary>
    private const int RecentCommandLimit = 256;
    /// <summary>
    /// A one-shot signal that Pulse completes and swaps for a new one after each state change.
    /// WaitUntil awaits whichever instance was current when it checked its condition.
    /// </summary>
    private TaskCompletionSource changed = NewSignal();
    private DateTimeOffset? lastBalanceTime, lastPositionTime;
    /// <summary>
    /// Messages about symbols outside the catalogue, held as cloned JSON until
    /// ConfigureInstrumentsCoreAsync replays them under a wider catalogue.
    /// </summary>
    private readonly List<JsonElement> deferredExposure = [];
    /// <summary>
    /// Balance and position messages that arrive before the Logon reply. They are replayed once the
    /// session ID is known.
    /// </summary>
    private readonly List<JsonElement> startupAccountMessages = [];
    /// <summary>
    /// Per-symbol fingerprints and change counters that ObserveCurrentStateRecoveryCore uses to
    /// decide whether current broker state can prove an ambiguous command.
    /// </summary>
    private readonly Dictionary<string, SymbolCheckpoint> recoverySymbols = new(StringComparer.Ordinal);
    private readonly Dictionary<string, long> recoverySymbolRevisions = new(StringComparer.Ordinal);
    /// <summary>
    /// Both deferred lists are capped at 4096 messages and 8 MiB. ReceiveLoop also reuses the count
    /// as its per-message fragment limit.
    /// </summary>
    private const int MaximumDeferredExposureFrames = 4096;
    private const int MaximumDeferredExposureBytes = 8 * 1024 * 1024;
    /// <summary>
    /// Running byte totals for the two deferred lists, compared with the byte cap before each
    /// append.
    /// </summary>
    private int deferredExposureBytes, startupAccountBytes;
    /// <summary>
    /// accountOnlyPositionSnapshot records that a PositionStatus was seen during connect-time
    /// discovery. receiveEnded is set when the read loop stops for any reason other than
    /// cancellation.
    /// </summary>
    private bool accountOnlyPositionSnapshot, receiveEnded;
    /// <summary>
    /// The receipt time of the message being processed. Resolve copies it into the command timing,
    /// and it is null outside ProcessLoop.
    /// </summary>
    private DateTimeOffset? processingReceivedUtc;
    /// <summary>
    /// A new random identifier is assigned on each connect, so recovery evidence from different
    /// sessions cannot be confused.
    /// </summary>
    private string recoveryCheckpoint = "";
    private DateTimeOffset recoveryConnectedUtc;
    private DateTimeOffset? recoveryLogonUtc;
    /// <summary>
    /// The broker-reported pending order count from the latest balance message. Recovery requires
    /// it to equal the number of open orders.
    /// </summary>
    private decimal? recoveryPendingOrderCount;
    /// <summary>
    /// Set to the cursor of the last authoritative reconcile. Any later position, balance or order
    /// change clears it.
    /// </summary>
    private string? recoveryCursor;
    /// <summary>
    /// The account named by command recovery. Later connects must target the same account.
    /// </summary>
    private ExecutionConnection? recoveryAccount;
    /// <summary>
    /// The serialized form of a retired command, carrying everything TryGetCommand needs to rebuild
    /// a completed PendingCommand.
    /// </summary>
    private sealed record ArchivedCommand(
        ExecutionCommand Command,
        bool? IsShortSale,
        string? TargetClientReference,
        BrokerCommandResult Result)
    {
        /// <summary>
        /// Kept outside the positional parameters so the archive reproduces the released-risk flag
        /// on reload.
        /// </summary>
        public bool RiskReleased { get; init; }
    }
    // Completed acknowledgements live in an immutable temporary log. Process
    // memory and GC time therefore stay bounded however many decisions have
    // been sent over the session lifetime.
    private sealed class CompletedCommandArchive : IDisposable
    {
        /// <summary>
        /// Header layout: 4-byte payload length, 8-byte offset of the previous record in the same
        /// bucket, 32-byte SHA-256 of the key and a 32-byte checksum, for 76 bytes in total.
        /// </summary>
        private const int HeaderSize = 76;
        /// <summary>
        /// Maximum serialized payload size, 64 KiB. Add rejects larger records and Find treats
        /// larger lengths as corruption.
        /// </summary>
        private const int MaximumRecord = 65536;
        /// <summary>
        /// File size cap of 8 GiB, after which Add throws instead of growing.
        /// </summary>
        private const long MaximumBytes = 8L * 1024 * 1024 * 1024;
        /// <summary>
        /// One chain head per 16-bit bucket, taken from the first two bytes of the key hash. A zero
        /// entry means the bucket is empty, which works because no record starts at offset 0.
        /// </summary>
        private readonly long[] heads = new long[65536];
        /// <summary>
        /// Created lazily, so an instance that never retires a command never touches disk.
        /// </summary>
        private FileStream? stream;
        /// <summary>
        /// Returns the existing stream, or creates the temporary file on the first archive write.
        /// </summary>
        private FileStream Open()
        {
            if (stream is not null)
            {
                return stream;
            }
            // CreateNew fails instead of reusing an existing file. DeleteOnClose removes the file
            // when the stream is disposed, and no other handle may share it.
            FileStreamOptions options = new()
            {
                Mode = FileMode.CreateNew,
                Access = FileAccess.ReadWrite,
                Share = FileShare.None,
                Options = FileOptions.DeleteOnClose | FileOptions.RandomAccess
            };
            // On Unix, the file is created readable and writable by the owning user only.
            if (!OperatingSystem.IsWindows())
            {
                options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            }
            // A random GUID name in the temp directory gives each instance its own file.
            FileStream created = new(Path.Combine(
                Path.GetTempPath(),
                "qr-lightspeed-commands-" + Guid.NewGuid().ToString("N") + ".cache"), options);
            try
            {
                // Offset zero marks the end of a bucket chain, so the leading
                // byte keeps every record away from it.
                created.WriteByte(0);
                created.Flush();
                stream = created;
                return created;
            }
            catch
            {
                // Disposing on failure releases the handle and, through DeleteOnClose, the file,
                // and leaves stream null so a later call tries again.
                created.Dispose();
                throw;
            }
        }
        /// <summary>
        /// Appends one record at the end of the file and makes it the new head of its bucket, so
        /// each bucket forms a singly linked list from newest to oldest.
        /// </summary>
        public void Add(ArchivedCommand value)
        {
            // Serialized before any file work so that an oversized record fails without changing
            // the file or the index.
            byte[] payload = JsonSerializer.SerializeToUtf8Bytes(value, ExecutionProtocol.JsonOptions);
            if (payload.Length > MaximumRecord)
            {
                throw new IOException("Command archive record limit.");
            }
            // The key hash picks the bucket and is stored in the header. For example, hash bytes
            // 0x34 then 0x12 read little-endian give bucket 0x1234, which is 4660.
            byte[] keyHash = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value.Command.IdempotencyKey));
            int bucket = BinaryPrimitives.ReadUInt16LittleEndian(keyHash);
            FileStream file = Open();
            long at = file.Length;
            // Written as a subtraction so the check cannot overflow. It fails when appending
            // header and payload would push the file past 8 GiB.
            if (at > MaximumBytes - payload.Length - HeaderSize)
            {
                throw new IOException("Command archive size limit.");
            }
            byte[] header = new byte[HeaderSize];
            BinaryPrimitives.WriteInt32LittleEndian(header, payload.Length);
            // Links to the bucket's current head, which is 0 for the first record in a bucket and
            // ends Find's walk.
            BinaryPrimitives.WriteInt64LittleEndian(header.AsSpan(4), heads[bucket]);
            keyHash.CopyTo(header.AsSpan(12));
            // The checksum covers the first 44 header bytes (length, link and key hash) plus the
            // payload, and is stored in the last 32 header bytes.
            Checksum(header, payload).CopyTo(header.AsSpan(44));
            file.Position = at;
            file.Write(header);
            file.Write(payload);
            file.Flush();
            // The head moves only after the write and flush return. If either throws, the index
            // still points at the previous, fully written record.
            heads[bucket] = at;
        }
        /// <summary>
        /// Walks the key's bucket from newest to oldest and returns the first record whose stored
        /// key hash and deserialized key both match. Returns null when nothing has been archived or
        /// the chain ends.
        /// </summary>
        public ArchivedCommand? Find(string id)
        {
            if (stream is null)
            {
                return null;
            }
            byte[] keyHash = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(id));
            long offset = heads[BinaryPrimitives.ReadUInt16LittleEndian(keyHash)];
            byte[] header = new byte[HeaderSize];
            while (offset is not 0)
            {
                // An offset must land after the leading byte and leave room for a full header,
                // otherwise the index is treated as corrupt.
                if (offset < 1 || offset > stream.Length - HeaderSize)
                {
                    throw new IOException("Command archive index invalid.");
                }
                stream.Position = offset;
                stream.ReadExactly(header);
                int length = BinaryPrimitives.ReadInt32LittleEndian(header);
                long previous = BinaryPrimitives.ReadInt64LittleEndian(header.AsSpan(4));
                // Requiring previous to be smaller than offset makes every chain strictly
                // decreasing, so the walk always ends at 0 and cannot loop.
                if (length is < 1 or > MaximumRecord || previous < 0 || previous >= offset || length > stream.Length - stream.Position)
                {
                    throw new IOException("Command archive record invalid.");
                }
                byte[] payload = new byte[length];
                stream.ReadExactly(payload);
                // Any byte changed in the header or payload fails the comparison and surfaces as
                // an IOException.
                if (!header.AsSpan(44, 32).SequenceEqual(Checksum(header, payload)))
                {
                    throw new IOException("Command archive checksum invalid.");
                }
                // Buckets are shared by many keys, so the full stored hash is compared first and
                // the exact string after deserializing.
                if (header.AsSpan(12, 32).SequenceEqual(keyHash))
                {
                    ArchivedCommand value = JsonSerializer.Deserialize<ArchivedCommand>(payload, ExecutionProtocol.JsonOptions)
                        ?? throw new IOException("Command archive data invalid.");
                    if (value.Command.IdempotencyKey == id)
                    {
                        return value;
                    }
                }
                // Moves to the older record in the same bucket.
                offset = previous;
            }
            return null;
        }
        /// <summary>
        /// A SHA-256 over header bytes 0 to 43 and the payload, matching what Add writes at offset
        /// 44.
        /// </summary>
        private static byte[] Checksum(byte[] header, byte[] payload)
        {
            using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            hash.AppendData(header.AsSpan(0, 44));
            hash.AppendData(payload);
            return hash.GetHashAndReset();
        }
        /// <summary>
        /// Closing the stream deletes the file through DeleteOnClose.
        /// </summary>
        public void Dispose() => stream?.Dispose();
    }
    /// <summary>
    /// A complete reassembled frame plus the time it was read, which Resolve later reports as the
    /// response time.
    /// </summary>
    private sealed record ReceivedMessage(byte[] Bytes, DateTimeOffset ReceivedUtc);
    /// <summary>
    /// Reads counts consecutive authoritative reconciles that produced the same fingerprint for a
    /// symbol.
    /// </summary>
    private sealed record SymbolCheckpoint(string Fingerprint, int Reads);
    /// <summary>
    /// Mutable tracking for one command. Completion may be swapped for a new completed source by
    /// SetTiming or Resolve, so readers must fetch it again rather than cache it.
    /// </summary>
    private sealed class PendingCommand(ExecutionCommand command, bool? shortSale, string? targetClientReference = null)
    {
        public ExecutionCommand Command { get; } = command;
        public bool? IsShortSale { get; } = shortSale;
        public string? TargetClientReference { get; } = targetClientReference;
        /// <summary>
        /// Set when recovery proves the command's outcome. Released commands no longer block their
        /// symbol or count toward outstanding capacity.
        /// </summary>
        public bool RiskReleased { get; set; }
        public StrategyOrderTiming? Timing { get; set; }
        /// <summary>
        /// Asynchronous continuations keep awaiting callers from running inside the stateGate lock
        /// when the result is set.
        /// </summary>
        public TaskCompletionSource<BrokerCommandResult> Completion { get; set; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
    }
    public BrokerProvider Provider => BrokerProvider.Lightspeed;
    /// <summary>
    /// Reports the current fault code, or null while the session is healthy or before any connect.
    /// </summary>
    public string? Diagnostic
    {
        get
        {
            lock (stateGate)
            {
                return fault;
            }
        }
    }
    /// <summary>
    /// Every signal runs continuations asynchronously, so Pulse can complete it while holding
    /// stateGate.
    /// </summary>
    private static TaskCompletionSource NewSignal() => new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Proposes catalogue entries for stocks seen in deferred exposure but absent from the current
    /// catalogue. It leaves the connection unchanged; the caller must pass the result to
    /// ConfigureInstrumentsAsync.
    /// </summary>
    public async Task<ExecutionInstrument[]> DiscoverAccountInstrumentsAsync(CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        await operationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            lock (stateGate)
            {
                Healthy();
                cancellationToken.ThrowIfCancellationRequested();
                HashSet<string> symbols = new(StringComparer.Ordinal);
                // Validates that the row belongs to the connected account and has an equity
                // instrument code with a whole-number position. Only nonzero positions become
                // discovery candidates.
                void Add(JsonElement row)
                {
                    LightspeedProtocol.Account(row, connection!, "acct", "groupId");
                    if (LightspeedProtocol.Text(row, "instrument", true) != "E" || LightspeedProtocol.Number(row, "pos", false, true) % 1 != 0)
                    {
                        throw LightspeedProtocol.Error("LightspeedUnsupportedExposure");
                    }
                    if (LightspeedProtocol.Number(row, "pos", false, true) != 0)
                    {
                        symbols.Add(LightspeedProtocol.Text(row, "sym", true));
                    }
                }
                // Position messages contribute their rows; any other deferred message is an order
                // message and contributes its Symbol.
                foreach (JsonElement message in deferredExposure)
                {
                    string type = LightspeedProtocol.Text(message, "MsgType", true);
                    if (type == "PositionStatus")
                    {
                        foreach (JsonElement row in LightspeedProtocol.Container(message, "positions", JsonValueKind.Array, "LightspeedFieldType").EnumerateArray())
                        {
                            Add(row);
                        }
                    }
                    else if (type == "PositionUpdate")
                    {
                        Add(LightspeedProtocol.Container(message, "position", JsonValueKind.Object, "LightspeedFieldType"));
                    }
                    else
                    {
                        LightspeedProtocol.Account(message, connection!, "Account", "ClientID");
                        // Order exposure must be a common stock. Currency is checked only when the
                        // message carries it.
                        if (LightspeedProtocol.Text(message, "SecurityType", true) != "COMMON_STOCK" ||
                            (message.TryGetProperty("Currency", out JsonElement orderCurrency) &&
                            LightspeedProtocol.Text(message, "Currency", true) != "USD"))
                        {
                            throw LightspeedProtocol.Error("LightspeedUnsupportedExposure");
                        }
                        symbols.Add(LightspeedProtocol.Text(message, "Symbol", true));
                    }
                }
                // Symbols already in the catalogue are not rediscovered.
                symbols.ExceptWith(connection!.Instruments.Select(i => i.Symbol));
                // The combined catalogue is capped at 32 instruments. For example, 30 configured
                // plus 3 new gives 33 and fails.
                if (symbols.Count + connection.Instruments.Length > 32)
                {
                    throw LightspeedProtocol.Error("LightspeedCapacity");
                }
                // Keep existing broker IDs stable. New exposed stocks receive
                // deterministic non-conflicting IDs.
                HashSet<int> used = connection.Instruments.Select(i => i.BrokerInstrumentId).ToHashSet();
                List<ExecutionInstrument> discovered = [];
                // Ordinal order makes the assignment deterministic. With IDs {1, 2, 4} in use, the
                // first new symbol gets 3 and the next gets 5.
                foreach (string symbol in symbols.Order(StringComparer.Ordinal))
                {
                    int broker = 1;
                    while (used.Contains(broker))
                    {
                        broker++;
                    }
                    used.Add(broker);
                    discovered.Add(LightspeedStockPriceRules.Resolve(new(
                        symbol,
                        broker,
                        "Stock",
                        LightspeedStockPriceRules.BaseTickSize,
                        1,
                        1)
                    {
                        Currency = "USD",
                        BrokerSymbol = symbol,
                        MinimumQuantity = 1,
                        ExchangeTimeZoneId = "America/New_York"
                    }, "USD"));
                }
                // Validate the extended catalogue. Existing deferred messages
                // are not reinterpreted here.
                ExecutionConnection replacement = connection with
                {
                    Instruments = [.. connection.Instruments, .. discovered]
                };
                // Checks the extended catalogue as a whole. The replacement is discarded; the
                // connection field is not reassigned here.
                ExecutionProtocol.Connection(replacement);
                ExecutionInstrument[] result = [.. discovered];
                return result;
            }
        }
        finally
        {
            operationGate.Release();
        }
    }
    /// <summary>
    /// Validates the target and credential, stops any previous session, resets all session state
    /// under a new generation, then starts both loops, sends Logon and waits for the Logon reply.
    /// With an empty catalogue it also waits for an account snapshot for discovery.
    /// </summary>
    public async Task ConnectAsync(ExecutionConnection selected, string credential, CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        // The catalogue is restored and validated before the gate, so a malformed request fails
        // without disturbing an existing session.
        selected = LightspeedStockPriceRules.RestoreCatalogue(selected);
        ExecutionProtocol.Connection(selected);
        options.Validate(selected.Environment);
        // Only this provider, USD, whole-share instruments without a multiplier are allowed, and a
        // live environment additionally requires the fixed client key value.
        if (selected.Provider != Provider || selected.Currency != "USD" ||
            selected.Instruments.Any(x => x.QuantityStep != 1 || x.ContractMultiplier != 1) ||
            (selected.Environment == BrokerEnvironment.Live && selected.ClientKey != "LSCO"))
        {
            throw LightspeedProtocol.Error("LightspeedScope");
        }
        // Credentials that are blank, longer than 16384 characters or contain control characters
        // are rejected before any network work.
        if (string.IsNullOrWhiteSpace(credential) || credential.Length > 16384 || credential.Any(char.IsControl))
        {
            throw LightspeedProtocol.Error("LightspeedCredential");
        }
        await operationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Shutting down the old session first makes sure its loops have exited before state is
            // reset below.
            await StopTransport().ConfigureAwait(false);
            using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeout.CancelAfter(options.TimeoutMilliseconds);
            long current;
            lock (stateGate)
            {
                // After command recovery has named an account, connecting to a different one is
                // refused.
                if (recoveryAccount is not null && !ExecutionConnectionIdentity.SameAccount(recoveryAccount, selected))
                {
                    throw LightspeedProtocol.Error("LightspeedAccountMismatch");
                }
                // An instance may reconnect only to the same account key, client key and
                // environment; it cannot switch accounts.
                if (connection is not null && (connection.AccountKey != selected.AccountKey || connection.ClientKey != selected.ClientKey || connection.Environment != selected.Environment))
                {
                    throw LightspeedProtocol.Error("LightspeedAccountChange");
                }
                // A new generation invalidates any leftover callbacks from the previous session,
                // and the reset flags force a fresh logon and snapshot before trading.
                connection = ExecutionProtocol.Snapshot(selected);
                current = ++generation;
                sessionId = null;
                fault = null;
                faultDiagnostic = null;
                account = null;
                messageOrdinal = 0;
                tradingAvailable = balanceComplete = positionsComplete = orderSnapshotComplete = false;
                balanceVersion = positionVersion = accountEvidenceRevision = 0;
                reconciledAccountEvidenceRevision = -1;
                // Keep confirmed versions only for orders already final.
                foreach (string id in confirmedOrderVersions.Keys.Where(id => !history.ContainsKey(id)).ToArray())
                {
                    confirmedOrderVersions.Remove(id);
                }
                // Open orders, positions and timestamps are session state and are rebuilt from the
                // new logon. history, fills and commands are kept.
                orders.Clear();
                positions.Clear();
                orderTimes.Clear();
                ResetCurrentStateRecovery();
                lastBalanceTime = lastPositionTime = null;
                deferredExposure.Clear();
                deferredExposureBytes = 0;
                accountOnlyPositionSnapshot = false;
                startupAccountMessages.Clear();
                startupAccountBytes = 0;
                receiveEnded = false;
                lifetime = new CancellationTokenSource();
                // Created inside the lock so StopTransport sees the new transport as soon as it
                // exists.
                transport = transportFactory();
            }
            // Names the step that was running, so a timeout is reported as a handshake, logon or
            // snapshot timeout.
            string phase = "LightspeedHandshakeTimeout";
            Exception? failure = null;
            try
            {
                await transport.ConnectAsync(options.Endpoint, timeout.Token).ConfigureAwait(false);
                phase = "LightspeedLogonTimeout";
                // A bounded channel whose full condition ReceiveLoop reports as a backpressure
                // error, because it writes with TryWrite rather than waiting.
                Channel<ReceivedMessage> queue = Channel.CreateBounded<ReceivedMessage>(new BoundedChannelOptions(options.ChannelCapacity)
                {
                    SingleReader = true,
                    SingleWriter = true,
                    FullMode = BoundedChannelFullMode.Wait
                });
                // Both loops run in the background on the lifetime token and are awaited only by
                // StopTransport.
                receiveTask = ReceiveLoop(transport, queue.Writer, current, lifetime.Token);
                processTask = ProcessLoop(queue.Reader, current, lifetime.Token);
                await Send(new Dictionary<string, object?> { ["MsgType"] = "Logon", ["ApiKey"] = credential }, timeout.Token).ConfigureAwait(false);
                // orderSnapshotComplete becomes true when the Logon reply is processed, after the
                // deferred startup messages have been applied.
                await WaitUntil(() => orderSnapshotComplete, timeout.Token).ConfigureAwait(false);
                if (selected.Instruments.Length == 0)
                {
                    // Without configured instruments, request the account
                    // snapshot required for stock-instrument discovery.
                    phase = "LightspeedSnapshotTimeout";
                    Dictionary<string, object?> request;
                    lock (stateGate)
                    {
                        request = LightspeedProtocol.Envelope("AccountUpdate", connection!, sessionId);
                    }
                    await Send(request, timeout.Token).ConfigureAwait(false);
                    // Requires both a balance snapshot and a position snapshot to have been
                    // applied or deferred before discovery can run.
                    await WaitUntil(() => balanceComplete && accountOnlyPositionSnapshot, timeout.Token).ConfigureAwait(false);
                }
            }
            catch (Exception exception)
            {
                failure = exception;
            }
            if (failure is not null)
            {
                // Retain a non-secret adapter diagnostic before restoring the
                // caller's deterministic cancellation semantics.
                string reason;
                lock (stateGate)
                {
                    // The first fault recorded by the loops wins, then an adapter error code, then
                    // the timed-out phase, then a generic handshake or connect failure.
                    reason = fault ?? (failure as ExecutionException)?.Code ??
                        (failure is OperationCanceledException ? phase :
                        failure is WebSocketException or HttpRequestException ? "LightspeedHandshakeFailed" : "LightspeedConnectFailed");
                }
                // Faulting the current generation marks any commands unknown and aborts the
                // transport before StopTransport tears it down.
                Fault(current, reason);
                await StopTransport().ConfigureAwait(false);
                // Preserve the caller's cancellation when its token caused the
                // failed handshake. A lifetime-only cancellation wait remains
                // an Execution failure.
                if (cancellationToken.IsCancellationRequested)
                {
                    throw new OperationCanceledException(cancellationToken);
                }
                // Thrown with the stored diagnostic so the caller sees the same details as
                // Diagnostic.
                throw LightspeedProtocol.Error(reason, faultDiagnostic);
            }
        }
        finally
        {
            operationGate.Release();
        }
    }
    /// <summary>
    /// Passes no quote selection; only the other overload supplies one explicitly.
    /// </summary>
    public Task ConfigureInstrumentsAsync(ExecutionInstrument[] instruments, CancellationToken cancellationToken = default) =>
        ConfigureInstrumentsCoreAsync(instruments, null, cancellationToken);

    // The explicit request replaces every stale quote selection atomically.
    public Task ConfigureInstrumentsAsync(ExecutionInstrument[] instruments, string[] quoteSymbols, CancellationToken cancellationToken = default) =>
        ConfigureInstrumentsCoreAsync(
            instruments,
            quoteSymbols ?? throw ExecutionProtocol.Error("InvalidRequest", "An explicit quote selection is required."),
            cancellationToken);
    /// <summary>
    /// Validates the new catalogue and requires every symbol with known exposure to keep an
    /// identical mapping. It then replays deferred exposure under the new catalogue, restoring all
    /// affected state if any replay fails.
    /// </summary>
    private async Task ConfigureInstrumentsCoreAsync(ExecutionInstrument[] instruments, string[]? quoteSymbols, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        // Both arrays are copied before awaiting the gate, so later changes by the caller cannot
        // affect this request.
        ExecutionInstrument[] mapped = instruments?.ToArray() ?? throw ExecutionProtocol.Error("InvalidRequest", "An instrument catalogue is required.");
        string[]? quoted = quoteSymbols?.ToArray();
        await operationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            lock (stateGate)
            {
                Healthy();
                ExecutionConnection next = LightspeedStockPriceRules.RestoreCatalogue(ExecutionProtocol.Snapshot(connection! with { Instruments = mapped, QuoteSymbols = quoted }));
                ExecutionProtocol.Connection(next);
                // Keeps the adapter to whole-share USD stocks whose broker symbol equals the
                // symbol.
                if (next.Currency != "USD" || next.Instruments.Any(x => x.QuantityStep != 1 || x.ContractMultiplier != 1 || x.Currency != null && x.Currency != "USD" ||
                    x.BrokerSymbol != null && x.BrokerSymbol != x.Symbol))
                {
                    throw LightspeedProtocol.Error("LightspeedScope");
                }
                // Collects symbols from open and final orders, nonzero positions, fills and every
                // commanded symbol. Each must exist in the new catalogue and, if already mapped,
                // serialize identically. Changing the tick size of a traded symbol, for example,
                // fails.
                foreach (string symbol in orders.Values.Select(x => x.Symbol).Concat(history.Values.Select(x => x.Symbol))
                    .Concat(positions.Values.Where(x => x.Quantity != 0).Select(x => x.Symbol)).Concat(fills.Values.Select(x => x.Symbol))
                    .Concat(commandSymbols).ToHashSet(StringComparer.Ordinal))
                {
                    ExecutionInstrument? current = connection!.Instruments.SingleOrDefault(x => x.Symbol == symbol);
                    ExecutionInstrument? replacement = next.Instruments.SingleOrDefault(x => x.Symbol == symbol);
                    if (replacement is null || current is not null && JsonSerializer.Serialize(current, ExecutionProtocol.JsonOptions) != JsonSerializer.Serialize(replacement, ExecutionProtocol.JsonOptions))
                    {
                        throw LightspeedProtocol.Error("LightspeedUnmappedExposure");
                    }
                }
                // Pending exposure cannot be resolved by an empty catalogue. It also stays blocked
                // while order messages are deferred and any command is still unacknowledged or
                // unknown.
                if (deferredExposure.Count > 0)
                {
                    if (next.Instruments.Length is 0 ||
                        deferredExposure.Any(m => LightspeedProtocol.Text(m, "MsgType", true) is not ("PositionStatus" or "PositionUpdate")) &&
                        commands.Values.Any(p => !p.Completion.Task.IsCompletedSuccessfully || p.Completion.Task.Result.Unknown))
                    {
                        throw InstrumentConfigurationRequired();
                    }
                }
                cancellationToken.ThrowIfCancellationRequested();
                // Copies of everything Process may change, taken before any replay so the catch
                // block can put the previous state back exactly.
                var priorConnection = connection;
                var priorOrders = orders.ToArray();
                var priorHistory = history.ToArray();
                var priorConfirmedOrders = confirmedOrderVersions.ToArray();
                var priorPositions = positions.ToArray();
                var priorFills = fills.ToArray();
                var priorOrderTimes = orderTimes.ToArray();
                var priorAccount = account;
                var priorBalance = balanceComplete;
                var priorPositionsComplete = positionsComplete;
                var priorBalanceVersion = balanceVersion;
                var priorPositionVersion = positionVersion;
                var priorBalanceTime = lastBalanceTime;
                var priorPositionTime = lastPositionTime;
                try
                {
                    connection = next;
                    foreach (var message in deferredExposure)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        // Replay mode applies the messages instead of deferring them again, using
                        // the catalogue assigned just above.
                        Process(message, true);
                    }
                    cancellationToken.ThrowIfCancellationRequested();
                    // The deferred list is cleared only after every message has been applied, so a
                    // failure leaves it intact for a later attempt.
                    deferredExposure.Clear();
                    deferredExposureBytes = 0;
                    accountOnlyPositionSnapshot = false;
                    // Any account messages consumed only to resolve exposure
                    // are intentionally not trading-complete. Require a fresh
                    // reconciliation before risk can increase.
                    balanceComplete = positionsComplete = false;
                }
                catch
                {
                    // Restoring each collection keeps a failed reconfiguration from leaving
                    // half-applied exposure behind, and the original exception is rethrown.
                    connection = priorConnection;
                    Restore(orders, priorOrders);
                    Restore(history, priorHistory);
                    Restore(confirmedOrderVersions, priorConfirmedOrders);
                    Restore(positions, priorPositions);
                    Restore(fills, priorFills);
                    Restore(orderTimes, priorOrderTimes);
                    account = priorAccount;
                    balanceComplete = priorBalance;
                    positionsComplete = priorPositionsComplete;
                    balanceVersion = priorBalanceVersion;
                    positionVersion = priorPositionVersion;
                    lastBalanceTime = priorBalanceTime;
                    lastPositionTime = priorPositionTime;
                    throw;
                }
            }
        }
        finally { operationGate.Release(); }
    }
    /// <summary>
    /// Replaces the dictionary's contents with the saved pairs while keeping the same instance and
    /// comparer.
    /// </summary>
    private static void Restore<T>(Dictionary<string, T> target, KeyValuePair<string, T>[] prior)
    {
        target.Clear();
        foreach (KeyValuePair<string, T> item in prior)
        {
            target.Add(item.Key, item.Value);
        }
    }
    /// <summary>
    /// Builds the configuration-required error. Its diagnostic names the first deferred position
    /// row with a nonzero quantity on an unmapped symbol, if there is one.
    /// </summary>
    private ExecutionException InstrumentConfigurationRequired()
    {
        ExecutionCommandDiagnostic detail = LightspeedCommandDiagnostics.Create(
            "LightspeedInstrumentConfiguration",
            ExecutionCommandFailureStage.Response);
        foreach (JsonElement message in deferredExposure)
        {
            string messageType = LightspeedProtocol.Text(message, "MsgType", true);
            // Deferred order messages give no rows here, so only position exposure can add symbol
            // detail.
            JsonElement[] rows = messageType switch
            {
                "PositionUpdate" => [message.GetProperty("position")],
                "PositionStatus" => message.GetProperty("positions").EnumerateArray().ToArray(),
                _ => []
            };
            // FirstOrDefault on JsonElement values yields a default element whose ValueKind is
            // Undefined when no row qualifies.
            JsonElement row = rows.FirstOrDefault(candidate =>
                !connection!.Instruments.Any(instrument => instrument.Symbol == LightspeedProtocol.Text(candidate, "sym", true)) &&
                LightspeedProtocol.Number(candidate, "pos", false, true) != 0);
            if (row.ValueKind == JsonValueKind.Undefined)
            {
                continue;
            }
            detail = LightspeedCommandDiagnostics.PositionContext(
                detail with { ResponseMessageType = messageType },
                LightspeedProtocol.Text(row, "sym", true),
                LightspeedProtocol.Number(row, "pos", false, true));
            break;
        }
        return new ExecutionException(
            "LightspeedInstrumentConfiguration",
            "The Lightspeed account is connected. Reconcile the account to resolve newly reported stock instruments. " +
            "New orders remain blocked until account exposure is verified. " + detail.Description)
        {
            RequiresInstrumentMapping = true,
            CommandDiagnostic = detail
        };
    }
    /// <summary>
    /// Trading needs at least one configured instrument and no deferred exposure.
    /// </summary>
    private void RequireConfiguredInstruments()
    {
        if (connection!.Instruments.Length == 0)
        {
            throw InstrumentConfigurationRequired();
        }
        RequireMappedExposure();
    }
    private void RequireMappedExposure()
    {
        if (deferredExposure.Count > 0)
        {
            throw InstrumentConfigurationRequired();
        }
    }
    /// <summary>
    /// Reconciles without adding any risk symbols to the required quote selection.
    /// </summary>
    public Task<BrokerSnapshot> ReconcileAsync(CancellationToken cancellationToken = default) =>
        ReconcileAsync([], cancellationToken);

    /// <summary>
    /// Sends an account update request and waits until both a newer balance snapshot and a newer
    /// position snapshot have been applied. It returns the resulting snapshot and records it as the
    /// reconciled evidence.
    /// </summary>
    public async Task<BrokerSnapshot> ReconcileAsync(string[] additionalRiskSymbols, CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        string[] riskSymbols = additionalRiskSymbols?.ToArray() ?? throw ExecutionProtocol.Error("InvalidRequest", "A risk-symbol selection is required.");
        await operationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeout.CancelAfter(options.TimeoutMilliseconds);
            long balanceBefore, positionBefore;
            Dictionary<string, long> symbolsBefore;
            Dictionary<string, object?> request;
            lock (stateGate)
            {
                Healthy();
                RequireMappedExposure();
                // Checks the extra risk symbols against the connection before anything is sent.
                ExecutionProtocol.RequiredQuoteSymbols(connection!, riskSymbols);
                // The versions and per-symbol revisions are captured before the request, so only
                // snapshots applied after it can satisfy the wait.
                balanceBefore = balanceVersion;
                positionBefore = positionVersion;
                symbolsBefore = new(recoverySymbolRevisions, StringComparer.Ordinal);
                request = LightspeedProtocol.Envelope("AccountUpdate", connection!, sessionId);
            }
            await Send(request, timeout.Token).ConfigureAwait(false);
            // Also ends the wait when exposure is deferred, so the RequireMappedExposure below
            // reports it instead of timing out.
            await WaitUntil(() => deferredExposure.Count > 0 || (balanceVersion > balanceBefore && positionVersion > positionBefore), timeout.Token).ConfigureAwait(false);
            lock (stateGate)
            {
                Healthy();
                RequireMappedExposure();
                if (!balanceComplete || !positionsComplete || account is null)
                {
                    throw LightspeedProtocol.Error("LightspeedIncompleteSnapshot");
                }
                var snapshot = ObservedSnapshot();
                // CanUseConfirmedOrderState requires these revisions to stay equal, so any later
                // account message or new fill invalidates the confirmed view until the next
                // reconcile.
                reconciledAccountEvidenceRevision = accountEvidenceRevision;
                ObserveCurrentStateSnapshot(snapshot, symbolsBefore);
                return snapshot;
            }
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            Fault(generation, "LightspeedIncompleteSnapshot");
            throw LightspeedProtocol.Error("LightspeedIncompleteSnapshot");
        }
        catch (Exception exception) when (exception is not ExecutionException and not OperationCanceledException)
        {
            Fault(generation, "LightspeedReconcileFailed");
            throw LightspeedProtocol.Error("LightspeedReconcileFailed");
        }
        finally
        {
            operationGate.Release();
        }
    }

    internal bool HasConfirmedOrderState
    {
        get
        {
            lock (stateGate)
            {
                return CanUseConfirmedOrderState();
            }
        }
    }

    /// <summary>
    /// Confirmed state needs a live authenticated session and tradable logon, no deferred exposure,
    /// complete balance and positions reconciled at the current evidence revision, no unresolved
    /// command holding risk, and only working or partly filled open orders.
    /// </summary>
    private bool CanUseConfirmedOrderState() => !disposed && fault is null && !receiveEnded &&
        sessionId is not null && orderSnapshotComplete && lifetime?.IsCancellationRequested == false &&
        deferredExposure.Count == 0 && tradingAvailable && balanceComplete && positionsComplete && account is not null &&
        accountEvidenceRevision == reconciledAccountEvidenceRevision &&
        !commands.Values.Any(p => !p.RiskReleased && (!p.Completion.Task.IsCompletedSuccessfully || p.Completion.Task.Result.Unknown)) &&
        !orders.Values.Any(o => o.Status is not ("Working" or "PartialFill"));

    /// <summary>
    /// Returns a snapshot only when the confirmed-state checks pass at this moment, all under one
    /// lock.
    /// </summary>
    internal bool TryGetConfirmedOrderSnapshot(out BrokerSnapshot? snapshot)
    {
        lock (stateGate)
        {
            snapshot = null;
            if (!CanUseConfirmedOrderState())
            {
                return false;
            }
            snapshot = ObservedSnapshot();
            return true;
        }
    }

    /// <summary>
    /// Callers reach this only after balance and position snapshots exist, which the forced Values
    /// rely on. CapturedUtc is the oldest of now and the two account times: with a balance at t-3 s
    /// and positions at t-1 s, the snapshot is dated t-3 s.
    /// </summary>
    private BrokerSnapshot ObservedSnapshot() => new(account!,
        [.. positions.Values.OrderBy(x => x.Symbol, StringComparer.Ordinal)],
        [.. orders.Values.OrderBy(x => x.BrokerOrderId, StringComparer.Ordinal)],
        [.. fills.Values.OrderBy(x => x.TimestampUtc)], [],
        new[] { clock.GetUtcNow(), lastBalanceTime!.Value, lastPositionTime!.Value }.Min(), true, false,
        $"lightspeed:{generation}:{messageOrdinal}")
    { OrderHistory = [.. history.Values.OrderBy(x => x.BrokerOrderId, StringComparer.Ordinal)] };
    /// <summary>
    /// Plain execution without a pre-dispatch hook.
    /// </summary>
    public Task<BrokerCommandResult> ExecuteAsync(ExecutionCommand command, CancellationToken cancellationToken = default) =>
        ExecuteCoreAsync(command, null, cancellationToken);

    /// <summary>
    /// The hook runs after validation and before the request is built. If it throws, the command is
    /// returned as NotSent instead of being sent.
    /// </summary>
    public Task<BrokerCommandResult> ExecuteValidatedAsync(ExecutionCommand command, Action beforeDispatch, CancellationToken cancellationToken = default) =>
        ExecuteCoreAsync(command, beforeDispatch ?? throw new ArgumentNullException(nameof(beforeDispatch)), cancellationToken);

    /// <summary>
    /// Validates readiness, idempotency, per-symbol conflicts and sale routing under the lock,
    /// registers the command, then sends it and waits for a broker message to resolve it. A failed
    /// wait turns the result into unknown, and a failed send also faults the session.
    /// </summary>
    private async Task<BrokerCommandResult> ExecuteCoreAsync(ExecutionCommand command, Action? beforeDispatch, CancellationToken cancellationToken)
    {
        // These flags decide which cleanup applies when an exception escapes.
        bool entered = false;
        bool dispatchAttempted = false;
        bool registered = false;
        try
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            await operationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            entered = true;
            Dictionary<string, object?> envelope;
            PendingCommand pending;
            lock (stateGate)
            {
                Healthy();
                RequireConfiguredInstruments();
                // Commands need a tradable logon and complete balance and position snapshots.
                if (!tradingAvailable || !balanceComplete || !positionsComplete) { throw LightspeedProtocol.Error("LightspeedNotReady"); }
                // A repeated idempotency key, including one held only in the archive, must
                // describe the same command apart from the sell-capacity fingerprint. The prior
                // result is returned, or an unknown result while it is still pending.
                if (TryGetCommand(command.IdempotencyKey, out PendingCommand? same))
                {
                    if ((same.Command with { SellCapacityAtDecision = null }) !=
                        (command with { SellCapacityAtDecision = null }))
                    {
                        throw LightspeedProtocol.Error("LightspeedIdempotencyConflict");
                    }
                    return same.Completion.Task.IsCompletedSuccessfully ? same.Completion.Task.Result :
                        Unknown(same, LightspeedCommandDiagnostics.Create("LightspeedPending", ExecutionCommandFailureStage.Response));
                }
                // At most one unresolved intent per symbol: an unacknowledged or unknown command
                // that has not been released, or an order still pending at the broker, blocks new
                // work on that symbol.
                if (commands.Values.Any(p => !p.RiskReleased && p.Command.Order.Symbol == command.Order.Symbol && (!p.Completion.Task.IsCompleted || p.Completion.Task.IsCompletedSuccessfully && p.Completion.Task.Result.Unknown))
                    || orders.Values.Any(o => o.Symbol == command.Order.Symbol && o.Status is "PendingNew" or "PendingReplace" or "PendingCancel"))
                {
                    // A confirmed unknown must not permit a second live state for
                    // the same instrument until reconciliation resolves it.
                    throw LightspeedProtocol.Error("LightspeedUnresolved");
                }
                BrokerOrder? existing = null;
                // Cancel and replace must target an open order.
                if (command.Kind != ExecutionCommandKind.Submit)
                {
                    if (command.BrokerOrderId is null || !orders.TryGetValue(command.BrokerOrderId, out existing))
                    {
                        // A target that is already final with matching details is answered as
                        // NotSent rather than raised as an unknown order.
                        if (command.BrokerOrderId is not null &&
                            history.TryGetValue(command.BrokerOrderId, out BrokerOrder? terminal) &&
                            MatchingFinalOrder(command, terminal))
                        {
                            return new BrokerCommandResult(false, command.BrokerOrderId, "NotSent")
                            {
                                CommandDiagnostic = new ExecutionCommandDiagnostic(
                                    Provider,
                                    ExecutionCommandFailureStage.BeforeRequest,
                                    ExecutionCommandFailureReason.LocalValidation)
                                {
                                    AdapterErrorCode = "LightspeedOrderAlreadyFinal",
                                    FinalOrderStatus = terminal.Status
                                }
                            };
                        }
                        throw LightspeedProtocol.Error("LightspeedUnknownOrder");
                    }
                }
                // A replace inherits the order's existing short-sale flag, and a new submit starts
                // as a long sale.
                bool shortSale = existing?.IsShortSale ?? false;
                // Replacing a sell counts as a sale, so the replaced quantity is checked against
                // capacity again.
                var newSale = command.Kind != ExecutionCommandKind.Cancel && command.Order.Side == OrderSide.Sell;
                if (newSale)
                {
                    // reservedLong is the unfilled quantity of other open long sells on the
                    // symbol, excluding the order being replaced.
                    decimal position = positions.GetValueOrDefault(command.Order.Symbol)?.Quantity ?? 0;
                    decimal reservedLong = orders.Values
                        .Where(x => x.Symbol == command.Order.Symbol && x.Side == OrderSide.Sell && !x.IsShortSale && x.BrokerOrderId != existing?.BrokerOrderId)
                        .Sum(x => x.Quantity - (x.FilledQuantity ?? 0m));
                    // A new sale from a flat position with nothing reserved
                    // follows the account's short-selling permission.
                    if (existing is null && position <= 0 && reservedLong == 0)
                    {
                        shortSale = connection!.LightspeedMarginShortSelling;
                    }
                    // Builds a before-request error that carries the position, reserved quantity,
                    // requested quantity and short flag, plus the caller's capacity fingerprint
                    // only when it is valid.
                    ExecutionException RoutingError(string code)
                    {
                        ExecutionException error = LightspeedProtocol.Error(code);
                        ExecutionException typed = new(error.Code, error.Message);
                        typed.CommandDiagnostic = new ExecutionCommandDiagnostic(
                            Provider,
                            ExecutionCommandFailureStage.BeforeRequest,
                            ExecutionCommandFailureReason.LocalValidation)
                        {
                            AdapterErrorCode = code,
                            BrokerErrorCode = code,
                            PositionSymbol = command.Order.Symbol,
                            PositionQuantity = position,
                            SellCapacity = new ExecutionSellCapacitySnapshot(
                                position,
                                reservedLong,
                                command.Order.Quantity - (existing?.FilledQuantity ?? 0m),
                                shortSale),
                            SellCapacityAtDecision = command.SellCapacityAtDecision is { Valid: true } fingerprint
                                ? fingerprint
                                : null
                        };
                        return typed;
                    }
                    if (shortSale)
                    {
                        if (!connection!.LightspeedMarginShortSelling) { throw RoutingError("LightspeedShortSaleUnsupported"); }
                    }
                    else
                    {
                        // The sale must fit inside the long position not already reserved. For
                        // example, position 100, reserved 30 and a sale of 80 give closable 70, so
                        // 80 exceeds it and the sale is refused.
                        decimal longQuantity = command.Order.Quantity - (existing?.FilledQuantity ?? 0m); decimal closable = Math.Max(0, position - reservedLong);
                        if (longQuantity > closable) { throw RoutingError(connection!.LightspeedMarginShortSelling ? "LightspeedMixedSale" : "LightspeedShortSaleUnsupported"); }
                    }
                }
                // Archiving failures stop retirement quietly for cancels but raise for other
                // commands.
                RetireCompletedCommands(command.Kind == ExecutionCommandKind.Cancel);
                // At most 10000 risk-holding commands may be outstanding. Cancels are exempt so
                // exposure can always be reduced.
                if (command.Kind != ExecutionCommandKind.Cancel &&
                    commands.Values.Count(p => !p.RiskReleased &&
                        (!p.Completion.Task.IsCompletedSuccessfully || p.Completion.Task.Result.Unknown)) >= 10000)
                {
                    throw LightspeedProtocol.Error("LightspeedOutstandingCommandCapacity");
                }
                // Runs inside stateGate. Any exception it throws reaches the filtered catch below
                // and returns NotSent.
                beforeDispatch?.Invoke();
                try
                {
                    // A mapping failure here happens before registration, so nothing is left that
                    // would block the symbol.
                    envelope = LightspeedProtocol.Command(command, connection!, sessionId, options.Route, existing, clock.GetUtcNow(), shortSale);
                }
                catch (ExecutionException exception)
                {
                    // The request has not been serialized. Do not retain this
                    // local signing/mapping failure merely to retry it forever.
                    return new BrokerCommandResult(false, command.BrokerOrderId, "NotSent")
                    {
                        CommandDiagnostic = LightspeedCommandDiagnostics.BeforeRequest(exception)
                    };
                }
                pending = new PendingCommand(command, shortSale, existing?.ClientReference);
                // Registered before sending so that a broker reply arriving during the send can
                // find its command.
                commands.Add(command.IdempotencyKey, pending);
                registered = true;
                commandSymbols.Add(command.Order.Symbol);
            }
            using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeout.CancelAfter(options.TimeoutMilliseconds);
            bool sent = false;
            try
            {
                dispatchAttempted = true;
                await Send(envelope, timeout.Token, pending).ConfigureAwait(false);
                sent = true;
                // Completes when ProcessOrder resolves the command, or when a fault marks it
                // unknown.
                return await pending.Completion.Task.WaitAsync(timeout.Token).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                // Record the command as unknown. A send that did not complete
                // poisons the adapter so a later attempt cannot observe
                // partial state as new.
                lock (stateGate)
                {
                    // Maps the failure to a reason. Caller cancellation, a timeout after sending
                    // and a timeout before sending each get their own code, and other errors use
                    // their adapter code or a transport or generic code.
                    string reason = exception is OperationCanceledException
                        ? cancellationToken.IsCancellationRequested ? "LightspeedRequestCancelled" :
                        sent ? "LightspeedAcknowledgementTimeout" : "LightspeedSendTimeout"
                        : exception is ExecutionException typed ? typed.Code :
                            exception is WebSocketException or IOException ? "LightspeedSendFailed" : "LightspeedUnexpectedFailure";
                    // An existing fault diagnostic is preferred. Otherwise timeouts record the
                    // configured timeout in milliseconds.
                    ExecutionCommandDiagnostic detail = faultDiagnostic ??
                        LightspeedCommandDiagnostics.Create(
                            reason,
                            sent ? ExecutionCommandFailureStage.Response : ExecutionCommandFailureStage.Request,
                            reason is "LightspeedAcknowledgementTimeout" or "LightspeedSendTimeout"
                                ? options.TimeoutMilliseconds : null);
                    // TrySetResult leaves an earlier broker resolution in place, so the returned
                    // result may be a real acknowledgement.
                    pending.Completion.TrySetResult(Unknown(pending, detail));
                    // A failed or timed-out send may have left a partial frame on the wire, so the
                    // session is poisoned. An acknowledgement timeout alone leaves the session
                    // running with the command unknown.
                    if (!sent)
                    {
                        FaultCore(reason, detail);
                    }
                    return pending.Completion.Task.Result;
                }
            }
        }
        catch (Exception exception) when (beforeDispatch is not null && !dispatchAttempted)
        {
            // Removes a registration made just before the failure so the key is not reported as
            // pending.
            if (registered)
            {
                lock (stateGate)
                {
                    commands.Remove(command.IdempotencyKey);
                }
            }
            return new BrokerCommandResult(false, command.BrokerOrderId, "NotSent")
            {
                CommandDiagnostic = LightspeedCommandDiagnostics.BeforeRequest(exception)
            };
        }
        finally
        {
            // The gate is released only if it was acquired, so a cancelled wait does not
            // over-release it.
            if (entered)
            {
                operationGate.Release();
            }
        }
    }
    /// <summary>
    /// Serializes the message, enforces the size limit, writes it under sendGate and records send
    /// start and finish times on the command when one is given.
    /// </summary>
    private async Task Send(Dictionary<string, object?> message, CancellationToken token, PendingCommand? pending = null)
    {
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(message);
        if (bytes.Length > options.MaximumMessageBytes) { throw LightspeedProtocol.Error("LightspeedMessageSize"); }
        await sendGate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // A null transport means StopTransport already ran, so sending fails as a disconnect.
            ILightspeedTransport wire = transport ?? throw LightspeedProtocol.Error("LightspeedDisconnected");
            if (pending is not null)
            {
                lock (stateGate)
                {
                    // The timing record is updated under stateGate because Resolve may be reading
                    // or replacing it from ProcessLoop.
                    SetTiming(
                        pending,
                        (pending.Timing ?? new StrategyOrderTiming(null, null, null)) with
                        {
                            SendStartedUtc = clock.GetUtcNow().ToUniversalTime()
                        });
                }
            }
            await wire.SendAsync(bytes, token).ConfigureAwait(false);
            // A completed SendAsync marks local transmission, not broker receipt.
            DateTimeOffset completedUtc = clock.GetUtcNow().ToUniversalTime();
            if (pending is not null)
            {
                lock (stateGate)
                {
                    SetTiming(
                        pending,
                        (pending.Timing ?? new StrategyOrderTiming(null, null, null)) with
                        {
                            SendCompletedUtc = completedUtc
                        });
                }
            }
        }
        finally { sendGate.Release(); Array.Clear(bytes); }
    }
    /// <summary>
    /// Reads fragments into one reusable buffer, joins them into complete text messages and hands
    /// each to the channel with its receipt time. Any failure other than lifetime cancellation
    /// marks the receive side ended and completes the channel with an error code.
    /// </summary>
    private async Task ReceiveLoop(ILightspeedTransport wire, ChannelWriter<ReceivedMessage> writer, long current, CancellationToken token)
    {
        // The fragment buffer is at most 16 KiB and never larger than the allowed message size.
        byte[] fragment = new byte[Math.Min(16384, options.MaximumMessageBytes)];
        using MemoryStream message = new();
        try
        {
            int fragments = 0;
            while (!token.IsCancellationRequested)
            {
                // Lightspeed permits a 120s heartbeat interval. Bound one frame
                // wait slightly above it so a silent intermediary is detected.
                using CancellationTokenSource receiveTimeout = CancellationTokenSource.CreateLinkedTokenSource(token);
                receiveTimeout.CancelAfter(TimeSpan.FromSeconds(130));
                LightspeedReceiveResult received = await wire.ReceiveAsync(fragment, receiveTimeout.Token).ConfigureAwait(false);
                DateTimeOffset receivedUtc = clock.GetUtcNow().ToUniversalTime();
                if (received.MessageType == WebSocketMessageType.Close) { throw LightspeedProtocol.Error("LightspeedTransportGap"); }
                // Only text frames with a count that fits the buffer are accepted; binary frames
                // fault the session.
                if (received.MessageType != WebSocketMessageType.Text || received.Count < 0 || received.Count > fragment.Length)
                {
                    throw LightspeedProtocol.Error("LightspeedFrameType");
                }
                // A message may use at most 4096 fragments and the configured maximum total size.
                if (++fragments > MaximumDeferredExposureFrames || message.Length + received.Count > options.MaximumMessageBytes)
                {
                    throw LightspeedProtocol.Error("LightspeedMessageSize");
                }
                message.Write(fragment, 0, received.Count);
                if (!received.EndOfMessage) { continue; }
                // An empty message and a full channel both fault the session instead of blocking
                // the reader.
                if (message.Length == 0 || !writer.TryWrite(new(message.ToArray(), receivedUtc)))
                {
                    throw LightspeedProtocol.Error("LightspeedBackpressure");
                }
                // The stream is reset for the next message after the bytes were copied by ToArray.
                message.SetLength(0);
                fragments = 0;
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            // Only the current generation's flags change, so a late failure from an old loop
            // cannot affect a newer session.
            lock (stateGate)
            {
                if (generation == current)
                {
                    receiveEnded = true;
                    tradingAvailable = false;
                }
            }
            // Completing with an error makes ProcessLoop's ReadAllAsync throw it after the queued
            // messages are drained, which leads to Fault. A receive timeout becomes the
            // receive-timeout code.
            writer.TryComplete(exception is ExecutionException ? exception
                : LightspeedProtocol.Error(exception is OperationCanceledException ? "LightspeedReceiveTimeout" : "LightspeedTransportGap"));
        }
        finally { writer.TryComplete(); Array.Clear(fragment); }
    }
    /// <summary>
    /// Parses each message, checks its shape, and applies it under stateGate for the generation
    /// that started the loop. A pulse wakes waiters after each applied message, and the first error
    /// faults that generation.
    /// </summary>
    private async Task ProcessLoop(ChannelReader<ReceivedMessage> reader, long current, CancellationToken token)
    {
        try
        {
            await foreach (ReceivedMessage received in reader.ReadAllAsync(token).ConfigureAwait(false))
            {
                try
                {
                    using JsonDocument document = JsonDocument.Parse(received.Bytes,
                        new JsonDocumentOptions { MaxDepth = 16 });
                    if (document.RootElement.ValueKind != JsonValueKind.Object) { throw LightspeedProtocol.Error("LightspeedJson"); }
                    LightspeedProtocol.ValidateJson(document.RootElement, 0);
                    lock (stateGate)
                    {
                        // Stops processing once a newer connect has begun or a fault is recorded,
                        // so no further messages are applied.
                        if (generation != current || fault is not null) { break; }
                        processingReceivedUtc = received.ReceivedUtc;
                        try
                        {
                            Process(document.RootElement);
                            // The ordinal advances only for messages applied without an exception,
                            // and Pulse wakes WaitUntil callers.
                            messageOrdinal++;
                            Pulse();
                        }
                        finally { processingReceivedUtc = null; }
                    }
                }
                finally { Array.Clear(received.Bytes); }
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (ExecutionException exception)
        {
            // Adapter errors keep their own code and diagnostic. Any other failure becomes the
            // malformed-message code.
            Fault(current, exception.Code, exception.CommandDiagnostic);
        }
        catch
        {
            Fault(current, "LightspeedMalformedMessage");
        }
    }
    /// <summary>
    /// Attaches the message's details to any adapter error before it leaves message processing.
    /// </summary>
    private void Process(JsonElement message, bool replay = false)
    {
        try
        {
            ProcessMessage(message, replay);
        }
        catch (ExecutionException exception)
        {
            throw LightspeedProtocol.WithMessage(exception, message);
        }
    }
    /// <summary>
    /// Dispatches one message by type. It handles session messages, defers what cannot be mapped
    /// yet, passes order messages to ProcessOrder and applies balance and position messages.
    /// Unknown types throw.
    /// </summary>
    private void ProcessMessage(JsonElement message, bool replay)
    {
        string type = LightspeedProtocol.Text(message, "MsgType", true);
        int code = LightspeedProtocol.Code(message);
        // A Logout always faults. Before logon, the specific codes and the exact error text choose
        // between the key-in-use, key-rejected and generic logon errors.
        if (type == "Logout")
        {
            throw sessionId is null
                ? code == 120 && message.TryGetProperty("ErrorText", out JsonElement text) &&
                        text.ValueKind == JsonValueKind.String && text.GetString() == "ApiKey in use already"
                    ? LightspeedProtocol.Error("LightspeedApiKeyInUse")
                : code is 118 or 120 ? LightspeedProtocol.Error("LightspeedApiKeyRejected")
                    : LightspeedProtocol.Error("LightspeedLogonRejected")
                : LightspeedProtocol.Error("LightspeedLogout");
        }
        // Account messages arriving before the Logon reply cannot pass the session check yet, so
        // they are held for replay.
        if (sessionId is null && (type is "AccountBalanceStatus" or "AccountBalanceUpdate" or "PositionStatus" or "PositionUpdate"))
        {
            DeferStartupAccountMessage(message);
            return;
        }
        // A message that carries a SessionId must match the current session, except the Logon
        // reply that sets it.
        if (message.TryGetProperty("SessionId", out _) && type != "Logon" &&
            LightspeedProtocol.Text(message, "SessionId", true) != sessionId)
        {
            throw LightspeedProtocol.Error("LightspeedSessionMismatch");
        }
        if (type == "Logon")
        {
            // A second Logon, or a code other than the two accepted ones, is rejected. Only code 0
            // enables trading below.
            if (sessionId is not null || code is not (0 or 351)) { throw LightspeedProtocol.Error("LightspeedLogonRejected"); }
            sessionId = LightspeedProtocol.Text(message, "SessionId", true);
            // The session ID must be a GUID in hyphenated form.
            if (!Guid.TryParseExact(sessionId, "D", out _)) { throw LightspeedProtocol.Error("LightspeedSessionId"); }
            recoveryLogonUtc = ObservedTimestamp(message);
            // Replayed after sessionId is set, so the held account messages now pass the session
            // and ordering checks.
            foreach (JsonElement deferred in startupAccountMessages)
            {
                Process(deferred);
            }
            startupAccountMessages.Clear();
            startupAccountBytes = 0;
            // Marks the logon as complete. ConnectAsync's wait ends on this flag.
            orderSnapshotComplete = true;
            tradingAvailable = code == 0;
            return;
        }
        if (type == "Heartbeat")
        {
            if (sessionId is null || code != 0) { throw LightspeedProtocol.Error("LightspeedHeartbeat"); }
            ObservedTimestamp(message);
            return;
        }
        if (type is "OrderMultilegStatus" or "OrderMultilegUpdate" or "OrderAdvancedStatus" or "OrderAdvancedUpdate")
        {
            // The current account-discovery model intentionally supports a
            // single USD stock leg. Structured multileg exposure cannot be
            // mapped deterministically and therefore fails closed.
            throw LightspeedProtocol.Error("LightspeedUnsupportedExposure");
        }
        // Order messages for an unmapped symbol, or any order message while the catalogue is
        // empty, are deferred when no command is registered. Cancel rejects and replays are always
        // processed directly.
        if (type is "OrderSingleStatus" or "OrderSingleUpdate" or "ExecutionReport" or "OrderCancelReject" or "OrderCancelUpdate" or "OrderReplaceUpdate")
        {
            // Startup snapshots and post-response ingress can name stock
            // instruments absent from the current catalogue. Those rows are
            // exposure to be discovered or deferred, never a reason to reject
            // an otherwise authentic response (especially a broker rejection).
            if (!replay && type is not "OrderCancelReject" &&
                (connection!.Instruments.Length == 0 || (commands.Count == 0 &&
                message.TryGetProperty("Symbol", out JsonElement exposedSymbol) && exposedSymbol.ValueKind == JsonValueKind.String &&
                !connection.Instruments.Any(instrument => instrument.Symbol == exposedSymbol.GetString()))))
            {
                // Before logon, only an order status message may arrive.
                if (sessionId is null && type != "OrderSingleStatus")
                {
                    throw LightspeedProtocol.Error("LightspeedInitializationOrder");
                }
                // Reached with registered commands only when the catalogue is empty; such exposure
                // cannot be deferred behind a command.
                if (commands.Count > 0)
                {
                    throw InstrumentConfigurationRequired();
                }
                LightspeedProtocol.Account(message, connection, "Account", "ClientID");
                ObservedTimestamp(message);
                DeferExposure(message);
                return;
            }
            ProcessOrder(message, type, code);
            return;
        }
        // Everything after this point requires an established session and a zero code.
        if (sessionId is null) { throw LightspeedProtocol.Error("LightspeedInitializationOrder"); }
        if (code != 0) { throw LightspeedProtocol.Error("LightspeedAccountError"); }
        // Outside replay, position messages may be deferred whole when they mention unmapped
        // nonzero exposure or when older exposure is already deferred, which keeps message order
        // intact.
        if (!replay && (type == "PositionStatus" || type == "PositionUpdate"))
        {
            bool unsupported;
            if (type == "PositionStatus")
            {
                ObservedTimestamp(message);
                JsonElement rows = LightspeedProtocol.Container(message, "positions", JsonValueKind.Array, "LightspeedPositions");
                if (rows.ValueKind != JsonValueKind.Array) { throw LightspeedProtocol.Error("LightspeedPositions"); }
                BrokerPosition[] observedPositions = [.. rows.EnumerateArray().Select(row => LightspeedProtocol.Position(row, connection!, true))];
                // A symbol may appear only once in a position snapshot.
                if (observedPositions.Select(p => p.Symbol).Distinct(StringComparer.Ordinal).Count() != observedPositions.Length)
                {
                    throw LightspeedProtocol.Error("LightspeedDuplicatePosition");
                }
                // Records that a position snapshot arrived, which is the discovery wait in
                // ConnectAsync.
                accountOnlyPositionSnapshot = true;
                // A zero position for a catalogue symbol is complete evidence
                // of no exposure; zero rows for any other symbol are discovery
                // candidates only. Once exposure is deferred, later position
                // messages are deferred behind it.
                unsupported = observedPositions.Any(p => p.Quantity != 0 && !connection!.Instruments.Any(i => i.Symbol == p.Symbol)) || deferredExposure.Count > 0;
            }
            else
            {
                // The update's timestamp is required only when SendingTime is present, and only
                // then checked.
                BrokerPosition position = LightspeedProtocol.Position(LightspeedProtocol.Container(message, "position", JsonValueKind.Object, "LightspeedFieldType"), connection!, message.TryGetProperty("SendingTime", out _));
                if (message.TryGetProperty("SendingTime", out _))
                {
                    ObservedTimestamp(message);
                }
                unsupported = position.Quantity != 0 && !connection!.Instruments.Any(i => i.Symbol == position.Symbol) || deferredExposure.Count > 0;
            }
            if (unsupported)
            {
                // Startup position snapshots arrive before deterministic stock
                // discovery. Defer known-unsupported exposure until required
                // discovery/configuration can map it; never fail the logon.
                DeferExposure(message);
                return;
            }
        }
        // Every applied account message advances the evidence revision, which invalidates any
        // earlier reconcile.
        if (type is "AccountBalanceStatus" or "AccountBalanceUpdate" or "PositionStatus" or "PositionUpdate")
        {
            accountEvidenceRevision++;
        }
        // Balance messages replace the account, and any balance change clears the recovery cursor.
        if (type is "AccountBalanceStatus" or "AccountBalanceUpdate")
        {
            recoveryCursor = null;
            DateTimeOffset time = ObservedTimestamp(message);
            // Balance times may not move backwards; an equal time is accepted.
            if (lastBalanceTime is not null && lastBalanceTime.Value > time) { throw LightspeedProtocol.Error("LightspeedTimeRegression"); }
            JsonElement values = LightspeedProtocol.Container(message, "account_balances", JsonValueKind.Object, "LightspeedFieldType");
            account = LightspeedProtocol.Balance(values, connection!);
            // Null when the balance omits the pending count, which then fails recovery's count
            // check.
            recoveryPendingOrderCount = values.TryGetProperty("pendingOrdersCount", out _)
                ? LightspeedProtocol.Number(values, "pendingOrdersCount", false, true) : null;
            lastBalanceTime = time;
            // Only the full status message marks balance complete and advances the version
            // ReconcileAsync waits for; updates change the account alone.
            if (type == "AccountBalanceStatus") { balanceComplete = true; balanceVersion++; }
        }
        else if (type == "PositionStatus")
        {
            recoveryCursor = null;
            DateTimeOffset time = ObservedTimestamp(message);
            if (lastPositionTime is not null && lastPositionTime.Value > time) { throw LightspeedProtocol.Error("LightspeedTimeRegression"); }
            JsonElement rows = LightspeedProtocol.Container(message, "positions", JsonValueKind.Array, "LightspeedPositions");
            if (rows.ValueKind != JsonValueKind.Array) { throw LightspeedProtocol.Error("LightspeedPositions"); }
            Dictionary<string, BrokerPosition> snapshot = new(StringComparer.Ordinal);
            foreach (JsonElement row in rows.EnumerateArray())
            {
                BrokerPosition position = LightspeedProtocol.Position(row, connection!, true, true);
                // Mapped symbols are kept even when flat so the snapshot lists them explicitly.
                if (position.Quantity == 0 && !connection!.Instruments.Any(i => i.Symbol == position.Symbol))
                {
                    // Zero discovery rows are safe to ignore. Flat mapped
                    // instruments stay present for reconcile's explicit view.
                    continue;
                }
                if (!snapshot.TryAdd(position.Symbol, position)) { throw LightspeedProtocol.Error("LightspeedDuplicatePosition"); }
            }
            // Bumps the recovery revision of every symbol whose quantity changed. For example, a
            // symbol held at 100 that is missing from the new snapshot counts as 0 and is bumped.
            foreach (string symbol in positions.Keys.Concat(snapshot.Keys).Distinct(StringComparer.Ordinal))
            {
                decimal previous = positions.GetValueOrDefault(symbol)?.Quantity ?? 0m;
                decimal next = snapshot.GetValueOrDefault(symbol)?.Quantity ?? 0m;
                if (previous != next)
                {
                    ChangedRecoverySymbol(symbol);
                }
            }
            // The dictionary is replaced only after every row validated, so a rejected snapshot
            // leaves the previous positions untouched.
            positions.Clear();
            foreach (var item in snapshot) { positions.Add(item.Key, item.Value); }
            lastPositionTime = time;
            positionsComplete = true;
            positionVersion++;
        }
        else if (type == "PositionUpdate")
        {
            recoveryCursor = null;
            bool hasTime = message.TryGetProperty("SendingTime", out _);
            if (hasTime)
            {
                DateTimeOffset time = ObservedTimestamp(message);
                if (lastPositionTime is not null && lastPositionTime.Value > time) { throw LightspeedProtocol.Error("LightspeedTimeRegression"); }
                lastPositionTime = time;
            }
            BrokerPosition position = LightspeedProtocol.Position(LightspeedProtocol.Container(message, "position", JsonValueKind.Object, "LightspeedFieldType"), connection!, hasTime, true);
            // A zero update for an unmapped symbol is dropped, while a mapped symbol stores even a
            // flat position.
            if (position.Quantity != 0 || connection!.Instruments.Any(i => i.Symbol == position.Symbol))
            {
                if ((positions.GetValueOrDefault(position.Symbol)?.Quantity ?? 0m) != position.Quantity)
                {
                    ChangedRecoverySymbol(position.Symbol);
                }
                positions[position.Symbol] = position;
            }
        }
        else { throw LightspeedProtocol.Error("LightspeedUnknownMessage"); }
        // Capacity is checked after each applied message, and exceeding it faults the session.
        Bounds();
    }
    /// <summary>
    /// Clones and stores one pre-logon account message within the frame and byte caps.
    /// </summary>
    private void DeferStartupAccountMessage(JsonElement message)
    {
        int size = System.Text.Encoding.UTF8.GetByteCount(message.GetRawText());
        if (startupAccountMessages.Count >= MaximumDeferredExposureFrames ||
            size > MaximumDeferredExposureBytes - startupAccountBytes)
        {
            throw LightspeedProtocol.Error("LightspeedStartupCapacity");
        }
        // Clone gives an element that outlives the JsonDocument that ProcessLoop disposes after
        // this message.
        startupAccountMessages.Add(message.Clone());
        startupAccountBytes += size;
    }
    /// <summary>
    /// Stores one exposure message for later replay under the same frame and byte caps as startup
    /// messages.
    /// </summary>
    private void DeferExposure(JsonElement message)
    {
        int size = System.Text.Encoding.UTF8.GetByteCount(message.GetRawText());
        if (deferredExposure.Count >= MaximumDeferredExposureFrames ||
            size > MaximumDeferredExposureBytes - deferredExposureBytes)
        {
            throw LightspeedProtocol.Error("LightspeedExposureCapacity");
        }
        deferredExposure.Add(message.Clone());
        deferredExposureBytes += size;
    }
    /// <summary>
    /// Applies an order message. It matches the message to its command, handles rejections,
    /// validates and records fills, checks the order against the intent and earlier versions, moves
    /// the order between open and final state, and resolves commands that the new state settles.
    /// </summary>
    private void ProcessOrder(JsonElement message, string type, int code)
    {
        if (sessionId is null && type != "OrderSingleStatus") { throw LightspeedProtocol.Error("LightspeedInitializationOrder"); }
        string clientReference = LightspeedProtocol.Text(message, "ClientOrderID", true);
        // May rebuild a command from the archive, in which case the copy is used for matching
        // without being put back into commands.
        TryGetCommand(clientReference, out PendingCommand? pending);
        ValidateOrderResponseIdentity(message, type, pending);
        ObservedTimestamp(message);
        BrokerCommandResult? failedCommand = null;
        // A nonzero code, a cancel reject or a REJECTED status counts as a rejection. It fails the
        // pending command only when the message matches that command.
        if (code != 0 || type is "OrderCancelReject" || LightspeedProtocol.Text(message, "OrderStatus", false) == "REJECTED")
        {
            if (pending is not null && MatchesRejection(pending, message, type))
            {
                failedCommand = new BrokerCommandResult(false, pending.Command.BrokerOrderId, "LightspeedBrokerReject")
                {
                    CommandDiagnostic = new ExecutionCommandDiagnostic(
                        Provider,
                        ExecutionCommandFailureStage.Response,
                        ExecutionCommandFailureReason.BrokerRejected,
                        BrokerApiErrorCode: code is > 0 and <= 999_999 ? code : null)
                    {
                        ResponseMessageType = type
                    }
                };
            }
            // A cancel reject or a reject without SecurityType carries no order state, so
            // processing stops after resolving the command.
            if (type == "OrderCancelReject" || !message.TryGetProperty("SecurityType", out _))
            {
                if (failedCommand is not null) { Resolve(pending!, failedCommand); }
                return;
            }
        }
        // Cancel and replace acknowledgements change no state by themselves; the following order
        // status resolves the command.
        if (type == "OrderCancelUpdate" || type == "OrderReplaceUpdate")
        {
            if (failedCommand is not null) { Resolve(pending!, failedCommand); }
            return;
        }
        BrokerOrder? previous = null;
        // A fill report is applied on top of the last confirmed version of its order.
        if (type == "ExecutionReport" && LightspeedProtocol.Text(message, "ExecType", false) is "FILL" or "PARTIAL_FILL")
        {
            string priorBrokerId = LightspeedProtocol.Text(message, "OrderID", true);
            previous = confirmedOrderVersions.GetValueOrDefault(priorBrokerId);
        }
        BrokerOrder order = LightspeedProtocol.Order(message, connection!, previous);
        // Growth in cumulative fill over the confirmed version advances the evidence revision.
        if ((order.FilledQuantity ?? 0m) > (confirmedOrderVersions.GetValueOrDefault(order.BrokerOrderId)?.FilledQuantity ?? 0m)) { accountEvidenceRevision++; }
        // Keeps the version before any client reference update for the confirmed-version store.
        BrokerOrder observed = order;
        if (type == "ExecutionReport")
        {
            // An ExecutionReport with a nonzero code stops here, leaving order, fill and history
            // state unchanged.
            if (code != 0) { return; }
            string execType = LightspeedProtocol.Text(message, "ExecType", true);
            // Only new executions are accepted; corrections or cancellations of earlier executions
            // fault the session.
            if (LightspeedProtocol.Text(message, "ExecTransType", true) != "NEW") { throw LightspeedProtocol.Error("LightspeedExecutionCorrection"); }
            if (execType is "FILL" or "PARTIAL_FILL")
            {
                string executionId = LightspeedProtocol.Text(message, "ExecID", true);
                // Execution IDs with the reserved prefix, or reports without a broker order ID,
                // are not broker executions and fault the session.
                if (executionId.StartsWith("##:", StringComparison.Ordinal) || LightspeedProtocol.Text(message, "OrderID", true) == "NONE")
                {
                    throw LightspeedProtocol.Error("LightspeedNonBrokerExecution");
                }
                decimal quantity = LightspeedProtocol.Number(message, "LastShares", true, true);
                decimal price = LightspeedProtocol.Number(message, "LastPx", true, true);
                // A fill must be a positive whole quantity at a positive price, and cannot exceed
                // the order's quantity or its cumulative filled quantity.
                if (quantity <= 0 || quantity % 1 != 0 || price <= 0 || quantity > order.Quantity ||
                    order.FilledQuantity is not decimal filled || quantity > filled) { throw LightspeedProtocol.Error("LightspeedFillValue"); }
                // Route fees are reported separately and must not be injected
                // into bid-ask slippage.
                BrokerFill execution = new(executionId, order.BrokerOrderId, order.Symbol, order.Side,
                    quantity, price, null, ObservedTimestamp(message));
                // An execution ID seen before must repeat the same fill exactly, and the repeat is
                // ignored.
                if (fills.TryGetValue(executionId, out BrokerFill? existingFill))
                {
                    if (existingFill != execution) { throw LightspeedProtocol.Error("LightspeedConflictingExecution"); }
                    return;
                }
                else
                {
                    // Recorded fills plus this one may not exceed the cumulative fill. For
                    // example, earlier fills of 40 plus 30 against a cumulative 60 gives 70 and
                    // faults.
                    decimal filledQuantity = fills.Values.Where(x => x.BrokerOrderId == order.BrokerOrderId)
                        .Sum(x => x.Quantity) + quantity;
                    if (filledQuantity > (order.FilledQuantity ?? 0)) { throw LightspeedProtocol.Error("LightspeedFillValue"); }
                    fills.Add(executionId, execution);
                    accountEvidenceRevision++;
                    string reference = LightspeedProtocol.Text(message, "RefClientOrderID", false);
                    // The referenced client order ID, when present, replaces the order's client
                    // reference.
                    if (reference != "") { order = order with { ClientReference = reference }; }
                }
            }
        }
        // While a submit is unresolved, any non-rejected order reported for it must equal the
        // requested order and short-sale flag.
        if (pending?.Command.Kind == ExecutionCommandKind.Submit && order.Status is not "Rejected" &&
            (!pending.Completion.Task.IsCompleted || pending.Completion.Task.IsCompletedSuccessfully && pending.Completion.Task.Result.Unknown) &&
            (new ExecutionOrder(order.Symbol, order.Side, order.Quantity, order.Type, order.LimitPrice, order.StopPrice, order.TimeInForce, null) != pending.Command.Order ||
            pending.IsShortSale is bool expectedShort && order.IsShortSale != expectedShort))
        {
            throw LightspeedProtocol.Error("LightspeedIntentMismatch");
        }
        // An order's short-sale flag may never change between open, final and new versions.
        if (orders.TryGetValue(order.BrokerOrderId, out BrokerOrder? prior) &&
            prior.IsShortSale != order.IsShortSale ||
            history.TryGetValue(order.BrokerOrderId, out BrokerOrder? terminal) &&
            terminal.IsShortSale != order.IsShortSale)
        {
            throw LightspeedProtocol.Error("LightspeedIntentMismatch");
        }
        // Cumulative fills of an open order may not decrease.
        if (orders.TryGetValue(order.BrokerOrderId, out BrokerOrder? open) && (order.FilledQuantity ?? 0) < (open.FilledQuantity ?? 0))
        {
            throw LightspeedProtocol.Error("LightspeedCumulativeRegression");
        }
        // A final order may only be reported as final again.
        if (history.TryGetValue(order.BrokerOrderId, out BrokerOrder? final) && !LightspeedProtocol.Terminal(order))
        {
            throw LightspeedProtocol.Error("LightspeedTerminalRegression");
        }
        DateTimeOffset observedUtc = ObservedTimestamp(message);
        if (orderTimes.TryGetValue(order.BrokerOrderId, out DateTimeOffset previousTime) && observedUtc < previousTime)
        {
            throw LightspeedProtocol.Error("LightspeedTimeRegression");
        }
        orderTimes[order.BrokerOrderId] = observedUtc;
        // Only settled statuses become confirmed versions; pending or rejected reports do not.
        if (order.Status is "Working" or "PartialFill" or "FinalFill" or "Cancelled" or "Expired")
        {
            confirmedOrderVersions[order.BrokerOrderId] = observed;
        }
        ChangedRecoverySymbol(order.Symbol);
        // A provisional entry keyed by the client reference is dropped once the broker reports the
        // order under its own ID.
        if (orders.TryGetValue(clientReference, out BrokerOrder? previousSubmit) && previousSubmit.BrokerOrderId == clientReference && order.BrokerOrderId != clientReference) { orders.Remove(clientReference); }
        // Final orders move from the open set to history.
        if (LightspeedProtocol.Terminal(order)) { orders.Remove(order.BrokerOrderId); history[order.BrokerOrderId] = order; }
        else { orders[order.BrokerOrderId] = order; }
        if (failedCommand is not null) { Resolve(pending!, failedCommand); }
        // A submit is resolved once its order leaves PendingNew, as accepted unless it was
        // rejected.
        if (pending?.Command.Kind == ExecutionCommandKind.Submit && order.Status != "PendingNew") { Resolve(pending, new(order.Status != "Rejected", order.BrokerOrderId, order.Status == "Rejected" ? "LightspeedBrokerReject" : null, false)); }
        // Outstanding cancels resolve when their target is cancelled or expired, and replaces
        // resolve when the broker reports REPLACED with the requested terms.
        foreach (PendingCommand pendingCommand in commands.Values.Where(x => !x.Completion.Task.IsCompleted || x.Completion.Task.IsCompletedSuccessfully && x.Completion.Task.Result.Unknown))
        {
            if (pendingCommand.Command.BrokerOrderId != order.BrokerOrderId) { continue; }
            if (pendingCommand.Command.Kind == ExecutionCommandKind.Cancel && order.Status is "Cancelled" or "Expired") { Resolve(pendingCommand, new(true, order.BrokerOrderId, null, false)); }
            if (pendingCommand.Command.Kind == ExecutionCommandKind.Replace && LightspeedProtocol.Text(message, "OrderStatus", true) == "REPLACED"
                && (pendingCommand.IsShortSale is not bool replacedShort || order.IsShortSale == replacedShort)
                && new ExecutionOrder(order.Symbol, order.Side, order.Quantity, order.Type, order.LimitPrice, order.StopPrice, order.TimeInForce, null) == pendingCommand.Command.Order)
            {
                Resolve(pendingCommand, new(true, order.BrokerOrderId, null, false));
            }
        }
        Bounds();
    }
    /// <summary>
    /// Reads the broker's timestamp and refuses any time later than the local clock.
    /// </summary>
    private DateTimeOffset ObservedTimestamp(JsonElement message)
    {
        DateTimeOffset timestamp = LightspeedProtocol.Timestamp(message);
        // A valid timestamp is not system-skew safe when it is in the future.
        if (timestamp > clock.GetUtcNow()) { throw LightspeedProtocol.Error("LightspeedFutureTimestamp"); }
        return timestamp;
    }
    /// <summary>
    /// A completed TaskCompletionSource cannot change its result, so when the command is already
    /// resolved a new completed source is created with the timing attached.
    /// </summary>
    private static void SetTiming(PendingCommand pending, StrategyOrderTiming timing)
    {
        pending.Timing = timing;
        if (pending.Completion.Task.IsCompletedSuccessfully)
        {
            BrokerCommandResult published = pending.Completion.Task.Result with { Timing = timing };
            pending.Completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
            pending.Completion.SetResult(published);
        }
    }
    /// <summary>
    /// Completes the command with the result and timing. An already settled result may only be
    /// confirmed, not changed, while an unknown result is replaced by a fresh source.
    /// </summary>
    private void Resolve(PendingCommand pending, BrokerCommandResult result)
    {
        if (pending.Completion.Task.IsCompletedSuccessfully)
        {
            BrokerCommandResult existing = pending.Completion.Task.Result;
            // A known result with a different acceptance or a different broker order ID faults the
            // session.
            if (!existing.Unknown && (existing.Accepted != result.Accepted ||
                existing.BrokerOrderId is not null && result.BrokerOrderId is not null && existing.BrokerOrderId != result.BrokerOrderId))
            {
                throw LightspeedProtocol.Error("LightspeedCommandConflict");
            }
            if (!existing.Unknown) { return; }
            pending.Completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        // During message processing, the receipt time of the resolving message becomes the
        // response time.
        if (processingReceivedUtc is DateTimeOffset returned)
        {
            pending.Timing = (pending.Timing ?? new StrategyOrderTiming(null, null, null)) with { ResponseReceivedUtc = returned };
        }
        pending.Completion.TrySetResult(result with { Timing = pending.Timing });
    }
    /// <summary>
    /// Faults the session once any tracked collection grows past its fixed cap.
    /// </summary>
    private void Bounds()
    {
        if (orders.Count > 10000 || history.Count > 10000 || fills.Count > 10000 || positions.Count > 10000
            || orderTimes.Count > 20000 || confirmedOrderVersions.Count > 20000)
        {
            throw LightspeedProtocol.Error("LightspeedCapacity");
        }
    }
    /// <summary>
    /// Polls the condition under stateGate, then waits on the signal taken in the same lock. A
    /// Pulse that happens after the check therefore still wakes this waiter.
    /// </summary>
    private async Task WaitUntil(Func<bool> condition, CancellationToken token)
    {
        while (true)
        {
            Task observed;
            lock (stateGate)
            {
                // A recorded fault ends the wait with that fault's error.
                if (fault is not null) { throw LightspeedProtocol.Error(fault, faultDiagnostic); }
                // After the receive side ends, the condition is ignored and the wait continues
                // until the fault from ProcessLoop arrives or the token fires.
                if (!receiveEnded && condition()) { break; }
                observed = changed.Task;
            }
            await observed.WaitAsync(token).ConfigureAwait(false);
        }
    }
    /// <summary>
    /// Throws unless the session has logged on, is not faulted, the read loop is still running and
    /// the lifetime is not cancelled.
    /// </summary>
    private void Healthy()
    {
        if (fault is not null) { throw LightspeedProtocol.Error(fault, faultDiagnostic); }
        if (receiveEnded) { throw LightspeedProtocol.Error("LightspeedTransportGap"); }
        if (sessionId is null || !orderSnapshotComplete || (lifetime?.IsCancellationRequested ?? true))
        {
            throw LightspeedProtocol.Error("LightspeedDisconnected");
        }
    }
    /// <summary>
    /// Completes the previous signal after installing a new one, so each waiter is woken exactly
    /// once.
    /// </summary>
    private void Pulse()
    {
        TaskCompletionSource previous = changed;
        changed = NewSignal();
        previous.TrySetResult();
    }
    /// <summary>
    /// Records a fault only if it comes from the current generation, and takes the lock itself.
    /// </summary>
    private void Fault(long current, string reason, ExecutionCommandDiagnostic? detail = null)
    {
        lock (stateGate)
        {
            if (generation == current) { FaultCore(reason, ExecutionCommandDiagnostics.Safe(detail, Provider)); }
        }
    }
    /// <summary>
    /// Must be called under stateGate. The first reason and diagnostic are kept, trading stops,
    /// every pending command becomes unknown, the lifetime is cancelled, the transport aborted and
    /// waiters woken.
    /// </summary>
    private void FaultCore(string reason, ExecutionCommandDiagnostic? detail = null)
    {
        fault ??= reason;
        faultDiagnostic ??= detail ?? LightspeedCommandDiagnostics.Create(
            reason,
            ExecutionCommandFailureStage.Response,
            reason == "LightspeedReceiveTimeout" ? 130_000 : null);
        orderSnapshotComplete = false;
        tradingAvailable = false;
        foreach (PendingCommand pending in commands.Values) { pending.Completion.TrySetResult(Unknown(pending, faultDiagnostic)); }
        lifetime?.Cancel();
        transport?.Abort();
        Pulse();
    }
    /// <summary>
    /// Faults and detaches the current session under the lock, then waits for both loops and
    /// disposes the transport and lifetime outside it.
    /// </summary>
    private async Task StopTransport()
    {
        CancellationTokenSource? priorLifetime;
        ILightspeedTransport? priorTransport;
        Task? receive, process;
        // Mark the transition before awaiting shutdown. A concurrent blind
        // reconnect must not create a second live read loop.
        lock (stateGate)
        {
            priorLifetime = lifetime;
            priorTransport = transport;
            receive = receiveTask;
            process = processTask;
            if (priorTransport is not null)
            {
                // A live transport is faulted as disconnected first, so pending commands become
                // unknown and waiters wake before teardown.
                FaultCore("LightspeedDisconnected");
            }
            lifetime = null;
            transport = null;
            receiveTask = processTask = null;
            deferredExposure.Clear();
            deferredExposureBytes = 0;
            accountOnlyPositionSnapshot = false;
            startupAccountMessages.Clear();
            startupAccountBytes = 0;
        }
        // Abort wakes an outstanding receive. Waiting for both loops prevents
        // stale messages from mutating a subsequently authenticated session.
        if (receive is not null) { try { await receive.ConfigureAwait(false); } catch { } }
        if (process is not null) { try { await process.ConfigureAwait(false); } catch { } }
        if (priorTransport is not null) { await priorTransport.DisposeAsync().ConfigureAwait(false); }
        priorLifetime?.Dispose();
    }
    /// <summary>
    /// Cancellation is checked only on entry, and shutdown then runs to completion.
    /// </summary>
    public async Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Socket cleanup is local. Propagating a caller's cancellation would
        // otherwise leave stale loops in place.
        await StopTransport().ConfigureAwait(false);
    }
    /// <summary>
    /// Stops the transport before marking disposed, then releases the archive file and both gates.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (disposed) { return; }
        await StopTransport().ConfigureAwait(false);
        disposed = true;
        completedCommands.Dispose();
        operationGate.Dispose();
        sendGate.Dispose();
    }

    /// <summary>
    /// Advances the symbol's revision and invalidates the recovery cursor.
    /// </summary>
    private void ChangedRecoverySymbol(string symbol)
    {
        recoverySymbolRevisions[symbol] = recoverySymbolRevisions.GetValueOrDefault(symbol) + 1;
        recoveryCursor = null;
    }
    /// <summary>
    /// Clears all recovery evidence and records the connect time and a new checkpoint ID.
    /// </summary>
    private void ResetCurrentStateRecovery()
    {
        recoveryConnectedUtc = clock.GetUtcNow();
        recoveryLogonUtc = null;
        recoveryPendingOrderCount = null;
        recoveryCursor = null;
        recoverySymbols.Clear();
        recoverySymbolRevisions.Clear();
        recoveryCheckpoint = Guid.NewGuid().ToString("N");
    }
    /// <summary>
    /// Refreshes per-symbol recovery checkpoints after a reconcile. If the snapshot is not
    /// authoritative, all checkpoints and the cursor are dropped.
    /// </summary>
    private void ObserveCurrentStateSnapshot(BrokerSnapshot snapshot, Dictionary<string, long> symbolsBefore)
    {
        // A snapshot is authoritative only if it is from after logon, at most 30 s old, and the
        // broker's pending count equals the open orders, which are all working or partly filled.
        bool authoritative = orderSnapshotComplete && tradingAvailable &&
            recoveryLogonUtc is DateTimeOffset logon && snapshot.CapturedUtc >= logon &&
            clock.GetUtcNow() - snapshot.CapturedUtc <= TimeSpan.FromSeconds(30) &&
            recoveryPendingOrderCount == orders.Count && orders.Values.All(o => o.Status is "Working" or "PartialFill");
        if (!authoritative)
        {
            recoverySymbols.Clear();
            recoveryCursor = null;
            return;
        }
        // Checkpoints are kept only for symbols of commands still held in memory.
        HashSet<string> tracked = commands.Values.Select(c => c.Command.Order.Symbol).Distinct(StringComparer.Ordinal).ToHashSet(StringComparer.Ordinal);
        foreach (string stale in recoverySymbols.Keys.Where(k => !tracked.Contains(k)).ToArray()) { recoverySymbols.Remove(stale); }
        ILookup<string, BrokerOrder> ordersBySymbol = snapshot.Orders.ToLookup(o => o.Symbol, StringComparer.Ordinal);
        Dictionary<string, BrokerPosition> positionsBySymbol = snapshot.Positions.ToDictionary(
            p => p.Symbol, StringComparer.Ordinal);
        foreach (string symbol in tracked)
        {
            // The fingerprint is a SHA-256 over the account, symbol, position, the symbol's open
            // orders and its revision, so any change between reconciles alters it.
            string fingerprint = Convert.ToHexStringLower(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new
            {
                snapshot.Account.AccountKey,
                Symbol = symbol,
                Position = positionsBySymbol.GetValueOrDefault(symbol)?.Quantity ?? 0m,
                Orders = ordersBySymbol[symbol]
                    .OrderBy(o => o.BrokerOrderId, StringComparer.Ordinal),
                Revision = recoverySymbolRevisions.GetValueOrDefault(symbol)
            }, ExecutionProtocol.JsonOptions)));
            SymbolCheckpoint? previous = recoverySymbols.GetValueOrDefault(symbol);
            // Reads grows, capped at 10000, when the fingerprint repeats and the symbol did not
            // change during this reconcile. Otherwise it restarts at 1. Two matching reconciles in
            // a row reach the 2 that recovery requires.
            recoverySymbols[symbol] = previous is not null && previous.Fingerprint == fingerprint &&
                symbolsBefore.GetValueOrDefault(symbol) == recoverySymbolRevisions.GetValueOrDefault(symbol)
                ? new(fingerprint, Math.Min(10000, previous.Reads + 1))
                : new(fingerprint, 1);
        }
        // The cursor ties the checkpoints to this exact snapshot.
        recoveryCursor = snapshot.Cursor;
    }
    /// <summary>
    /// Evaluates recovery evidence under stateGate.
    /// </summary>
    ExecutionCurrentStateEvidence? IExecutionCurrentStateRecovery.ObserveCurrentStateRecovery(ExecutionIntent intent, BrokerSnapshot snapshot)
    {
        lock (stateGate)
        {
            return ObserveCurrentStateRecoveryCore(intent, snapshot);
        }
    }
    /// <summary>
    /// Returns evidence that an ambiguous replace or acknowledged submit recorded before this
    /// connection is settled by current broker state, or null if any check fails.
    /// </summary>
    private ExecutionCurrentStateEvidence? ObserveCurrentStateRecoveryCore(ExecutionIntent intent, BrokerSnapshot snapshot)
    {
        Healthy();
        SymbolCheckpoint? checkpoint = recoverySymbols.GetValueOrDefault(intent.Order.Symbol);
        bool submit = intent.Kind == ExecutionCommandKind.Submit && intent.Status == ExecutionIntentStatus.Acknowledged;
        // Needs an intent recorded before both connect and logon, a checkpoint read at least
        // twice, the last reconciled snapshot still current and under 30 s old, and a matching
        // unknown command held in memory. A null pending count also fails here.
        if (intent.Status is not (ExecutionIntentStatus.Acknowledged or ExecutionIntentStatus.Unknown) ||
            (intent.Kind != ExecutionCommandKind.Replace && !submit) ||
            intent.BrokerOrderId is null ||
            intent.RecordedUtc >= recoveryConnectedUtc ||
            recoveryLogonUtc is not DateTimeOffset logon ||
            intent.RecordedUtc >= logon ||
            checkpoint is null || checkpoint.Reads < 2 ||
            recoveryCursor != snapshot.Cursor || snapshot.Account.AccountKey != connection!.AccountKey || !snapshot.Complete ||
            clock.GetUtcNow() - snapshot.CapturedUtc > TimeSpan.FromSeconds(30) ||
            recoveryPendingOrderCount != orders.Count ||
            orders.Values.Any(o => o.Status is not ("Working" or "PartialFill")) ||
            !commands.TryGetValue(intent.IdempotencyKey, out PendingCommand? command) ||
            !SameRequest(command.Command, new(intent.IdempotencyKey, intent.Kind, intent.Order, intent.BrokerOrderId)) ||
            !command.Completion.Task.IsCompletedSuccessfully || !command.Completion.Task.Result.Unknown)
        {
            return null;
        }
        // Final orders are not recovered from current state.
        if (history.ContainsKey(intent.BrokerOrderId))
        {
            return null;
        }
        // A submit with any open order on its symbol or client reference
        // cannot be proved from current state.
        if (submit && orders.Values.Any(o => o.Symbol == intent.Order.Symbol ||
            o.ClientReference == intent.IdempotencyKey))
        {
            return null;
        }
        BrokerOrder? order = orders.GetValueOrDefault(intent.BrokerOrderId);
        // An open target order must match the intent's terms; otherwise no evidence is given.
        if (order is not null &&
            (order.Symbol != intent.Order.Symbol || order.Side != intent.Order.Side || order.Type != intent.Order.Type ||
            order.Quantity != intent.Order.Quantity ||
            order.TimeInForce != intent.Order.TimeInForce ||
            order.ExpiresAt != intent.Order.ExpiresAt))
        {
            return null;
        }
        // The cast is defined because the checks above made the pending count equal to
        // orders.Count.
        return new(clock.GetUtcNow(), recoveryConnectedUtc, logon, snapshot.CapturedUtc, recoveryCheckpoint,
            checkpoint.Fingerprint, checkpoint.Reads, snapshot.Orders.Length,
            snapshot.Positions.SingleOrDefault(p => p.Symbol == intent.Order.Symbol)?.Quantity ?? 0,
            order is not null, order)
        {
            ScopeSymbol = intent.Order.Symbol,
            ScopeOpenOrderCount = snapshot.Orders.Count(o => o.Symbol == intent.Order.Symbol),
            BrokerPendingOrderCount = (int)recoveryPendingOrderCount.Value
        };
    }
    /// <summary>
    /// Restores recovered commands in chunks of 128, tracking each chunk and then releasing its
    /// risk.
    /// </summary>
    void IExecutionCurrentStateRecovery.RestoreRecoveredCommands(ExecutionConnection account, ExecutionIntent[] intents)
    {
        // Restore a worst-case backlog in bounded batches.
        foreach (ExecutionIntent[] batch in intents.Where(i => i.Status == ExecutionIntentStatus.StateRecovered &&
            i.BrokerStateRecovery is not null).Chunk(128))
        {
            ((IExecutionCommandRecovery)this).TrackUnresolvedCommands(account, [.. batch.Select(i => new ExecutionCommand(
                    i.IdempotencyKey, i.Kind, i.Order, i.BrokerOrderId))]);
            ((IExecutionCurrentStateRecovery)this).ReleaseRecoveredRisk(batch);
        }
    }
    /// <summary>
    /// Marks matching held commands as released, then retires completed ones without raising
    /// archive errors.
    /// </summary>
    void IExecutionCurrentStateRecovery.ReleaseRecoveredRisk(ExecutionIntent[] intents)
    {
        lock (stateGate)
        {
            foreach (ExecutionIntent intent in intents.Where(i => i.Status == ExecutionIntentStatus.StateRecovered &&
                i.BrokerStateRecovery is not null))
            {
                if (commands.TryGetValue(intent.IdempotencyKey, out PendingCommand? command) &&
                    SameRequest(command.Command, new(intent.IdempotencyKey, intent.Kind, intent.Order, intent.BrokerOrderId)))
                {
                    command.RiskReleased = true;
                }
            }
            RetireCompletedCommands(true);
        }
    }
    /// <summary>
    /// Registers commands left unresolved from a prior run as unknown, after checking the provider,
    /// a 10000 limit and that the account matches any current or earlier one.
    /// </summary>
    void IExecutionCommandRecovery.TrackUnresolvedCommands(ExecutionConnection account, ExecutionCommand[] retained)
    {
        lock (stateGate)
        {
            if (account.Provider != Provider || retained.Length > 10000 || connection is not null && !ExecutionConnectionIdentity.SameAccount(connection, account) || recoveryAccount is not null && !ExecutionConnectionIdentity.SameAccount(recoveryAccount, account))
            {
                throw LightspeedProtocol.Error("LightspeedAccountMismatch");
            }
            recoveryAccount = ExecutionProtocol.Snapshot(account);
            foreach (var command in retained)
            {
                // A key already known must describe the same request, and is then left unchanged.
                if (TryGetCommand(command.IdempotencyKey, out PendingCommand? prior))
                {
                    // A newly loaded instance can re-arm the ambiguous risk
                    // gate inside a process that still owns this adapter.
                    if (!SameRequest(prior.Command, command)) { throw LightspeedProtocol.Error("LightspeedIdempotencyConflict"); }
                    continue;
                }
                // Only unacknowledged, unreleased commands are live here.
                RetireCompletedCommands(true);
                if (commands.Values.Count(p => !p.RiskReleased && (!p.Completion.Task.IsCompletedSuccessfully || p.Completion.Task.Result.Unknown)) >= 10000)
                {
                    throw LightspeedProtocol.Error("LightspeedOutstandingCommandCapacity");
                }
                // Recovered commands have no short-sale expectation and start as unknown pending
                // results.
                PendingCommand pending = new(command, null);
                pending.Completion.SetResult(Unknown(pending, LightspeedCommandDiagnostics.Create(
                    "LightspeedPending",
                    ExecutionCommandFailureStage.Response)));
                commands.Add(command.IdempotencyKey, pending);
                commandSymbols.Add(command.Order.Symbol);
            }
        }
    }
    /// <summary>
    /// Tries to settle an unknown command from current order state. It returns the known result if
    /// there is one, and null otherwise.
    /// </summary>
    BrokerCommandResult? IExecutionCommandRecovery.ObservedCommandResult(ExecutionCommand command)
    {
        lock (stateGate)
        {
            Healthy();
            if (!TryGetCommand(command.IdempotencyKey, out PendingCommand? pending) || !SameRequest(pending.Command, command))
            {
                return null;
            }
            if (pending.Completion.Task.IsCompletedSuccessfully && pending.Completion.Task.Result.Unknown)
            {
                // A submit matches by client reference. Cancel and replace match by broker order
                // ID, symbol, side and type.
                BrokerOrder[] matches = orders.Values.Concat(history.Values).Where(o => command.Kind == ExecutionCommandKind.Submit
                    ? o.ClientReference == command.IdempotencyKey
                    : o.BrokerOrderId == command.BrokerOrderId && o.Symbol == command.Order.Symbol && o.Side == command.Order.Side && o.Type == command.Order.Type).ToArray();
                // Exactly one match is required; zero or several leave the command unknown.
                if (matches.Length == 1 && matches[0] is var order)
                {
                    ExecutionOrder order_ = new(order.Symbol, order.Side, order.Quantity, order.Type, order.LimitPrice, order.StopPrice, order.TimeInForce, order.ExpiresAt);
                    // A cancelled, expired or fully filled order is terminal; a replace against it
                    // resolves as accepted with an OrderTerminal note.
                    bool completedTerminal = order.Status is "Cancelled" or "Expired" ||
                        order.Status == "FinalFill" && order.FilledQuantity == order.Quantity;
                    if (command.Kind == ExecutionCommandKind.Cancel && completedTerminal ||
                        command.Kind == ExecutionCommandKind.Replace && completedTerminal)
                    {
                        Resolve(pending, new(true, order.BrokerOrderId, command.Kind == ExecutionCommandKind.Replace ? "OrderTerminal" : null, false));
                    }
                    else if (command.Kind != ExecutionCommandKind.Cancel && order_ == command.Order &&
                        order.Status is not ("Rejected" or "PendingNew" or "PendingReplace" or "PendingCancel"))
                    {
                        Resolve(pending, new(true, order.BrokerOrderId, null, false));
                    }
                }
            }
            return pending.Completion.Task.IsCompletedSuccessfully && !pending.Completion.Task.Result.Unknown
                ? pending.Completion.Task.Result : null;
        }
    }
    /// <summary>
    /// Requests match on key, kind and order. A submit matches even when either side lacks a broker
    /// order ID.
    /// </summary>
    private static bool SameRequest(ExecutionCommand first, ExecutionCommand second) =>
        first.IdempotencyKey == second.IdempotencyKey && first.Kind == second.Kind && first.Order == second.Order &&
        (first.BrokerOrderId == second.BrokerOrderId || first.Kind == ExecutionCommandKind.Submit && (first.BrokerOrderId is null || second.BrokerOrderId is null));
    /// <summary>
    /// Builds the unknown result, keeping the command's broker order ID, diagnostic and timing.
    /// </summary>
    private static BrokerCommandResult Unknown(PendingCommand pending, ExecutionCommandDiagnostic detail) =>
        new(false, pending.Command.BrokerOrderId, "LightspeedCommandUnknown", true)
        {
            CommandDiagnostic = detail,
            Timing = pending.Timing
        };
    /// <summary>
    /// Checks that a response belongs to this account and client. Only a cancel reject may omit
    /// ClientID, and then it must match a pending cancel or replace after logon.
    /// </summary>
    private void ValidateOrderResponseIdentity(JsonElement message, string type, PendingCommand? pending)
    {
        if (message.TryGetProperty("Account", out _) &&
            LightspeedProtocol.Text(message, "Account", true) != connection!.AccountKey)
        {
            throw LightspeedProtocol.Error("LightspeedAccountMismatch");
        }
        if (message.TryGetProperty("ClientID", out _))
        {
            if (LightspeedProtocol.Text(message, "ClientID", true) != connection!.ClientKey)
            {
                throw LightspeedProtocol.Error("LightspeedAccountMismatch");
            }
            return;
        }
        // Only an order-cancel reject may omit ClientID. The ClientOrderID,
        // pending command and established session must still identify the
        // exact request.
        if (type != "OrderCancelReject")
        {
            throw LightspeedProtocol.FieldError("LightspeedMissingField", "ClientID");
        }
        if (sessionId is null || pending?.Command.Kind is not (ExecutionCommandKind.Cancel or ExecutionCommandKind.Replace) ||
            pending.Command.BrokerOrderId is null)
        {
            throw LightspeedProtocol.Error("LightspeedRejectionUnmatched");
        }
        if (!MatchesRejection(pending, message, type))
        {
            throw LightspeedProtocol.Error("LightspeedIntentMismatch");
        }
    }
    /// <summary>
    /// Throws if the message's symbol, side, order ID or original client reference contradicts the
    /// command. Otherwise it reports whether the message type is a response to that command's kind.
    /// </summary>
    private bool MatchesRejection(PendingCommand pending, JsonElement message, string type)
    {
        if (message.TryGetProperty("Symbol", out _) &&
                LightspeedProtocol.Text(message, "Symbol", true) != pending.Command.Order.Symbol ||
            message.TryGetProperty("Side", out _) &&
                LightspeedProtocol.Side(message) != pending.Command.Order.Side)
        {
            throw LightspeedProtocol.Error("LightspeedIntentMismatch");
        }
        if (pending.Command.BrokerOrderId is not null &&
            message.TryGetProperty("OrderID", out _) &&
            LightspeedProtocol.Text(message, "OrderID", true) != pending.Command.BrokerOrderId)
        {
            throw LightspeedProtocol.Error("LightspeedIntentMismatch");
        }
        if (pending.TargetClientReference is not null &&
            message.TryGetProperty("OrigClientOrderID", out _) &&
            LightspeedProtocol.Text(message, "OrigClientOrderID", true) != pending.TargetClientReference)
        {
            throw LightspeedProtocol.Error("LightspeedIntentMismatch");
        }
        return pending.Command.Kind switch
        {
            ExecutionCommandKind.Cancel => type == "OrderCancelUpdate" || type == "OrderCancelReject" && MatchesRejectionOperation(pending, message, "ORDER_CANCEL"),
            ExecutionCommandKind.Replace => type == "OrderReplaceUpdate" || type == "OrderCancelReject" && MatchesRejectionOperation(pending, message, "ORDER_REPLACE"),
            _ => type is "OrderSingleUpdate" or "OrderSingleStatus" or "ExecutionReport",
        };
    }
    /// <summary>
    /// Prefers the explicit response-to field. Without it, the reject's client order ID must equal
    /// the command's idempotency key.
    /// </summary>
    private bool MatchesRejectionOperation(PendingCommand pending, JsonElement message, string expected)
    {
        if (message.TryGetProperty("CancelRejectResponseTo", out _))
        {
            return LightspeedProtocol.Text(message, "CancelRejectResponseTo", true) == expected;
        }
        // Without CancelRejectResponseTo, the reject must follow logon and
        // carry this command's unique client reference.
        return sessionId is not null && pending.Command.Kind is ExecutionCommandKind.Cancel or ExecutionCommandKind.Replace &&
            pending.Command.BrokerOrderId is not null && LightspeedProtocol.Text(message, "ClientOrderID", true) == pending.Command.IdempotencyKey;
    }
    // A terminal version is authoritative after its in-memory completion is
    // discarded, but the cache remains bounded. Never evict an unfinished
    // request, which would incorrectly turn pending risk into a synthesized
    // rejection that releases capital or duplicate inventory.
    private void RetireCompletedCommands(bool cancellation)
    {
        // Archives completed commands until at most 256 remain in memory. Unresolved commands and
        // unknown ones whose risk is still held are skipped.
        if (commands.Count <= RecentCommandLimit) { return; }
        foreach (var pair in commands.ToArray())
        {
            PendingCommand pending = pair.Value;
            if (!pending.Completion.Task.IsCompletedSuccessfully)
            {
                continue;
            }
            if (pending.Completion.Task.Result.Unknown && !pending.RiskReleased)
            {
                continue;
            }
            try
            {
                completedCommands.Add(new(
                    pending.Command,
                    pending.IsShortSale,
                    pending.TargetClientReference,
                    pending.Completion.Task.Result)
                {
                    RiskReleased = pending.RiskReleased
                });
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
            {
                // On the cancel path archiving stops quietly so cancels still proceed; other
                // callers get an archive error.
                if (cancellation)
                {
                    break;
                }
                throw LightspeedProtocol.Error("LightspeedCommandArchiveUnavailable");
            }
            // A command is removed only after its record was written.
            commands.Remove(pair.Key);
            // Detail lookups present an immutable snapshot. The detached task
            // retains its own completion result, so removing the pending
            // command does not make a late response ambiguous.
            if (commands.Count <= RecentCommandLimit)
            {
                break;
            }
        }
    }
    /// <summary>
    /// Looks in memory first, then the archive, and rebuilds an archived command as a completed
    /// PendingCommand with its stored result and timing.
    /// </summary>
    private bool TryGetCommand(string id, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out PendingCommand? value)
    {
        if (commands.TryGetValue(id, out value))
        {
            return true;
        }
        try
        {
            ArchivedCommand? archived = completedCommands.Find(id);
            if (archived is null)
            {
                return false;
            }
            // The rebuilt command is returned to the caller without being added back to commands.
            value = new(archived.Command, archived.IsShortSale, archived.TargetClientReference)
            {
                RiskReleased = archived.RiskReleased,
                Timing = archived.Result.Timing
            };
            value.Completion.SetResult(archived.Result);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            throw LightspeedProtocol.Error("LightspeedCommandArchiveUnavailable");
        }
    }
    // A broker-confirmed FinalFill is immutable even if the broker omits
    // the final report's average execution price.
    private static bool MatchingFinalOrder(ExecutionCommand command, BrokerOrder order) =>
        command.Kind is ExecutionCommandKind.Cancel or ExecutionCommandKind.Replace &&
        command.BrokerOrderId == order.BrokerOrderId && command.Order.Symbol == order.Symbol &&
        command.Order.Side == order.Side && command.Order.Type == order.Type &&
        (order.Status is "Cancelled" or "Expired" ||
            order.Status is "FinalFill" && order.FilledQuantity == order.Quantity);
}
