/*
 * Describes how a registered scale is stored as JSON. Model and protocol are written as enum
 * member names, and the connection settings are either serial or network, with
 * ConnectPropertiesConverter choosing the concrete class. Each settings class sets its Mode in its
 * constructor, so a new or deserialized object reports the matching connection type.
 */
using System.ComponentModel;
using CommonClasses.Devices.Transport.ConnectProperties;
using CommonClasses.ScalesServer.Devices.ConnectProperties;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace CommonClasses.ScalesServer.Devices
{
    /// <summary>
    /// A registered scale as kept in scales.cfg; "properties" picks ScaleTCP or ScaleRS232 by "mode".
    /// </summary>
    public class ScaleDeviceDTO
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// StringEnumConverter reads and writes the member name, such as "CAS", not the Description
        /// text.
        /// </summary>
        [JsonProperty("model")]
        [JsonConverter(typeof(StringEnumConverter))]
        public ScaleModels Model { get; set; }

        [JsonProperty("protocol")]
        [JsonConverter(typeof(StringEnumConverter))]
        public ScaleProtocols Protocol { get; set; }

        /// <summary>
        /// The converter is given only ScaleTCP and ScaleRS232 as the classes this field can hold.
        /// </summary>
        [JsonProperty("properties")]
        [JsonConverter(typeof(ConnectPropertiesConverter), typeof(ScaleTCP), typeof(ScaleRS232))]
        public ConnectPropertiesBase Properties { get; set; }
    }

    public enum ScaleModels
    {
        [Description("CAS")]
        CAS,
        [Description("Vagar")]
        Vagar,
    }

    public enum ScaleProtocols
    {
        [Description("Mettler Toledo Tiger E")]
        MettlerToledoTigerE,
    }
}

namespace CommonClasses.ScalesServer.Devices.ConnectProperties
{
    /// <summary>
    /// Serial settings of a scale; the port number names COM{port}.
    /// </summary>
    public class ScaleRS232 : ConnectPropertiesBase
    {
        public ScaleRS232() { Mode = ConnectType.rs232; }

        [JsonProperty("port")]
        public uint port { get; set; }

        [JsonProperty("baudrate")]
        public uint baudrate { get; set; }
    }

    /// <summary>
    /// Network settings of a scale.
    /// </summary>
    public class ScaleTCP : ConnectPropertiesBase
    {
        public ScaleTCP() { Mode = ConnectType.tcp; }

        [JsonProperty("host")]
        public string host { get; set; }

        /// <summary>
        /// This shares the JSON name "port" with ScaleRS232, but here it is a network port, not a
        /// COM number.
        /// </summary>
        [JsonProperty("port")]
        public uint port { get; set; }
    }
}
