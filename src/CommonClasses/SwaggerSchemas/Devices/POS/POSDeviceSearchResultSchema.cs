using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using CommonClasses.SwaggerSchemas.Devices.POS;
using CommonClasses.TerminalsData;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Swashbuckle.AspNetCore.Annotations;


namespace CommonClasses.SwaggerSchemas.Devices.POS
{
    //Информация о накденных девайсов на сервере (данные мапинга + данные о девайсе которые получили с самого девайсе
    public class POSDeviceSearchResultSchema : DeviceSearchResultSchema
    {          

        /// <summary>
        /// Serialized next to the inherited "usb_devices" list.
        /// </summary>
        [Required]
        [JsonProperty("pos_devices", Required = Required.Always)]
        [JsonPropertyName("pos_devices")]
        public List<POSTerminalSchema> POSTerminals { get; set; } = new List<POSTerminalSchema>();

    }
}
