/*
 * Accepts TCP clients and treats each one as a possible KKM 2.0 terminal. Every accepted client is
 * handled on its own task. It is probed with GetTerminalInfo, and on success it is registered in
 * Program.socketDeviceClients, checked once a second until the peer closes, then removed. Clients
 * that fail the probe, or whose remote endpoint is not an IP endpoint, are closed at once.
 */
using CommonClasses.Logger;
using POSServer.POSTerminals.KKM;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Console = CommonClasses.Logger.Console;

namespace POSServer.TcpSocketServer
{
    class TcpSocketServer
    {
        private readonly TcpListener _listener;
        private int _port;
        private Dictionary<string, Device> _devices = new Dictionary<string, Device>();

        public TcpSocketServer(string ipAddress, int port, Dictionary<string, Device> devices)
        {
            _devices = devices;
            _port = port;
            // IPAddress.Parse throws on a malformed address here, before any listening starts.
            _listener = new TcpListener(IPAddress.Parse(ipAddress), port);
        }

        public async Task StartAsync()
        {
            try
            {
                _listener.Start();
                Console.Log(string.Format("TCP server listened on {0}", _port), LogType.Info);

                // The loop has no exit, so the task completes only when accepting throws, and the
                // catch rethrows that exception.
                while (true)
                {
                    TcpClient client = await _listener.AcceptTcpClientAsync();
                    // Not awaited, so the next accept starts at once and clients are served in
                    // parallel. Errors thrown inside the handler are not seen by this loop.
                    HandleClientAsync(client);
                }
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        private async Task HandleClientAsync(TcpClient client)
        {
            Console.Log("Incoming connection request...", LogType.Info);

            if(client.Client.RemoteEndPoint is IPEndPoint remoteIpEndPoint)
            {
                string ip = remoteIpEndPoint.Address.ToString();
                
                SocketDeviceClients.SocketDevice socketDevice = new SocketDeviceClients.SocketDevice()
                { IP = ip, Port = remoteIpEndPoint.Port, Client = client };

                bool isPOS = false;

                if (!isPOS)
                {
                    #region ProtocolType.KKM_2_0
                    {
                        socketDevice.ProtocolType = CommonClasses.ProtocolType.KKM_2_0;

                        KKM20 kkm20 = new KKM20(socketDevice, Program.settings.Consts[CommonClasses.Consts.TypeConst.pathLogs].ToString());
                        // The connection counts as a terminal only if the KKM 2.0 terminal-info
                        // request succeeds.
                        isPOS = kkm20.GetTerminalInfo().Success;

                        if (isPOS)
                        {
                            Program.socketDeviceClients.Add(socketDevice);

                            Console.Log($"Connected POS device '{socketDevice.IP}:{socketDevice.Port}', protocol '{socketDevice.ProtocolType}'", LogType.Info);
                        }
                    }
                    #endregion
                }

                if (isPOS)
                {
                    #region Waiting the termination TCP/Serial connection
                    try
                    {
                        using (client.GetStream())
                        {
                            // Connected reflects only the last I/O; a socket that polls readable
                            // with nothing to read has been closed by the peer.
                            while (client.Connected && !(client.Client.Poll(0, SelectMode.SelectRead) && client.Available == 0))
                            {
                                // Checked once a second, so a closed connection is noticed up to
                                // about a second after it closes.
                                await Task.Delay(1000);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.Log($"Exception > {ex.Message}", LogType.Fatal);
                    }
                    #endregion

                    // Runs after the wait even when the wait ended with an exception, so a failed
                    // stream does not leave the device registered.
                    Program.socketDeviceClients.Remove(socketDevice);
                }
            }
            Console.Log($"Connection termination.", LogType.Info);
            // Closes the client whether the probe failed or the connection ended.
            client.Close();
        }
    }
}
