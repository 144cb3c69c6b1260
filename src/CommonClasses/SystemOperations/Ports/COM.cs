/*
 * Lists the machine's serial port names as a dictionary that maps each name to itself.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;

namespace CommonClasses.SystemOperations.Ports
{
    public class COM
    {
        /// <summary>
        /// Получения COM - портов установленных на машине
        /// </summary>
        /// <returns></returns>
        public static Dictionary<string, string> GetPorts()
        {
            Dictionary<string, string> comDevList = new Dictionary<string, string>();
            // Any exception during enumeration is swallowed and whatever was collected is
            // returned. That is an empty dictionary when GetPortNames itself throws.
            try
            {
                string[] strComPorts = SerialPort.GetPortNames();
                // When no ports are reported, the dictionary is returned empty.
                if (strComPorts.Length != 0)
                {

                    foreach (string port in strComPorts)
                    {
                        // A port name reported twice is listed once.
                        comDevList[port] = port;
                    }
                }
            }
            catch (Exception )
            { }
            return comDevList;
        }

    }
}
