using System;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace POSServer.WebSocketService
{
    /// <summary>
    /// Middleware that takes over WebSocket upgrade requests and passes every other request down
    /// the pipeline unchanged.
    /// </summary>
    class WebSocketManagerMiddleware
    {
        private readonly RequestDelegate _next;
        private readonly WebSocketConnection _connection;
        public WebSocketManagerMiddleware(RequestDelegate next, WebSocketConnection connection)
        {
            _next = next;
            _connection = connection;
        }

        public async Task InvokeAsync(HttpContext context)
        {
            if (context.WebSockets.IsWebSocketRequest)
            {
                WebSocket webSocket = await context.WebSockets.AcceptWebSocketAsync();
                string socketId = context.Request.Path;
                // OnOpen is called before the first receive, so handlers see the socket before any
                // message arrives.
                _connection.OnOpen(webSocket);
                
                // The request stays inside this await until the socket leaves the Open state, so
                // one pipeline call serves one connection for its whole life.
                await Receive(webSocket, (result, buffer) =>
                {
                    switch (result.MessageType)
                    {
                        case WebSocketMessageType.Text:
                            // Only result.Count bytes are decoded, because the shared buffer still
                            // holds bytes from earlier, longer messages.
                            string message = Encoding.UTF8.GetString(buffer, 0, result.Count);
                            // A client that pads its text with NUL characters has everything from
                            // the first NUL onward cut off before OnMessage sees it.
                            int ind = message.IndexOf('\0');
                            _connection.OnMessage(webSocket, ind < 0 ? message : message.Substring(0, ind));
                            break;
                        
                        case WebSocketMessageType.Binary:
                            // Only the result.Count bytes of the message are passed on.
                            _connection.OnBinary(webSocket, new ArraySegment<byte>(buffer, 0, result.Count).ToArray());
                            break;
                        
                        case WebSocketMessageType.Close:
                            _connection.OnClose(webSocket);
                            break;
                            
                        default:
                            break;
                    }
                });
                // The client's close frame is answered with the server's close.
                if (webSocket.State == WebSocketState.CloseReceived)
                    await webSocket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None);
            }
            else 
            {
                await _next(context);
            }
        }

        /// <summary>
        /// Reads each message whole into one reused buffer, 1024 bytes at first and grown for a
        /// longer message, until the socket is no longer open.
        /// </summary>
        private async Task Receive(WebSocket socket, Action<WebSocketReceiveResult, byte[]> handler)
        {
            byte[] buffer = new byte[1024];
            while (socket.State == WebSocketState.Open)
            {
                WebSocketReceiveResult result = await socket.ReceiveAsync(buffer: new ArraySegment<byte>(buffer), 
                    cancellationToken: CancellationToken.None);
                int count = result.Count;
                while (!result.EndOfMessage)
                {
                    if (count == buffer.Length)
                        Array.Resize(ref buffer, buffer.Length * 2);
                    result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer, count, buffer.Length - count), CancellationToken.None);
                    count += result.Count;
                }
                // The handler runs before the next receive and sees the buffer as this message
                // left it, result.Count being the message's length.
                handler(new WebSocketReceiveResult(count, result.MessageType, true, result.CloseStatus, result.CloseStatusDescription), buffer);
            }
        }
    }
}
