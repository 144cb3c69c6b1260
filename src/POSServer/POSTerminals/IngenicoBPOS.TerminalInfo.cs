/*
 * Implements the terminal-info and acquirer-list commands of the IngenicoBPOS driver.
 * GetTerminalInfo checks that the terminal object exists, opens communication in the configured
 * mode, asks the terminal for its info, collects the outcome through ReturnValues and calls
 * CommClose before returning. Failures are mapped through getStatusCode into a localized
 * ErrorResponse. When that status is Unknown, the description is built from the terminal's raw
 * error fields instead. GetAcquirers contacts no terminal and returns an empty dictionary.
 */
using System.Collections.Generic;
using CommonClasses;
using Newtonsoft.Json;
using JsonSerializer = Newtonsoft.Json.JsonSerializer;
using Serilog;
using POSServer.Interface;
using System.ComponentModel.DataAnnotations;

namespace POSServer.POSTerminals
{
    partial class IngenicoBPOS : POSInterfaceBase
    {
        public override Result GetTerminalInfo()
        {
            Log.Information("Start run command \"GetTerminalInfo\"");
            // Without a terminal object the call fails with DriverNotRegistered and never tries to
            // open communication.
            if (POSTerminal == null)
                return Result.Fail(new ErrorResponse { success = false, code = TerminalStatuses.DriverNotRegistered.Code(), description = TerminalStatuses.DriverNotRegistered.Description(lang), error = TerminalStatuses.DriverNotRegistered.DescriptionAdditional(lang), });
            if (CommOpenByType(config.mode))
            {
                Result result;
                POSTerminal.POSGetInfo();
                // ReturnValues is read only after POSGetInfo has run.
                var resultResponse = ReturnValues();
                if (resultResponse.success)
                    result = Result.Ok(new BaseResponseDTO { success = resultResponse.success, result = resultResponse.result});
                else
                {
                    var statusCode = getStatusCode();
                    if (statusCode == TerminalStatuses.Unknown){
                        // When LastErrorCode is 4 the text reports ResponseCode, otherwise
                        // LastErrorCode; for example, LastErrorCode 7 with a blank description
                        // gives "ErrorCode=7 : Unknown description".
                        result = Result.Fail(new ErrorResponse { 
                            success = false, 
                            code = TerminalStatuses.ResultCodeIsUnknown.Code(), 
                            description = (POSTerminal.LastErrorCode == 4 ? "ResponseCode=" + POSTerminal.ResponseCode : "ErrorCode=" + POSTerminal.LastErrorCode) + " " +
                            (!string.IsNullOrWhiteSpace(POSTerminal.LastErrorDescription) ? ": " + POSTerminal.LastErrorDescription : ": Unknown description"), 
                            error = TerminalStatuses.ResultCodeIsUnknown.DescriptionAdditional(lang), });
                    } else 
                        result = Result.Fail(new ErrorResponse { success = false, code = statusCode.Code(), description = statusCode.Description(lang), error = statusCode.DescriptionAdditional(lang), });
                }
                // The result is held in a local so that CommClose runs on both the success and
                // failure paths before returning.
                POSTerminal.CommClose();
                return result;
            }
            else
            {
                // Here communication did not open, so the status is mapped the same way as a
                // failed command, and CommClose is not called.
                var statusCode = getStatusCode();
                if (statusCode == TerminalStatuses.Unknown){
                    return Result.Fail(new ErrorResponse { 
                        success = false, 
                        code = TerminalStatuses.ResultCodeIsUnknown.Code(), 
                        description = (POSTerminal.LastErrorCode == 4 ? "ResponseCode=" + POSTerminal.ResponseCode : "ErrorCode=" + POSTerminal.LastErrorCode) + " " +
                        (!string.IsNullOrWhiteSpace(POSTerminal.LastErrorDescription) ? ": " + POSTerminal.LastErrorDescription : ": Unknown description"), 
                        error = TerminalStatuses.ResultCodeIsUnknown.DescriptionAdditional(lang), });
                } else 
                    return Result.Fail(new ErrorResponse { success = false, code = statusCode.Code(), description = statusCode.Description(lang), error = statusCode.DescriptionAdditional(lang), });
            }
        }

        public override Dictionary<int, string> GetAcquirers()
        {
            Log.Information("Start run command \"GetAcquirers\"");
            // A new empty dictionary is returned, so callers always receive zero entries.
            Dictionary<int, string> dataList = new Dictionary<int, string>();
            return dataList;
        }
    }
}
