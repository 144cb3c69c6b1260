using Newtonsoft.Json;

namespace CommonClasses
{
    /// <summary>
    /// Outcome of a command. Ok(x) and Fail(x) build a Result&lt;T&gt; for the static type of x, so
    /// reply writers can pick the status code from the runtime type; the payload is kept for both.
    /// </summary>
    public class Result
    {
        public bool Success { get; protected set; }
        public string Error { get; protected set; }
        public int? ErrorCode { get; protected set; }
        public string Description { get; set; }
        public object ResultData { get; protected set; }

        public static Result Ok() => new Result { Success = true };

        public static Result<T> Ok<T>(T value) => new Result<T>(value) { Success = true };

        public static Result Fail(string message) => new Result { Success = false, Error = message };

        public static Result<T> Fail<T>(string message) => new Result<T>(default) { Success = false, Error = message };

        public static Result<T> Fail<T>(T value, int? code = null) => new Result<T>(value) { Success = false, ErrorCode = code };

        /// <summary>
        /// The result as JSON text, which the controllers write as a reply body.
        /// </summary>
        public override string ToString() => JsonConvert.SerializeObject(this);
    }

    public class Result<T> : Result
    {
        internal Result(T value)
        {
            ResultData = value;
        }

        public T GetData() => ResultData is T value ? value : default;
    }

    public static class ResultExtensions
    {
        /// <summary>
        /// The BaseResponseDTO a result carries; an ErrorResponse is turned into a failed one that
        /// keeps its code, and a plain result gives its own success, code and texts.
        /// </summary>
        public static BaseResponseDTO ToBaseResponseDTO(this Result result)
        {
            switch (result)
            {
                case Result<BaseResponseDTO> r when r.GetData() != null:
                    return r.GetData();
                case Result<ErrorResponse> r when r.GetData() != null:
                    var err = r.GetData();
                    return new BaseResponseDTO
                    {
                        success = false,
                        code = err.code,
                        error = err.description,
                        msg = err.error,
                        result = err.result as ResponseDTO ?? (err.result as BaseResponseDTO)?.result
                    };
                default:
                    return new BaseResponseDTO
                    {
                        success = result?.Success ?? false,
                        code = result?.ErrorCode ?? 0,
                        error = result?.Error,
                        msg = result?.Description
                    };
            }
        }
    }
}
