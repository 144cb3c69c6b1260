/*
 * Exposes the terminal operations of the POS interface by running each one as an action on a fresh
 * CommandBlock built from the device properties, which is disposed when done. A Purchase or Refund
 * that fails with NoConnectionWithHost polls GetResultByUid with the transaction uid to recover
 * the outcome. Purchase, Refund and Void fill a zero transaction type with their own value. Refund
 * and Void hand off to each other depending on whether an RRN or an invoice number is supplied,
 * and the totals and settlement calls map to report actions.
 */
using CommonClasses;
using POSServer.Interface;
using POSServer.POSTerminals.SSI.ECR;
using RestSharp;
using Serilog;
using System;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.IO.Ports;
using System.Net.Http;
using System.Threading;

namespace POSServer.POSTerminals.SSI
{
    internal class JSON : POSInterfaceBase
    {
        private readonly bool _NeedReconnect = true; // true - подключение создается и закрывается на каждую транзакцию, false - подключение в одном соединении до закрытия приложения
        /// <summary>
        /// Its properties are given to every CommandBlock; when no device is set, null is passed
        /// instead.
        /// </summary>
        private DeviceDTO deviceDTO;
        private readonly string SentryPointLog = "https://SENTRY_KEY@sentry.example/17"; //POS компоненты
        private readonly string lang = "ua";
        private string PathToLogs = null;
        /// <summary>
        /// Static, so every instance shares the logger that was last assigned in a constructor.
        /// </summary>
        private static Serilog.ILogger logger;
        public override string LogFileName => "ssijson";

        internal JSON(DeviceDTO deviceConfig, string pathToLogs = null)
        {
            deviceDTO = deviceConfig;
            PathToLogs = pathToLogs;
            var pathLog = Path.Combine(pathToLogs, "ssijson" + $"_{DateTime.Now.ToString("yyyyMMdd")}" + ".log");
            // CommandBlocks receive this logger, while the methods below also write through the
            // base Logger directly.
            logger = base.Logger;
        }

        public override Result GetTerminalInfo()
        {
            logger.Information("Start run command \"GetTerminalInfo\"");
            // Returns the command's Result as it is, without converting it to a BaseResponseDTO.
            using (CommandBlock cb = new CommandBlock(deviceDTO?.properties, _NeedReconnect, logger))
                return cb.RunCommand(Action.GetTerminalInfo);
        }

        public override BaseResponseDTO Purchase(PerformPurchaseDTO value)
        {
            Logger.Information("Start run command \"Purchase\"");
            BaseResponseDTO result = new BaseResponseDTO()
            {
                success = false,
                code = TerminalStatuses.ValueIsNullOrEmpty.Code(),
                error = TerminalStatuses.ValueIsNullOrEmpty.Description(lang),
                msg = TerminalStatuses.ValueIsNullOrEmpty.DescriptionAdditional(lang)
            };
            using (CommandBlock cb = new CommandBlock(deviceDTO?.properties, _NeedReconnect, logger))
            {
                // Amount and discounted amount are sent as text, along with a fixed currency value
                // and the transaction uid that a later GetResultByUid lookup needs.
                result = cb.RunCommand(Action.Purchase, value.step,
                        new Parameters { { "transAmount", value.amount.ToString() }, { "transCurrency", "980" }, { "merchantId", value.merchant_id }, { "discountedAmount", value.discountedAmount.ToString() }, { "transactionUid", value.id }
                    }).ToBaseResponseDTO();
                // Only a lost connection triggers recovery: the same CommandBlock asks the
                // terminal for the outcome by uid. At most 8 lookups are made, 3 s apart, for no
                // more than 21 s of waiting. The first successful lookup ends the loop, and its
                // response replaces the failure only when it carries a result.
                if (!result.success && result.code == TerminalStatuses.NoConnectionWithHost.Code())
                {
                    int retries = 7;
                    bool polling = true;
                    while (polling)
                    {
                        Logger.Information("Start run command \"GetResultByUid\"");
                        Result GetResultByUidResult = cb.RunCommand(Action.GetResultByUid,
                            new Parameters { { "transactionUid", value.id } });
                        if (GetResultByUidResult.Success)
                        {
                            var GetResultByUidDTO = GetResultByUidResult.ToBaseResponseDTO();
                            if (GetResultByUidDTO?.result != null)
                                result = GetResultByUidDTO;
                            polling = false;
                        };
                        // The counter drops after each lookup, from 7 to 6 after the first; the
                        // eighth lookup takes it to -1 and ends the loop with no further pause.
                        retries--;
                        if (polling && retries >= 0)
                            Thread.Sleep(3000);
                        else
                            polling = false;
                    }
                }
                // A zero transaction type from the terminal is replaced with 1, the purchase
                // value.
                if (result?.result != null && result.result.txn_type == 0)
                    result.result.txn_type = 1; //purchase
            }
            return result;
        }

        public override BaseResponseDTO Refund(PerformVoidDTO value)
        {
            Logger.Information("Start run command \"Refund\"");
            // Without an RRN but with an invoice number, the refund is done as a void. Void hands
            // back only when its invoice number is empty, so the two methods never pass the same
            // request back and forth.
            if (string.IsNullOrWhiteSpace(value.rrn) && !string.IsNullOrWhiteSpace(value.invoicenum))
                return Void(value);
            BaseResponseDTO result = new BaseResponseDTO()
            {
                success = false,
                code = TerminalStatuses.ValueIsNullOrEmpty.Code(),
                error = TerminalStatuses.ValueIsNullOrEmpty.Description(lang),
                msg = TerminalStatuses.ValueIsNullOrEmpty.DescriptionAdditional(lang)
            };
            using (CommandBlock cb = new CommandBlock(deviceDTO?.properties, _NeedReconnect, logger))
            {
                Parameters parameters = new Parameters{
                        { "transAmount", value.amount.ToString() }, { "transCurrency", "980" }, { "rrn", value.rrn }, { "merchantId", value.merchant_id }, { "transactionUid", value.id }
                    };
                // The authorisation code is sent only when one is given.
                if (!string.IsNullOrWhiteSpace(value.auth_code))
                    parameters.Add("authCode", value.auth_code);
                result = cb.RunCommand(Action.Refund, parameters).ToBaseResponseDTO();
                if (!result.success && result.code == TerminalStatuses.NoConnectionWithHost.Code())
                {
                    int retries = 7;
                    bool polling = true;
                    // The lookup needs only the uid; the polling below follows the same count and
                    // pauses as in Purchase.
                    parameters = new Parameters { { "transactionUid", value.id } };
                    while (polling)
                    {
                        Logger.Information("Start run command \"GetResultByUid\"");
                        Result GetResultByUidResult = cb.RunCommand(Action.GetResultByUid, parameters);
                        if (GetResultByUidResult.Success)
                        {
                            var GetResultByUidDTO = GetResultByUidResult.ToBaseResponseDTO();
                            if (GetResultByUidDTO?.result != null)
                                result = GetResultByUidDTO;
                            polling = false;
                        };
                        retries--;
                        if (polling && retries >= 0)
                            Thread.Sleep(3000);
                        else
                            polling = false;
                    }
                }
                // A zero transaction type is replaced with 2, the refund value.
                if (result?.result != null && result.result.txn_type == 0)
                    result.result.txn_type = 2; //refund
            }
            return result;
        }

        public override BaseResponseDTO Void(PerformVoidDTO value)
        {
            Logger.Information("Start run command \"Void\"");
            // Mirrors the check in Refund: with an RRN but no invoice number, the void is done as
            // a refund.
            if (string.IsNullOrWhiteSpace(value.invoicenum) && !string.IsNullOrWhiteSpace(value.rrn))
                return Refund(value);
            BaseResponseDTO result = new BaseResponseDTO()
            {
                success = false,
                code = TerminalStatuses.ValueIsNullOrEmpty.Code(),
                error = TerminalStatuses.ValueIsNullOrEmpty.Description(lang),
                msg = TerminalStatuses.ValueIsNullOrEmpty.DescriptionAdditional(lang)
            };
            using (CommandBlock cb = new CommandBlock(deviceDTO?.properties, _NeedReconnect, logger))
            {
                // A void is identified only by its invoice number; no amount or uid is sent, and
                // no lookup by uid follows a lost connection.
                result = cb.RunCommand(Action.Void,
                    new Parameters { { "invoiceNum", value.invoicenum }
                    }).ToBaseResponseDTO();
                // A zero transaction type is replaced with 3, the void value.
                if (result?.result != null && result.result.txn_type == 0)
                    result.result.txn_type = 3; //void
            }
            return result;
        }

        public override BaseResponseDTO GetBatchTotals(string merchant_id = "")
        {
            Logger.Information($"Start run command \"GetBatchTotals({merchant_id})\"");
            BaseResponseDTO result = new BaseResponseDTO()
            {
                success = false,
                code = TerminalStatuses.ValueIsNullOrEmpty.Code(),
                error = TerminalStatuses.ValueIsNullOrEmpty.Description(lang),
                msg = TerminalStatuses.ValueIsNullOrEmpty.DescriptionAdditional(lang)
            };
            using (CommandBlock cb = new CommandBlock(deviceDTO?.properties, _NeedReconnect, logger))
            {
                // Batch totals come from the X report, with the detailed-report flag set.
                result = cb.RunCommand(Action.XReport,
                        new Parameters { { "merchantId", merchant_id }, { "isDetailReport", true } }).ToBaseResponseDTO();
            }
            return result;
        }

        public override BaseResponseDTO PrintBatchTotals(string merchant_id = "")
        {
            Logger.Information($"Start run command \"PrintBatchTotals({merchant_id})\"");
            // Printing totals runs the same X report as GetBatchTotals and returns its result.
            return GetBatchTotals(merchant_id);
        }

        public override BaseResponseDTO Settlement(string merchant_id = "")
        {
            Logger.Information($"Start run command \"Settlement({merchant_id})\"");
            BaseResponseDTO result = new BaseResponseDTO()
            {
                success = false,
                code = TerminalStatuses.ValueIsNullOrEmpty.Code(),
                error = TerminalStatuses.ValueIsNullOrEmpty.Description(lang),
                msg = TerminalStatuses.ValueIsNullOrEmpty.DescriptionAdditional(lang)
            };
            using (CommandBlock cb = new CommandBlock(deviceDTO?.properties, _NeedReconnect, logger))
            {
                // Settlement runs the Z report, also with the detailed-report flag set.
                result = cb.RunCommand(Action.ZReport,
                        new Parameters { { "merchantId", merchant_id }, { "isDetailReport", true } }).ToBaseResponseDTO();
            }
            return result;
        }

        public override BaseResponseDTO PrintLastSettleCopy(string merchant_id = "")
        {
            Logger.Information($"Start run command \"PrintLastSettleCopy({merchant_id})\"");
            BaseResponseDTO result = new BaseResponseDTO()
            {
                success = false,
                code = TerminalStatuses.ValueIsNullOrEmpty.Code(),
                error = TerminalStatuses.ValueIsNullOrEmpty.Description(lang),
                msg = TerminalStatuses.ValueIsNullOrEmpty.DescriptionAdditional(lang)
            };
            using (CommandBlock cb = new CommandBlock(deviceDTO?.properties, _NeedReconnect, logger))
            {
                // The last settlement copy is fetched with no merchant filter; merchant_id is used
                // only in the log line.
                result = cb.RunCommand(Action.GetLastReportReceipt).ToBaseResponseDTO();
            }
            return result;
        }
    }
}
