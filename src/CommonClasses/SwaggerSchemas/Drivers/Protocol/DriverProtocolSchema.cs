/*
 * Reports a driver's state to clients. DriverUsed is computed from DriverInstance, while the
 * instance, file name and registry entry stay out of the JSON.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace CommonClasses.SwaggerSchemas.Drivers.Protocol
{
    public class DriverProtocolSchema
    {
        /// <summary>
        /// Read-only and derived: true only when DriverInstance holds a non-whitespace string, so
        /// an instance of "  " gives false.
        /// </summary>
        [Required]
        [JsonProperty("driver_used", Required = Required.Always)]
        [JsonPropertyName("driver_used")]
        public bool DriverUsed { get { return !string.IsNullOrWhiteSpace(DriverInstance); } }

        [Required]
        [JsonProperty("driver_installed", Required = Required.Always)]
        [JsonPropertyName("driver_installed")]
        public bool DriverInstalled { get; set; }

        /// <summary>
        /// Starts empty, so DriverUsed is false until an instance is assigned.
        /// </summary>
        private string _driverInstance = string.Empty;
        /// <summary>
        /// Both ignore attributes keep this out of JSON despite the JsonProperty and
        /// JsonPropertyName names. The same holds for DriverFilename and DriverRegister.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        [Newtonsoft.Json.JsonIgnore]
        [JsonProperty("driver_instance", Required = Required.Always)]
        [JsonPropertyName("driver_instance")]
        public string DriverInstance { get => _driverInstance; set => _driverInstance = value; }

        [System.Text.Json.Serialization.JsonIgnore]
        [Newtonsoft.Json.JsonIgnore]
        [JsonProperty("driver_filename", Required = Required.Always)]
        [JsonPropertyName("driver_filename")]
        public string DriverFilename { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonIgnore]
        [Newtonsoft.Json.JsonIgnore]
        [JsonProperty("driver_register", Required = Required.Always)]
        [JsonPropertyName("driver_register")]
        public string DriverRegister { get; set; } = string.Empty;

        /// <summary>
        /// Unlike the register value above it, this command string is serialized.
        /// </summary>
        [JsonProperty("driver_register_command", Required = Required.Always)]
        [JsonPropertyName("driver_register_command")]
        public string DriverRegisterCommand { get; set; } = string.Empty;

        [Required]
        [JsonProperty("information", Required = Required.Always)]
        [JsonPropertyName("information")]
        public string Information { get; set; } = string.Empty;

    }
}
