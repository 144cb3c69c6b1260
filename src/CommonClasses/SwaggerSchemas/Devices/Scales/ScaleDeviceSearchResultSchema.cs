using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using CommonClasses.ScalesServer.Devices;
using CommonClasses.SwaggerSchemas.Devices.Scales;
using Newtonsoft.Json;
using Swashbuckle.AspNetCore.Annotations;

namespace CommonClasses.SwaggerSchemas.Devices.Scales
{
    //Информация о накденных девайсов на сервере (данные мапинга + данные о девайсе которые получили с самого девайсе
    public class ScaleDeviceSearchResultSchema : DeviceSearchResultSchema
    {          

        /// <summary>
        /// Serialized next to the inherited "usb_devices" list.
        /// </summary>
        [Required]
        [JsonProperty("scale_devices", Required = Required.Always)]
        [JsonPropertyName("scale_devices")]
        public List<ScaleDeviceDTO> ScaleDevices { get; set; } = new List<ScaleDeviceDTO>();

           
        
    }
}
