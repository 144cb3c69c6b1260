/*
 * Describes one POS protocol for API output: an enum kept out of JSON, its name exposed as the
 * string value, the connection capabilities, defaults for TCP port and baud rate, and the driver
 * details in a nested DriverProtocolSchema.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using CommonClasses.SwaggerSchemas.Drivers.Protocol;
using Newtonsoft.Json;


namespace CommonClasses.SwaggerSchemas.Devices.POS
{
    /// <summary>
    /// Протокол (ID / description)
    /// </summary>
    public class POSProtocolSchema
    {
        /// <summary>
        /// Both System.Text.Json and Newtonsoft ignore this property, so the enum reaches clients
        /// only through Value, which returns its name rather than its number.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        [Newtonsoft.Json.JsonIgnore]
        public ProtocolType Protocol { get; set; }
        /// <summary>
        /// Значение протокола
        /// </summary>
        [Required]
        [JsonProperty("value", Required = Required.Always)]
        [JsonPropertyName("value")]
        public string Value { get { return Protocol.ToString(); } }          

        [Required]
        [JsonProperty("description", Required = Required.Always)]
        [JsonPropertyName("description")]
        public string Description { get; set; }

        /// <summary>
        /// Stays 0 unless the creator sets it, because it has no initializer as the baud rate does.
        /// </summary>
        [Required]
        [JsonProperty("tcp_port", Required = Required.Always)]
        [JsonPropertyName("tcp_port")]
        public uint DefaultTCPPort { get; set; }

        [JsonProperty("support_tcp_connection", Required = Required.Always)]
        [JsonPropertyName("support_tcp_connection")]
        public bool SupportTCPConnection { get; set; }

        [JsonProperty("support_com_connection", Required = Required.Always)]
        [JsonPropertyName("support_com_connection")]
        public bool SupportCOMConnection { get; set; }

        [JsonProperty("support_multi_merchants", Required = Required.Always)]
        [JsonPropertyName("support_multi_merchants")]
        public bool SupportMultiMerchants { get; set; }

        /// <summary>
        /// Starts as a new object, so serialization emits a driver block even when none was
        /// assigned.
        /// </summary>
        [Required]
        [JsonProperty("driver_protocol", Required = Required.Always)]
        [JsonPropertyName("driver_protocol")]
        public DriverProtocolSchema DriverProtocol { get; set; } = new DriverProtocolSchema();

        [Required]
        [JsonProperty("baudrate", Required = Required.Always)]
        [JsonPropertyName("baudrate")]
        public uint DefaultBaudrate { get; set; } = 115200;
    
       

    }
}
