/*
 * Builds the bank part of an analytics event from a payment response. The extension method pairs a
 * ResponseDTO with the id of the device that produced it. The constructor then copies the
 * response's acquirer, amount, bank, card, payment system, provider, rrn, terminal and transaction
 * type fields one to one.
 */
using CommonClasses;
using POSServer.DataStorage;

namespace POSServer.AnaliticServices
{
    static class BankTransaction
    {
        public static BankTransactionDTO GetBankTransaction(this ResponseDTO responseDTO, string device_id)
        { 
            return new BankTransactionDTO(device_id, responseDTO);
        }
    }

    public class BankTransactionDTO
    {
        /// <summary>
        /// Leaves every field at its default and operation_type at "unknown" unless txn_type is set
        /// afterwards.
        /// </summary>
        public BankTransactionDTO() {}
        public BankTransactionDTO(string deviceId, ResponseDTO responseDTO)
        {
            acquiring = responseDTO.bankAcquirer;
            amount = responseDTO.amount;
            bank_name = responseDTO.bank_name;
            card_mask = responseDTO.card_mask;
            device_id = deviceId;
            payment_system = responseDTO.payment_system;
            provider_type = responseDTO.provider_type;
            rrn = responseDTO.rrn;
            terminal = responseDTO.terminal;
            txn_type = responseDTO.txn_type;
        }

        public string acquiring;
        public uint amount;
        public string bank_name;
        public string card_mask;
        public string device_id;
        public byte txn_type;
        /// <summary>
        /// Has no setter, so it is recomputed from txn_type on every read and is ignored when JSON
        /// is read back. Purchase gives "sell", both Refund and CashWithdrawal give "refund", and
        /// any other code gives "unknown".
        /// </summary>
        public string operation_type
        {
            get
            {
                string _opr_type = "unknown";
                var type = txn_type.GetTransactionType();
                switch (type)
                {
                    case TransactionType.Purchase:
                        _opr_type = "sell";
                        break;
                    case TransactionType.Refund:
                    case TransactionType.CashWithdrawal:
                        _opr_type = "refund";
                        break;
                }
                return _opr_type;
            }
        }
            
        public string payment_system;
        public string provider_type;
        public string rrn;
        public string terminal;
    }
}
