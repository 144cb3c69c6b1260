/*
 * Keeps a shared list of connected TCP devices with their protocol, IP, port and client. Add and
 * Remove lock objDevice, so other code reading the public list should take the same lock.
 */
using System.Collections.Generic;
using System.Net.Sockets;

namespace POSServer
{
    class SocketDeviceClients
    {
        public List<SocketDevice> SocketDevices = new List<SocketDevice>();

        public object objDevice = new object();

        public void Add(SocketDevice socketDevice)
        {
            lock (objDevice)
            {
                SocketDevices.Add(socketDevice);
            }
        }

        public void Remove(SocketDevice socketDevice)
        {
            lock (objDevice)
            {
                SocketDevices.Remove(socketDevice);
            }
        }

        public class SocketDevice
        {
            public CommonClasses.ProtocolType ProtocolType;
            public string IP;
            public int Port;
            public TcpClient Client;
        }
    }
}
