/*
 * Holds mutable defaults shared across the process in public static fields: the device server's
 * address, its port and its devices route. GetTerminalsTypeConnect builds its array from a local
 * list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CommonClasses.SearchingTerminals
{
    static class ServerContext
    {
        public static string Server_IP = "127.0.0.1";
        public static UInt32 Server_Port = 9020;
        public static string RouteDevices = "api/devices/";
        public static string[] GetTerminalsTypeConnect(ConnectType connectType)
        {
            List<string> allServers = new List<string>();



            return allServers.ToArray();
        }


    }
}
