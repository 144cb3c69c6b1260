/*
 * Holds WebSocket event callbacks and sends text frames. Each callback defaults to a no-op, so
 * callers can invoke it without a null check. Start hands this instance to a setup delegate that
 * assigns the handlers.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Net.WebSockets;

namespace POSServer.WebSocketService
{
    class WebSocketConnection
    {
        public Action<WebSocket> OnOpen { set; get; } = webSocket => { };
        public Action<WebSocket> OnClose { set; get; } = webSocket => { };
        public Action<WebSocket, string> OnMessage { set; get; } = (webSocket, message) => { };
        public Action<WebSocket, byte[]> OnBinary { set; get; } = (webSocket, bytes) => { };
        public Action<WebSocket, Exception> OnError { set; get; } = (webSocket, exception) => { };

        public void Start(Action<WebSocketConnection> connection)
        {
            connection(this);
        }

        public async Task SendAsync(WebSocket socket, string message)
        {
            // When the socket is not Open, the message is dropped silently.
            if (socket.State == WebSocketState.Open)
            {
                // ASCII yields one byte per character, so message.Length equals the byte count.
                // Non-ASCII characters become '?'.
                await socket.SendAsync(new ArraySegment<byte>(Encoding.ASCII.GetBytes(message), 0, message.Length), WebSocketMessageType.Text, true, CancellationToken.None);
            }
        }
    }
}
