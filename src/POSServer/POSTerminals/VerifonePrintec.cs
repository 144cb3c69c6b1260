/*
 * Drives a card payment terminal through a POSDriver that wraps a PosApi instance and a connection
 * target, either host[:port] or COMn. In most operations the method opens a CommandBlock over the
 * shared _driver and runs one or more Actions with a Parameters list. It then turns the returned
 * Result into a BaseResponseDTO: Result<BaseResponseDTO> is passed through, Result<ErrorResponse>
 * supplies code and description, and any other Result becomes CommandExecutionError. Exceptions
 * thrown inside the try are converted through AdditionalData. When a Purchase or Refund reply has
 * a transaction number but no RRN, the method waits and then replaces the reply with a
 * TransactionStatus lookup. When txn_type comes back as zero, it is filled in from the operation
 * kind.
 */
using CommonClasses;
using CommonClasses.Devices.Transport.ConnectProperties.POS;
using CardPay;
using POSServer.Interface;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Linq;
using static CardPay.PosApi;
using Action = CardPay.PosApi.Action;

namespace POSServer.POSTerminals
{
    class VerifonePrintec : POSInterfaceBase
    {
        /// <summary>
        /// Short log file name reported to the base class. It is separate from the printec_*.log
        /// files that the constructors set up for the driver.
        /// </summary>
        public override string LogFileName => "vppos";

        /// <summary>
        /// Connection target handed to POSDriver at construction. The driver receives the string
        /// value at that moment, so assigning this field afterwards does not change the driver's
        /// connectPath.
        /// </summary>
        string _connectPath = string.Empty;

        public string id { get; set; } = string.Empty;
        public bool connected { get; set; }

        /// <summary>
        /// Passed to every CommandBlock this class opens, together with the shared driver.
        /// </summary>
        bool _NeedReconnect = true;

        private bool breakCurrentCommand { get; set; }

        /// <summary>
        /// Language used to look up the description and additional text when a command yields
        /// CommandExecutionError.
        /// </summary>
        public string Language { get; set; } = "ua";

        /// <summary>
        /// The same PosApi instance is stored here and in _driver, so both refer to one API object.
        /// </summary>
        PosApi posApi;
        POSDriver _driver;
        string PathToLogs;

        /// <summary>
        /// This constructor leaves the connect path empty, so the driver gets an empty connection
        /// target. Without a log folder the logs folder under the application path is used.
        /// </summary>
        public VerifonePrintec(string pathToLogs = null)
        {
            // A null, empty or whitespace-only argument falls back to the logs folder under the
            // application path.
            pathToLogs = String.IsNullOrWhiteSpace(pathToLogs) ? Path.Combine(Program.applicationPath, "logs") : pathToLogs;
            posApi = new PosApi();
            // The date stamp is computed once here, so the driver's log name stays fixed at the
            // day this instance was created.
            string logName = Path.Combine(pathToLogs, $"printec_{DateTime.Now.ToString("yyyyMMdd")}.log");
            _driver = new POSDriver() { posApi = posApi, connectPath = _connectPath, logName = logName };

            // The cutoff is midnight today minus limitDaysLogs days. With limitDaysLogs = 30,
            // printec_*.log files older than the start of the day 30 days back are the ones
            // targeted for deletion.
            Logs.StartDeleteLogs(pathToLogs, "printec_*.log", DateTime.Now.Date.AddDays(-Program.POSConfig.limitDaysLogs));
        }

        /// <summary>
        /// deviceConfig must be non-null and carry TCP or RS232 properties. Any other properties
        /// type throws before a driver is created, so no usable instance results.
        /// </summary>
        public VerifonePrintec(DeviceDTO deviceConfig, string pathToLogs = null)
        {
            pathToLogs = String.IsNullOrWhiteSpace(pathToLogs) ? Path.Combine(Program.applicationPath, "logs") : pathToLogs;
            id = deviceConfig.id;
            posApi = new PosApi();
            switch (deviceConfig.properties)
            {
                case TCPConnectPropertiesPOS _tcpProperties:
                    // A port of 0 means no port suffix. Host "pos-host" with port 0 gives
                    // "pos-host", and with port 2000 gives "pos-host:2000".
                    _connectPath = _tcpProperties.Host + (_tcpProperties.Port == 0 ? "" : $":{_tcpProperties.Port}");
                    break;
                case RS232ConnectPropertiesPOS _rsProperties:
                    // The numeric port becomes a serial port name, so Port = 3 gives "COM3".
                    _connectPath = $"COM{_rsProperties.Port}";
                    break;
                default:
                    throw new Exception("Unsupport mode connection");
            }
            string logName = Path.Combine(pathToLogs, $"printec_{DateTime.Now.ToString("yyyyMMdd")}.log");
            // The driver is built only after _connectPath has been set by the switch above, so it
            // receives the configured target.
            _driver = new POSDriver() { posApi = posApi, connectPath = _connectPath, logName = logName };

            Logs.StartDeleteLogs(pathToLogs, "printec_*.log", DateTime.Now.Date.AddDays(-Program.POSConfig.limitDaysLogs));
        }

        /// <summary>
        /// Runs a zero operation in its own block and ignores that outcome. It then returns
        /// GetTerminalInfo, which opens a second block, so the Result the caller sees comes only
        /// from the version query.
        /// </summary>
        public override Result Ping()
        {
            Log.Information("Start run command \"Ping\"");
            // The using statement disposes the block before GetTerminalInfo opens a new one on the
            // same driver, so the two blocks never overlap.
            using (CommandBlock commandBlock = new CommandBlock(_driver, _NeedReconnect))
            {
                Parameters parameters = new Parameters();
                commandBlock.RunCommand(Action.ACTION_ZERO_OPERATION, parameters);
            }
            return GetTerminalInfo();
        }

        public override Result GetTerminalInfo()
        {
            Log.Information("Start run command \"GetTerminalInfo\"");
            Result result;
            using (CommandBlock commandBlock = new CommandBlock(_driver, _NeedReconnect))
            {
                // The Result of the version Action is returned unchanged on both success and
                // failure. Unlike the transaction methods, no exception handling wraps this call.
                result = commandBlock.RunCommand(Action.ACTION_VERSION);
                if (!result.Success)
                {
                    return result;
                }
            }
            return result;
        }

        public override Dictionary<int, string> GetAcquirers()
        {
            Log.Information("Start run command \"GetAcquirers\"");
            // Returns an empty dictionary without opening a CommandBlock or contacting the
            // terminal.
            return new Dictionary<int, string>();
        }

        /// <summary>
        /// Returns the host name from a host record, or "Merch. #" plus the record's merchant_id
        /// when no name is present. It returns an empty string when the command fails or the Result
        /// is not a Result&lt;BaseResponseDTO&gt;.
        /// </summary>
        string getMerchantName(int merchantId)
        {
            string merchantName = string.Empty;
            using (CommandBlock commandBlock = new CommandBlock(_driver, _NeedReconnect))
            {

                Parameters parameters = new Parameters();
                // merchantId is sent in the same POS_HOST_RECORD slot that GetMerchants fills with
                // record positions 1 to n, so here it selects a record by that number.
                parameters.values.Add(new Parameter() { action = PosApi.POS_HOST_RECORD, value = merchantId.ToString() });
                Result result = commandBlock.RunCommand(Action.ACTION_GET_HOST_RECORD, parameters);
                if (result.Success)
                {
                    if (result is Result<BaseResponseDTO> baseResponseDTO)
                    {
                        var responseDTO = baseResponseDTO.GetData().result;
                        if (responseDTO.AdditionalProperties.TryGetValue(PosApi.POS_HOST_NAME, out object host_name))
                        {
                            // The cast requires the stored value to be a string. A value of
                            // another type throws InvalidCastException, and nothing here catches
                            // it.
                            merchantName = (string)host_name;
                        }
                        else
                        {
                            merchantName = $"Merch. #{responseDTO.merchant_id}";
                        }
                    }
                }
            }
            return merchantName;
        }

        public override Merchants GetMerchants()
        {
            Log.Information("Start run command \"GetMerchants\"");
            Result result;
            var list = new List<Merchant>();
            using (CommandBlock commandBlock = new CommandBlock(_driver, _NeedReconnect))
            {
                // The first Action asks for the number of host records. If it fails, the method
                // skips the loop and returns an empty merchant array.
                result = commandBlock.RunCommand(Action.ACTION_COUNT_HOST_RECORDS);
                if (result.Success)
                {
                    int count_records = 0;
                    if (result is Result<BaseResponseDTO> baseResponseDTO)
                    {
                        var responseDTO = baseResponseDTO.GetData().result;
                        if (responseDTO.AdditionalProperties.TryGetValue(PosApi.POS_DATA, out object count_data))
                        {
                            // A null count string converts to 0, which yields no records. A
                            // non-numeric string throws FormatException, which is not caught here.
                            count_records = Convert.ToInt32((string)count_data);
                        }
                    }
                    // Records are numbered from 1. A count of 3 issues three
                    // ACTION_GET_HOST_RECORD calls with values "1", "2" and "3", all inside the
                    // same CommandBlock.
                    for (int i = 1; i <= count_records; i++)
                    {
                        Parameters parameters = new Parameters();
                        parameters.values.Add(new Parameter() { action = PosApi.POS_HOST_RECORD, value = i.ToString() });
                        Result record = commandBlock.RunCommand(Action.ACTION_GET_HOST_RECORD, parameters);
                        // A record whose call fails or has another Result type is skipped, so the
                        // returned list can be shorter than the reported count.
                        if (record.Success)
                        {
                            if (record is Result<BaseResponseDTO> baseRecord)
                            {
                                var responseDTO = baseRecord.GetData().result;
                                if (responseDTO.AdditionalProperties.TryGetValue(PosApi.POS_HOST_NAME, out object host_name))
                                {
                                    list.Add(new Merchant() { id = responseDTO.merchant_id, name = (string)host_name });
                                }
                                else
                                {
                                    // Without a host name, the entry is labelled from its
                                    // merchant_id. A merchant_id of 2 gives the name "Merch. #2".
                                    list.Add(new Merchant() { id = responseDTO.merchant_id, name = $"Merch. #{responseDTO.merchant_id}" });
                                }
                            }

                        }
                    }
                }

            }
            return new Merchants() { merchants = list.ToArray() };
        }

        /// <summary>
        /// Looks up a transaction by number using ACTION_TRANS_CODE with POS_TRANS_ID. Purchase and
        /// Refund call it as a follow-up, after their own CommandBlock has been disposed, so it
        /// opens a fresh one.
        /// </summary>
        public override BaseResponseDTO TransactionStatus(uint idTransaction, TransactionType transactionType = TransactionType.Purchase)
        {
            Log.Information($"Start run command \"TransactionStatus({idTransaction}, {transactionType})\"");

            BaseResponseDTO response = new BaseResponseDTO();

            using (CommandBlock commandBlock = new CommandBlock(_driver, _NeedReconnect))
            {
                Parameters parameters = new Parameters();
                parameters.values.Add(new Parameter() { action = PosApi.POS_TRANS_ID, value = idTransaction.ToString() });
                // Only RunCommand and the conversion switch are inside the try. An exception from
                // building or disposing the CommandBlock is not converted and reaches the caller.
                try
                {
                    Result result = commandBlock.RunCommand(Action.ACTION_TRANS_CODE, parameters);
                    switch (result)
                    {
                        case Result<BaseResponseDTO> baseResponseDTO:
                            response = baseResponseDTO.GetData();
                            break;
                        case Result<ErrorResponse> errorResponseResult:
                            // The response here is the freshly created DTO, so only success, code
                            // and error are set, and result keeps whatever the DTO's default is.
                            response.success = false;
                            response.code = errorResponseResult.GetData().code;
                            response.error = errorResponseResult.GetData().description;
                            break;
                        default:
                            response.success = false;
                            response.code = TerminalStatusesExtensions.Code(TerminalStatuses.CommandExecutionError);
                            response.error = TerminalStatusesExtensions.Description(TerminalStatuses.CommandExecutionError, Language);
                            response.msg = TerminalStatusesExtensions.DescriptionAdditional(TerminalStatuses.CommandExecutionError, Language);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // The exception is turned into code, error and msg values, so callers receive
                    // a failed response instead of an exception.
                    ExceptionAdditionalData exceptionAdditionalData = ex.AdditionalData();
                    response.success = false;
                    response.code = exceptionAdditionalData.ErrorCode;
                    response.error = exceptionAdditionalData.ErrorMessage;
                    response.msg = exceptionAdditionalData.ErrorDescription;
                }
            }

            // A zero txn_type is replaced with the numeric value of the transactionType argument,
            // cast to byte. The check is skipped when there is no result, which is common on error
            // paths.
            if (response.result != null && response.result.txn_type == 0)
            {
                response.result.txn_type = (byte)transactionType;
            }

            return response;
        }

        /// <summary>
        /// Sends the amount, the merchant_id given by the caller and a fixed currency code. The
        /// reply may be replaced by a TransactionStatus lookup, described below.
        /// </summary>
        public override BaseResponseDTO Purchase(PerformPurchaseDTO value)
        {
            Log.Information("Start run command \"Purchase\"");
            BaseResponseDTO response = new BaseResponseDTO();
            using (CommandBlock commandBlock = new CommandBlock(_driver, _NeedReconnect))
            {
                Parameters parameters = new Parameters();
                // The amount is sent as its ToString() text, with no explicit formatting.
                parameters.values.Add(new Parameter() { action = PosApi.POS_AMOUNT, value = value.amount.ToString() });
                // The currency is always the fixed string "980"; nothing in PerformPurchaseDTO
                // affects it.
                parameters.values.Add(new Parameter() { action = PosApi.POS_CURRENCY, value = "980" });
                parameters.values.Add(new Parameter() { action = PosApi.POS_MERCHANT_ID, value = value.merchant_id });

                try
                {
                    Result result = commandBlock.RunCommand(Action.ACTION_SALE, parameters);
                    switch (result)
                    {
                        case Result<BaseResponseDTO> baseResponseDTO:
                            response = baseResponseDTO.GetData();
                            break;
                        case Result<ErrorResponse> errorResponseResult:
                            response.success = false;
                            response.code = errorResponseResult.GetData().code;
                            response.error = errorResponseResult.GetData().description;

                            // On a timeout the error code is kept, but any partial transaction
                            // data in the error payload is copied into response.result. This lets
                            // the RRN check below still find a transaction number and query its
                            // final state.
                            if (response.code == TerminalStatusesExtensions.Code(TerminalStatuses.TimedOut))
                            {
                                var erResponse = errorResponseResult.GetData();
                                // The error payload's result is used only when it is a
                                // BaseResponseDTO. Its inner result is taken, not the DTO itself.
                                if (erResponse?.result is BaseResponseDTO baseResponse)
                                {
                                    response.result = baseResponse.result;
                                }
                            }
                            break;
                        default:
                            response.success = false;
                            response.code = TerminalStatusesExtensions.Code(TerminalStatuses.CommandExecutionError);
                            response.error = TerminalStatusesExtensions.Description(TerminalStatuses.CommandExecutionError, Language);
                            response.msg = TerminalStatusesExtensions.DescriptionAdditional(TerminalStatuses.CommandExecutionError, Language);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    ExceptionAdditionalData exceptionAdditionalData = ex.AdditionalData();
                    response.success = false;
                    response.code = exceptionAdditionalData.ErrorCode;
                    response.error = exceptionAdditionalData.ErrorMessage;
                    response.msg = exceptionAdditionalData.ErrorDescription;
                }
            }
            // This block runs after the purchase block is disposed, so the follow-up query does
            // not share a block with the sale.
            if (response.result != null)
            {
                // A reply with a transaction number but no RRN is treated as incomplete. For
                // txn_num 57 and an empty rrn, the method waits one second and then queries
                // POS_TRANS_ID "57".
                if (string.IsNullOrWhiteSpace(response.result.rrn) && response.result.txn_num > 0)
                {
                    Thread.Sleep(1000);
                    // The entire response is replaced, including success and code, so a timeout
                    // error from the sale is overwritten by the status lookup's outcome.
                    response = TransactionStatus(response.result.txn_num, TransactionType.Purchase);
                }
                // This runs after the optional follow-up. If TransactionStatus has already filled
                // txn_type with a non-zero value, that value stays. Otherwise a zero txn_type
                // becomes 1.
                if (response.result != null && response.result.txn_type == 0)
                {
                    response.result.txn_type = 1;
                }
            }


            return response;
        }

        /// <summary>
        /// Mirrors Purchase with ACTION_REFUND. It also sends the caller's rrn as POS_TRANS_CODE,
        /// and the follow-up lookup and zero txn_type default use the Refund kind and 2.
        /// </summary>
        public override BaseResponseDTO Refund(PerformVoidDTO value)
        {
            Log.Information("Start run command \"Refund\"");
            BaseResponseDTO response = new BaseResponseDTO();
            using (CommandBlock commandBlock = new CommandBlock(_driver, _NeedReconnect))
            {
                Parameters parameters = new Parameters();
                Action action = Action.ACTION_REFUND;

                parameters.values.Add(new Parameter() { action = PosApi.POS_AMOUNT, value = value.amount.ToString() });
                // The same fixed currency code is sent as in Purchase, whatever the input.
                parameters.values.Add(new Parameter() { action = PosApi.POS_CURRENCY, value = "980" });
                // value.rrn is sent as given. A null or empty rrn is not checked here, so the
                // terminal decides how to handle it.
                parameters.values.Add(new Parameter() { action = PosApi.POS_TRANS_CODE, value = value.rrn });
                parameters.values.Add(new Parameter() { action = PosApi.POS_MERCHANT_ID, value = value.merchant_id });

                try
                {
                    Result result = commandBlock.RunCommand(action, parameters);
                    switch (result)
                    {
                        case Result<BaseResponseDTO> baseResponseDTO:
                            response = baseResponseDTO.GetData();
                            break;
                        case Result<ErrorResponse> errorResponseResult:
                            response.success = false;
                            response.code = errorResponseResult.GetData().code;
                            response.error = errorResponseResult.GetData().description;

                            // As in Purchase, a timeout keeps the partial result so the RRN check
                            // below can look up the refund by transaction number.
                            if (response.code == TerminalStatusesExtensions.Code(TerminalStatuses.TimedOut))
                            {
                                var erResponse = errorResponseResult.GetData();
                                if (erResponse?.result is BaseResponseDTO baseResponse)
                                {
                                    response.result = baseResponse.result;
                                }
                            }
                            break;
                        default:
                            response.success = false;
                            response.code = TerminalStatusesExtensions.Code(TerminalStatuses.CommandExecutionError);
                            response.error = TerminalStatusesExtensions.Description(TerminalStatuses.CommandExecutionError, Language);
                            response.msg = TerminalStatusesExtensions.DescriptionAdditional(TerminalStatuses.CommandExecutionError, Language);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    ExceptionAdditionalData exceptionAdditionalData = ex.AdditionalData();
                    response.success = false;
                    response.code = exceptionAdditionalData.ErrorCode;
                    response.error = exceptionAdditionalData.ErrorMessage;
                    response.msg = exceptionAdditionalData.ErrorDescription;
                }
            }
            if (response.result != null)
            {
                // A refund with a transaction number but no RRN is re-read after one second. The
                // status response then replaces the refund response entirely.
                if (string.IsNullOrWhiteSpace(response.result.rrn) && response.result.txn_num > 0)
                {
                    Thread.Sleep(1000);
                    response = TransactionStatus(response.result.txn_num, TransactionType.Refund);
                }
                if (response.result != null && response.result.txn_type == 0)
                {
                    // A zero txn_type after the optional follow-up is set to 2.
                    response.result.txn_type = 2;
                }
            }

            return response;
        }

        public override BaseResponseDTO Void(PerformVoidDTO value)
        {
            Log.Information("Start run command \"Void\"");
            BaseResponseDTO response = new BaseResponseDTO();
            response.result = new ResponseDTO();
            using (CommandBlock commandBlock = new CommandBlock(_driver, _NeedReconnect))
            {
            }

            //заплатка для автоопределения типа транзакции
            if (response.result != null && response.result.txn_type == 0)
            {
                response.result.txn_type = 3;
            }

            return response;
        }

        public override BaseResponseDTO GetBatchTotals(string merchant_id = "")
        {
            Log.Information($"Start run command \"GetBatchTotals({merchant_id})\"");

            BaseResponseDTO response = null;
            using (CommandBlock commandBlock = new CommandBlock(_driver, _NeedReconnect))
            {
            }
            return response;
        }

        /// <summary>
        /// Runs ACTION_REPORT. With an empty merchant_id no parameters are sent. With any non-empty
        /// merchant_id the report type parameter is added, and the merchant_id value itself is not
        /// passed on.
        /// </summary>
        public override BaseResponseDTO PrintBatchTotals(string merchant_id = "")
        {
            Log.Information($"Start run command \"PrintBatchTotals({merchant_id})\"");
            
            BaseResponseDTO response = new BaseResponseDTO();
            using (CommandBlock commandBlock = new CommandBlock(_driver, _NeedReconnect))
            {
                Parameters parameters = new Parameters();

                if (!string.IsNullOrEmpty(merchant_id))
                {
                    // The value of merchant_id only decides whether this parameter is added. "ABC"
                    // and "1" produce the same request.
                    parameters.values.Add(new Parameter() { action = PosApi.POS_REPORT, value = "3" });    //тип отчета
                }

                try
                {
                    Result result = commandBlock.RunCommand(Action.ACTION_REPORT, parameters);
                    switch (result)
                    {
                        case Result<BaseResponseDTO> baseResponseDTO:
                            response = baseResponseDTO.GetData();
                            break;
                        // Unlike Purchase and Refund, there is no timeout handling, so no partial
                        // result is kept.
                        case Result<ErrorResponse> errorResponseResult:
                            response.success = false;
                            response.code = errorResponseResult.GetData().code;
                            response.error = errorResponseResult.GetData().description;
                            break;
                        default:
                            response.success = false;
                            response.code = TerminalStatusesExtensions.Code(TerminalStatuses.CommandExecutionError);
                            response.error = TerminalStatusesExtensions.Description(TerminalStatuses.CommandExecutionError, Language);
                            response.msg = TerminalStatusesExtensions.DescriptionAdditional(TerminalStatuses.CommandExecutionError, Language);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    ExceptionAdditionalData exceptionAdditionalData = ex.AdditionalData();
                    response.success = false;
                    response.code = exceptionAdditionalData.ErrorCode;
                    response.error = exceptionAdditionalData.ErrorMessage;
                    response.msg = exceptionAdditionalData.ErrorDescription;
                }
            }
            return response;
        }

        public override BaseResponseDTO PrintBatchJournal(string merchant_id = "")
        {
            Log.Information($"Start run command \"PrintBatchJournal({merchant_id})\"");

            BaseResponseDTO response = null;
            using (CommandBlock commandBlock = new CommandBlock(_driver, _NeedReconnect))
            {
            }
            return response;
        }

        //метод для проведения сеттла
        public override BaseResponseDTO Settlement(string merchant_id = "")
        {
            Log.Information($"Start run command \"Settlement({merchant_id})\"");

            BaseResponseDTO response = new BaseResponseDTO();
            using (CommandBlock commandBlock = new CommandBlock(_driver, _NeedReconnect))
            {
                // Runs ACTION_CALC. With an empty merchant_id the terminal gets no merchant
                // parameter. Otherwise the caller's merchant_id is sent unchanged.
                Parameters parameters = new Parameters();

                if (!string.IsNullOrEmpty(merchant_id))
                {
                   parameters.values.Add(new Parameter() { action = PosApi.POS_MERCHANT_ID, value = merchant_id });
                }
                try
                {
                    Result result = commandBlock.RunCommand(Action.ACTION_CALC, parameters);
                    switch (result)
                    {
                        case Result<BaseResponseDTO> baseResponseDTO:
                            response = baseResponseDTO.GetData();
                            break;
                        // An ErrorResponse supplies only code and description, so msg stays unset.
                        // The default and catch branches do set msg.
                        case Result<ErrorResponse> errorResponseResult:
                            response.success = false;
                            response.code = errorResponseResult.GetData().code;
                            response.error = errorResponseResult.GetData().description;
                            break;
                        default:
                            response.success = false;
                            response.code = TerminalStatusesExtensions.Code(TerminalStatuses.CommandExecutionError);
                            response.error = TerminalStatusesExtensions.Description(TerminalStatuses.CommandExecutionError, Language);
                            response.msg = TerminalStatusesExtensions.DescriptionAdditional(TerminalStatuses.CommandExecutionError, Language);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    ExceptionAdditionalData exceptionAdditionalData = ex.AdditionalData();
                    response.success = false;
                    response.code = exceptionAdditionalData.ErrorCode;
                    response.error = exceptionAdditionalData.ErrorMessage;
                    response.msg = exceptionAdditionalData.ErrorDescription;
                }
            }
            return response;
        }

        //метод для печати копии последнего сеттла
        public override BaseResponseDTO PrintLastSettleCopy(string merchant_id = "")
        {
            Log.Information($"Start run command \"PrintLastSettleCopy({merchant_id})\"");

            BaseResponseDTO response = null;
            using (CommandBlock commandBlock = new CommandBlock(_driver, _NeedReconnect))
            {
            }
            return response;
        }

        /// <summary>
        /// Returns a failed Result with a fixed message without opening a CommandBlock, so this
        /// call does not reach the terminal or stop a command that is running.
        /// </summary>
        public override Result BreakCurrentCommand()
        {
            Log.Information("Start run command \"BreakCurrentCommand\"");
            return Result.Fail("This is command not support");
        }

    }
}
