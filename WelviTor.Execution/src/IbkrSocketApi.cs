/*
 * Loads the IBKR C# socket SDK at run time into its own load context and drives it only through
 * reflection. ConnectAsync finds and loads the library and builds a DispatchProxy that implements
 * the SDK's wrapper interface, so each callback reaches the Message event as a method name plus
 * arguments. It then creates the client socket with a shared signal, connects, and starts a reader
 * and a background pump that waits on the signal and processes messages. Create, Get, Set, Copy
 * and Call let callers build SDK objects and send requests by name. Disconnect raises the stopping
 * flag, which silences callbacks and ends the pump.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
namespace WelviTor.Execution;
public sealed class IbkrSocketApi : IIbkrSocketApi, IAsyncDisposable
{
    private sealed class SdkContext : AssemblyLoadContext
    {
        /// <summary>
        /// Loaded caches assemblies by full path, ignoring case, across all contexts, so
        /// reconnecting reuses the SDK already loaded instead of loading another copy.
        /// </summary>
        private string libraryPath; private readonly AssemblyDependencyResolver resolver; private static readonly Dictionary<string, Assembly> Loaded = new(StringComparer.OrdinalIgnoreCase);
        public SdkContext(string path) : base(false) { libraryPath = path; resolver = new(libraryPath); }
        /// <summary>
        /// A wrong assembly name throws before the result is cached, so the same path is loaded and
        /// checked again on the next call.
        /// </summary>
        internal static Assembly LoadSdk(string path) { lock (Loaded) { if (Loaded.TryGetValue(path, out var existing)) return existing; var assembly = new SdkContext(path).LoadFromAssemblyPath(path); if (assembly.GetName().Name != "CSharpAPI") throw new InvalidOperationException("IBKR API assembly name mismatch.");
                Loaded.Add(path, assembly); return assembly; } }
        protected override Assembly? Load(AssemblyName name)
        {
            var dependency = resolver.ResolveAssemblyToPath(name);
            // When the resolver finds no Google.Protobuf, the library's own folder is tried first,
            // then a sibling net48 folder.
            if (dependency is null && name.Name == "Google.Protobuf")
            {
                var local = Path.Combine(Path.GetDirectoryName(libraryPath)!, "Google.Protobuf.dll");
                var net48Copy = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(libraryPath)!, "..", "net48", "Google.Protobuf.dll"));
                dependency = File.Exists(local) ? local : File.Exists(net48Copy) ? net48Copy : null;
            }
            if (dependency is not null)
            {
                return LoadFromAssemblyPath(dependency);
            }
            // Returning null falls back to the default context, which supplies framework and
            // shared assemblies.
            return null;
        }
    }
    private Assembly? sdk; private object? client; private object? signal; private object? reader; private Task? pump; private volatile bool stopping;
    public event Action<string, object?[]>? Message;
    /// <summary>
    /// Reports false as soon as Disconnect runs, even before the socket has closed.
    /// </summary>
    public bool IsConnected => !stopping && client is not null && Invoke(client, "IsConnected") is true;
    public string? ServerTime => client?.GetType().GetProperty("ServerTime")?.GetValue(client) as string;

    public static string FindApiLibrary()
    {
        List<string?> candidates = [Path.Combine(AppContext.BaseDirectory, "ibkr-api", "CSharpAPI.dll")];
        foreach (var drive in DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed))
        {
            candidates.Add(Path.Combine(drive.RootDirectory.FullName, "TWS API", "source", "CSharpClient", "client", "bin", "Release", "net8.0", "CSharpAPI.dll"));
        }
        // The first existing candidate wins, so the app's ibkr-api folder takes precedence over
        // per-drive installs.
        return candidates.FirstOrDefault(File.Exists) ?? throw new ExecutionException("IbkrSocketSdk", "Install the official IBKR TWS C# API and build its net8.0 CSharpAPI library, or place that library and its dependencies in Studio's ibkr-api folder.");
    }
    public async Task ConnectAsync(IbkrSocketOptions options, CancellationToken token)
    {
        options.Validate();
        var path = Path.GetFullPath(options.ApiLibraryPath ?? FindApiLibrary());
        try
        {
            sdk = SdkContext.LoadSdk(path);
            var proxy = (IbkrSocketCallbackProxy)DispatchProxy.Create(sdk.GetType("IBApi.EWrapper", true)!, typeof(IbkrSocketCallbackProxy));
            // Callbacks are forwarded only while not stopping and while this proxy's client is
            // still the current one, so late callbacks from a replaced client are dropped.
            object? own = null; proxy.Callback = (name, args) => { if (!stopping && ReferenceEquals(own, client)) Message?.Invoke(name, args); };
            signal = Activator.CreateInstance(sdk.GetType("IBApi.EReaderMonitorSignal", true)!)!;
            client = own = Activator.CreateInstance(sdk.GetType("IBApi.EClientSocket", true)!, [proxy, signal])!;
            // An earlier Disconnect may have left this flag set.
            stopping = false;
            // eConnect blocks, so it runs on the thread pool so that the timeout or token can
            // abandon the wait.
            var connect = Task.Run(() => Invoke(own, "eConnect", options.Host, options.Port, options.ClientId, false));
            try { await connect.WaitAsync(TimeSpan.FromMilliseconds(options.TimeoutMilliseconds), token).ConfigureAwait(false); }
            catch { Disconnect(); _ = connect.ContinueWith(_ => { try { Invoke(own, "eDisconnect", true); } catch { } }, TaskScheduler.Default); throw; }
            if (!IsConnected) throw new ExecutionException("IbkrSocketConnect", "IB Gateway/TWS did not accept the socket connection. Check its port, API settings and unused client ID.");
            reader = Activator.CreateInstance(sdk.GetType("IBApi.EReader", true)!, [client, signal])!;
            Invoke(reader, "Start");
            // Local copies keep the pump bound to this connection's objects even if the fields are
            // later replaced.
            var c = client!; var s = signal!; var r = reader;
            bool Live() => !stopping && ReferenceEquals(c, client);
            pump = Task.Run(() => {
                // Disconnect issues the signal so waitForSignal returns and the loop sees that
                // stopping is set.
                try { while (Live() && Invoke(c, "IsConnected") is true) { Invoke(s, "waitForSignal"); if (Live()) Invoke(r, "processMsgs"); }
                    // connectionClosed is raised only when the loop ends on its own, such as a
                    // dropped socket or an exception, not after Disconnect.
                    if (Live()) Message?.Invoke("connectionClosed", Array.Empty<object?>()); }
                catch { if (Live()) Message?.Invoke("connectionClosed", Array.Empty<object?>()); }
            });
        }
        catch (ExecutionException) { throw; }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
        catch (TimeoutException) { throw new ExecutionException("IbkrSocketTimeout", "IB Gateway/TWS socket connection timed out. Match the port and enable API connections in the gateway."); }
        catch { Disconnect(); throw new ExecutionException("IbkrSocketSdk", "The installed IBKR C# API could not be loaded or connected. Use the official net8.0 CSharpAPI library with its matching Google.Protobuf dependency."); }
    }
    public object Create(string type, params (string Name, object? Value)[] fields)
    {
        // Needs a prior ConnectAsync, which sets sdk; the type name is relative to IBApi, so
        // "Contract" becomes IBApi.Contract.
        var value = Activator.CreateInstance(sdk!.GetType("IBApi." + type, true)!)!;
        foreach (var (name, field) in fields) Set(value, name, field);
        return value;
    }
    public object? Get(object value, string name) => value.GetType().GetProperty(name)?.GetValue(value);
    /// <summary>
    /// Shallow copy: reference-typed members stay shared with the original.
    /// </summary>
    public object Copy(object value) => typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(value, null)!;
    public void Set(object value, string name, object? field)
    {
        var property = value.GetType().GetProperty(name) ?? throw new MissingMemberException(name);
        // Values already of the property's type pass through unchanged; others are converted with
        // the invariant culture, e.g. the string "1.5" becomes 1.5 for a double property.
        property.SetValue(value, field is null || property.PropertyType.IsInstanceOfType(field) ? field : Convert.ChangeType(field, property.PropertyType, CultureInfo.InvariantCulture));
    }
    public void Call(string method, params object?[] args) => Invoke(client ?? throw new InvalidOperationException("No IBKR socket."), method, args);
    /// <summary>
    /// The overload is chosen by name, argument count and each non-null argument's runtime type;
    /// Single throws if none or several fit, e.g. a null argument matching two overloads.
    /// </summary>
    private static object? Invoke(object target, string method, params object?[] args) => target.GetType().GetMethods()
        .Where(m => m.Name == method && m.GetParameters().Length == args.Length && m.GetParameters().Select((p, i) => args[i] is null || p.ParameterType.IsInstanceOfType(args[i])).All(x => x))
        .Single().Invoke(target, args);
    public void Disconnect()
    {
        // Set first, so callbacks and the pump go quiet before the disconnect triggers more
        // events.
        stopping = true;
        try { if (client is not null) Invoke(client, "eDisconnect", true); } catch { }
        // Wakes a pump blocked in waitForSignal.
        try { if (signal is not null) Invoke(signal, "issueSignal"); } catch { }
    }
    /// <summary>
    /// Waits up to two seconds for the pump and ignores its faults and a timeout.
    /// </summary>
    public async ValueTask DisposeAsync() { Disconnect(); if (pump is not null) try { await pump.WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false); } catch { } }
}
public class IbkrSocketCallbackProxy : DispatchProxy
{
    internal Action<string, object?[]>? Callback;
    /// <summary>
    /// Every wrapper method returns null.
    /// </summary>
    protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) { if (targetMethod is not null) Callback?.Invoke(targetMethod.Name, args ?? Array.Empty<object?>()); return null; }
}
