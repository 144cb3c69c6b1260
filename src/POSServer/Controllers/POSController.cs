/*
 * Serves an ASP.NET Core HTTP API for POS terminals: it lists, registers, deletes and saves device
 * configurations, searches and queries terminals, and runs purchase, cancel, batch and settlement
 * commands. Most actions first log the request line. They then check whether the request is a
 * WebSocket upgrade and, if it is, pass the whole HttpContext to
 * WebSocketService.WebSocketHandler.Acceptor. Otherwise the work goes to ServiceCommand or
 * Program.deviceConfig, which hand back a Result. That Result is written to the response by the
 * private SetResponse, which picks a status code from the Result's concrete type, or by
 * PrepareData.SetResponse. A few actions set the status and write JSON bytes to the body
 * themselves, and lasting state lives in Program.devices and Program.deviceConfig rather than in
 * the controller.
 */
using CommonClasses;
using CommonClasses.Devices.Transport;
using CommonClasses.SwaggerSchemas.MappingDeviceInfoCreate;
using CommonClasses.SwaggerSchemas.Devices.POS;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using POSServer.Interface;
using Serilog;
using Swashbuckle.AspNetCore.Annotations;
using Swashbuckle.AspNetCore.Filters;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using POSServer.Swagger;

namespace POSServer.Controllers
{
    /// <summary>
    /// [ApiController] makes ASP.NET Core reject a request with an automatic 400 when model binding
    /// or validation fails, before the action runs. The Route template applies only to action
    /// templates that do not start with a slash. For example, "setup_map" becomes
    /// /api/POS/setup_map, while "/api/devices" is used exactly as written.
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    [Produces("application/json")]
    public class POSController : Controller
    {
        /// <summary>
        /// Turns a Result into the HTTP response using its concrete generic type: BaseResponseDTO,
        /// ResponseDTO and Merchants give 200, HTTPValidationError gives 400, ValidationError gives
        /// 422, ErrorResponse gives 503, and any other non-null Result gives 500. For the typed
        /// cases only the payload from GetData is serialized, not the wrapper. The body is written
        /// with a synchronous Write, and the outcome is logged. It returns false only when
        /// serialization or status setting threw.
        /// </summary>
        private bool SetResponse(Result res, ControllerContext controller)
        {
            // Stays true on every path except the catch block, so the return value reports whether
            // the normal mapping finished.
            bool setResponse = true;
            HttpContext context = controller.HttpContext;
            // The content type is set before the switch, so error bodies built below are labelled
            // as JSON as well.
            context.Response.ContentType = "application/json";
            var jsonResult = string.Empty;
            try
            {
                // Type patterns are tested in order and the first match wins. A Result whose type
                // argument is none of the listed types falls to default.
                switch (res)
                {
                    // Success payloads get 200 and only the data object returned by GetData is
                    // sent, not the Result wrapper.
                    case Result<BaseResponseDTO> result:
                        context.Response.StatusCode = 200;
                        jsonResult = JsonConvert.SerializeObject(result.GetData());
                        break;
                    case Result<ResponseDTO> result:
                        context.Response.StatusCode = 200;
                        jsonResult = JsonConvert.SerializeObject(result.GetData());
                        break;
                    case Result<Merchants> result:
                        context.Response.StatusCode = 200;
                        jsonResult = JsonConvert.SerializeObject(result.GetData());
                        break;
                    // HTTPValidationError maps to 400 Bad Request.
                    case Result<CommonClasses.Response.HTTPValidationError> result:
                        context.Response.StatusCode = 400;
                        jsonResult = JsonConvert.SerializeObject(result.GetData());
                        break;
                    // ValidationError maps to 422 Unprocessable Entity, matching the 422 response
                    // documented on the purchase and cancel actions.
                    case Result<CommonClasses.Response.ValidationError> result:
                        context.Response.StatusCode = 422;
                        jsonResult = JsonConvert.SerializeObject(result.GetData());
                        break;
                    // ErrorResponse maps to 503, the status the actions document for terminal or
                    // service errors.
                    case Result<ErrorResponse> result:
                        context.Response.StatusCode = 503;
                        jsonResult = JsonConvert.SerializeObject(result.GetData());
                        break;
                    // For a non-null Result of any other type the whole object is serialized with
                    // a 500 status. For a null res the status is left as it was, and the
                    // serialized text is "null", which the next check replaces.
                    default:
                        if (res != null)
                        {
                            context.Response.StatusCode = 500;
                        }
                        jsonResult = JsonConvert.SerializeObject(res);
                        break;
                }
                // Newtonsoft.Json writes a null reference as the literal text "null". This check
                // therefore covers both a null res and a typed Result whose GetData returned null.
                // For example, a Result<Merchants> holding no data would otherwise go out as 200
                // with the body null; here it becomes 503 with a TerminalStatuses.Error body whose
                // description ends in "=> Result is null".
                if (jsonResult.Equals("null"))
                {
                    context.Response.StatusCode = 503;
                    jsonResult = JsonConvert.SerializeObject(new ErrorResponse
                    {
                        success = false,
                        code = TerminalStatuses.Error.Code(),
                        description = $"{TerminalStatuses.Error.Description("ua")} => Result is null",
                        error = TerminalStatuses.Error.DescriptionAdditional("ua"),
                    });
                }
            }
            catch (Exception exception)
            {
                // The message is logged at Fatal level. The fallback to "" keeps the Log.Fatal
                // argument non-null.
                Log.Fatal(exception.Message ?? "");
                // Any exception while mapping or serializing turns into 503. The exception text is
                // appended to the Exception status description.
                context.Response.StatusCode = 503;
                jsonResult = JsonConvert.SerializeObject(new ErrorResponse
                {
                    success = false,
                    code = TerminalStatuses.Exception.Code(),
                    description = $"{TerminalStatuses.Exception.Description("ua")} => {exception.Message}",
                    error = TerminalStatuses.Exception.DescriptionAdditional("ua"),
                });
                // Only this path returns false, after the replacement error body has been
                // prepared.
                setResponse = false;
            }
            // The body is written only when there is text, and this write happens after the
            // try/catch. An exception thrown by the write itself is therefore not turned into an
            // error response here.
            if (!string.IsNullOrEmpty(jsonResult))
            {
                // The JSON string is encoded as UTF-8 bytes and written straight to the response
                // stream, bypassing MVC output formatters.
                byte[] b = Encoding.UTF8.GetBytes(jsonResult);
                context.Response.Body.Write(b, 0, b.Length);
            }
            // The logged line holds both the final status and the full JSON body, for example
            // "Return: StatusCode 422; Content > {...}".
            var msg = string.Format("Return: StatusCode {0}; Content > {1}", context.Response.StatusCode, jsonResult);
            // Only a 200 status is logged as Information. Every other status (400, 422, 500, 503,
            // or whatever a null Result left in place) is logged as Error.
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

        /// <summary>
        /// Plain GET /api/test returns a fixed text through Ok. It is hidden from the API explorer,
        /// so it does not appear in Swagger.
        /// </summary>
        [HttpGet("/api/test")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [ProducesResponseType(200)]
        public IActionResult Test()
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            return Ok("This is an HTTP GET request");
        }

        /// <summary>
        /// This action shares the absolute template /api/test with Test. Order = 1 ranks it after
        /// Test's route, because lower Order values take precedence in attribute routing.
        /// </summary>
        [HttpGet]
        [Route("/api/test", Order = 1)]
        [ApiExplorerSettings(IgnoreApi = true)]
        public async Task TestWebSocket() // GET /api/test used for WebSockets
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            // When the request is not a WebSocket upgrade, the action only sets 400 and writes no
            // body.
            if (HttpContext.WebSockets.IsWebSocketRequest)
            {
                await WebSocketService.WebSocketHandler.Acceptor(ControllerContext.HttpContext);
            }
            else
            {
                HttpContext.Response.StatusCode = 400;
            }
        }

        /// <summary>
        /// Hidden from Swagger. A WebSocket upgrade is handed to the Acceptor; the status and
        /// success body are then written after that branch.
        /// </summary>
        [HttpGet("/api/get")]
        [ApiExplorerSettings(IgnoreApi = true)]
        public async Task Get()
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            HttpContext context = ControllerContext.HttpContext;
            if (HttpContext.WebSockets.IsWebSocketRequest)
            {
                await WebSocketService.WebSocketHandler.Acceptor(context);
            }
            // A fixed success DTO is serialized with Newtonsoft and written as raw UTF-8 bytes, so
            // the MVC content negotiation is not involved.
            context.Response.StatusCode = 200;
            var p = new BaseResponseDTO
            {
                success = true,
                msg = "The test is completed",
            };
            byte[] b = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(p));
            context.Response.Body.Write(b, 0, b.Length);
        }

        /// <summary>
        /// Shuts the process down only when Program.devices is empty. Otherwise it returns a text
        /// message and the server keeps running.
        /// </summary>
        [HttpGet("/api/exit")]
        [ApiExplorerSettings(IgnoreApi = true)]
        public string ExitApplication()
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            string _result = "Ok";
            try
            {
                // When devices are present the result text becomes "Abnormal close POS server."
                // and the process is left running.
                if (Program.devices.Count > 0)
                {
                    _result = "Abnormal close POS server.";
                }
                else
                {
                    // Environment.Exit(0) ends the process with exit code 0. On this path the "Ok"
                    // value is never returned to the client.
                    Environment.Exit(0);
                }
            }
            catch (Exception ex)
            {
                // Any exception raised while checking the device list or exiting is caught, and
                // its message is returned as the response text.
                _result = ex.Message;
            }
            return _result;
        }

        [HttpPost("/api/testprotocol/{protocol}")]
        [ApiExplorerSettings(IgnoreApi = true)]
        public async Task testprotocol(ProtocolType protocol, [FromBody] dynamic protocolData)
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            // The request body, bound as dynamic, is turned into text with ToString. The text goes
            // to VerificationResponse on a POSTerminals.PrivatJSON created with a null argument,
            // and the Result is written through PrepareData.SetResponse.
            Result result = new POSTerminals.PrivatJSON(null).VerificationResponse(protocolData.ToString());
            await PrepareData.SetResponse(result, HttpContext);
        }

        [HttpGet("/api/GetInfo/{id}")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [ProducesResponseType(200)]
        public JsonResult GetInfo(string id)
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            // Echoes the route value inside a JSON string. For example, /api/GetInfo/5 returns the
            // JSON string "Test 5".
            return new JsonResult($"Test {id}");
        }

        #region Support
        /// <summary>
        /// Get map ErrorCode device {error, mapping, support protocol}
        /// </summary>        
        [HttpGet("setup_map")]
        [ProducesResponseType(typeof(MappingDeviceInfoCreate), 200)]
        public async Task SetupMap()
        {
            // The relative template resolves to GET /api/POS/setup_map. The body and status come
            // from whatever Result ServiceCommand.GetSetupMap returns, written through
            // PrepareData.SetResponse.
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            await PrepareData.SetResponse(ServiceCommand.GetSetupMap(), HttpContext);
        }

        /// <summary>
        /// Get list error
        /// </summary> 
        [HttpGet("errors")]
        [ProducesResponseType(200)]
        public async Task GetErrorsList()
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            // Resolves to GET /api/POS/errors and passes the ServiceCommand.GetErrorsList Result
            // straight to PrepareData.SetResponse.
            await PrepareData.SetResponse(ServiceCommand.GetErrorsList(), HttpContext);
        }

        /// <summary>
        /// Protocol driver information
        /// </summary>
        /// <param name="protocol"></param>
        [HttpGet("protocol/{protocol}")]
        [ProducesResponseType(200)]
        public async Task ProtocolInformation(ProtocolType protocol)
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            // GET and POST share the template api/POS/protocol/{protocol} and are told apart by
            // HTTP verb. The route value binds to ProtocolType by enum name or numeric value, and
            // a value that does not convert fails model binding, which [ApiController] answers
            // with 400.
            await PrepareData.SetResponse(ServiceCommand.DriverProtocolInformation(protocol), HttpContext);
        }

        /// <summary>
        /// Protocol driver install
        /// </summary>
        /// <param name="protocol"></param>
        [HttpPost("protocol/{protocol}")]
        [ProducesResponseType(200)]
        public async Task ProtocolInstall(ProtocolType protocol)
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            // The POST variant on the same template asks ServiceCommand to install the driver for
            // the given protocol, and returns that Result through PrepareData.SetResponse.
            await PrepareData.SetResponse(ServiceCommand.DriverProtocolInstall(protocol), HttpContext);
        }
        #endregion

        #region Devices
        /// <summary>
        /// Returns a list of all devices
        /// </summary>        
        /// <returns>Devices list</returns>
        [HttpGet("/api/[controller]/devices")]
        [HttpGet("/api/devices")]
        [ProducesResponseType(typeof(DeviceDTO), 200)]
        [SwaggerOperation(
            Summary = "Get all devices",
            Description = "Returns a list of all devices",
            OperationId = "GetAllValues",
            Tags = new[] { "Values" }
        )]
        public async Task GetDevices([FromQuery] string CodeRegistration)
        {
            // Reachable as both /api/POS/devices and /api/devices. CodeRegistration comes from the
            // query string and is null when it is absent.
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            var context = ControllerContext.HttpContext;
            if (context.WebSockets.IsWebSocketRequest)
            {
                await WebSocketService.WebSocketHandler.Acceptor(context);
            }
            else
            {
                // The same Result goes to PrepareData.SetResponse whether or not Success is set.
                // Choosing the status for failures is therefore left to that helper.
                var res = ServiceCommand.GetDevices(CodeRegistration);
                if (!res.Success)
                {
                    await PrepareData.SetResponse(res, HttpContext);
                }
                else
                {
                    await PrepareData.SetResponse(res, HttpContext);
                }
            }
        }

        /// <summary>
        /// Get config by device id.
        /// </summary>        
        /// <returns>Config by device id</returns>
        [HttpGet("/api/[controller]/devices/{device_id}")]
        [HttpGet("/api/devices/{device_id}")]
        [ProducesResponseType(typeof(DeviceDTO), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 404)]
        public IActionResult GetDeviceConfig(string device_id)
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            // Program.deviceConfig is the shared device store. A null return means no device has
            // this id.
            var result = Program.deviceConfig.GetDeviceConfig(device_id);
            if (result == null)
            {
                var e = new CommonClasses.Response.ValidationError();
                e.ErrorMessage = "POS terminal not found";
                e.ErrorType = "POS terminal";
                // An unknown id gives 404 with a ValidationError body whose message is "POS
                // terminal not found", produced by NotFound and the MVC formatters rather than by
                // SetResponse.
                return NotFound(e);
            }
            var jsonResult = JsonConvert.SerializeObject(result, Newtonsoft.Json.Formatting.None, new JsonSerializerSettings
            {
                Converters = new List<JsonConverter> { new StringEnumConverter() } // pass out enum values as string
            });
            // Ok(result) lets the configured MVC output formatter serialize the DeviceDTO for the
            // 200 response.
            return Ok(result);
        }

        /// <summary>
        /// For protocol specific implementation.
        /// </summary>
        /// <remarks>
        /// The POS terminal . Lookup all devices only in some ProtocolType.
        /// </remarks>
        /// <param name="Protocol">POS terminal</param>
        /// <param name="TypeConnect">Connection type</param>
        /// <param name="Port">Serial port</param>
        /// <param name="Baudrate">Baudrate</param>
        /// <returns>List finded devices</returns>
        [HttpGet("devices/search")]
        [ProducesResponseType(typeof(POSDeviceSearchResultSchema), 200)]
        public async Task SearchDevices([FromQuery] ProtocolType Protocol, [FromQuery] TransportTypes TypeConnect, [FromQuery] int Port, [FromQuery] int Baudrate)
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            // The query values are collected under fixed string keys, and the receivers look them
            // up by these exact names. Port and Baudrate bind to 0 when they are missing from the
            // query, and the enum values fall back to their default member.
            var param = new Dictionary<string, object>
            {
                { "Protocol", Protocol },
                { "TypeConnect", TypeConnect },
                { "Port", Port },
                { "Baudrate", Baudrate }
            };
            HttpContext context = ControllerContext.HttpContext;
            if (context.WebSockets.IsWebSocketRequest)
            {
                // On a WebSocket upgrade, the search parameters go to the Acceptor along with the
                // context. A plain request runs ServiceCommand.SearchTerminals with the same
                // dictionary.
                await WebSocketService.WebSocketHandler.Acceptor(context, param);
            }
            else
            {
                await PrepareData.SetResponse(ServiceCommand.SearchTerminals(param), HttpContext);
            }
        }
        /// <summary>
        /// For type, model, protocol specific implementation.
        /// </summary>
        /// <remarks>
        /// POS terminals. Find all devices only in some type, model, and protocol.
        /// </remarks>
        /// <param name="Bank">Device type</param>
        /// <param name="DeviceModel">Device model</param>
        /// <param name="TypeConnect">Connection type</param>
        /// <param name="Protocol">POS terminal</param>
        /// <param name="Port">Serial port</param>
        /// <param name="Baudrate">Baudrate</param>
        /// <returns>List finded devices</returns>
        [HttpGet("devices/{Bank}/{DeviceModel}/{TypeConnect}/search")]
        [ProducesResponseType(typeof(POSDeviceSearchResultSchema), 200)]
        public async Task SearchDevices(DeviceType Bank, DeviceModel DeviceModel, TransportTypes TypeConnect, [FromQuery] ProtocolType Protocol, [FromQuery] int Port, [FromQuery] int Baudrate)
        {
            // This overload is selected by its own route, GET
            // /api/POS/devices/{Bank}/{DeviceModel}/{TypeConnect}/search. Bank, DeviceModel and
            // TypeConnect come from the path segments, and Protocol, Port and Baudrate come from
            // the query.
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            // The dictionary has the same keys as the plain search, plus "Bank" and "DeviceModel",
            // so SearchTerminals and the Acceptor receive one shape with two extra entries.
            var param = new Dictionary<string, object>
            {
                { "Bank", Bank },
                { "DeviceModel", DeviceModel },                
                { "TypeConnect", TypeConnect },
                { "Protocol", Protocol },
                { "Port", Port },
                { "Baudrate", Baudrate }
            };
            HttpContext context = ControllerContext.HttpContext;
            if (context.WebSockets.IsWebSocketRequest)
            {
                await WebSocketService.WebSocketHandler.Acceptor(context, param);
            }
            else
            {
                await PrepareData.SetResponse(ServiceCommand.SearchTerminals(param), HttpContext);
            }
        }

        [HttpPost("/api/[controller]/device/{protocol}/information")]
        [HttpPost("/api/device/{protocol}/information")] // HOTFIX
        [Produces(typeof(CommonClasses.Devices.Transport.ConnectProperties.POS.POSConnectPropertiesBase))]
        [SwaggerRequestExample(typeof(CommonClasses.Devices.Transport.ConnectProperties.POS.POSConnectPropertiesBase), typeof(ExampleConnectProperties))]
        [ProducesResponseType(typeof(BaseResponseDTO), 200)]
        [ProducesResponseType(typeof(CommonClasses.Response.HTTPValidationError), 400)]
        public async Task GetTerminalInfo(ProtocolType protocol, [SwaggerRequestBody("Connect parameters", Description = "Allowed JSON data types: TCPConnectProperties, RS232ConnectProperties, LinuxRS232ConnectProperties", Required = true)][FromBody] object connectParamsDTO)
        {
            // Reachable as /api/POS/device/{protocol}/information and
            // /api/device/{protocol}/information. The body is bound as a plain object because it
            // may hold any of several connect-property shapes.
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            HttpContext context = ControllerContext.HttpContext;
            if (context.WebSockets.IsWebSocketRequest)
            {
                await WebSocketService.WebSocketHandler.Acceptor(context);
            }
            else
            {
                // The bound object is serialized back to JSON text with Newtonsoft and logged. It
                // is then parsed with System.Text.Json into a JsonElement, which gives
                // ConnectParams a single representation whatever the input formatter produced.
                var body = JsonConvert.SerializeObject(connectParamsDTO);
                Log.Information($"Body > {body}");
                var jsonElement = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(body);
                // A JsonElement whose ValueKind is Undefined is treated as missing connect
                // parameters. The request is then answered with an ArgumentError Result whose
                // description ends in "> Mode params invalid".
                if (jsonElement.ValueKind == System.Text.Json.JsonValueKind.Undefined)
                {
                    var result = Result.Fail(
                            new ErrorResponse
                            {
                                success = false,
                                code = TerminalStatuses.ArgumentError.Code(),
                                description = $"{TerminalStatuses.ArgumentError.Description("ua")} > Mode params invalid",
                                error = $"{TerminalStatuses.ArgumentError.DescriptionAdditional("ua")}",
                            });
                    // The private SetResponse writes this failure, so its status follows the
                    // Result type mapping above.
                    SetResponse(result, ControllerContext);
                }
                else if (!ModelState.IsValid)
                {
                    context.Response.StatusCode = 400;
                    byte[] j = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(ModelState));
                    context.Response.Body.Write(j, 0, j.Length);
                }
                else
                {
                    // This is a transient device with an empty id and name that carries only the
                    // route's protocol. It is not registered; it exists only to carry connection
                    // settings for one information query.
                    var device = new DeviceDTO()
                    {
                        id = "",
                        name = "",
                        protocol = protocol,
                    };
                    Result result;
                    // SetConnectParams fills the device's connection settings from the JSON and
                    // reports success as a bool. On false, the request gets the same ArgumentError
                    // Result as an Undefined body.
                    if (ConnectParams.SetConnectParams(device, jsonElement))
                    {
                        result = ServiceCommand.GetTerminalInfo(device);
                    }
                    else
                    {
                        result = Result.Fail(new ErrorResponse
                        {
                            success = false,
                            code = TerminalStatuses.ArgumentError.Code(),
                            description = $"{TerminalStatuses.ArgumentError.Description("ua")} > Mode params invalid",
                            error = $"{TerminalStatuses.ArgumentError.DescriptionAdditional("ua")}",
                        });
                    }
                    SetResponse(result, ControllerContext);
                }
            }
        }

        [HttpGet("/api/[controller]/device/information")]
        [ProducesResponseType(typeof(BaseResponseDTO), 200)]
        [ProducesResponseType(typeof(CommonClasses.Response.HTTPValidationError), 400)]
        public async Task GetTerminalInfo([FromQuery] string deviceId)
        {
            // This GET variant is told apart from the POST one by verb and path. Its log line also
            // includes the query string, because the device id arrives there.
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}?{HttpContext.Request.QueryString}");
            HttpContext context = ControllerContext.HttpContext;
            if (context.WebSockets.IsWebSocketRequest)
            {
                await WebSocketService.WebSocketHandler.Acceptor(context);
            }
            else
            {
                // The device is looked up in the shared store by the query id and logged as JSON.
                // A null lookup result is logged as "null".
                var deviceDTO = Program.deviceConfig.GetDeviceConfig(deviceId);
                Log.Information($"Device config > {JsonConvert.SerializeObject(deviceDTO)}");
                // The looked-up DTO, as returned by the store, goes to
                // ServiceCommand.GetTerminalInfo, and the private SetResponse maps the resulting
                // Result.
                var result = ServiceCommand.GetTerminalInfo(deviceDTO);
                SetResponse(result, ControllerContext);
            }
        }

        /// <summary>
        /// Get acquirers of the POS terminal by device id.
        /// </summary>
        [HttpGet("/api/[controller]/devices/{device_id}/acquirers")]
        [HttpGet("/api/devices/{device_id}/acquirers")]
        [ProducesResponseType(typeof(ErrorResponse), 400)]
        public async Task GetAcquirers(string device_id)
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            HttpContext context = ControllerContext.HttpContext;
            if (context.WebSockets.IsWebSocketRequest)
            {
                await WebSocketService.WebSocketHandler.Acceptor(context);
            }
            else
            {
                // Neither branch uses SetResponse or PrepareData. A failed Result is written as
                // its ToString text with status 422.
                var res = ServiceCommand.GetAcquirers(device_id);
                if (!res.Success)
                {
                    context.Response.StatusCode = 422;
                    byte[] b = Encoding.UTF8.GetBytes(res.ToString());
                    context.Response.Body.Write(b, 0, b.Length);
                    return;
                }
                context.Response.StatusCode = 200;
                // A successful Result is serialized as a whole with Newtonsoft. The response
                // therefore shows the wrapper's public members rather than only its payload, as
                // SetResponse would.
                byte[] b1 = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(res));
                context.Response.Body.Write(b1, 0, b1.Length);
            }
        }

        [HttpPost("/api/[controller]/devices/{bank}/{protocol}/merchants")]
        [HttpPost("/api/devices/{bank}/{protocol}/merchants")] // HOTFIX
        [Produces(typeof(CommonClasses.Devices.Transport.ConnectProperties.POS.POSConnectPropertiesBase))]
        [SwaggerRequestExample(typeof(CommonClasses.Devices.Transport.ConnectProperties.POS.POSConnectPropertiesBase), typeof(ExampleConnectProperties))]
        [ProducesResponseType(typeof(Merchants), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 400)]
        [SwaggerOperation(
            Summary = "Get all merchants of a terminal.",
            Description = "Returns a list of all merchants associated with the specified terminal.",
            OperationId = "GetMerchants",
            Tags = new[] { "Merchants" }
        )]
        public async Task GetMerchants(DeviceType bank, ProtocolType protocol, [SwaggerRequestBody("Connect parameters", Description = "Allowed JSON data types: TCPConnectProperties, RS232ConnectProperties, LinuxRS232ConnectProperties", Required = true)][FromBody] object connectParamsDTO)
        {
            // The route takes both the device type (bank) and the protocol. The body holds connect
            // parameters, as in the POST GetTerminalInfo.
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            HttpContext context = ControllerContext.HttpContext;
            if (context.WebSockets.IsWebSocketRequest)
            {
                await WebSocketService.WebSocketHandler.Acceptor(context);
            }
            else
            {
                // The body text is taken with ToString rather than by re-serializing as
                // GetTerminalInfo does. A JsonElement or a Newtonsoft JToken both give JSON text
                // from ToString, which System.Text.Json can then parse.
                var body = connectParamsDTO.ToString();
                Log.Information($"Body > {body}");
                var jsonElement = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(body);
                if (jsonElement.ValueKind == System.Text.Json.JsonValueKind.Undefined)
                {
                    var result = Result.Fail(
                            new ErrorResponse
                            {
                                success = false,
                                code = TerminalStatuses.ArgumentError.Code(),
                                description = $"{TerminalStatuses.ArgumentError.Description("ua")} > Mode params invalid",
                                error = $"{TerminalStatuses.ArgumentError.DescriptionAdditional("ua")}",
                            });
                    // This failure goes through PrepareData.SetResponse rather than the private
                    // helper used by GetTerminalInfo.
                    await PrepareData.SetResponse(result, HttpContext);
                }
                else if (!ModelState.IsValid)
                {
                    context.Response.StatusCode = 400;
                    byte[] m = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(ModelState));
                    context.Response.Body.Write(m, 0, m.Length);
                }
                else
                {
                    // The transient device also carries the bank as its type, since the merchant
                    // query depends on both type and protocol.
                    var device = new DeviceDTO()
                    {
                        id = "",
                        name = "",
                        type = bank,
                        protocol = protocol,
                    };
                    if (ConnectParams.SetConnectParams(device, jsonElement))
                    {
                        // When the connect settings apply, the ServiceCommand.GetMerchants Result
                        // is written through PrepareData.SetResponse. Swagger documents 200 with a
                        // Merchants body.
                        await PrepareData.SetResponse(ServiceCommand.GetMerchants(device), HttpContext);
                    }
                    else
                    {
                        // When SetConnectParams rejects the JSON, a 400 with an ArgumentError body
                        // is written directly here. This differs from the Result-based failure
                        // used when the JSON is Undefined.
                        context.Response.StatusCode = 400;
                        byte[] j = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new ErrorResponse
                        {
                            success = false,
                            code = TerminalStatuses.ArgumentError.Code(),
                            description = $"{TerminalStatuses.ArgumentError.Description("ua")} > Mode params invalid",
                            error = $"{TerminalStatuses.ArgumentError.DescriptionAdditional("ua")}",
                        }));
                        context.Response.Body.Write(j, 0, j.Length);
                    }
                }
            }
        }

        [HttpGet("/api/[controller]/devices/register")]
        [HttpGet("/api/devices/register")]
        [ApiExplorerSettings(IgnoreApi = true)]
        public async Task DeviceRegisterSocket()
        {
            // Reachable as /api/POS/devices/register and /api/devices/register for GET. A separate
            // POST action, DeviceRegister, shares these templates.
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            HttpContext context = ControllerContext.HttpContext;
            if (HttpContext.Request.Method.Equals("GET"))
            {
                // A plain GET without a WebSocket upgrade gets 404 with a BaseResponseDTO naming
                // the path. For example, /api/devices/register gives the error text Method
                // "/api/devices/register" not found.
                if (context.WebSockets.IsWebSocketRequest)
                {
                    await WebSocketService.WebSocketHandler.Acceptor(context);
                }
                else
                {
                    context.Response.StatusCode = 404;
                    byte[] j = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new BaseResponseDTO
                    {
                        success = false,
                        error = $"Method \"{HttpContext.Request.Path}\" not found",
                    }));
                    context.Response.Body.Write(j, 0, j.Length);
                }
            }
            else
            {
                var device = new DeviceDTO()
                {
                };
                var result = ServiceCommand.DeviceRegister(device);
                if (!result.Success)
                {
                    context.Response.StatusCode = 422;
                    byte[] j = Encoding.UTF8.GetBytes(result.ToString());
                    context.Response.Body.Write(j, 0, j.Length);
                }
                else
                {
                    context.Response.StatusCode = 200;
                    byte[] j = Encoding.UTF8.GetBytes(result.ToString());
                    context.Response.Body.Write(j, 0, j.Length);
                }
            }
        }

        [HttpPost("/api/[controller]/devices/register")]
        [HttpPost("/api/devices/register")]
        [SwaggerRequestExample(typeof(DeviceDTO), typeof(ExampleDeviceDTO))]        
        public IActionResult DeviceRegister([FromBody] DeviceDTO deviceDTO)
        {
            // POST on the same register templates. The body binds to a DeviceDTO, and
            // [ApiController] rejects a body that does not bind with 400 before this point.
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            var result = ServiceCommand.DeviceRegister(deviceDTO);
            if (!result.Success)
            {
                // A failed registration returns 422, with the whole Result serialized by the MVC
                // output formatter.
                return StatusCode(422, result);
            }
            // On success the request DTO, as it stands after DeviceRegister, is echoed back.
            // StringEnumConverter writes enum members such as protocol by name instead of as
            // integers.
            var jsonResult = JsonConvert.SerializeObject(deviceDTO, Newtonsoft.Json.Formatting.None, new JsonSerializerSettings
            {
                Converters = new List<JsonConverter> { new StringEnumConverter() } // pass out enum values as string
            });
            return Content(jsonResult, "application/json");
        }

        [HttpDelete("/api/[controller]/devices/{device_id}")]
        [HttpDelete("/api/devices/{device_id}")]
        public async Task DeviceDelete(string device_id)
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            // DELETE has no WebSocket branch. The id is passed to ServiceCommand.DeviceDelete, and
            // its Result goes to PrepareData.SetResponse.
            var result = ServiceCommand.DeviceDelete(device_id);
            HttpContext context = ControllerContext.HttpContext;
            await PrepareData.SetResponse(result, context);
        }

        /// <summary>
        /// Serialization all POS terminals and saved in config file
        /// </summary>
        /// <returns>Config file name</returns>
        [HttpPost("/api/[controller]/saveconfig")]
        public async Task SaveConfig()
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            HttpContext context = ControllerContext.HttpContext;
            if (HttpContext.Request.Method.Equals("GET"))
            {
                if (context.WebSockets.IsWebSocketRequest)
                {
                    await WebSocketService.WebSocketHandler.Acceptor(context);
                }
                else
                {
                    context.Response.StatusCode = 404;
                    byte[] j = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new ErrorResponse
                    {
                        success = false,
                        code = TerminalStatuses.Exception.Code(),
                        description = $"{TerminalStatuses.Exception.Description("ua")} > Method \"{HttpContext.Request.Path}\" not found",
                        error = $"{TerminalStatuses.Exception.DescriptionAdditional("ua")}",
                    }));
                    context.Response.Body.Write(j, 0, j.Length);
                }
            }
            else
            {
                // Program.deviceConfig.SaveConfig reports success as a bool. On success the msg
                // field carries fileConfig, or an empty string when fileConfig is null.
                if (Program.deviceConfig.SaveConfig())
                {
                    await PrepareData.SetResponse(Result.Ok(new BaseResponseDTO { success = true, msg = Program.deviceConfig.fileConfig ?? "" }), HttpContext);
                }
                else
                {
                    // A failed save is reported with the DeviceConfigurationIsNotSaved status code
                    // and descriptions, wrapped in a failed Result.
                    await PrepareData.SetResponse(Result.Fail(new ErrorResponse
                    {
                        success = false,
                        code = TerminalStatuses.DeviceConfigurationIsNotSaved.Code(),
                        description = $"{TerminalStatuses.DeviceConfigurationIsNotSaved.Description("ua")}",
                        error = $"{TerminalStatuses.DeviceConfigurationIsNotSaved.DescriptionAdditional("ua")}",
                    }), HttpContext);
                }
            }
        }

        /// <summary>
        /// Saved config POS device in config file
        /// </summary>
        /// <returns>Config file name</returns>
        [HttpGet("/api/[controller]/saveconfig")]
        [ApiExplorerSettings(IgnoreApi = true)]
        public async Task SaveConfigWebsocket()
        {
            // GET on /api/POS/saveconfig, hidden from Swagger, is reserved for WebSocket upgrades.
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            HttpContext context = ControllerContext.HttpContext;
            if (HttpContext.Request.Method.Equals("GET"))
            {
                if (context.WebSockets.IsWebSocketRequest)
                {
                    await WebSocketService.WebSocketHandler.Acceptor(context);
                }
                else
                {
                    // Without an upgrade, the response is 404 with a BaseResponseDTO that names
                    // the requested path, in the same form as the register endpoint.
                    context.Response.StatusCode = 404;
                    byte[] j = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new BaseResponseDTO
                    {
                        success = false,
                        error = $"Method \"{HttpContext.Request.Path}\" not found",
                    }));
                    context.Response.Body.Write(j, 0, j.Length);
                }
            }
            else
            {
                if (!Program.deviceConfig.SaveConfig())
                {
                    var errors = new List<CommonClasses.Response.ValidationError>();
                    var error = new CommonClasses.Response.ValidationError();
                    error.ErrorMessage = "Current config don`t save";
                    error.ErrorType = "Exception path";
                    errors.Add(error);
                    context.Response.StatusCode = 400;
                    byte[] j = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(errors.ToArray()));
                    context.Response.Body.Write(j, 0, j.Length);
                }
                else
                {
                    context.Response.StatusCode = 200;
                    byte[] j = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new JsonResult(Program.deviceConfig.fileConfig)));
                    context.Response.Body.Write(j, 0, j.Length);
                }
            }
        }
        #endregion

        #region Purchase
        [HttpGet]
        [Route("/api/[controller]/{device_id}/purchase")]
        [ApiExplorerSettings(IgnoreApi = true)]
        public async Task PurchaseSocket(string device_id) // GET /api/[controller]/{device_id}/purchase used for WebSockets
        {
            // GET on the purchase path exists for WebSocket upgrades. The DTO is built before the
            // branch but used only by the plain-GET branch.
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            PerformPurchaseDTO performPurchaseDTO = new PerformPurchaseDTO();
            HttpContext context = ControllerContext.HttpContext;
            if (context.WebSockets.IsWebSocketRequest)
            {
                await WebSocketService.WebSocketHandler.Acceptor(context);
            }
            else
            {
                // A plain GET without an upgrade runs ServiceCommand.Purchase with a freshly
                // constructed PerformPurchaseDTO holding only its default values.
                var result = ServiceCommand.Purchase(device_id, performPurchaseDTO);
                SetResponse(result, ControllerContext);
            }
        }

        [HttpGet]
        [Route("/api/[controller]/{device_id}/cancel")]
        [ApiExplorerSettings(IgnoreApi = true)]
        public async Task CancelSocket(string device_id) // GET /api/[controller]/{device_id}/cancel used for WebSockets
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            // As with the purchase GET, a plain request here calls ServiceCommand.Cancel with a
            // default PerformVoidDTO, and the private SetResponse maps the outcome.
            PerformVoidDTO performVoidDTO = new PerformVoidDTO();
            HttpContext context = ControllerContext.HttpContext;
            if (context.WebSockets.IsWebSocketRequest)
            {
                await WebSocketService.WebSocketHandler.Acceptor(context);
            }
            else
            {
                var result = ServiceCommand.Cancel(device_id, performVoidDTO);
                SetResponse(result, ControllerContext);
            }
        }

        [HttpPost("/api/[controller]/{device_id}/purchase")]
        [Produces(typeof(PerformPurchaseDTO))]
        [SwaggerRequestExample(typeof(PerformPurchaseDTO), typeof(ExamplePerformPurchaseDTO))]
        [ProducesResponseType(typeof(BaseResponseDTO), 200)]
        [ProducesResponseType(typeof(CommonClasses.Response.HTTPValidationError), 400)]
        [SwaggerResponse(422, "Validation description", typeof(CommonClasses.Response.ValidationError))]
        [ProducesResponseType(500)]
        [ProducesResponseType(typeof(ErrorResponse), 503)]
        public async Task Purchase(string device_id, [SwaggerRequestBody("Purchase data")][FromBody][SwaggerRequestBodyWithModel(typeof(PerformPurchaseDTO))] object jsonPurchaseDTO)
        {
            // The POST purchase reads its body through ControllerExecution rather than through the
            // bound object parameter. The parameter and its attributes describe the expected
            // PerformPurchaseDTO schema to Swagger.
            HttpContext context = ControllerContext.HttpContext;
            if (context.WebSockets.IsWebSocketRequest)
            {
                await WebSocketService.WebSocketHandler.Acceptor(context);
            }
            else
            {
                // ControllerExecution is created from the HttpContext and disposed by the using
                // block only after the response has been written. Everything that reads bodyData
                // must stay inside this block.
                using (ControllerExecution<PerformPurchaseDTO> execution = new ControllerExecution<PerformPurchaseDTO>(HttpContext))
                {
                    Result result;
                    // isDataReading decides whether the body was read into bodyData. When it is
                    // false, no purchase is attempted and an ArgumentError Result ending in ">
                    // Parameters is empty" is returned instead.
                    if (execution.isDataReading)
                    {
                        result = ServiceCommand.Purchase(device_id, execution.bodyData);
                    }
                    else
                    {
                        result = Result.Fail(new ErrorResponse
                        {
                            success = false,
                            code = TerminalStatuses.ArgumentError.Code(),
                            description = $"{TerminalStatuses.ArgumentError.Description("ua")} > Parameters is empty",
                            error = $"{TerminalStatuses.ArgumentError.DescriptionAdditional("ua")}",
                        });
                    }
                    // Both the purchase Result and the empty-body failure go out through
                    // PrepareData.SetResponse while the execution object is still alive.
                    await PrepareData.SetResponse(result, context);
                }
            }
        }
        #endregion

        #region Cancel
        [HttpPost("/api/[controller]/{device_id}/cancel")]
        [ProducesResponseType(typeof(BaseResponseDTO), 200)]
        [ProducesResponseType(typeof(CommonClasses.Response.HTTPValidationError), 400)]
        [SwaggerResponse(422, "Validation description", typeof(CommonClasses.Response.ValidationError))]
        [ProducesResponseType(500)]
        [ProducesResponseType(typeof(ErrorResponse), 503)]
        public async Task Cancel(string device_id, [FromBody] PerformVoidDTO value)
        {
            // The void request binds directly to PerformVoidDTO. Under [ApiController] an empty or
            // non-binding body is answered with an automatic 400 before this code runs.
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            HttpContext context = ControllerContext.HttpContext;
            if (context.WebSockets.IsWebSocketRequest)
            {
                await WebSocketService.WebSocketHandler.Acceptor(context);
            }
            else
            {
                // ServiceCommand.Cancel gets the device id and the bound DTO, and the private
                // SetResponse picks the status from the Result type.
                var result = ServiceCommand.Cancel(device_id, value);
                SetResponse(result, ControllerContext);
            }
        }
        #endregion

        #region Result (information)
        /// <summary>
        /// Ping POS-terminal
        /// </summary>
        /// <param name="device_id">POS-terminal</param>
        /// <returns>Ok</returns>
        [HttpGet("/api/[controller]/{device_id}/ping")]
        public async Task Ping(string device_id)
        {
            // Plain GET requests ping the device through ServiceCommand.Ping, and
            // PrepareData.SetResponse writes the Result.
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            HttpContext context = ControllerContext.HttpContext;
            if (context.WebSockets.IsWebSocketRequest)
            {
                await WebSocketService.WebSocketHandler.Acceptor(context);
            }
            else
            {
                await PrepareData.SetResponse(ServiceCommand.Ping(device_id), context);
            }
        }

        /// <summary>
        /// Returns the last result operation
        /// </summary>
        /// <param name="device_id">POS-terminal</param>
        /// <returns>Result operation</returns>
        [HttpGet("/api/[controller]/{device_id}/last-result")]
        [ProducesResponseType(typeof(BaseResponseDTO), 200)]
        [ProducesResponseType(typeof(CommonClasses.Response.HTTPValidationError), 400)]
        [SwaggerResponse(422, "Validation description", typeof(CommonClasses.Response.ValidationError))]
        [ProducesResponseType(500)]
        [ProducesResponseType(typeof(ErrorResponse), 503)]
        public async Task LastResultOperation(string device_id)
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            HttpContext context = ControllerContext.HttpContext;
            if (context.WebSockets.IsWebSocketRequest)
            {
                await WebSocketService.WebSocketHandler.Acceptor(context);
            }
            else
            {
                Result result;
                // Exceptions from ServiceCommand.LastResultOperation become failed ErrorResponse
                // Results instead of propagating, so the client always gets a JSON error body.
                try
                {
                    result = ServiceCommand.LastResultOperation(device_id);
                }
                catch (ServiceCommandsExceptions ex)
                {
                    result = Result.Fail(new ErrorResponse
                    {
                        success = false,
                        code = ex.ErrorCode,
                        description = $"{ex.ErrorMessage}",
                        error = ex.ErrorDescription,
                    });
                }
                catch (Exception ex)
                {
                    // For any other exception, AdditionalData supplies the same three fields, so
                    // both catch paths build an ErrorResponse of one shape.
                    var addData = ex.AdditionalData();
                    result = Result.Fail(new ErrorResponse
                    {
                        success = false,
                        code = addData.ErrorCode,
                        description = addData.ErrorMessage,
                        error = addData.ErrorDescription,
                    });
                }
                await PrepareData.SetResponse(result, context);
            }
        }

        /// <summary>
        /// Subtotal information by POS device
        /// </summary>
        /// <param name="device_id">POS-terminal</param>
        /// <param name="merchant_id">Merchants Id</param>
        /// <returns>No description</returns>
        [HttpPost("/api/[controller]/{device_id}/get_batch_totals")]
        [HttpPost("/api/[controller]/{device_id}/get_batch_totals/{merchant_id}")]
        public async Task GetBatchTotals(string device_id, string merchant_id = "")
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            HttpContext context = ControllerContext.HttpContext;
            if (context.WebSockets.IsWebSocketRequest)
            {
                await WebSocketService.WebSocketHandler.Acceptor(context);
            }
            else
            {
                // The device id and merchant id, possibly empty, go to
                // ServiceCommand.GetBatchTotals, and the private SetResponse maps the Result to a
                // status code.
                var result = ServiceCommand.GetBatchTotals(device_id, merchant_id);
                SetResponse(result, ControllerContext);
            }
        }

        /// <summary>
        /// Request to printer subtotal ticket
        /// </summary>
        /// <param name="device_id">POS-terminal</param>
        /// <param name="merchant_id">Merchants Id</param>
        /// <returns>No description</returns>
        [HttpPost("/api/[controller]/{device_id}/print_batch_totals")]
        [HttpPost("/api/[controller]/{device_id}/print_batch_totals/{merchant_id}")]
        public async Task PrintBatchTotals(string device_id, string merchant_id = "")
        {
            // As with batch totals, merchant_id stays "" when the optional segment is missing, and
            // both values are passed on unchanged.
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            HttpContext context = ControllerContext.HttpContext;
            if (context.WebSockets.IsWebSocketRequest)
            {
                await WebSocketService.WebSocketHandler.Acceptor(context);
            }
            else
            {
                // ServiceCommand.PrintBatchTotals returns a Result that the private SetResponse
                // writes, using 200 for the success payload types and 400, 422, 500 or 503
                // otherwise.
                var result = ServiceCommand.PrintBatchTotals(device_id, merchant_id);
                SetResponse(result, ControllerContext);
            }
        }

        /// <summary>
        /// Request to printer subtotal batch ticket
        /// </summary>
        /// <param name="device_id">POS-terminal</param>
        /// <param name="merchant_id">Merchants Id</param>
        /// <returns>No description</returns>
        [HttpPost("/api/[controller]/{device_id}/print_batch_journal")]
        [HttpPost("/api/[controller]/{device_id}/print_batch_journal/{merchant_id}")]
        public async Task PrintBatchJournal(string device_id, string merchant_id = "")
        {
            // The journal print follows the same two-template pattern, with an empty merchant id
            // when none is given in the path.
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            HttpContext context = ControllerContext.HttpContext;
            if (context.WebSockets.IsWebSocketRequest)
            {
                await WebSocketService.WebSocketHandler.Acceptor(context);
            }
            else
            {
                // The Result from ServiceCommand.PrintBatchJournal is mapped by the private
                // SetResponse and not by PrepareData.
                var result = ServiceCommand.PrintBatchJournal(device_id, merchant_id);
                SetResponse(result, ControllerContext);
            }
        }

        /// <summary>
        /// Request settlement
        /// </summary>
        /// <param name="device_id">POS-terminal</param>
        /// <param name="merchant_id">Merchants Id</param>
        /// <returns>No description</returns>
        [HttpPost("/api/[controller]/{device_id}/settlement")]
        [HttpPost("/api/[controller]/{device_id}/settlement/{merchant_id}")]
        public async Task Settlement(string device_id, string merchant_id = "")
        {
            // Settlement is a POST with an optional merchant segment. Without it, merchant_id is
            // "" when handed to ServiceCommand.Settlement.
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            HttpContext context = ControllerContext.HttpContext;
            if (context.WebSockets.IsWebSocketRequest)
            {
                await WebSocketService.WebSocketHandler.Acceptor(context);
            }
            else
            {
                // A null Result here would be turned by SetResponse into a 503 response whose
                // description ends in "=> Result is null".
                var result = ServiceCommand.Settlement(device_id, merchant_id);
                SetResponse(result, ControllerContext);
            }
        }

        /// <summary>
        /// Request to printer the latest settlement transaction ticket
        /// </summary>
        /// <param name="device_id">POS-terminal</param>
        /// <param name="merchant_id">Merchants Id</param>
        /// <returns>No description</returns>
        [HttpPost("/api/[controller]/{device_id}/print_last_settle_copy")]
        [HttpPost("/api/[controller]/{device_id}/print_last_settle_copy/{merchant_id}")]
        public async Task PrintLastSettleCopy(string device_id, string merchant_id = "")
        {
            // Reprinting the last settlement copy uses the same routing and optional merchant id
            // as the other batch operations.
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            HttpContext context = ControllerContext.HttpContext;
            if (context.WebSockets.IsWebSocketRequest)
            {
                await WebSocketService.WebSocketHandler.Acceptor(context);
            }
            else
            {
                // ServiceCommand.PrintLastSettleCopy gets the device and merchant ids, and the
                // private SetResponse writes its Result with the status picked from the payload
                // type.
                var result = ServiceCommand.PrintLastSettleCopy(device_id, merchant_id);
                SetResponse(result, ControllerContext);
            }
        }
        #endregion
    }
}
