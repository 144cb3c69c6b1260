// Stand-in for the Linux wrapper of the vendor library libcBPOSLib.so (Ingenico BPOS1) and the card
// terminal behind it, which cannot be had here: the driver object IngenicoBPOS drives late-bound,
// with the terminal kept in-process (one terminal per link address, shared by every client in the
// process). CommOpenTCP opens the terminal at ip:port; CommOpen needs the serial port to exist on
// this machine and CommOpenAuto looks for /dev/ttyUSB* and /dev/ttyACM*; a link held by another
// client answers port busy. Each command sets LastResult 2 with progress codes in LastStatMsgCode,
// then completes with LastResult 0 (done) or 1 (error, LastErrorCode 4 with the ResponseCode of the
// terminal or host) and the result fields. A purchase approves the amount asked for with a new RRN,
// invoice number and auth code; refund (by RRN) and void (by invoice number) need a payment this
// terminal made; Cancel right after a purchase or refund reverses it; totals, journal and settlement
// count the operations since the last settlement; merchants come from the terminal's own list; the
// receipt text is built from the operation. An amount listed in the environment variable
// BPOS_DECLINE_AMOUNTS (comma separated, minor units) is declined (ResponseCode 1002).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace POSServer.POSTerminals.Ingenico_linux
{
    public class CBPOSClient
    {
        private const byte Sale = 1, Return = 2, Cancellation = 3;
        private const int Step = 40;

        private class Payment
        {
            public byte Type;
            public byte Merchant;
            public uint Amount;
            public uint AddAmount;
            public string RRN;
            public uint Invoice;
            public uint Txn;
            public string AuthCode;
            public string Pan;
            public string Time;
            public string Original;
            public bool Voided;
        }

        private class Terminal
        {
            public string TerminalID;
            public string[] Merchants;
            public CBPOSClient Owner;
            public uint Invoice;
            public uint Txn;
            public Payment Pending;
            public readonly List<Payment> Batch = new List<Payment>();
            public readonly Dictionary<byte, string> LastSettle = new Dictionary<byte, string>();
        }

        private static readonly Dictionary<string, Terminal> terminals = new Dictionary<string, Terminal>();
        private static readonly Random random = new Random();
        private static readonly string[] progressTexts = { "", "Card was read", "Chip card used", "Authorization in progress", "Waiting for cashier action", "Printing receipt", "PIN entry is needed", "Card was removed", "EMV multi AID", "Waiting for card", "In progress" };

        private Terminal terminal;
        private volatile int lastResult;
        private volatile bool cancelRequested;
        private string logPath;

        public CBPOSClient(string libraryPath)
        {
            LibraryPath = libraryPath;
        }

        public string LibraryPath { get; }
        public int initializeStatus { get; } = 0;
        public string LibraryVersion { get; } = "in-process stand-in of libcBPOSLib.so 1.0";

        public int LastResult => lastResult;
        public int LastErrorCode { get; private set; }
        public int ResponseCode { get; private set; }
        public int LastStatMsgCode { get; private set; }
        public string LastErrorDescription { get; private set; } = string.Empty;
        public string LastStatMsgDescription { get; private set; } = string.Empty;

        public string TerminalID { get; private set; }
        public string MerchantID { get; private set; }
        public string PAN { get; private set; }
        public string RRN { get; private set; }
        public string Currency { get; private set; }
        public string CurrencyCode { get; private set; }
        public string AuthCode { get; private set; }
        public string DateTime { get; private set; }
        public string ExpDate { get; private set; }
        public string CardHolder { get; private set; }
        public string IssuerName { get; private set; }
        public string emvAID { get; private set; }
        public string ScenarioData { get; private set; }
        public string TerminalInfo { get; private set; }
        public string Receipt { get; private set; }
        public uint InvoiceNum { get; private set; }
        public uint TxnNum { get; private set; }
        public uint Amount { get; private set; }
        public uint AddAmount { get; private set; }
        public uint TotalsDebitNum { get; private set; }
        public uint TotalsDebitAmt { get; private set; }
        public uint TotalsCreditNum { get; private set; }
        public uint TotalsCreditAmt { get; private set; }
        public uint TotalsCancelledNum { get; private set; }
        public uint TotalsCancelledAmt { get; private set; }
        public byte TxnType { get; private set; }
        public byte EntryMode { get; private set; }
        public byte SignVerif { get; private set; }

        public void SetErrorLang(byte lang) { }

        public void useLogging(byte level, string path)
        {
            logPath = level > 0 ? path : null;
            Log("logging to " + path);
        }

        #region link
        public void CommOpenTCP(string ip, string port)
        {
            Open(!string.IsNullOrWhiteSpace(ip) && uint.TryParse(port, out var number) && number > 0 ? $"tcp:{ip}:{number}" : null, 3, "Connection refused");
        }

        public void CommOpen(string port, uint baudrate)
        {
            Open(!string.IsNullOrWhiteSpace(port) && File.Exists(port) ? "serial:" + Path.GetFullPath(port) : null, 2, $"Port {port} was not found");
        }

        public void CommOpenAuto(uint baudrate)
        {
            var port = new[] { "ttyUSB*", "ttyACM*" }.SelectMany(p => Directory.Exists("/dev") ? Directory.GetFiles("/dev", p) : new string[0]).OrderBy(p => p).FirstOrDefault();
            Open(port == null ? null : "serial:" + port, 2, "No terminal found on the serial ports");
        }

        public void CommClose()
        {
            lock (terminals)
            {
                if (terminal != null && terminal.Owner == this)
                    terminal.Owner = null;
                terminal = null;
            }
        }

        private void Open(string address, int errorCode, string error)
        {
            lock (terminals)
            {
                CommClose();
                Clear();
                if (address == null)
                {
                    Done(errorCode, 0, error);
                    return;
                }
                if (!terminals.TryGetValue(address, out var found))
                {
                    var no = terminals.Count + 1;
                    found = new Terminal { TerminalID = $"T{no:D7}", Merchants = new[] { "", $"M{no:D4}01", $"M{no:D4}02" } };
                    terminals.Add(address, found);
                }
                if (found.Owner != null)
                {
                    Done(1, 0, "Port is busy");
                    return;
                }
                found.Owner = this;
                terminal = found;
                Log("open " + address);
                Done(0, 0, "");
            }
        }
        #endregion

        #region commands
        public void Ping() => Run(nameof(Ping), t => Approve(t, 0));

        public void POSGetInfo() => Run(nameof(POSGetInfo), t =>
        {
            MerchantID = t.Merchants[1];
            TerminalInfo = "BPOS1 stand-in/" + string.Join("/", t.Merchants.Skip(1));
            Approve(t, 1);
        });

        public void CheckConnection(byte merchantIdx) => Run(nameof(CheckConnection), t =>
        {
            if (Merchant(t, merchantIdx, false))
                Approve(t, merchantIdx);
        }, 3);

        public void Purchase(uint amount, uint discount, byte merchantIdx) => Run(nameof(Purchase), t =>
        {
            byte merchant = merchantIdx == 0 ? (byte)1 : merchantIdx;
            if (!Merchant(t, merchant, false))
                return;
            if (amount == 0)
            {
                Done(4, 13, "Invalid amount");
                return;
            }
            Card();
            if (Declined(amount))
            {
                MerchantID = t.Merchants[merchant];
                Amount = amount;
                Done(4, 1002, "Declined by the card issuer");
                return;
            }
            var payment = Add(t, new Payment { Type = Sale, Merchant = merchant, Amount = amount, AddAmount = discount, Pan = PAN });
            Show(t, payment);
            Receipt = Slip(t, merchant, "SALE", payment);
            t.Pending = payment;
            Approve(t, merchant);
        }, 9, 1, 2, 6, 3);

        public void Refund(uint amount, uint discount, byte merchantIdx, string rrn) => Run(nameof(Refund), t =>
        {
            var original = t.Batch.FirstOrDefault(p => p.Type == Sale && !p.Voided && p.RRN == rrn && (merchantIdx == 0 || p.Merchant == merchantIdx));
            if (original == null)
            {
                Done(4, 25, $"Original transaction RRN {rrn} not found");
                return;
            }
            var refunded = (uint)t.Batch.Where(p => p.Type == Return && !p.Voided && p.Original == rrn).Sum(p => p.Amount);
            if (amount == 0 || amount > original.Amount - refunded)
            {
                Done(4, 13, "Invalid amount");
                return;
            }
            Card(original.Pan);
            if (Declined(amount))
            {
                Done(4, 1002, "Declined by the card issuer");
                return;
            }
            var payment = Add(t, new Payment { Type = Return, Merchant = original.Merchant, Amount = amount, AddAmount = discount, Original = rrn, Pan = PAN });
            Show(t, payment);
            Receipt = Slip(t, payment.Merchant, "REFUND", payment);
            t.Pending = payment;
            Approve(t, payment.Merchant);
        }, 9, 1, 3);

        public void Void(string invoiceNum, byte merchantIdx) => Run(nameof(Void), t =>
        {
            uint.TryParse(invoiceNum, out var invoice);
            var original = t.Batch.FirstOrDefault(p => p.Type != Cancellation && p.Invoice == invoice && (merchantIdx == 0 || p.Merchant == merchantIdx));
            if (original == null)
            {
                Done(4, 25, $"Transaction with invoice {invoiceNum} not found");
                return;
            }
            if (original.Voided)
            {
                Done(4, 1008, $"Transaction with invoice {invoiceNum} is already voided");
                return;
            }
            original.Voided = true;
            Card(original.Pan);
            var payment = Add(t, new Payment { Type = Cancellation, Merchant = original.Merchant, Amount = original.Amount, AuthCode = original.AuthCode, Original = original.RRN, Pan = PAN });
            Show(t, payment);
            Receipt = Slip(t, payment.Merchant, "VOID", payment);
            Approve(t, payment.Merchant);
        }, 3);

        public void Confirm() => Run(nameof(Confirm), t =>
        {
            t.Pending = null;
            Done(0, 0, "");
        }, false);

        public void Cancel()
        {
            Log(nameof(Cancel));
            if (lastResult == 2)
            {
                cancelRequested = true;
                return;
            }
            lock (terminals)
            {
                if (terminal?.Pending != null)
                {
                    terminal.Batch.Remove(terminal.Pending);
                    terminal.Pending = null;
                }
            }
        }

        public void GetBatchTotals(byte merchantIdx) => Report(nameof(GetBatchTotals), merchantIdx, "BATCH TOTALS", false);

        public void PrintBatchTotals(byte merchantIdx) => Report(nameof(PrintBatchTotals), merchantIdx, "BATCH TOTALS", false);

        public void PrintBatchJournal(byte merchantIdx) => Report(nameof(PrintBatchJournal), merchantIdx, "BATCH JOURNAL", true);

        public void Settlement(byte merchantIdx) => Run(nameof(Settlement), t =>
        {
            if (!Totals(t, merchantIdx, "SETTLEMENT", false))
                return;
            t.Batch.RemoveAll(p => merchantIdx == 0 || p.Merchant == merchantIdx);
            foreach (var m in merchantIdx == 0 ? Enumerable.Range(0, t.Merchants.Length).Select(i => (byte)i) : new[] { (byte)0, merchantIdx })
                t.LastSettle[m] = Receipt;
            Approve(t, merchantIdx);
        }, 3, 5);

        public void PrintLastSettleCopy(byte merchantIdx) => Run(nameof(PrintLastSettleCopy), t =>
        {
            if (!t.LastSettle.TryGetValue(merchantIdx, out var copy))
            {
                Done(4, 25, "No settlement to copy");
                return;
            }
            Receipt = "COPY\n" + copy;
            Approve(t, merchantIdx);
        }, 5);

        /// <summary>
        /// The receipt of the last command; it is also left in Receipt.
        /// </summary>
        public string ReqCurrReceipt()
        {
            Log(nameof(ReqCurrReceipt));
            Done(terminal == null ? 3 : 0, 0, terminal == null ? "Connection is not open" : "");
            return Receipt;
        }
        #endregion

        #region terminal
        private void Report(string name, byte merchantIdx, string title, bool journal) => Run(name, t =>
        {
            if (Totals(t, merchantIdx, title, journal))
                Approve(t, merchantIdx);
        }, 5);

        private void Run(string name, Action<Terminal> work, params int[] progress) => Run(name, work, true, progress);

        /// <summary>
        /// Starts a command: LastResult 2 while the terminal works through the progress codes,
        /// then the work sets the result fields and LastResult.
        /// </summary>
        private void Run(string name, Action<Terminal> work, bool clear, params int[] progress)
        {
            Log(name);
            Terminal current;
            lock (terminals)
            {
                if (terminal == null)
                {
                    Done(3, 0, "Connection is not open");
                    return;
                }
                if (clear)
                {
                    Clear();
                    terminal.Pending = null;
                }
                cancelRequested = false;
                lastResult = 2;
                current = terminal;
            }
            Task.Run(() =>
            {
                foreach (var code in progress.Append(10))
                {
                    Thread.Sleep(Step);
                    if (cancelRequested)
                    {
                        Done(4, 1001, "Cancelled by the cashier");
                        return;
                    }
                    LastStatMsgCode = code;
                    LastStatMsgDescription = progressTexts[code];
                }
                lock (terminals)
                    work(current);
            });
        }

        private void Clear()
        {
            TerminalID = MerchantID = PAN = RRN = Currency = CurrencyCode = AuthCode = DateTime = ExpDate = CardHolder = IssuerName = emvAID = ScenarioData = TerminalInfo = Receipt = string.Empty;
            InvoiceNum = TxnNum = Amount = AddAmount = TotalsDebitNum = TotalsDebitAmt = TotalsCreditNum = TotalsCreditAmt = TotalsCancelledNum = TotalsCancelledAmt = 0;
            TxnType = EntryMode = SignVerif = 0;
            LastStatMsgCode = 0;
            LastStatMsgDescription = string.Empty;
        }

        private void Done(int errorCode, int responseCode, string description)
        {
            LastErrorCode = errorCode;
            ResponseCode = responseCode;
            LastErrorDescription = description;
            Log($"LastErrorCode={errorCode} ResponseCode={responseCode} {description}");
            lastResult = errorCode == 0 ? 0 : 1;
        }

        private void Approve(Terminal t, byte merchant)
        {
            TerminalID = t.TerminalID;
            if (string.IsNullOrEmpty(MerchantID) && merchant > 0)
                MerchantID = t.Merchants[merchant];
            Done(0, 0, "");
        }

        private bool Merchant(Terminal t, byte merchant, bool allowAll)
        {
            if ((merchant == 0 && allowAll) || (merchant > 0 && merchant < t.Merchants.Length))
                return true;
            Done(4, 3, $"Merchant {merchant} is not configured");
            return false;
        }

        private static bool Declined(uint amount) => (Environment.GetEnvironmentVariable("BPOS_DECLINE_AMOUNTS") ?? "")
            .Split(',').Any(a => uint.TryParse(a.Trim(), out var declined) && declined == amount);

        /// <summary>
        /// The card the customer presents: a new one, or the card of the original payment.
        /// </summary>
        private void Card(string pan = null)
        {
            PAN = pan ?? "473118******" + random.Next(1000, 10000);
            ExpDate = "2812";
            CardHolder = "CARDHOLDER/TEST";
            IssuerName = "VISA";
            emvAID = "A0000000031010";
            EntryMode = 5;
        }

        private static Payment Add(Terminal t, Payment payment)
        {
            payment.Invoice = ++t.Invoice;
            payment.Txn = ++t.Txn;
            payment.RRN = string.Concat(Enumerable.Range(0, 12).Select(_ => (char)('0' + random.Next(10))));
            payment.AuthCode = payment.AuthCode ?? string.Concat(Enumerable.Range(0, 6).Select(_ => "0123456789ABCDEF"[random.Next(16)]));
            payment.Time = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            t.Batch.Add(payment);
            return payment;
        }

        private void Show(Terminal t, Payment payment)
        {
            MerchantID = t.Merchants[payment.Merchant];
            RRN = payment.RRN;
            InvoiceNum = payment.Invoice;
            TxnNum = payment.Txn;
            AuthCode = payment.AuthCode;
            Amount = payment.Amount;
            AddAmount = payment.AddAmount;
            TxnType = payment.Type;
            DateTime = payment.Time;
            Currency = "UAH";
            CurrencyCode = "980";
        }

        /// <summary>
        /// Sets the totals fields and the receipt of the operations since the last settlement
        /// (merchant 0: all merchants).
        /// </summary>
        private bool Totals(Terminal t, byte merchant, string title, bool journal)
        {
            if (!Merchant(t, merchant, true))
                return false;
            var batch = t.Batch.Where(p => merchant == 0 || p.Merchant == merchant).ToList();
            var sales = batch.Where(p => p.Type == Sale && !p.Voided).ToList();
            var refunds = batch.Where(p => p.Type == Return && !p.Voided).ToList();
            var voided = batch.Where(p => p.Type != Cancellation && p.Voided).ToList();
            TotalsDebitNum = (uint)sales.Count;
            TotalsDebitAmt = (uint)sales.Sum(p => p.Amount);
            TotalsCreditNum = (uint)refunds.Count;
            TotalsCreditAmt = (uint)refunds.Sum(p => p.Amount);
            TotalsCancelledNum = (uint)voided.Count;
            TotalsCancelledAmt = (uint)voided.Sum(p => p.Amount);
            if (merchant > 0)
                MerchantID = t.Merchants[merchant];
            var text = new StringBuilder();
            text.AppendLine(title).AppendLine($"TERMINAL {t.TerminalID}").AppendLine("MERCHANT " + (merchant == 0 ? "ALL" : t.Merchants[merchant]));
            if (journal)
                foreach (var p in batch)
                    text.AppendLine($"{p.Invoice:D6} {(p.Type == Sale ? "SALE" : p.Type == Return ? "REFUND" : "VOID")} {Money(p.Amount)} RRN {p.RRN}{(p.Voided ? " VOIDED" : "")}");
            text.AppendLine($"SALES {TotalsDebitNum} {Money(TotalsDebitAmt)}").AppendLine($"REFUNDS {TotalsCreditNum} {Money(TotalsCreditAmt)}")
                .AppendLine($"VOIDED {TotalsCancelledNum} {Money(TotalsCancelledAmt)}").Append(System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            Receipt = text.ToString();
            return true;
        }

        private string Slip(Terminal t, byte merchant, string title, Payment payment)
        {
            return new StringBuilder().AppendLine(title).AppendLine($"TERMINAL {t.TerminalID}").AppendLine($"MERCHANT {t.Merchants[merchant]}")
                .AppendLine($"AMOUNT {Money(payment.Amount)} UAH").AppendLine($"CARD {PAN} {IssuerName}").AppendLine($"RRN {payment.RRN}")
                .AppendLine($"AUTH CODE {payment.AuthCode}").AppendLine($"INVOICE {payment.Invoice:D6}")
                .AppendLine(payment.Original == null ? payment.Time : $"ORIGINAL RRN {payment.Original}\n{payment.Time}").Append("APPROVED").ToString();
        }

        private static string Money(uint amount) => (amount / 100m).ToString("0.00", CultureInfo.InvariantCulture);

        private void Log(string text)
        {
            if (logPath == null)
                return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(logPath));
                File.AppendAllText(logPath, $"{System.DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {text}\n");
            }
            catch (Exception)
            {
            }
        }
        #endregion
    }
}
