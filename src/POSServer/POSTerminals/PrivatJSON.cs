/*
 * Drives a payment terminal that exchanges NUL-terminated JSON commands and replies over TCP or a
 * serial port, with the transport fixed by the device configuration given to the constructor. Each
 * public operation builds a command string and passes it to RunCommand, which sends it and leaves
 * the reply text in the shared ResponseData field and any exception in the shared errorResponse
 * field. The operation then hands ResponseData to Response, which turns it into a BaseResponseDTO,
 * a merchant list or a dictionary. The operation finally maps that object, or the captured error,
 * to its own return type. Because ResponseData and errorResponse are reset and rewritten by every
 * command, calls on one instance must not overlap. Ping works differently: it goes through
 * ConnectManager and leaves both fields alone.
 */
using CommonClasses;
using CommonClasses.Devices.Transport.ConnectProperties.POS;
using POSServer.Interface;
using Newtonsoft.Json;
using RestSharp;
using Serilog;
using Serilog.Events;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using WebSocketSharp;
using WebSocketSharp.Server;
using ErrorEventArgs = WebSocketSharp.ErrorEventArgs;

namespace POSServer.POSTerminals
{
    /// <summary>
    /// One instance serves one terminal. Its fields carry per-command state, so commands on the
    /// same instance must run one after another, never in parallel.
    /// </summary>
    class PrivatJSON : POSInterfaceBase
    {
        public override string LogFileName { get { return "pbjson"; } }
        public bool connected { get; set; } = false;
        private bool breakCurrentCommand { get; set; } = false;
        /// <summary>
        /// Device id copied from the configuration. GetAcquirers uses it as the key into
        /// Program.devices to find client connections to notify.
        /// </summary>
        public string id { get; set; } = string.Empty;
        public string id_process { get; set; } = string.Empty;

        /// <summary>
        /// The full device configuration, kept so that Ping can build its own ConnectManager. It
        /// stays null when the parameterless constructor is used.
        /// </summary>
        private CommonClasses.DeviceDTO deviceDTO = null;

        /// <summary>
        /// Transport settings. RunCommand uses mode to choose between TCP and serial. ip and portIP
        /// serve the TCP path and GetAcquirers, while serialPort and baudrate serve
        /// SendCommandToCOM.
        /// </summary>
        Config config = new Config();
        /// <summary>
        /// Raw reply text of the latest exchange, without its trailing NUL. RunCommand,
        /// SendCommandToCOM and the serial Ping write it, and the public operations read it right
        /// after RunCommand returns true.
        /// </summary>
        private string ResponseData = string.Empty;
        private string PathToLogs = null;
        private bool runPingBeforeCommand = false;
        /// <summary>
        /// Serial read timeout in milliseconds (180 s). It is passed to SendCommandToCOM and to
        /// ConnectManager. The TCP path in RunCommand sets its own timeouts instead of using this
        /// value.
        /// </summary>
        private int _readTimeOut = 180000;
        /// <summary>
        /// Pause in milliseconds before a command is written. The serial path also pauses for this
        /// long after writing. The constructor raises it from 1000 to 3000 for some serial models.
        /// </summary>
        private int waitTimeNextCommand = 1000;
        /// <summary>
        /// Details of the latest captured exception. Its success flag is set to true whenever an
        /// error is stored, and Purchase, Refund and GetTerminalInfo read that flag as "an error
        /// was captured" before copying code and description. RunCommand replaces the instance at
        /// its start, so the flag reflects only the current command.
        /// </summary>
        CommonClasses.ErrorResponse errorResponse = new ErrorResponse();
        private RestClient client = null;
        /// <summary>
        /// Language code handed to the TerminalStatuses description lookups when building failure
        /// messages.
        /// </summary>
        public string Language { get; set; } = "ua";
        /// <summary>
        /// Sets only a TCP host and port. The device configuration stays null and the connection
        /// mode is whatever Config holds by default.
        /// </summary>
        public PrivatJSON(string pathToLogs = null)
        {
            config.ip = "127.0.0.1";
            config.portIP = 2000;
            PathToLogs = pathToLogs;
        }

        /// <summary>
        /// Maps the device's connection properties onto config, and for serial devices picks the
        /// ping and delay behaviour from the model. The switch matches on the runtime type of
        /// properties.
        /// </summary>
        public PrivatJSON(CommonClasses.DeviceDTO deviceConfig, string pathToLogs = null)
        {
            deviceDTO = deviceConfig;
            PathToLogs = pathToLogs;
            id = deviceConfig.id;
            switch (deviceConfig.properties)
            {
                // TCP properties select mode commopentcp, which is the exact string RunCommand
                // compares against to take the TCP path.
                case TCPConnectPropertiesPOS tcp:
                    config.mode = "commopentcp";
                    config.ip = tcp.Host;
                    config.portIP = tcp.Port;
                    break;
                // Serial properties select commopenauto when the port number is 0, and commopen
                // otherwise. Both strings send RunCommand down the serial path. Port and baud rate
                // are copied for SendCommandToCOM.
                case RS232ConnectPropertiesPOS com:
                    config.mode = (com.Port == 0) ? "commopenauto" : "commopen";
                    config.serialPort = com.Port;
                    config.baudrate = com.Baudrate;
                    // Only the four listed models get a PingDevice exchange before every serial
                    // command. When that ping fails, the command is not sent.
                    runPingBeforeCommand = 
                        (deviceConfig.model == DeviceModel.PAX_A80 || 
                        deviceConfig.model == DeviceModel.PAX_A930 || 
                        deviceConfig.model == DeviceModel.Verifone_V520 || 
                        deviceConfig.model == DeviceModel.Ingenico_All);
                    // These models use a 3000 ms gap instead of 1000 ms. SendCommandToCOM waits it
                    // before writing and again before reading, and the serial Ping waits it before
                    // polling for the reply.
                    if (deviceConfig.model == DeviceModel.PAX_A80 ||
                         deviceConfig.model == DeviceModel.Verifone_All ||
                         deviceConfig.model == DeviceModel.Verifone_V520 ||
                         deviceConfig.model == DeviceModel.Verifone_V675)
                    {
                        waitTimeNextCommand = 3000;
                    }
                    break;
                // Any other properties type, and a null value, lands here. Type patterns never
                // match null, so construction fails rather than leaving an instance with an
                // unknown mode.
                default:
                    throw new Exception("Unsupport mode connection");
            }
            Log.Information($"Wait before run next command > {waitTimeNextCommand} ms");
        }

        void CreateClient(string url)
        {
            client = new RestClient(url);
        }

        void SendCommand(string cmd)
        {
            try
            {
                var request = new RestRequest();
                request.AddJsonBody(cmd);
                IRestResponse response = client.Post(request);
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    return;
                }
                else if ((int)response.StatusCode == 0)
                {
                    return;
                }
            }
            catch (Exception ex)
            {
                Log.Fatal(ex, "Unhandled exception");
            }
        }

        /// <summary>
        /// Sends one command and collects its reply into ResponseData. It returns true unless an
        /// exception was caught, in which case errorResponse holds the cause. The TCP path opens a
        /// new connection for each call. It also returns true when the wait times out, or when only
        /// partial data arrived, so an empty or incomplete ResponseData can reach Response.
        /// </summary>
        bool RunCommand(string cmd)
        {
            Log.Information("Run command > " + cmd);
            byte[] buf;
            MemoryStream dataBuffer = new MemoryStream();
            bool result = true;
            // Clear the previous reply and error first. Otherwise a failed command could report an
            // earlier command's text or error code.
            ResponseData = string.Empty;
            errorResponse = new ErrorResponse();
            try
            {
                // The exact string commopentcp is the only TCP mode. Both serial mode strings fall
                // through to the else branch.
                if (config.mode.Equals("commopentcp"))
                {
                    using (TcpClient client = new TcpClient(config.ip.ToString(), (int)config.portIP))
                    {
                        // Socket-level timeouts are 60 s for sending and 180 s for receiving. The
                        // stream-level values set below are a little shorter.
                        client.SendTimeout = 60000;
                        client.ReceiveTimeout = 180000;

                        // Bytes already waiting on the new connection are read and discarded,
                        // first from the socket and then from the stream. This keeps leftovers
                        // from being taken as the start of this command's reply.
                        var socketAvailable = client.Client.Available;
                        if (socketAvailable > 0)
                        {
                            buf = new byte[socketAvailable];
                            client.Client.Receive(buf, 0, socketAvailable, SocketFlags.None);
                        }

                        using (var stream = client.GetStream())
                        {
                            while (stream.DataAvailable)
                            {
                                buf = new byte[102400];
                                stream.Read(buf, 0, buf.Length);
                            }

                            try
                            {
                                stream.ReadTimeout = 175000;
                                stream.WriteTimeout = 55000;
                                bool waitingForReply = true;
                                // The model-dependent gap comes before the write. RunCommand
                                // itself writes nothing else to the terminal.
                                Thread.Sleep(waitTimeNextCommand);
                                // Commands are NUL-terminated on the wire. A command that already
                                // ends in \0, as every builder in this class produces, is sent
                                // unchanged, and any other gets one appended. ASCII encoding turns
                                // characters outside ASCII into question marks.
                                buf = Encoding.ASCII.GetBytes(cmd + (cmd.EndsWith("\0") ? "" : "\0"));
                                Log.Information("Write data > \"" + Encoding.ASCII.GetString(buf) + "\"");
                                stream.Write(buf, 0, buf.Length);

                                buf = new byte[102400];
                                Log.Information("Start read data from TCP/IP");
                                var start = DateTime.Now;
                                // Polls client.Available instead of blocking in Read, so the loop
                                // can apply its own 180 s limit measured from the start of
                                // reading. The loop ends when the last byte received is NUL, or
                                // when the limit has passed and nothing is pending.
                                while (waitingForReply)
                                {
                                    var socketBufferSize = client.Available;
                                    if (socketBufferSize > 0)
                                    {
                                        // Reads no more than is pending and no more than the
                                        // 102400-byte scratch buffer. With 250000 bytes pending,
                                        // one pass takes 102400 and the rest are taken on later
                                        // passes.
                                        var canReadStreamSize = Math.Min(socketBufferSize, buf.Length);
                                        var readBytes = stream.Read(buf, 0, canReadStreamSize);

                                        if (readBytes > 0)
                                        {
                                            dataBuffer.Write(buf, 0, readBytes);

                                            // GetBuffer returns the stream's whole backing array,
                                            // so index Length - 1 is the last byte actually
                                            // written. A NUL there marks the end of the reply even
                                            // when the reply arrived over several reads.
                                            if (dataBuffer.GetBuffer()[dataBuffer.Length - 1] == 0)
                                            {
                                                waitingForReply = false;
                                            }
                                            Log.Information("Data > HEX : " + BitConverter.ToString(buf.Take(readBytes).ToArray()));
                                        }
                                    }
                                    else if (((DateTime.Now - start).TotalSeconds > 180))
                                    {
                                        break;
                                    }                                 
                                }
                            }
                            catch (Exception ex)
                            {
                                Log.Fatal(ex, "Unhandled exception");
                                result = false;
                                var err = ex.AdditionalData();
                                // success = true marks errorResponse as holding a captured error;
                                // it does not mean the command succeeded. The same mapping from
                                // AdditionalData is repeated in every catch block of this class.
                                errorResponse.success = true;
                                errorResponse.code = err.ErrorCode;
                                errorResponse.description = err.ErrorMessage;
                                errorResponse.error = err.ErrorDescription;
                            }

                            // Only bytes actually written are decoded. A final NUL is dropped, so
                            // a 5-byte reply ending in 0 yields 4 bytes of text. The reply is
                            // decoded as UTF-8 even though commands go out as ASCII.
                            if (dataBuffer.Length>0)
                            {
                                try
                                {
                                    buf = dataBuffer.GetBuffer();
                                    var dataLength = (buf[dataBuffer.Length - 1] == 0) ? (dataBuffer.Length - 1) : dataBuffer.Length;
                                    ResponseData = Encoding.UTF8.GetString(buf, 0, (int)dataLength);
                                }
                                catch (Exception ex)
                                {
                                    Log.Fatal(ex, "Unhandled exception");
                                    result = false;
                                    var err = ex.AdditionalData();
                                    errorResponse.success = true;
                                    errorResponse.code = err.ErrorCode;
                                    errorResponse.description = err.ErrorMessage;
                                    errorResponse.error = err.ErrorDescription;
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Serial path. SendCommandToCOM opens and closes the port itself, uses the 180
                    // s read timeout, and sets ResponseData and errorResponse on its own.
                    result = SendCommandToCOM(cmd, _readTimeOut);
                }
            }
            catch (Exception ex)
            {
                result = false;
                Log.Fatal(ex, "Unhandled exception");
                var err = ex.AdditionalData();
                errorResponse.success = true;
                errorResponse.code = err.ErrorCode;
                errorResponse.description = err.ErrorMessage;
                errorResponse.error = err.ErrorDescription;
            }
            return result;
        }

        bool WaitResponseFromCOM(SerialPort client, int timeout)
        {
            bool result = true;
            MemoryStream dataBuffer = new MemoryStream();
            try
            {
                byte[] buffer = new byte[102400];

                bool waitingForReply = true;

                Log.Information("Start read data from COM port");
                while (waitingForReply)
                {
                    int readBytes = client.Read(buffer, 0, buffer.Length);
                    Log.Information("Read " + readBytes + " bytes");
                    if (readBytes > 0)
                    {
                        dataBuffer.Write(buffer, 0, readBytes);

                        if (dataBuffer.GetBuffer()[dataBuffer.Length - 1] == 0)
                        {
                            waitingForReply = false;
                        }
                        Log.Information("Data > HEX : " + BitConverter.ToString(buffer.Take(readBytes).ToArray()));
                     }
                    else
                    {
                        Log.Information("Read data " + Encoding.UTF8.GetString(dataBuffer.GetBuffer(), 0, (int)dataBuffer.Length - 1));
                        waitingForReply = false;
                    }

                    if (!waitingForReply)
                    {
                        foreach (var item in Encoding.UTF8.GetString(dataBuffer.GetBuffer(), 0, (int)dataBuffer.Length - 1).Split('\0'))
                        {
                            try
                            {
                                RootObject root = JsonConvert.DeserializeObject<RootObject>(item);
                                bool isServiceMessage = root.method.Equals("ServiceMessage");
                                var @params = root.@params;
                            }
                            catch (JsonReaderException error)
                            {

                            }
                            catch (Exception error)
                            {

                            }
                        }
                    }
                }

                if (dataBuffer.Length > 0)
                {
                    ResponseData = Encoding.UTF8.GetString(dataBuffer.GetBuffer(), 0, (int)dataBuffer.Length-1);
                }
            }
            catch (Exception ex)
            {
                Log.Fatal(ex, "Unhandled exception");
                result = false;
                var err = ex.AdditionalData();
                errorResponse.success = true;
                errorResponse.code = err.ErrorCode;
                errorResponse.description = err.ErrorMessage;
                errorResponse.error = err.ErrorDescription;
            }
            return result;
        }

        /// <summary>
        /// Performs one complete serial exchange. It opens the configured port at 8 data bits, no
        /// parity and one stop bit, runs the optional ping, writes the NUL-terminated command,
        /// reads until a NUL byte and closes the port. A false result usually means errorResponse
        /// holds the cause. A ping that simply gets no success reply returns false without setting
        /// it, and the callers then use their generic empty-value failure.
        /// </summary>
        bool SendCommandToCOM(string cmd, int readTimeOut = 120000)
        {
            bool result = true;
            ResponseData = string.Empty;
            SerialPort serialPort = null;
            try
            {
                // The port name is built as COM followed by the configured number, so port 3 opens
                // COM3.
                Log.Information("Opening com port COM" + config.serialPort);
                serialPort = new SerialPort("COM" + config.serialPort, (int)config.baudrate, Parity.None, 8, StopBits.One);
                // ReadTimeout bounds each blocking Read below. If the terminal stays silent that
                // long, Read throws TimeoutException and the inner catch records it as the
                // command's error.
                serialPort.ReadTimeout = readTimeOut;
                serialPort.Open();

                // Drop anything received before this command so it is not read back as the reply
                // or as the ping answer.
                serialPort.DiscardInBuffer();

                // For the models chosen in the constructor, a failed PingDevice ends the exchange
                // before the command is written. The port is closed here directly; the outer
                // finally then finds it closed.
                if (runPingBeforeCommand && !Ping(serialPort))
                {
                    Log.Information("Closing COM port");
                    serialPort.Close();
                    return false;
                }

                // Both buffers are cleared again after the ping, so bytes left over from the ping
                // exchange do not mix into this command's reply.
                serialPort.DiscardInBuffer();
                serialPort.DiscardOutBuffer();
                
                MemoryStream dataBuffer = new MemoryStream();
                dataBuffer.SetLength(0);
                try
                {
                    // Same framing as the TCP path: wait the model gap, then write the command
                    // with exactly one trailing NUL.
                    Thread.Sleep(waitTimeNextCommand);
                    bool waitingForReply = true;
                    byte[] cmd_buf = Encoding.ASCII.GetBytes(cmd + (cmd.EndsWith("\0") ? "" : "\0"));
                    Log.Information("Write data > \"" + Encoding.ASCII.GetString(cmd_buf) + "\"");
                    serialPort.Write(cmd_buf, 0, cmd_buf.Length);

                    byte[] buffer = new byte[102400];

                    // A second pause after writing, before the first read.
                    Thread.Sleep(waitTimeNextCommand);
                    Log.Information("Start read data from COM port");
                    // SerialPort.Read blocks until at least one byte arrives or the timeout
                    // expires. The loop therefore ends only when a NUL-terminated reply has been
                    // assembled, or when a timeout exception sends control to the catch.
                    while (waitingForReply)
                    {
                        int readBytes = serialPort.Read(buffer, 0, buffer.Length);
                        Log.Information("Read " + readBytes + " bytes");
                        if (readBytes > 0)
                        {
                            dataBuffer.Write(buffer, 0, readBytes);

                            if (dataBuffer.GetBuffer()[dataBuffer.Length - 1] == 0)
                            {
                                // ResponseData excludes the terminating NUL. Received bytes '{',
                                // '}' and 0 give the text {}. It is set only once the end marker
                                // is seen.
                                ResponseData = Encoding.UTF8.GetString(dataBuffer.GetBuffer(), 0, (int)dataBuffer.Length - 1);
                                waitingForReply = false;
                            }
                            Log.Information("Data > HEX : " + BitConverter.ToString(buffer.Take(readBytes).ToArray()));
                        }
                    }

                    Log.Information("Read data " + Encoding.UTF8.GetString(dataBuffer.GetBuffer(), 0, (int)dataBuffer.Length - 1));

                }
                catch (Exception ex)
                {
                    Log.Fatal(ex, "Unhandled exception");
                    if (dataBuffer.Length > 0)
                    {
                        Log.Information("Data > HEX : " + BitConverter.ToString(dataBuffer.GetBuffer()));
                    }
                    result = false;
                    var err = ex.AdditionalData();
                    errorResponse.success = true;
                    errorResponse.code = err.ErrorCode;
                    errorResponse.description = err.ErrorMessage;
                    errorResponse.error = err.ErrorDescription;
                }
                finally
                {
                    Log.Information("Closing COM port");
                    try
                    {
                        serialPort.Close();
                    }
                    catch (Exception ex)
                    {
                        Log.Fatal(ex, "Unhandled exception");
                        result = false;
                        var err = ex.AdditionalData();
                        errorResponse.success = true;
                        errorResponse.code = err.ErrorCode;
                        errorResponse.description = err.ErrorMessage;
                        errorResponse.error = err.ErrorDescription;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Fatal(ex, "Unhandled exception");
                result = false;

                var err = ex.AdditionalData();
                errorResponse.success = true;
                errorResponse.code = err.ErrorCode;
                errorResponse.description = err.ErrorMessage;
                errorResponse.error = err.ErrorDescription;

            }
            finally
            {
                if (serialPort != null && serialPort.IsOpen)
                {
                    try
                    {
                        Log.Information("Closing COM port");
                        serialPort.Close();
                    }
                    catch (Exception ex)
                    {
                        Log.Fatal(ex, "Unhandled exception");
                        result = false;
                        var err = ex.AdditionalData();
                        errorResponse.success = true;
                        errorResponse.code = err.ErrorCode;
                        errorResponse.description = err.ErrorMessage;
                        errorResponse.error = err.ErrorDescription;
                    }
                }
            }
            // A last check: if the port is still open at this point, that is logged at Fatal
            // level; otherwise a normal closed message is written.
            if (serialPort != null && serialPort.IsOpen)
            {
                Log.Fatal("COM port closing description");
            }
            else
            {
                Log.Information("COM port is close");
            }
            return result;
        }        

        bool WebSocketConnect()
        {
            bool result = false;
            try
            {
                if (webSocket != null && webSocket.ReadyState == WebSocketSharp.WebSocketState.Open)
                {
                    return true;
                }

                webSocket = new WebSocketSharp.WebSocket($"ws://{config.ip}:{config.portIP}/echo");
                webSocket.OnOpen += WebSocket_OnOpen;
                webSocket.OnClose += WebSocket_OnClose;
                webSocket.OnMessage += WebSocket_OnMessage;
                webSocket.OnError += WebSocket_OnError;
                webSocket.Connect();

                result = webSocket.ReadyState == WebSocketSharp.WebSocketState.Open;
            }
            catch (Exception ex)
            {
                Log.Fatal(ex, "Unhandled exception");
                return result;
            }
            return result;
        }

        private void WebSocket_OnOpen(object sender, EventArgs e)
        {

        }

        private void WebSocket_OnClose(object sender, CloseEventArgs e)
        {
            try
            {
                Log.Debug($"{id}: ({e.Code}) {e.Reason}");
            }
            catch (Exception ex)
            {
                Log.Fatal(ex, "Unhandled exception");
            }
        }

        private static object lockSocket = new Object();

        private void WebSocket_OnMessage(object sender, MessageEventArgs e)
        {
            lock (lockSocket)
            {
                try
                {                    
                    string output = e.IsText ? Encoding.UTF8.GetString(e.RawData) : "";

                    if (!string.IsNullOrEmpty(output))
                    {
                        if (output == "<b>BUSY!</b>")
                        {
                            return;
                        }
                        JsonConvert.DeserializeObject(output);
                    }
                }
                catch (Exception ex)
                {
                    Log.Fatal(ex, "Unhandled exception");
                }
            }
        }

        private void WebSocket_OnError(object sender, ErrorEventArgs e)
        {

        }

        /// <summary>
        /// Parses one reply into responseDTO. It returns true when the reply was processed, and
        /// false when responseDTO is a BaseResponseDTO describing a parse or conversion failure.
        /// ServiceMessage replies that carry params become a merchant list, a busy status or a
        /// dictionary, depending on msgType. Every other reply becomes a BaseResponseDTO whose
        /// result is filled from known params keys. Empty or whitespace input throws out of this
        /// method, because the check sits before the try.
        /// </summary>
        private bool Response(string responseData, out object responseDTO)
        {
            Log.Information(string.Format("Start run command \"{0}\"", "Response()"));
            Log.Information("Response data > " + responseData);

            if (string.IsNullOrWhiteSpace(responseData))
            {
                throw CommonClasses.ExceptionExtension.GetServiceCommandException(TerminalStatuses.ValueIsNullOrEmpty, "Отримано пусту відповідь від терміналу.");
            }

            // Start with a BaseResponseDTO so the catch blocks below have something to fill if
            // parsing fails before a more specific type is chosen.
            responseDTO = new CommonClasses.BaseResponseDTO();
            try
            {
                RootObject root = JsonConvert.DeserializeObject<RootObject>(responseData);
                // The reply must have a method field. When it is missing, Equals is called on null
                // and throws, and the general catch turns the reply into a failure.
                bool isServiceMessage = root.method.Equals("ServiceMessage");
                // A reply with neither params nor errorDescription counts as malformed. The status
                // exception thrown here is caught by the general handler at the end of this
                // method, which returns false.
                if (root.@params == null && root.errorDescription == null)
                {
                    Log.Fatal("JSON description data > " + responseData);
                    throw CommonClasses.ExceptionExtension.GetServiceCommandException(TerminalStatuses.JsonFormatError);
                }

                // A params object that exists but is empty is reported as an empty value, again
                // through the general handler.
                if (root.@params != null && root.@params.Count == 0)
                {
                    throw CommonClasses.ExceptionExtension.GetServiceCommandException(TerminalStatuses.ValueIsNullOrEmpty);
                }

                // paramsData falls back to an empty dictionary, so the ContainsKey checks below
                // work when params is absent. Lines that read root.params directly still see null.
                var @paramsData = root.@params ?? new Dictionary<string, string>();

                // success is the inverse of the error flag, and a positive responseCode forces it
                // to false: error=false with responseCode "5" gives success false and code 5. When
                // params is null, the responseCode lookup throws and the catch below takes over.
                try
                {
                    (responseDTO as CommonClasses.BaseResponseDTO).success = !root.error;
                    if (root.@params.ContainsKey("responseCode"))
                    {
                        (responseDTO as CommonClasses.BaseResponseDTO).code = int.Parse(root.@params["responseCode"]);
                    }
                    (responseDTO as CommonClasses.BaseResponseDTO).error = root.errorDescription;
                    if ((responseDTO as CommonClasses.BaseResponseDTO).success && (responseDTO as CommonClasses.BaseResponseDTO).code > 0)
                    {
                        (responseDTO as CommonClasses.BaseResponseDTO).success = false;
                    }
                }
                catch (Exception ex)
                {
                    // The catch fills only error replies, copying errorDescription and, for
                    // non-service replies, responseCode. If error is false, the DTO keeps whatever
                    // was set before the exception.
                    if (root.error)
                    {
                        (responseDTO as CommonClasses.BaseResponseDTO).success = false;
                        (responseDTO as CommonClasses.BaseResponseDTO).error = root.errorDescription;
                        if (!isServiceMessage && @paramsData.ContainsKey("responseCode"))
                        {
                            (responseDTO as CommonClasses.BaseResponseDTO).code = int.Parse(root.@params["responseCode"]);
                        }
                    }
                }

                // An error reply without params keeps the terminal's error text, as a transaction
                // reply does.
                if (isServiceMessage && root.@params != null)
                {
                    // A service reply with params must contain msgType. A missing key throws
                    // KeyNotFoundException, and the general catch turns that into a failure.
                    switch (@paramsData["msgType"])
                    {
                        // Both list replies map every params entry except msgType to a Merchant,
                        // using the key as id and the value as name. For ids listed by
                        // GetReservedMerchants, the fixed name replaces the terminal's text.
                        // Params msgType, "5":"X" and "12":"Y" give two merchants, where 5 takes
                        // the reserved name and 12 keeps Y.
                        case "getMaskList":
                        case "getMerchantList":
                            responseDTO = new List<Merchant>();
                            var reservedMerchants = GetReservedMerchants();
                            foreach (var item in @paramsData)
                            {
                                if (item.Key.Equals("msgType")) continue;
                                var name = item.Value;
                                try
                                {
                                    var merchantName = reservedMerchants.FirstOrDefault(s => s.id == item.Key)?.name;
                                    if (!string.IsNullOrWhiteSpace(merchantName))
                                    {
                                        name = merchantName;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Log.Fatal(ex.Message);
                                }
                                (responseDTO as List<Merchant>).Add(new Merchant()
                                {
                                    id = item.Key,
                                    name = name,
                                });
                            }
                            break;

                        // A busy terminal yields a failed BaseResponseDTO with the DeviceBusy
                        // status, and Response still returns true. The match is case-sensitive, so
                        // a msgType of DeviceBusy goes to the default branch instead, where
                        // Purchase and Refund look for it.
                        case "deviceBusy":

                            responseDTO = new CommonClasses.BaseResponseDTO()
                            {
                                success = false,
                                code = TerminalStatuses.DeviceBusy.Code(),
                                error = TerminalStatuses.DeviceBusy.Description(Language),
                                msg = TerminalStatuses.DeviceBusy.DescriptionAdditional(Language),
                            };
                            break;

                        // Any other message type is returned as a dictionary holding msgType and
                        // the whole raw reply text. Purchase, Refund and GetTerminalInfo treat a
                        // result that is not a BaseResponseDTO as a failure.
                        default:
                            responseDTO = new Dictionary<string, object>() {
                           { "msgType", @paramsData["msgType"] },
                           { "result", responseData } 
                          };
                            break;
                    }                    
                }
                else
                {
                    // Transaction reply: make sure result exists, then copy each known params key
                    // that is present, converting text to numbers where the target field needs it.
                    if ((responseDTO as CommonClasses.BaseResponseDTO).result == null)
                    {
                        (responseDTO as CommonClasses.BaseResponseDTO).result = new CommonClasses.ResponseDTO();
                    }
                    var result = (responseDTO as CommonClasses.BaseResponseDTO).result;
                    // An amount containing a point or comma is in major units and is converted to
                    // minor units: "12,50" becomes 12.50 * 100 = 1250. An amount with no separator
                    // is taken as already in minor units: "1250" stays 1250. Negative or
                    // non-numeric text throws and fails the whole reply.
                    if (@paramsData.ContainsKey("amount") && !string.IsNullOrWhiteSpace(@paramsData["amount"]))
                    {
                        if (@paramsData["amount"].Contains(".") || @paramsData["amount"].Contains(","))
                        {
                            result.amount = (UInt32)(decimal.Parse(@paramsData["amount"].Replace(",", "."),
                                        NumberStyles.AllowDecimalPoint,
                                        CultureInfo.InvariantCulture) * 100);
                        }
                        else
                        {
                            result.amount = UInt32.Parse(@paramsData["amount"]);
                        }
                    }
                    // Empty approval codes and expiry dates are skipped. Card holder, issuer, pan,
                    // receipt, rrn and terminal id are copied even when empty.
                    if (@paramsData.ContainsKey("approvalCode") && !string.IsNullOrWhiteSpace(@paramsData["approvalCode"])) result.auth_code = @paramsData["approvalCode"];

                    if (@paramsData.ContainsKey("cardExpiryDate") && !string.IsNullOrWhiteSpace(@paramsData["cardExpiryDate"])) result.exp_date = @paramsData["cardExpiryDate"];
                    if (@paramsData.ContainsKey("cardHolderName")) result.card_holder = @paramsData["cardHolderName"];
                    // date_time is the date, followed by a space and the time when both are given.
                    // Date D and time T give "D T". A time without a date is dropped.
                    if (@paramsData.ContainsKey("date") && !string.IsNullOrWhiteSpace(@paramsData["date"])) result.date_time = @paramsData["date"];
                    if (@paramsData.ContainsKey("time") && !string.IsNullOrWhiteSpace(result.date_time)) result.date_time = $"{result.date_time} {@paramsData["time"]}";
                    // discount goes to add_amount with the same major-to-minor rule as amount, so
                    // "3.00" gives 300 and "300" gives 300.
                    if (@paramsData.ContainsKey("discount") && !string.IsNullOrWhiteSpace(@paramsData["discount"]))
                    {
                        if (@paramsData["discount"].Contains(".") || @paramsData["discount"].Contains(","))
                        {
                            result.add_amount = (UInt32)(decimal.Parse(@paramsData["discount"].Replace(",", "."),
                                        NumberStyles.AllowDecimalPoint,
                                        CultureInfo.InvariantCulture) * 100);
                        }
                        else
                        {
                            result.add_amount = UInt32.Parse(@paramsData["discount"]);
                        }
                    }
                    // invoiceNumber must be a plain unsigned integer. Any other text throws and
                    // the whole reply becomes a failure through the general catch.
                    if (@paramsData.ContainsKey("invoiceNumber") && !string.IsNullOrWhiteSpace(@paramsData["invoiceNumber"])) result.invoice_num = uint.Parse(@paramsData["invoiceNumber"]);
                    if (@paramsData.ContainsKey("issuerName")) result.issuer_name = @paramsData["issuerName"];
                    if (@paramsData.ContainsKey("pan")) result.pan = @paramsData["pan"];
                    // posEntryMode codes 21, 51 and 71 map to 1, 2 and 3. Any other number that
                    // fits an unsigned 16-bit value is kept as it is, and text that does not parse
                    // gives 0.
                    if (@paramsData.ContainsKey("posEntryMode") && !string.IsNullOrWhiteSpace(@paramsData["posEntryMode"]))
                    {
                        if (UInt16.TryParse(@paramsData["posEntryMode"], out UInt16 entry_mode))
                            switch (entry_mode)
                            {
                                case 21:
                                    result.entry_mode = 1;
                                    break;
                                case 51:
                                    result.entry_mode = 2;
                                    break;
                                case 71:
                                    result.entry_mode = 3;
                                    break;
                                default:
                                    result.entry_mode = entry_mode;
                                    break;
                            }
                        else
                        {
                            result.entry_mode = 0;
                        }
                    }
                    if (@paramsData.ContainsKey("receipt")) result.receipt = @paramsData["receipt"];
                    if (@paramsData.ContainsKey("rrn")) result.rrn = @paramsData["rrn"];
                    if (@paramsData.ContainsKey("terminalId")) result.terminal_id = @paramsData["terminalId"];
                    // txnType must fit a byte (0 to 255). Larger or non-numeric values throw and
                    // fail the whole reply.
                    if (@paramsData.ContainsKey("txnType") && !string.IsNullOrWhiteSpace(@paramsData["txnType"])) result.txn_type = byte.Parse(@paramsData["txnType"]);

                    if (@paramsData.ContainsKey("bankAcquirer")) result.bankAcquirer = @paramsData["bankAcquirer"];
                    if (@paramsData.ContainsKey("paymentSystem")) result.payment_system = @paramsData["paymentSystem"];

                    // The terminal's version text goes to terminal_info, which GetTerminalInfo
                    // returns inside its Ok result.
                    if (@paramsData.ContainsKey("version")) result.terminal_info = @paramsData["version"];
                }                
            }
            catch (JsonReaderException jre)
            {
                Log.Fatal("JSON error data > " + responseData + "\nHEX > " + BitConverter.ToString(Encoding.ASCII.GetBytes(responseData)).Replace("-", " "));
                // responseDTO is replaced only if it is no longer a BaseResponseDTO, so a list or
                // dictionary chosen earlier never reaches the caller alongside a false result.
                if (!(responseDTO is BaseResponseDTO))
                {
                    responseDTO = new BaseResponseDTO();
                }
                (responseDTO as CommonClasses.BaseResponseDTO).success = false;
                (responseDTO as CommonClasses.BaseResponseDTO).code = TerminalStatuses.JsonFormatError.Code();
                (responseDTO as CommonClasses.BaseResponseDTO).error = TerminalStatuses.JsonFormatError.Description(Language);
                (responseDTO as CommonClasses.BaseResponseDTO).msg = TerminalStatuses.JsonFormatError.DescriptionAdditional(Language);

                return false;
            }
            catch (Exception ex)
            {
                Log.Fatal(ex, "Unhandled exception data > " + responseData);
                var err = ex.AdditionalData();
                if (!(responseDTO is BaseResponseDTO))
                {
                    responseDTO = new BaseResponseDTO();
                }
                (responseDTO as CommonClasses.BaseResponseDTO).success = false;
                (responseDTO as CommonClasses.BaseResponseDTO).code = err.ErrorCode;
                (responseDTO as CommonClasses.BaseResponseDTO).error = err.ErrorMessage;
                (responseDTO as CommonClasses.BaseResponseDTO).msg += err.ErrorDescription;

                return false;
            }
            return true;
        }

        private DeviceModel Identify()
        {
            Log.Information(string.Format("Start run command \"{0}\"", "Identify"));

            try
            {
                using (var connectManager = new ConnectManager(deviceDTO, _readTimeOut, false))
                {
                    var response = connectManager.GetResponse(connectManager.ExecuteCommand("{\"method\":\"ServiceMessage\",\"step\":0,\"params\": {\"msgType\": \"Identify\"}}\0"));
                    string result;
                    bool boolResult;
                    if (response.@params.TryGetValue("result", out result) &&
                        bool.TryParse(result, out boolResult))
                    {
                        string vendor, model;
                        if (boolResult &&
                            response.@params.TryGetValue("vendor", out vendor) &&
                            response.@params.TryGetValue("model", out model))
                        {
                            Log.Information("vendor = '" + vendor + "', model='" + model + "'");
                        }
                    }
                    return DeviceModel.PAX_S800;
                }
            }
            catch (ServiceCommandsExceptions ex)
            {
                return DeviceModel.PAX_S800;
            }
            catch (Exception ex)
            {
                return DeviceModel.PAX_S800;
            }
        }

        /// <summary>
        /// Sends a purchase and always returns a BaseResponseDTO unless Response throws on an empty
        /// reply. With amountOfParts above 0 it sends a ServiceGeneric request with srvNum 046 and
        /// the number of parts. Otherwise it sends a plain Purchase with an empty discount and
        /// facepay false.
        /// </summary>
        public override BaseResponseDTO Purchase(PerformPurchaseDTO value)
        {
            Log.Information(string.Format("Start run command \"{0}\"", "Purchase"));
            object responseDTO = null;
            // value.amount is in minor units. Dividing by 100.0 and formatting as F2 with the
            // invariant culture gives "12.50" for 1250, whatever the machine's decimal separator.
            // The merchant id passes through EscapeJson so quotes and backslashes stay inside its
            // string value.
            string cmd = ((value.amountOfParts>0)
                ? $"{{\"method\": \"ServiceGeneric\",\"step\":0,\"params\": {{\"amount\": \"{String.Format(CultureInfo.InvariantCulture, "{0:F2}", value.amount / 100.0)}\", \"param\": \"{value.amountOfParts}\", \"srvNum\": \"046\", \"merchantId\": \"{EscapeJson(value.merchant_id)}\"}}}}\0"
                    : "{" +
                    "\"method\":\"Purchase\"," +
                    "\"step\":0," +
                    "\"params\": {" +
                        "\"amount\": \"" + String.Format(CultureInfo.InvariantCulture, "{0:F2}", value.amount / 100.0) + "\"," +
                        "\"discount\": \"\"," +
                        "\"merchantId\": \"" + EscapeJson(value.merchant_id) + "\"," +
                        "\"facepay\": \"false\"" +
                    "}" +
                "}\0");

            // There are three outcomes: a processed reply, a failure captured in errorResponse, or
            // neither. The last one falls through to the generic empty-value failure below.
            if (RunCommand(cmd))
            {
                if (Response(ResponseData, out responseDTO))
                {
                    // A non-transaction reply becomes a failure. DeviceBusy and
                    // MethodNotImplemented get their own status, and any other msgType keeps the
                    // ValueIsNullOrEmpty code but uses its additional text for both error and msg.
                    // A merchant list is not a dictionary, so it gets the plain ValueIsNullOrEmpty
                    // failure.
                    if (!(responseDTO is CommonClasses.BaseResponseDTO))
                    {
                        var statusCode = TerminalStatuses.ValueIsNullOrEmpty.Code();
                        var description = TerminalStatuses.ValueIsNullOrEmpty.Description(Language);
                        var descriptionAdditional = TerminalStatuses.ValueIsNullOrEmpty.DescriptionAdditional(Language);
                        var resultDict = responseDTO as Dictionary<string, object>;
                        if (resultDict != null)
                        {
                            if (resultDict.ContainsKey("msgType"))
                            {
                                switch (resultDict["msgType"].ToString())
                                {
                                    case "DeviceBusy":
                                        statusCode = TerminalStatuses.DeviceBusy.Code();
                                        description = TerminalStatuses.DeviceBusy.Description(Language);
                                        descriptionAdditional = TerminalStatuses.DeviceBusy.DescriptionAdditional(Language);
                                        break;

                                    case "MethodNotImplemented":
                                        statusCode = TerminalStatuses.MethodIsNotSupported.Code();
                                        description = TerminalStatuses.MethodIsNotSupported.Description(Language);
                                        descriptionAdditional = TerminalStatuses.MethodIsNotSupported.DescriptionAdditional(Language);
                                        Log.Fatal("MethodNotImplemented => " + cmd);
                                        break;

                                    default: description = descriptionAdditional; break;
                                }
                            }
                            responseDTO = new BaseResponseDTO()
                            {
                                success = false,
                                code = statusCode,
                                msg = descriptionAdditional,
                                error = description,
                            };
                        }
                        else
                        {
                            responseDTO = new BaseResponseDTO()
                            {
                                success = false,
                                code = TerminalStatuses.ValueIsNullOrEmpty.Code(),
                                error = TerminalStatuses.ValueIsNullOrEmpty.Description(Language),
                                msg = TerminalStatuses.ValueIsNullOrEmpty.DescriptionAdditional(Language),
                            };
                        }
                    }
                }
            }
            else
            {
                // A captured exception becomes a failure carrying its code. Its description goes
                // into error, and msg is left unset.
                if (errorResponse.success)
                {
                    responseDTO = new BaseResponseDTO()
                    {
                        success = false,
                        code = errorResponse.code,
                        error = errorResponse.description,
                    };
                }
            }
            // Reached when the command failed without a captured exception, such as a failed
            // serial ping, so the method does not return null.
            if (responseDTO == null)
            {
                responseDTO = new BaseResponseDTO()
                {
                    success = false,
                    code = TerminalStatuses.ValueIsNullOrEmpty.Code(),
                    error = TerminalStatuses.ValueIsNullOrEmpty.Description(Language),
                    msg = TerminalStatuses.ValueIsNullOrEmpty.DescriptionAdditional(Language),
                };
            }
            Log.Information("Return: " + JsonConvert.SerializeObject(responseDTO));
            return (responseDTO as CommonClasses.BaseResponseDTO);
        }

        /// <summary>
        /// Picks the command from the inputs. With an rrn it sends Refund with amount, discount,
        /// merchant and rrn. Without one it cancels by invoice number: WithdrawalPartly when amount
        /// is above 0, Withdrawal otherwise. Results are handled exactly as in Purchase.
        /// </summary>
        public override BaseResponseDTO Refund(PerformVoidDTO value)
        {
            Log.Information(string.Format("Start run command \"{0}\"", "Refund"));
            object responseDTO = null;
            // A 12-character invoice number with no rrn is treated as the rrn, so it takes the
            // Refund branch. This writes into the caller's DTO. invoicenum must not be null,
            // because Length is read outside any try.
            if (value.invoicenum.Length == 12 && string.IsNullOrWhiteSpace(value.rrn))
            {
                value.rrn = value.invoicenum;
            }
            // With rrn empty, invoicenum "123" and amount 500, the command is WithdrawalPartly
            // with amount "5.00". With amount 0 it is Withdrawal carrying only the invoice number.
            string cmd = (string.IsNullOrWhiteSpace(value.rrn)) ?
                    (value.amount > 0) ?
                    "{" +
                    "\"method\":\"WithdrawalPartly\"," +
                    "\"step\":0," +
                    "\"params\": {" +
                        "\"amount\": \"" + String.Format(CultureInfo.InvariantCulture, "{0:F2}", value.amount / 100.0) + "\"," +
                        "\"invoiceNumber\": \"" + EscapeJson(value.invoicenum) + "\"" +
                    "}" +
                "}\0"
                : "{" +
                    "\"method\":\"Withdrawal\"," +
                    "\"step\":0," +
                    "\"params\": {" +
                        "\"invoiceNumber\": \"" + EscapeJson(value.invoicenum) + "\"" +
                    "}" +
                "}\0"
                : "{" +
                    "\"method\":\"Refund\"," +
                    "\"step\":0," +
                    "\"params\": {" +
                        "\"amount\": \"" + String.Format(CultureInfo.InvariantCulture, "{0:F2}", value.amount / 100.0) + "\"," +
                        "\"discount\": \"" + String.Format(CultureInfo.InvariantCulture, "{0:F2}", value.discount / 100.0) + "\"," +
                        "\"merchantId\": \"" + EscapeJson(value.merchant_id) + "\"," +
                        "\"rrn\": \"" + EscapeJson(value.rrn) + "\"" +
                    "}" +
                "}\0";

            if (RunCommand(cmd))
            {
                if (Response(ResponseData, out responseDTO))
                {
                    if (!(responseDTO is CommonClasses.BaseResponseDTO))
                    {
                        var statusCode = TerminalStatuses.ValueIsNullOrEmpty.Code();
                        var description = TerminalStatuses.ValueIsNullOrEmpty.Description(Language);
                        var descriptionAdditional = TerminalStatuses.ValueIsNullOrEmpty.DescriptionAdditional(Language);
                        var resultDict = responseDTO as Dictionary<string, object>;
                        if (resultDict != null)
                        {
                            if (resultDict.ContainsKey("msgType"))
                            {
                                switch (resultDict["msgType"].ToString())
                                {
                                    case "DeviceBusy":
                                        statusCode = TerminalStatuses.DeviceBusy.Code();
                                        description = TerminalStatuses.DeviceBusy.Description(Language);
                                        descriptionAdditional = TerminalStatuses.DeviceBusy.DescriptionAdditional(Language);
                                        break;

                                    case "MethodNotImplemented":
                                        statusCode = TerminalStatuses.MethodIsNotSupported.Code();
                                        description = TerminalStatuses.MethodIsNotSupported.Description(Language);
                                        descriptionAdditional = TerminalStatuses.MethodIsNotSupported.DescriptionAdditional(Language);
                                        Log.Fatal("MethodNotImplemented => " + cmd);
                                        break;

                                    default: description = descriptionAdditional; break;
                                }
                            }
                            responseDTO = new BaseResponseDTO()
                            {
                                success = false,
                                code = statusCode,
                                msg = descriptionAdditional,
                                error = description,
                            };
                        }
                        else
                        {
                            responseDTO = new BaseResponseDTO()
                            {
                                success = false,
                                code = TerminalStatuses.ValueIsNullOrEmpty.Code(),
                                error = TerminalStatuses.ValueIsNullOrEmpty.Description(Language),
                                msg = TerminalStatuses.ValueIsNullOrEmpty.DescriptionAdditional(Language),
                            };
                        }
                    }
                }
            }
            else
            {
                if (errorResponse.success)
                {
                    responseDTO = new BaseResponseDTO()
                    {
                        success = false,
                        code = errorResponse.code,
                        error = errorResponse.description,
                    };
                }
            }
            if (responseDTO == null)
            {
                responseDTO = new BaseResponseDTO()
                {
                    success = false,
                    code = TerminalStatuses.ValueIsNullOrEmpty.Code(),
                    error = TerminalStatuses.ValueIsNullOrEmpty.Description(Language),
                    msg = TerminalStatuses.ValueIsNullOrEmpty.DescriptionAdditional(Language),
                };
            }
            Log.Information("Return: " + JsonConvert.SerializeObject(responseDTO));
            return (responseDTO as CommonClasses.BaseResponseDTO);
        }

        /// <summary>
        /// Cancels a transaction. With an rrn it sends Refund. Without one and with amount 0 it
        /// sends Withdrawal by invoice number. With a positive amount it delegates to Refund, where
        /// a 12-character invoice number also becomes the rrn. errorResponse is not consulted, so a
        /// failed command yields the generic ValueIsNullOrEmpty result.
        /// </summary>
        public override BaseResponseDTO Void(PerformVoidDTO value)
        {
            Log.Information(string.Format("Start run command \"{0}\"", "Void"));
            // A cancel by invoice number with an amount is partial: Refund sends it as WithdrawalPartly.
            if (string.IsNullOrWhiteSpace(value.rrn) && value.amount > 0)
                return Refund(value);
            object responseDTO = null;

            // At this point either an rrn is present or the amount is 0, so WithdrawalPartly is
            // never chosen here.
            string cmd = (string.IsNullOrWhiteSpace(value.rrn)) ?
                "{" +
                    "\"method\":\"Withdrawal\"," +
                    "\"step\":0," +
                    "\"params\": {" +
                        "\"invoiceNumber\": \"" + EscapeJson(value.invoicenum) + "\"" +
                    "}" +
                "}\0"
                : "{" +
                    "\"method\":\"Refund\"," +
                    "\"step\":0," +
                    "\"params\": {" +
                        "\"amount\": \"" + String.Format(CultureInfo.InvariantCulture, "{0:F2}", value.amount / 100.0) + "\"," +
                        "\"discount\": \"" + String.Format(CultureInfo.InvariantCulture, "{0:F2}", value.discount / 100.0) + "\"," +
                        "\"merchantId\": \"" + EscapeJson(value.merchant_id) + "\"," +
                        "\"rrn\": \"" + EscapeJson(value.rrn) + "\"" +
                    "}" +
                "}\0";

            if (RunCommand(cmd))
            {
                // The return value is not checked, because on a parse failure responseDTO already
                // holds the failure DTO built by Response.
                Response(ResponseData, out responseDTO);
            }
            if (responseDTO == null)
            {
                responseDTO = new BaseResponseDTO()
                {
                    success = false,
                    code = TerminalStatuses.ValueIsNullOrEmpty.Code(),
                    error = TerminalStatuses.ValueIsNullOrEmpty.Description(Language),
                    msg = TerminalStatuses.ValueIsNullOrEmpty.DescriptionAdditional(Language),
                };
            }
            return (responseDTO as CommonClasses.BaseResponseDTO);
        }

        /// <summary>
        /// Sends PingDevice on a port that is already open and returns true only if the reply
        /// parses to a successful BaseResponseDTO. It polls BytesToRead every 500 ms rather than
        /// blocking, and stops after the port's ReadTimeout. The reply also overwrites
        /// ResponseData.
        /// </summary>
        private bool Ping(SerialPort client)
        {
            bool result = false;
            try
            {
                client.DiscardInBuffer();
                client.DiscardOutBuffer();
                
                try
                {
                    // The ping frame has a NUL both before and after the JSON.
                    var buf = Encoding.ASCII.GetBytes("\0{\"method\":\"PingDevice\",\"step\":0}\0");
                    Log.Information("Start PingDevice");
                    client.Write(buf, 0, buf.Length);

                    buf = new byte[10240];
                    MemoryStream dataBuffer = new MemoryStream();
                    int readBytes = 0;
                    bool waitingForReply = true;
                    Thread.Sleep(waitTimeNextCommand);
                    Log.Information("Start read data from COM port");
                    TimeSpan receiveTimeout = TimeSpan.FromMilliseconds(client.ReadTimeout);
                    var sw = new Stopwatch();
                    sw.Start();
                    // The loop ends at the first reply whose last byte is NUL, or once the elapsed
                    // time exceeds ReadTimeout (180 s when opened by SendCommandToCOM). A reply
                    // that never ends in NUL is not stored.
                    while (waitingForReply && sw.Elapsed <= receiveTimeout)
                    {
                        readBytes = client.BytesToRead;
                        if (readBytes > 0)
                        {
                            readBytes = client.Read(buf, 0, Math.Min(buf.Length, readBytes));
                            Log.Information("Read " + readBytes + " bytes");
                            dataBuffer.Write(buf, 0, readBytes);

                            if (dataBuffer.GetBuffer()[dataBuffer.Length - 1] == 0)
                            {
                                ResponseData = Encoding.UTF8.GetString(dataBuffer.GetBuffer(), 0, (int)dataBuffer.Length - 1);
                                waitingForReply = false;
                            }
                            Log.Information("Read data " + Encoding.UTF8.GetString(dataBuffer.GetBuffer(), 0, (int)dataBuffer.Length - 1));
                        }
                        else
                        {
                            Thread.Sleep(500);
                        }
                    }
                    sw.Stop();
                    object responseDTO;
                    // With no complete reply, ResponseData still holds the empty string set by
                    // SendCommandToCOM. Response then throws and the catch below records the error
                    // and returns false.
                    if (Response(ResponseData, out responseDTO))
                    {
                        if(responseDTO is BaseResponseDTO)
                        {
                            // Only a BaseResponseDTO with success true counts as a live terminal.
                            // A service-message dictionary leaves the result false.
                            result = (responseDTO as BaseResponseDTO).success;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Fatal(ex, "Unhandled exception");
                    result = false;
                    var err = ex.AdditionalData();
                    errorResponse.success = true;
                    errorResponse.code = err.ErrorCode;
                    errorResponse.description = err.ErrorMessage;
                    errorResponse.error = err.ErrorDescription;
                }
            }
            catch (Exception ex)
            {
                Log.Fatal(ex, "Unhandled exception");
                result = false;
                var err = ex.AdditionalData();
                errorResponse.success = true;
                errorResponse.code = err.ErrorCode;
                errorResponse.description = err.ErrorMessage;
                errorResponse.error = err.ErrorDescription;
            }
            return result;
        }

        /// <summary>
        /// Checks the terminal through ConnectManager instead of RunCommand, so ResponseData and
        /// errorResponse are left untouched. A null reply, a reply with error set, or any exception
        /// gives a failed Result carrying a status. Every other case returns Result.Ok.
        /// </summary>
        public override Result Ping()
        {
            Log.Information(string.Format("Start run command \"{0}\"", "Ping"));
            try
            {
                using (var connectManager = new ConnectManager(deviceDTO, _readTimeOut, false))
                {
                    var response = connectManager.GetResponse(connectManager.ExecuteCommand("\0{\"method\":\"PingDevice\",\"step\":0}\0"));
                    if (response == null)
                    {
                        return Result.Fail<CommonClasses.ErrorResponse>(new CommonClasses.ErrorResponse()
                        {
                            success = false,
                            code = TerminalStatuses.ValueIsNullOrEmpty.Code(),
                            description = TerminalStatuses.ValueIsNullOrEmpty.Description(Language),
                            error = TerminalStatuses.ValueIsNullOrEmpty.DescriptionAdditional(Language),
                        });
                    }
                    if (response.error)
                    {
                        return Result.Fail<CommonClasses.ErrorResponse>(new CommonClasses.ErrorResponse()
                        {
                            success = false,
                            code = TerminalStatuses.Error.Code(),
                            description = response.errorDescription,
                            error = TerminalStatuses.Error.DescriptionAdditional(Language),
                        });
                    }
                }
            }
            catch (ServiceCommandsExceptions ex)
            {
                var err = ex.AdditionalData();
                return Result.Fail<CommonClasses.ErrorResponse>(new CommonClasses.ErrorResponse()
                {
                    success = false,
                    code = err.ErrorCode,
                    description = err.ErrorMessage,
                    error = err.ErrorDescription,
                });
            }
            catch (Exception ex)
            {
                var err = ex.AdditionalData();
                return Result.Fail<CommonClasses.ErrorResponse>(new CommonClasses.ErrorResponse()
                {
                    success = false,
                    code = err.ErrorCode,
                    description = err.ErrorMessage,
                    error = err.ErrorDescription,
                });
            }
            return Result.Ok();
        }

        /// <summary>
        /// Requests terminal information and wraps the outcome in a Result. Success gives Ok with
        /// the parsed BaseResponseDTO, whose result.terminal_info holds the version text. Only
        /// DeviceBusy gets its own status among service replies; others keep ValueIsNullOrEmpty. A
        /// reply that Response rejects leaves result null and falls to the generic failure.
        /// </summary>
        public override Result GetTerminalInfo()
        {
            Log.Information(string.Format("Start run command \"{0}\"", "GetTerminalInfo"));
            Result result = null;
            if (RunCommand("{\"method\":\"GetTerminalInfo\",\"step\":0}\0"))
            {
                object responseDTO;
                if (Response(ResponseData, out responseDTO))
                {
                    if (!(responseDTO is CommonClasses.BaseResponseDTO))
                    {
                        var statusCode = TerminalStatuses.ValueIsNullOrEmpty.Code();
                        var description = TerminalStatuses.ValueIsNullOrEmpty.Description(Language);
                        var descriptionAdditional = TerminalStatuses.ValueIsNullOrEmpty.DescriptionAdditional(Language);

                        var resultDict = responseDTO as Dictionary<string, object>;                        

                        if (resultDict != null)
                        {
                            if (resultDict.ContainsKey("msgType"))
                            {
                                switch (resultDict["msgType"].ToString())
                                {
                                    case "DeviceBusy":
                                        statusCode = TerminalStatuses.DeviceBusy.Code();
                                        description = TerminalStatuses.DeviceBusy.Description(Language);
                                        descriptionAdditional = TerminalStatuses.DeviceBusy.DescriptionAdditional(Language);
                                        break;
                                }
                            }

                            result = Result.Fail<CommonClasses.ErrorResponse>(new CommonClasses.ErrorResponse()
                            {
                                success = false,
                                code = statusCode,
                                description = description,
                                error = descriptionAdditional,
                            });
                        }
                        else
                        {
                            result = Result.Fail<CommonClasses.ErrorResponse>(new CommonClasses.ErrorResponse()
                            {
                                success = false,
                                code = TerminalStatuses.ValueIsNullOrEmpty.Code(),
                                description = TerminalStatuses.ValueIsNullOrEmpty.Description(Language),
                                error = TerminalStatuses.ValueIsNullOrEmpty.DescriptionAdditional(Language),
                            });
                        }
                    }
                    else
                    {
                        result = Result.Ok(responseDTO as CommonClasses.BaseResponseDTO);
                    }
                }
            }
            else
            {
                // Unlike Purchase, this copies errorResponse.error as well, so the failure keeps
                // the exception description too.
                if (errorResponse.success)
                {
                    result = Result.Fail<CommonClasses.ErrorResponse>(new CommonClasses.ErrorResponse()
                    {
                        success = false,
                        code = errorResponse.code,
                        description = errorResponse.description,
                        error = errorResponse.error
                    });
                }
            }
            if (result == null)
            {
                result = Result.Fail<CommonClasses.ErrorResponse>(new CommonClasses.ErrorResponse()
                {
                    success = false,
                    code = TerminalStatuses.ValueIsNullOrEmpty.Code(),
                    description = TerminalStatuses.ValueIsNullOrEmpty.Description(Language),
                    error = TerminalStatuses.ValueIsNullOrEmpty.DescriptionAdditional(Language),
                });
            }
            return result;
        }
        /// <summary>
        /// Fetches the merchant list over a direct TCP connection and returns it as a map from
        /// numeric merchant id to name. Any exception is logged and gives the empty dictionary. A
        /// processed reply that is not a merchant list gives null.
        /// </summary>
        public override Dictionary<int, string> GetAcquirers()
        {
            Log.Information(string.Format("Start run command \"{0}\"", "GetAcquirers"));
            Dictionary<int, string> result = new Dictionary<int, string>();
            try
            {
                // The host and port come straight from config whatever config.mode is, so this
                // request does not go through RunCommand or the serial path.
                var buf = Encoding.ASCII.GetBytes("{\"method\":\"ServiceMessage\",\"step\":0,\"params\": {\"msgType\": \"getMerchantList\"}}\0");
                TcpClient client = new TcpClient(config.ip.ToString(), (int)config.portIP);
                NetworkStream stream = client.GetStream();
                // Pending bytes from earlier traffic are read off and discarded before the request
                // is written.
                while (stream.DataAvailable)
                {
                    var staleData = new byte[102400];
                    stream.Read(staleData, 0, staleData.Length);
                }

                stream.Write(buf, 0, buf.Length);
                // If Program.devices has an entry for this device id, each of its open connections
                // is sent the text Wait before this method blocks on the terminal.
                if (Program.devices.ContainsKey(id))
                {
                    ArraySegment<byte> message = new ArraySegment<byte>(Encoding.UTF8.GetBytes("Wait"));
                    foreach (var connection in Program.devices[id].GetConnections())
                    {
                        // SendAsync is not awaited, so these sends proceed while this thread waits
                        // on the terminal's reply.
                        connection.SendAsync(message, WebSocketMessageType.Text, true, System.Threading.CancellationToken.None);
                    }
                }
                buf = new byte[10240];
                // A single Read of up to 10240 bytes is taken as the whole reply. Whatever bytes
                // it returned are decoded and parsed as they are, with no search for a terminating
                // NUL.
                var readBytes = stream.Read(buf, 0, buf.Length);
                object responseDTO;
                if (Response(Encoding.UTF8.GetString(buf, 0, readBytes), out responseDTO))
                {
                    // Merchant ids must parse as integers. A non-numeric id throws, and the catch
                    // leaves the empty dictionary.
                    result = (responseDTO as List<Merchant>)?.ToDictionary(m => int.Parse(m.id), m => m.name);
                }
                stream.Close();
                client.Close();
            }
            catch (Exception ex)
            {
                Log.Fatal(ex, "Unhandled exception");
            }
            return result;
        }
        /// <summary>
        /// Fixed display names for the reserved merchant ids 3, 4, 5, 6 and 7. Response uses them
        /// in place of the names the terminal sends for those ids.
        /// </summary>
        private List<Merchant> GetReservedMerchants()
        {
            return new List<Merchant>() {
                new Merchant(){ name="Сервіс повернення",id="5"},
                new Merchant(){ name="Сервіс оплата частинами (ОЧ)",id="6"},
                new Merchant(){ name="Сервіс оплата частинами в періоді",id="3"},
                new Merchant(){ name="Сервіс миттєва розстрочка Pay by installment",id="4"},
                new Merchant(){ name="Сервіс миттєва розстрочка акція",id="7"}
            };
        }
        private List<ReservedMerchantData> GetReservedMerchantsData()
        {
            return new List<ReservedMerchantData>()
            {
                new ReservedMerchantData(){ serviceId="054",serviceName="ServiceRefund",Description="Сервіс повернення", merchantId="5"},

                new ReservedMerchantData(){ serviceId="046",serviceName="ServicePbP",    Description="Сервіс оплата частинами (ОЧ)", merchantId="6"},
                new ReservedMerchantData(){ serviceId="062",serviceName="ServiceRefPbP", Description="Сервіс оплата частинами повернення", merchantId="6"},
                new ReservedMerchantData(){ serviceId="047",serviceName="ServicePartlyRefPbP", Description="Сервіс оплата частинами часткове повернення", merchantId="6"},

                new ReservedMerchantData(){ serviceId="044",serviceName="ServicePbPperiod",Description="Сервіс оплата частинами в періоді", merchantId="3"},
                new ReservedMerchantData(){ serviceId="045",serviceName="ServiceRefPbPperiod",Description="Сервіс оплата частинами в періоді повернення", merchantId="3"},
                new ReservedMerchantData(){ serviceId="061",serviceName="ServicePartlyRefPbPperiod",Description="Сервіс оплата частинами в періоді часткове повернення", merchantId="3"},

                new ReservedMerchantData(){ serviceId="046",serviceName="ServiceInstantPbl",Description="Сервіс миттєва розстрочка Pay by installment", merchantId="4"},
                new ReservedMerchantData(){ serviceId="062",serviceName="ServiceRefPbl",Description="Сервіс миттєва розстрочка Pay by installment повернення", merchantId="4"},
                new ReservedMerchantData(){ serviceId="047",serviceName="ServicePartlyRefPbl",Description="Сервіс миттєва розстрочка Pay by installment часткове повернення", merchantId="4"},

                new ReservedMerchantData(){ serviceId="046",serviceName="ServicePblAct",Description="Сервіс миттєва розстрочка акція", merchantId="7"},
                new ReservedMerchantData(){ serviceId="062",serviceName="ServiceRefPblAct",Description="Сервіс миттєва розстрочка акція повернення", merchantId="7"},
                new ReservedMerchantData(){ serviceId="047",serviceName="ServicePartlyRefPblAct",Description="Сервіс миттєва розстрочка акція часткове повернення", merchantId="7"},
            };
        }

        /// <summary>
        /// Requests the merchant list with msgType getMaskList over the configured transport and
        /// returns it as an array. A rejected reply gives an empty array. So does any thrown
        /// exception, including the cast failing on a non-list reply and Response throwing on an
        /// empty reply, because both are caught here and logged.
        /// </summary>
        public override Merchants GetMerchants()
        {
            Log.Information(string.Format("Start run command \"{0}\"", "GetMerchants"));
            List<Merchant> result = new List<Merchant>();
            try
            {
                object responseDTO;
                if (RunCommand("{\"method\":\"ServiceMessage\",\"step\":0,\"params\": {\"msgType\": \"getMaskList\"}}\0") && Response(ResponseData, out responseDTO))
                {
                    result = (List<Merchant>)responseDTO;
                }
            }
            catch (Exception ex)
            {
                Log.Fatal(ex, "Unhandled exception");
            }
            return new CommonClasses.Merchants() { merchants = result.ToArray() };
        }

        /// <summary>
        /// Sends Audit for one merchant and returns the parsed reply, or the generic
        /// ValueIsNullOrEmpty failure when the command fails. An empty or whitespace merchant_id is
        /// sent as "0". errorResponse is not consulted.
        /// </summary>
        public override BaseResponseDTO GetBatchTotals(string merchant_id = "")
        {
            Log.Information(string.Format("Start run command \"{0}\"", "GetBatchTotals(" + merchant_id + ")"));
            object responseDTO = null;
            string cmd = "{" +
                    "\"method\":\"Audit\"," +
                    "\"step\":0," +
                    "\"params\": {" +
                        "\"merchantId\": \"" + (string.IsNullOrWhiteSpace(merchant_id) ? "0" : EscapeJson(merchant_id)) + "\"" +
                    "}"
            + "}\0";
            
            if (RunCommand(cmd))
            {
                Response(ResponseData, out responseDTO);
            }
            
            if (responseDTO == null)
            {
                responseDTO = new BaseResponseDTO()
                {
                    success = false,
                    code = TerminalStatuses.ValueIsNullOrEmpty.Code(),
                    error = TerminalStatuses.ValueIsNullOrEmpty.Description(Language),
                    msg = TerminalStatuses.ValueIsNullOrEmpty.DescriptionAdditional(Language),
                };
            }
            return (responseDTO as CommonClasses.BaseResponseDTO);
        }

        /// <summary>
        /// Sends the same Audit request as GetBatchTotals; only the log line differs.
        /// </summary>
        public override BaseResponseDTO PrintBatchTotals(string merchant_id = "")
        {
            Log.Information(string.Format("Start run command \"{0}\"", "PrintBatchTotals(" + merchant_id + ")"));
            return GetBatchTotals(merchant_id);
        }

        /// <summary>
        /// Follows the same pattern and merchant-id rule as GetBatchTotals, using the
        /// PrintBatchJournal method.
        /// </summary>
        public override BaseResponseDTO PrintBatchJournal(string merchant_id = "")
        {
            Log.Information(string.Format("Start run command \"{0}\"", "PrintBatchJournal(" + merchant_id + ")"));
            object responseDTO = null;
            string cmd = "{" +
                    "\"method\":\"PrintBatchJournal\"," +
                    "\"step\":0," +
                    "\"params\": {" +
                        "\"merchantId\": \"" + (string.IsNullOrWhiteSpace(merchant_id) ? "0" : EscapeJson(merchant_id)) + "\"" +
                    "}"
            + "}\0";

            if (RunCommand(cmd))
            {
                Response(ResponseData, out responseDTO);
            }
            
            if (responseDTO == null)
            {
                responseDTO = new BaseResponseDTO()
                {
                    success = false,
                    code = TerminalStatuses.ValueIsNullOrEmpty.Code(),
                    error = TerminalStatuses.ValueIsNullOrEmpty.Description(Language),
                    msg = TerminalStatuses.ValueIsNullOrEmpty.DescriptionAdditional(Language),
                };
            }
            return (responseDTO as CommonClasses.BaseResponseDTO);
        }

        /// <summary>
        /// Settlement is sent as the Verify method, with the same "0" default for an empty merchant
        /// id and the same fallback result.
        /// </summary>
        public override BaseResponseDTO Settlement(string merchant_id = "")
        {
            Log.Information(string.Format("Start run command \"{0}\"", "Settlement(" + merchant_id + ")"));
            object responseDTO = null;
            string cmd = "{" +
                    "\"method\":\"Verify\"," +
                    "\"step\":0," +
                    "\"params\": {" +
                        "\"merchantId\": \"" + (string.IsNullOrWhiteSpace(merchant_id) ? "0" : EscapeJson(merchant_id)) + "\"" +
                    "}"
            + "}\0";

            if (RunCommand(cmd))
            {
                Response(ResponseData, out responseDTO);
            }
            
            if (responseDTO == null)
            {
                responseDTO = new BaseResponseDTO()
                {
                    success = false,
                    code = TerminalStatuses.ValueIsNullOrEmpty.Code(),
                    error = TerminalStatuses.ValueIsNullOrEmpty.Description(Language),
                    msg = TerminalStatuses.ValueIsNullOrEmpty.DescriptionAdditional(Language),
                };
            }
            return (responseDTO as CommonClasses.BaseResponseDTO);
        }

        /// <summary>
        /// Sends VerifyCopy with the same merchant-id default and fallback result as the other
        /// report commands.
        /// </summary>
        public override BaseResponseDTO PrintLastSettleCopy(string merchant_id = "")
        {
            Log.Information(string.Format("Start run command \"{0}\"", "PrintLastSettleCopy(" + merchant_id + ")"));
            object responseDTO = null;
            string cmd = "{" +
                    "\"method\":\"VerifyCopy\"," +
                    "\"step\":0," +
                    "\"params\": {" +
                        "\"merchantId\": \"" + (string.IsNullOrWhiteSpace(merchant_id) ? "0" : EscapeJson(merchant_id)) + "\"" +
                    "}"
            + "}\0";

            if (RunCommand(cmd))
            {
                Response(ResponseData, out responseDTO);
            }

            if (responseDTO == null)
            {
                responseDTO = new BaseResponseDTO()
                {
                    success = false,
                    code = TerminalStatuses.ValueIsNullOrEmpty.Code(),
                    error = TerminalStatuses.ValueIsNullOrEmpty.Description(Language),
                    msg = TerminalStatuses.ValueIsNullOrEmpty.DescriptionAdditional(Language),
                };
            }
            return (responseDTO as CommonClasses.BaseResponseDTO);
        }

        /// <summary>
        /// Parses a reply obtained by some other path and wraps it in a Result. Success gives Ok
        /// with the DTO. A rejected reply gives Fail carrying the failure DTO's code, error, msg
        /// and result. An empty reply makes Response throw, which becomes a Fail holding only the
        /// exception message.
        /// </summary>
        public Result VerificationResponse(string responseData)
        {
            Result result;
            try
            {
                object responseDTO;
                if (Response(responseData, out responseDTO))
                {
                    result = Result.Ok<CommonClasses.BaseResponseDTO>(responseDTO as CommonClasses.BaseResponseDTO);
                }
                else
                {
                    result = Result.Fail<CommonClasses.ErrorResponse>(new CommonClasses.ErrorResponse()
                    {
                        success = false,
                        code = (responseDTO as CommonClasses.BaseResponseDTO).code,
                        description = (responseDTO as CommonClasses.BaseResponseDTO).error,
                        error = (responseDTO as CommonClasses.BaseResponseDTO).msg,
                        result = (responseDTO as CommonClasses.BaseResponseDTO).result,
                    });
                }
            }
            catch (Exception ex)
            {
                result = Result.Fail<CommonClasses.ErrorResponse>(new CommonClasses.ErrorResponse()
                {
                    error = ex.Message
                });
            }
            return result;
        }

        /// <summary>
        /// Returns a failure result on every call. It sets breakCurrentCommand only when connected
        /// is true.
        /// </summary>
        public override Result BreakCurrentCommand()
        {
            Log.Information(string.Format("Start run command \"{0}\"", "BreakCurrentCommand"));
            if (connected)
            {
                breakCurrentCommand = true;
            }
            return Result.Fail("This is command not support");
        }

        /// <summary>
        /// Backslashes are doubled before quotes are escaped, so the backslash added for a quote is
        /// not doubled again: a"b\c becomes a\"b\\c. A null value is returned as null, which the
        /// string concatenations in the builders write as empty text.
        /// </summary>
        private static string EscapeJson(string value)
        {
            return value == null ? null : value.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        private WebSocketSharp.WebSocket webSocket;
    }
}
