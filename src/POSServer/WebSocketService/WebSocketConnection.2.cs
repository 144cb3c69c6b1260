using System;
using System.Net.WebSockets;

namespace POSServer.WebSocketService
{
    /// <summary>
    /// Holds the callbacks the middleware invokes for each socket event; an unset callback throws
    /// when its event occurs.
    /// </summary>
    public class WebSocketConnection
    {
        public Action<WebSocket> OnOpen { get; set; }
        public Action<WebSocket> OnClose { get; set; }
        public Action<WebSocket, string> OnMessage { get; set; }
        public Action<WebSocket, byte[]> OnBinary { get; set; }
        public Action<WebSocket, Exception> OnError { get; set; }
    }
}
