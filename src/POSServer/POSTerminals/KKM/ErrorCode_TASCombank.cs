/*
 * Translates the text result code that the card terminal reports after a transaction into a
 * TerminalStatuses value with one static switch. Several codes collapse onto the same status, so
 * the returned value does not always tell which code came back. Any code that is not listed,
 * including null, gives ResultCodeIsUnknown. The method keeps no state, so it can be called from
 * anywhere without setup.
 */
using POSServer.Interface;

namespace POSServer.POSTerminals.KKM
{
    class ErrorCode_TASCombank
    {
        /// <summary>
        /// Обработка полученного результата с транзакции
        /// </summary>
        /// <param name="code">Код возврата    - с таблицей статусов</param>
        /// <returns>TerminalStatuses - статус с таблицей статусов</returns>
        public static TerminalStatuses GetTerminalStatus(string code)
        {
            var tr = TerminalStatuses.ResultCodeIsUnknown;
            // A string switch matches exact, case-sensitive text with no trimming: "ok" or " 00"
            // fall through to default, and a null code matches no label and also lands in default.
            switch (code)
            {
                // Four spellings count as approval: the words "OK" and "OFF" and the zero codes
                // "00" and "000". For example, "000" gives Success, while "0" reaches default and
                // gives ResultCodeIsUnknown.
                case "OK":
                case "OFF":
                case "00":
                case "000": tr = TerminalStatuses.Success; break;
                case "01": tr = TerminalStatuses.ContactCardIssuer; break;
                case "02": tr = TerminalStatuses.SelectAccount; break;
                // Both "03" and "30" give FormatError, so a caller cannot tell these two codes
                // apart from the returned status.
                case "03": tr = TerminalStatuses.FormatError; break;
                case "05": tr = TerminalStatuses.ExternalDecline; break;
                case "07": tr = TerminalStatuses.ExternalDeclineSpecial; break;
                case "10": tr = TerminalStatuses.PartialApproval; break;
                case "11": tr = TerminalStatuses.InvalidMerchant; break;
                case "12": tr = TerminalStatuses.InvalidTransaction; break;
                case "13": tr = TerminalStatuses.MerchantLimitExceeded; break;
                case "14": tr = TerminalStatuses.InvalidTrack2; break;
                case "16": tr = TerminalStatuses.ClosedAccount; break;
                case "17": tr = TerminalStatuses.BlockedFirstUsedTemporarilyBlocked; break;
                case "22": tr = TerminalStatuses.SelectBill; break;
                case "23": tr = TerminalStatuses.PinRequired; break;
                case "24": tr = TerminalStatuses.AdditionalAuthenticationRequired; break;
                case "25": tr = TerminalStatuses.WeakPin; break;
                case "26": tr = TerminalStatuses.InvalidPinReentersAllowed; break;
                case "30": tr = TerminalStatuses.FormatError; break;
                // Codes "39", "52" and "53" all collapse to IneligibleTransactionAccount.
                case "39": tr = TerminalStatuses.IneligibleTransactionAccount; break;
                case "40": tr = TerminalStatuses.TransactionNotSupported; break;
                case "41": tr = TerminalStatuses.LostCard; break;
                case "43": tr = TerminalStatuses.StolenCard; break;
                case "51": tr = TerminalStatuses.InsufficientFundsOnAccount; break;
                case "52": tr = TerminalStatuses.IneligibleTransactionAccount;  break;
                case "53": tr = TerminalStatuses.IneligibleTransactionAccount; break;
                case "54": tr = TerminalStatuses.CardExpired; break;
                // "55" and "75" share NoMoreAttemptsEnterPINCode, so both report exhausted PIN
                // attempts the same way.
                case "55": tr = TerminalStatuses.NoMoreAttemptsEnterPINCode; break;
                case "58": tr = TerminalStatuses.InvalidProcessingCode; break;
                case "62": tr = TerminalStatuses.WrongMAC; break;
                case "65": tr = TerminalStatuses.UsesLimitExceeded; break;
                case "75": tr = TerminalStatuses.NoMoreAttemptsEnterPINCode; break;
                case "78": tr = TerminalStatuses.OriginalRequestNotFound; break;
                case "79": tr = TerminalStatuses.BadCVV2; break;
                case "81": tr = TerminalStatuses.WrongCustomerInformationFormat; break;
                case "82": tr = TerminalStatuses.PrepaidCodeNotFound; break;
                case "83": tr = TerminalStatuses.CustomerConfirmationRequested; break;
                case "89": tr = TerminalStatuses.InvalidTerminalId; break;
                case "91": tr = TerminalStatuses.DestinationNotAvailable; break;
                case "92": tr = TerminalStatuses.RoutingError; break;
                case "94": tr = TerminalStatuses.TransmissionDuplication; break;
                case "95": tr = TerminalStatuses.ReconcileError; break;
                case "96": tr = TerminalStatuses.SystemError; break;
                // The three-character ER codes and the two-character Z codes are matched
                // literally, like the numeric ones. For example, "ER3" yields
                // ServiceErrorNoConnection and "Z2" yields DeclinedDuringVoiceReferral.
                case "ERR": tr = TerminalStatuses.Error; break;
                case "ER1": tr = TerminalStatuses.ErrorBeforeFirstCryptogramGeneration; break;
                case "ER2": tr = TerminalStatuses.ErrorDuringFirstCryptogramGeneration; break;
                case "ER3": tr = TerminalStatuses.ServiceErrorNoConnection; break;
                case "ER4": tr = TerminalStatuses.ErrorCannotGetCycleNumber; break;
                case "Z1": tr = TerminalStatuses.DeclinedOfflineFirstCryptogram; break;
                case "Z2": tr = TerminalStatuses.DeclinedDuringVoiceReferral; break;
                case "Z3": tr = TerminalStatuses.DeclinedOfflineSecondCryptogram; break;
                case "Y1": break;
                case "Y2": break;
                case "Y3": break;
                // Codes that are absent from the table, such as "04" or "99", end up here.
                default: tr = TerminalStatuses.ResultCodeIsUnknown; break; //неизвестная ошибка
            }

            return tr;
        }
    }
}
