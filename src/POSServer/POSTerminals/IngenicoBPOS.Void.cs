/*
 * Voids a payment on this terminal driver. The method checks the request, opens the channel in the
 * configured mode and asks the terminal to void the invoice under the given merchant index. It
 * then maps the outcome into a BaseResponseDTO. Failures go through getStatusCode to become a
 * localized code, error and message, and fall back to the raw terminal codes when the status is
 * Unknown. CommClose follows the try/catch, so once opened the channel is closed after both normal
 * and thrown outcomes.
 */
using CommonClasses;
using POSServer.Interface;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Runtime.CompilerServices;

namespace POSServer.POSTerminals
{
    partial class IngenicoBPOS : POSInterfaceBase
    {

        public override BaseResponseDTO Void(PerformVoidDTO value)
        {
            Log.Information("Start run command \"Void\"");
            BaseResponseDTO bRes = new BaseResponseDTO();
            if (value != null)
            {
                if (CommOpenByType(config.mode))
                {
                    try
                    {
                        // Byte.Parse throws on a non-numeric or out-of-range merchant_id such as
                        // "256". The catch below handles it and the channel is still closed.
                        POSTerminal.Void(value.invoicenum, Byte.Parse(value.merchant_id));
                        BaseResponseDTO bRes_inner = ReturnValues();
                        if (bRes_inner.success)
                        {
                            bRes.success = true;
                            // On success the code field carries the terminal's LastErrorCode, not
                            // a TerminalStatuses code.
                            bRes.code = POSTerminal.LastErrorCode;
                            bRes.result = bRes_inner.result;
                        }
                        else
                        {
                            bRes.success = false;
                            TerminalStatuses statusCode = getStatusCode();
                            if (statusCode == TerminalStatuses.Unknown)
                            {
                                bRes.code = TerminalStatuses.ResultCodeIsUnknown.Code();
                                // LastErrorCode 4 switches the text to the terminal's
                                // ResponseCode; any other value shows the error code itself. For
                                // example, LastErrorCode 7 with description "Busy" gives
                                // "ErrorCode=7 : Busy", and an empty description gives
                                // "ErrorCode=7 : Unknown description".
                                bRes.error = (POSTerminal.LastErrorCode != 4 ? string.Format("ErrorCode={0}", POSTerminal.LastErrorCode) : string.Format("ResponseCode={0}", POSTerminal.ResponseCode)) + " " + (!String.IsNullOrWhiteSpace(POSTerminal.LastErrorDescription) ? string.Format(": {0}", POSTerminal.LastErrorDescription) : ": Unknown description");
                                bRes.msg = TerminalStatuses.ResultCodeIsUnknown.DescriptionAdditional(lang);
                            }
                            else
                            {
                                bRes.code = statusCode.Code();
                                bRes.error = statusCode.Description(lang);
                                // Known statuses keep the localized description and append the
                                // terminal's own text after a period when it is not blank.
                                if (!String.IsNullOrWhiteSpace(POSTerminal.LastErrorDescription)) bRes.error = bRes.error + ". " + POSTerminal.LastErrorDescription;
                                bRes.msg = statusCode.DescriptionAdditional(lang);
                            }

                            // Cancel is sent only when the void result reports failure, and before
                            // CommClose.
                            POSTerminal.Cancel();
                        }
                    }
                    catch (Exception ex)
                    {
                        bRes.success = false;
                        ExceptionAdditionalData ead = ex.AdditionalData();
                        bRes.code = ead.ErrorCode;
                        // The whole request is serialized into the error text, so the invoice
                        // number and merchant id of the failed call show up.
                        bRes.error = ead.ErrorMessage + " => value : " + JsonConvert.SerializeObject(value);
                        bRes.msg = ead.ErrorDescription;
                    }
                    POSTerminal.CommClose();
                }
                else if (POSTerminal == null)
                {
                    bRes.success = false;
                    bRes.code = TerminalStatuses.DriverNotRegistered.Code();
                    bRes.error = TerminalStatuses.DriverNotRegistered.Description(lang);
                    bRes.msg = TerminalStatuses.DriverNotRegistered.DescriptionAdditional(lang);
                }
                else
                {
                    bRes.success = false;
                    TerminalStatuses statusCode = getStatusCode();
                    if (statusCode == TerminalStatuses.Unknown)
                    {
                        bRes.code = TerminalStatuses.ResultCodeIsUnknown.Code();
                        bRes.error = (POSTerminal.LastErrorCode != 4 ? string.Format("ErrorCode={0}", POSTerminal.LastErrorCode) : string.Format("ResponseCode={0}", POSTerminal.ResponseCode)) + " " + (!String.IsNullOrWhiteSpace(POSTerminal.LastErrorDescription) ? string.Format(": {0}", POSTerminal.LastErrorDescription) : ": Unknown description");
                        bRes.msg = TerminalStatuses.ResultCodeIsUnknown.DescriptionAdditional(lang);
                    }
                    else
                    {
                        bRes.code = statusCode.Code();
                        bRes.error = statusCode.Description(lang);
                        if (!String.IsNullOrWhiteSpace(POSTerminal.LastErrorDescription)) bRes.error = bRes.error + ". " + POSTerminal.LastErrorDescription;
                        bRes.msg = statusCode.DescriptionAdditional(lang);
                    }
                }
            }
            else
            {
                // A null request never touches the terminal and gets the ValueIsNullOrEmpty
                // status.
                bRes.success = false;
                bRes.code = TerminalStatuses.ValueIsNullOrEmpty.Code();
                bRes.error = TerminalStatuses.ValueIsNullOrEmpty.Description(lang);
                bRes.msg = TerminalStatuses.ValueIsNullOrEmpty.DescriptionAdditional(lang);
            }

            // Every branch sets success, so callers can rely on it.
            return bRes;
        }
    }
}
