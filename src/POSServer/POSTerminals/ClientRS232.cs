/*
 * Opens a serial link to a payment terminal from a device record and exposes it as the byte
 * Read/Write pair that the base transport class defines. The constructor takes the port name, baud
 * rate and merchant from either Windows-style or Linux-style serial settings and then opens the
 * port, so a constructed object is already connected. Dispose closes and releases the port, and
 * the connection manager calls it through IDisposable when its own session ends.
 */
using CommonClasses;
using CommonClasses.Devices.Transport.ConnectProperties.POS;
using Newtonsoft.Json;
using POSServer.Interface;
using Sentry.Protocol;
using Serilog;
using System;
using System.IO;
using System.IO.Ports;

namespace POSServer.POSTerminals
{
    class ClientRS232 : BaseClient, IDisposable
    {
        private string mode = "commopenauto";
        private string serialPort = string.Empty;
        private uint baudrate = 115200;
        private string defaultMerchant = string.Empty;
        private SerialPort client = new SerialPort();
        private MemoryStream stream = new MemoryStream();
        public ClientRS232(DeviceDTO deviceDTO, int readTimeOut)
        {
            // The type pattern on the settings object chooses the branch. Any other settings type,
            // and also null, falls to default and is rejected with ArgumentError, which carries
            // the serialized device record.
            switch (deviceDTO.properties)
            {
                case RS232ConnectPropertiesPOS:
                    RS232ConnectPropertiesPOS propertiesRS = (RS232ConnectPropertiesPOS)deviceDTO.properties;
                    if (propertiesRS.Port > 0)
                    {
                        mode = "commopen";
                    }

                    // Windows settings carry a numeric port, so a Port of 3 becomes "COM3".
                    serialPort = $"COM{propertiesRS.Port}";
                    baudrate = propertiesRS.Baudrate;
                    defaultMerchant = propertiesRS.MerchantId;
                    break;
                case LinuxRS232ConnectPropertiesPOS:
                    LinuxRS232ConnectPropertiesPOS propertiesLinuxRS = (LinuxRS232ConnectPropertiesPOS)deviceDTO.properties;
                    if (!string.IsNullOrEmpty(propertiesLinuxRS.Port))
                    {
                        mode = "commopen";
                    }

                    // Linux settings pass the port name through unchanged, for example a device
                    // path.
                    serialPort = propertiesLinuxRS.Port;
                    baudrate = propertiesLinuxRS.Baudrate;
                    defaultMerchant = propertiesLinuxRS.MerchantId;
                    break;
                default:
                    throw ExceptionExtension.GetServiceCommandException(TerminalStatuses.ArgumentError, JsonConvert.SerializeObject(deviceDTO));
            }
            try
            {
                // The line is fixed at 8 data bits, no parity and one stop bit, and the baud rate
                // is narrowed from uint to int. ReadTimeout is in milliseconds, and a blocking
                // Read throws TimeoutException when no byte arrives within it.
                client = new SerialPort(serialPort, (int)baudrate, Parity.None, 8, StopBits.One);
                client.ReadTimeout = readTimeOut;
                client.Open();
            }
            catch (Exception ex)
            {
                // The failure is logged and then rethrown as ServiceCommandsExceptions, built from
                // the error code, message and description that the AdditionalData extension
                // derives from the exception.
                Log.Fatal(ex, "Exception");
                ExceptionAdditionalData additionalData = ex.AdditionalData();
                throw new ServiceCommandsExceptions(additionalData.ErrorCode, additionalData.ErrorMessage, additionalData.ErrorDescription);
            }
        }

        /// <summary>
        /// Only an open port is closed. A failing Close is logged and rethrown, so the port's
        /// Dispose runs only when Close succeeded or the port was not open.
        /// </summary>
        public void Dispose()
        {
            if (client != null)
            {
                if (client.IsOpen)
                {
                    try
                    {
                        Log.Information("Closing COM port");
                        client.Close();
                    }
                    catch (Exception ex)
                    {
                        Log.Fatal(ex, "Unhandled exception");
                        ExceptionAdditionalData additionalData = ex.AdditionalData();
                        throw new ServiceCommandsExceptions(additionalData.ErrorCode, additionalData.ErrorMessage, additionalData.ErrorDescription);
                    }
                }
                client.Dispose();
            }
        }

        /// <summary>
        /// Returns the raw stream of the serial port, or null only when no port object exists.
        /// </summary>
        public Stream streamBuffer
        {
            get
            {
                if (client == null)
                {
                    return null;
                }

                return client.BaseStream;
            }
        }

        /// <summary>
        /// Blocks until at least one byte is available or ReadTimeout expires. It returns how many
        /// bytes were copied into buffer, starting at offset.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            return client.Read(buffer, offset, count);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            client.Write(buffer, offset, count);
        }
    }

}
