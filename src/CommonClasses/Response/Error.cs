using Swashbuckle.AspNetCore.Annotations;




namespace CommonClasses.Response
{
    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "10.3.1.0 (Newtonsoft.Json v11.0.0.0)")]
    [SwaggerSchema("ErrorResponse")]
    public  class Error
    {
        private string _error = string.Empty;

        [Newtonsoft.Json.JsonProperty("success", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public bool success { get; set; }
        
        /// <summary>
        /// Код помилки
        /// </summary>
        [Newtonsoft.Json.JsonProperty("code", Required = Newtonsoft.Json.Required.Always)]
        public int code { get; set; }

        /// <summary>
        /// Опис помилки
        /// </summary>
        [Newtonsoft.Json.JsonProperty("error", Required = Newtonsoft.Json.Required.Always)]
        [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
        public  string error
        {
            get
            {
                return (!string.IsNullOrWhiteSpace(_error)) ? _error : description;
            }
            set
            {
                _error = value;
            }
        }

        /// <summary>
        /// Додаткове повідомлення про помилку
        /// </summary>
        [Newtonsoft.Json.JsonProperty("description", Required = Newtonsoft.Json.Required.Always)]
        [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
        public  string description { get; set; } = string.Empty;

        /// <summary>
        /// Результат виконання операції
        /// </summary>
        [Newtonsoft.Json.JsonProperty("result", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public object result { get; set; }


    }
}
