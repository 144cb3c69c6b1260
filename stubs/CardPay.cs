// Stand-in for the vendor card-payment library CardPay.PosApi (posnet.dll) of Verifone/Printec
// terminals, which cannot be had here. posOpen, posSet, posSend, posReceive and posGetAll keep the
// library's request/response cycle; the terminal behind it answers in-process (one terminal per
// connect path, shared by every PosApi in the process; a "COM<n>" path must exist on this machine,
// e.g. a link of that name in the working folder). posSend queues the terminal's messages for the
// action: display messages (RESPONSE_MESSAGE), the receipt (RESPONSE_PRINT), then the final status
// with the result (RESPONSE_OK, or RESPONSE_ERROR when the terminal or host declines). A sale
// approves the amount asked for with a new RRN (POS_TRANS_CODE), transaction id, receipt number and
// approval code; a refund needs the RRN of a sale it made; the report and the settlement (ACTION_CALC)
// count the operations since the last settlement; host records come from the terminal's own list.
// An amount listed in the environment variable CARDPAY_DECLINE_AMOUNTS (comma separated, minor
// units) is declined.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace CardPay
{
    public class PosApi
    {
        public enum Action
        {
            ACTION_ZERO_OPERATION,
            ACTION_VERSION,
            ACTION_GET_HOST_RECORD,
            ACTION_COUNT_HOST_RECORDS,
            ACTION_TRANS_CODE,
            ACTION_SALE,
            ACTION_REFUND,
            ACTION_REPORT,
            ACTION_CALC,
        }

        public enum Response
        {
            RESPONSE_ZERO = 0,
            RESPONSE_OK,
            RESPONSE_ERROR,
            RESPONSE_MESSAGE,
            RESPONSE_PRINT,
            RESPONSE_BREAK,
            RESPONSE_TIMEOUT,
            RESPONSE_KEEP_ALIVE,
            RESPONSE_WRONGMAC,
            RESPONSE_AUTH,
        }

        public const string POS_AMOUNT = "amount";
        public const string POS_CURRENCY = "currency";
        public const string POS_TRANS_ID = "trans_id";
        public const string POS_TRANS_CODE = "trans_code";
        public const string POS_TRANS_RECEIPT = "trans_receipt";
        public const string POS_TRANS_APPROVAL = "trans_approval";
        public const string POS_DATE_TIME = "date_time";
        public const string POS_CARD_PAN = "card_pan";
        public const string POS_CARD_EXPIRY = "card_expiry";
        public const string POS_CARD_HOLDER = "card_holder";
        public const string POS_CARD_TRACK1 = "card_track1";
        public const string POS_CARD_TRACK2 = "card_track2";
        public const string POS_CARD_TRACK3 = "card_track3";
        public const string POS_PRINT = "print";
        public const string POS_MERCHANT_ID = "merchant_id";
        public const string POS_TERMINAL_ID = "terminal_id";
        public const string POS_SOFT_VER = "soft_ver";
        public const string POS_BANK_ACQUIRER = "bank_acquirer";
        public const string POS_CARD_PAYMENT_SYS = "card_payment_sys";
        public const string POS_CARD_EMV_AID = "card_emv_aid";
        public const string POS_LICENSE = "license";
        public const string POS_SERIAL_NUMBER = "serial_number";
        public const string POS_DEBIT_NUMBER = "debit_number";
        public const string POS_DEBIT_AMOUNT = "debit_amount";
        public const string POS_CREDIT_NUMBER = "credit_number";
        public const string POS_CREDIT_AMOUNT = "credit_amount";
        public const string POS_CANCELLED_NUMBER = "cancelled_number";
        public const string POS_CANCELLED_AMOUNT = "cancelled_amount";
        public const string POS_MSG_BREAK = "msg_break";
        public const string POS_MSG_TITLE = "msg_title";
        public const string POS_MSG_BODY = "msg_body";
        public const string POS_HOST_RECORD = "host_record";
        public const string POS_HOST_NAME = "host_name";
        public const string POS_DATA = "data";
        public const string POS_REPORT = "report";

        public class Item
        {
            public string name { get; set; }
            public string value { get; set; }
        }

        private class Operation
        {
            public bool Sale;
            public uint Id;
            public uint Receipt;
            public uint Amount;
            public string Code;
            public string Approval;
            public string Pan;
            public string Host;
            public string Time;
            public string Original;
        }

        private class Terminal
        {
            public string Serial;
            public string TerminalId;
            public string[][] Hosts;
            public uint Id;
            public readonly List<Operation> Batch = new List<Operation>();
            public readonly List<Operation> Done = new List<Operation>();
        }

        private static readonly Dictionary<string, Terminal> terminals = new Dictionary<string, Terminal>(StringComparer.OrdinalIgnoreCase);
        private static readonly Random random = new Random();
        private static readonly string[] names = typeof(PosApi).GetFields().Where(f => f.IsLiteral && f.Name.StartsWith("POS_")).Select(f => (string)f.GetValue(null)).ToArray();

        private readonly Dictionary<string, string> request = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Queue<KeyValuePair<Response, Item[]>> answers = new Queue<KeyValuePair<Response, Item[]>>();
        private Item[] current = new Item[0];
        private Terminal terminal;
        private bool opened;

        public bool posOpen(string connectPath, string logFile)
        {
            opened = false;
            if (string.IsNullOrWhiteSpace(connectPath) || (connectPath.StartsWith("COM", StringComparison.OrdinalIgnoreCase) && !File.Exists(connectPath)))
                return opened;
            lock (terminals)
            {
                if (!terminals.TryGetValue(connectPath, out terminal))
                {
                    var no = terminals.Count + 1;
                    terminal = new Terminal
                    {
                        Serial = $"VX{no:D8}",
                        TerminalId = $"PT{no:D6}",
                        Hosts = new[] { new[] { $"{no:D3}000000000001", "Goods" }, new[] { $"{no:D3}000000000002", "Services" } }
                    };
                    terminals.Add(connectPath, terminal);
                }
            }
            request.Clear();
            answers.Clear();
            opened = true;
            return opened;
        }

        public void posClose()
        {
            opened = false;
        }

        public bool posSet(string name, string value)
        {
            if (!names.Contains(name, StringComparer.OrdinalIgnoreCase))
                return false;
            request[name] = value ?? string.Empty;
            return true;
        }

        /// <summary>
        /// Sends the action with the parameters set since the last one; the terminal's messages
        /// then come one by one from posReceive.
        /// </summary>
        public bool posSend(Action action)
        {
            if (!opened)
                return false;
            answers.Clear();
            lock (terminals)
                Answer(action);
            request.Clear();
            return true;
        }

        public int posReceive(int timeoutMs)
        {
            if (answers.Count == 0)
            {
                current = new Item[0];
                return (int)Response.RESPONSE_TIMEOUT;
            }
            Thread.Sleep(20);
            var answer = answers.Dequeue();
            current = answer.Value;
            return (int)answer.Key;
        }

        public IEnumerable<Item> posGetAll()
        {
            return current;
        }

        private string Param(string name) => request.TryGetValue(name, out var value) ? value : string.Empty;

        private void Reply(Response status, params string[] pairs)
        {
            answers.Enqueue(new KeyValuePair<Response, Item[]>(status, Enumerable.Range(0, pairs.Length / 2).Select(i => new Item { name = pairs[2 * i], value = pairs[2 * i + 1] }).ToArray()));
        }

        private void Message(string title, string body) => Reply(Response.RESPONSE_MESSAGE, POS_MSG_TITLE, title, POS_MSG_BODY, body);

        private void Decline(string title, string body)
        {
            Message(title, body);
            Reply(Response.RESPONSE_ERROR, POS_MSG_TITLE, title, POS_MSG_BODY, body);
        }

        private void Answer(Action action)
        {
            var t = terminal;
            switch (action)
            {
                case Action.ACTION_ZERO_OPERATION:
                    Reply(Response.RESPONSE_OK);
                    break;
                case Action.ACTION_VERSION:
                    Reply(Response.RESPONSE_OK, POS_SOFT_VER, "1.0.0", POS_SERIAL_NUMBER, t.Serial, POS_LICENSE, "L" + t.Serial, POS_TERMINAL_ID, t.TerminalId);
                    break;
                case Action.ACTION_COUNT_HOST_RECORDS:
                    Reply(Response.RESPONSE_OK, POS_DATA, t.Hosts.Length.ToString());
                    break;
                case Action.ACTION_GET_HOST_RECORD:
                    if (int.TryParse(Param(POS_HOST_RECORD), out var record) && record >= 1 && record <= t.Hosts.Length)
                        Reply(Response.RESPONSE_OK, POS_MERCHANT_ID, t.Hosts[record - 1][0], POS_HOST_NAME, t.Hosts[record - 1][1]);
                    else
                        Decline("HOST RECORD", $"No host record {Param(POS_HOST_RECORD)}");
                    break;
                case Action.ACTION_TRANS_CODE:
                    var done = t.Done.FirstOrDefault(o => o.Id.ToString() == Param(POS_TRANS_ID));
                    if (done == null)
                        Decline("TRANSACTION", $"Transaction {Param(POS_TRANS_ID)} not found");
                    else
                        Reply(Response.RESPONSE_OK, Fields(done));
                    break;
                case Action.ACTION_SALE:
                case Action.ACTION_REFUND:
                    Payment(action == Action.ACTION_SALE);
                    break;
                case Action.ACTION_REPORT:
                    Totals(null, Param(POS_REPORT) == "3" ? "DETAILED REPORT" : "REPORT");
                    break;
                case Action.ACTION_CALC:
                    var host = Param(POS_MERCHANT_ID);
                    if (host.Length > 0 && !t.Hosts.Any(h => h[0] == host))
                    {
                        Decline("SETTLEMENT", $"Unknown merchant {host}");
                        break;
                    }
                    Totals(host.Length > 0 ? host : null, "SETTLEMENT");
                    t.Batch.RemoveAll(o => host.Length == 0 || o.Host == host);
                    break;
                default:
                    Reply(Response.RESPONSE_ZERO);
                    break;
            }
        }

        private void Payment(bool sale)
        {
            var t = terminal;
            var title = sale ? "SALE" : "REFUND";
            var host = Param(POS_MERCHANT_ID).Length == 0 ? t.Hosts[0][0] : Param(POS_MERCHANT_ID);
            Operation original = null;
            if (!uint.TryParse(Param(POS_AMOUNT), out var amount) || amount == 0)
            {
                Decline(title, "Invalid amount");
                return;
            }
            if (!t.Hosts.Any(h => h[0] == host))
            {
                Decline(title, $"Unknown merchant {host}");
                return;
            }
            if (!sale)
            {
                original = t.Batch.FirstOrDefault(o => o.Sale && o.Code == Param(POS_TRANS_CODE));
                if (original == null)
                {
                    Decline(title, $"Original transaction {Param(POS_TRANS_CODE)} not found");
                    return;
                }
                if (amount > original.Amount - t.Batch.Where(o => !o.Sale && o.Original == original.Code).Sum(o => o.Amount))
                {
                    Decline(title, "Amount exceeds the original");
                    return;
                }
            }
            Message(title, "Insert card");
            Message(title, "Authorization");
            if ((Environment.GetEnvironmentVariable("CARDPAY_DECLINE_AMOUNTS") ?? "").Split(',').Any(a => a.Trim() == amount.ToString()))
            {
                Decline(title, "Declined by the card issuer");
                return;
            }
            var operation = new Operation
            {
                Sale = sale,
                Id = ++t.Id,
                Receipt = t.Id,
                Amount = amount,
                Code = string.Concat(Enumerable.Range(0, 12).Select(_ => (char)('0' + random.Next(10)))),
                Approval = random.Next(100000, 1000000).ToString(),
                Pan = original?.Pan ?? "537541******" + random.Next(1000, 10000),
                Host = host,
                Time = DateTime.Now.ToString("ddMMyyyyHHmmss", CultureInfo.InvariantCulture),
                Original = original?.Code
            };
            t.Batch.Add(operation);
            t.Done.Add(operation);
            Reply(Response.RESPONSE_PRINT, POS_PRINT, new StringBuilder().AppendLine(title).AppendLine($"TERMINAL {t.TerminalId}").AppendLine($"MERCHANT {host}")
                .AppendLine($"AMOUNT {Money(amount)} UAH").AppendLine($"CARD {operation.Pan}").AppendLine($"RRN {operation.Code}").AppendLine($"APPROVAL {operation.Approval}")
                .AppendLine($"RECEIPT {operation.Receipt:D6}").Append(original == null ? "" : $"ORIGINAL RRN {original.Code}\n").Append("APPROVED").ToString());
            Reply(Response.RESPONSE_OK, Fields(operation));
        }

        private string[] Fields(Operation o) => new[]
        {
            POS_AMOUNT, Money(o.Amount), POS_CURRENCY, "980", POS_TRANS_ID, o.Id.ToString(), POS_TRANS_CODE, o.Code, POS_TRANS_RECEIPT, o.Receipt.ToString(),
            POS_TRANS_APPROVAL, o.Approval, POS_DATE_TIME, o.Time, POS_CARD_PAN, o.Pan, POS_CARD_EXPIRY, "2811", POS_CARD_HOLDER, "TEST/CARDHOLDER",
            POS_CARD_PAYMENT_SYS, "MasterCard", POS_CARD_EMV_AID, "A0000000041010", POS_MERCHANT_ID, o.Host, POS_TERMINAL_ID, terminal.TerminalId, POS_BANK_ACQUIRER, "Stand-in bank"
        };

        /// <summary>
        /// The totals of the operations since the last settlement (of one host, or of all), as the
        /// printed report and the final answer.
        /// </summary>
        private void Totals(string host, string title)
        {
            var batch = terminal.Batch.Where(o => host == null || o.Host == host).ToList();
            var sales = batch.Where(o => o.Sale).ToList();
            var refunds = batch.Where(o => !o.Sale).ToList();
            var text = new StringBuilder().AppendLine(title).AppendLine($"TERMINAL {terminal.TerminalId}").AppendLine("MERCHANT " + (host ?? "ALL"));
            if (title == "DETAILED REPORT")
                foreach (var o in batch)
                    text.AppendLine($"{o.Receipt:D6} {(o.Sale ? "SALE" : "REFUND")} {Money(o.Amount)} {o.Host} RRN {o.Code}");
            text.AppendLine($"SALES {sales.Count} {Money((uint)sales.Sum(o => o.Amount))}").Append($"REFUNDS {refunds.Count} {Money((uint)refunds.Sum(o => o.Amount))}");
            Reply(Response.RESPONSE_PRINT, POS_PRINT, text.ToString());
            Reply(Response.RESPONSE_OK, POS_TERMINAL_ID, terminal.TerminalId, POS_DEBIT_NUMBER, sales.Count.ToString(), POS_DEBIT_AMOUNT, sales.Sum(o => o.Amount).ToString(),
                POS_CREDIT_NUMBER, refunds.Count.ToString(), POS_CREDIT_AMOUNT, refunds.Sum(o => o.Amount).ToString(), POS_CANCELLED_NUMBER, "0", POS_CANCELLED_AMOUNT, "0");
        }

        private static string Money(uint amount) => (amount / 100m).ToString("0.00", CultureInfo.InvariantCulture);
    }
}
