using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using CommonClasses;
using Newtonsoft.Json;
using Serilog;

namespace POSServer
{
    /// <summary>
    /// Server settings from server.json; a missing or unreadable file leaves the defaults.
    /// </summary>
    class ServerConfig
    {
        /// <summary>
        /// HTTP port of the web API.
        /// </summary>
        public uint port { get; set; } = 9020;

        /// <summary>
        /// Port the KKM terminals dial in to.
        /// </summary>
        public int TcpSocketPort { get; set; } = 9021;

        /// <summary>
        /// Days the log files are kept.
        /// </summary>
        public uint limitDaysLogs { get; set; } = 31;

        /// <summary>
        /// Client id the analytics events carry.
        /// </summary>
        public string client { get; set; } = string.Empty;

        public ServerConfig() { }

        public ServerConfig(string path)
        {
            try
            {
                if (File.Exists(path))
                    JsonConvert.PopulateObject(File.ReadAllText(path), this);
                else
                    Log.Information($"Server config \"{path}\" not found, defaults are used");
            }
            catch (Exception ex)
            {
                Log.Fatal($"Server config \"{path}\" > {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Configuration of one category of POS devices.
    /// </summary>
    class DevicesConfig
    {
    }

    /// <summary>
    /// A registered terminal and the WebSocket clients waiting on it.
    /// </summary>
    class Device
    {
        private readonly List<WebSocket> connections = new List<WebSocket>();

        public DeviceDTO Config { get; }

        public Device(DeviceDTO config)
        {
            Config = config;
        }

        public void AddConnection(WebSocket socket)
        {
            lock (connections)
                connections.Add(socket);
        }

        /// <summary>
        /// The sockets that are still open; closed ones are dropped.
        /// </summary>
        public IEnumerable<WebSocket> GetConnections()
        {
            lock (connections)
            {
                connections.RemoveAll(s => s.State != WebSocketState.Open);
                return connections.ToArray();
            }
        }
    }

    /// <summary>
    /// Outcome of a request check, with the parsed value in result.
    /// </summary>
    class ValidationRequestData
    {
        public bool success { get; set; }
        public int code { get; set; }
        public string error { get; set; }
        public string description { get; set; }
        public object result { get; set; }
    }
}
