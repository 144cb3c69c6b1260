using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text.RegularExpressions;
using CommonClasses.TerminalsData;

namespace CommonClasses.Devices.Search
{
    /// <summary>
    /// Lists the serial ports of this machine (it stands in for the Windows USB/WMI enumeration):
    /// the ports the system reports and, on Linux, the COM&lt;n&gt; links in the working folder,
    /// which System.IO.Ports opens by that name.
    /// </summary>
    public class USBDeviceTracker
    {
        public List<DeviceDataUSB> StartTracking(int seconds)
        {
            var ports = SerialPort.GetPortNames().ToList();
            ports.AddRange(Directory.GetFiles(Directory.GetCurrentDirectory(), "COM*")
                .Select(Path.GetFileName)
                .Where(name => Regex.IsMatch(name, @"^COM\d+$")));
            return ports.Distinct().Select(port => new DeviceDataUSB { Port = port }).ToList();
        }
    }
}
