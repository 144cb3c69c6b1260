/*
 * Runs a refund on the terminal driver and always reports the outcome as a BaseResponseDTO. A null
 * request is rejected first. Otherwise the connection is opened in the configured mode, the refund
 * is sent, and ReturnValues reads its outcome. On success a Confirm step follows unless
 * isConfirmDisabled is set. On failure the status from getStatusCode is turned into a code and
 * text, and the operation is cancelled. Exceptions raised during the exchange become error
 * responses, and the connection is closed only if it was opened.
 */
using System;
using CommonClasses;
using Newtonsoft.Json;
using POSServer.Interface;
using Serilog;

namespace POSServer.POSTerminals
{
    partial class IngenicoBPOS : POSInterfaceBase
    {
        public override BaseResponseDTO Refund(PerformVoidDTO value)
        {
            Log.Information("Start run command \"Refund\"");

            BaseResponseDTO response_result = new BaseResponseDTO();
            // A null request returns ValueIsNullOrEmpty before any connection is opened, so
            // nothing needs closing.
            if (value == null)
            {
                response_result.success = false;
                response_result.code = TerminalStatuses.ValueIsNullOrEmpty.Code();
                response_result.error = TerminalStatuses.ValueIsNullOrEmpty.Description(lang);
                response_result.msg = TerminalStatuses.ValueIsNullOrEmpty.DescriptionAdditional(lang);

                return response_result;
            }

            // When opening fails, the two branches below tell a missing driver apart from a driver
            // that could not connect.
            if (CommOpenByType(config.mode))
            {
                try
                {
                    // byte.Parse runs before the terminal is called, so a null, non-numeric or
                    // out-of-range merchant_id (for example "256") throws before anything is sent.
                    // The catch below then reports that exception.
                    POSTerminal.Refund(value.amount, value.discount, byte.Parse(value.merchant_id), value.rrn);
                    BaseResponseDTO base_result = ReturnValues();
                    if (base_result.success)
                    {
                        response_result.success = true;
                        // This code comes from the refund call. It is replaced only if the Confirm
                        // step runs.
                        response_result.code = POSTerminal.LastErrorCode;
                        response_result.result = base_result.result;

                        // The confirm step runs only when isConfirmDisabled is false. Otherwise the
                        // refund stays as reported, and success and code come from the refund call
                        // alone.
                        if (!isConfirmDisabled)
                        {
                            Log.Information("Runing command \"Confirm\"");

                            POSTerminal.Confirm();
                            base_result = ReturnValues();
                            // A failed confirm leaves the refund unconfirmed, so it is reported as
                            // a failure with the terminal's error code and text, as in Purchase.
                            if (base_result.success)
                            {
                                response_result.success = true;

                                try
                                {
                                    // LastErrorCode 4 with ResponseCode 8 or 1008 is reported as
                                    // code 0. For example, 4 with 1008 gives 0, while 4 with
                                    // ResponseCode 5 goes to the else branch and gives 4.
                                    if ((int)POSTerminal.LastErrorCode == 4 && ((ulong)POSTerminal.ResponseCode == 8 || (ulong)POSTerminal.ResponseCode == 1008))
                                    {
                                        response_result.code = 0;
                                    }
                                    else
                                    {
                                        int code;
                                        // The code is parsed from its text form. If parsing fails,
                                        // the refund's code set earlier stays in place.
                                        if (int.TryParse(POSTerminal.LastErrorCode.ToString(), out code))
                                        {
                                            response_result.code = code;
                                        }
                                    }


                                }
                                catch (Exception e)
                                {
                                    // An exception while mapping the code is only logged, so the
                                    // response stays successful with whatever code it already had.
                                    Log.Fatal(e.Message ?? "");
                                }

                            }
                            else
                            {
                                response_result.success = false;
                                response_result.code = POSTerminal.LastErrorCode;
                                response_result.error = POSTerminal.LastErrorDescription;
                            }
                        }
                    }
                    else
                    {
                        response_result.success = false;
                        // OK here means no specific status is known, so the error is built from
                        // the raw values. For example, LastErrorCode 3 with a blank description
                        // gives "ErrorCode=3 : Unknown description". Code 4 shows ResponseCode
                        // instead.
                        TerminalStatuses terminal_status = getStatusCode();
                        if (terminal_status == TerminalStatuses.OK)
                        {
                            response_result.code = TerminalStatuses.ResultCodeIsUnknown.Code();
                            response_result.error = (POSTerminal.LastErrorCode != 4 ? $"ErrorCode={ POSTerminal.LastErrorCode }" : $"ResponseCode={ POSTerminal.ResponseCode }") + " " + (String.IsNullOrWhiteSpace(POSTerminal.LastErrorDescription) ? ": Unknown description" : $": { POSTerminal.LastErrorDescription }");
                            response_result.msg = TerminalStatuses.ResultCodeIsUnknown.DescriptionAdditional(lang);
                        }
                        else
                        {
                            response_result.code = terminal_status.Code();
                            response_result.error = terminal_status.Description(lang);
                            if (!String.IsNullOrWhiteSpace(POSTerminal.LastErrorDescription))
                            {
                                response_result.error = $"{response_result.error}. { POSTerminal.LastErrorDescription }";
                            }
                            response_result.msg += terminal_status.DescriptionAdditional(lang);
                        }

                        // Cancel runs inside the try, so if it throws, the catch replaces the
                        // response built above.
                        POSTerminal.Cancel();
                    }
                }
                catch (Exception e)
                {
                    response_result.success = false;

                    // The exception's details supply code, message and description. The request is
                    // serialized into the error text so the failing input can be seen.
                    ExceptionAdditionalData additionalData = e.AdditionalData();

                    response_result.code = additionalData.ErrorCode;
                    response_result.error = additionalData.ErrorMessage + " => value : " + JsonConvert.SerializeObject(value);
                    response_result.msg = additionalData.ErrorDescription;
                }

                // Closing follows both the normal path and a caught exception, but only once the
                // open has succeeded.
                POSTerminal.CommClose();
            }
            else if (POSTerminal == null)
            {
                // The open failed and there is no driver, so DriverNotRegistered is returned
                // without touching the terminal.
                response_result.success = false;
                response_result.code = TerminalStatuses.DriverNotRegistered.Code();
                response_result.error = TerminalStatuses.DriverNotRegistered.Description(lang);
                response_result.msg = TerminalStatuses.DriverNotRegistered.DescriptionAdditional(lang);
            }
            else
            {
                response_result.success = false;
                // The open failed with a driver present. Errors are mapped as for a failed refund,
                // but no Cancel is sent and msg is assigned rather than appended.
                TerminalStatuses terminal_status = getStatusCode();
                if (terminal_status == TerminalStatuses.OK)
                {
                    response_result.code = TerminalStatuses.ResultCodeIsUnknown.Code();
                    response_result.error = (POSTerminal.LastErrorCode != 4 ? $"ErrorCode={POSTerminal.LastErrorCode}" : $"ResponseCode={POSTerminal.ResponseCode}") + " " + (String.IsNullOrWhiteSpace(POSTerminal.LastErrorDescription) ? ": Unknown description" : $": {POSTerminal.LastErrorDescription}");
                    response_result.msg = TerminalStatuses.ResultCodeIsUnknown.DescriptionAdditional(lang);
                }
                else
                {
                    response_result.code = terminal_status.Code();
                    response_result.error = terminal_status.Description(lang);
                    if (!String.IsNullOrWhiteSpace(POSTerminal.LastErrorDescription))
                    {
                        response_result.error = $"{response_result.error}. {POSTerminal.LastErrorDescription}";
                    }
                    response_result.msg = terminal_status.DescriptionAdditional(lang);
                }
            }

            // The whole response, including any serialized request in the error text, is logged as
            // JSON before it is returned.
            Log.Information("Return: " + JsonConvert.SerializeObject(response_result));
            return response_result;
        }
    }
}
