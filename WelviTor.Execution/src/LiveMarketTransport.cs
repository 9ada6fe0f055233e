/*
 * Declares transport contracts for live market data. They cover a factory that opens a Stream to a
 * host and port, a cursor validation guard, a factory that connects a quote WebSocket with an
 * access token, and a Lightspeed transport that sends and receives through caller-supplied byte
 * memory.
 */
using System;
using System.IO;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace WelviTor.Execution;

public interface ILiveMarketTransportFactory
{
    Task<Stream> OpenAsync(string officialHost, int port, CancellationToken cancellationToken);
}

public interface ILiveMarketHistoryGuard
{
    void ValidateCursor(long ordinal);
}

public interface ISaxoQuoteStreamFactory
{
    Task<WebSocket> ConnectAsync(Uri endpoint, string accessToken, CancellationToken token);
}

public interface ILightspeedTransport : IAsyncDisposable
{
    Task ConnectAsync(Uri endpoint, CancellationToken cancellationToken);

    Task SendAsync(ReadOnlyMemory<byte> message, CancellationToken cancellationToken);

    ValueTask<LightspeedReceiveResult> ReceiveAsync(Memory<byte> buffer, CancellationToken cancellationToken);

    void Abort();
}
