using Newtonsoft.Json;

namespace CommonClasses.TerminalsData
{
    /// <summary>
    /// A serial device found on this machine, such as "COM3".
    /// </summary>
    public class DeviceDataUSB
    {
        [JsonProperty("port")]
        public string Port { get; set; } = string.Empty;
    }
}
