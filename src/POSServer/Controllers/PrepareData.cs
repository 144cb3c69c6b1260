/*
 * Writes a Result from a controller action to the HTTP response as JSON. SetResponse picks the
 * status code from the generic type of the Result: payload types get 200, validation errors 400 or
 * 422, and ErrorResponse 503. The default branch chooses between 200 and 404 from the Result's
 * Success flag, and any exception while building the body turns into a 503 ErrorResponse. The body
 * is then written and logged, and the method returns false only when that exception path ran.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Http;
using CommonClasses;
using Serilog;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Newtonsoft.Json.Converters;
using CommonClasses.SwaggerSchemas.Devices.POS;
using POSServer.DataStorage;
using POSServer.Interface;
using CommonClasses.SwaggerSchemas.Devices.Scales;
using CommonClasses.SwaggerSchemas.MappingDeviceInfoCreate;
using CommonClasses.SwaggerSchemas.Drivers.Protocol;

namespace POSServer.Controllers
{
    static class PrepareData
    {
        /// <summary>
        /// Sets ContentType and StatusCode before writing the body, so it has to run before
        /// anything else starts the response.
        /// </summary>
        public static async Task<bool> SetResponse(Result res, HttpContext context, string lang = "ua")
        {
            bool setResponse = true;
            context.Response.ContentType = "application/json";
            string jsonResult = string.Empty;
            try
            {
                switch (res)
                {
                    // These first cases serialize only the Result's data, so the client receives
                    // the payload itself.
                    case Result<BaseResponseDTO> result:
                        {
                            context.Response.StatusCode = 200;
                            jsonResult = JsonConvert.SerializeObject(result.GetData());
                            break;
                        }
                    case Result<ResponseDTO> result:
                        {
                            context.Response.StatusCode = 200;
                            jsonResult = JsonConvert.SerializeObject(result.GetData());
                            break;
                        }
                    case Result<Merchants> result:
                        {
                            context.Response.StatusCode = 200;
                            jsonResult = JsonConvert.SerializeObject(result.GetData());
                            break;
                        }
                    case Result<CommonClasses.Response.HTTPValidationError> result:
                        {
                            context.Response.StatusCode = 400;
                            jsonResult = JsonConvert.SerializeObject(result.GetData());
                            break;
                        }
                    case Result<CommonClasses.Response.ValidationError> result:
                        {
                            context.Response.StatusCode = 422;
                            jsonResult = JsonConvert.SerializeObject(result.GetData());
                            break;
                        }
                    case Result<ErrorResponse> result:
                        {
                            context.Response.StatusCode = 503;
                            jsonResult = JsonConvert.SerializeObject(result.GetData());
                            break;
                        }
                    case Result<DeviceDTO[]> result:
                        {
                            // Device lists are the only case written with StringEnumConverter, so
                            // their enum members appear as names rather than numbers.
                            context.Response.StatusCode = 200;
                            jsonResult = JsonConvert.SerializeObject(
                                result.GetData(), Formatting.None,
                                new JsonSerializerSettings { Converters = new List<JsonConverter> { new StringEnumConverter() } });
                            break;
                        }
                    // From here on, the whole Result object is serialized with its wrapper, not
                    // just GetData().
                    case Result<DriverProtocolSchema> result:
                        {
                            context.Response.StatusCode = 200;
                            jsonResult = JsonConvert.SerializeObject(result);
                            break;
                        }
                    case Result<POSTerminalSchema[]> result:
                        {
                            context.Response.StatusCode = 200;
                            jsonResult = JsonConvert.SerializeObject(result);
                            break;
                        }
                    case Result<POSDeviceSearchResultSchema> result:
                        {
                            context.Response.StatusCode = 200;
                            jsonResult = JsonConvert.SerializeObject(result);
                            break;
                        }
                    case Result<ScaleDeviceSearchResultSchema> result:
                        {
                            context.Response.StatusCode = 200;
                            jsonResult = JsonConvert.SerializeObject(result);
                            break;
                        }
                    case Result<MappingDeviceInfoCreate> result:
                        {
                            context.Response.StatusCode = 200;
                            jsonResult = JsonConvert.SerializeObject(result);
                            break;
                        }
                    case Result<ExceptionAdditionalData[]> result:
                        {
                            context.Response.StatusCode = 200;
                            jsonResult = JsonConvert.SerializeObject(result);
                            break;
                        }

                    // Reached for the non-generic Result and for any generic Result whose type is
                    // not listed above. The check below holds whenever res is not null.
                    default:
                        if (res is Result)
                        {
                            Result r = res;
                            if (r.Success)
                            {
                                // An array of dictionaries is written as is. Any other data is
                                // replaced by a BaseResponseDTO that carries only success and the
                                // Description text.
                                if (r.ResultData is Dictionary<string, object>[] resDatas)
                                {
                                    jsonResult = JsonConvert.SerializeObject(resDatas);
                                }
                                else
                                {
                                    BaseResponseDTO br = new BaseResponseDTO() { success = true, msg = r.Description };
                                    jsonResult = JsonConvert.SerializeObject(br);
                                }
                                context.Response.StatusCode = 200;
                            }
                            else
                            {
                                // Falls back to the generic exception code when the Result has no
                                // ErrorCode. Any failed Result maps to 404 here, whatever its
                                // cause.
                                ErrorResponse br = new ErrorResponse()
                                {
                                    success = false,
                                    code = r.ErrorCode ?? TerminalStatuses.Exception.Code(),
                                    description = r.Error
                                };
                                context.Response.StatusCode = 404;
                                jsonResult = JsonConvert.SerializeObject(br);
                            }
                        }
                        else
                        {
                            if (res is Result)
                            {
                                context.Response.StatusCode = 500;
                            }
                            jsonResult = JsonConvert.SerializeObject(res);
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                // Takes the code and texts from the exception's additional data and forces status
                // 503. The false return tells the caller that this path ran.
                Log.Fatal(ex.Message ?? "");

                context.Response.StatusCode = 503;
                ExceptionAdditionalData ead = ex.AdditionalData();
                jsonResult = JsonConvert.SerializeObject(
                    new ErrorResponse()
                    {
                        success = false,
                        code = ead.ErrorCode,
                        description = ead.ErrorMessage,
                        error = ead.ErrorDescription
                    }
                );
                setResponse = false;
            }

            // Empty only if no branch assigned a body; "{}" keeps the response valid JSON.
            if (string.IsNullOrEmpty(jsonResult))
            {
                jsonResult = "{}";
            }
            await context.Response.WriteAsync(jsonResult);
            string msg = $"Return: StatusCode {context.Response.StatusCode}; Content > {jsonResult}";
            // Logs the full body, at information level for 200 and at error level for any other
            // status.
            if (context.Response.StatusCode == 200)
            {
                Log.Information(msg);
            }
            else
            {
                Log.Error(msg);
            }

            return setResponse;
        }
    }
}
