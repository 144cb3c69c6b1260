/*
 * Adapts the base POS operations to a payment terminal that is driven through the Asapecr native
 * calls. The constructor fixes the per-device file paths: a setup file and an operation file, both
 * named from the device id without dashes. It also deletes any stale setup file, builds a logger
 * and reads an optional API key. Each operation opens its own CommandBlock in a using block, loads
 * the stored transaction settings, sets the message type and fields, and runs the command;
 * disposing the block ends the terminal session. Replies become BaseResponseDTO with a transaction
 * type filled in when the terminal left it at zero, and exceptions become failed responses built
 * from ExceptionExtension data.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;

using CommonClasses;
using CommonClasses.Devices.Transport.ConnectProperties.POS;

using Serilog;

namespace POSServer.POSTerminals.AsaPECr
    {
    /// <summary>
    /// Between calls it keeps only paths, the key and the logger; no terminal session outlives one
    /// operation, since each operation creates and disposes its own CommandBlock.
    /// </summary>
    class Asap : POSInterfaceBase, IDisposable
        {

        // Functions
        delegate int TRPOSX_InitDelegate([MarshalAs(UnmanagedType.LPStr)] string configFilePath);

        IntPtr ecrdll = IntPtr.Zero;

        private CommonClasses.DeviceDTO deviceConfig;
        private readonly Serilog.ILogger logger;

        public override string LogFileName { get => "asap"; }
        public bool connected { get; set; } = false;

        private string SentryPointLog = "https://SENTRY_PUBLIC_KEY@sentry.example/sentry/17";

        private string lang = "ua";
        internal string id { get; set; } = string.Empty;
        private string pathCertifications = string.Empty;
        /// <summary>
        /// Full path of the terminal setup file; each CommandBlock saves it again before
        /// initialising the terminal.
        /// </summary>
        private string fileConfigTerminal = string.Empty;
        /// <summary>
        /// Full path of the operation file; CommandBlock loads it as the starting TransactionConfig
        /// and RunCommand saves each request back to it, so values such as ECRReceiptNumber carry
        /// over from one operation to the next.
        /// </summary>
        private string fileOperation = string.Empty;
        public int timeout = 5000;
        /// <summary>
        /// Whole content of AsapAPI.key as read by the constructor, including any trailing newline;
        /// stays empty when the file is missing or cannot be read.
        /// </summary>
        private string apiKey = string.Empty;

        public Asap(
            CommonClasses.DeviceDTO deviceConfig,
            string pathToConfig = null,
            string pathToLogs = null
            ) : base()
            {
            this.deviceConfig = deviceConfig;

            // Dashes are removed from the device id, so an id "ab-12" gives file names such as
            // "ab12_setup.cfg" and "ab12_oper.data".
            string TerminalId = deviceConfig.id.Replace("-", "");
            string appDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            pathCertifications = Path.Combine(appDir, "Certifications");
            //имя файла с настройками процесса обмена по умолчанию setup.cfg
            string fileConfigTerminalName = $"{TerminalId}_setup.cfg";

            // With no pathToConfig the setup file sits beside the assembly; otherwise pathToConfig
            // is combined under the application directory, and an absolute pathToConfig replaces
            // that directory, as Path.Combine does.
            fileConfigTerminal = String.IsNullOrWhiteSpace(pathToConfig) ? Path.Combine(appDir, fileConfigTerminalName) : Path.Combine(appDir, pathToConfig, fileConfigTerminalName);

            //на всякий случай удаляем старый файл конфигурации что бы отправить данные инициализации
            try
                {
                // A failed delete is ignored; the next Connect then loads the leftover file
                // instead of the defaults.
                if (File.Exists(fileConfigTerminal))
                    {
                    File.Delete(fileConfigTerminal);
                    }

                }
            catch { }


            //имя файла с настройками процесса обмена по умолчанию operation.data
            string fileOperationName = $"{TerminalId}_oper.data";
            // Unlike the setup file, the operation file always sits in the application directory,
            // whatever pathToConfig says.
            fileOperation = Path.Combine(appDir, fileOperationName);

            // Without a log folder the logs folder under the application directory is used.
            logger = CommonClasses.Logs.loggerConfiguration(Path.Combine(String.IsNullOrWhiteSpace(pathToLogs) ? Path.Combine(appDir, "logs") : pathToLogs, "asapecr_.log"), 31, this.SentryPointLog).CreateLogger();

            // Directory that holds the setup file; old "etrp_*" log files are also removed from
            // here.
            string pathToLog = String.IsNullOrWhiteSpace(pathToConfig) ? appDir : Path.Combine(appDir, pathToConfig);

            //запуск удаления старых логов        
            CommonClasses.Logs.StartDeleteLogs(pathToLog, "etrp_*", DateTime.Now.Date.AddDays(-1 * Program.POSConfig.limitDaysLogs));

            // Any failure while reading the key is only logged, so construction never fails on it
            // and apiKey keeps its empty default.
            try
                {
                //файл с пользовательскими настройками
                string fileApiKey = "AsapAPI.key";
                fileApiKey = Path.Combine(pathCertifications, fileApiKey);
                if(File.Exists(fileApiKey))
                    {
                    using (var streamReader = new StreamReader(fileApiKey))
                        {
                        apiKey = streamReader.ReadToEnd();
                        }
                    }


                }
            catch (Exception ex)
                {
                logger?.Fatal($"Exception occurred: {ex.Message}");
                }

            }

        /// <summary>
        /// Calls TRPOSX_Close whether or not a terminal session is currently open.
        /// </summary>
        public void Dispose()
            {
            if( ecrdll != IntPtr.Zero)
                {
                ecrdll = IntPtr.Zero;
                }

            Asapecr.TRPOSX_Close();
            return;
            }

        bool CreateObjectWindows()
            {
            return true;
            }




        /// <summary>
        /// Builds the transaction reference from the current UTC Unix seconds, left-padded with
        /// zeros to 12 characters, so a 10-digit value gains two leading zeros; two reads within
        /// the same second return the same value.
        /// </summary>
        private string createTRN {
            get {

                // Получаем текущее время в формате Unix time
                long unixTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // Преобразуем Unix time в строку
                string strUnixTime = unixTime.ToString();

                // Заполняем строку до требуемой длины нулями спереди
                strUnixTime = strUnixTime.PadLeft(12, '0');

                // Возвращаем строку в нужном формате
                return strUnixTime;


                }
            }

        /// <summary>
        /// Gets terminal details by running the same srv1 service request as GetBatchTotals and
        /// wraps the reply in a Result; a null or unsuccessful reply becomes Fail carrying that
        /// reply.
        /// </summary>
        public override Result GetTerminalInfo()
            {
            var response = GetBatchTotals();
            if (response == null || !response.success)
                {
                return Result.Fail(response);
                }

            if (string.IsNullOrWhiteSpace(response.result.terminal_info))
                {
                // A blank terminal_info is replaced by a fixed protocol label so callers always
                // receive some text.
                response.result.terminal_info = "Protocol ASAPEcr";
                }

            return Result.Ok(response);
            }

        /// <summary>
        /// Runs a PUR command: the amount, the merchant and a fresh TRN are written onto the
        /// settings loaded from the operation file, and the receipt counter is raised by one before
        /// sending.
        /// </summary>
        public override BaseResponseDTO Purchase(PerformPurchaseDTO value)
            {
            try
                {
                using (CommandBlock cb = new CommandBlock(deviceConfig, pathCertifications, fileConfigTerminal, fileOperation, apiKey, logger))
                    {
                    TransactionConfig transactionConfig = cb.getTransactionConfig;

                    transactionConfig.MessageID = OperationType.PUR.ToString();
                    // The counter comes from the operation file, and RunCommand saves it back
                    // before connecting, so it advances even when the terminal cannot be reached;
                    // a stored 41 is sent and saved as 42.
                    transactionConfig.ECRReceiptNumber++;
                    transactionConfig.TransactionAmount = value.amount;
                    // A merchant id in the request overrides the device's configured MerchantId;
                    // if both are null, Split below throws and the catch returns a failed
                    // response.
                    transactionConfig.MerchantNo = string.IsNullOrWhiteSpace(value.merchant_id) ? deviceConfig.properties.MerchantId : value.merchant_id;
                    // A value with exactly one '=' is split into ECR_MID and MerchantNo, so
                    // "7=1234" gives ECR_MID "7" and MerchantNo "1234"; with no '=' or with more
                    // than one, MerchantNo is sent unchanged and ECR_MID keeps its loaded value.
                    string[] split = transactionConfig.MerchantNo.Split('=');
                    if (split.Length == 2)
                        {
                        transactionConfig.ECR_MID = split[0];
                        transactionConfig.MerchantNo = split[1];
                        }
                    transactionConfig.TRN = createTRN;

                    var result = cb.RunCommand(transactionConfig).ToBaseResponseDTO();
                    // txn_type is filled only when the reply left it at 0, so a type reported by
                    // the terminal is kept.
                    if (result?.result != null && result.result.txn_type == 0)
                        {
                        result.result.txn_type = (int)TransactionType.Purchase;
                        }

                    return result;
                    }
                }
            catch (Exception ex)
                {
                logger?.Fatal($"Exception occurred: {ex.Message}");

                // The exception details supply code, error and msg; a null ErrorMessage becomes an
                // empty string.
                ExceptionAdditionalData exception = ExceptionExtension.AdditionalData(ex);
                return new BaseResponseDTO()
                    {
                    success = false,
                    code = exception.ErrorCode,
                    error = exception.ErrorMessage ?? "",
                    msg = exception.ErrorDescription
                    };
                }
            }
        /// <summary>
        /// Sends a REF command the same way as Purchase, and also passes the original transaction's
        /// RRN as TrxID.
        /// </summary>
        public override BaseResponseDTO Refund(PerformVoidDTO value)
            {
            try
                {
                using (CommandBlock cb = new CommandBlock(deviceConfig, pathCertifications, fileConfigTerminal, fileOperation, apiKey, logger))
                    {
                    TransactionConfig transactionConfig = cb.getTransactionConfig;
                    transactionConfig.MessageID = OperationType.REF.ToString();
                    transactionConfig.ECRReceiptNumber++;
                    transactionConfig.TransactionAmount = value.amount;
                    transactionConfig.TrxID = value.rrn;
                    transactionConfig.MerchantNo = string.IsNullOrWhiteSpace(value.merchant_id) ? deviceConfig.properties.MerchantId : value.merchant_id;
                    string[] split = transactionConfig.MerchantNo.Split('=');
                    if (split.Length == 2)
                        {
                        transactionConfig.ECR_MID = split[0];
                        transactionConfig.MerchantNo = split[1];
                        }
                    transactionConfig.TRN = createTRN;

                    var result = cb.RunCommand(transactionConfig).ToBaseResponseDTO();
                    if (result?.result != null)
                        {
                        if (result.result.txn_type == 0)
                            {
                            result.result.txn_type = (int)TransactionType.Refund;
                            }
                        // When the reply carries no RRN, the one from the request is echoed back.
                        if (String.IsNullOrWhiteSpace(result.result.rrn))
                            {
                            result.result.rrn = value.rrn;
                            }
                        }
                    return result;
                    }
                }
            catch (Exception ex)
                {
                logger?.Fatal($"Exception occurred: {ex.Message}");

                ExceptionAdditionalData exception = ExceptionExtension.AdditionalData(ex);
                return new BaseResponseDTO()
                    {
                    success = false,
                    code = exception.ErrorCode,
                    error = exception.ErrorMessage ?? "",
                    msg = exception.ErrorDescription
                    };
                }
            }

        /// <summary>
        /// Sends an SRV request with subfunction srv1. merchant_id is copied as given, so the
        /// default empty string replaces any MerchantNo loaded from the operation file; the TRN and
        /// the receipt counter are left unchanged.
        /// </summary>
        public override BaseResponseDTO GetBatchTotals(string merchant_id = "")
            {
            try
                {
                using (CommandBlock cb = new CommandBlock(deviceConfig, pathCertifications, fileConfigTerminal, fileOperation, apiKey, logger))
                    {
                    TransactionConfig transactionConfig = cb.getTransactionConfig;
                    transactionConfig.MessageID = OperationType.SRV.ToString();
                    transactionConfig.SRVsubfunction = ServiceType.srv1.GetCode();
                    transactionConfig.MerchantNo = merchant_id;

                    var result = cb.RunCommand(transactionConfig).ToBaseResponseDTO();
                    if (result?.result != null && result.result.txn_type == 0)
                        {
                        result.result.txn_type = (int)TransactionType.GetInfo;
                        }

                    return result;
                    }
                }
            catch (Exception ex)
                {
                logger?.Fatal($"Exception occurred: {ex.Message}");

                ExceptionAdditionalData exception = ExceptionExtension.AdditionalData(ex);
                return new BaseResponseDTO()
                    {
                    success = false,
                    code = exception.ErrorCode,
                    error = exception.ErrorMessage ?? "",
                    msg = exception.ErrorDescription
                    };
                }
            }

        /// <summary>
        /// Printing totals sends the same srv1 request as GetBatchTotals; no separate print command
        /// is sent.
        /// </summary>
        public override BaseResponseDTO PrintBatchTotals(string merchant_id = "")
            {
            return GetBatchTotals(merchant_id);
            }

        /// <summary>
        /// Follows the same flow as GetBatchTotals but with service subfunction srv3; an untyped
        /// reply is tagged GetInfo.
        /// </summary>
        public override BaseResponseDTO PrintBatchJournal(string merchant_id = "")
            {
            try
                {
                using (CommandBlock cb = new CommandBlock(deviceConfig, pathCertifications, fileConfigTerminal, fileOperation, apiKey, logger))
                    {
                    TransactionConfig transactionConfig = cb.getTransactionConfig;
                    transactionConfig.MessageID = OperationType.SRV.ToString();
                    transactionConfig.SRVsubfunction = ServiceType.srv3.GetCode();
                    transactionConfig.MerchantNo = merchant_id;

                    var result = cb.RunCommand(transactionConfig).ToBaseResponseDTO();
                    if (result?.result != null && result.result.txn_type == 0)
                        {
                        result.result.txn_type = (int)TransactionType.GetInfo;
                        }

                    return result;
                    }
                }
            catch (Exception ex)
                {
                logger?.Fatal($"Exception occurred: {ex.Message}");

                ExceptionAdditionalData exception = ExceptionExtension.AdditionalData(ex);
                return new BaseResponseDTO()
                    {
                    success = false,
                    code = exception.ErrorCode,
                    error = exception.ErrorMessage ?? "",
                    msg = exception.ErrorDescription
                    };
                }
            }

        /// <summary>
        /// Sends an STL command for the given merchant id, and an untyped reply is tagged DayClose.
        /// </summary>
        public override BaseResponseDTO Settlement(string merchant_id = "")
            {
            try
                {
                using (CommandBlock cb = new CommandBlock(deviceConfig, pathCertifications, fileConfigTerminal, fileOperation, apiKey, logger))
                    {
                    TransactionConfig transactionConfig = cb.getTransactionConfig;
                    transactionConfig.MessageID = OperationType.STL.ToString();
                    transactionConfig.MerchantNo = merchant_id;

                    var result = cb.RunCommand(transactionConfig).ToBaseResponseDTO();
                    if (result?.result != null && result.result.txn_type == 0)
                        {
                        result.result.txn_type = (int)TransactionType.DayClose;
                        }

                    return result;
                    }
                }
            catch (Exception ex)
                {
                logger?.Fatal($"Exception occurred: {ex.Message}");

                ExceptionAdditionalData exception = ExceptionExtension.AdditionalData(ex);
                return new BaseResponseDTO()
                    {
                    success = false,
                    code = exception.ErrorCode,
                    error = exception.ErrorMessage ?? "",
                    msg = exception.ErrorDescription
                    };
                }
            }

        }
}
