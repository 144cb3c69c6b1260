/*
 * Runs a card purchase on the terminal through the POSTerminal driver object and turns the outcome
 * into a BaseResponseDTO. Purchase opens the link with CommOpenByType using config.mode, sends the
 * sale and reads the reply through ReturnValues. Unless isConfirmDisabled is set, it then sends
 * Confirm and reads the reply again. Failures are mapped to a code, error and localized message
 * from the status that getStatusCode returns, falling back to raw terminal codes when that status
 * is Unknown. The link is closed after the exchange, including when an exception was caught, and
 * the response is logged as JSON before it is returned.
 */
using CommonClasses;
using POSServer.Interface;
using System;
using System.Security.Cryptography;


namespace POSServer.POSTerminals
{
    partial class IngenicoBPOS : POSInterfaceBase
    {
        /// <summary>
        /// Returns a response that is never null. Success is true only when the sale came back with
        /// an RRN and, where a confirm is sent, the confirm also succeeded.
        /// </summary>
        public override BaseResponseDTO Purchase(PerformPurchaseDTO value)
        {
            Serilog.Log.Information($"Start run command \"{nameof(this.Purchase)}\"");

            BaseResponseDTO resultValue = new BaseResponseDTO();

            // A null request is rejected before any port is opened, so no CommClose is needed on
            // this path.
            if(value == null)
            {
                resultValue.success = false;
                resultValue.code = TerminalStatuses.ValueIsNullOrEmpty.Code();
                resultValue.error = TerminalStatuses.ValueIsNullOrEmpty.Description(this.lang);
                resultValue.msg = TerminalStatuses.ValueIsNullOrEmpty.DescriptionAdditional(this.lang);

                Serilog.Log.Information($"Return: {Newtonsoft.Json.JsonConvert.SerializeObject(resultValue)}");

                return resultValue;
            }

            Serilog.Log.Information("Runing command \"CommOpenByType\"");

            // All terminal calls happen inside this branch. When the open fails, the two branches
            // below choose the error based on whether a driver object exists.
            if (this.CommOpenByType(config.mode))
            {
                try
                {
                    Serilog.Log.Information($"Runing command \"{nameof(this.POSTerminal.Purchase)}\"");

                    // byte.Parse throws on a null, non-numeric or out-of-range merchant_id
                    // (anything outside 0 to 255, such as "300"). The exception is caught below
                    // and reported with the request serialized, and the port is still closed.
                    this.POSTerminal.Purchase(value.amount, value.discount, byte.Parse(value.merchant_id));

                    BaseResponseDTO getServerDataOfPurchase = this.ReturnValues();

                    if (getServerDataOfPurchase.success)
                    {
                        // A reply marked successful but carrying no RRN is downgraded to a
                        // failure, so it takes the error branch below, including a possible
                        // Cancel.
                        if (string.IsNullOrEmpty(getServerDataOfPurchase.result?.rrn))
                        {
                            getServerDataOfPurchase.success = false;

                            Serilog.Log.Fatal($"Incorrect status 'success' for returns value. Data > {Newtonsoft.Json.JsonConvert.SerializeObject(getServerDataOfPurchase)}");
                        }
                    }

                    if (getServerDataOfPurchase.success)
                    {
                        // The purchase data is copied into the response before confirming, so it
                        // is still returned, with success false, if the confirm fails.
                        resultValue.result = getServerDataOfPurchase.result;
                        resultValue.success = true;

                        // The explicit Confirm call and its status handling only run when
                        // isConfirmDisabled is false; when it is true the approved purchase is the
                        // result.
                        if (!this.isConfirmDisabled)
                        {
                            Serilog.Log.Information($"Runing command \"{nameof(this.POSTerminal.Confirm)}\"");

                            this.POSTerminal.Confirm();

                            // ReturnValues is read again, replacing the purchase reply. Its
                            // success now reflects the confirm alone, and the final check at the
                            // end relies on that.
                            getServerDataOfPurchase = this.ReturnValues();

                            if (getServerDataOfPurchase.success)
                            {
                                resultValue.success = true;

                                try
                                {
                                    // LastErrorCode 4 together with ResponseCode 8 or 1008 is
                                    // reported as code 0. Any other combination passes
                                    // LastErrorCode through as an int, and code is left unchanged
                                    // if its text form does not parse.
                                    if (((int)this.POSTerminal.LastErrorCode == 4) &&
                                        (((ulong)this.POSTerminal.ResponseCode == 8) || ((ulong)this.POSTerminal.ResponseCode == 1008)))
                                        resultValue.code = 0;
                                    else
                                    {
                                        int errorCode = 0;

                                        if (int.TryParse(this.POSTerminal.LastErrorCode.ToString(), out errorCode))
                                            resultValue.code = errorCode;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // A failure while reading these codes is only logged, and the
                                    // response stays successful.
                                    Serilog.Log.Fatal($"{ex.Message}");
                                }
                            }
                            else
                            {
                                // The sale was not confirmed, so it is reported as a failure.
                                resultValue.success = false;
                                TerminalStatuses terminalStatusCode = this.getStatusCode();

                                if (terminalStatusCode == TerminalStatuses.Unknown)
                                {
                                    resultValue.code = TerminalStatuses.ResultCodeIsUnknown.Code();

                                    // When LastErrorCode is 4 the terminal's ResponseCode is
                                    // shown, otherwise LastErrorCode itself. For example,
                                    // LastErrorCode 7 with an empty description gives "ErrorCode=7
                                    // : Unknown description".
                                    resultValue.error = (this.POSTerminal.LastErrorCode == 4 ? $"ResponseCode={this.POSTerminal.ResponseCode}" : $"ErrorCode={this.POSTerminal.LastErrorCode}") + " " +
                                                            (!string.IsNullOrWhiteSpace(this.POSTerminal.LastErrorDescription) ? $": {this.POSTerminal.LastErrorDescription}" : ": Unknown description");

                                    resultValue.msg = TerminalStatuses.ResultCodeIsUnknown.DescriptionAdditional(this.lang);
                                }
                                else
                                {
                                    resultValue.code = terminalStatusCode.Code();
                                    resultValue.error = terminalStatusCode.Description(this.lang);

                                    // A non-blank terminal description is appended after the
                                    // localized text, as "<text>. <description>".
                                    if (!string.IsNullOrWhiteSpace(this.POSTerminal.LastErrorDescription))
                                        resultValue.error = string.Format("{0}. {1}", resultValue.error, this.POSTerminal.LastErrorDescription);

                                    resultValue.msg = terminalStatusCode.DescriptionAdditional(this.lang);
                                }
                            }
                        }
                    }
                    else
                    {
                        // When LastResult is 2 the pending operation is cancelled first, so the
                        // status below is read after Cancel has run.
                        if ((int)this.POSTerminal.LastResult == 2)
                        {
                            Serilog.Log.Information($"Runing command \"{nameof(this.POSTerminal.Cancel)}\"");

                            this.POSTerminal.Cancel();
                        }

                        TerminalStatuses terminalStatusCode = this.getStatusCode();

                        if (terminalStatusCode == TerminalStatuses.Unknown)
                        {
                            resultValue.code = TerminalStatuses.ResultCodeIsUnknown.Code();

                            // This uses the same fallback text as a failed confirm: the raw
                            // ResponseCode or ErrorCode, followed by the terminal description or
                            // "Unknown description".
                            resultValue.error = (this.POSTerminal.LastErrorCode == 4 ? $"ResponseCode={this.POSTerminal.ResponseCode}" : $"ErrorCode={this.POSTerminal.LastErrorCode}") + " " +
                                                    (!string.IsNullOrWhiteSpace(this.POSTerminal.LastErrorDescription) ? $": {this.POSTerminal.LastErrorDescription}" : ": Unknown description");

                            resultValue.msg = TerminalStatuses.ResultCodeIsUnknown.DescriptionAdditional(this.lang);
                        }
                        else
                        {
                            resultValue.code = terminalStatusCode.Code();
                            resultValue.error = terminalStatusCode.Description(this.lang);

                            if (!string.IsNullOrWhiteSpace(this.POSTerminal.LastErrorDescription))
                                resultValue.error = string.Format("{0}. {1}", resultValue.error, this.POSTerminal.LastErrorDescription);

                            resultValue.msg = terminalStatusCode.DescriptionAdditional(this.lang);
                        }
                    }

                    // A failed confirm leaves getServerDataOfPurchase.success false, which makes
                    // the response unsuccessful.
                    if (!getServerDataOfPurchase.success)
                        resultValue.success = false;
                }
                catch (Exception ex)
                {
                    resultValue.success = false;

                    // AdditionalData turns the exception into the code, error and message. The
                    // error also carries the request as JSON so the failing input can be seen in
                    // the response.
                    ExceptionAdditionalData exData = ex.AdditionalData();

                    resultValue.code = exData.ErrorCode;
                    resultValue.error = $"{exData.ErrorMessage} => value : {Newtonsoft.Json.JsonConvert.SerializeObject(value)}";
                    resultValue.msg = exData.ErrorDescription;
                }

                // Closing runs after the try/catch, so the port opened above is released on
                // success, on failure and after a caught exception alike.
                this.POSTerminal.CommClose();
            }
            else if (this.POSTerminal == null)
            {
                // No driver object: there is no status to read, as OpenConnect reports it.
                resultValue.success = false;
                resultValue.code = TerminalStatuses.DriverNotRegistered.Code();
                resultValue.error = TerminalStatuses.DriverNotRegistered.Description(this.lang);
                resultValue.msg = TerminalStatuses.DriverNotRegistered.DescriptionAdditional(this.lang);
            }
            else
            {
                resultValue.success = false;

                // Here the open itself failed, so the status describes the connection attempt
                // rather than a sale.
                TerminalStatuses terminalStatusCode = this.getStatusCode();

                if (terminalStatusCode == TerminalStatuses.Unknown)
                {
                    resultValue.code = TerminalStatuses.ResultCodeIsUnknown.Code();

                    resultValue.error = (this.POSTerminal.LastErrorCode == 4 ? $"ResponseCode={this.POSTerminal.ResponseCode}" : $"ErrorCode={this.POSTerminal.LastErrorCode}") + " " +
                                            (!string.IsNullOrWhiteSpace(this.POSTerminal.LastErrorDescription) ? $": {this.POSTerminal.LastErrorDescription}" : ": Unknown description");

                    resultValue.msg = TerminalStatuses.ResultCodeIsUnknown.DescriptionAdditional(this.lang);
                }
                else
                {
                    // When config.mode is "commopentcp" in any letter case, any known status is
                    // replaced by HostNotFound. An Unknown status keeps the raw-code text above.
                    if (config.mode.ToLower().Equals("commopentcp"))
                        terminalStatusCode = TerminalStatuses.HostNotFound;

                    resultValue.code = terminalStatusCode.Code();
                    resultValue.error = terminalStatusCode.Description(this.lang);

                    if (!string.IsNullOrWhiteSpace(this.POSTerminal.LastErrorDescription))
                        resultValue.error = string.Format("{0}. {1}", resultValue.error, this.POSTerminal.LastErrorDescription);

                    resultValue.msg = terminalStatusCode.DescriptionAdditional(this.lang);
                }
            }

            // Every path except the null request reaches this log, which records the final
            // response as JSON.
            Serilog.Log.Information($"Return: {Newtonsoft.Json.JsonConvert.SerializeObject(resultValue)}");

            return resultValue;
        }
    }
}
