/*
 * Body of a weight request with one optional field, price. Required.Default lets the key be
 * absent, and Price then stays 0.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

using CommonClasses.ScalesServer.Devices.ConnectProperties;
using CommonClasses.ScalesServer.Devices;

namespace POSServer.ScalesServer.Schemas.Request
{
    /// <summary>
    /// WeightRequest
    /// </summary>
    public class WeightRequest
    {
        [JsonProperty(PropertyName = "price", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public uint Price { get; set; }
    }
}
