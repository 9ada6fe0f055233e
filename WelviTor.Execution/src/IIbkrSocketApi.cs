/*
 * Defines a socket connection whose objects are created, read, copied and changed by field name,
 * with calls sent by method name and replies raised through Message.
 */
namespace WelviTor.Execution;

public interface IIbkrSocketApi : IAsyncDisposable
{
    event Action<string, object?[]>? Message;
    bool IsConnected { get; }
    Task ConnectAsync(IbkrSocketOptions options, CancellationToken token);
    object Create(string type, params (string Name, object? Value)[] fields);
    object? Get(object value, string name);
    object Copy(object value);
    void Set(object value, string name, object? field);
    void Call(string method, params object?[] args);
    void Disconnect();

    /// <summary>
    /// Implementations that don't override this report no server time.
    /// </summary>
    string? ServerTime => null;
}
