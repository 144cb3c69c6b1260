/*
 * HTTP routes under api/Scales for the scale devices. Each action first logs the request line,
 * then hands the work to one of two places: ServiceCommands for the setup map, the port search and
 * the weight, or the ScaleDevicesConfig that Program keeps for DeviceCategory.Scale for listing,
 * reading, registering and deleting. Only GetDevice returns an IActionResult. The other actions
 * return nothing and leave status and body to ControllerContext.SetHttpResponse.
 */
using System.Collections.Generic;
using CommonClasses.Devices;
using CommonClasses.Devices.Transport;
using CommonClasses.ScalesServer.Devices;
using CommonClasses.SwaggerSchemas.Devices.Scales;
using Microsoft.AspNetCore.Mvc;
using POSServer.ScalesServer.Configs;
using Serilog;

namespace POSServer.ScalesServer.Controllers
{
    /// <summary>
    /// Scales: setup map, registered scales, search and weight.
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    [Produces("application/json")]
    public class ScalesController : Controller
    {
        /// <summary>
        /// Expression-bodied, so the Program lookup runs again on every access instead of being
        /// held in the controller, which ASP.NET Core creates anew for each request.
        /// </summary>
        private static ScaleDevicesConfig DevicesConfig => Program.ScalesDevicesConfig[DeviceCategory.Scale];

        /// <summary>
        /// Scale models and the protocols they speak
        /// </summary>
        [HttpGet("setup_map")]
        public void SetupMap()
        {
            // Logs method, scheme, host and path only; Request.Path leaves out the query string,
            // so CodeRegistration and the search filters never show up in this line.
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            // A void action, so MVC writes no result of its own; status and body come only from
            // SetHttpResponse.
            ControllerContext.SetHttpResponse(ServiceCommands.GetSetupMap());
        }

        /// <summary>
        /// Returns a list of all registered scales
        /// </summary>
        [HttpGet("devices")]
        [ProducesResponseType(typeof(ScaleDeviceDTO[]), 200)]
        public void GetDevices([FromQuery] string CodeRegistration)
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            // CodeRegistration is passed as given and is null when the query leaves it out.
            ControllerContext.SetHttpResponse(DevicesConfig.GetDevices(CodeRegistration));
        }

        /// <summary>
        /// Get config by scale id.
        /// </summary>
        [HttpGet("devices/{device_id}")]
        [ProducesResponseType(typeof(ScaleDeviceDTO), 200)]
        public IActionResult GetDevice(string device_id)
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            var result = DevicesConfig.GetDevice(device_id);
            // An unknown id gives 404 with a ValidationError whose ErrorMessage is the Description
            // text of DeviceConfigNotFound and whose ErrorType is Scale; a found config goes back
            // as 200 through Ok.
            if (result == null)
            {
                var e = new CommonClasses.Response.ValidationError();
                e.ErrorMessage = ScaleStatuses.DeviceConfigNotFound.Description();
                e.ErrorType = "Scale";
                return NotFound(e);
            }
            return Ok(result);
        }

        /// <summary>
        /// Finds scales on the serial ports
        /// </summary>
        /// <param name="TypeConnect">Connection type</param>
        /// <param name="DeviceModel">Scale model</param>
        /// <param name="Protocol">Scale protocol</param>
        /// <param name="Baudrate">Baudrate</param>
        [HttpGet("devices/search")]
        [ProducesResponseType(typeof(ScaleDeviceSearchResultSchema), 200)]
        public void SearchDevices([FromQuery] TransportTypes? TypeConnect, [FromQuery] ScaleModels? DeviceModel, [FromQuery] ScaleProtocols? Protocol, [FromQuery] int? Baudrate)
        {
            // Routing ranks the literal segment search above the {device_id} parameter, so GET
            // devices/search lands here and never reaches GetDevice with the id search.
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            // The keys repeat the query names, and a filter left out of the query is stored as
            // null, so SearchScales always receives all four keys.
            var param = new Dictionary<string, object>
            {
                { "TypeConnect", TypeConnect },
                { "DeviceModel", DeviceModel },
                { "Protocol", Protocol },
                { "Baudrate", Baudrate }
            };
            ControllerContext.SetHttpResponse(ServiceCommands.SearchScales(param));
        }

        /// <summary>
        /// Register or update a scale
        /// </summary>
        [HttpPost("devices/register")]
        public void DeviceRegister([FromBody] ScaleDeviceDTO deviceDTO)
        {
            // Under [ApiController], a body that fails to bind is answered with 400 before this
            // method runs, so DeviceRegister never sees malformed JSON.
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            ControllerContext.SetHttpResponse(DevicesConfig.DeviceRegister(deviceDTO));
        }

        /// <summary>
        /// Delete a registered scale
        /// </summary>
        [HttpDelete("devices/{device_id}")]
        public void DeviceDelete(string device_id)
        {
            // device_id is a required route segment, so it always arrives non-empty.
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            ControllerContext.SetHttpResponse(DevicesConfig.DeviceDelete(device_id));
        }

        /// <summary>
        /// Read the weight, price and amount from a scale
        /// </summary>
        [HttpGet("{device_id}/weight")]
        public void GetWeight(string device_id)
        {
            // The weight is read through ServiceCommands by id, not through the device config this
            // controller holds.
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            ControllerContext.SetHttpResponse(ServiceCommands.GetWeight(device_id));
        }
    }
}
