using Newtonsoft.Json;

namespace CommonClasses.Devices.Transport.ConnectProperties.POS
{
    /// <summary>
    /// Connection settings of a POS terminal; JSON picks the class by "mode".
    /// </summary>
    [JsonConverter(typeof(ConnectPropertiesConverter), typeof(TCPConnectPropertiesPOS), typeof(RS232ConnectPropertiesPOS), typeof(LinuxRS232ConnectPropertiesPOS))]
    public abstract class POSConnectPropertiesBase : ConnectPropertiesBase
    {
        public string MerchantId { get; set; }
    }

    /// <summary>
    /// TCP link to a terminal (mode "tcp").
    /// </summary>
    public class TCPConnectPropertiesPOS : POSConnectPropertiesBase
    {
        public TCPConnectPropertiesPOS() { Mode = ConnectType.tcp; }
        public string Host { get; set; }
        public uint Port { get; set; }
    }

    /// <summary>
    /// Serial link to the port COM{Port} (mode "rs232"); port 0 means any port.
    /// </summary>
    public class RS232ConnectPropertiesPOS : POSConnectPropertiesBase
    {
        public RS232ConnectPropertiesPOS() { Mode = ConnectType.rs232; }
        public uint Port { get; set; }
        public uint Baudrate { get; set; }
    }

    /// <summary>
    /// Serial link to a device path (mode "serial"); a blank path means any port.
    /// </summary>
    public class LinuxRS232ConnectPropertiesPOS : POSConnectPropertiesBase
    {
        public LinuxRS232ConnectPropertiesPOS() { Mode = ConnectType.serial; }
        public string Port { get; set; }
        public uint Baudrate { get; set; }
    }
}
