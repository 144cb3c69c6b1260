/*
 * Sends commands to a payment terminal over a DeviceTransport and turns its replies into Result
 * objects. Each request is a JSON object with "method", "step" and optional "params". It is framed
 * as three fixed prefix bytes, a two-byte big-endian length, the UTF-8 payload and an XOR
 * checksum, and the reply is read back in the same shape. For financial and report commands,
 * RunCommand calls itself to poll GetStatus once a second until the terminal is idle, then fetches
 * the final result or report. getResponse maps the reply's params onto ResponseDTO fields. One
 * transport is created lazily by Connect and shared across calls until Dispose, unless
 * reconnecting is requested.
 */
using CommonClasses;
using CommonClasses.Devices.Transport;
using CommonClasses.Devices.Transport.ConnectProperties.POS;
using Newtonsoft.Json;
using POSServer.Interface;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;

namespace POSServer.POSTerminals.SSI
{
    /// <summary>
    /// Owns one terminal connection and runs commands on it one at a time. Polls and follow-up
    /// fetches reuse the same instance and the same _device.
    /// </summary>
    internal class CommandBlock : IDisposable
    {
        /// <summary>
        /// Created by Connect and disposed by Disconnect; ClearStream, WriteData and ReadData in
        /// RunCommand all go through it.
        /// </summary>
        private DeviceTransport _device;
        /// <summary>
        /// Passed unchanged to every DeviceTransport that Connect creates.
        /// </summary>
        POSConnectPropertiesBase _properties;
        /// <summary>
        /// When true, every Connect disposes the previous transport and builds a new one. That
        /// includes each GetStatus poll and the final GetLastResult or GetLastReport call.
        /// </summary>
        private readonly bool _needReconnect;
        private readonly ILogger logger;


        /// <summary>
        /// Set as soon as a DeviceTransport has been constructed; it does not test the link itself.
        /// Cleared by Disconnect.
        /// </summary>
        private bool _IsConnected;
        /// <summary>
        /// Language key passed to every Description and DescriptionAdditional call when building
        /// error texts.
        /// </summary>
        private string lang = "ua";
        /// <summary>
        /// Fixed three-byte prefix written at the start of every request frame, before the length
        /// bytes.
        /// </summary>
        private byte[] STX = new byte[] { 2, 102, 1 };

        /// <summary>
        /// No connection is opened here; the first RunCommand opens it through Connect.
        /// </summary>
        public CommandBlock(POSConnectPropertiesBase properties, bool needReconnect = false, ILogger parentLogger = null)
        {
            _properties = properties;
            _needReconnect = needReconnect;
            logger = parentLogger;
        }
        /// <summary>
        /// Releases the transport through Disconnect, so a disposed instance will build a new
        /// transport if RunCommand is called again.
        /// </summary>
        public void Dispose()
        {
            Disconnect();
        }

        #region Private methode

        /// <summary>
        /// Functioun checks the connection and creates a new one if necessary
        /// </summary>
        /// <returns>true if the connection is open</returns>
        private bool Connect()
        {
            // Reuses the existing transport unless reconnecting on every call was requested.
            if (_IsConnected && _needReconnect == false)
            {
                return true;
            }

            // In reconnect mode the old transport is disposed before a new one replaces it.
            if (_IsConnected == true)
                Disconnect();

            // Connect only returns false if this never completes. An exception from the
            // constructor propagates to RunCommand's catch blocks instead.
            _device = new DeviceTransport(_properties, logger);

            _IsConnected = true;
            return _IsConnected;
        }
        /// <summary>
        /// Any exception from disposing the transport is logged and swallowed, so Dispose never
        /// throws from here.
        /// </summary>
        private void Disconnect()
        {
            try
            {
                // Only a transport that Connect marked as live is disposed.
                if (_IsConnected == true)
                    _device?.Dispose();
            }
            catch (Exception exc)
            {
                logger?.Fatal(exc.Message ?? "");
            }
            finally
            {
                // Cleared even when disposal failed, so the next Connect always creates a fresh
                // transport.
                _IsConnected = false;
            }
        }
        /// <summary>
        /// Longitudinal check byte: XOR of every byte. For example {0x7B, 0x7D} gives 0x7B ^ 0x7D =
        /// 0x06, and an empty array gives 0. RunCommand computes it over the JSON payload only, not
        /// the prefix or length bytes.
        /// </summary>
        byte LRC(byte[] bytes)
        {
            byte returnByte = 0;

            foreach (byte myByte in bytes)
            {
                returnByte ^= myByte;

            }

            return returnByte;
        }

        /// <summary>
        /// The eleven actions listed here are polled until the terminal is idle, and their outcome
        /// is then fetched with GetLastResult.
        /// </summary>
        private bool IsFinancialOperation(Action action)
        {
            if (action == Action.Purchase
                || action == Action.Refund
                || action == Action.Void
                || action == Action.Preauthorization
                || action == Action.VoidPreauth
                || action == Action.CashBack
                || action == Action.SalePreauth
                || action == Action.Cash
                || action == Action.Deposit
                || action == Action.Balance
                || action == Action.Echo)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Reports are polled like financial operations but finished with GetLastReport instead.
        /// </summary>
        private bool IsReportOperation(Action action)
        {
            if (action == Action.ZReport
                || action == Action.XReport)
            {
                return true;
            }
            return false;
        }
        #endregion



        /// <summary>
        /// Function for send command to POS-terminal and receive results from him
        /// </summary>
        /// <param name="cmd">Команда для исполнения</param>
        /// <param name="params">параметры для команды</param>
        /// <param name="step"></param>
        /// <returns>Результат выполнения комнады</returns>
        public Result RunCommand(Action cmd, uint? step, Parameters @params = null)
        {
            // Assigned on every path below except the GetStatus success branch, which returns
            // directly.
            Result result;
            // A null step is sent as "0", so RunCommand(cmd, null) and the overload without step
            // produce the same JSON.
            Dictionary<string, object> data = new Dictionary<string, object>()
            { { "method", cmd.ToString() } ,
              { "step", step.GetValueOrDefault().ToString() }
            };

            #region collecting message
            // Entries with a null or empty key are dropped. If nothing remains, the "params"
            // member is left out of the JSON entirely instead of being sent as an empty object.
            if (@params != null)
            {
                Dictionary<string, object> sendingParams = new Dictionary<string, object>();
                foreach (var par in @params)
                {
                    if (!string.IsNullOrEmpty(par.Key))
                    {
                        sendingParams.Add(par.Key, par.Value);
                    }
                }
                if (sendingParams.Count > 0)
                    data.Add("params", sendingParams);
            }
            var JSonMessage = JsonConvert.SerializeObject(data);

            logger?.Information("Command > " + JSonMessage);

            // The cast keeps only the low 16 bits of the byte count. BitConverter returns host
            // order, and the reversal yields big-endian on little-endian hosts: 300 bytes gives
            // 0x2C,0x01, which is sent as 0x01,0x2C.
            byte[] messageBytes = Encoding.UTF8.GetBytes(JSonMessage);
            var lenByte = BitConverter.GetBytes((ushort)messageBytes.Length);
            Array.Reverse(lenByte, 0, 2);

            // The frame is prefix (3) + length (2) + payload + checksum (1). A 20-byte JSON body
            // therefore produces a 26-byte frame.
            var dat = new List<byte>();
            dat.AddRange(STX);
            dat.AddRange(lenByte);
            dat.AddRange(messageBytes);
            dat.Add(LRC(messageBytes));

            // Logs the whole frame as one hex string without separators.
            logger?.Information("HEX > " + BitConverter.ToString(dat.ToArray(), 0, dat.Count).Replace("-", ""));

            #endregion

            // Exceptions from the transport, from reading the dynamic reply or from nested calls
            // are turned into failed results by the catch blocks at the end. RunCommand does not
            // throw for them.
            try
            {
                // Connect only returns false if the transport could not be marked connected;
                // otherwise the request goes to the same _device every time.
                if (Connect())
                {
                    /// clean a NetworkStream, in the case of last applications wasn't read all data.
                    _device.ClearStream();

                    // A false return from the write skips reading and produces a
                    // CommandExecutionError naming the command.
                    if (_device.WriteData(dat.ToArray()))
                    {

                        // The reply header is five bytes, and its last two hold the payload length
                        // in big-endian order.
                        byte[] ResponseHead = _device.ReadData(5);

                        // Swaps the two length bytes in place so BitConverter on a little-endian
                        // host reads them correctly. For example, 0x00,0x2A becomes 0x2A,0x00,
                        // which reads as 42.
                        Array.Reverse(ResponseHead, 3, 2);
                        ushort dataLen = BitConverter.ToUInt16(ResponseHead, 3);
                        // Reads the payload plus the one trailing checksum byte, so a length of 42
                        // reads 43 bytes.
                        byte[] ResponseData = _device.ReadData(dataLen + 1);

                        // Recomputes the XOR over the payload and compares it with the last byte.
                        // The first three header bytes are not checked.
                        if (LRC(ResponseData.Take(dataLen).ToArray()) == ResponseData[ResponseData.Length - 1])
                        {

                            var strResponse = Encoding.UTF8.GetString(ResponseData, 0, dataLen);
                            logger?.Information("Response data > " + strResponse);

                            // Parsed without a schema; the fields error, status, errorCode,
                            // errorDescription and params are read from it dynamically below.
                            dynamic response = JsonConvert.DeserializeObject(strResponse);
                            // A null parse result, for example from the JSON literal null, is
                            // reported as a CommandExecutionError with the raw reply text
                            // appended.
                            if (response == null)
                            {
                                logger?.Fatal("Response is invalid.");

                                ErrorResponse errorResponse = new ErrorResponse() { success = false, code = POSServer.Interface.TerminalStatuses.CommandExecutionError.Code() };
                                errorResponse.description = POSServer.Interface.TerminalStatuses.CommandExecutionError.Description(lang) + " => " + strResponse;
                                errorResponse.error = POSServer.Interface.TerminalStatuses.CommandExecutionError.DescriptionAdditional(lang);
                                result = Result.Fail(errorResponse);
                            }
                            else
                            {
                                // The reply must carry a boolean "error" member. An exception from
                                // reading it falls to the general catch below.
                                if ((bool)response.error)
                                {
                                    logger?.Error("Result false > \"" + strResponse + "\".");

                                    // For GetStatus the terminal state comes from "status"; for
                                    // every other command it comes from "errorCode" through
                                    // GetErrorData. A code that maps to None falls back to the
                                    // generic Error status.
                                    POSServer.Interface.TerminalStatuses terminalStatus = Interface.TerminalStatuses.None;

                                    if (cmd == Action.GetStatus)
                                    {
                                        terminalStatus = TerminalsStatus_SSI_JSON.GetTerminalStatus((string)response.status);
                                    }
                                    else
                                    {
                                        terminalStatus = ((string)response.errorCode).GetErrorData();
                                    }

                                    if (terminalStatus == POSServer.Interface.TerminalStatuses.None)
                                        terminalStatus = POSServer.Interface.TerminalStatuses.Error;

                                    var errorDetails = string.Empty;

                                    // errorDetails is optional and sits under params. Any
                                    // exception while reading it, such as a missing params object,
                                    // is ignored and leaves it empty.
                                    try
                                    {
                                        if (response.@params.ContainsKey("errorDetails"))
                                        {
                                            errorDetails = response.@params["errorDetails"];
                                        }
                                    }
                                    catch (Exception)
                                    {
                                    }
                                    ErrorResponse errorResponse = new ErrorResponse() { success = false, code = terminalStatus.Code() };
                                    // Builds "<status text> => (<errorCode>) <errorDescription>"
                                    // and appends " (<errorDetails>)" only when details are
                                    // present. For example, code 12, description "Declined" and
                                    // details "limit" give "... => (12) Declined (limit)".
                                    errorResponse.description = $"{terminalStatus.Description(lang)} => ({response.errorCode}) {(string.IsNullOrWhiteSpace(errorDetails) ? response.errorDescription : $"{response.errorDescription} ({errorDetails})")}";
                                    errorResponse.error = terminalStatus.DescriptionAdditional(lang);
                                    result = Result.Fail(errorResponse);
                                }
                                else
                                {
                                    // A successful GetStatus returns right away with only
                                    // terminalStatus filled. This Result<BaseResponseDTO> is the
                                    // shape the polling loop below checks for, and it is why a
                                    // nested GetStatus never polls itself.
                                    if (cmd == Action.GetStatus)
                                    {
                                        var terminalStatus = new BaseResponseDTO();
                                        terminalStatus.terminalStatus = TerminalsStatus_SSI_JSON.GetTerminalStatus((string)response.status);
                                        return Result.Ok(terminalStatus);
                                    }
                                    else if (IsFinancialOperation(cmd)
                                        || IsReportOperation(cmd))
                                    {
                                        // Holds the state from the most recent poll that returned
                                        // a status. A poll with an unexpected result type keeps
                                        // the previous value.
                                        var terminalStatus = Interface.TerminalStatuses.None;
                                        // At most 180 polls, about three minutes, for the card
                                        // holder and the bank.
                                        int attempts = 180;
                                        // Each pass waits one second, then sends GetStatus through
                                        // this same method, with its own Connect and ClearStream.
                                        // The loop stops on a failed poll, which carries that
                                        // failure out in result, or on StandbyMode or
                                        // WaitingNextStep. It also stops once the attempt counter
                                        // is used up.
                                        do
                                        {

                                            // The first status request is sent one second after
                                            // the command was accepted, not immediately.
                                            Thread.Sleep(1000);

                                            // Replaces result with each poll's result, so a failed
                                            // poll becomes the return value of the whole command.
                                            result = RunCommand(Action.GetStatus);

                                            if (result.Success)
                                            {

                                                try
                                                {

                                                    // Only a Result<BaseResponseDTO> carries a status;
                                                    // any other successful result is logged and the loop
                                                    // continues.
                                                    if (result is Result<BaseResponseDTO> statusResult)
                                                    {
                                                        terminalStatus = statusResult.GetData().terminalStatus;
                                                    }
                                                    else
                                                    {

                                                        logger?.Error("Unknown type result " + JsonConvert.SerializeObject(result));

                                                    }
                                                }
                                                catch (Exception ex1)
                                                {
                                                    // An exception while reading the status is logged,
                                                    // and the loop goes on with the previous
                                                    // terminalStatus.
                                                    logger?.Fatal(ex1.Message ?? "", ex1);
                                                }
                                            }
                                        } while (result.Success
                                                    && terminalStatus != POSServer.Interface.TerminalStatuses.StandbyMode
                                                    && terminalStatus != POSServer.Interface.TerminalStatuses.WaitingNextStep
                                                    && --attempts > 0);

                                        // The terminal never came back to standby: the outcome is
                                        // unknown, so no last result is fetched.
                                        if (result.Success && attempts == 0)
                                        {
                                            // Reached only after 180 non-idle polls. Because of
                                            // short-circuit evaluation, --attempts only runs when
                                            // the terminal is still busy. If the 180th poll shows
                                            // standby, attempts stays 1 and no timeout is
                                            // reported. The description names the command and the
                                            // last status seen.
                                            ErrorResponse errorResponse = new ErrorResponse() { success = false, code = POSServer.Interface.TerminalStatuses.TimedOut.Code() };
                                            errorResponse.description = string.Format("{0} => {1} ({2})", POSServer.Interface.TerminalStatuses.TimedOut.Description(lang), cmd, terminalStatus);
                                            errorResponse.error = POSServer.Interface.TerminalStatuses.TimedOut.DescriptionAdditional(lang);
                                            result = Result.Fail(errorResponse);
                                        }


                                        // Runs after the terminal reached StandbyMode or
                                        // WaitingNextStep. GetLastResult and GetLastReport appear
                                        // in neither action list, so their replies go through
                                        // getResponse below and become the command's result.
                                        if (result.Success)
                                        {
                                            if (IsFinancialOperation(cmd))
                                            {
                                                result = RunCommand(Action.GetLastResult);
                                            }
                                            else if (IsReportOperation(cmd))
                                            {
                                                result = RunCommand(Action.GetLastReport);
                                            }
                                        }
                                    }

                                    else
                                    {
                                        // Used by every command that is neither GetStatus nor a
                                        // financial or report operation. A reply without a params
                                        // object makes the mapping throw inside getResponse, which
                                        // returns a failed result.
                                        result = getResponse(response.@params);
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Checksum mismatch: the payload is logged as text and the command
                            // fails with CommandExecutionError.
                            logger?.Fatal("Response is invalid > \"" + Encoding.UTF8.GetString(ResponseData.Take(dataLen).ToArray()) + "\".");

                            ErrorResponse errorResponse = new ErrorResponse() { success = false, code = POSServer.Interface.TerminalStatuses.CommandExecutionError.Code() };
                            errorResponse.description = string.Format("{0} => {1}", POSServer.Interface.TerminalStatuses.CommandExecutionError.Description(lang), cmd);
                            errorResponse.error = POSServer.Interface.TerminalStatuses.CommandExecutionError.DescriptionAdditional(lang);
                            result = Result.Fail(errorResponse);
                        }
                    }
                    else
                    {

                        // Logged at Information level even though the command is reported as
                        // failed.
                        logger?.Information(string.Format("Can't send a request \"{0}\" to POS.", cmd));

                        ErrorResponse errorResponse = new ErrorResponse() { success = false, code = POSServer.Interface.TerminalStatuses.CommandExecutionError.Code() };
                        errorResponse.description = string.Format("{0} => {1}", POSServer.Interface.TerminalStatuses.CommandExecutionError.Description(lang), cmd);
                        errorResponse.error = POSServer.Interface.TerminalStatuses.CommandExecutionError.DescriptionAdditional(lang);
                        result = Result.Fail(errorResponse);
                    }
                }
                else
                {
                    // Reached only if Connect returns false.
                    ErrorResponse errorResponse = new ErrorResponse() { success = false, code = POSServer.Interface.TerminalStatuses.CommandExecutionError.Code() };
                    errorResponse.description = string.Format("{0} => {1}", POSServer.Interface.TerminalStatuses.CommandExecutionError.Description(lang), cmd);
                    errorResponse.error = POSServer.Interface.TerminalStatuses.CommandExecutionError.DescriptionAdditional(lang);
                    result = Result.Fail(errorResponse);
                }
            }
            catch (ServiceCommandsExceptions exc)
            {
                // This exception type carries its own code, message and description, which are
                // copied into the error unchanged.
                ErrorResponse errorResponse = new ErrorResponse();

                errorResponse.success = false;
                errorResponse.code = exc.ErrorCode;
                errorResponse.description = exc.ErrorMessage;
                errorResponse.error = exc.ErrorDescription;

                result = Result.Fail(errorResponse);
            }
            catch (Exception exc)
            {
                // Logged through the global Serilog.Log rather than the instance logger.
                // AdditionalData then turns the exception into an error code and texts.
                Serilog.Log.Fatal(exc.Message ?? "", exc);

                ExceptionAdditionalData exceptionData = exc.AdditionalData();

                ErrorResponse errorResponse = new ErrorResponse();

                errorResponse.success = false;
                errorResponse.code = exceptionData.ErrorCode;
                errorResponse.description = exceptionData.ErrorMessage;
                errorResponse.error = exceptionData.ErrorDescription;

                result = Result.Fail(errorResponse);
            }


            // Every path reaching this line has assigned result; only the GetStatus success path
            // returns earlier.
            return result;

        }
        /// <summary>
        /// Sends step 0, which is serialised as "0", the same as a null step.
        /// </summary>
        public Result RunCommand(Action cmd, Parameters @params = null)
        {
            return RunCommand(cmd, 0, @params);
        }

        /// <summary>
        /// Copies each member of the reply's params onto a new ResponseDTO. Keys are matched
        /// without regard to case. Unmatched keys and unmatched enum values go into
        /// AdditionalProperties. Any exception during the mapping turns the whole reply into a
        /// failed result.
        /// </summary>
        Result getResponse(dynamic response)
        {
            Result returnResult = null;


            // success stays false until every key has been mapped, and this DTO is returned only
            // when no exception occurred.
            var responseDto = new BaseResponseDTO() { success = false, result = new ResponseDTO() };
            var resultData = responseDto.result;

            // Serial and model are held aside so they can be combined into terminal_info after the
            // loop, whatever order the keys arrive in.
            var terminal_serial = string.Empty;
            var terminal_model = string.Empty;

            try
            {
                // JSON strings arrive as string values, and other JSON types arrive as other
                // objects. The "as string" casts below therefore yield null for non-string values.
                foreach (var key in response.ToObject<Dictionary<string, object>>())
                {


                    // The key is lower-cased, so "TransAmount" and "transamount" match the same
                    // case. Inside this switch, continue and break both move to the next key,
                    // because nothing follows the switch in the loop.
                    switch ((key.Key as string)?.ToLowerInvariant())
                    {
                        // Server Date	= Date	= "date"     пример: "2020-01-01"
                        case "time":
                        // Date and time keys are read but not stored anywhere, not even in
                        // AdditionalProperties.
                        case "date":
                            #region case "time": case "date":
                            break;
                        #endregion

                        // Номер карты (маскированный)	= Pan	= "pan" пример: "9112528488349888"
                        case "pan":
                            resultData.pan = key.Value as string;
                            break;

                        // Имя владельца карты	= CardholderName	= "cardholderName"
                        case "cardholdername":
                            resultData.card_holder = key.Value as string;
                            break;

                        // Transaction amount	= TransAmount	= "transAmount" пример: "3.00"
                        case "transamount":
                            #region case "transAmount":
                            // The amount must be a JSON string, or Contains throws and the catch
                            // below fails the whole reply. "3.00" becomes 300, and "3,5" is
                            // normalised to "3.5" and becomes 350.
                            var strTransAmount = key.Value as string;
                            if (strTransAmount.Contains(".") || strTransAmount.Contains(","))
                            {
                                // AllowDecimalPoint rejects signs, spaces and group separators,
                                // and such input throws. The uint cast drops any fraction: "3.005"
                                // gives 300.5, then 300. A value too large for uint throws
                                // OverflowException.
                                decimal _amount = decimal.Parse(strTransAmount.Replace(",", "."), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture) * 100;
                                resultData.amount = (uint)_amount;
                            }
                            else
                            {
                                // Without a separator the digits are taken as is, so "300" and
                                // "3.00" give the same amount.
                                resultData.amount = uint.Parse(strTransAmount);
                            }
                            break;
                        #endregion

                        // Сумма выгоды (для транзакций типа Discount) = Discount = "discount" пример: "1.00"
                        case "discount":
                            #region case "discount":
                            // Same conversion as transAmount, stored as add_amount: "1.00" becomes
                            // 100.
                            var strDiscount = key.Value as string;
                            if (strDiscount.Contains(".") || strDiscount.Contains(","))
                            {
                                decimal _discount = decimal.Parse(strDiscount.Replace(",", "."), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture) * 100;
                                resultData.add_amount = (uint)_discount;
                            }
                            else
                            {
                                resultData.add_amount = uint.Parse(strDiscount);
                            }
                            break;
                        #endregion

                        case "discountedamount":
                            #region case "discountedAmount":
                            // Same conversion again, stored as discountedAmount.
                            var strDiscountedAmount = key.Value as string;
                            if (strDiscountedAmount.Contains(".") || strDiscountedAmount.Contains(","))
                            {
                                decimal _discounted_amount = decimal.Parse(strDiscountedAmount.Replace(",", "."), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture) * 100;
                                resultData.discountedAmount = (uint)_discounted_amount;
                            }
                            else
                            {
                                resultData.discountedAmount = uint.Parse(strDiscountedAmount);
                            }
                            break;
                        #endregion

                        // Трансакция валюта код	= TransCurrency	= "transCurrency" пример: "980"	
                        case "transcurrency":
                            resultData.currency_code = key.Value as string;
                            break;

                        // Идентификатор merchant	= MerchantID	= "merchantId" пример: "000MERA030"
                        case "merchantid":
                            resultData.merchant_id = key.Value as string;
                            break;

                        // Идентификатор терминала	= TerminalID	= "terminalId" пример: "20011002"	
                        case "terminalid":
                            resultData.terminal_id = key.Value as string;
                            break;

                        // Серийный номер терминала	= TerminalSerialNumber	= "terminalSerialNumber" пример: "J152390136"
                        case "terminalserialnumber":
                            terminal_serial = key.Value as string;
                            break;

                        // Модель терминала	= TerminalModel	= "terminalModel"
                        case "terminalmodel":
                            terminal_model = key.Value as string;
                            break;

                        // Invoice number	= InvoiceNum	= "invoiceNum" пример: "000021"
                        case "invoicenum":
                            uint uIntInvoiceNum = 0;
                            // Leading zeros are accepted, so "000021" becomes 21. A value that
                            // does not parse is skipped and leaves invoice_num unchanged.
                            if (!uint.TryParse(key.Value as string, NumberStyles.Integer, CultureInfo.InvariantCulture, out uIntInvoiceNum))
                            {
                                continue;
                            }
                            resultData.invoice_num = uIntInvoiceNum;
                            break;

                        // код авторизации	= Authcode	= "authCode" пример: "416643"
                        case "authcode":
                            resultData.auth_code = key.Value as string;
                            break;

                        // ссылочный номер e пример: "028080003144"
                        case "rrn":
                            resultData.rrn = key.Value as string;
                            break;

                        //"originalTrnName""Purchase", "CashBack", "Refund", "Void", "XReport", "ZReport", 
                        //"Deposit", "Preauthorization", "SalePreauth", "VoidPreauth", "Cash", "Balance", "Echo", "PartialVoid"     
                        #region case "originalTrnName"
                        case "originaltrnname":
                            // Known names set the numeric txn_type and continue to the next key.
                            // Any other name, including null, falls out of the inner switch and is
                            // kept in AdditionalProperties under the original key.
                            var origTransNameString = key.Value as string;
                            switch (origTransNameString?.ToLowerInvariant())
                            {
                                case "purchase":
                                    resultData.txn_type = 1;
                                    continue;
                                case "cashback":
                                    resultData.txn_type = 23;
                                    continue;
                                case "refund":
                                    resultData.txn_type = 2;
                                    continue;
                                case "void":
                                    resultData.txn_type = 3;
                                    continue;
                                case "xreport":
                                    resultData.txn_type = 5;
                                    continue;
                                case "zreport":
                                    resultData.txn_type = 6;
                                    continue;
                                case "deposit":
                                    resultData.txn_type = 16;
                                    continue;
                                case "preauthorization":
                                    resultData.txn_type = 24;
                                    continue;
                                case "salepreauth":
                                    resultData.txn_type = 25;
                                    continue;
                                case "voidpreauth":
                                    resultData.txn_type = 26;
                                    continue;
                                case "cash":
                                    resultData.txn_type = 27;
                                    continue;
                                case "balance":
                                    resultData.txn_type = 28;
                                    continue;
                                case "echo":
                                    resultData.txn_type = 29;
                                    continue;
                                case "partialvoid":
                                    resultData.txn_type = 30;
                                    continue;
                            }
                            try
                            {
                                // Indexing overwrites a repeated key instead of letting Add throw.
                                // Any error is logged, and mapping continues.
                                if (resultData.AdditionalProperties.ContainsKey(key.Key as string))
                                {
                                    resultData.AdditionalProperties[key.Key] = origTransNameString;
                                }
                                else
                                {
                                    resultData.AdditionalProperties.Add(key.Key, origTransNameString);
                                }
                            }
                            catch (Exception ex)
                            {
                                this.logger?.Fatal(ex.Message);
                            }
                            break;
                        #endregion

                        // track2 is skipped entirely and is stored nowhere, not even in
                        // AdditionalProperties.
                        case "track2":
                            continue;

                        // Имя Банка	= BankName 	= "bankName" пример: "-Cibanco, s.a."
                        case "bankname":
                            resultData.bank_name = key.Value as string;
                            break;

                        // Номер БИН банка карты	= BinName	= "binName" пример: "Visa"
                        case "binname":
                            resultData.payment_system = key.Value as string;
                            break;

                        // Общество продажи Счет	= TotalSaleCount = "totalSaleCount" пример: "100"
                        case "totalsalecount":
                            // The four totals keys use the same integer parsing. Sale counts and
                            // amounts go to the debit fields, and refund counts and amounts go to
                            // the cancelled fields. Values that do not parse are skipped.
                            uint uIntTotalSaleCount = 0;
                            if (!uint.TryParse(key.Value as string, NumberStyles.Integer, CultureInfo.InvariantCulture, out uIntTotalSaleCount))
                            {
                                continue;
                            }
                            resultData.totals_debit_num = uIntTotalSaleCount;
                            break;

                        // Требуемая сумма продажи	= TotalSaleAmount = "totalSaleAmount" пример: "50000"
                        case "totalsaleamount":
                            uint uIntTotalSaleAmount = 0;
                            if (!uint.TryParse(key.Value as string, NumberStyles.Integer, CultureInfo.InvariantCulture, out uIntTotalSaleAmount))
                            {
                                continue;
                            }
                            resultData.totals_debit_amt = uIntTotalSaleAmount;
                            break;

                        // Общее количество возвратов Счет = TotalRefundCount  = "totalRefundCount" пример: "25"
                        case "totalrefundcount":
                            uint uIntTotalRefundCount = 0;
                            if (!uint.TryParse(key.Value as string, NumberStyles.Integer, CultureInfo.InvariantCulture, out uIntTotalRefundCount))
                            {
                                continue;
                            }
                            resultData.totals_cancelled_num = uIntTotalRefundCount;
                            break;

                        // Общая сумма возвратов	= TotalRefundAmount	= "totalRefundAmount" пример: "20000"
                        case "totalrefundamount":
                            uint uIntTotalRefundAmount = 0;
                            if (!uint.TryParse(key.Value as string, NumberStyles.Integer, CultureInfo.InvariantCulture, out uIntTotalRefundAmount))
                            {
                                continue;
                            }
                            resultData.totals_cancelled_amt = uIntTotalRefundAmount;
                            break;

                        // Квитанция для печати = Receipt	= "receipt" пример: "Покупка..."
                        case "receipt":
                            resultData.receipt = key.Value as string;
                            break;

                        //"posEntryModeString""MAGSTRIPE", "CONTACTLESS", "CONTACT_EMV", "CONTACT_FALLBACK", "MANUEL"
                        case "posentrymode":
                            #region case "posEntryMode":
                            // Matched in upper case. Recognised modes set entry_mode and continue;
                            // others are stored in AdditionalProperties.
                            var posEntryModeString = key.Value as string;
                            switch (posEntryModeString?.ToUpperInvariant())
                            {
                                case "MAGSTRIPE":
                                    resultData.entry_mode = 1;
                                    continue;
                                case "CONTACTLESS":
                                    resultData.entry_mode = 3;
                                    continue;
                                case "CONTACT_EMV":
                                    resultData.entry_mode = 2;
                                    continue;
                                case "CONTACT_FALLBACK":
                                    resultData.entry_mode = 5;
                                    continue;
                                case "MANUEL":
                                    resultData.entry_mode = 6;
                                    continue;
                            }
                            try
                            {
                                if (resultData.AdditionalProperties.ContainsKey(key.Key as string))
                                {
                                    resultData.AdditionalProperties[key.Key] = posEntryModeString;
                                }
                                else
                                {
                                    resultData.AdditionalProperties.Add(key.Key, posEntryModeString);
                                }
                            }
                            catch (Exception ex)
                            {
                                this.logger?.Fatal(ex.Message);
                            }
                            break;
                        #endregion

                        // Unknown keys are kept with their raw value, which may be a nested JSON
                        // object rather than a string.
                        default:
                            try
                            {
                                if (resultData.AdditionalProperties.ContainsKey(key.Key as string))
                                {
                                    resultData.AdditionalProperties[key.Key] = key.Value;
                                }
                                else
                                {
                                    resultData.AdditionalProperties.Add(key.Key, key.Value);
                                }
                            }
                            catch (Exception ex)
                            {
                                this.logger?.Fatal(ex.Message);
                            }
                            break;
                    }
                }

                // Logs AdditionalProperties at Fatal level whenever the dictionary exists, even
                // when it is empty.
                if (resultData?.AdditionalProperties != null)
                {
                    try
                    {
                        this.logger?.Fatal("Unsupport keys > \"" + JsonConvert.SerializeObject(resultData.AdditionalProperties) + "\"");
                    }
                    catch (Exception ex)
                    {
                        this.logger?.Fatal(ex.Message);
                    }
                }

                // Model is appended first, then serial. With model "M" and serial "S" and no prior
                // terminal_info, the result is "Model M, S/N S".
                if (string.IsNullOrWhiteSpace(terminal_model) == false)
                    resultData.terminal_info = string.IsNullOrWhiteSpace(resultData.terminal_info) ? $"Model {terminal_model}"
                                                                                                        : resultData.terminal_info.Trim() + $", Model {terminal_model}";

                if (string.IsNullOrWhiteSpace(terminal_serial) == false)
                    resultData.terminal_info = string.IsNullOrWhiteSpace(resultData.terminal_info) ? $"S/N {terminal_serial}"
                                                                                                        : resultData.terminal_info.Trim() + $", S/N {terminal_serial}";
                // Set only after every key and the terminal_info step completed without an
                // exception.
                responseDto.success = true;

            }
            catch (Exception exc)
            {

                // Any exception here, such as a null amount string or an amount that does not
                // parse, discards the partly filled DTO as the result. AdditionalData converts the
                // exception into the error fields.
                this.logger?.Fatal(exc, exc.Message);

                var exceptionData = exc.AdditionalData();

                returnResult = Result.Fail(new CommonClasses.ErrorResponse() { success = false, code = exceptionData.ErrorCode, description = exceptionData.ErrorMessage, error = exceptionData.ErrorDescription });
            }
            if (returnResult == null)
                returnResult = Result.Ok(responseDto);
            // The DTO is logged on both paths, including when a failed result is returned instead.
            logger?.Information("Response > " + JsonConvert.SerializeObject(responseDto));
            return returnResult;
        }
    }
}
