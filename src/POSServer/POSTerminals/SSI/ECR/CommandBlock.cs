/*
 * Drives one payment terminal through a COM driver object held by a POSDriver. Connect opens a TCP
 * or serial link, chosen by the type of the connection settings, and pings the terminal.
 * PerformOperationAndWait runs a driver call on a task and blocks until OnTrxComplete signals or
 * the timeout passes, and GetResponse reads the driver's transaction properties into a
 * BaseResponseDTO. The steps share state: responseCode is written and waitConfirm is cleared by
 * OnTrxComplete, both are read by Response and GetResponse, waitForTrxComplete links the callback
 * to the waiting task, and baseResponse is rebuilt by PerformOperationAndWait and GetResponse.
 * Dispose closes the link through Disconnect.
 */
using AXECR98Lib;
using Newtonsoft.Json;
using POSServer.Interface;
using Serilog;
using System;
using System.Threading.Tasks;
using System.Threading;
using CommonClasses;
using CommonClasses.Devices.Transport.ConnectProperties.POS;

namespace POSServer.POSTerminals.SSI.ECR
{
    partial class CommandBlock : IDisposable
    {
        /// <summary>
        /// Holds the COM object and the connection settings; every terminal call in this class goes
        /// through its posApi field.
        /// </summary>
        private readonly POSDriver _posDriver;
        /// <summary>
        /// Set only on the serial path, from the configured port number, and passed to PosOpen.
        /// </summary>
        private int _numComPort;
        /// <summary>
        /// When false, Connect reuses a link that is already open; when true, Connect closes an
        /// open link and reopens it.
        /// </summary>
        private readonly bool _needReconnect;

        /// <summary>
        /// Set only after a successful ping and cleared by every Disconnect, so it tells whether a
        /// PosClose is owed.
        /// </summary>
        private bool _IsConnected = false;
        /// <summary>
        /// Recreated by every PerformOperationAndWait and cancelled only when that call times out.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;

        /// <summary>
        /// Yields null when no driver is set, rather than throwing.
        /// </summary>
        public IAxECRClass98 POSTerminal { get { return _posDriver?.posApi; } }
        /// <summary>
        /// Raw terminal response code from the last OnTrxComplete; 0 is the only value that
        /// Response and GetResponse treat as success.
        /// </summary>
        public uint responseCode;
        /// <summary>
        /// While true, Response and GetResponse poll every 500 ms; OnTrxComplete clears it.
        /// </summary>
        public bool waitConfirm = false;
        /// <summary>
        /// Manual reset, so once set it stays signalled until the next PerformOperationAndWait
        /// resets it.
        /// </summary>
        private readonly ManualResetEvent waitForTrxComplete = new ManualResetEvent(false);
        /// <summary>
        /// Result of the last operation: a failed placeholder from PerformOperationAndWait,
        /// possibly holding an exception's error data, later replaced by GetResponse.
        /// </summary>
        public BaseResponseDTO baseResponse;
        /// <summary>
        /// Language key passed to the status description helpers when building error texts.
        /// </summary>
        private string lang;

        /// <summary>
        /// Disposing only closes the terminal link through Disconnect; the POSDriver and its COM
        /// object are not released here.
        /// </summary>
        public void Dispose() => Disconnect();

        private Result Connect()
        {
            Result result;
            try
            {
                // With a live link and no reconnect required, returns at once without a ping.
                if (_IsConnected && !_needReconnect)
                {
                    result = Result.Ok();
                    return result;
                }
                else if (_IsConnected)
                {
                    // With reconnect required, the open link is closed first so that the open
                    // below starts fresh.
                    Disconnect();
                }

                // Settings of any other type open nothing here. With a null driver the next access
                // to posApi throws, and the catch turns that into NoConnectionWithHost.
                switch (_posDriver?.connectProperty)
                {
                    case TCPConnectPropertiesPOS config:
                        // The TCP path sets the driver's transport type, host and port properties,
                        // then opens the socket with the same host and port.
                        _posDriver.posApi.TransportType = 2;
                        _posDriver.posApi.PosIP = config.Host;
                        _posDriver.posApi.PosPort = (ushort)config.Port;
                        _posDriver.posApi.CommOpenTCP(config.Host, (short)config.Port);
                        break;
                    case RS232ConnectPropertiesPOS config:
                        // On the serial path the configured port number serves both as the PosPort
                        // property and as the number given to PosOpen.
                        _numComPort = (int)config.Port;
                        _posDriver.posApi.TransportType = 0;
                        _posDriver.posApi.PosPort = (ushort)config.Port;
                        _posDriver.posApi.PosOpen(_numComPort);
                        break;
                }

                // The ping's answer is not taken from this call; it is read from Get_MsgCode after
                // the pause below.
                _posDriver.posApi.PosPing();
                Thread.Sleep(4000); // тут 4 секунды задержка
                string status = _posDriver.posApi.Get_MsgCode();
                // The message code is text. Anything that does not parse as an unsigned number
                // maps to Error and fails the connection; "0" maps to Success, and "05" maps to
                // AuthorisationDeclined.
                var pingStatus = ECR98TerminalStatus.GetTerminalStatus(status);

                if (pingStatus == TerminalStatuses.Success)
                {
                    _IsConnected = true;
                    result = Result.Ok();
                }
                else
                {
                    // The link was opened above, so it is closed again before the failure is
                    // returned.
                    _posDriver.posApi.PosClose();
                    // The failure carries the mapped status code, the status text followed by "=>"
                    // and the raw message code, and the additional text.
                    result = Result.Fail(new ErrorResponse()
                    {
                        success = false,
                        code = pingStatus.Code(),
                        description = $"{pingStatus.Description(lang)} => {status}",
                        error = pingStatus.DescriptionAdditional(lang)
                    });
                }
            }
            catch (Exception ex)
            {
                // Any exception while opening or pinging is logged and reported as
                // NoConnectionWithHost with its message appended, whatever its cause. _IsConnected
                // is false on this path, because no assignment sets it before a throw can occur.
                Log.Fatal(ex.Message ?? "");
                result = Result.Fail(new ErrorResponse()
                {
                    success = false,
                    code = TerminalStatuses.NoConnectionWithHost.Code(),
                    description = $"{TerminalStatuses.NoConnectionWithHost.Description(lang)} => {ex.Message}",
                    error = TerminalStatuses.NoConnectionWithHost.DescriptionAdditional(lang)
                });
            }
            return result;
        }

        /// <summary>
        /// Closes only a link that Connect marked open. A failing close is logged, and the flag is
        /// cleared in every case so that the next Connect opens the link again.
        /// </summary>
        private void Disconnect()
        {
            try
            {
                if (_IsConnected)
                    _posDriver?.posApi.PosClose();
            }
            catch (Exception ex)
            {
                Log.Fatal(ex.Message ?? "");
            }
            finally
            {
                _IsConnected = false;
            }
        }

        public Result ExecuteCommand()
        {
            return Result.Ok();
        }

        /// <summary>
        /// Blocks the calling thread, polling every 500 ms for as long as waitConfirm stays true,
        /// then reports success only for response code 0. It has no timeout of its own.
        /// </summary>
        public bool Response()
        {
            while (waitConfirm)
                Thread.Sleep(500);
            return responseCode == 0;
        }

        /// <summary>
        /// Reads the first two of six digits, restoring the leading zeros an integer drops: 0
        /// becomes "000000", giving 00 for Purchase; 200000 gives 20 for Refund; 20000 is
        /// "020000", 02. Anything else stays undefined.
        /// </summary>
        byte GetTransactionType(int processingCode)
        {
            TransactionType txn_type = TransactionType.undefined;
            // A value longer than six digits is not cut, so its first two digits are read: 1234567
            // gives 12 and stays undefined. The cast below returns the enum's numeric value.
            if (int.TryParse(processingCode.ToString().PadLeft(6, '0').Substring(0, 2), out int result))
                switch (result)
                {
                    default:
                        break;
                    case 0:
                        txn_type = TransactionType.Purchase;
                        break;
                    case 20:
                        txn_type = TransactionType.Refund;
                        break;
                }
            return (byte)txn_type;
        }

        /// <summary>
        /// Waits in the same way as Response, then maps responseCode to a status and builds the
        /// response from the driver's properties for the last transaction. FinTrx adds amounts,
        /// card details and transaction details. MultiCurrency replaces the single-currency amount
        /// fields with the first multi-currency report entry. Without FinTrx, both amounts are
        /// zero.
        /// </summary>
        public BaseResponseDTO GetResponse(bool FinTrx=false, bool PPD_trx=false, bool MultiCurrency=false)
        {
            while (waitConfirm)
                Thread.Sleep(500);

            TerminalStatuses status = ECR98TerminalStatus.GetTerminalStatus(responseCode);
            // Success holds only when the code maps to Success, which happens for code 0 alone.
            baseResponse = new BaseResponseDTO() { success = status == TerminalStatuses.Success };

            ResponseDTO responseDTO = new ResponseDTO();
            if (baseResponse.success)
            {
                if (FinTrx)
                {
                    if (MultiCurrency)
                    {
                        MultiCurrency = false;
                        // All six report indexes are requested in turn, but only index 1 feeds the
                        // response, supplying its currency code and amount.
                        for (byte index = 1; index <= 6; index++)
                        {
                            _posDriver.posApi.PosGetMultiCurrencyReportByIndex(index);
                            switch (index)
                            {
                                default:
                                    break;
                                case 1:
                                    responseDTO.currency_code = $"{_posDriver.posApi.CurrencyCode}";
                                    // Amounts are turned into minor units: 12.34 times 100 gives
                                    // 1234. Convert rounds a fractional product to the nearest
                                    // integer and throws OverflowException for a value that rounds
                                    // below zero.
                                    responseDTO.amount = Convert.ToUInt32(_posDriver.posApi.LastTrxAmount * 100);
                                    break;
                            }
                        }
                    }
                    else
                    {
                        responseDTO.amount = Convert.ToUInt32(_posDriver.posApi.LastTrxAmount * 100);
                        responseDTO.add_amount = Convert.ToUInt32(_posDriver.posApi.LastTrxAddAmount * 100);
                        // The transaction type comes from the first two digits of the processing
                        // code, as worked out in GetTransactionType.
                        responseDTO.txn_type = GetTransactionType(_posDriver.posApi.ProcessingCode);
                        // The total amount and the transaction count go into AdditionalProperties
                        // unconverted, unlike amount and add_amount.
                        responseDTO.AdditionalProperties.Add("LastTrxTotalAmount", _posDriver.posApi.LastTrxTotalAmount);
                        responseDTO.totals_debit_num = _posDriver.posApi.SalesCount;
                        responseDTO.totals_cancelled_num = _posDriver.posApi.RefundsCount;
                        responseDTO.AdditionalProperties.Add("TotalTrxCount", _posDriver.posApi.TotalTrxCount);
                    }
                }
                else
                {
                    responseDTO.amount = 0;
                    responseDTO.add_amount = 0;
                }

                if (PPD_trx)
                {
                    PPD_trx = false;
                }

                if (FinTrx)
                {
                    FinTrx = false;
                    // Driver strings have their trailing NUL characters removed, then their
                    // surrounding whitespace, before they are stored.
                    responseDTO.rrn = _posDriver.posApi.TrxRRN().TrimEnd('\0').Trim();
                    responseDTO.pan = _posDriver.posApi.TrxPAN().TrimEnd('\0').Trim();
                    // Expiry is written year first, then month, each padded to at least two
                    // digits, and only when both are nonzero: year 27 and month 3 give "2703".
                    if (_posDriver.posApi.CardExpireYear != 0 && _posDriver.posApi.CardExpireMonth != 0)
                        responseDTO.exp_date = $"{_posDriver.posApi.CardExpireYear.ToString("D2")}{_posDriver.posApi.CardExpireMonth.ToString("D2")}";
                    responseDTO.AdditionalProperties.Add("EcrNum", _posDriver.posApi.EcrNum);
                    responseDTO.AdditionalProperties.Add("EcrReceiptNum", _posDriver.posApi.EcrReceiptNum);
                    responseDTO.invoice_num = (uint)_posDriver.posApi.InvoceNumber;
                    responseDTO.AdditionalProperties.Add("ApprovalCode", _posDriver.posApi.ApprovalCode.TrimEnd('\0').Trim());
                    string transactionDateTime = _posDriver.posApi.TransactionDateTime.TrimEnd('\0').Trim();
                    if (!string.IsNullOrWhiteSpace(transactionDateTime))
                        responseDTO.AdditionalProperties.Add("TransactionDateTime", transactionDateTime);
                    var year = _posDriver.posApi.TransactionDateYear;
                    var month = _posDriver.posApi.TransactionDateMonth;
                    var day = _posDriver.posApi.TransactionDateDay;
                    var hour = _posDriver.posApi.TransactionTimeHours;
                    var minute = _posDriver.posApi.TransactionTimeMinutes;
                    var second = _posDriver.posApi.TransactionTimeSeconds;
                    // A date is built only when month and day are nonzero. A year below 1000 is
                    // taken as years after 2000, so 24 becomes 2024. An out-of-range part makes
                    // the DateTime constructor throw, and nothing in this method catches it.
                    if (month != 0 && day != 0)
                    {
                        if(year < 1000)
                            year += 2000;
                        DateTime transactionDateTime2 = new DateTime(year, month, day, hour, minute, second);
                        // For example, 5 March 2024 at 14:07:09 becomes "05.03.2024 14:07:09".
                        responseDTO.date_time = transactionDateTime2.ToString("dd.MM.yyyy HH:mm:ss");
                    }
                    responseDTO.issuer_name = _posDriver.posApi.IssuerName.TrimEnd('\0').Trim();
                    responseDTO.merchant_id = _posDriver.posApi.MerchantId.TrimEnd('\0').Trim();
                    responseDTO.AdditionalProperties.Add("ProcessingCode", _posDriver.posApi.ProcessingCode);
                    // The terminal's entry-mode code is translated into the response's own
                    // numbering; codes not listed pass through unchanged.
                    var entry_mode = (ushort)_posDriver.posApi.PosEntryMode;
                    switch (entry_mode) {
                        case 16:
                            responseDTO.entry_mode = 6;         // Manual Entry
                            break;
                        case 21:
                            responseDTO.entry_mode = 7;         // Failsafe (Magstripe)
                            break;
                        case 26:
                            responseDTO.entry_mode = 1;         // магнитная полоса
                            break;
                        case 51:
                            responseDTO.entry_mode = 8;         // EMV Chip Contactless Card Entry
                            break;
                        case 56:
                            responseDTO.entry_mode = 9;         // EMV Chip Card Entry
                            break;
                        case 76:
                            responseDTO.entry_mode = 5;         // Failsafe EMV (Use chip reader - Key entry)
                            break;
                        case 81:
                            responseDTO.entry_mode = 10;        // EMV Chip Contactless Fall-back to Mag Stripe
                            break;
                        case 86:
                            responseDTO.entry_mode = 11;        // EMV Chip Fall-back to Mag Stripe
                            break;
                        default:
                            responseDTO.entry_mode = entry_mode;// неопределенный способ ввода
                            break;
                    }
                    responseDTO.AdditionalProperties.Add("PosConditionCode", _posDriver.posApi.PosConditionCode);
                    responseDTO.AdditionalProperties.Add("CaptureReference", _posDriver.posApi.CaptureReference);
                    responseDTO.card_holder = _posDriver.posApi.CardName.TrimEnd('\0').Trim();
                    responseDTO.terminal_id = _posDriver.posApi.TerminalID.TrimEnd('\0').Trim();
                    responseDTO.AdditionalProperties.Add("LineSignature", _posDriver.posApi.LineSignature);
                    responseDTO.AdditionalProperties.Add("RNK", _posDriver.posApi.RNK.TrimEnd('\0').Trim());
                    responseDTO.AdditionalProperties.Add("ProductCode", _posDriver.posApi.ProductCode.TrimEnd('\0').Trim());
                }
                // Batch id, receipt and bank name are filled for every successful response,
                // financial or not.
                responseDTO.AdditionalProperties.Add("BatchId", _posDriver.posApi.BatchId);
                responseDTO.receipt = _posDriver.posApi.Receipt.TrimEnd('\0').Trim();
                responseDTO.bank_name = _posDriver.posApi.get_NameBank().TrimEnd('\0').Trim();
                baseResponse.result = responseDTO;
            }
            else
            {
                // On failure the receipt is still returned, and the status code and its texts go
                // into code, error and msg.
                responseDTO.receipt = _posDriver.posApi.Receipt.TrimEnd('\0').Trim();
                baseResponse.result = responseDTO;
                baseResponse.code = status.Code();
                baseResponse.error = status.Description(lang);
                baseResponse.msg = status.DescriptionAdditional(lang);
            }
            return baseResponse;
        }

        public void PerformOperationAndWait(Action<object> operation, int timeoutMs)
        {
            // The response starts as a failure, so a timeout or an exception in the operation
            // leaves success false.
            baseResponse = new BaseResponseDTO { success = false };
            // The event is cleared before the operation starts so that a signal left from an
            // earlier transaction cannot end this wait early.
            waitForTrxComplete.Reset();
            cancellationTokenSource = new CancellationTokenSource();
            CancellationToken token = cancellationTokenSource.Token;
            // The operation runs on its own task and receives the driver object as its argument;
            // the task then waits on the event for up to timeoutMs.
            var operationTask = Task.Factory.StartNew(() =>
            {
                try
                {
                    // Выполнение переданного делегата
                    operation(_posDriver.posApi);

                    // Ожидание события TransactionCompleted в течение timeoutMs
                    waitForTrxComplete.WaitOne(timeoutMs);
                }
                catch (Exception operationEx)
                {
                    // An exception from the operation is logged and its error data copied into
                    // baseResponse. The task then ends normally, so the caller returns without an
                    // exception.
                    Log.Fatal($"Exception > {operationEx.Message}");
                    var error = operationEx.AdditionalData();
                    baseResponse.code = error.ErrorCode;
                    baseResponse.error = error.ErrorMessage;
                    baseResponse.msg = error.ErrorDescription;
                    return;
                }
            }, token);
            // The outer wait also counts timeoutMs from the start, so the operation and the wait
            // for OnTrxComplete must both fit into one timeoutMs: with 60000 ms and a 5 s
            // operation, the completion signal has about 55 s left.
            if (!operationTask.Wait(timeoutMs))
            {
                // The token reaches only StartNew, which checks it before the task starts, so
                // cancelling does not interrupt a running operation. Setting the event releases
                // the task's inner wait before the TimeoutException is thrown.
                cancellationTokenSource.Cancel();
                waitForTrxComplete.Set();
                throw new TimeoutException("Timeout waiting for transaction completion.");
            }
        }

        /// <summary>
        /// Handles the completion callback. It stores the code, then calls PosConfirm when the
        /// driver enables confirmation and the code is not 20. A failing confirm is logged and does
        /// not prevent the waiters from being released.
        /// </summary>
        private void OnTrxComplete(uint auth_resp_code)
        {
            responseCode = auth_resp_code;
            Log.Information($"ECR98 OnTrxComplete > {auth_resp_code}");
            if (auth_resp_code != 20)
            {
                try
                {
                    if (_posDriver.isConfirmEnabled)
                    {
                        _ = _posDriver.posApi.PosConfirm();
                    }
                }
                catch (Exception ex)
                {
                    Log.Fatal($"Exception > {ex.Message}");
                }
            }
            // Cleared last, after any confirm, which releases the polling loops in Response and
            // GetResponse and the wait in PerformOperationAndWait.
            waitConfirm = false;
            waitForTrxComplete.Set();

            // A nonzero code is logged as an error only after the waiters have been released.
            if (auth_resp_code != 0)
            {
                Log.Error($"Error > {auth_resp_code.ToString()}");
                return;
            }
        }

        /// <summary>
        /// Status messages are only logged; they change no state.
        /// </summary>
        private void OnMsgReceived(string status_message)
        {
            Log.Information($"ECR98 status message > {status_message}");
        }
    }
}
