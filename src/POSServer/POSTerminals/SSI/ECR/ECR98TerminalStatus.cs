/*
 * Translates terminal response codes into the shared TerminalStatuses values that supply error
 * codes and texts. The numeric overload is a fixed table in which several codes share one status
 * and any unlisted code becomes Error. The string overload parses the text and defers to the
 * numeric one, so text that is not an unsigned number also becomes Error. CommandBlock uses the
 * string form for ping results and the numeric form for transaction results.
 */
using AXECR98Lib;
using CommonClasses;
using POSServer.Interface;
using Serilog;
using System.Runtime.CompilerServices;

namespace POSServer.POSTerminals.SSI.ECR
{
    static class ECR98TerminalStatus
    {
        /// <summary>
        /// Code 0 is the only code that yields Success, and callers use that as their success test.
        /// </summary>
        public static TerminalStatuses GetTerminalStatus(uint resp_code)
        {
            // None is never returned, because every listed case and the default branch overwrite
            // it.
            TerminalStatuses result = TerminalStatuses.None;

            switch (resp_code)
            {
                case 0:
                    result = TerminalStatuses.Success;
                    break;
                case 1:
                    result = TerminalStatuses.ContactIssuingBank;
                    break;
                case 2:
                    result = TerminalStatuses.NeedsTelephoneAuthorisation;
                    break;
                case 3:
                    result = TerminalStatuses.FormatError;
                    break;
                case 4:
                    result = TerminalStatuses.RetainCard;
                    break;
                case 5:
                    result = TerminalStatuses.AuthorisationDeclined;
                    break;
                case 8:
                    result = TerminalStatuses.ServiceWithIdentification;
                    break;
                case 12:
                    result = TerminalStatuses.InvalidTransaction;
                    break;
                case 13:
                    result = TerminalStatuses.EnteredIncorrectlyAmount;
                    break;
                case 14:
                    result = TerminalStatuses.InvalidCard;
                    break;
                case 15:
                    result = TerminalStatuses.NoSuchIssuer;
                    break;
                case 17:
                    result = TerminalStatuses.RefusalOfClient;
                    break;
                // Code 20 maps to VerificationFault; CommandBlock.OnTrxComplete also skips its
                // confirm step for this code.
                case 20:
                    result = TerminalStatuses.VerificationFault;
                    break;
                case 21:
                    result = TerminalStatuses.NoAction;
                    break;
                case 30:
                    result = TerminalStatuses.IncorrectFormat;
                    break;
                // Code 31 shares NoSuchIssuer with code 15.
                case 31:
                    result = TerminalStatuses.NoSuchIssuer;
                    break;
                case 32:
                    result = TerminalStatuses.PartiallyCompleted;
                    break;
                case 33:
                    result = TerminalStatuses.CardExpired;
                    break;
                case 37:
                    result = TerminalStatuses.CallIssuingBank;
                    break;
                case 38:
                    result = TerminalStatuses.NoMoreAttemptsEnterPINCode;
                    break;
                case 41:
                    result = TerminalStatuses.LostCard;
                    break;
                case 43:
                    result = TerminalStatuses.StolenCard;
                    break;
                case 51:
                    result = TerminalStatuses.InsufficientFundsOnAccount;
                    break;
                case 52:
                    result = TerminalStatuses.NonVerifyingAccount;
                    break;
                // Code 54 shares CardExpired with code 33.
                case 54:
                    result = TerminalStatuses.CardExpired;
                    break;
                case 55:
                    result = TerminalStatuses.IncorrectPINCode;
                    break;
                case 57:
                    result = TerminalStatuses.TransactionMeansOfPaymentIsNotAllowed;
                    break;
                // Codes 57 and 58 both map to TransactionMeansOfPaymentIsNotAllowed.
                case 58:
                    result = TerminalStatuses.TransactionMeansOfPaymentIsNotAllowed;
                    break;
                case 61:
                    result = TerminalStatuses.WithdrawalLimitHasBeenExceeded;
                    break;
                case 62:
                    result = TerminalStatuses.ProhibitedMeansOfPayment;
                    break;
                case 65:
                    result = TerminalStatuses.AccountTransactionLimitHasBeenExceeded;
                    break;
                case 66:
                    result = TerminalStatuses.ContactAcquiringBank;
                    break;
                case 67:
                    result = TerminalStatuses.MeansOfPaymentWasWithdrawnFromATM;
                    break;
                case 68:
                    result = TerminalStatuses.AnswerReceivedTooLate;
                    break;
                // Code 75 shares NoMoreAttemptsEnterPINCode with code 38.
                case 75:
                    result = TerminalStatuses.NoMoreAttemptsEnterPINCode;
                    break;
                case 76:
                    result = TerminalStatuses.PreviousMessageNotFound;
                    break;
                case 77:
                    result = TerminalStatuses.DataDoesNotMatchOriginal;
                    break;
                case 81:
                    result = TerminalStatuses.ErrorInPINCodeCipher;
                    break;
                case 82:
                    result = TerminalStatuses.InvalidCVV;
                    break;
                case 85:
                    result = TerminalStatuses.NoReasonToRefuse;
                    break;
                case 91:
                    result = TerminalStatuses.NoConnectionWithIssuingBank;
                    break;
                case 92:
                    result = TerminalStatuses.RequestFailed;
                    break;
                case 94:
                    result = TerminalStatuses.TransmissionDuplication;
                    break;
                case 96:
                    result = TerminalStatuses.SystemError;
                    break;
                // Any code not listed, including gaps such as 6 or 95, becomes the generic Error
                // status rather than None.
                default:
                    result = TerminalStatuses.Error;
                    break;
            }
            return result;
        }

        public static TerminalStatuses GetTerminalStatus(string resp_code)
        {
            uint result_uint;
            // uint.TryParse with default styles accepts surrounding whitespace, a plus sign and
            // leading zeros, so " 05 " maps like 5. Null, empty text, a negative number, a
            // fraction or a value above uint.MaxValue fail to parse and give Error.
            if(uint.TryParse(resp_code, out result_uint))
                return GetTerminalStatus(result_uint);
            return TerminalStatuses.Error;
        }
    }
}
