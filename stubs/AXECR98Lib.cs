// Stand-in for the AXECR98Lib COM type library (AxECR98.dll, Windows only) and the SSI ECR
// terminal behind it: it keeps the terminal in-process. Each operation fills the transaction
// fields and raises OnTrxComplete after the call returns, as the driver does; a purchase returns
// the amount asked for with a new rrn and invoice number, a refund needs the rrn of a purchase
// (otherwise code 12), and the settlement reports the payments since the last one.
using System;
using System.Threading.Tasks;

namespace AXECR98Lib
{
    public delegate void OnTrxCompleteEventHandler(uint auth_resp_code);

    public delegate void OnMsgReceivedEventHandler(string status_message);

    public interface IAxECRClass98
    {
        void SetPurchTimeout(int seconds);
        void PosPurchaseMer(double amount, double addAmount, byte merchant);
        void PosRefundRRNMer(ref string rrn, double amount, byte merchant);
        void PosXReceiptPRN(byte merchant);
        void PosSettleMer(byte merchant);
        string PosGetInfo();
        void PosGetLastReceiptNum(byte merchant);
    }

    public class AxECRClass98 : IAxECRClass98
    {
        private static int lastInvoice;
        private static uint sales;
        private static uint refunds;
        private static double salesAmount;
        private static readonly System.Collections.Generic.HashSet<string> purchases = new System.Collections.Generic.HashSet<string>();

        public event OnTrxCompleteEventHandler OnTrxComplete;
        public event OnMsgReceivedEventHandler OnMsgReceived;

        public int TransportType { get; set; }
        public string PosIP { get; set; } = string.Empty;
        public ushort PosPort { get; set; }
        /// <summary>
        /// A fixed text in this stub, whereas the COM class reports the version of its own DLL.
        /// </summary>
        public string DLLVersion { get; } = "stand-in 1.0";
        public int CurrencyCode { get; private set; } = 980;
        public double LastTrxAmount { get; private set; }
        public double LastTrxAddAmount { get; private set; }
        public double LastTrxTotalAmount => LastTrxAmount + LastTrxAddAmount;
        public int ProcessingCode { get; private set; }
        public uint SalesCount => sales;
        public uint RefundsCount => refunds;
        public int TotalTrxCount => (int)(sales + refunds);
        public int CardExpireYear { get; private set; }
        public int CardExpireMonth { get; private set; }
        public int EcrNum { get; } = 1;
        public int EcrReceiptNum { get; private set; }
        public int InvoceNumber { get; private set; }
        public string ApprovalCode { get; private set; } = string.Empty;
        public string TransactionDateTime { get; private set; } = string.Empty;
        public int TransactionDateYear { get; private set; }
        public int TransactionDateMonth { get; private set; }
        public int TransactionDateDay { get; private set; }
        public int TransactionTimeHours { get; private set; }
        public int TransactionTimeMinutes { get; private set; }
        public int TransactionTimeSeconds { get; private set; }
        public string IssuerName { get; private set; } = string.Empty;
        public string MerchantId { get; private set; } = string.Empty;
        public int PosEntryMode { get; private set; }
        public int PosConditionCode { get; private set; }
        public string CaptureReference { get; private set; } = string.Empty;
        public string CardName { get; private set; } = string.Empty;
        public string TerminalID { get; } = "ECR00001";
        public string LineSignature { get; private set; } = string.Empty;
        public string RNK { get; private set; } = string.Empty;
        public string ProductCode { get; private set; } = string.Empty;
        public int BatchId { get; private set; } = 1;
        public string Receipt { get; private set; } = string.Empty;
        private string rrn = string.Empty;
        private string pan = string.Empty;
        private string msgCode = "1";

        public void LoggingOFF() { }
        public void LoggingON() { }
        public void PathToLogging(string path) { }

        /// <summary>
        /// This stub ignores host and port and connects to nothing; it only sets msgCode to 0 for
        /// Get_MsgCode, whereas the COM driver opens a TCP link to the terminal.
        /// </summary>
        public void CommOpenTCP(string host, short port) => msgCode = "0";
        public void PosOpen(int port) => msgCode = "0";
        public void PosPing() { }
        public string Get_MsgCode() => msgCode;
        public void PosClose() => msgCode = "1";
        public int PosConfirm() => 0;
        public void SetPurchTimeout(int seconds) { }
        public string PosGetInfo() => $"{TerminalID} {DLLVersion}";
        public void PosGetMultiCurrencyReportByIndex(byte index) { }
        public string TrxRRN() => rrn;
        public string TrxPAN() => pan;
        public string get_NameBank() => "Stand-in bank";

        public void PosPurchaseMer(double amount, double addAmount, byte merchant)
        {
            Transaction(amount, addAmount, merchant, 0);
            purchases.Add(rrn);
            sales++;
            salesAmount += amount;
            Complete(0);
        }

        public void PosRefundRRNMer(ref string rrn, double amount, byte merchant)
        {
            if (!purchases.Contains(rrn))
            {
                Receipt = $"REFUND DECLINED RRN {rrn}";
                Complete(12);
                return;
            }
            Transaction(amount, 0, merchant, 200000, rrn);
            refunds++;
            Complete(0);
        }

        public void PosXReceiptPRN(byte merchant)
        {
            Receipt = $"X-REPORT sales {sales} {salesAmount:F2} refunds {refunds}";
            Complete(0);
        }

        public void PosSettleMer(byte merchant)
        {
            Receipt = $"SETTLEMENT sales {sales} {salesAmount:F2} refunds {refunds}";
            sales = refunds = 0;
            salesAmount = 0;
            BatchId++;
            Complete(0);
        }

        public void PosGetLastReceiptNum(byte merchant)
        {
            Receipt = $"LAST RECEIPT {lastInvoice}";
            Complete(0);
        }

        private void Transaction(double amount, double addAmount, byte merchant, int processingCode, string originalRrn = null)
        {
            var now = DateTime.Now;
            LastTrxAmount = amount;
            LastTrxAddAmount = addAmount;
            ProcessingCode = processingCode;
            InvoceNumber = ++lastInvoice;
            EcrReceiptNum = InvoceNumber;
            rrn = originalRrn ?? now.ToString("yyMMdd") + InvoceNumber.ToString("D6");
            pan = "400000******0002";
            ApprovalCode = (100000 + InvoceNumber).ToString();
            MerchantId = merchant.ToString();
            TransactionDateYear = now.Year % 100;
            TransactionDateMonth = now.Month;
            TransactionDateDay = now.Day;
            TransactionTimeHours = now.Hour;
            TransactionTimeMinutes = now.Minute;
            TransactionTimeSeconds = now.Second;
            CardExpireYear = now.Year % 100 + 2;
            CardExpireMonth = now.Month;
            Receipt = $"AMOUNT {amount:F2} RRN {rrn} INVOICE {InvoceNumber}";
        }

        private void Complete(uint code)
        {
            Task.Run(async () =>
            {
                await Task.Delay(50);
                OnMsgReceived?.Invoke("Done");
                OnTrxComplete?.Invoke(code);
            });
        }
    }
}
