namespace CommonClasses
{
    using System = global::System;
    using Newtonsoft.Json;
    using System.ComponentModel.DataAnnotations;
    using Newtonsoft.Json.Converters;

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "10.3.1.0 (Newtonsoft.Json v11.0.0.0)")]
    public class AckMessage
    {
        [JsonProperty("type_ack", Required = Newtonsoft.Json.Required.Always)]
        [JsonConverter(typeof(StringEnumConverter))]
        [Required(AllowEmptyStrings = false)]
        public TypeAck type_ack { get; set; }

    }
}
