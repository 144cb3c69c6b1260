/*
 * Carries out one terminal command per instance over the native Asapecr calls. RunCommand first
 * saves the TransactionConfig to the operation file, which also yields the request text. Connect
 * then writes the setup file and calls TRPOSX_Init, and TRPOSX_Proc sends the request and fills
 * two unmanaged length cells. getResponse uses those lengths to fetch the reply with TRPOSX_GetRsp
 * and parse it. A failed PUR or REF whose parsed response code is 27001 triggers up to five JRN
 * queries on the same session; Dispose then closes the session, waits the timeout and frees the
 * length cells, so an instance is not usable after disposal.
 */
using System;
using System.Text;
using Serilog;
using System.Runtime.InteropServices;
using CommonClasses.Devices.Transport.ConnectProperties.POS;
using CommonClasses;
using POSServer.Interface;
using System.Net.Http;


namespace POSServer.POSTerminals.AsaPECr
    {
    /// <summary>
    /// Managed class for command blocks.
    /// </summary>
    sealed class CommandBlock : IDisposable
        {
        private CommonClasses.DeviceDTO _deviceConfig;
        private string deviceId = null;
        /// <summary>
        /// Milliseconds waited after a successful TRPOSX_Init and again in Dispose; 5000 unless it
        /// is set.
        /// </summary>
        public int TimeOut
            {
            get
                {
                return _timeout;
                }
            set
                {
                _timeout = value;
                }
            }
        private int _timeout = 5000;
        private string _pathToConfig = null;
        private string pathCertifications = null;
        private string fileConfig = null;
        private string fileOperation = null;
        /// <summary>
        /// Language passed to the TerminalStatuses descriptions in the no-connection failures.
        /// </summary>
        private string lang = "ua";
        private readonly Serilog.ILogger logger;
        private string apiKey = string.Empty;

        /// <summary>
        /// Pointer to OutParameters length.
        /// </summary>
        IntPtr outParamLen = Marshal.AllocHGlobal(4);

        /// <summary>
        /// Pointer to receipt length.
        /// </summary>
        IntPtr receiptLen = Marshal.AllocHGlobal(4);

        /// <summary>
        /// Set by Connect from the TRPOSX_Init result and cleared by Disconnect; Disconnect calls
        /// TRPOSX_Close only while this is true.
        /// </summary>
        private bool _IsConnected = false;

        /// <summary>
        /// Constructor.
        /// </summary>
        public CommandBlock(CommonClasses.DeviceDTO deviceConfig, string pathCertifications, string fileConfig, string fileOperation, string apiKey,Serilog.ILogger parentLogger = null)
            {
            // Only stores paths, the key and the logger; no terminal call happens until
            // RunCommand.
            _deviceConfig = deviceConfig;
            deviceId = _deviceConfig.id.Replace("-", "");
            _pathToConfig = fileConfig;
            this.logger = parentLogger;
            this.pathCertifications = pathCertifications;
            this.fileConfig = fileConfig;
            this.fileOperation = fileOperation;
            this.apiKey = apiKey;
            }

        /// <summary>
        /// Destructor.
        /// </summary>
        public void Dispose()
            {
            // The order matters: the session is closed first, and the length cells are freed last,
            // after no further TRPOSX_Proc call can write into them.
            Disconnect();
            // This wait also runs when Connect failed, so every disposal adds the full timeout.
            System.Threading.Thread.Sleep(_timeout);

            Marshal.FreeHGlobal(outParamLen);
            Marshal.FreeHGlobal(receiptLen);
            }

        /// <summary>
        /// Settings used when no setup file exists: TCP transport with an empty Url, which Connect
        /// fills from the device's host and port, the listed timeouts and baud rate, and
        /// certificate files expected under pathCertifications.
        /// </summary>
        private TerminalConfig getDefaultConfig(string pathCertifications)
            {
            TerminalConfig terminalConfig = new TerminalConfig()
                {
                Terminal = new Terminal()
                    {
                    Type = "TCP",
                    Url = "",
                    TimeoutConn = 10,
                    TimeoutResp = 120,
                    MaxCnt = 1,
                    Baudrate = 115200,
                    Scheme = "CPH",
                    TimeoutExchange = 2
                    },
                Certs = new Certs()
                    {
                    FileNamePfx = System.IO.Path.Combine(pathCertifications, "cert3.pfx"),
                    FileNameCerts = System.IO.Path.Combine(pathCertifications, "client_certs.txt"),
                    FileNameAriaPfx = System.IO.Path.Combine(pathCertifications, "prod.cashbox.evotor.cert-key.pfx")
                    },
                Log = new LogConfig()
                    {
                    LogLevel = 4
                    },
                Asap = new AsapConfig()
                    {
                    VersionAsapClient = "2.1" 
                    }
                };

            return terminalConfig;
            }

        /// <summary>
        /// Loads the setup file when it exists and the defaults otherwise, aims a TCP configuration
        /// at the device, then initialises the terminal with that file.
        /// </summary>
        private bool Connect()
            {
            bool has_config = System.IO.File.Exists(fileConfig);
            bool should_update_config = true;
            TerminalConfig terminalConfig = has_config ? TerminalConfig.LoadFromFile(fileConfig) : getDefaultConfig(pathCertifications);

            // Only TCP settings whose device properties are TCPConnectPropertiesPOS get their Url
            // rewritten, as host, colon and port, so host h with port 2000 gives "h:2000"; any
            // other setup keeps its stored Url.
            if (terminalConfig.Terminal.Type.Equals("TCP"))
                {
                if (_deviceConfig.properties is TCPConnectPropertiesPOS tcpProp)
                    {
                    var url = tcpProp.Host + ":" + tcpProp.Port.ToString();
                    if (!has_config || !terminalConfig.Terminal.Url.Equals(url))
                        {
                        terminalConfig.Terminal.Url = url;
                        should_update_config = true;
                        }
                    }
                }

            // should_update_config starts true, so every Connect saves the file and runs
            // TRPOSX_Init with it.
            if (should_update_config)
                {
                terminalConfig.SaveToFile(fileConfig);
                // TRPOSX_Init reads the file saved just above, which is why the save has to come
                // first.
                int res = Asapecr.TRPOSX_Init(fileConfig, new IntPtr(0), new IntPtr(0));
                logger?.Information($"TRPOSX_Init result: {res}");

                // Any non-negative result counts as connected, and the block then waits TimeOut
                // milliseconds before a command is sent.
                _IsConnected = res >= 0;
                if (_IsConnected)
                    {
                    System.Threading.Thread.Sleep(_timeout);
                    }
                else
                    {
                    // Deleting the file makes the next Connect start again from getDefaultConfig;
                    // a failed delete is ignored.
                    try
                        {
                        //удаляем так как конфиг сбойный
                        System.IO.File.Delete(fileConfig);
                        }
                    catch { }
                    }
                }
            else
                {
                _IsConnected = true;
                }


            return _IsConnected;
            }

        /// <summary>
        /// Close com-port, call after run commands.
        /// </summary>
        private void Disconnect()
            {
            try
                {
                if (_IsConnected)
                    {
                    // Short pause before TRPOSX_Close; the finally clears _IsConnected even when
                    // Close throws, so a later Disconnect does not call Close again.
                    System.Threading.Thread.Sleep(500);
                    Asapecr.TRPOSX_Close();
                    }
                }
            catch (Exception ex)
                {
                logger?.Fatal(ex.Message ?? "");
                }
            finally
                {
                _IsConnected = false;
                }
            }

        /// <summary>
        /// Returns the last saved settings from the operation file, or a new TransactionConfig when
        /// none exists yet; each read loads a new object, so changes take effect only once that
        /// object is passed to RunCommand.
        /// </summary>
        public TransactionConfig getTransactionConfig
            {
            get
                {
                if (!System.IO.File.Exists(fileOperation))
                    {
                    return new TransactionConfig();
                    }

                return TransactionConfig.LoadFromFile(fileOperation);
                }
            }

        private CommonClasses.Result getTransactionResultREST(int receiptNumber, string terminalId, string merchantId)
            {
            string URI = "https://mc.pek.org.ua/api/v2/transaction/check-last-online-transaction";
            logger?.Information($"Call getTransactionResultREST()");

            var jsonBody = new System.Collections.Generic.Dictionary<string, object>
                    {
                    { "apiKey", apiKey },
                    { "terminalId", terminalId },
                    { "receiptNumber", receiptNumber }
                    };



            HttpClient client = new HttpClient();

            client.DefaultRequestHeaders.Add("Accept", "application/json");

            var request = new HttpRequestMessage(HttpMethod.Post, URI);

            var requestContent = Newtonsoft.Json.JsonConvert.SerializeObject(jsonBody);
            request.Content = new StringContent(requestContent, Encoding.UTF8, "application/json");

            // Send the request
            try
                {
                var response = client.SendAsync(request).Result;

                var responseContent = response.Content.ReadAsStringAsync().Result;
                logger?.Information($"Response > ({(int)response.StatusCode}) {responseContent}",
                    CommonClasses.Logger.LogType.Debug);

                if (response.IsSuccessStatusCode)
                    {
                    var asapTransactionDTO = Newtonsoft.Json.JsonConvert.DeserializeObject<AsapTransactionDTO>(responseContent);
                    return Result.Ok(asapTransactionDTO.ToBaseResponseDTO());
                    }
                else
                    {
                    var asapErrorDTO = Newtonsoft.Json.JsonConvert.DeserializeObject<AsapErrorDTO>(responseContent);

                    return Result.Fail(asapErrorDTO.ToBaseResponseDTO());
                    }
                }
            catch (Exception ex)
                {
                logger?.Fatal($"Exception occurred: {ex.Message}");
                }

            return null;
            }


        /// <summary>
        /// Run any exchange command and check result.
        /// </summary>
        public Result RunCommand(TransactionConfig transactionConfig)
            {
            // SaveToFile writes the settings to the operation file and returns the request text
            // for TRPOSX_Proc; saving before Connect keeps the updated counters even when
            // connecting fails.
            string req = transactionConfig.SaveToFile(fileOperation);

            // A failed TRPOSX_Init yields a NoConnectionWithHost failure, and nothing is sent.
            if (!Connect())
                {
                return Result.Fail(
                    new ErrorResponse()
                        {
                        success = false,
                        code = TerminalStatuses.NoConnectionWithHost.Code(),
                        description = TerminalStatuses.NoConnectionWithHost.Description(lang) ?? "",
                        error = TerminalStatuses.NoConnectionWithHost.DescriptionAdditional(lang)
                        }
                    );
                }




            logger?.Information("Processing operation...");
            try
                {
                // TRPOSX_Proc also writes the reply sizes into outParamLen and receiptLen, which
                // getResponse reads next.
                int res = Asapecr.TRPOSX_Proc(req, outParamLen, receiptLen);
                logger?.Information($"TRPOSX_Proc result: {res}");
                // A negative result skips this block and reaches the NoConnectionWithHost failure
                // after the try.
                if (res >= 0)
                    {
                    Result result = getResponse();

                    if (!result.Success)
                        {
                        //определить необходимость вызова getTransactionResultREST
                        if(transactionConfig.MessageID == "PUR" || transactionConfig.MessageID == "REF")
                            {
                            // Only PUR and REF failures are checked again; service and settlement
                            // failures are returned as they are.
                            try
                                {
                                if( result.ResultData is ErrorResponse errorResponse)
                                    {
                                    if (errorResponse.result is BaseResponseDTO error)
                                        {
                                        // error.code is the ResponseCode parsed by getResponse and
                                        // carried in ErrorResponse.result; an empty reply carries
                                        // no such result, so it is never queried again.
                                        if (!error.success && error.code == 27001)
                                            {
                                            //повторно отправляем команду JRN для уточнения статуса транзакции
                                            try
                                                {

                                                // Up to five JRN attempts, each carrying the
                                                // original TRN and sent over the already open
                                                // session without reconnecting.
                                                int cnt = 5;
                                                LogRequest asapCommonRequest = new LogRequest()
                                                    {
                                                    MessageID = OperationType.JRN.ToString(),
                                                    TRN = transactionConfig.TRN
                                                    };

                                                // The JRN request is sent as text only, so the
                                                // operation file keeps the values of the original
                                                // command, such as the receipt counter.
                                                req = KeyValueFile.Write(asapCommonRequest);

                                                // Trace from cnt 5: a reply with code 1000005 waits
                                                // and drops to 4; a success or any other code sets
                                                // cnt to 0, and the decrement ends the loop at -1; a
                                                // negative TRPOSX_Proc result sets 0 and ends it; a
                                                // failure with no BaseResponseDTO just counts down.
                                                while (cnt > 0)
                                                    {
                                                    res = Asapecr.TRPOSX_Proc(req, outParamLen, receiptLen);
                                                    logger?.Information($"TRPOSX_Proc result: {res}");
                                                    if (!(res < 0))
                                                        {
                                                        Result RetryResult = getResponse();

                                                        // Only a successful JRN reply replaces result; when
                                                        // the loop ends any other way, the original PUR or
                                                        // REF failure is returned.
                                                        if (RetryResult.Success)
                                                            {
                                                            result = RetryResult;
                                                            cnt = 0;
                                                            }
                                                        else
                                                            {

                                                            var retryResponse = ((RetryResult.ResultData as ErrorResponse)?.result as BaseResponseDTO);
                                                            //если транзакция была отменена или завершилась с ошибкой тогда возвращаем результат иначе повторяем
                                                            if (retryResponse != null)
                                                                {
                                                                // 1000005 is the only code that keeps the loop
                                                                // going, after a 3000 ms pause.
                                                                if (retryResponse.code == 1000005)
                                                                    {
                                                                    System.Threading.Thread.Sleep(3000);
                                                                    }
                                                                else
                                                                    {
                                                                    cnt = 0;
                                                                    }
                                                                }

                                                            cnt--;
                                                            }
                                                        }
                                                    else
                                                        {
                                                        cnt = 0;
                                                        }
                                                    }
                                                }
                                            catch (Exception ex)
                                                {
                                                logger?.Error($"getTransactionResultREST failed: {ex.Message}");
                                                }
                                            }
                                        }
                                    }

                                }
                            catch (Exception ex)
                                {
                                logger?.Fatal($"Exception occurred: {ex.Message}");
                                }
                            }
                        }

                    // Returned while the session is still open; disposing the block closes it.
                    return result;
                    }



                }
            catch (Exception ex)
                {
                // Exceptions from the native calls or the parsing become a failed ErrorResponse
                // built from ExceptionExtension data.
                ExceptionAdditionalData exceptionAdditionalData = ExceptionExtension.AdditionalData(ex);
                return Result.Fail(
                    new ErrorResponse()
                        {
                        success = false,
                        code = exceptionAdditionalData.ErrorCode,
                        description = exceptionAdditionalData.ErrorDescription,
                        error = exceptionAdditionalData.ErrorMessage,
                        }
                    );
                }

            // Reached only when the first TRPOSX_Proc returns a negative value.
            return Result.Fail(
                    new ErrorResponse()
                        {
                        success = false,
                        code = TerminalStatuses.NoConnectionWithHost.Code(),
                        description = TerminalStatuses.NoConnectionWithHost.Description(lang) ?? "",
                        error = TerminalStatuses.NoConnectionWithHost.DescriptionAdditional(lang)
                        }
                    );
            }

        /// <summary>
        /// Fetches the reply whose sizes TRPOSX_Proc stored, decodes the output parameters and the
        /// receipt as UTF-8, and parses the key=value lines into a BaseResponseDTO; Ok is returned
        /// only when Approve is Y.
        /// </summary>
        private Result getResponse()
            {
            Result result = null;

            // commonData is filled during parsing and logged at the end whatever the outcome; data
            // refers to its result object.
            BaseResponseDTO commonData = new BaseResponseDTO() { success = false, result = new ResponseDTO() };
            ResponseDTO data = commonData.result;

            try
                {
                // The sizes come from the 4-byte cells filled by TRPOSX_Proc; each part gets a
                // managed array and an unmanaged buffer of exactly that size.
                byte[] outParameters = new byte[Marshal.ReadInt32(outParamLen)];
                byte[] receiptData = new byte[Marshal.ReadInt32(receiptLen)];
                IntPtr pOutParameters = Marshal.AllocHGlobal(outParameters.Length);
                IntPtr pReceiptData = Marshal.AllocHGlobal(receiptData.Length);

                // Get command response


                int res = Asapecr.TRPOSX_GetRsp(pOutParameters, pReceiptData);
                // TRPOSX_GetRsp, called just above, has copied the reply into the unmanaged
                // buffers; its result later decides between parsing and a no-connection failure.
                logger?.Information($"TRPOSX_GetRsp result: {res}");

                string strOutParameters = string.Empty;



                if (outParameters != null && outParameters.Length > 0)
                    {
                    System.Text.Encoding enc = System.Text.Encoding.UTF8;

                    // Bytes are copied one by one into the managed array before decoding; a zero
                    // length leaves the text empty, which leads to the ValueIsNullOrEmpty failure.
                    for (int i = 0; i < outParameters.Length; i++)
                        {
                        outParameters[i] = Marshal.ReadByte(pOutParameters, i);
                        }

                    strOutParameters = enc.GetString(outParameters);
                    }

                logger?.Information("Operation Parameters:");
                logger?.Information(strOutParameters);

                if (receiptData != null && receiptData.Length > 0)
                    {
                    System.Text.Encoding enc = System.Text.Encoding.UTF8;

                    string strReceiptData;

                    for (int i = 0; i < receiptData.Length; i++)
                        {
                        receiptData[i] = Marshal.ReadByte(pReceiptData, i);
                        }

                    strReceiptData = enc.GetString(receiptData);
                    // The receipt is stored even when the reply is later judged unsuccessful.
                    data.receipt = strReceiptData;

                    logger?.Information("Receipt:");
                    logger?.Information(strReceiptData);
                    }

                // Both buffers are freed before parsing, once their bytes have been copied out.
                Marshal.FreeHGlobal(pOutParameters);
                Marshal.FreeHGlobal(pReceiptData);

                if (res >= 0)
                    {
                    if (strOutParameters.Length > 0)
                        {
                        string Date = string.Empty;
                        string Time = string.Empty;
                        bool success = false;

                        TerminalStatuses terminalStatuses = TerminalStatuses.None;

                        TerminalStatuses statusCode = TerminalStatuses.None;


                        // Lines are split on the platform newline or a bare LF, with blank lines
                        // dropped; a line must hold exactly one '=', so a line whose value
                        // contains '=' is skipped.
                        string[] lines = strOutParameters.Split(new string[] { System.Environment.NewLine, "\n" }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (var line in lines)
                            {
                            string[] pair = line.Split('=');
                            if (pair.Length == 2)
                                {
                                string key = pair[0].Trim();
                                string value = pair[1].Trim();

                                // Keys match without regard to case; unknown keys go to
                                // AdditionalProperties, and a repeated key keeps its last value.
                                switch (key)
                                    {
                                    case string name when name.Equals("Approve", StringComparison.OrdinalIgnoreCase):
                                        // Only an Approve value of Y, in either case, marks
                                        // success; a reply with no Approve line counts as failed.
                                        success = value.Equals("Y", StringComparison.OrdinalIgnoreCase);
                                        break;
                                    case string name when name.Equals("AuthorizationID", StringComparison.OrdinalIgnoreCase):
                                        data.auth_code = value;
                                        break;
                                    case string name when name.Equals("Currency", StringComparison.OrdinalIgnoreCase):
                                        data.currency_code = value;
                                        break;
                                    case string name when name.Equals("Date", StringComparison.OrdinalIgnoreCase):
                                        Date = value;
                                        break;
                                    case string name when name.Equals("Time", StringComparison.OrdinalIgnoreCase):
                                        Time = value;
                                        break;
                                    case string name when name.Equals("InvoiceNumber", StringComparison.OrdinalIgnoreCase):
                                        uint _invoice_num;
                                        if (uint.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out _invoice_num))
                                            {
                                            data.invoice_num = _invoice_num;
                                            }
                                        break;
                                    case string name when name.Equals("MerchantNo", StringComparison.OrdinalIgnoreCase):
                                        data.merchant_id = value;
                                        break;
                                    case string name when name.Equals("PAN", StringComparison.OrdinalIgnoreCase):
                                        data.pan = value;
                                        break;
                                    case string name when name.Equals("ProcessingCode", StringComparison.OrdinalIgnoreCase):
                                        // The ProcessingCode status is kept apart and is used only
                                        // to pick the error details when ErrorReason maps to
                                        // Error.
                                        statusCode = ProcessingCodes.GetTerminalStatuses(value);
                                        break;
                                    case string name when name.Equals("RRN", StringComparison.OrdinalIgnoreCase):
                                        data.rrn = value;
                                        break;
                                    case string name when name.Equals("AcquiringBank", StringComparison.OrdinalIgnoreCase):
                                        data.bankAcquirer = value;
                                        break;
                                    case string name when name.Equals("ResponseCode", StringComparison.OrdinalIgnoreCase):
                                        int _code;
                                        // ResponseCode becomes commonData.code, which RunCommand
                                        // compares with 27001; a non-numeric value leaves the code
                                        // unchanged.
                                        if (int.TryParse(value, out _code))
                                            {
                                            commonData.code = _code;
                                            }
                                        break;
                                    case string name when name.Equals("TerminalID", StringComparison.OrdinalIgnoreCase):
                                        data.terminal_id = value;
                                        break;
                                    case string name when name.Equals("TransactionAmount", StringComparison.OrdinalIgnoreCase):
                                        // An amount with a decimal separator is in major units and
                                        // is multiplied by 100, so "12,50" becomes 12.50 and then
                                        // 1250; without a separator it is taken as minor units, so
                                        // "1250" stays 1250. A malformed amount throws, and the
                                        // whole reply becomes an exception failure.
                                        if (value.Contains(".") || value.Contains(","))
                                            {
                                            decimal amount_;
                                            amount_ = decimal.Parse(value.Replace(",", "."),
                                                System.Globalization.NumberStyles.AllowDecimalPoint,
                                                System.Globalization.CultureInfo.InvariantCulture) * 100;
                                            data.amount = (uint)amount_;
                                            }
                                        else
                                            {
                                            data.amount = uint.Parse(value);
                                            }
                                        break;
                                    case string name when name.Equals("ErrorReason", StringComparison.OrdinalIgnoreCase):
                                        
                                        // Unrecognised reasons are logged and are still passed to
                                        // GetStatuses for their status.
                                        var reason = ErrorReasonCode.GetErrorReason(value);

                                        if (reason == ErrorReason.UnknownError)
                                            {
                                            logger?.Fatal($"Unknown error > {value}");
                                            }

                                        terminalStatuses = ErrorReasonCode.GetStatuses(reason);
                                        break;
                                    default:
                                        try
                                            {
                                            if (data.AdditionalProperties.ContainsKey(key))
                                                data.AdditionalProperties[key] = value;
                                            else
                                                data.AdditionalProperties.Add(key, value);
                                            }
                                        catch (Exception ex)
                                            {
                                            logger?.Fatal(ex.Message);
                                            }
                                        break;
                                    }
                                }
                            }

                        // Date is read as DDMM and Time as HHMM, with the year taken from the
                        // local clock; both must be present, and a short, non-numeric or
                        // impossible value throws into the catch.
                        if (Date.Length > 0 && Time.Length > 0)
                            {
                            int day = Int32.Parse(Date.Substring(0, 2));
                            int month = Int32.Parse(Date.Substring(2, 2));
                            int hrs = Int32.Parse(Time.Substring(0, 2));
                            int min = Int32.Parse(Time.Substring(2, 2));
                            int year = DateTime.Now.Year;


                            data.date_time = new DateTime(year, month, day, hrs, min, 0).ToString();

                            }

                        // terminalStatus comes only from ErrorReason and stays None when the reply
                        // has none.
                        commonData.success = success;
                        commonData.terminalStatus = terminalStatuses;

                        if (!success)
                            {
                            // When ErrorReason maps to Error and ProcessingCode gave a status
                            // other than None or Success, that status supplies the error details;
                            // otherwise the ErrorReason status does.
                            ExceptionAdditionalData   exceptionAdditionalData =
                                            //если статус ошибка имеется код ошибки по новой схеме
                                            terminalStatuses == TerminalStatuses.Error && statusCode != TerminalStatuses.None && statusCode != TerminalStatuses.Success ?
                                            ExceptionExtension.AdditionalData(statusCode) : ExceptionExtension.AdditionalData(terminalStatuses);
                            // The parsed data travels in result, which is how RunCommand reads the
                            // response code of a failure.
                            result = Result.Fail(new ErrorResponse()
                                {
                                success = false,
                                code = exceptionAdditionalData.ErrorCode,
                                description = exceptionAdditionalData.ErrorMessage,
                                error = exceptionAdditionalData.ErrorDescription,
                                result = commonData
                                });
                            }
                        }
                    else
                        {
                        // An empty parameter block gives a failure with no parsed data attached.
                        ExceptionAdditionalData exceptionAdditionalData = ExceptionExtension.AdditionalData(TerminalStatuses.ValueIsNullOrEmpty);
                        result = Result.Fail(
                            new ErrorResponse()
                                {
                                success = false,
                                code = exceptionAdditionalData.ErrorCode,
                                description = exceptionAdditionalData.ErrorMessage,
                                error = exceptionAdditionalData.ErrorDescription,
                                }
                            );
                        }
                    }
                else
                    {
                    // A negative TRPOSX_GetRsp result means no reply was fetched, reported like a
                    // negative TRPOSX_Proc result.
                    result = Result.Fail(
                        new ErrorResponse()
                            {
                            success = false,
                            code = TerminalStatuses.NoConnectionWithHost.Code(),
                            description = TerminalStatuses.NoConnectionWithHost.Description(lang) ?? "",
                            error = TerminalStatuses.NoConnectionWithHost.DescriptionAdditional(lang)
                            }
                        );
                    }
                }



            catch (Exception ex)
                {
                // Any exception while fetching or parsing is logged with its stack trace and
                // becomes a failed ErrorResponse.
                logger?.Fatal(ex, ex.Message);
                ExceptionAdditionalData exceptionAdditionalData = ExceptionExtension.AdditionalData(ex);
                result = Result.Fail(
                        new ErrorResponse()
                            {
                            success = false,
                            code = exceptionAdditionalData.ErrorCode,
                            description = exceptionAdditionalData.ErrorMessage,
                            error = exceptionAdditionalData.ErrorDescription
                            }
                        );
                }

            // The result is still null only when the reply was approved; Ok is returned with the
            // parsed data.
            if (result == null)
                result = Result.Ok(commonData);

            // The log shows commonData for failures as well, including fields parsed before the
            // failure was decided.
            logger?.Information($"Response > {Newtonsoft.Json.JsonConvert.SerializeObject(commonData)}");
            return result;
            }
        }

    }
