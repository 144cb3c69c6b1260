/*
 * Drives a card payment terminal over a serial or TCP transport. Each packet is a two-byte
 * big-endian length, then a type byte, then FS-separated tag=value fields in Windows-1251.
 * RunCommand connects and runs the handshake: DC4 goes out, and ACK plus an STX packet carrying a
 * session number come back. It then sends an STX command echoing that number, waits for ACK and,
 * for operations that expect it, parses a second STX packet into tags mapped onto a response. The
 * Processing_ methods share readBuffer, responseData, SessionNumber and lastResponseType, so a
 * read must be parsed before the next one overwrites it.
 */
using System;
using System.Net.Sockets;
using CommonClasses;
using CommonClasses.Devices.Transport;
using CommonClasses.Devices.Transport.ConnectProperties;
using CommonClasses.Devices.Transport.ConnectProperties.POS;
using CommonClasses.Logger;
using CommonClasses.SQL.Models;
using Newtonsoft.Json;
using POSServer.Interface;
using Serilog;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace POSServer.POSTerminals.KKM
{
    /// <summary>
    /// Holds one transport and the state of the exchange in progress, so an instance runs one
    /// command at a time; Dispose ends the connection through Disconnect.
    /// </summary>
    internal class CommandBlock : IDisposable
    {
        #region ====> Routine <====      
        /// <summary>
        /// Either wraps the TcpClient given to the second constructor or is rebuilt from
        /// _properties by every Connect that actually opens a link.
        /// </summary>
        private DeviceTransport _device;
        private DeviceDTO _deviceDTO;
        private ConnectPropertiesBase _properties;
        /// <summary>
        /// When true, Connect closes and reopens the transport even if it is already open, so each
        /// RunCommand starts on a fresh link.
        /// </summary>
        private readonly bool _needReconnect;
        private readonly ILogger logger;

        /// <summary>
        /// Set from the result of Open and refreshed from the transport's own IsConnected after
        /// each Disconnect; Connect and Disconnect both branch on it.
        /// </summary>
        private bool _IsConnected;

        byte[] writeBuffer;
        /// <summary>
        /// Body of the last packet read, without its length prefix; index 0 is the packet type.
        /// Every read replaces it, so the parse methods must run before the next read.
        /// </summary>
        byte[] readBuffer;
        /// <summary>
        /// Reset to None at the start of each read and set to the first body byte only when that
        /// byte is a defined TypeData; RunCommand uses it to tell EOT from a timeout.
        /// </summary>
        TypeData lastResponseType;

        OperationType typeCmd;
        /// <summary>
        /// Open at the start of RunCommand, ExecuteOperation once the handshake packet is accepted,
        /// and Close after RunCommand finishes, whatever the outcome.
        /// </summary>
        SessionCommand sessionCommand;
        /// <summary>
        /// Language key passed to the status Description calls that fill error responses.
        /// </summary>
        private string lang = "ua";
        /// <summary>
        /// Default wait in milliseconds (5 s) for the handshake reply, for the ACK after a command,
        /// and for Processing_Wait_Init_Response when it is given 0.
        /// </summary>
        private int timeout = 5 * 1000;

        /// <summary>
        /// Replaced as a whole by each Processing_ParseResult and cleared by
        /// Processing_Wait_Init_Response, so it only ever holds the tags of one packet.
        /// </summary>
        private Dictionary<TAG, string> responseData = new Dictionary<TAG, string>();
        /// <summary>
        /// Filled through Param; the indexer assignment means a repeated tag keeps its last value.
        /// </summary>
        private readonly Dictionary<TAG, string> parameters = new Dictionary<TAG, string>();        
        /// <summary>
        /// Session number taken from the terminal's handshake packet; it is echoed in the command
        /// packet and must match the SessionNo tag of the final response.
        /// </summary>
        private string SessionNumber = string.Empty;
        /// <summary>
        /// Set only when the handshake reports an operation code that allows forced cancellation;
        /// Processing_ForcedCancel_Init puts it in the SessionNo_Orig tag.
        /// </summary>
        private string SessionNumberCancel = string.Empty;

        /// <summary>
        /// Both constants go into every command packet, as the KKM_VER and ККМ_INFO tags.
        /// </summary>
        private const string KKM_Version = "2.0.1";
        private const string KKM_Info = "AlroRia 2024";
        #endregion

        #region ====> Utility <====
        /// <summary>
        /// Success statuse
        /// </summary>
        /// <param name="status"></param>
        /// <returns></returns>
        private bool IsSuccessfulStatus(TerminalStatuses status)
        {
            // Four statuses count as approved, including the three offline approvals; every other
            // status, ResultCodeIsUnknown included, makes RunCommand return a failed result.
            switch (status)
            {
                case TerminalStatuses.ApprovedOfflineByCard:
                case TerminalStatuses.ApprovedOfflineByCardVoiceReferral:
                case TerminalStatuses.ApprovedOfflineNoConnection:
                case TerminalStatuses.Success:
                    return true;
                default:
                    return false;
            }
        }
        #endregion

        #region ====> Constructor <====
        /// <summary>
        /// No transport exists until Connect runs. A null deviceDTO leaves _properties null, and
        /// then neither case of Connect's switch matches.
        /// </summary>
        public CommandBlock(DeviceDTO deviceDTO, bool needReconnect = false, ILogger parentLogger = null)
        {
            _deviceDTO = deviceDTO;
            _properties = deviceDTO?.properties;            
            _needReconnect = needReconnect;
            logger = parentLogger;
        }

        /// <summary>
        /// Wraps an already open TcpClient and marks the instance connected, so Connect returns at
        /// once unless needReconnect asks it to close this client and build a new transport from
        /// _properties.
        /// </summary>
        public CommandBlock(DeviceDTO deviceDTO, TcpClient client, bool needReconnect = false, ILogger parentLogger = null)
        {
            _deviceDTO = deviceDTO;
            _properties = deviceDTO?.properties;
            _needReconnect = needReconnect;
            logger = parentLogger;
            _device = new DeviceTransport(client, true, logger);
            _IsConnected = true;
        }
        #endregion

        #region ====> IDisposable[Interface] <====
        public void Dispose()
        {
            // Disconnect logs close errors instead of throwing them, so disposing never raises
            // from the transport.
            Disconnect();
        }
        #endregion

        #region ====> SERIAL_PORT_EVENT <====
        // Обробник події зміни стану контакту
        private void SerialPort_PinChanged(object sender, SerialPinChangedEventArgs e)
        {
            /*Receiving:
            * 1# 
            * Data Set Ready (DSR) 
            * 2# Clear to Send (CTS)
            * 3# Carrier Detect (CD)
            * */
            GetPinState(e.EventType); 
        }

        /// <summary>
        /// CD, CTS and DSR changes read the matching holding flag through the transport's named
        /// parameters. If the parameter is missing or not a bool, the result is false. Break and
        /// Ring are only logged and also give false.
        /// </summary>
        private bool GetPinState(SerialPinChange serialPinChange)
        {
            bool state = false;

            switch (serialPinChange)
            {
                case SerialPinChange.Break:
                    CommonClasses.Logger.Console.Log("Сигнал переривання (Break)!", LogType.Info);
                    break;
                case SerialPinChange.CDChanged:
                    CommonClasses.Logger.Console.Log("Зміна стану Data Carrier Detect (CD).", LogType.Info);
                    object carrierDetectHolding;
                    if (_device.GetParameter("CDHolding", out carrierDetectHolding) && carrierDetectHolding is bool)
                    {
                        state = (bool)carrierDetectHolding;
                    }
                    break;
                case SerialPinChange.CtsChanged:
                    CommonClasses.Logger.Console.Log("Зміна стану Clear to Send (CTS).", LogType.Info);
                    object clearToSendHolding;
                    if (_device.GetParameter("CtsHolding", out clearToSendHolding) && clearToSendHolding is bool)
                    {
                        state = (bool)clearToSendHolding;
                    }
                    break;
                case SerialPinChange.DsrChanged:
                    CommonClasses.Logger.Console.Log("Зміна стану Data Set Ready (DSR).", LogType.Info);
                    object dataSetReadyHolding;
                    if (_device.GetParameter("DsrHolding", out dataSetReadyHolding) && dataSetReadyHolding is bool)
                    {
                        state = (bool)dataSetReadyHolding;
                    }
                    break;
                case SerialPinChange.Ring:
                    CommonClasses.Logger.Console.Log("Індикатор дзвінка (Ring) активовано.", LogType.Info);
                    break;
            }

            return state;
        }


        /// <summary>
        /// Only logs which serial error happened; the transport stays open and a pending read keeps
        /// polling.
        /// </summary>
        private void SerialPort_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            switch (e.EventType)
            {
                case SerialError.RXOver:
                    CommonClasses.Logger.Console.Log("Переповнення буфера отриманих даних!", LogType.Info);
                    break;
                case SerialError.Overrun:
                    CommonClasses.Logger.Console.Log("Переповнення приймача!", LogType.Info);
                    break;
                case SerialError.RXParity:
                    CommonClasses.Logger.Console.Log("Помилка парності!", LogType.Info);
                    break;
                case SerialError.Frame:
                    CommonClasses.Logger.Console.Log("Помилка кадру!", LogType.Info);
                    break;
                default:
                    CommonClasses.Logger.Console.Log("Невідома помилка!", LogType.Info);
                    break;
            }
        }
        #endregion

        #region ====> Connection <====
        /// <summary>
        /// A call either reuses the open link or closes it and builds a new transport. Settings are
        /// applied, then the transport opens and both buffers are discarded. The order matters:
        /// settings and handlers must be in place before Open, and the discard must follow it.
        /// </summary>
        private bool Connect()
        {
            if (_IsConnected && !_needReconnect)
                return true;

            if (_IsConnected)
                Disconnect();

            _device = new DeviceTransport(_properties, logger);

            var parameters = new Dictionary<string, object>();
            switch (_properties)
            {
                // Serial links get a 2-minute read timeout, 8 data bits, no parity, one stop bit,
                // and DTR and RTS raised.
                case RS232ConnectPropertiesPOS POS_COM:
                    parameters.Add("ReadTimeout", 2 * 60 * 1000);
                    parameters.Add("Parity", Parity.None);
                    parameters.Add("DataBits", 8);
                    parameters.Add("StopBits", StopBits.One);
                    parameters.Add("DtrEnable", true);
                    parameters.Add("RtsEnable", true);

                    // The current event delegate is read, extended and written back. If the
                    // transport returns a null or differently typed delegate, the `as` gives null
                    // and null plus the handler is just the handler, so the handler is still
                    // attached.
                    if (_device.GetParameter("PinChanged", out var PinChanged)) 
                    {
                        var _PinChanged = PinChanged as SerialPinChangedEventHandler;
                        _PinChanged += SerialPort_PinChanged;
                        _device.SetParameter("PinChanged", _PinChanged);
                    }

                    if (_device.GetParameter("ErrorReceived", out var ErrorReceived)) {
                        var _ErrorReceived = ErrorReceived as SerialErrorReceivedEventHandler;
                        _ErrorReceived += SerialPort_ErrorReceived;
                        _device.SetParameter("ErrorReceived", _ErrorReceived);
                    }

                    break;
                // TCP links need no extra settings; only the common Open and buffer discard
                // follow.
                case TCPConnectPropertiesPOS POS_TCP:
                {
                    break;
                }
            }

            parameters.ToList().ForEach(param => _device.SetParameter(param.Key, param.Value));

            _IsConnected = _device.Open();
            // Dropping stale bytes here means the first packet the handshake reads is a reply to
            // this session and not leftover data.
            _device.DiscardInBuffer();
            _device.DiscardOutBuffer();
            
            return _IsConnected;
        }

        /// <summary>
        /// Closes only if the instance thinks it is connected. A close error is logged at Fatal
        /// level and swallowed. The flag is then taken from the transport itself, and becomes false
        /// when there is no transport.
        /// </summary>
        private void Disconnect()
        {
            try
            {
                if (_IsConnected)
                    _device?.Close();
            }
            catch (Exception ex)
            {
                logger?.Fatal(ex.Message ?? "");
            }
            _IsConnected = _device?.IsConnected ?? false;
        }
        #endregion

        #region ====> Operation <====
        /// <summary>
        /// Returns the instance so calls chain; the stored pairs feed RunCommand's "Command &gt;"
        /// log line.
        /// </summary>
        public CommandBlock Param(TAG tag, string value)
        {
            this.parameters[tag] = value;
            return this;
        }

        /// <summary>
        /// Decodes the two length bytes as big-endian on a little-endian host: bytes 01 2C are
        /// reversed in place to 2C 01, which BitConverter reads as 0x012C = 300.
        /// </summary>
        private int GetLength(byte[] lengthBytes)
        {
            Array.Reverse(lengthBytes, 0, 2);
            ushort dataLength = BitConverter.ToUInt16(lengthBytes, 0);
            logger?.Debug(string.Format("Packet size = {0}", dataLength));
            return dataLength;
        }

        /// <summary>
        /// Reverse of GetLength: 300 becomes the little-endian 2C 01, then is reversed to 01 2C.
        /// The ushort cast keeps only the low 16 bits, so a frame body can carry at most 65535
        /// bytes.
        /// </summary>
        private byte[] GetLengthBytes(int length)
        {
            byte[] lengthBytes = BitConverter.GetBytes((ushort)length);
            Array.Reverse(lengthBytes, 0, 2);
            logger?.Debug("Packet size = HEX > " + BitConverter.ToString(lengthBytes, 0, lengthBytes.Length).Replace("-", ""));
            return lengthBytes;
        }

        /// <summary>
        /// Frames a body as [length high][length low][body]; a one-byte control packet becomes 00
        /// 01 followed by its type byte.
        /// </summary>
        private byte[] PreparedBuffer(byte[] data)
        {
            List<byte> formattedData = new List<byte>();            
            formattedData.AddRange(GetLengthBytes(data.Length));
            formattedData.AddRange(data);
            return formattedData.ToArray();
        }

        private byte[] PreparedBuffer(string str) 
        { 
            // Text bodies use code page 1251, the same encoding the tag values are written and
            // parsed in.
            return PreparedBuffer(Encoding.GetEncoding(1251).GetBytes(str)); 
        }

        /// <summary>
        /// Handshake: send DC4, then wait up to timeout for a reply. EOT or an unknown byte fails.
        /// ACK must be followed by an STX packet, which is acknowledged and then parsed for the
        /// session number. Any false result sends EOT so the terminal closes its side.
        /// </summary>
        private bool Processing_StartSession()
        {
            logger?.Information("Start Processing_StartSession()");

            bool success = false;

            if (!SendControlPacket(TypeData.DC4))
                return success;
            //Wait Response
            if (Processing_ReadPacket(operationTimeOut: timeout))
            {
                if (readBuffer.Length == 0) 
                    return success;
                if (Enum.IsDefined(typeof(TypeData), readBuffer[0]))
                {
                    switch ((TypeData)readBuffer[0])
                    {
                        case TypeData.EOT:
                            logger?.Information("Received EOT packet");
                            break;
                        case TypeData.ACK:
                            logger?.Information("Received ACK packet");
                            // Passing true makes Processing_ReadPacket send an ACK as soon as a
                            // non-empty packet arrives, before the code checks here that it is
                            // STX.
                            success = Processing_ReadPacket(true, timeout) && (readBuffer.Length > 0 ? readBuffer[0] == (byte)TypeData.STX : false);
                            break;
                        default:
                            logger?.Fatal(string.Format("Received unknown packet > '{0}'", readBuffer[0]));
                            break;
                    }
                }
                else 
                    logger?.Information(string.Format("Received unknown byte '{0}'", readBuffer[0]));
            }

            if (success)
            {
                logger?.Information("Received STX packet");
                // A rejected handshake packet makes Processing_ParseInitResult throw, which leaves
                // this method before the EOT step; only a false return reaches it.
                success = Processing_ParseInitResult();
            }

            if (!success)
            {
                // The result of sending EOT is not used; the method fails either way.
                Processing_Send_EOT();
            }

            return success;
        }

        /// <summary>
        /// Reads one framed packet in two phases. The first gathers the 2 length bytes; the second
        /// gathers that many body bytes. Each pass polls the transport's pending-byte count and
        /// reads no more than the phase still needs. The body is returned without its prefix.
        /// Cancellation during a read gives null; cancellation while polling returns whatever body
        /// bytes were gathered, possibly none.
        /// </summary>
        private async Task<byte[]> ReadPacketAsync(CancellationToken token)
        {
            logger?.Information("Start ReadPacketAsync()");

            MemoryStream stream = new MemoryStream();
            stream.SetLength(0);
            lastResponseType = TypeData.None;

            int? result = 0;
            try
            {
                bool waitData = true;
                bool IsReadSizeData = true;
                // packetSize starts at 2 so the first phase collects exactly the length header; it
                // is then replaced by the decoded body length.
                int packetSize = 2;
                int currentSize = 0;
                int inBufferBytesCount = _device.InBufferBytesCount;
                byte[] buffer = new byte[packetSize];

                while (waitData && !token.IsCancellationRequested)
                {
                    // Nothing is read when the count is zero; the loop simply polls again until
                    // bytes arrive or the token is cancelled.
                    if (inBufferBytesCount > 0)
                    {
                        // picked part of the packet
                        currentSize = Math.Min(packetSize - (int)stream.Length, inBufferBytesCount);
                        // Capping the read at packetSize minus the bytes held keeps bytes of a
                        // following packet in the transport. For example, with 3 body bytes
                        // expected, 1 held and 5 pending, only 2 are read.
                        if (currentSize > 0)
                        {
                            result = await _device.ReadAsync(buffer, 0, currentSize, token);

                            // A null from the transport aborts the packet; callers treat null as
                            // no response.
                            if (!result.HasValue)
                                return null;

                            // write data to buffer
                            stream.Write(buffer, 0, (int)result);

                            // buffer full size data
                            if (IsReadSizeData)
                            {
                                if (stream.Length >= packetSize)
                                {
                                    // GetLength reverses the copy made by ToArray, so the stream
                                    // is untouched until it is cleared for the body phase.
                                    packetSize = GetLength(stream.ToArray());
                                    stream.SetLength(0);
                                    buffer = new byte[packetSize];

                                    IsReadSizeData = false;
                                }
                            }
                            else
                                waitData = stream.Length < packetSize;
                        }
                    }

                    inBufferBytesCount = _device.InBufferBytesCount;
                }
                    
                buffer = stream.ToArray();

                // An undefined first byte leaves lastResponseType at None, which callers treat as
                // neither ACK, STX nor EOT.
                if (buffer != null && buffer.Length > 0)
                    if (Enum.IsDefined(typeof(TypeData), buffer[0]))
                        lastResponseType = (TypeData)buffer[0];

                logger?.Debug("Packet type = " + lastResponseType.ToString());

                if (buffer.Length > 1)
                    logger?.Debug("Packet data = HEX > " + BitConverter.ToString(buffer, 1, buffer.Length - 1).Replace("-", ""));

                return buffer;
            }
            catch (OperationCanceledException ex)
            {
                logger?.Fatal("Operation canceled > " + ex.Message);
            }
            return null;
        }

        private async Task<int?> WritePacketAsync(MemoryStream stream, CancellationToken token)
        {
            // Sends the stream's current contents as one packet body.
            return await WritePacketAsync(stream.ToArray(), token);
        }

        /// <summary>
        /// Frames the body and writes it. An empty body is not written and returns 0. Cancellation
        /// returns null, and callers treat only null as a failed write; other exceptions propagate.
        /// </summary>
        private async Task<int?> WritePacketAsync(byte[] buffer, CancellationToken token)
        {
            logger?.Information("Start WritePacketAsync()");
            logger?.Information("Packet data = HEX > " + BitConverter.ToString(buffer));

            int? result = 0;

            if (buffer.Length == 0)
                return result;

            try
            {
                buffer = PreparedBuffer(buffer);

                result = await _device.WriteAsync(buffer, 0, buffer.Length, token);
            }
            catch (OperationCanceledException ex)
            {
                logger?.Fatal("Operation canceled > " + ex.Message);
                result = null;
            }

            return result;
        }

        /// <summary>
        /// Returns true for an ACK packet, false for any other packet type, and null when no packet
        /// arrived or the read was cancelled; the packet is left in readBuffer.
        /// </summary>
        private async Task<bool?> ReceiveAckAsync(CancellationToken token)
        {
            logger?.Information("Start ReceiveAckAsync()");

            try
            {
                readBuffer = await ReadPacketAsync(token);

                if (readBuffer == null)
                    return null;

                if (readBuffer.Length == 0)
                    return null;

                return readBuffer[0] == (byte)TypeData.ACK;
            }
            catch (OperationCanceledException ex)
            {
                logger?.Fatal("Operation canceled > " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Sends a one-byte packet holding only the type code, with a 150 ms limit. It blocks on
        /// .Result, so faults other than cancellation arrive wrapped in an AggregateException. Only
        /// a null write result returns false.
        /// </summary>
        private bool SendControlPacket(TypeData typeData)
        {
            logger?.Information("Start SendControlPacket(" + typeData.ToString() + ")");

            using (CancellationTokenSource tokenSource = new CancellationTokenSource(150))
            {
                if (WritePacketAsync(new byte[] { (byte)typeData }, tokenSource.Token).Result == null)
                    return false;
            }
            return true;
        }

        private bool SendConfirmPacket()
        {
            // ACK here is a framed one-byte packet, the same shape as the other control packets.
            return SendControlPacket(TypeData.ACK);
        }

        /// <summary>
        /// Blocks on ReadPacketAsync under operationTimeOut. An empty or missing packet gives
        /// false. The optional ACK goes out only after a non-empty packet. Every exception, the
        /// AggregateException from .Result included, is rethrown as ServiceCommandsExceptions.
        /// </summary>
        private bool Processing_ReadPacket(bool sendFlagSuccessfulDelivery = false, int operationTimeOut = 0)
        {
            logger?.Information("Start Processing_ReadPacket()");

            using (CancellationTokenSource tokenSource = new CancellationTokenSource(operationTimeOut))
            {
                try
                {
                    readBuffer = ReadPacketAsync(tokenSource.Token).Result;

                    if (readBuffer == null)
                        return false;

                    if (readBuffer.Length == 0)
                        return false;

                    if (sendFlagSuccessfulDelivery)
                        SendConfirmPacket();

                    return true;
                }
                catch (Exception ex) { throw new ServiceCommandsExceptions(ex); }
            }
        }

        /// <summary>
        /// Writes under operationTimeOut and can then wait for a reply with the same limit. The
        /// reply is only required to be non-empty, not to be an ACK; the caller must inspect
        /// readBuffer for that.
        /// </summary>
        private bool Processing_WritePacket(byte[] buffer, bool waitFlagSuccessfulDelivery = false, int operationTimeOut = 0)
        {
            logger?.Information("Start Processing_WritePacket()");

            int? result;

            // Disposed in the finally block, so the timer is released even when the write throws.
            CancellationTokenSource tokenSource = new CancellationTokenSource(operationTimeOut);

            try
            {
                result = WritePacketAsync(buffer, tokenSource.Token).Result;

                if (result == null)
                    return false;
            }
            catch (Exception ex)
            {
                throw new ServiceCommandsExceptions(ex);
            }
            finally
            {
                tokenSource?.Dispose();
            }

            if (waitFlagSuccessfulDelivery)
                return Processing_ReadPacket(operationTimeOut: operationTimeOut);

            return true;
        }

        /// <summary>
        /// Clears responseData first so tags from an earlier packet cannot survive a failed wait.
        /// It returns true only for an STX packet; after a false return, lastResponseType tells an
        /// EOT (user cancel) apart from a timeout or another type.
        /// </summary>
        private bool Processing_Wait_Init_Response(out byte[] buffer, int waitResponse = 0)
        {
            logger?.Information("Start Processing_Wait_Init_Response()");

            responseData.Clear();
            try
            {
                // A waitResponse of 0 falls back to the 5 s default; RunCommand passes 120 s.
                using (CancellationTokenSource tokenSource = new CancellationTokenSource(waitResponse == 0 ? timeout : waitResponse))
                {
                    buffer = ReadPacketAsync(tokenSource.Token).Result;

                    if (buffer == null)
                        return false;

                    if (buffer.Length == 0)
                        return false;
                }
            }
            catch (Exception ex) { throw new ServiceCommandsExceptions(ex); }

            return lastResponseType == TypeData.STX;
        }

        /// <summary>
        /// Uses the transport's synchronous WriteData with no cancellation limit, unlike
        /// SendControlPacket, and returns its bool directly.
        /// </summary>
        private bool Processing_Send_ACK()
        {
            logger?.Information("Start Processing_Send_ACK()");

            MemoryStream stream = new MemoryStream();
            stream.AddTypeDataToBuffer(TypeData.ACK);

            return _device.WriteData(PreparedBuffer(stream.ToArray()));
        }

        /// <summary>
        /// Same framing as Processing_Send_ACK; it is the step that ends a failed handshake.
        /// </summary>
        private bool Processing_Send_EOT()
        {
            logger?.Information("Start Processing_Send_EOT()");

            MemoryStream stream = new MemoryStream();
            stream.AddTypeDataToBuffer(TypeData.EOT);

            return _device.WriteData(PreparedBuffer(stream.ToArray()));
        }

        /// <summary>
        /// Accepts the handshake packet only if it has a non-blank SessionNo and an OPER tag equal
        /// to "?". When SessionNo is absent entirely it returns false without throwing. On success
        /// it moves sessionCommand to ExecuteOperation.
        /// </summary>
        private bool Processing_ParseInitResult()
        {
            logger?.Information("Start Processing_ParseInitResult()");

            bool success = false;

            SessionNumber = string.Empty;

            try
            {
                if (Processing_ParseResult())
                {
                    // TryGetValue writes straight into SessionNumber, so a missing tag leaves it
                    // null, not empty, before the exception is thrown.
                    if (!(responseData.TryGetValue(TAG.SessionNo, out SessionNumber) && !string.IsNullOrWhiteSpace(SessionNumber)))
                        throw TerminalStatuses.FormatError.GetServiceCommandException("Session number is empty.");

                    if (!responseData.TryGetValue(TAG.OPER, out string code))
                        throw TerminalStatuses.ArgumentError.GetServiceCommandException("Invalid tag '03'.");

                    // Any other operation code is rejected. If it parses as an OperationType that
                    // allows forced cancellation, the session number is first kept in
                    // SessionNumberCancel.
                    if (!code.Equals("?"))
                    {
                        if (Enum.TryParse(code, out OperationType operation) && operation.IsPossibleForcedCancellation())
                            SessionNumberCancel = SessionNumber;

                        throw TerminalStatuses.ArgumentError.GetServiceCommandException("Invalid tag data '03'='" + code + "'.");
                    }

                    success = true;
                    sessionCommand = SessionCommand.ExecuteOperation;
                }
            }
            catch (Exception ex) { throw new ServiceCommandsExceptions(ex); }
            return success;
        }

        /// <summary>
        /// Skips the type byte, parses the rest into responseData, and accepts the packet only if
        /// it contains a SessionNo tag; parse errors come back as ServiceCommandsExceptions.
        /// </summary>
        private bool Processing_ParseResult()
        {
            logger?.Information("Start Processing_ParseResult()");

            bool success = false;
            try
            {
                responseData = ResultToDictionary(readBuffer.Skip(1).ToArray());
                logger?.Debug("Processing_Wait_Init_Response responseData > " + JsonConvert.SerializeObject(responseData));
                success = responseData.ContainsKey(TAG.SessionNo);
            }
            catch (Exception ex) { throw new ServiceCommandsExceptions(ex); }
            return success;
        }

        /// <summary>
        /// Lays out the type byte for typeCmd, SessionNo, FS, OPER with the last-operation-cancel
        /// symbol, FS, and SessionNo_Orig holding SessionNumberCancel.
        /// </summary>
        private bool Processing_ForcedCancel_Init()
        {
            logger?.Information("Start Processing_ForcedCancel_Init()");

            bool success = false;

            MemoryStream stream = new MemoryStream();

            stream.AddTypeDataToBuffer(typeCmd.GetTypeData());
            stream.AddTagToBuffer(TAG.SessionNo, SessionNumber, 1251);
            stream.AddTypeDataToBuffer(TypeData.FS);
            stream.AddTagToBuffer(TAG.OPER, OperationType.LastOperationCancel.GetSymbol().ToString(), 1251);
            stream.AddTypeDataToBuffer(TypeData.FS);
            stream.AddTagToBuffer(TAG.SessionNo_Orig, SessionNumberCancel, 1251);

            return success;
        }
        #endregion

        /// <summary>
        /// Runs one terminal operation from connect to parsed reply. Every exception is caught and
        /// turned into a failed Result, so the caller always gets a Result and sessionCommand
        /// always ends at Close.
        /// </summary>
        public Result RunCommand(OperationType cmd, Parameters @params = null)
        {           
            Result result = Result.Fail(string.Empty);

            List<string> parameters = new List<string>();
            foreach (var keyValuePair in this.parameters)
            {
                parameters.Add($"{keyValuePair.Key}{(byte)0x3D}{keyValuePair.Value}");
            }

            logger?.Information(BitConverter.ToString(Encoding.GetEncoding(1251).GetBytes(TAG.OPER.GetOperation())));
            logger?.Information(BitConverter.ToString(Encoding.GetEncoding(1251).GetBytes("=")));
            logger?.Information(BitConverter.ToString(Encoding.GetEncoding(1251).GetBytes(cmd.GetSymbol().ToString())));

            StringBuilder stringBuilder = new StringBuilder(
                $"{(byte)TypeData.STX}" +
                $"{TAG.OPER.GetOperation()}" +
                $"{(byte)0x3D}" +
                $"{cmd.GetSymbol()}");
            
            stringBuilder
                .Append(TypeData.FS)
                .Append(String.Join(TypeData.FS.ToString(), parameters));

            logger?.Information("Command > " + stringBuilder);

            byte[] commandBytes = Encoding.UTF8.GetBytes(stringBuilder.ToString());
            byte[] commandLengthBytes = BitConverter.GetBytes((ushort)commandBytes.Length);
            Array.Reverse(commandLengthBytes, 0, 2);

            List<byte> writeBuffer = new List<byte>();
            writeBuffer.AddRange(commandLengthBytes);
            writeBuffer.AddRange(commandBytes);

            // Open marks the start of the exchange; Processing_ParseInitResult advances it to
            // ExecuteOperation.
            sessionCommand = SessionCommand.Open;
            try
            {
                if (Connect())
                {
                    // Clearing the stream before the handshake keeps earlier data from being taken
                    // as the DC4 reply.
                    _device.ClearStream();

                    // The handshake must yield a session number before any command can be sent,
                    // since the command packet carries it.
                    if (!Processing_StartSession())
                        throw TerminalStatuses.DataPacketError.GetServiceCommandException("Error create session data.");

                    // Command packet layout: STX, SessionNo, FS, OPER with the command symbol, FS,
                    // KKM_VER, FS, ККМ_INFO, FS. Then come the caller's raw Params bytes, appended
                    // unchanged, so they must already be in tag=value form separated by FS.
                    MemoryStream stream = new MemoryStream();
                    stream.SetLength(0);                    
                    stream.AddTypeDataToBuffer(TypeData.STX);
                    
                    logger?.Debug($"'{TAG.SessionNo.GetCode()}'='{SessionNumber}'");
                    stream.AddTagToBuffer(TAG.SessionNo, SessionNumber, 1251);
                    stream.AddTypeDataToBuffer(TypeData.FS);

                    logger?.Debug($"'{TAG.OPER.GetCode()}'='{cmd.GetSymbol().ToString()}'");
                    stream.AddTagToBuffer(TAG.OPER, cmd.GetSymbol().ToString(), 1251);
                    stream.AddTypeDataToBuffer(TypeData.FS);
                    
                    logger?.Debug($"'{TAG.KKM_VER.GetCode()}'='{KKM_Version}'");
                    stream.AddTagToBuffer(TAG.KKM_VER, KKM_Version, 1251);
                    stream.AddTypeDataToBuffer(TypeData.FS);

                    logger?.Debug($"'{TAG.ККМ_INFO.GetCode()}'='{KKM_Info}'");
                    stream.AddTagToBuffer(TAG.ККМ_INFO, KKM_Info, 1251);
                    stream.AddTypeDataToBuffer(TypeData.FS);

                    if (@params != null)
                    {
                        stream.Write(@params.Params, 0, @params.Params.Length);
                    }

                    _device.WriteData(PreparedBuffer(stream.ToArray()));

                    // The ACK wait starts only after this 500 ms pause, so the total wait for ACK
                    // is about 0.5 s plus timeout.
                    Thread.Sleep(500);

                    // Processing_ReadPacket returns a plain bool, so the nullable always has a
                    // value; a true result guarantees readBuffer is non-empty before index 0 is
                    // read.
                    bool? ack = Processing_ReadPacket(operationTimeOut: timeout);

                    if (!ack.HasValue || !ack.Value || readBuffer[0] != (byte)TypeData.ACK)
                        throw TerminalStatuses.ValueIsNullOrEmpty.GetServiceCommandException($"Error waiting for ACK code.");

                    // Operations that do not expect a second packet end here with a bare success
                    // and no response data.
                    if (cmd.IsWaitSecondPacket())
                    {
                        // Waits up to 120 s for the STX result packet. A terminal EOT is reported
                        // as a user cancel; any other failure is reported as a timeout.
                        if (!Processing_Wait_Init_Response(out readBuffer, waitResponse: 120 * 1000))
                        {
                            if (lastResponseType == TypeData.EOT)
                                throw TerminalStatuses.TransactionCanceledByUser.GetServiceCommandException();

                            throw TerminalStatuses.TimedOut.GetServiceCommandException();
                        }

                        if (!Processing_ParseResult())
                            throw TerminalStatuses.DataPacketError.GetServiceCommandException("Packet data = HEX > " + BitConverter.ToString(readBuffer));

                        // The result must belong to this session; a different SessionNo is treated
                        // as a bad packet and reported with a hex dump of the packet.
                        if (responseData[TAG.SessionNo].Equals(SessionNumber))
                        {
                            ResponseDTO responseDTO = new ResponseDTO();
                            string tid_list = string.Empty;
                            string terminal_ids = string.Empty;
                            string RCODE = string.Empty;
                            string rrn = string.Empty;
                            string rrn_2 = string.Empty;                            
                            foreach (var keyValuePair in responseData)
                            {
                                string trimmed = keyValuePair.Value.TrimEnd();
                                // CopyValue first tries to place the tag on a ResponseDTO field;
                                // only tags it does not take reach the switch below.
                                if (!keyValuePair.Key.CopyValue(responseDTO, trimmed))
                                {
                                    switch (keyValuePair.Key)
                                    {
                                        // RCODE is kept aside to pick the final status after the
                                        // loop, not copied onto the response.
                                        case TAG.RCODE:
                                            RCODE = trimmed;
                                            break;
                                        case TAG.RRN:
                                            rrn = trimmed;
                                            break;
                                        case TAG.RRN_2:
                                            rrn_2 = trimmed;
                                            break;
                                        case TAG.Currency:
                                            responseDTO.currency_code = trimmed;
                                            break;
                                        // A serial number goes in front of the list and other
                                        // entries go after it. With tid_list "T1", serial "123"
                                        // gives "S/n 123, T1", and a PMS serial "9" then gives
                                        // "S/n 123, T1, PMS S/n 9".
                                        case TAG.TERM_SERIAL_NO:
                                            tid_list = string.IsNullOrWhiteSpace(tid_list)
                                                ? "S/n " + trimmed
                                                : "S/n " + trimmed + ", " + tid_list;
                                            break;
                                        case TAG.PMS_SERIAL_NO:
                                            tid_list = string.IsNullOrWhiteSpace(tid_list)
                                                ? "PMS S/n " + trimmed
                                                : tid_list + ", " + "PMS S/n " + trimmed;
                                            break;
                                        case TAG.KKM_TermName:
                                            tid_list = string.IsNullOrWhiteSpace(tid_list)
                                                ? trimmed
                                                : tid_list + ", " + trimmed;
                                            break;
                                        // Kept apart from tid_list and added to terminal_info as a
                                        // TerminalIDs='…' suffix.
                                        case TAG.TID_LIST:
                                            terminal_ids = trimmed;                                                    
                                            break;                                                
                                        case TAG.USED_CARD:
                                            // Y maps to chip, F to credential on file and N to
                                            // chip without signature, compared without case. Any
                                            // other value is kept under its tag code in
                                            // AdditionalProperties.
                                            if (string.Compare(trimmed, "Y", StringComparison.OrdinalIgnoreCase) == 0)
                                                responseDTO.entry_mode = (int)EntryMode2.chip;
                                            else if (string.Compare(trimmed, "F", StringComparison.OrdinalIgnoreCase) == 0)
                                                responseDTO.entry_mode = (int)EntryMode2.credential_on_file;
                                            else if (string.Compare(trimmed, "N", StringComparison.OrdinalIgnoreCase) == 0)
                                                responseDTO.entry_mode = (int)EntryMode2.chip_no_sig;
                                            else
                                                responseDTO.AdditionalProperties.Add(keyValuePair.Key.GetCode(), trimmed);
                                            break;

                                        case TAG.SIG_CHECK:
                                            // Only Y, in either case, asks for a signature; a
                                            // blank or any other value sets it to false.
                                            if (string.Compare(trimmed, "Y", StringComparison.OrdinalIgnoreCase) == 0)
                                                responseDTO.signature_required = true; // Підтвердження по підпису потрібно
                                            else
                                                responseDTO.signature_required = false;
                                            break;

                                        case TAG.TERM_TOTALS:
                                            {
                                                // Expects the form D/count/amount/C/count/amount:
                                                // "D/3/1500/C/1/200" gives debit 3 for 1500 and
                                                // credit 1 for 200. Another shape is only logged. A
                                                // non-numeric count makes uint.Parse throw, which
                                                // becomes a failed result.
                                                var values = trimmed.Split('/');
                                                if (values.Length == 6 && values[0] == "D" && values[3] == "C")
                                                {
                                                    responseDTO.totals_debit_num = uint.Parse(values[1]);
                                                    responseDTO.totals_debit_amt = uint.Parse(values[2]);
                                                    responseDTO.totals_credit_num = uint.Parse(values[4]);
                                                    responseDTO.totals_credit_amt = uint.Parse(values[5]);
                                                }
                                                else
                                                    logger?.Fatal("Invalid format > " + trimmed);
                                            }
                                            break;
                                        default:
                                            // Every tag neither CopyValue nor this switch handles
                                            // ends up in AdditionalProperties under its tag code.
                                            responseDTO.AdditionalProperties.Add(keyValuePair.Key.GetCode(), trimmed);
                                            break;
                                    }
                                }

                                // Runs on every pass, and each pass resets terminal_info to
                                // tid_list before adding the suffix once, so the suffix never
                                // piles up. With tid_list "T1" and IDs "A,B" the result is "T1,
                                // TerminalIDs='A,B'".
                                if (!string.IsNullOrWhiteSpace(tid_list) || !string.IsNullOrWhiteSpace(terminal_ids))
                                {
                                    responseDTO.terminal_info = tid_list;
                                }

                                if (!string.IsNullOrWhiteSpace(terminal_ids))
                                {
                                    responseDTO.terminal_info = responseDTO.terminal_info + ", TerminalIDs='" + terminal_ids + "'";
                                }
                            }
                            
                            // A blank RRN falls back to the RRN_2 value.
                            responseDTO.rrn = string.IsNullOrWhiteSpace(rrn) ? rrn_2 : rrn;
                            // The mask is left-padded with '*' to 16 characters: "1234" becomes
                            // "************1234", a missing mask becomes 16 stars, and longer
                            // masks stay as they are.
                            responseDTO.card_mask = (responseDTO.card_mask ?? string.Empty).PadLeft(16, '*');

                            // Maps the terminal's result code to a TerminalStatuses value;
                            // IsSuccessfulStatus then chooses between Ok and Fail.
                            var errorStatus = ErrorCode_TASCombank.GetTerminalStatus(RCODE);
                            if (IsSuccessfulStatus(errorStatus))
                            {
                                result = Result.Ok(new BaseResponseDTO() {success = true, result = responseDTO});
                            }
                            else
                            {
                                // A declined result still carries the parsed ResponseDTO. For an
                                // unknown code, the raw RCODE is added to the description so it
                                // can still be looked up.
                                result = Result.Fail(new ErrorResponse()
                                {
                                    success = false,
                                    code = errorStatus.Code(),
                                    description = errorStatus == TerminalStatuses.ResultCodeIsUnknown
                                        ? errorStatus.Description(lang) + " => " + RCODE
                                        : errorStatus.Description(lang),
                                    error = errorStatus.DescriptionAdditional(lang),
                                    result = responseDTO,
                                });
                            }
                        }
                        else
                            throw TerminalStatuses.DataPacketError.GetServiceCommandException("Packet data = HEX > " + BitConverter.ToString(readBuffer));
                    }
                    else
                        result = Result.Ok(new BaseResponseDTO() { success = true });
                    return result;               
                }
                else
                {
                    // Reached when Connect fails; the command name is added to the error
                    // description.
                    logger?.Information($"Can't send a request \"{cmd}\" to POS.");
                    result = Result.Fail(new ErrorResponse()
                    {
                        success = false,
                        code = TerminalStatuses.CommandExecutionError.Code(),
                        description = $"{TerminalStatuses.CommandExecutionError.Description(lang)} => {cmd}",
                        error = TerminalStatuses.CommandExecutionError.DescriptionAdditional(lang),
                    });
                }
            }
            catch (ServiceCommandsExceptions ex)
            {
                // Protocol errors raised through GetServiceCommandException carry their own code,
                // message and description, which go straight into the error response.
                logger?.Fatal($"({ex.ErrorCode}): {ex.ErrorDescription} => {ex.ErrorMessage}");
                result = Result.Fail(new ErrorResponse()
                {
                    success = false,
                    code = ex.ErrorCode,
                    description = ex.ErrorMessage,
                    error = ex.ErrorDescription,
                });
            }
            catch (Exception ex)
            {
                // Any other exception, such as a transport fault or a parse error, is converted
                // through AdditionalData into the same error shape.
                var err = ex.AdditionalData();
                logger?.Fatal($"({err.ErrorCode}): {err.ErrorDescription} => {err.ErrorMessage}");
                result = Result.Fail(new ErrorResponse()
                {
                    success = false,
                    code = err.ErrorCode,
                    description = err.ErrorMessage,
                    error = err.ErrorDescription,
                });
            }
            sessionCommand = SessionCommand.Close;
            
            return result;
        }

        /// <summary>
        /// Parses a packet body of name[:size]=value fields separated by FS. BINDATA and PRNDATA
        /// take exactly size bytes as hex; Receipt takes exactly size bytes as 1251 text; any other
        /// tag runs to the next FS or the end. Unknown names are logged and dropped, and a repeated
        /// tag keeps its last value.
        /// </summary>
        public Dictionary<TAG, string> ResultToDictionary(byte[] data)
        {
            var result = new Dictionary<TAG, string>();

            int dataLength = data.Length;

            int offset = 0;
            int offsetEqual = 0;
            int offsetBeforeFS = 0;

            int tagSize = 0;
            string tagName = string.Empty;
            string stringValue = string.Empty;

            while (offset < dataLength)
            {
                // 61 is the ASCII code of '='. When no further '=' exists, parsing stops and any
                // trailing bytes are ignored.
                offsetEqual = Array.IndexOf(data, (byte)61, offset, dataLength - offset);

                if (offsetEqual < 0)
                    break;

                var tags = Encoding.ASCII.GetString(data, offset, offsetEqual - offset).Split(':');

                tagName = tags[0];
                // A size is only honoured for the fixed-length tags; a non-numeric size makes
                // int.Parse throw.
                tagSize = tags.Length > 1 ? int.Parse(tags[1]) : 0;

                offset = offsetEqual + 1;

                switch (tagName.GetTag())
                {
                    case TAG.BINDATA:
                    case TAG.PRNDATA:
                        // The declared size lets the value hold FS or '=' bytes: a BINDATA field
                        // declared with size 2 over bytes 1C 3D yields "1C3D". A size running past
                        // the data end throws.
                        stringValue = BitConverter.ToString(data, offset, tagSize).Replace("-", "");
                        break;
                    case TAG.Receipt:
                        stringValue = Encoding.GetEncoding(1251).GetString(data, offset, tagSize);
                        break;
                    default:
                        offsetBeforeFS = Array.IndexOf(data, (byte)TypeData.FS, offset, dataLength - offset);
                        // With no FS left, the value runs to the end of the data.
                        tagSize = (offsetBeforeFS < 0 ? dataLength : offsetBeforeFS) - offset;
                        stringValue = Encoding.GetEncoding(1251).GetString(data, offset, tagSize);
                        break;

                }
                if (tagName.GetTag() == TAG.Unknown)
                {
                    logger?.Fatal($"Unknown TAG > '{tagName}'='{stringValue}'");
                }
                else
                {
                    result[tagName.GetTag()] = stringValue;
                }

                offset += tagSize;

                if (offset < dataLength)
                {
                    // Each value must be followed by an FS or the end of the data; anything else
                    // is a malformed packet.
                    if (data[offset] != (byte)TypeData.FS)
                        throw TerminalStatuses.DataPacketError.GetServiceCommandException();
                    offset += 1;
                }
            }
            return result;
        }

        /// <summary>
        /// Maps a Newtonsoft JSON object onto a ResponseDTO, matching keys without regard to case.
        /// Time, date and track2 are skipped, and other unknown keys go to AdditionalProperties.
        /// Any exception gives a failed result; otherwise it is Ok with success true, and the
        /// response is logged in both cases.
        /// </summary>
        private Result getResponse(dynamic response)
        {
            Result result = null;

            var _response = new BaseResponseDTO
            {
                success = false,
                result = new ResponseDTO(),
            };
                            
            var _result = _response.result;

            string serialNumber = string.Empty;
            string model = string.Empty;
            
            try
            {
                // Each value is read with `as string`. A non-string value becomes null, and for
                // the amount keys the Contains call then throws, which the outer catch turns into
                // a failed result.
                foreach (var item in response.ToObject<Dictionary<string, object>>())
                {
                    string key = item.Key as string;

                    if (string.Equals(key, "time", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(key, "date", StringComparison.OrdinalIgnoreCase))
                        continue;

                    if (string.Equals(key, "pan", StringComparison.OrdinalIgnoreCase))
                    {
                        _result.pan = item.Value as string;
                        continue;
                    }

                    if (string.Equals(key, "cardholderName", StringComparison.OrdinalIgnoreCase))
                    {
                        _result.card_holder = item.Value as string;
                        continue;
                    }

                    if (string.Equals(key, "transAmount", StringComparison.OrdinalIgnoreCase))
                    {
                        string transAmount = item.Value as string;
                        // An amount with a decimal point or comma is taken as whole units and
                        // multiplied by 100: "12,50" becomes 1250. A plain integer is stored
                        // unchanged, so "1250" also gives 1250. A sign is not allowed by
                        // AllowDecimalPoint and makes Parse throw.
                        if (transAmount.Contains(".") || transAmount.Contains(","))
                        {
                            decimal amount = decimal.Parse(transAmount.Replace(",", "."), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture) * 100;
                            _result.amount = (uint)amount;
                        }
                        else
                            _result.amount = uint.Parse(transAmount);
                        continue;
                    }

                    if (string.Equals(key, "discount", StringComparison.OrdinalIgnoreCase))
                    {
                        string discount = item.Value as string;
                        // Same conversion as transAmount, stored as add_amount: "3.5" becomes 350.
                        if (discount.Contains(".") || discount.Contains(","))
                        {
                            decimal amount = decimal.Parse(discount.Replace(",", "."), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture) * 100;
                            _result.add_amount = (uint)amount;
                        }
                        else
                            _result.add_amount = uint.Parse(discount);
                        continue;
                    }

                    if (string.Equals(key, "discountedAmount", StringComparison.OrdinalIgnoreCase))
                    {
                        string discountedAmount = item.Value as string;
                        // Same conversion again, stored as discountedAmount.
                        if (discountedAmount.Contains(".") || discountedAmount.Contains(","))
                        {
                            decimal amount = decimal.Parse(discountedAmount.Replace(",", "."), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture) * 100;
                            _result.discountedAmount = (uint)amount;
                        }
                        else
                            _result.discountedAmount = uint.Parse(discountedAmount);
                        continue;
                    }

                    if (string.Equals(key, "transCurrency", StringComparison.OrdinalIgnoreCase))
                    {
                        _result.currency_code = item.Value as string;
                        continue;
                    }

                    if (string.Equals(key, "merchantId", StringComparison.OrdinalIgnoreCase))
                    {
                        _result.merchant_id = item.Value as string;
                        continue;
                    }

                    if (string.Equals(key, "terminalId", StringComparison.OrdinalIgnoreCase))
                    {
                        _result.terminal_id = item.Value as string;
                        continue;
                    }

                    if (string.Equals(key, "terminalSerialNumber", StringComparison.OrdinalIgnoreCase))
                    {
                        serialNumber = item.Value as string;
                        continue;
                    }

                    if (string.Equals(key, "terminalModel", StringComparison.OrdinalIgnoreCase))
                    {
                        model = item.Value as string;
                        continue;
                    }

                    // Uses TryParse, so a missing or non-numeric invoice number leaves the field
                    // untouched instead of failing the response.
                    if (string.Equals(key, "invoiceNum", StringComparison.OrdinalIgnoreCase))
                    {
                        if (uint.TryParse(item.Value as string, NumberStyles.Integer, CultureInfo.InvariantCulture, out uint invoice_num))
                            _result.invoice_num = invoice_num;
                        continue;
                    }

                    if (string.Equals(key, "authCode", StringComparison.OrdinalIgnoreCase))
                    {
                        _result.auth_code = item.Value as string;
                        continue;
                    }

                    if (string.Equals(key, "rrn", StringComparison.OrdinalIgnoreCase))
                    {
                        _result.rrn = item.Value as string;
                        continue;
                    }

                    // Known operation names map onto TransactionType values without regard to
                    // case. An unrecognised name is kept under the key in AdditionalProperties,
                    // overwriting any earlier value there.
                    if (string.Equals(key, "originalTrnName", StringComparison.OrdinalIgnoreCase))
                    {
                        string operation = item.Value as string;
                        if (string.Equals(operation, "Purchase", StringComparison.OrdinalIgnoreCase))
                            _result.txn_type = (int)TransactionType.sale;
                        else if (string.Equals(operation, "CashBack", StringComparison.OrdinalIgnoreCase))
                            _result.txn_type = (int)TransactionType.cashback;
                        else if (string.Equals(operation, "Refund", StringComparison.OrdinalIgnoreCase))
                            _result.txn_type = (int)TransactionType.refund;
                        else if (string.Equals(operation, "Void", StringComparison.OrdinalIgnoreCase))
                            _result.txn_type = (int)TransactionType.void_transaction;
                        else if (string.Equals(operation, "XReport", StringComparison.OrdinalIgnoreCase))
                            _result.txn_type = (int)TransactionType.query;
                        else if (string.Equals(operation, "ZReport", StringComparison.OrdinalIgnoreCase))
                            _result.txn_type = (int)TransactionType.settlement;
                        else if (string.Equals(operation, "Deposit", StringComparison.OrdinalIgnoreCase))
                            _result.txn_type = (int)TransactionType.deposit;
                        else if (string.Equals(operation, "Preauthorization", StringComparison.OrdinalIgnoreCase))
                            _result.txn_type = (int)TransactionType.preauthorization;
                        else if (string.Equals(operation, "SalePreauth", StringComparison.OrdinalIgnoreCase))
                            _result.txn_type = (int)TransactionType.completion;
                        else if (string.Equals(operation, "VoidPreauth", StringComparison.OrdinalIgnoreCase))
                            _result.txn_type = (int)TransactionType.void_preauthorization;
                        else if (string.Equals(operation, "Cash", StringComparison.OrdinalIgnoreCase))
                            _result.txn_type = (int)TransactionType.cash_payment;
                        else if (string.Equals(operation, "Balance", StringComparison.OrdinalIgnoreCase))
                            _result.txn_type = (int)TransactionType.balance_inquiry;
                        else if (string.Equals(operation, "Echo", StringComparison.OrdinalIgnoreCase))
                            _result.txn_type = (int)TransactionType.connected_diagnostic_test;
                        else if (string.Equals(operation, "PartialVoid", StringComparison.OrdinalIgnoreCase))
                            _result.txn_type = (int)TransactionType.partial_void;
                        else
                        {
                            try
                            {
                                if (_result.AdditionalProperties.ContainsKey(key))
                                {
                                    _result.AdditionalProperties[key] = operation;
                                }
                                else
                                {
                                    _result.AdditionalProperties.Add(key, operation);
                                }
                            }
                            catch (Exception e)
                            {
                                logger?.Fatal(e.Message);
                            }
                        }
                        continue;
                    }

                    if (string.Equals(key, "track2", StringComparison.OrdinalIgnoreCase))
                        continue;

                    if (string.Equals(key, "bankName", StringComparison.OrdinalIgnoreCase))
                    {
                        _result.bank_name = item.Value as string;
                        continue;
                    }

                    if (string.Equals(key, "binName", StringComparison.OrdinalIgnoreCase))
                    {
                        _result.payment_system = item.Value as string;
                        continue;
                    }

                    // The four totals fields use TryParse as well; refunds are counted in the
                    // cancelled totals.
                    if (string.Equals(key, "totalSaleCount", StringComparison.OrdinalIgnoreCase))
                    {
                        if (uint.TryParse(item.Value as string, NumberStyles.Integer, CultureInfo.InvariantCulture, out uint totalSaleCount))
                            _result.totals_debit_num = totalSaleCount;
                        continue;
                    }

                    if (string.Equals(key, "totalSaleAmount", StringComparison.OrdinalIgnoreCase))
                    {
                        if (uint.TryParse(item.Value as string, NumberStyles.Integer, CultureInfo.InvariantCulture, out uint saleAmount))
                            _result.totals_debit_amt = saleAmount;
                        continue;
                    }

                    if (string.Equals(key, "totalRefundCount", StringComparison.OrdinalIgnoreCase))
                    {
                        if (uint.TryParse(item.Value as string, NumberStyles.Integer, CultureInfo.InvariantCulture, out uint totalRefundCount))
                            _result.totals_cancelled_num = totalRefundCount;
                        continue;
                    }

                    if (string.Equals(key, "totalRefundAmount", StringComparison.OrdinalIgnoreCase))
                    {
                        if (uint.TryParse(item.Value as string, NumberStyles.Integer, CultureInfo.InvariantCulture, out uint refundAmount))
                            _result.totals_cancelled_amt = refundAmount;
                        continue;
                    }

                    if (string.Equals(key, "receipt", StringComparison.OrdinalIgnoreCase))
                    {
                        _result.receipt = item.Value as string;
                        continue;
                    }

                    // A key matched by none of the checks above is kept with its raw value, and a
                    // later duplicate replaces the earlier one.
                    try
                    {
                        object value = item.Value;
                        if (_result.AdditionalProperties.ContainsKey(key))
                        {
                            _result.AdditionalProperties[key] = value;
                        }
                        else
                        {
                            _result.AdditionalProperties.Add(key, value);
                        }
                    }
                    catch (Exception e)
                    {
                        logger?.Fatal(e.Message);
                    }
                }

                // Logs the whole AdditionalProperties map whenever it exists, even when it is
                // empty.
                if (_result?.AdditionalProperties != null)
                {
                    try
                    {
                        logger?.Fatal("Unsupport keys > \"" + JsonConvert.SerializeObject(_result.AdditionalProperties) + "\"");
                    }        
                    catch (Exception ex)
                    {
                        logger?.Fatal(ex.Message);
                    }
                }

                // Model and serial are added after any existing terminal_info: model "X" and
                // serial "7" on an empty field give "Model X, S/N 7".
                if (!string.IsNullOrWhiteSpace(model))
                {
                    _result.terminal_info = string.IsNullOrWhiteSpace(_result.terminal_info) ? ("Model " + model) : _result.terminal_info.Trim() + ", Model " + model;
                }

                if (!string.IsNullOrWhiteSpace(serialNumber))
                {
                    _result.terminal_info = string.IsNullOrWhiteSpace(_result.terminal_info) ? ("S/N " + serialNumber) : _result.terminal_info.Trim() + ", S/N " + serialNumber;
                }
                
                // Set only after every key was handled, so a response is marked successful only
                // when the whole mapping finished.
                _response.success = true;
            }
            catch (Exception ex)
            {
                logger?.Fatal(ex, ex.Message);
                var err = ex.AdditionalData();
                result = Result.Fail(new ErrorResponse()
                {
                    success = false,
                    code = err.ErrorCode,
                    description = err.ErrorMessage,
                    error = err.ErrorDescription,
                });
            }
            // result stays null only when no exception occurred, so Ok is chosen exactly when the
            // catch block did not run.
            if (result == null) { result = Result.Ok(_response); }
            logger?.Information("Response > " + JsonConvert.SerializeObject(_response));
            return result;
        }
    }
}
