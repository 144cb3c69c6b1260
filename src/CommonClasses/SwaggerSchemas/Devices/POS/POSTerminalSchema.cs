/*
 * Pairs a device description with its merchant list for JSON output, while the USB data travels
 * alongside in memory only.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using CommonClasses.TerminalsData;
using Newtonsoft.Json;

namespace CommonClasses.SwaggerSchemas.Devices.POS
{
    /// <summary>
    /// Описание пристрою
    /// </summary>
    public class POSTerminalSchema
    {
        
        /// <summary>
        /// Excluded from both serializers. Like Device and Merchants it starts non-null, and
        /// Merchants starts as an empty array that serializes as [].
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        [Newtonsoft.Json.JsonIgnore]
        public DeviceDataUSB DeviceUSB { get; set; } = new DeviceDataUSB();
        /// <summary>
        /// Описание POS пристрою
        /// </summary>
        [Required]
        [JsonProperty("device", Required = Required.Always)]
        [JsonPropertyName("device")]
        public DeviceDTO Device { get; set; } = new DeviceDTO();
              

        /// <summary>
        /// Банк
        /// </summary>
        [Required]
        [JsonProperty("merchants", Required = Required.Always)]
        [JsonPropertyName("merchants")]
        public Merchant[] Merchants { get; set; } = new Merchant[0];             


    }
}
