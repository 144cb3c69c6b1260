/*
 * Accepts WebSocket upgrades whose path starts with /api/devices or /api/pos and picks one message
 * handler from the URL segments. It then runs a receive loop that passes each complete text
 * message to that handler. Handlers call POSWebService or ServiceCommand, switch on the concrete
 * generic type of the returned Result, and send its data, or an ErrorResponse, back as JSON over
 * the same socket. A semaphore keeps sends one at a time. Purchase and cancel replies may require
 * an acknowledgement: SendAsync resends every 5 seconds until a Delivery AckMessage completes the
 * shared responseAck source. Map must add the WebSockets middleware to the pipeline ahead of the
 * code that calls Acceptor, so that upgrade requests are recognised.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CommonClasses;
using CommonClasses.Logger;
using CommonClasses.Response;
using CommonClasses.TerminalsData;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using POSServer.Controllers;
using POSServer.Interface;
using Serilog;

namespace POSServer.WebSocketService
{
    /// <summary>
    /// One instance wraps one accepted socket, together with its open, close and message callbacks
    /// and the acknowledgement state for replies sent on it.
    /// </summary>
    class WebSocketHandler
    {
        /// <summary>
        /// Static, so every connection shares it; it picks the language of the TerminalStatuses
        /// description texts put into error replies, and its default value is "ua".
        /// </summary>
        public static string Language { get; set; } = "ua";

        /// <summary>
        /// 10240 bytes. It is the starting size of each receive buffer and the ReceiveBufferSize
        /// passed to the middleware in Map; longer messages make the buffer grow in Receive.
        /// </summary>
        public const int BufferSize = 1024 * 10;

        /// <summary>
        /// The one socket this handler reads and writes; every send and every reply from the
        /// message handlers goes through it.
        /// </summary>
        private readonly WebSocket _socket;

        /// <summary>
        /// Each callback starts as an empty delegate, so Invoke works even when nothing has been
        /// added; Acceptor attaches its handlers with +=.
        /// </summary>
        public Action<WebSocket> OnOpen { get; set; } = delegate { };

        public Action<WebSocket> OnClose { get; set; } = delegate { };

        /// <summary>
        /// Receives the UTF-8 text of each complete text message; Acceptor adds at most one
        /// route-specific handler for each connection.
        /// </summary>
        public Action<WebSocket, string> OnMessage { get; set; } = delegate { };

        /// <summary>
        /// Only the second and third constructors set this; the first leaves it null. Acceptor
        /// reads its AbsolutePath and Segments to choose a route.
        /// </summary>
        private readonly Uri Uri;

        public WebSocketHandler(WebSocket socket)
        {
            _socket = socket;
        }

        /// <summary>
        /// Acceptor uses this constructor with scheme, host and path only, so the Uri carries no
        /// PathBase and no query; a malformed string makes the Uri constructor throw
        /// UriFormatException.
        /// </summary>
        public WebSocketHandler(WebSocket socket, string uri)
        {
            _socket = socket;
            Uri = new Uri(uri);
        }

        /// <summary>
        /// Unlike the string form, this includes PathBase ahead of the path; the query string is
        /// still left out.
        /// </summary>
        public WebSocketHandler(WebSocket socket, HttpContext context)
        {
            _socket = socket;
            Uri = new Uri($"{context.Request.Scheme}://{context.Request.Host}{context.Request.PathBase}{context.Request.Path}");
        }

        /// <summary>
        /// Shared by every reply on this connection. Each send that requires an ack replaces it,
        /// and the purchase and cancel handlers complete whichever instance is current when a
        /// Delivery ack arrives; TrySetResult on one that is already complete does nothing.
        /// </summary>
        TaskCompletionSource<bool> responseAck = new TaskCompletionSource<bool>();
        // One send at a time: replies and their repeats are not awaited by the callers.
        readonly SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Returns at once when the socket is null or not open. It sends the text as one final text
        /// frame and, with requireAck false, returns after that single send. With requireAck true
        /// it waits for the ack and repeats the send every 5 seconds until the ack arrives or the
        /// socket leaves the Open state. Exceptions are logged and never rethrown to the caller.
        /// </summary>
        public async Task SendAsync(string message, bool requireAck = false)
        {
            if (_socket?.State == WebSocketState.Open)
            {
                // The text is encoded once, and the same bytes are reused for every repeat.
                byte[] mess = Encoding.UTF8.GetBytes(message);
                // Each reply that requires an acknowledgement waits for its own.
                var ack = requireAck ? responseAck = new TaskCompletionSource<bool>() : null;

                try
                {
                    // The lock is released in finally, so a send that throws does not block later
                    // sends; logging happens outside the lock.
                    await sendLock.WaitAsync();
                    try { await _socket?.SendAsync(new ArraySegment<byte>(mess, 0, mess.Length), WebSocketMessageType.Text, true, CancellationToken.None); }
                    finally { sendLock.Release(); }

                    Log.Information($"Return : {message}");

                    // BitConverter gives dash-separated byte pairs, so for example "Hi" is logged
                    // as "48-69".
                    Log.Information("HEX : " + BitConverter.ToString(mess));

                } catch (Exception ex)
                {
                    Log.Fatal($"Exception > {ex.Message}");
                }

                try
                {
                    // The body runs only while requireAck is true and the socket is open; once the
                    // socket closes the method returns without an ack, and with requireAck false
                    // ack is null and never read.
                    while (_socket?.State == WebSocketState.Open & requireAck)
                    {
                        // ack holds the source captured when this send began, and it completes
                        // only through TrySetResult(true) in the ack handlers. For example, if the
                        // ack comes 7 s after the first send, the first wait times out at 5 s and
                        // one repeat is sent; the second wait then sees the ack about 2 s in and
                        // returns.
                        if (await Task.WhenAny(ack.Task, Task.Delay(5000)) == ack.Task && ack.Task.Result)
                        {
                            return;
                        }

                        // A repeat takes the same lock, so it never interleaves its frame with
                        // another reply being sent on the socket.
                        await sendLock.WaitAsync();
                        try { await _socket?.SendAsync(new ArraySegment<byte>(mess, 0, mess.Length), WebSocketMessageType.Text, true, CancellationToken.None); }
                        finally { sendLock.Release(); }

                        Log.Information($"Repeat send answer ...");
                    }
                } catch (Exception ex)
                {
                    Log.Fatal($"Exception > {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Calls OnOpen, then receives until the socket leaves the Open state, passing text
        /// messages to OnMessage and close messages to OnClose; binary messages match no case and
        /// are dropped. OnClose is called either on a close frame or after an exception, as this
        /// method has two separate paths to it.
        /// </summary>
        private async Task Run()
        {
            OnOpen.Invoke(_socket);
            try
            {
                await Receive(_socket, (result, _buffer) =>
                {
                    switch (result.MessageType)
                    {
                        case WebSocketMessageType.Text:
                            // Only the first result.Count bytes are decoded, because the reused
                            // buffer may still hold bytes from an earlier, longer message.
                            var message = Encoding.UTF8.GetString(_buffer, 0, result.Count);
                            // The handler methods start SendAsync without awaiting it, so Invoke
                            // comes back quickly and the loop can read the client's ack while a
                            // reply is still waiting for that ack.
                            OnMessage.Invoke(_socket, message);
                            break;
                        case WebSocketMessageType.Close:
                            OnClose.Invoke(_socket);
                            break;
                    }
                });
                // The client's close frame is answered with the server's close.
                if (_socket.State == WebSocketState.CloseReceived)
                    await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None);
            }
            catch (Exception ex)
            {
                // Any failure in receiving or closing ends up here. It is logged, and OnClose is
                // still raised, so the close logging runs for abnormal ends as well.
                Log.Fatal(ex, "Unhandled exception");
                OnClose.Invoke(_socket);
            }
        }

        /// <summary>
        /// The buffer starts at BufferSize bytes and is reused for every message on the socket;
        /// once it has grown, it keeps its larger size for later messages.
        /// </summary>
        private async Task Receive(WebSocket socket, Action<WebSocketReceiveResult, byte[]> handler)
        {
            var buffer = new byte[BufferSize];

            while (socket.State == WebSocketState.Open)
            {
                // A close message comes back with Count 0 and EndOfMessage true, and it moves the
                // socket to CloseReceived, which ends this loop after the handler has seen it.
                var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                // A message longer than the buffer, or sent in several frames, is read whole
                // (the buffer grows) and handled once.
                int count = result.Count;
                // Example with a 25,000-byte message: the first read fills all 10240 bytes, so the
                // buffer doubles to 20480 and the next read brings count to 20480. It doubles
                // again to 40960, and the last 4520 bytes bring count to 25000 with EndOfMessage
                // set.
                while (!result.EndOfMessage)
                {
                    // The buffer is resized only when it is full; a partial frame just leaves less
                    // room for the next read.
                    if (count == buffer.Length)
                        Array.Resize(ref buffer, buffer.Length * 2);
                    result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer, count, buffer.Length - count), CancellationToken.None);
                    count += result.Count;
                }
                // A new result is built so that the handler sees the full length and EndOfMessage
                // true; the buffer may be larger than count, which is why callers decode only
                // Count bytes.
                handler.Invoke(new WebSocketReceiveResult(count, result.MessageType, true, result.CloseStatus, result.CloseStatusDescription), buffer);
            }
        }

        /// <summary>
        /// The static entry point for each HTTP request. It returns without accepting anything when
        /// the request is not a WebSocket upgrade or its path is outside both API prefixes.
        /// Otherwise it accepts, builds a handler, attaches logging, chooses the message handler
        /// from the path and then either runs the receive loop or closes the socket. RequestQuery
        /// is captured for the search routes and defaults to null.
        /// </summary>
        public static async Task Acceptor(HttpContext context, Dictionary<string, object> RequestQuery = null)
        {
            if (!context.WebSockets.IsWebSocketRequest)
            {
                return;
            }

            // A request with no path gets an empty string, which then fails both prefix checks
            // below.
            var path = context.Request.Path.HasValue ? context.Request.Path.Value :string.Empty;

            // Matching is by prefix and ignores case, so for example "/API/POS/x/purchase" is
            // accepted just as its lower-case form is.
            if (!path.StartsWith("/api/devices", StringComparison.OrdinalIgnoreCase) && 
                !path.StartsWith("/api/pos", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // This becomes false only when a purchase, cancel or last-result route names a device
            // id that Program.devices does not contain.
            bool acceptSocket = true;

            // The socket is accepted before routing, so even a request with an unknown device id
            // gets an open socket on which its error JSON can be sent before the close.
            var socket = await context.WebSockets.AcceptWebSocketAsync();
            var h = new WebSocketHandler(socket, $"{context.Request.Scheme}://{context.Request.Host}{context.Request.Path}");

            h.OnOpen += new Action<WebSocket>(_socket => {
                
                Log.Information($"OnOpen > {ConnectionContext.ConnectionId}");
            });

            h.OnClose += new Action<WebSocket>(_socket => {

                Log.Information($"OnClose > {ConnectionContext.ConnectionId}");
            });


            var uri = h.Uri;

            // Routing reads the handler's Uri. For "/api/devices/search", Segments is "/", "api/",
            // "devices/", "search", so it has 4 entries, and Replace strips the trailing slash
            // that a path ending in "/" leaves on the last segment.
            switch (uri.AbsolutePath)
            {
                case var p when p.StartsWith("/api/devices", StringComparison.OrdinalIgnoreCase):
                    {
                        // Any other segment count, such as 3 for "/api/devices" or 5 for
                        // "/api/devices/a/b", falls back to "info".
                        var command = uri.Segments.Length == 4 ? uri.Segments[3].Replace("/", "") : "info";

                        // The command is lowered, so "Search" and "SEARCH" pick the same case.
                        switch (command.ToLower())
                        {
                            // api/devices/search
                            case "search":
                                // Every incoming message runs a new search with the RequestQuery
                                // captured when the connection was accepted.
                                h.OnMessage += new Action<WebSocket, string>(async (_socket, message) => {
                                    h.SearchTerminalMessage(RequestQuery, message); 
                                });
                                break;
                            // api/devices/register
                            case "register":
                                h.OnMessage += new Action<WebSocket, string>(async (_socket, message) => {
                                    h.RegisterTerminalMessage(message);
                               });
                                break;
                            // api/devices/info
                            case "info":
                                h.OnMessage += new Action<WebSocket, string>(async (_socket, message) => {
                                    // The message text is not passed on; each message triggers a
                                    // device info lookup with an empty string.
                                    h.GetTerminalMessage("");
                                });
                                break;
                            default:
                                // Any other command, for example "/api/devices/foo", replies
                                // "Echo: " followed by the message text.
                                h.OnMessage += new Action<WebSocket, string>(async (_socket, message) => {
                                    CommonClasses.Logger.Console.Log("OnMessage " + message, LogType.Info);
                                    // just echo straight back
                                    await h.SendAsync($"Echo: {message}");
                                });
                                break;
                        }
                        break;
                    }
                case var p when p.StartsWith("/api/pos", StringComparison.OrdinalIgnoreCase):
                    {
                        // For "/api/pos/ABC/purchase", Segments has 5 entries, giving the command
                        // "purchase" and the device_id "ABC". For "/api/pos/search" it has 4,
                        // giving "search" with an empty device_id. Any other count gives "", which
                        // falls to the echo default.
                        var command = 
                            uri.Segments.Length == 5 ? uri.Segments[4].Replace("/", "") :
                            uri.Segments.Length == 4 ? uri.Segments[3].Replace("/", "") :"";

                        var device_id = uri.Segments.Length == 5 ? uri.Segments[3].Replace("/", "") :"";

                        switch (command.ToLower())

                        {
                            // api/POS/search
                            case "search":
                                h.OnMessage += new Action<WebSocket, string>(async (_socket, message) =>
                                {
                                    h.SearchTerminalMessage(RequestQuery, message);
                                });
                                break;
                            // api/POS/saveconfig
                            case "saveconfig":
                                h.OnMessage += new Action<WebSocket, string>(async (_socket, message) =>
                                {
                                    h.SaveConfigMessage();
                                });
                                break;
                            // api/POS/0000000000000000/purchase
                            case "purchase":

                                // The socket is registered with the device through AddConnection
                                // before any message is handled, and only for ids that
                                // Program.devices contains.
                                if (Program.devices.ContainsKey(device_id))
                                {
                                    Program.devices[device_id].AddConnection(socket);

                                    h.OnMessage += new Action<WebSocket, string>(async (_socket, message) =>
                                    {
                                        h.PurchaseTerminalMessage(device_id, message);
                                    });
                                }
                                else
                                {
                                    // With an unknown id no OnMessage handler is attached and Run
                                    // is never called, so OnOpen and OnClose do not fire; the
                                    // error is sent and the socket is closed below.
                                    acceptSocket = false;

                                    var errorDTO = new ErrorResponse {
                                        success = false,
                                        code = TerminalStatuses.DeviceIdNotFound.Code(),
                                        description = TerminalStatuses.DeviceIdNotFound.Description(Language),
                                        error = TerminalStatuses.DeviceIdNotFound.DescriptionAdditional(Language)
                                    };

                                    // This send is awaited and requires no ack, so the error frame
                                    // goes out before the close below.
                                    await h.SendAsync(JsonConvert.SerializeObject(errorDTO));
                                }
                                break;
                            // api/POS/0000000000000000/cancel
                            case "cancel":
                                if (Program.devices.ContainsKey(device_id))
                                {
                                    Program.devices[device_id].AddConnection(socket);

                                    h.OnMessage += new Action<WebSocket, string>(async (_socket, message) =>
                                    {
                                        h.CancelledTerminalMessage(device_id, message);
                                    });
                                }
                                else
                                {
                                    acceptSocket = false;
                                    
                                    var errorDTO = new ErrorResponse {
                                        success = false,
                                        code = TerminalStatuses.DeviceIdNotFound.Code(),
                                        description = TerminalStatuses.DeviceIdNotFound.Description(Language),
                                        error = TerminalStatuses.DeviceIdNotFound.DescriptionAdditional(Language)
                                    };

                                    await h.SendAsync(JsonConvert.SerializeObject(errorDTO));
                                }
                                break;
                            // api/POS/0000000000000000/last-result
                            case "last-result":
                                if (Program.devices.ContainsKey(device_id))
                                {
                                    Program.devices[device_id].AddConnection(socket);

                                    h.OnMessage += new Action<WebSocket, string>(async (_socket, message) =>
                                    {
                                        h.LastResultTerminalMessage(device_id, message);
                                    });
                                }
                                else
                                {
                                    acceptSocket = false;

                                    var errorDTO = new ErrorResponse {
                                        success = false,
                                        code = TerminalStatuses.DeviceIdNotFound.Code(),
                                        description = TerminalStatuses.DeviceIdNotFound.Description(Language),
                                        error = TerminalStatuses.DeviceIdNotFound.DescriptionAdditional(Language)
                                    };

                                    await h.SendAsync(JsonConvert.SerializeObject(errorDTO));
                                }
                                break;
                            default:
                                h.OnMessage += new Action<WebSocket, string>(async (_socket, message) => {
                                    CommonClasses.Logger.Console.Log("OnMessage " + message, LogType.Info);
                                    // just echo straight back
                                    await h.SendAsync($"Echo: {message}");
                                });
                                break;
                        }
                        break;
                    }
            };

            // Only accepted routes enter the receive loop; Acceptor does not return until that
            // loop ends.
            if (acceptSocket)
            {
                await h.Run();
            }
            else
            {
                // CloseOutputAsync sends the server's close frame without waiting for the client
                // to send its own close.
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None);
            }
        }

        /// <summary>
        /// Adds the WebSockets middleware with a 60-second keep-alive interval and the same receive
        /// buffer size that Receive starts with.
        /// </summary>
        public static void Map(IApplicationBuilder app)
        {
            app.UseWebSockets(new WebSocketOptions()
            {
                KeepAliveInterval = TimeSpan.FromSeconds(60),
                ReceiveBufferSize = BufferSize
            });
        }

        // GET DEVICE INFO
        protected void GetTerminalMessage(string data)
        {
            // The switch matches on the concrete generic type of the Result, and the first
            // matching case wins. A null result or an unlisted type falls to default and is sent
            // as a ResultCodeIsUnknown error.
            try
            {
                var result = POSWebService.GetDeviceData(data);

                switch (result)
                {
                    // SendAsync is not awaited, so this method returns once the send has started;
                    // send failures are logged inside SendAsync.
                    case Result<DeviceDTO[]> r: SendAsync(JsonConvert.SerializeObject(r.GetData())); break;
                    case Result<HTTPValidationError> r: SendAsync(JsonConvert.SerializeObject(r.GetData())); break;
                    case Result<ValidationError> r: SendAsync(JsonConvert.SerializeObject(r.GetData())); break;
                    case Result<ErrorResponse> r: SendAsync(JsonConvert.SerializeObject(r.GetData())); break;
                    default:
                        var errorResponse = new ErrorResponse {
                            success = false,
                            code = TerminalStatuses.ResultCodeIsUnknown.Code(),
                            description = TerminalStatuses.ResultCodeIsUnknown.Description(Language),
                            error = TerminalStatuses.ResultCodeIsUnknown.DescriptionAdditional(Language)
                        };

                        if (result != null) {
                            // The serialized result is appended to the description, giving for
                            // example "<description> => {...}", so the client can see what came
                            // back.
                            errorResponse.description += $" => {JsonConvert.SerializeObject(result)}";
                        }

                        SendAsync(JsonConvert.SerializeObject(errorResponse));
                        break;
                }
            }
            catch (Exception ex)
            {
                Log.Fatal(ex, "Unhandled exception");
                // The code and texts of the error reply come from ex.AdditionalData() rather than
                // from TerminalStatuses.
                var additional = ex.AdditionalData();
                
                var errorDTO = new ErrorResponse {
                    success = false,
                    code = additional.ErrorCode,
                    description = additional.ErrorMessage,
                    error = additional.ErrorDescription
                };
                
                SendAsync(JsonConvert.SerializeObject(errorDTO));
            }
        }

        // SEARCH TERMINALS
        protected void SearchTerminalMessage(Dictionary<string, object> RequestQuery, string data)
        {
            try
            {
                // The search depends only on the query captured in Acceptor, which is null when
                // Acceptor was called without one.
                var result = ServiceCommand.SearchTerminals(RequestQuery);

                switch (result)
                {
                    case Result<DeviceDTO> r: SendAsync(JsonConvert.SerializeObject(r.GetData())); break;
                    case Result<CommonClasses.SwaggerSchemas.Devices.POS.POSDeviceSearchResultSchema> r: SendAsync(JsonConvert.SerializeObject(r.GetData())); break;
                    case Result<HTTPValidationError> r: SendAsync(JsonConvert.SerializeObject(r.GetData())); break;
                    case Result<ValidationError> r: SendAsync(JsonConvert.SerializeObject(r.GetData())); break;
                    case Result<ErrorResponse> r: SendAsync(JsonConvert.SerializeObject(r.GetData())); break;
                    case Result<IPAddress[]> r: SendAsync(JsonConvert.SerializeObject(r.GetData().Select(ip => ip.ToString()).ToArray())); break;
                    case Result<DeviceDataUSB[]> r: SendAsync(JsonConvert.SerializeObject(r.GetData())); break;
                    default:
                        var errorResponse = new ErrorResponse
                        {
                            success = false,
                            code = TerminalStatuses.ResultCodeIsUnknown.Code(),
                            description = TerminalStatuses.ResultCodeIsUnknown.Description(Language),
                            error = TerminalStatuses.ResultCodeIsUnknown.DescriptionAdditional(Language)
                        };

                        if (result != null) {
                            errorResponse.description += $" => {JsonConvert.SerializeObject(result)}";
                        }

                        SendAsync(JsonConvert.SerializeObject(errorResponse));
                        break;
                }
            }
            catch (Exception ex)
            {
                Log.Fatal(ex, "Unhandled exception");
                var additional = ex.AdditionalData();
                
                var errorDTO = new ErrorResponse {
                    success = false,
                    code = additional.ErrorCode,
                    description = additional.ErrorMessage,
                    error = additional.ErrorDescription
                };
                
                SendAsync(JsonConvert.SerializeObject(errorDTO));
            }
        }

        // TERMINAL REGISTRATION
        protected void RegisterTerminalMessage(string data)
        {
            try
            {
                // The parsed value is thrown away. Malformed JSON makes Json.NET throw here, so
                // the catch sends an error reply and RegisterDevice is never called.
                JsonConvert.DeserializeObject(data);
                var result = POSWebService.RegisterDevice(data);

                switch (result)
                {
                    case Result<DeviceDTO> r: SendAsync(JsonConvert.SerializeObject(r.GetData())); break;
                    case Result<HTTPValidationError> r: SendAsync(JsonConvert.SerializeObject(r.GetData())); break;
                    case Result<ValidationError> r: SendAsync(JsonConvert.SerializeObject(r.GetData())); break;
                    case Result<ErrorResponse> r: SendAsync(JsonConvert.SerializeObject(r.GetData())); break;
                    default:
                        var errorResponse = new ErrorResponse {
                            success = false,
                            code = TerminalStatuses.ResultCodeIsUnknown.Code(),
                            description = TerminalStatuses.ResultCodeIsUnknown.Description(Language),
                            error = TerminalStatuses.ResultCodeIsUnknown.DescriptionAdditional(Language)
                        };
                        
                        if (result != null) {
                            errorResponse.description += $" => {JsonConvert.SerializeObject(result)}";
                        }

                        SendAsync(JsonConvert.SerializeObject(errorResponse));
                        break;
                }

            }
            catch (Exception ex)
            {
                Log.Fatal(ex, "Unhandled exception");
                var additional = ex.AdditionalData();

                var errorDTO = new ErrorResponse {
                    success = false,
                    code = additional.ErrorCode,
                    description = additional.ErrorMessage,
                    error = additional.ErrorDescription
                };
                
                SendAsync(JsonConvert.SerializeObject(errorDTO));
            }
        }

        // SAVE CONFIG
        protected void SaveConfigMessage()
        {
            try
            {
                // SaveConfig takes no input, so every message on this route triggers another save.
                var result = POSWebService.SaveConfig();

                switch (result)
                {
                    case Result<BaseResponseDTO> r: SendAsync(JsonConvert.SerializeObject(r.GetData())); break;
                    case Result<HTTPValidationError> r: SendAsync(JsonConvert.SerializeObject(r.GetData())); break;
                    case Result<ValidationError> r: SendAsync(JsonConvert.SerializeObject(r.GetData())); break;
                    case Result<ErrorResponse> r: SendAsync(JsonConvert.SerializeObject(r.GetData())); break;
                    default:
                        var errorResponse = new ErrorResponse {
                            success = false,
                            code = TerminalStatuses.ResultCodeIsUnknown.Code(),
                            description = TerminalStatuses.ResultCodeIsUnknown.Description(Language),
                            error = TerminalStatuses.ResultCodeIsUnknown.DescriptionAdditional(Language)
                        };

                        if (result != null) {
                            errorResponse.description += $" => {JsonConvert.SerializeObject(result)}";
                        }

                        SendAsync(JsonConvert.SerializeObject(errorResponse));
                        break;
                }
            }
            catch (Exception ex)
            {
                Log.Fatal(ex, "Unhandled exception");
                var additional = ex.AdditionalData();
            
                var errorDTO = new ErrorResponse {
                    success = false,
                    code = additional.ErrorCode,
                    description = additional.ErrorMessage,
                    error = additional.ErrorDescription
                };

                SendAsync(JsonConvert.SerializeObject(errorDTO));
            }
        }


        /// <summary>
        /// A message is first read as an AckMessage. If it parses as a non-null ack, it is consumed
        /// and no reply is sent. Otherwise it is read as a PerformPurchaseDTO, the purchase runs,
        /// and the reply is built into response and sent once at the end, requiring an ack when the
        /// request asked for one.
        /// </summary>
        protected void PurchaseTerminalMessage(string device_id, string data)
        {
            string response = string.Empty;
            // This stays false when parsing fails or an exception comes before it is set, so those
            // error replies are sent once, without waiting for an ack.
            bool RequireAck = false;

            try
            {
                using (var execution = new ControllerExecution<AckMessage>(data))
                {
                    if (execution.isDataReading)
                    {
                        var ackMessage = execution.bodyData;

                        if (ackMessage != null)
                        {
                            // Only a Delivery ack completes the pending wait; an ack of any other
                            // type is still consumed and returns without a reply.
                            if (ackMessage.type_ack == TypeAck.Delivery)
                            {
                                responseAck.TrySetResult(true);
                            }

                            // Returning inside the using still disposes the execution.
                            return;
                        }
                    }
                }

                Result result;
                using (var execution = new ControllerExecution<PerformPurchaseDTO>(data))
                {
                    if (execution.isDataReading)
                    {
                        Log.Information($"Purchase > {data}");
                        result = ServiceCommand.Purchase(device_id, execution.bodyData);
                        // This is read only after Purchase returns, so if Purchase throws, the
                        // error reply goes out without requiring an ack.
                        RequireAck = execution.bodyData.RequireAck;
                    }
                    else
                    {
                        result = Result.Fail(execution.errorResponse);
                    }
                }

                switch (result)
                {
                    case Result<BaseResponseDTO> r: response = JsonConvert.SerializeObject(r.GetData()); break;
                    case Result<HTTPValidationError> r: response = JsonConvert.SerializeObject(r.GetData()); break;
                    case Result<ValidationError> r: response = JsonConvert.SerializeObject(r.GetData()); break;
                    case Result<ErrorResponse> r: response = JsonConvert.SerializeObject(r.GetData()); break;
                    default:
                        var errorResponse = new ErrorResponse {
                            success = false,
                            code = TerminalStatuses.ResultCodeIsUnknown.Code(),
                            description = TerminalStatuses.ResultCodeIsUnknown.Description(Language),
                            error = TerminalStatuses.ResultCodeIsUnknown.DescriptionAdditional(Language)
                        };

                        if (result != null) {
                            errorResponse.description += $" => {JsonConvert.SerializeObject(result)}";
                        }
                        
                        response = JsonConvert.SerializeObject(errorResponse);
                        break;
                }

            } catch (Exception ex)
            {
                Log.Fatal(ex, "Unhandled exception");
                var additional = ex.AdditionalData();

                var errorDTO = new ErrorResponse {
                    success = false,
                    code = additional.ErrorCode,
                    description = additional.ErrorMessage,
                    error = additional.ErrorDescription
                };

                response = JsonConvert.SerializeObject(errorDTO);
            }

            // A blank response is replaced with a ResultCodeIsUnknown error, so a blank frame is
            // never sent.
            if (string.IsNullOrWhiteSpace(response))
            {
                var errorResponse = new ErrorResponse {
                    success = false,
                    code = TerminalStatuses.ResultCodeIsUnknown.Code(),
                    description = TerminalStatuses.ResultCodeIsUnknown.Description(Language),
                    error = TerminalStatuses.ResultCodeIsUnknown.DescriptionAdditional(Language)
                };

                response = JsonConvert.SerializeObject(errorResponse);

                Log.Fatal($"Response object is null > {response}");
            }

            // The single send point for this route; with RequireAck true it resends every 5 s
            // until a Delivery ack arrives or the socket closes.
            SendAsync(response, RequireAck);
        }

        protected void CancelledTerminalMessage(string device_id, string data)
        {
            bool RequireAck = false;

            // The cancel route checks for an ack the same way purchase does, but it reads the
            // request with JsonConvert directly and sends a reply from each branch instead of from
            // one place at the end.
            try
            {
                using (var execution = new ControllerExecution<AckMessage>(data))
                {
                    if (execution.isDataReading)
                    {
                        var ackMessage = execution.bodyData;

                        if (ackMessage != null)
                        {
                            if (ackMessage.type_ack == TypeAck.Delivery)
                            {
                                responseAck.TrySetResult(true);
                            }

                            return;
                        }
                    }
                }

                Log.Information($"Cancel/Refund > {data}");
                var objDTO = JsonConvert.DeserializeObject<PerformVoidDTO>(data);
                var result = ServiceCommand.Cancel(device_id, objDTO);
                // This is set after Cancel returns, so exceptions from parsing or Cancel are
                // answered in the catch without an ack, while later failures keep the request's
                // choice.
                RequireAck = objDTO.RequireAck;

                switch (result)
                {
                    case Result<BaseResponseDTO> r: SendAsync(JsonConvert.SerializeObject(r.GetData()), RequireAck); break;
                    case Result<HTTPValidationError> r: SendAsync(JsonConvert.SerializeObject(r.GetData()), RequireAck); break;
                    case Result<ValidationError> r: SendAsync(JsonConvert.SerializeObject(r.GetData()), RequireAck); break;
                    case Result<ErrorResponse> r: SendAsync(JsonConvert.SerializeObject(r.GetData()), RequireAck); break;
                    default:
                        var errorResponse = new ErrorResponse {
                            success = false,
                            code = TerminalStatuses.ResultCodeIsUnknown.Code(),
                            description = TerminalStatuses.ResultCodeIsUnknown.Description(Language),
                            error = TerminalStatuses.ResultCodeIsUnknown.DescriptionAdditional(Language)
                        };

                        if (result != null) {
                            errorResponse.description += $" => {JsonConvert.SerializeObject(result)}";
                        }

                        SendAsync(JsonConvert.SerializeObject(errorResponse), RequireAck);
                        break;
                }

            } catch (Exception ex)
            {
                Log.Fatal(ex, "Unhandled exception");
                var additional = ex.AdditionalData();

                var errorResponse = new ErrorResponse {
                    success = false,
                    code = additional.ErrorCode,
                    description = additional.ErrorMessage,
                    error = additional.ErrorDescription
                };

                // The error reply uses whatever RequireAck held when the exception was thrown.
                SendAsync(JsonConvert.SerializeObject(errorResponse), RequireAck);
            }
        }

        // LAST RESULT OPERATION    LAST-RESULT
        protected void LastResultTerminalMessage(string device_id, string data)
        {
            // The message text is only logged; the result depends solely on the device_id taken
            // from the URL.
            try
            {
                Log.Information($"Last result > {data}");

                // Each message on this route asks again for the last operation result of the same
                // device.
                var result = ServiceCommand.LastResultOperation(device_id);

                switch (result)
                {
                    case Result<BaseResponseDTO> r: SendAsync(JsonConvert.SerializeObject(r.GetData())); break;
                    case Result<HTTPValidationError> r: SendAsync(JsonConvert.SerializeObject(r.GetData())); break;
                    case Result<ValidationError> r: SendAsync(JsonConvert.SerializeObject(r.GetData())); break;
                    case Result<ErrorResponse> r: SendAsync(JsonConvert.SerializeObject(r.GetData())); break;
                    default:
                        var errorResponse = new ErrorResponse {
                            success = false,
                            code = TerminalStatuses.ResultCodeIsUnknown.Code(),
                            description = TerminalStatuses.ResultCodeIsUnknown.Description(Language),
                            error = TerminalStatuses.ResultCodeIsUnknown.DescriptionAdditional(Language)
                        };

                        if (result != null) {
                            errorResponse.description += $" => {JsonConvert.SerializeObject(result)}";
                        }

                        SendAsync(JsonConvert.SerializeObject(errorResponse));
                        break;
                }

            }
            catch (Exception ex)
            {
                Log.Fatal(ex, "Unhandled exception");
                var additional = ex.AdditionalData();
                
                var errorDTO = new ErrorResponse {
                    success = false,
                    code = additional.ErrorCode,
                    description = additional.ErrorMessage,
                    error = additional.ErrorDescription
                };
                
                SendAsync(JsonConvert.SerializeObject(errorDTO));
            }

        }
    }
}
