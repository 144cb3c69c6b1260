/*
 * Makes sure the terminal's driver object exists, registering the driver DLL with regsvr32 on
 * 32-bit Windows if creating it fails, then returns the driver protocol information; any exception
 * becomes a failed Result built from the exception's error data.
 */
using System;
using CommonClasses;
using CommonClasses.SystemOperations.Process;
using POSServer.Interface;
using Serilog;

namespace POSServer.POSTerminals
{
    internal partial class IngenicoBPOS : POSInterfaceBase
    {
        #region GET INFORMATION

        public override Result DriverProtocolInstall()
        {
            Log.Information("Start run command \"DriverProtocolInstall\"");

            try
            {
                #region CALL DLL REGISTER

                // An existing driver object, or one CreateObject can create, skips registration and
                // goes straight to protocol information.
                if (POSTerminal == null && !CreateObject())
                {
                    // Registration is attempted only on win_x86; other OS families throw
                    // DriverNotRegistered with the OS name, which the catch turns into a failed
                    // Result.
                    if (OS == OSFamily.win_x86)
                    {
                        var ProcessWorker = new ProcessRunner();
                        // Reading .Result blocks until regsvr32 finishes, so the second
                        // CreateObject runs after registration.
                        var ProcessWorkerResult = ProcessWorker.StartProcess("regsvr32", InstallDriverPath, true).Result;

                        // This call's return value is not checked; execution proceeds to
                        // DriverProtocolInformation either way.
                        CreateObject();
                    }
                    else
                        throw TerminalStatuses.DriverNotRegistered.GetServiceCommandException(OS.ToString());
                }

                #endregion

                return DriverProtocolInformation();
            }
            catch (Exception e)
            {
                Log.Fatal("Exception > " + e.Message);

                var additionalData = e.AdditionalData();
                return Result.Fail(new ErrorResponse
                {
                    success = false,
                    code = additionalData.ErrorCode,
                    description = additionalData.ErrorMessage,
                    error = additionalData.ErrorDescription
                });
            }
        }
        #endregion
    }
}
