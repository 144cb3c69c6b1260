using System.ComponentModel;
using System.Text.Json;
using Newtonsoft.Json;

namespace CommonClasses.Response
{
    public class ResponseBase
    {
        /// <summary>
        /// Статус успішного виконання операції. При значенні False дані про помилку повертаються в полях "code", "error" та додатково "message"
        /// </summary>
        [Description("Статус успішного виконання операції. При значенні False дані про помилку повертаються в полях \"code\", \"error\" та додатково \"message\"")]
        [JsonProperty("success", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public bool Success    { get; set; } = true;
        
        /// <summary>
        /// Код помилки
        /// </summary>
        [Description("Код помилки")]
        [JsonProperty("code", Required = Required.Default)]
        public int ErrorCode { get; set; }

        /// <summary>
        /// Опис помилки
        /// </summary>
        [Description("Опис помилки")]
        [JsonProperty("error", Required = Required.Default)]
        public string ErrorDescription  { get; set; } = string.Empty;

        /// <summary>
        /// Додаткове повідомлення про помилку
        /// </summary>
        [Description("Додаткове повідомлення про помилку")]
        [JsonProperty("message", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Результат виконання операції
        /// </summary>
        [Description("Результат виконання операції")]
        [JsonProperty("result", Required = Required.Always, NullValueHandling = NullValueHandling.Ignore)]
        public IResponseResult OperationResult { get; set; }

    }
}
