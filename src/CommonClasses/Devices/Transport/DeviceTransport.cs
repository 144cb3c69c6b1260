/*
 * Carries bytes between this program and a payment terminal over one of three links. The settings
 * constructor builds a SerialPort up front for serial settings and leaves TCP to be dialled on
 * Open, while the second constructor wraps a client the terminal opened. Reads and writes go
 * through Stream, which picks the serial base stream when a port exists and the client's network
 * stream otherwise. Each read or write first calls Open, which returns at once when the link is
 * already up. RS232Transport is a separate plain serial link with its own timeouts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using CommonClasses.Devices.Transport.ConnectProperties;
using CommonClasses.Devices.Transport.ConnectProperties.POS;

namespace CommonClasses.Devices.Transport
{
    public enum TransportTypes
    {
        rs232,
        tcp,
    }

    /// <summary>
    /// One link to a terminal: TCP (host:port), serial (COM{Port} or a device path) or a TcpClient
    /// the terminal opened itself. The link opens on Open or on the first read or write. Named
    /// parameters are SerialPort properties and events; a TCP link knows only ReadTimeout.
    /// </summary>
    public class DeviceTransport : IDisposable
    {
        private readonly ConnectPropertiesBase properties;
        private readonly Serilog.ILogger logger;
        private readonly bool leaveOpen;
        private readonly Dictionary<string, Delegate> handlers = new Dictionary<string, Delegate>();
        private TcpClient client;
        private SerialPort port;
        /// <summary>
        /// Milliseconds: used as the TCP connect wait and set on the port or socket before each
        /// ReadData. The default is one minute until SetParameter("ReadTimeout") replaces it.
        /// </summary>
        private int readTimeout = 60 * 1000;

        public DeviceTransport(ConnectPropertiesBase properties, Serilog.ILogger logger)
        {
            this.properties = properties;
            this.logger = logger;
            // Only POS serial settings create a port; TCP settings and any other class leave port
            // null, so Open and Stream go the TCP way.
            switch (properties)
            {
                case RS232ConnectPropertiesPOS p:
                    port = new SerialPort($"COM{p.Port}", (int)p.Baudrate);
                    break;
                case LinuxRS232ConnectPropertiesPOS p:
                    port = new SerialPort(p.Port, (int)p.Baudrate);
                    break;
            }
        }

        /// <summary>
        /// A link the terminal opened; with leaveOpen, Close and Dispose leave the client open.
        /// </summary>
        public DeviceTransport(TcpClient client, bool leaveOpen, Serilog.ILogger logger)
        {
            this.client = client;
            // leaveOpen makes Close return early, so the caller's client outlives this wrapper.
            this.leaveOpen = leaveOpen;
            this.logger = logger;
        }

        public bool IsConnected => port?.IsOpen == true || client?.Connected == true;

        /// <summary>
        /// A closed or missing link gives 0, which is what ends the ClearStream loop.
        /// </summary>
        public int InBufferBytesCount => port?.IsOpen == true ? port.BytesToRead : client?.Connected == true ? client.Available : 0;

        /// <summary>
        /// Callers reach this only after Open or an IsConnected check, because with neither port
        /// nor client there is no stream.
        /// </summary>
        private Stream Stream => port != null ? port.BaseStream : client.GetStream();

        public bool Open()
        {
            try
            {
                // An open link is reused. For a client the terminal opened, this is the only way
                // to get true, since neither branch below applies to it.
                if (IsConnected)
                    return true;
                if (port != null)
                {
                    port.Open();
                }
                else if (properties is TCPConnectPropertiesPOS tcp)
                {
                    // A client left over from an earlier attempt is disposed before a new one is
                    // made.
                    client?.Dispose();
                    client = new TcpClient();
                    // Wait gives up after readTimeout milliseconds. A refused connect surfaces
                    // from Wait as an AggregateException, and the catch unwraps it for the log.
                    if (!client.ConnectAsync(tcp.Host, (int)tcp.Port).Wait(readTimeout))
                        throw new TimeoutException($"Connect to {tcp.Host}:{tcp.Port}");
                }
                // Settings that are neither serial nor TCP end here with false.
                return IsConnected;
            }
            catch (Exception ex)
            {
                // Failures are logged and reported as false, never thrown.
                logger?.Error($"Open {properties?.Mode} > {(ex as AggregateException)?.InnerException?.Message ?? ex.Message}");
                return false;
            }
        }

        public void Close()
        {
            // Otherwise the port is closed but kept, so a later Open reopens the same SerialPort;
            // a closed TCP client is replaced on the next Open.
            if (leaveOpen)
                return;
            port?.Close();
            client?.Close();
        }

        public void Dispose() => Close();

        public void DiscardInBuffer()
        {
            // TCP has no driver buffer to discard, so the waiting bytes are read and dropped
            // instead.
            if (port?.IsOpen == true)
                port.DiscardInBuffer();
            else
                ClearStream();
        }

        public void DiscardOutBuffer()
        {
            // TCP has no output buffer to drop, so this does nothing there.
            if (port?.IsOpen == true)
                port.DiscardOutBuffer();
        }

        /// <summary>
        /// Drops whatever input is waiting.
        /// </summary>
        public void ClearStream()
        {
            if (!IsConnected)
                return;
            // Each pass reads at most 1024 bytes and never more than is waiting, so no read
            // blocks; the loop stops once the count reaches 0.
            var buffer = new byte[1024];
            while (InBufferBytesCount > 0)
                Stream.Read(buffer, 0, Math.Min(buffer.Length, InBufferBytesCount));
        }

        /// <summary>
        /// Bytes read (0 when the link closed), or null on failure or cancel.
        /// </summary>
        public async Task<int?> ReadAsync(byte[] buffer, int offset, int count, CancellationToken token)
        {
            try
            {
                if (!Open())
                    return null;
                // A cancelled token raises OperationCanceledException, which the catch turns into
                // null like any other failure.
                return await Stream.ReadAsync(buffer, offset, count, token);
            }
            catch (Exception ex)
            {
                logger?.Error($"Read > {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Bytes written, or null on failure. A write runs to its end: the token (KKM gives control
        /// bytes 150 ms) does not cut it off part-way.
        /// </summary>
        public async Task<int?> WriteAsync(byte[] buffer, int offset, int count, CancellationToken token)
        {
            try
            {
                if (!Open())
                    return null;
                // FlushAsync pushes the bytes out before count is returned; count is the requested
                // length, not a measured one.
                await Stream.WriteAsync(buffer, offset, count);
                await Stream.FlushAsync();
                return count;
            }
            catch (Exception ex)
            {
                logger?.Error($"Write > {ex.Message}");
                return null;
            }
        }

        public bool WriteData(byte[] data)
        {
            // Unlike the async methods, a failed Open throws here, naming the connection path.
            if (!Open())
                throw new IOException($"No connection with {properties.GetConnectionPath()}");
            Stream.Write(data, 0, data.Length);
            Stream.Flush();
            return true;
        }

        /// <summary>
        /// Exactly count bytes; a read that waits longer than ReadTimeout throws (TimeoutException
        /// on serial, IOException on TCP), and IOException also when the link closes first.
        /// </summary>
        public byte[] ReadData(int count)
        {
            if (!Open())
                throw new IOException($"No connection with {properties.GetConnectionPath()}");
            // The timeout is applied on every call, so a changed readTimeout takes effect on the
            // next read.
            if (port != null)
                port.ReadTimeout = readTimeout;
            else
                client.ReceiveTimeout = readTimeout;
            var data = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = Stream.Read(data, read, count - read);
                // A 0-byte read means the far end closed. Example: count 8, with 5 bytes read
                // before the close, gives "after 5 of 8 bytes".
                if (n == 0)
                    throw new IOException($"Connection closed after {read} of {count} bytes");
                read += n;
            }
            return data;
        }

        public bool GetParameter(string name, out object value)
        {
            value = null;
            // A TCP link exposes no parameters.
            if (port == null)
                return false;
            // For an event name the stored delegate is returned, or null when none was set,
            // because reflection cannot read an event's current handlers.
            if (handlers.TryGetValue(name, out var handler) || typeof(SerialPort).GetEvent(name) != null)
            {
                value = handler;
                return true;
            }
            var property = typeof(SerialPort).GetProperty(name);
            if (property == null)
                return false;
            value = property.GetValue(port);
            return true;
        }

        public bool SetParameter(string name, object value)
        {
            // Only an int counts as a timeout. It is kept for both link kinds, and on TCP this is
            // the only name that returns true.
            if (name == "ReadTimeout" && value is int timeout)
                readTimeout = timeout;
            if (port == null)
                return name == "ReadTimeout";

            var serialEvent = typeof(SerialPort).GetEvent(name);
            if (serialEvent != null)
            {
                // The previous handler is removed before the new one is added, so setting a name
                // twice leaves one subscription; a null value only unsubscribes.
                if (handlers.TryGetValue(name, out var old) && old != null)
                    serialEvent.RemoveEventHandler(port, old);
                handlers[name] = value as Delegate;
                if (value is Delegate handler)
                    serialEvent.AddEventHandler(port, handler);
                return true;
            }
            var property = typeof(SerialPort).GetProperty(name);
            // An unknown or read-only property name is refused without a change.
            if (property?.CanWrite != true)
                return false;
            property.SetValue(port, value);
            return true;
        }
    }

    /// <summary>
    /// Simple serial request/response link.
    /// </summary>
    public class RS232Transport : IDisposable
    {
        private readonly SerialPort port;
        private readonly Serilog.ILogger logger;

        public RS232Transport(string portName, int baudRate, int timeoutMs, Serilog.ILogger logger)
        {
            // Both timeouts start at timeoutMs; Read replaces the read timeout with its own value
            // on every call.
            port = new SerialPort(portName, baudRate) { ReadTimeout = timeoutMs, WriteTimeout = timeoutMs };
            this.logger = logger;
        }

        public void Open() => port.Open();

        public void Write(byte[] data) => port.Write(data, 0, data.Length);

        /// <summary>
        /// Up to count bytes, waiting at most timeout seconds; empty on silence.
        /// </summary>
        public byte[] Read(int count, int timeout)
        {
            var data = new byte[count];
            int read = 0;
            // Seconds become milliseconds, so 5 becomes 5000.
            port.ReadTimeout = timeout * 1000;
            try
            {
                while (read < count)
                    read += port.Read(data, read, count - read);
            }
            catch (TimeoutException)
            {
                logger?.Information($"Read {read} of {count} bytes");
            }
            Array.Resize(ref data, read);
            return data;
        }

        public void Dispose() => port.Dispose();
    }
}
