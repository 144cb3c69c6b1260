/*
 * Connects to a payment terminal over TCP, using the host and port from the device record, and
 * exposes the socket's network stream as the byte Read/Write pair of the base transport class. The
 * connection is made synchronously in the constructor. The stream is fetched once and kept, so
 * Read and Write reuse it until Dispose releases the client.
 */
using CommonClasses;
using CommonClasses.Devices.Transport.ConnectProperties.POS;
using Newtonsoft.Json;
using POSServer.Interface;
using Serilog;
using System;
using System.Net.Sockets;

namespace POSServer.POSTerminals
{

    class ClientTCP : BaseClient, IDisposable
    {
        private string host = string.Empty;
        private uint port;
        private TcpClient client;
        private NetworkStream stream;
        public ClientTCP(DeviceDTO deviceDTO)
        {
            // Only TCP settings are accepted. Anything else is rejected with ArgumentError and the
            // serialized record.
            switch(deviceDTO.properties)
            {
                case TCPConnectPropertiesPOS:
                    TCPConnectPropertiesPOS propertiesTCP = (TCPConnectPropertiesPOS)deviceDTO.properties;
                    host = propertiesTCP.Host;
                    port = propertiesTCP.Port;
                    break;
                default:
                    throw ExceptionExtension.GetServiceCommandException(TerminalStatuses.ArgumentError, JsonConvert.SerializeObject(deviceDTO));
            }
            try
            {
                
                // The connection is made here. A refused connection, an unresolvable host or an
                // out-of-range port surfaces as ServiceCommandsExceptions from the catch below.
                client = new TcpClient(host, (int)port);
                client.SendTimeout = 30000;
                client.ReceiveTimeout = 60000;
                stream = streamBuffer;
                // These stream timeouts set the same socket options as SendTimeout and
                // ReceiveTimeout above. The limits that take effect are therefore 20 s for writes
                // and 50 s for reads.
                stream.WriteTimeout = 20000;
                stream.ReadTimeout = 50000;
            }
            catch(Exception ex)
            {
                Log.Fatal(ex, "Unhandled exception");
                throw new ServiceCommandsExceptions(ex);
            }
        }

        public void Dispose()
        {
            if (client != null)
            {
                client.Dispose();
            }
        }

        public NetworkStream streamBuffer
        {
            get
            {
                if (client == null)
                {
                    return null;
                }

                return client.GetStream();
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return stream.Read(buffer, offset, count);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            stream.Write(buffer, offset, count);
        }
    }

}
