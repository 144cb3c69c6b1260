namespace CommonClasses
{
    using System = global::System;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;
    using CommonClasses.Devices.Transport.ConnectProperties.POS;

    /// <summary>
    /// A registered POS terminal as kept in config.json.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "10.3.1.0 (Newtonsoft.Json v11.0.0.0)")]
    public class DeviceDTO
    {
        [JsonProperty("id")]
        public string id { get; set; }

        [JsonProperty("name")]
        public string name { get; set; }

        [JsonProperty("type")]
        [JsonConverter(typeof(StringEnumConverter))]
        public DeviceType type { get; set; }

        [JsonProperty("model")]
        [JsonConverter(typeof(StringEnumConverter))]
        public DeviceModel model { get; set; }

        [JsonProperty("protocol")]
        [JsonConverter(typeof(StringEnumConverter))]
        public ProtocolType protocol { get; set; }

        [JsonProperty("properties")]
        public POSConnectPropertiesBase properties { get; set; }

        [JsonProperty("connected")]
        public bool connected { get; set; }

        [JsonProperty("codeRegistation")]
        public string codeRegistation { get; set; }

        [JsonProperty("BankName")]
        public string BankName { get; set; }

        [JsonProperty("verifyPaymentSystem")]
        public bool verifyPaymentSystem { get; set; }
    }

    /// <summary>
    /// Purchase request; amounts are in minor units.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "10.3.1.0 (Newtonsoft.Json v11.0.0.0)")]
    public class PerformPurchaseDTO
    {
        [JsonProperty("id")]
        public string id { get; set; }

        [JsonProperty("amount")]
        public uint amount { get; set; }

        [JsonProperty("discount")]
        public uint discount { get; set; }

        [JsonProperty("discountedAmount")]
        public ulong discountedAmount { get; set; }

        [JsonProperty("amountOfParts")]
        public int amountOfParts { get; set; }

        [JsonProperty("step")]
        public uint? step { get; set; }

        [JsonProperty("merchant_id")]
        public string merchant_id { get; set; }

        [JsonProperty("RequireAck")]
        public bool RequireAck { get; set; }
    }

    /// <summary>
    /// Cancel request: a refund by rrn or a void by invoice number.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "10.3.1.0 (Newtonsoft.Json v11.0.0.0)")]
    public class PerformVoidDTO
    {
        [JsonProperty("id")]
        public string id { get; set; }

        [JsonProperty("amount")]
        public uint amount { get; set; }

        [JsonProperty("discount")]
        public uint discount { get; set; }

        [JsonProperty("merchant_id")]
        public string merchant_id { get; set; }

        [JsonProperty("rrn")]
        public string rrn { get; set; }

        [JsonProperty("invoicenum")]
        public string invoicenum { get; set; } = string.Empty;

        [JsonProperty("auth_code")]
        public string auth_code { get; set; }

        [JsonProperty("RequireAck")]
        public bool RequireAck { get; set; }
    }
}
