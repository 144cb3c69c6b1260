/*
 * Turns a Result into the HTTP response of a controller. It sets JSON content type and a status
 * code, then picks the final status and the text to serialize from the Result's runtime type, its
 * Success flag and the shape of its data. Any payload that serializes to null, and any exception,
 * is replaced by a 503 body holding an Error whose success is false. The JSON is then written to
 * the response body and logged. The return value is false only when an exception forced that
 * fallback.
 */
using CommonClasses;
using CommonClasses.Response;
using CommonClasses.ScalesServer.Devices;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using POSServer.ScalesServer.Schemas.Response;
using Serilog;
using System;
using System.Collections.Generic;
using System.Text;

namespace POSServer.ScalesServer.Controllers
{
    internal static class Response
    {
        /// <summary>
        /// Установить текст ответа и статус код в контроллере.
        /// </summary>
        /// <param name="controller">Контроллер на котором нужно установить ответ.</param>
        /// <param name="res">Результат.</param>
        /// <param name="StatusCode">Статус код.</param>
        /// <returns>True - ответ сформирован без ошибок, False - при формировании ответа произошла ошибка.</returns>
        public static bool SetHttpResponse(this ControllerContext controller, Result res, int StatusCode = 200)
        {
            bool result = true;

            var httpContext = controller.HttpContext;

            httpContext.Response.ContentType = "application/json";

            // The argument is only a starting value: every typed case below overwrites it. It
            // survives only for a successful untyped Result whose data is neither a dictionary nor
            // an array of dictionaries.
            httpContext.Response.StatusCode = StatusCode;

            string msgobj = string.Empty;
            try
            {
                // The inner handler catches every exception, so the outer one runs only if the
                // inner handler itself throws, for example while logging or while serializing the
                // fallback Error.
                try
                {
                    // Cases are tested top to bottom and the first matching Result<T> wins. Each
                    // typed case serializes only the payload from GetData(), not the Result
                    // wrapper.
                    switch(res)
                    {
                        case Result<CommonClasses.BaseResponseDTO> r:   // 200
                            httpContext.Response.StatusCode = 200;
                            msgobj = JsonConvert.SerializeObject(r.GetData());
                            break;

                        case Result<ResponseDTO> r:                 // 200
                            httpContext.Response.StatusCode = 200;
                            msgobj = JsonConvert.SerializeObject(r.GetData());
                            break;

                        case Result<ResponseBase> r:                // 200
                            httpContext.Response.StatusCode = 200;
                            msgobj = JsonConvert.SerializeObject(r.GetData());
                            break;

                        case Result<ScaleDeviceDTO[]> r:              // 200
                            httpContext.Response.StatusCode = 200;
                            msgobj = JsonConvert.SerializeObject(r.GetData());
                            break;

                        // Client errors are split: HTTPValidationError gives 400 and
                        // ValidationError gives 422.
                        case Result<HTTPValidationError> r:         // 400
                            httpContext.Response.StatusCode = 400;
                            msgobj = JsonConvert.SerializeObject(r.GetData());
                            break;

                        case Result<ValidationError> r:             // 422
                            httpContext.Response.StatusCode = 422;
                            msgobj = JsonConvert.SerializeObject(r.GetData());
                            break;

                        case Result<ErrorResponse> r:               // 503
                            httpContext.Response.StatusCode = 503;
                            msgobj = JsonConvert.SerializeObject(r.GetData());
                            break;

                        case Result<Error> r:                       // 503
                            httpContext.Response.StatusCode = 503;
                            msgobj = JsonConvert.SerializeObject(r.GetData());
                            break;

                        // Reached for a null res, or for a Result whose type matches none of the
                        // typed cases above.
                        default:
                            if(res == null)                         // 503
                            {
                                httpContext.Response.StatusCode = 503;
                                msgobj = JsonConvert.SerializeObject(new Error() { success=false });
                            }
                            else
                            {
                                if (res.Success)
                                {
                                    // An array of dictionaries is checked before a single
                                    // dictionary; either way only the raw data is serialized,
                                    // without the Result wrapper.
                                    var dictionaries = res.ResultData as Dictionary<string, object>[];

                                    if (dictionaries != null)               // 200
                                    {
                                        httpContext.Response.StatusCode = 200;
                                        msgobj = JsonConvert.SerializeObject(dictionaries);
                                    }
                                    else
                                    {
                                        var dictionary = res.ResultData as Dictionary<string, object>;

                                        if (dictionary != null)             // 200
                                        {
                                            httpContext.Response.StatusCode = 200;
                                            msgobj = JsonConvert.SerializeObject(dictionary);
                                        }
                                        else
                                        {
                                            // For any other successful data the whole Result
                                            // object is serialized, and the status code stays as
                                            // passed in, e.g. the default 200.
                                            msgobj = JsonConvert.SerializeObject(res);
                                        }
                                    }
                                }
                                else
                                {
                                    // A failed untyped Result becomes 500, with the whole Result
                                    // as the body.
                                    httpContext.Response.StatusCode = 500;
                                    msgobj = JsonConvert.SerializeObject(res);
                                }
                            }
                            break;
                    }

                    // A null payload serializes to the text "null". For example, a
                    // Result<ErrorResponse> whose GetData() is null ends here and is replaced by
                    // 503 with an Error whose success is false.
                    if (msgobj.Equals("null"))
                    {
                        httpContext.Response.StatusCode = 503;
                        msgobj = JsonConvert.SerializeObject(new Error() { success = false });
                    }
                }
                catch (System.Exception e)
                {
                    Log.Fatal(e.Message ?? string.Empty);

                    httpContext.Response.StatusCode = 503;
                    msgobj = JsonConvert.SerializeObject(new Error() { success = false });

                    // False tells the caller that the body is the fallback error, not the
                    // serialized result.
                    result = false;
                }
            }
            catch (Exception ex)
            {
                Log.Fatal(ex.Message ?? string.Empty);

                httpContext.Response.StatusCode = 503;
                msgobj = JsonConvert.SerializeObject(new Error() { success = false });

                result = false;
            }

            if(!string.IsNullOrEmpty(msgobj))
            {
                // The text is written as UTF-8 bytes directly to the response body, after the
                // status code and content type are final.
                var msg = Encoding.UTF8.GetBytes(msgobj);
                httpContext.Response.Body.Write(msg, 0, msg.Length);
            }

            var logMsg = $"Return: StatusCode {httpContext.Response.StatusCode}; Content > {msgobj}";

            // Only status 200 logs at Information. Every other status, including the 500 and 503
            // fallbacks, logs at Error with the full body text.
            if (httpContext.Response.StatusCode == 200)
            {
                Log.Information(logMsg);
            }
            else
            {
                Log.Error(logMsg);
            }

            return result;
        }
    }
}
