namespace CommonClasses
{
    using System = global::System;
    using Newtonsoft.Json;
    using POSServer.Interface;

    /// <summary>
    /// Reply of a terminal operation; success stays false until a driver marks it done.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "10.3.1.0 (Newtonsoft.Json v11.0.0.0)")]
    public class BaseResponseDTO
    {
        [JsonProperty("success", Required = Newtonsoft.Json.Required.Always)]
        public bool success { get; set; }

        [JsonProperty("terminal_status", Required = Newtonsoft.Json.Required.Default)]
        public TerminalStatuses terminalStatus { get; set; }

        [JsonProperty("code", Required = Newtonsoft.Json.Required.Default)]
        public int code { get; set; }

        [JsonProperty("error", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string error { get; set; }

        [JsonProperty("msg", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string msg { get; set; }

        [JsonProperty("result", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public ResponseDTO result { get; set; }
    }

    /// <summary>
    /// Error reply; result may carry the partly filled operation data.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "10.3.1.0 (Newtonsoft.Json v11.0.0.0)")]
    public class ErrorResponse
    {
        [JsonProperty("success", Required = Newtonsoft.Json.Required.Always)]
        public bool success { get; set; }

        [JsonProperty("code", Required = Newtonsoft.Json.Required.Default)]
        public int code { get; set; }

        [JsonProperty("error", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string error { get; set; }

        [JsonProperty("description", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string description { get; set; }

        [JsonProperty("result", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public object result { get; set; }
    }
}
