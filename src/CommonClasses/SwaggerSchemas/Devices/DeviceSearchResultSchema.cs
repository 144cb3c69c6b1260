using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using CommonClasses.ScalesServer.Devices;
using CommonClasses.SwaggerSchemas.Devices.Scales;
using CommonClasses.TerminalsData;
using Newtonsoft.Json;
using Swashbuckle.AspNetCore.Annotations;

namespace CommonClasses.SwaggerSchemas.Devices
{
    //Информация о накденных девайсов на сервере (данные мапинга + данные о девайсе которые получили с самого девайсе
    public class DeviceSearchResultSchema
    {
        /// <summary>
        /// Перечень найденных USB устройств: 
        /// - баланс терминалов
        /// - принтеров
        /// - сканеров
        /// </summary>
        [Required]
        [JsonProperty("usb_devices", Required = Required.Always)]
        [JsonPropertyName("usb_devices")]
        public List<DeviceDataUSB> DevicesUSB { get; set; } = new List<DeviceDataUSB>();

     
    }
}
