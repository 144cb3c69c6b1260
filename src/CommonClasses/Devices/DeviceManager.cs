/*
 * Turns connection settings into a stable path key and drives one serial scale link.
 * GetConnectionPath maps each settings class to a "COMn", "host:port" or device-path string, and
 * DeviceManager uses that string as the SerialPort name. SetParameter only records property
 * values, and Open applies them to a new port by reflection, so parameters must be set before Open
 * to take effect. Reads, writes and buffer clearing then go to that port until Close or Dispose
 * drops it.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using CommonClasses.Devices.Transport.ConnectProperties;
using CommonClasses.Devices.Transport.ConnectProperties.POS;
using CommonClasses.ScalesServer.Devices.ConnectProperties;

namespace CommonClasses.Devices
{
    public enum DeviceCategory
    {
        Scale,
    }

    /// <summary>
    /// Stable key of a physical connection, such as "COM3" or "host:port".
    /// </summary>
    public static class ConnectionPath
    {
        public static string GetConnectionPath(this ConnectPropertiesBase properties)
        {
            switch (properties)
            {
                case ScaleRS232 p: return $"COM{p.port}";
                case ScaleTCP p: return $"{p.host}:{p.port}";
                case RS232ConnectPropertiesPOS p: return $"COM{p.Port}";
                // A Linux device path is returned unchanged, such as "/dev/ttyUSB0".
                case LinuxRS232ConnectPropertiesPOS p: return p.Port;
                case TCPConnectPropertiesPOS p: return $"{p.Host}:{p.Port}";
                case RS232ConnectProperties p: return $"COM{p.Port}";
                case LinuxRS232ConnectProperties p: return p.Port;
                case TCPConnectProperties p: return $"{p.Host}:{p.Port}";
                default: return null;
            }
        }
    }

    /// <summary>
    /// Serial connection of one scale. Settings are SerialPort property names; a failed Open keeps
    /// its error in Error and Exception instead of throwing.
    /// </summary>
    public class DeviceManager : IDisposable
    {
        private readonly ConnectPropertiesBase properties;
        private readonly Serilog.ILogger logger;
        private readonly Dictionary<string, object> parameters = new Dictionary<string, object>();
        private SerialPort port;

        public string Error { get; private set; } = string.Empty;
        public Exception Exception { get; private set; }
        public bool IsConnected => port?.IsOpen == true;

        public DeviceManager(ConnectPropertiesBase properties, Serilog.ILogger logger = null)
        {
            this.properties = properties;
            this.logger = logger;
        }

        public string GetConnectionPath() => properties.GetConnectionPath();

        public bool SetParameter(string name, object value)
        {
            // Only names of writable SerialPort properties are stored; an unknown or read-only
            // name returns false and stores nothing. A repeated name overwrites the earlier value.
            if (typeof(SerialPort).GetProperty(name)?.CanWrite != true)
                return false;
            parameters[name] = value;
            return true;
        }

        public bool Open()
        {
            try
            {
                // TCP settings are rejected here; the exception goes to the catch, so Open returns
                // false with Error set.
                if (!(properties is ScaleRS232 || properties is RS232ConnectPropertiesPOS || properties is LinuxRS232ConnectPropertiesPOS))
                    throw new NotSupportedException($"Connection '{properties?.Mode}' is not supported");

                port = new SerialPort(GetConnectionPath());
                // A value of the wrong type makes SetValue throw, which also ends in the catch.
                foreach (var parameter in parameters)
                    typeof(SerialPort).GetProperty(parameter.Key).SetValue(port, parameter.Value);
                port.Open();
                // A success clears the error left by an earlier failed attempt.
                Error = string.Empty;
                Exception = null;
                return true;
            }
            catch (Exception ex)
            {
                Exception = ex;
                Error = ex.Message;
                logger?.Error($"Open {GetConnectionPath()} > {ex.Message}");
                // The half-built port is dropped so that IsConnected reports false after a
                // failure.
                port?.Dispose();
                port = null;
                return false;
            }
        }

        public void Close()
        {
            // The null-conditional calls let Close run with no port; a later Open then builds a
            // new port.
            port?.Close();
            port?.Dispose();
            port = null;
        }

        public void ClearStream()
        {
            port?.DiscardInBuffer();
            port?.DiscardOutBuffer();
        }

        public bool WriteData(byte[] data)
        {
            port.Write(data, 0, data.Length);
            return true;
        }

        /// <summary>
        /// Up to count bytes, as many as arrive before the read timeout; TimeoutException when
        /// none arrive.
        /// </summary>
        public byte[] ReadData(int count)
        {
            var data = new byte[count];
            int read = 0;
            try
            {
                while (read < count)
                    read += port.Read(data, read, count - read);
            }
            catch (TimeoutException) when (read > 0)
            {
            }
            // Example: count 10, then 4 bytes followed by silence, gives a 4-byte array.
            Array.Resize(ref data, read);
            return data;
        }

        public void Dispose() => Close();
    }
}
