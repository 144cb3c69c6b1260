/*
 * Three entry points for WebSocket commands, each returning a Result. The device list is read
 * through ServiceCommand, a JSON device is parsed and then registered, and the device config is
 * saved with the outcome mapped to Ok or Fail.
 */
using CommonClasses;
using POSServer.Controllers;
using POSServer.Interface;

namespace POSServer.WebSocketService
{
    /// <summary>
    /// The device jobs of the WebSocket commands, answered the way the HTTP routes answer them.
    /// </summary>
    internal static class POSWebService
    {
        public static Result GetDeviceData(string codeRegistration)
        {
            return ServiceCommand.GetDevices(codeRegistration);
        }

        public static Result RegisterDevice(string deviceJson)
        {
            // bodyData is registered only when isDataReading is true; otherwise the execution's
            // errorResponse is sent back through Fail. The using block disposes the execution on
            // either return.
            using (var execution = new ControllerExecution<DeviceDTO>(deviceJson))
                return execution.isDataReading ? ServiceCommand.DeviceRegister(execution.bodyData) : Result.Fail(execution.errorResponse);
        }

        public static Result SaveConfig()
        {
            // On success, msg holds fileConfig, or an empty string when that is null.
            if (Program.deviceConfig.SaveConfig())
                return Result.Ok(new BaseResponseDTO { success = true, msg = Program.deviceConfig.fileConfig ?? "" });
            // The code and both texts come from DeviceConfigurationIsNotSaved, rendered in
            // ServiceCommand.Language.
            return Result.Fail(new ErrorResponse
            {
                success = false,
                code = TerminalStatuses.DeviceConfigurationIsNotSaved.Code(),
                description = TerminalStatuses.DeviceConfigurationIsNotSaved.Description(ServiceCommand.Language),
                error = TerminalStatuses.DeviceConfigurationIsNotSaved.DescriptionAdditional(ServiceCommand.Language),
            });
        }
    }
}
