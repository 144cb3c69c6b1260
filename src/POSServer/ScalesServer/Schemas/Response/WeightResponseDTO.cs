/*
 * Response envelope for a weight read: a success flag that is always required, and an optional
 * result holding weight, price and amount. Each property carries both Newtonsoft and
 * System.Text.Json names, so either serializer writes the same lowercase keys.
 */
using Newtonsoft.Json;
using System.Text.Json.Serialization;
using System.ComponentModel.DataAnnotations;


namespace POSServer.ScalesServer.Schemas.Response
{
    public class BaseResponseDTO
    {
        [JsonProperty(PropertyName = "success", Required = Required.Always)]
        [JsonPropertyName("success")]
        [Required]
        public bool Success { get; set; }

        /// <summary>
        /// Newtonsoft omits this when it is null, so an envelope without a result serializes as the
        /// success flag alone.
        /// </summary>
        [JsonProperty(PropertyName = "result", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        [JsonPropertyName("result")]
        public WeightResponse Result { get; set; }

    }
    public class WeightResponse
    { 
        [JsonProperty(PropertyName = "weight", Required = Required.Always)]
        [JsonPropertyName("weight")]
        [Required]
        public int Weight { get; set; }

        [JsonProperty(PropertyName = "price", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        [JsonPropertyName("price")]
        public uint Price { get; set; }

        [JsonProperty(PropertyName = "amount", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        [JsonPropertyName("amount")]
        public uint Amount { get; set; }
    }
}
