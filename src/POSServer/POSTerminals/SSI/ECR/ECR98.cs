/*
 * Adapts a terminal driver that is loaded as a COM object by ProgID to the POSInterfaceBase
 * command set: driver detection and registration, terminal info, purchase, refund, X-report
 * printing and settlement. Driver checks go through CreateObject, which picks a loader by
 * platform, records any failure in lastValidationError and points the driver's logging at the log
 * folder. Each terminal command instead builds its own POSDriver from the configured device
 * properties, runs one driver call inside a CommandBlock and maps the response into a DTO.
 * Merchant ids fall back to the device configuration and must parse as a byte. Driver and info
 * calls report failures as failed Results, while the financial and report commands throw
 * ServiceCommandsExceptions.
 */
using CommonClasses;
using CommonClasses.Response;
using CommonClasses.SwaggerSchemas.Drivers.Protocol;
using CommonClasses.SystemOperations.Process;
using POSServer.Interface;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;

namespace POSServer.POSTerminals.SSI.ECR
{
    /// <summary>
    /// Driver-detection state (OS, POSTerminal, lastValidationError) lives on the instance across
    /// calls, while terminal commands share only deviceDTO, PathToLogs and lang.
    /// </summary>
    class ECR98 : POSInterfaceBase
    {
        OSFamily OS;
        string PathToLogs;
        private int TimeOut = 90;
        /// <summary>
        /// Set only by the constructor that takes a DeviceDTO; every terminal command reads
        /// deviceDTO.properties, so without it those commands fail inside their catch blocks.
        /// </summary>
        DeviceDTO deviceDTO;

        /// <summary>
        /// Late-bound COM instance, so every member used on it is resolved at run time and a
        /// missing member throws only when reached.
        /// </summary>
        dynamic POSTerminal;

        private int numComPort = 1;

        /// <summary>
        /// Fixed base name that the base class uses for this terminal's log.
        /// </summary>
        public override string LogFileName {
            get { return "ecr98"; }
        }

        /// <summary>
        /// Filled by CreateObject and CreateObjectWindows; IsDriverInstalled returns its
        /// ErrorMessage when detection fails.
        /// </summary>
        public CommonClasses.Response.ValidationError lastValidationError = new CommonClasses.Response.ValidationError();

        /// <summary>
        /// Language key passed to every TerminalStatuses description lookup.
        /// </summary>
        string lang = "ua";
        #region Constructor / Destructor



        public ECR98()
        {
            // Unlike the string constructor, this one neither rotates the log file nor starts log
            // cleanup.
            PathToLogs = Program.applicationPath + @"\logs";

        }


        public ECR98(string pathToLogs) {
            // A null, empty or whitespace path falls back to the logs folder under the application
            // path.
            this.PathToLogs = string.IsNullOrWhiteSpace(pathToLogs) ? Program.applicationPath + @"\logs" : pathToLogs;
            PrepareFileLog(Path.Combine(PathToLogs, "ECR_SSI.txt"));
            // The cutoff is today's date minus limitDaysLogs days; with a limit of 7, rotated
            // ECR_SSI_*.txt files older than a week become eligible for deletion.
            Logs.StartDeleteLogs(PathToLogs, "ECR_SSI_*.txt", DateTime.Now.Date.AddDays(-1 * Program.POSConfig.limitDaysLogs));

          
        }

        /// <summary>
        /// Chains to the path constructor first, so log rotation and cleanup run before the device
        /// configuration is stored.
        /// </summary>
        public ECR98(DeviceDTO deviceConfig, string pathToLogs = null) : this(pathToLogs) {
            this.deviceDTO = deviceConfig;
        }

        /// <summary>
        /// Returns true only when the platform loader created the driver object; any exception is
        /// caught, stored in lastValidationError and logged, leaving the result false.
        /// </summary>
        private bool CreateObject()
        {
            bool res = false;
            try {
                Log.Information("Get type platform");
                OperatingSystem os = System.Environment.OSVersion;

                // Windows platform IDs use the COM loader, while Unix and macOS use the Linux
                // loader.
                switch (os.Platform)
                {
                    case System.PlatformID.Win32NT:
                    case System.PlatformID.Win32S:
                    case System.PlatformID.Win32Windows:
                        OS = OSFamily.win_x86;
                        res = CreateObjectWindows();
                        break;
                    case System.PlatformID.Unix:
                    case System.PlatformID.MacOSX:
                        OS = OSFamily.linux_x86_64;
                        res = CreateObjectLinux();
                        break;
                    // Unknown platforms are treated as Windows, and the platform is logged as a
                    // fatal message.
                    default:
                        OS = OSFamily.win_x86;
                        res = CreateObjectWindows();
                        Log.Fatal("Unsupport OS > " + os.Platform.ToString());
                        break;
                }

                if (res)
                {
                    // Logging is switched off while the local log file is rotated and the driver's
                    // log path is set, then switched back on.
                    POSTerminal.LoggingOFF();

                    
                    this.PrepareFileLog(Path.Combine(PathToLogs, "ECR_SSI.txt"));
                    POSTerminal.PathToLogging(PathToLogs);
                    POSTerminal.LoggingON();

                    Logs.StartDeleteLogs(PathToLogs, "ECR_SSI_*.txt", DateTime.Now.Date.AddDays(-1 * Program.POSConfig.limitDaysLogs));
                }
            }
            catch (Exception ex)
            {
                // Only ErrorMessage is written here, so ErrorType keeps whatever an earlier
                // failure left in it.
                lastValidationError.ErrorMessage = ex.Message;
                Log.Fatal("Fatal: " + ex.Message);
            }
            return res;
        }

        bool CreateObjectWindows()
        {
            Log.Information("Load protocol driver for Windows ...");

            // GetTypeFromProgID returns null when the ProgID is not registered, and that case is
            // reported as a "driver" error without throwing.
            System.Type t = Type.GetTypeFromProgID("AxECR98.AxECRClass98");

            if (t == null)
            {
                lastValidationError.ErrorMessage = "Driver AxECR98.AxECRClass98 not installed.";
                lastValidationError.ErrorType = "driver";

                return false;
            }

            try
            {
                // Creates the COM instance; reading DLLVersion through dynamic dispatch also
                // checks that the object answers calls, and a failure there is caught below.
                POSTerminal = Activator.CreateInstance(t);

                Log.Information(string.Format("ECR98 vers. {0}", POSTerminal.DLLVersion));

            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);

                ex.ToString();

                lastValidationError.ErrorMessage = ex.Message;
                lastValidationError.ErrorType = "driver";

                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns false after logging, so on Unix or macOS CreateObject fails and
        /// DriverProtocolInstall throws DriverNotRegistered.
        /// </summary>
        bool CreateObjectLinux() {
            Log.Information("Load protocol driver for Linux ...");

            return false;
        }


        #endregion



        #region Events

        public delegate void OnOnMsgReceievedEventHandler(string status_message);

        /// <summary>
        /// Matches the OnTrxComplete handler below, which receives the authorization response code
        /// as an unsigned 16-bit value.
        /// </summary>
        public delegate void OnTrxCompleteEventHandler(ushort auth_resp_code);

        /// <summary>
        /// Builds a ResponseDTO by reading transaction properties from POSTerminal, so it requires
        /// CreateObject to have succeeded first.
        /// </summary>
        private void OnTrxComplete(ushort auth_resp_code)
        {


            ResponseDTO resp = new ResponseDTO();
            string txt = System.Convert.ToString(auth_resp_code);

            bool isAuthResp = false;
            bool isFileResp = false;
            bool isPNPResp = false;

            if (isAuthResp)
            {
                resp.amount = 0;
                resp.add_amount = 0;
            }
            else if (isFileResp)
            {
                isFileResp = false;

                // Indexes run from 1 to 6; each iteration asks the driver to load that report
                // entry and then reads its properties, but only index 1 copies the currency code
                // and amount.
                for (byte i = 1; i <= 6; i++)
                {
                    POSTerminal.PosGetMultiCurrencyReportByIndex(i);

                    switch (i)
                    {
                        case 1:
                            resp.currency_code = POSTerminal.CurrencyCode;
                            resp.amount = POSTerminal.LastTrxAmount;
                            break;
                        case 2:
                            break;
                    }

                }
            }
            else
            {
                // Default path: copies the amounts and the sales and refund counts from the
                // driver's last-transaction properties.
                resp.amount = POSTerminal.LastTrxAmount;
                resp.add_amount = POSTerminal.LastTrxAddAmount;
                resp.totals_debit_num = POSTerminal.SalesCount;
                resp.totals_cancelled_num = POSTerminal.RefundsCount;
            }

            if (isPNPResp)
            {
                isPNPResp = false;
            }
            if (isAuthResp)
            {
                isAuthResp = false;
                resp.rrn = POSTerminal.TrxRRN;
                resp.pan = POSTerminal.TrxPAN;
                resp.invoice_num = POSTerminal.InvoceNumber;
                resp.issuer_name = POSTerminal.IssuerName;
                resp.merchant_id = POSTerminal.MerchantId;
                resp.entry_mode = POSTerminal.PosEntryMode;
                resp.card_holder = POSTerminal.CardName;
                resp.terminal_id = POSTerminal.TerminalID;
            }
            // Receipt text and bank name are copied on every path, whichever branch ran above.
            resp.receipt = POSTerminal.Receipt;
            resp.bank_name = POSTerminal.NameBank;
        }


        private void OnMsgReceived(string status_message)
        {

        }

        #endregion

        /// <summary>
        /// Rotates the log once per day: a log last written on an earlier day is renamed to its
        /// base name plus that day as yyyyMMdd, for example ECR_SSI_yyyyMMdd.txt, which the
        /// ECR_SSI_*.txt cleanup pattern then matches.
        /// </summary>
        private void PrepareFileLog(string FileLog) {
            DateTime fDate = DateTime.Today;
            // For a missing file GetLastWriteTime returns a fixed placeholder time rather than
            // throwing, so the Exists check below is what decides.
            DateTime FileLastWriteTime = File.GetLastWriteTime(FileLog).Date;

            if (File.Exists(FileLog) && fDate != FileLastWriteTime) {
                string logDirectory = Path.GetDirectoryName(FileLog);
                string fileName = Path.GetFileNameWithoutExtension(FileLog);
                string extFile = Path.GetExtension(FileLog);
                try
                {
                    // Move fails if a file with the dated name already exists; that IOException is
                    // logged and the current log is left in place.
                    File.Move(FileLog, Path.Combine(logDirectory, String.Format("{0}_{1:yyyyMMdd}{2}", fileName, FileLastWriteTime, extFile)));
                }
                catch (ArgumentNullException argNullE) {
                    Log.Fatal("ArgumentNullException > " + argNullE.Message);
                }
                catch (ArgumentException argE) {
                    Log.Fatal(argE.Message ?? "");
                }
                catch (System.IO.PathTooLongException pLongE) {
                    Log.Fatal(pLongE.Message ?? "");
                }
                catch (System.IO.DirectoryNotFoundException dirNFE) {
                    Log.Fatal(dirNFE.Message ?? "");
                }
                catch (System.IO.IOException ioE) {
                    Log.Fatal(ioE.Message ?? "");
                }
                catch (System.UnauthorizedAccessException authE) {
                    Log.Fatal(authE.Message ?? "");
                }
                catch (System.NotSupportedException notSuppE) {
                    Log.Fatal(notSuppE.Message ?? "");
                }
                catch (System.Security.SecurityException secE) {
                    Log.Fatal(secE.Message ?? "");
                }
                catch (Exception e) {
                    // Any other exception is logged too, so a failed rotation never stops
                    // construction or CreateObject.
                    Log.Fatal("Exception > " + e.Message);
                }
            }
        }


        /// <summary>
        /// Reports driver status through a fresh POSDriver rather than the instance's POSTerminal,
        /// so it does not depend on CreateObject having run.
        /// </summary>
        public override Result DriverProtocolInformation()
        {
            Log.Information("Start run command \"DriverProtocolInformation\"");

            try {
                POSDriver POS = new POSDriver();

                if (POS == null)
                    return Result.Ok(new DriverProtocolSchema {
                        DriverInstalled = false,
                        DriverRegisterCommand = @"regsvr32 """ + Program.applicationPath + @"\AxECR98.dll"""
                    });

                // The version string comes from the POSDriver's posApi object.
                return Result.Ok(new DriverProtocolSchema {
                    DriverInstalled = true, Information = POS.posApi.DLLVersion
                });
            }
            catch (Exception e) {

                Log.Fatal("Exception > " + e.Message);
                // AdditionalData maps the exception into the code, message and description that
                // the failed Result carries instead of being thrown.
                var errorDesc = e.AdditionalData();

                return Result.Fail(new ErrorResponse {
                    success = false,
                    code = errorDesc.ErrorCode,
                    description = errorDesc.ErrorMessage,
                    error = errorDesc.ErrorDescription
                });
            }
        }

        /// <summary>
        /// Runs full detection each time, which also re-prepares logging, and fails with the
        /// message CreateObject stored.
        /// </summary>
        public override Result IsDriverInstalled()
        {
            if (!CreateObject())
            {
                return Result.Fail(this.lastValidationError.ErrorMessage);
            }

            return Result.Ok();
        }

        public override Result DriverProtocolInstall() {
            Log.Information("Start run command \"DriverProtocolInstall\"");
            try {
                // CreateObject finds whether the driver is registered and sets OS, which the
                // branch below reads.
                if (!CreateObject()) {
                    if (OS == OSFamily.win_x86) {
                        var prc = new ProcessRunner();
                        // The DLL path is wrapped in quotes so an application path containing
                        // spaces reaches regsvr32 as one argument; .Result blocks until the
                        // process task finishes.
                        var res = prc.StartProcess("regsvr32", @"""" + Program.applicationPath + @"\AxECR98.dll""", true).Result;

                        // Detection runs again after registration so POSTerminal is created; the
                        // outcome is reported by DriverProtocolInformation below.
                        CreateObject();
                    }
                    else {
                        // The thrown exception is caught below and returned as a failed Result
                        // carrying the OS name.
                        throw TerminalStatuses.DriverNotRegistered.GetServiceCommandException(OS.ToString());
                    }
                }
                // Reached both when the driver was already present and after a registration
                // attempt.
                return this.DriverProtocolInformation();
            }
            catch (Exception e) {
                Log.Fatal("Exception > " + e.Message);
                var errorDesc = e.AdditionalData();

                return Result.Fail(new ErrorResponse {
                    success = false,
                    code = errorDesc.ErrorCode,
                    description = errorDesc.ErrorMessage,
                    error = errorDesc.ErrorDescription
                });
            }
        }


        /// <summary>
        /// Перевіряємо, чи доступний ППІ
        /// </summary>
        public override Result GetTerminalInfo() {
            // Unlike the financial commands, errors here are returned as a failed Result rather
            // than thrown.
            Log.Information("Start run command \"GetTerminalInfo\"");
            Result result = null;

            try {
                POSDriver POS = new POSDriver {
                    logName = this.PathToLogs,
                    connectProperty = deviceDTO.properties
                };

                // The CommandBlock is disposed when this block ends, including when the driver
                // call throws.
                using (CommandBlock command = new CommandBlock(POS)) {
                    var terminalInfo = command.POSTerminal.PosGetInfo();

                    // A null or empty info string from the terminal counts as
                    // CommandExecutionError.
                    if (string.IsNullOrEmpty(terminalInfo))
                        result = Result.Fail(new ErrorResponse() {
                            success = false,
                            code = TerminalStatuses.CommandExecutionError.Code(),
                            description = TerminalStatuses.CommandExecutionError.Description(lang) ?? "",
                            error = TerminalStatuses.CommandExecutionError.DescriptionAdditional(lang)
                        });
                    else
                        result = Result.Ok(new BaseResponseDTO() { success = true, result = new ResponseDTO() { terminal_info = terminalInfo } });
                }
            }
            catch (Exception e) {
                Log.Fatal("Exception > " + e.Message);
                var errorDesc = e.AdditionalData();

                result = Result.Fail(new ErrorResponse {
                    success = false,
                    code = errorDesc.ErrorCode,
                    description = errorDesc.ErrorMessage,
                    error = errorDesc.ErrorDescription
                });
            }

            return result;
        }

        /// <summary>
        /// Runs one command through the terminal and logs its response; any exception is rethrown
        /// as ServiceCommandsExceptions.
        /// </summary>
        public override Merchants GetMerchants()
        {
            Log.Information("Start run command \"GetMerchants\"");

            List<Merchant> merchants = new List<Merchant>();

            try {
                POSDriver POS = new POSDriver {
                    logName = this.PathToLogs,
                    connectProperty = deviceDTO.properties
                };

                using (CommandBlock command = new CommandBlock(POS)) {

                    // Set before the driver call so that GetResponse waits for the terminal's
                    // confirmation.
                    command.waitConfirm = true;
                    command.POSTerminal.PosGetLastReceiptNum(2);

                    var response = command.GetResponse();
                    if (response.success == false) {
                        response.code = TerminalStatuses.CommandExecutionError.Code();
                        response.error = string.Format("{0} > Response code = {1}", TerminalStatuses.CommandExecutionError.Description(lang), command.responseCode);
                        response.error = TerminalStatuses.CommandExecutionError.DescriptionAdditional(lang);
                    }

                    // The response is only logged as JSON; nothing from it is copied into the
                    // returned Merchants.
                    Log.Debug(Newtonsoft.Json.JsonConvert.SerializeObject(response) ?? "");
                }
            }
            catch (Exception e) {
                Log.Fatal("Exception > " + e.Message);
                var errorDesc = e.AdditionalData();

                throw new ServiceCommandsExceptions(errorDesc.ErrorCode, errorDesc.ErrorMessage, errorDesc.ErrorDescription);
            }

            return new Merchants() { merchants = merchants.ToArray() };
        }

        /// <summary>
        /// Amounts arrive in minor units; the purchase runs with the parsed merchant id, and a
        /// failed response is still returned, carrying CommandExecutionError codes.
        /// </summary>
        public override BaseResponseDTO Purchase(PerformPurchaseDTO value)
        {

            Log.Information("Start run command \"Purchase\"");

            BaseResponseDTO resp = null;

            try {
                POSDriver POS = new POSDriver {
                    logName = this.PathToLogs,
                    connectProperty = deviceDTO.properties,
                    isConfirmEnabled = deviceDTO.type == DeviceType.teldelio ? false : true
                };

                using (CommandBlock command = new CommandBlock(POS)) {
                    // Extends the driver's purchase timeout before the call; the unit is whatever
                    // the driver defines.
                    command.POSTerminal.SetPurchTimeout(120);

                    // A blank merchant_id falls back to the configured MerchantId; the value must
                    // parse as a byte, so "3" works while "300" or "abc" fail and lead to the
                    // ArgumentError below.
                    if (byte.TryParse(string.IsNullOrWhiteSpace(value.merchant_id) ? this.deviceDTO.properties.MerchantId : value.merchant_id.Trim(), out byte merchantId)) {
                        command.waitConfirm = true;

                        // Dividing by 100.0 keeps the fraction: an amount of 12345 becomes 123.45,
                        // where integer division would give 123.
                        command.POSTerminal.PosPurchaseMer(value.amount / 100.0, value.discount / 100.0, merchantId);

                        // FinTrx: true asks GetResponse for a financial-transaction response.
                        resp = command.GetResponse(FinTrx: true);

                        // A zero txn_type left by the driver is replaced with this command's fixed
                        // code, 1 here, while a nonzero value is kept.
                        if (resp.success) {
                            if ((resp.result != null) && (resp.result.txn_type == 0))
                                resp.result.txn_type = 1;
                        }
                        else {
                            resp.code = TerminalStatuses.CommandExecutionError.Code();
                            resp.error = string.Format("{0} > Response code = {1}", TerminalStatuses.CommandExecutionError.Description(lang), command.responseCode);
                            resp.error = TerminalStatuses.CommandExecutionError.DescriptionAdditional(lang);
                        }
                    }
                    else {
                        // The message quotes the configured MerchantId even when the caller's
                        // merchant_id was the one that failed to parse.
                        throw new ServiceCommandsExceptions(TerminalStatuses.ArgumentError.Code(), TerminalStatuses.ArgumentError.Description(lang) + @" > MerchantID = """ + this.deviceDTO.properties.MerchantId + @"""",
                            TerminalStatuses.ArgumentError.DescriptionAdditional(lang));
                    }
                }
            }
            catch (Exception e) {
                Log.Fatal("Exception > " + e.Message);
                var errorDesc = e.AdditionalData();

                // The outer catch also catches the ArgumentError thrown above, so every failure
                // leaves this method as a new ServiceCommandsExceptions built through
                // AdditionalData.
                throw new ServiceCommandsExceptions(errorDesc.ErrorCode, errorDesc.ErrorMessage, errorDesc.ErrorDescription);
            }

            return resp;

        }

        /// <summary>
        /// Refunds by RRN with the same merchant fallback, amount scaling and error mapping as
        /// Purchase.
        /// </summary>
        public override BaseResponseDTO Refund(PerformVoidDTO value) {
            Log.Information("Start run command \"Refund\"");

            BaseResponseDTO resp = null;

            try {
                POSDriver POS = new POSDriver {
                    logName = this.PathToLogs,
                    connectProperty = deviceDTO.properties,
                    isConfirmEnabled = deviceDTO.type == DeviceType.teldelio ? false : true
                };

                using (CommandBlock command = new CommandBlock(POS)) {
                    command.POSTerminal.SetPurchTimeout(120);

                    if (byte.TryParse(string.IsNullOrWhiteSpace(value.merchant_id) ? this.deviceDTO.properties.MerchantId : value.merchant_id.Trim(), out byte merchantId)) {
                        command.waitConfirm = true;

                        // The RRN is copied to a local because the driver method takes it by
                        // reference and may write to it; value.rrn is not updated.
                        string rrn = value.rrn;
                        command.POSTerminal.PosRefundRRNMer(ref rrn, value.amount / 100d, merchantId);

                        resp = command.GetResponse(FinTrx: true);

                        if (resp.success) {
                            // A zero txn_type becomes 2 for refunds.
                            if ((resp.result != null) && (resp.result.txn_type == 0))
                                resp.result.txn_type = 2;
                        }
                        else {
                            resp.code = TerminalStatuses.CommandExecutionError.Code();
                            resp.error = string.Format("{0} > Response code = {1}", TerminalStatuses.CommandExecutionError.Description(lang), command.responseCode);
                            resp.error = TerminalStatuses.CommandExecutionError.DescriptionAdditional(lang);
                        }
                    }
                    else {
                        throw new ServiceCommandsExceptions(TerminalStatuses.ArgumentError.Code(), TerminalStatuses.ArgumentError.Description(lang) + @" > MerchantID = """ + this.deviceDTO.properties.MerchantId + @"""",
                            TerminalStatuses.ArgumentError.DescriptionAdditional(lang));
                    }
                }
            }
            catch (Exception e) {

                Log.Fatal("Exception > " + e.Message);
                var errorDesc = e.AdditionalData();

                throw new ServiceCommandsExceptions(errorDesc.ErrorCode, errorDesc.ErrorMessage, errorDesc.ErrorDescription);
            }

            return resp;
        }

        /// <summary>
        /// Prints the X report for one merchant; the merchant_id parameter follows the same blank
        /// fallback and byte parsing as Purchase.
        /// </summary>
        public override BaseResponseDTO PrintBatchJournal(string merchant_id = "")
        {
            Log.Information("Start run command \"PrintBatchJournal\"");

            BaseResponseDTO resp = null;

            try {
                POSDriver POS = new POSDriver {
                    logName = this.PathToLogs,
                    connectProperty = deviceDTO.properties
                };

                using (CommandBlock command = new CommandBlock(POS)) {

                    if (byte.TryParse(string.IsNullOrWhiteSpace(merchant_id) ? this.deviceDTO.properties.MerchantId : merchant_id.Trim(), out byte merchantId)) {

                        command.waitConfirm = true;
                        // No timeout is set for this call, unlike Purchase and Refund.
                        command.POSTerminal.PosXReceiptPRN(merchantId);

                        resp = command.GetResponse();

                        if (resp.success) {
                            // A zero txn_type becomes 10 for this report.
                            if ((resp.result != null) && (resp.result.txn_type == 0))
                                resp.result.txn_type = 10;
                        }
                        else {
                            resp.code = TerminalStatuses.CommandExecutionError.Code();
                            resp.error = string.Format("{0} > Response code = {1}", TerminalStatuses.CommandExecutionError.Description(lang), command.responseCode);
                            resp.error = TerminalStatuses.CommandExecutionError.DescriptionAdditional(lang);
                        }
                    }
                    else {
                        throw new ServiceCommandsExceptions(TerminalStatuses.ArgumentError.Code(), TerminalStatuses.ArgumentError.Description(lang) + @" > MerchantID = """ + this.deviceDTO.properties.MerchantId + @"""",
                            TerminalStatuses.ArgumentError.DescriptionAdditional(lang));
                    }
                }
            }
            catch (Exception e) {
                Log.Fatal("Exception > " + e.Message);

                var errorDesc = e.AdditionalData();

                throw new ServiceCommandsExceptions(errorDesc.ErrorCode, errorDesc.ErrorMessage, errorDesc.ErrorDescription);
            }

            return resp;
        }

        /// <summary>
        /// Runs settlement for one merchant with the same parsing and error handling as
        /// PrintBatchJournal.
        /// </summary>
        public override BaseResponseDTO Settlement(string merchant_id = "")
        {

            Log.Information("Start run command \"Settlement\"");

            BaseResponseDTO resp = null;

            try {
                POSDriver POS = new POSDriver {
                    logName = this.PathToLogs,
                    connectProperty = deviceDTO.properties
                };

                using (CommandBlock command = new CommandBlock(POS)) {

                    if (byte.TryParse(string.IsNullOrWhiteSpace(merchant_id) ? this.deviceDTO.properties.MerchantId : merchant_id.Trim(), out byte merchantId)) {

                        command.waitConfirm = true;
                        command.POSTerminal.PosSettleMer(merchantId);

                        resp = command.GetResponse();

                        if (resp.success) {
                            // A zero txn_type becomes 6 for settlement.
                            if ((resp.result != null) && (resp.result.txn_type == 0))
                                resp.result.txn_type = 6;
                        }
                        else {
                            resp.code = TerminalStatuses.CommandExecutionError.Code();
                            resp.error = string.Format("{0} > Response code = {1}", TerminalStatuses.CommandExecutionError.Description(lang), command.responseCode);
                            resp.error = TerminalStatuses.CommandExecutionError.DescriptionAdditional(lang);
                        }
                    }
                    else {
                        throw new ServiceCommandsExceptions(TerminalStatuses.ArgumentError.Code(), TerminalStatuses.ArgumentError.Description(lang) + @" > MerchantID = """ + this.deviceDTO.properties.MerchantId + @"""", 
                            TerminalStatuses.ArgumentError.DescriptionAdditional(lang));
                    }
                }
            }
            catch (Exception e) {
                Log.Fatal("Exception > " + e.Message);

                var errorDesc = e.AdditionalData();

                throw new ServiceCommandsExceptions(errorDesc.ErrorCode, errorDesc.ErrorMessage, errorDesc.ErrorDescription);
            }

            return resp;
        }

    }

}
