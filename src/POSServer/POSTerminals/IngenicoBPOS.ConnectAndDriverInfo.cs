/*
 * Opens the connection to the Ingenico terminal's driver object and reports the driver's status
 * through the POSInterfaceBase overrides. OpenConnect wraps CommOpenByType and turns a failed open
 * into a BaseResponseDTO whose code, error and message come from TerminalStatuses. When that
 * status still reads OK, it falls back to the driver's own last-error fields. CommOpenByType
 * closes the current channel before opening one for the configured mode string, then reads the
 * outcome through ReturnValues. DriverProtocolInformation reports whether a driver object exists
 * and its library version, and IsDriverInstalled reports the result of CreateObject.
 */
using System;
using System.Linq;
using System.Timers;
using CommonClasses;
using Serilog;
using POSServer.Interface;
using POSServer.POSTerminals;
using Microsoft.CSharp.RuntimeBinder;
using CommonClasses.SwaggerSchemas.Drivers.Protocol;

namespace POSServer.POSTerminals
{
    partial class IngenicoBPOS : POSInterfaceBase
    {
        #region CommonMethods

        /// <summary>
        /// Returns the same success flag it stores in response, so the caller always gets a filled
        /// DTO, even on failure.
        /// </summary>
        bool OpenConnect(out BaseResponseDTO response)
        {
            response = new BaseResponseDTO();

            if (POSTerminal == null)
            {
                response.success = false;
                response.code = TerminalStatuses.DriverNotRegistered.Code();
                response.error = TerminalStatuses.DriverNotRegistered.Description(lang);
                response.msg = TerminalStatuses.DriverNotRegistered.DescriptionAdditional(lang);
            }
            else if (CommOpenByType(config.mode))
            {
                response.success = true;
            }
            else
            {
                response.success = false;
                // The status code is checked only after a failed open. If it still reports OK, the
                // failure cause is unclassified, so the driver's raw error fields are shown
                // instead.
                var statusCode = getStatusCode();
                if(statusCode == TerminalStatuses.OK)
                {
                    response.code = TerminalStatuses.ResultCodeIsUnknown.Code();
                    // An error code of 4 reports the terminal's ResponseCode; any other code
                    // reports LastErrorCode. For example, LastErrorCode 7 with a blank description
                    // yields "ErrorCode=7 : Unknown description".
                    response.error = ((POSTerminal.LastErrorCode == 4) ? $"ResponseCode={POSTerminal.ResponseCode}" : $"ErrorCode={POSTerminal.LastErrorCode}") + " " + (!String.IsNullOrWhiteSpace(POSTerminal.LastErrorDescription) ? $": {POSTerminal.LastErrorDescription}" : ": Unknown description");
                    response.msg = TerminalStatuses.ResultCodeIsUnknown.DescriptionAdditional(lang);
                }
                else
                {
                    response.code = statusCode.Code();
                    response.error = statusCode.Description(lang);
                    response.msg = statusCode.DescriptionAdditional(lang);
                }

            }

            return response.success;
        }

        bool CommOpenByType(string typeConn)
        {
            // Set before the null check, so it reflects the configured mode even when no driver
            // object exists. The match is a case-insensitive substring test.
            isEthConnected = typeConn.ToLower().Contains("commopentcp");

            if (POSTerminal == null)
                return false;

            Log.Information("Start run command \"CommOpen\"");

            // Any open channel is closed first, so each open starts from a closed state.
            POSTerminal.CommClose();

            // The mode is compared in lower case, so "CommOpenTCP" and "commopentcp" pick the same
            // branch. An unknown mode returns false after the close above, leaving the channel
            // closed.
            switch (typeConn.ToLower())
            {
                case "commopen":
                    {
                        // On 32-bit Windows the serial port is passed as a port number; elsewhere
                        // as a port name string, a port number as its name COM<n>.
                        if (OS == OSFamily.win_x86)
                            POSTerminal.CommOpen((uint)config.serialPort, (uint)config.baudrate);
                        else
                            POSTerminal.CommOpen(config.serialPort is uint ? $"COM{config.serialPort}" : (string)config.serialPort, (uint)config.baudrate);
                        break;
                    }
                case "commopenauto":
                    {
                        // Only the baud rate is passed, with no port.
                        POSTerminal.CommOpenAuto((uint)config.baudrate);
                        break;
                    }
                case "commopentcp":
                    {                        
                        // The TCP port is handed to the driver as a string.
                        POSTerminal.CommOpenTCP(config.ip, config.portIP.ToString());
                        break;
                    }
                default:
                    return false;
            }

            // Success is read from ReturnValues rather than from the CommOpen call itself.
            return ReturnValues().success;
        }
        #endregion

        #region POSInterfaceBase


        public override Result DriverProtocolInformation()
        {

            Log.Information("Start run command \"DriverProtocolInformation\"");


            Result result;

            try
            {

                // A missing driver object still gives an Ok result, marked as not installed and
                // carrying the command to register the driver.
                if (POSTerminal == null)
                {
                    result = Result.Ok(new DriverProtocolSchema()
                    {
                        DriverInstalled = false,
                        DriverRegisterCommand = InstallDriverPath
                    });
                }
                else
                {
                    DriverProtocolSchema protocolSchema = new DriverProtocolSchema();
                    protocolSchema.DriverInstalled = true;
                    protocolSchema.Information = POSTerminal.LibraryVersion;

                    result = Result.Ok(protocolSchema);
                }


            }
            catch (System.Exception ex)
            {
                // Any exception becomes a Fail result whose ErrorResponse fields come from the
                // exception's AdditionalData.
                Log.Fatal("Exception > " + ex.Message);
                var errData = ex.AdditionalData();

                result = Result.Fail<ErrorResponse>(new ErrorResponse()
                {
                    success = false,
                    code = errData.ErrorCode,
                    description = errData.ErrorMessage,
                    error = errData.ErrorDescription
                });
            }

            return result;
        }

        public override Result IsDriverInstalled()
        {
            // On failure, the message is taken from lastValidationError.
            if (!CreateObject())
                return Result.Fail(lastValidationError.ErrorMessage);
            
            return Result.Ok();

        }
        #endregion
    }
}
