/*
 * Runs the ping command against the Ingenico terminal: it checks that a terminal object exists,
 * opens communication in the configured mode, pings, and turns the outcome into a Result. Both a
 * failed ping and a failed open read the status code and the terminal's last error fields to fill
 * a BaseResponseDTO, which is returned inside a failed Result. Success returns an empty Ok. The
 * channel is closed only when opening it succeeded.
 */
using CommonClasses;
using CommonClasses.Response;
using POSServer.Interface;
using Serilog;

namespace POSServer.POSTerminals
{
    internal partial class IngenicoBPOS : POSInterfaceBase
    {
        public override Result Ping()
        {
            Log.Information("Start run command \"Ping\"");

            // Without a terminal object nothing is opened or sent, and a failure is returned at
            // once.
            if (POSTerminal == null)
            {
                var validationError = new ValidationError();
                validationError.ErrorMessage = "Driver not registered";
                validationError.ErrorType = "POS terminal";
                return Result.Fail<DeviceDTO>("Driver not registered");
            }

            BaseResponseDTO responseDTO = new BaseResponseDTO();

            // When opening fails, no ping is sent and no close is needed.
            if (CommOpenByType(config.mode))
            {
                POSTerminal.Ping();

                // ReturnValues supplies the ping's outcome, so it must run after POSTerminal.Ping.
                var resultCommand = ReturnValues();
                responseDTO.success = resultCommand.success;
                responseDTO.result = resultCommand.result;

                if (!resultCommand.success)
                {
                    var resultCode = getStatusCode();
                    // An unknown status has no description of its own, so the error text is built
                    // from the raw codes. For example, LastErrorCode 4 with ResponseCode 05 and a
                    // blank description gives "ResponseCode=05 : Unknown description".
                    if (resultCode == TerminalStatuses.Unknown)
                    {
                        responseDTO.code = TerminalStatuses.ResultCodeIsUnknown.Code();
                        responseDTO.error =
                            $"{(POSTerminal.LastErrorCode == 4 ? $"ResponseCode={POSTerminal.ResponseCode}" : $"ErrorCode={POSTerminal.LastErrorCode}")} " +
                            (string.IsNullOrWhiteSpace(POSTerminal.LastErrorDescription) == false
                                ? $": {POSTerminal.LastErrorDescription}"
                                : ": Unknown description");
                        responseDTO.msg = TerminalStatuses.ResultCodeIsUnknown.DescriptionAdditional(lang);
                    }
                    else
                    {
                        // A known status gives its localized description, with a non-blank
                        // terminal description appended after ". ".
                        responseDTO.code = resultCode.Code();
                        responseDTO.error = resultCode.Description(lang);
                        if (string.IsNullOrWhiteSpace(POSTerminal.LastErrorDescription) == false)
                            responseDTO.error = $"{responseDTO.error}. {POSTerminal.LastErrorDescription}";
                        responseDTO.msg = resultCode.DescriptionAdditional(lang);
                    }
                }

                // Close runs whether or not the ping succeeded.
                POSTerminal.CommClose();
            }
            else
            {
                responseDTO.success = false;
                // Same status mapping as above, applied to the failed open.
                var resultCode = getStatusCode();
                if (resultCode == TerminalStatuses.Unknown)
                {
                    responseDTO.code = TerminalStatuses.ResultCodeIsUnknown.Code();
                    responseDTO.error =
                        $"{(POSTerminal.LastErrorCode == 4 ? $"ResponseCode={POSTerminal.ResponseCode}" : $"ErrorCode={POSTerminal.LastErrorCode}")} " +
                        (string.IsNullOrWhiteSpace(POSTerminal.LastErrorDescription) == false
                            ? $": {POSTerminal.LastErrorDescription}"
                            : ": Unknown description");
                    responseDTO.msg = TerminalStatuses.ResultCodeIsUnknown.DescriptionAdditional(lang);
                }
                else
                {
                    responseDTO.code = resultCode.Code();
                    responseDTO.error = resultCode.Description(lang);
                    if (string.IsNullOrWhiteSpace(POSTerminal.LastErrorDescription) == false)
                        responseDTO.error = $"{responseDTO.error}. {POSTerminal.LastErrorDescription}";
                    responseDTO.msg = resultCode.DescriptionAdditional(lang);
                }
            }

            // On a failed ping or open, the filled DTO travels inside the failed Result.
            if (responseDTO.success == false)
                return Result.Fail<BaseResponseDTO>(responseDTO);

            return Result.Ok();
        }
    }
}
