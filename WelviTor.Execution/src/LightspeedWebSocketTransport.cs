/*
 * Adapts a ClientWebSocket to the broker transport interface: connecting upgrades through its own
 * HttpMessageInvoker, each send goes out as one complete text message, and each receive reports
 * only the byte count, end flag and message type.
 */
using System;
using System.Net.Http;
using System.Net.WebSockets;
using System.Threading.Tasks;

namespace WelviTor.Execution
{
    public readonly record struct LightspeedReceiveResult(int Count,bool EndOfMessage,WebSocketMessageType MessageType);
    public sealed class LightspeedWebSocketTransport:ILightspeedTransport,IAsyncDisposable
    {
        private readonly ClientWebSocket socket=new();private readonly HttpMessageInvoker upgrade=new(BrokerHttpTransport.CreateHandler(false));
        /// <summary>
        /// Keep-alive must be set before ConnectAsync, since ClientWebSocket options cannot be
        /// changed once the socket has started connecting.
        /// </summary>
        public async Task ConnectAsync(Uri endpoint,System.Threading.CancellationToken cancellationToken){socket.Options.KeepAliveInterval=TimeSpan.FromSeconds(30);await socket.ConnectAsync(endpoint,upgrade,cancellationToken).ConfigureAwait(false);}
        public async Task SendAsync(ReadOnlyMemory<byte> message,System.Threading.CancellationToken cancellationToken){await socket.SendAsync(message,WebSocketMessageType.Text,true,cancellationToken).ConfigureAwait(false);}
        /// <summary>
        /// A false EndOfMessage means the message continues, so callers keep receiving until it is
        /// true.
        /// </summary>
        public async ValueTask<LightspeedReceiveResult> ReceiveAsync(Memory<byte> buffer,System.Threading.CancellationToken cancellationToken){var result=await socket.ReceiveAsync(buffer,cancellationToken).ConfigureAwait(false);return new(result.Count,result.EndOfMessage,result.MessageType);}
        public void Abort() => socket.Abort();public ValueTask DisposeAsync(){socket.Dispose();upgrade.Dispose();return ValueTask.CompletedTask;}
    }
}
