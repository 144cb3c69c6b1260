namespace CommonClasses
{
    using System = global::System;
    using Newtonsoft.Json;

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "10.3.1.0 (Newtonsoft.Json v11.0.0.0)")]
    public class Merchant 
    {
        [JsonProperty("id", Required = Newtonsoft.Json.Required.Always)]
        public string id { get; set; } = string.Empty;

        [JsonProperty("name", Required = Newtonsoft.Json.Required.Default)]
        public string name { get; set; } = string.Empty;

    }

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "10.3.1.0 (Newtonsoft.Json v11.0.0.0)")]
    public class Merchants 
    {
        [JsonProperty("merchants", Required = Newtonsoft.Json.Required.Always)]
        public Merchant[] merchants { get; set; } = new Merchant[] {};

    }
}
