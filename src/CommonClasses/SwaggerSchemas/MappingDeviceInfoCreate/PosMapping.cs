/*
 * Defines a three-level JSON tree for bank device mappings: the root lists banks, each bank lists
 * its mapped devices, and each device lists its POS protocols.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using CommonClasses.SwaggerSchemas.Devices.POS;
using System.Text.Json.Serialization;
using System.ComponentModel.DataAnnotations;

namespace CommonClasses.SwaggerSchemas.MappingDeviceInfoCreate
{
    public class MappingDeviceInfoCreate
    {

        [Required]
        [JsonProperty("bank_devices", Required = Required.Always)]
        [JsonPropertyName("bank_devices")]
        public List<BankDevicesInfo> BankDevicesInfo { get; set; } = new List<BankDevicesInfo>();


    }


    /// <summary>
    /// Middle level of the tree: one device within a bank, holding the protocols it supports.
    /// Protocols starts as an empty list.
    /// </summary>
    public class MappingDeviceInfo
    {
        [Required]
        [JsonProperty("value", Required = Required.Always)]
        [JsonPropertyName("value")]
        public string Value { get; set; }

        [Required]
        [JsonProperty("description", Required = Required.Always)]
        [JsonPropertyName("description")]
        public string Description { get; set; }


        [Required]
        [JsonProperty("protocols", Required = Required.Always)]
        [JsonPropertyName("protocols")]
        public List<POSProtocolSchema> Protocols { get; set; } = new List<POSProtocolSchema>();


    }

    /// <summary>
    /// Top-level entry inside MappingDeviceInfoCreate, naming one bank by value and description.
    /// </summary>
    public class BankDevicesInfo
    {
        [Required]
        [JsonProperty("value", Required = Required.Always)]
        [JsonPropertyName("value")]
        public string Value { get; set; }

        [Required]
        [JsonProperty("description", Required = Required.Always)]
        [JsonPropertyName("description")]
        public string Description { get; set; }

        /// <summary>
        /// Has no initializer, unlike the other lists in this file, so it is null until assigned.
        /// </summary>
        [Required]
        [JsonProperty("mapping_devices_info", Required = Required.Always)]
        [JsonPropertyName("mapping_devices_info")]
        public List<MappingDeviceInfo> MappingDevices { get; set; }


    }

}
