// Stand-in for the asapecr.dll driver wrapper (native Windows library) and the ASAP PEC terminal
// behind it, kept in-process. TRPOSX_Init reads the setup file the server writes and needs a
// terminal Url; TRPOSX_Proc answers each Key=Value request (PUR, REF, SRV srv1/srv3, STL, JRN)
// as the terminal would: a purchase approves the amount asked for with a new RRN and invoice
// number, a refund needs the RRN of a purchase it made, totals and settlement count the payments
// since the last settlement, JRN finds a payment by its TRN. An amount listed in the environment
// variable ASAPECR_DECLINE_AMOUNTS (comma separated, minor units, each optionally AMOUNT:CODE) is
// declined with ResponseCode 116 (ProcessingCode 51) or CODE; with 27001 (no answer from the
// host) the host did approve it, so the driver's JRN request finds the payment.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace POSServer.POSTerminals.AsaPECr
{
    public static class Asapecr
    {
        private class Payment
        {
            public string RRN;
            public string TRN;
            public uint Amount;
            public int Invoice;
            public bool Refund;
            public string Merchant;
        }

        private static readonly object sync = new object();
        private static readonly List<Payment> batch = new List<Payment>();
        private static readonly List<Payment> journal = new List<Payment>();
        private static string url;
        private static int invoice;
        private static byte[] output = new byte[0];
        private static byte[] receipt = new byte[0];

        public static int TRPOSX_Init(string configFilePath, IntPtr reserved1, IntPtr reserved2)
        {
            lock (sync)
            {
                url = File.Exists(configFilePath)
                    ? File.ReadAllLines(configFilePath).Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith("Url=", StringComparison.OrdinalIgnoreCase))?.Substring(4)
                    : null;
                return string.IsNullOrWhiteSpace(url) ? -1 : 0;
            }
        }

        public static int TRPOSX_Close() => 0;

        public static int TRPOSX_Proc(string request, IntPtr outParamLen, IntPtr receiptLen)
        {
            lock (sync)
            {
                if (string.IsNullOrWhiteSpace(url))
                    return -1;
                var req = request.Split('\n').Select(l => l.Split(new[] { '=' }, 2)).Where(p => p.Length == 2)
                    .ToDictionary(p => p[0].Trim(), p => p[1].Trim());
                var answer = Answer(req, out var text);
                output = Encoding.UTF8.GetBytes(string.Join("\n", answer.Select(a => $"{a.Key}={a.Value}")));
                receipt = Encoding.UTF8.GetBytes(text);
                Marshal.WriteInt32(outParamLen, output.Length);
                Marshal.WriteInt32(receiptLen, receipt.Length);
                return 0;
            }
        }

        public static int TRPOSX_GetRsp(IntPtr outParameters, IntPtr receiptData)
        {
            lock (sync)
            {
                Marshal.Copy(output, 0, outParameters, output.Length);
                Marshal.Copy(receipt, 0, receiptData, receipt.Length);
                return 0;
            }
        }

        private static string Get(Dictionary<string, string> req, string key) => req.TryGetValue(key, out var value) ? value : string.Empty;

        private static Dictionary<string, string> Answer(Dictionary<string, string> req, out string text)
        {
            var now = DateTime.Now;
            var answer = new Dictionary<string, string>
            {
                ["Date"] = now.ToString("ddMM"),
                ["Time"] = now.ToString("HHmm"),
                ["TerminalID"] = "ASAP0001",
                ["Currency"] = "980",
                ["MerchantNo"] = Get(req, "MerchantNo"),
            };
            uint.TryParse(Get(req, "TransactionAmount"), out var amount);
            // In this stub, declines come only from the ASAPECR_DECLINE_AMOUNTS variable, read on
            // every request; the real terminal gets approval or decline from the bank host and
            // reads no such variable.
            var declined = (Environment.GetEnvironmentVariable("ASAPECR_DECLINE_AMOUNTS") ?? "").Split(',')
                .Select(d => d.Split(':')).FirstOrDefault(d => d[0].Trim() == amount.ToString());
            var declineCode = declined?.Length == 2 ? declined[1].Trim() : "116";
            switch (Get(req, "MessageID"))
            {
                case "PUR":
                case "REF":
                    var refund = Get(req, "MessageID") == "REF";
                    var original = refund ? journal.FirstOrDefault(p => !p.Refund && p.RRN == Get(req, "TrxID")) : null;
                    if (declined != null || (refund && original == null))
                    {
                        if (declined == null)
                            Decline(answer, "25", "12");
                        else if (declineCode == "27001")
                        {
                            var lost = Book(req, amount, refund, now);
                            batch.Add(lost);
                            journal.Add(lost);
                            Decline(answer, declineCode, "");
                            answer["ErrorReason"] = "3";
                        }
                        else
                            Decline(answer, declineCode, "51");
                        text = "DECLINED";
                        return answer;
                    }
                    var payment = Book(req, amount, refund, now);
                    batch.Add(payment);
                    journal.Add(payment);
                    Approve(answer, payment);
                    text = $"{(refund ? "REFUND" : "PURCHASE")} {amount / 100.0:F2} UAH RRN {payment.RRN} INVOICE {payment.Invoice}";
                    return answer;
                case "JRN":
                    var found = journal.LastOrDefault(p => p.TRN == Get(req, "TRN"));
                    if (found == null)
                    {
                        Decline(answer, "25", "25");
                        text = "NOT FOUND";
                        return answer;
                    }
                    Approve(answer, found);
                    text = $"JOURNAL RRN {found.RRN}";
                    return answer;
                case "SRV":
                case "STL":
                    var sales = batch.Where(p => !p.Refund).ToList();
                    var refunds = batch.Where(p => p.Refund).ToList();
                    answer["Approve"] = "Y";
                    answer["ResponseCode"] = "0";
                    answer["ErrorReason"] = "0";
                    answer["ProcessingCode"] = "00";
                    answer["TransactionAmount"] = (sales.Sum(p => (long)p.Amount) - refunds.Sum(p => (long)p.Amount)).ToString();
                    answer["SalesCount"] = sales.Count.ToString();
                    answer["SalesAmount"] = sales.Sum(p => (long)p.Amount).ToString();
                    answer["RefundsCount"] = refunds.Count.ToString();
                    answer["RefundsAmount"] = refunds.Sum(p => (long)p.Amount).ToString();
                    var journalLines = Get(req, "MessageID") == "SRV" && Get(req, "SRVsubfunction") == "3" ? string.Join("\n", batch.Select(p => $"{p.Invoice} {p.RRN} {p.Amount / 100.0:F2}")) : "";
                    text = $"{(Get(req, "MessageID") == "STL" ? "SETTLEMENT" : "TOTALS")} SALES {sales.Count} REFUNDS {refunds.Count}\n{journalLines}".TrimEnd();
                    if (Get(req, "MessageID") == "STL")
                        batch.Clear();
                    return answer;
                default:
                    Decline(answer, "12", "12");
                    text = "UNKNOWN REQUEST";
                    return answer;
            }
        }

        private static Payment Book(Dictionary<string, string> req, uint amount, bool refund, DateTime now) => new Payment
        {
            RRN = now.ToString("yyMMdd") + (++invoice).ToString("D6"),
            TRN = Get(req, "TRN"),
            Amount = amount,
            Invoice = invoice,
            Refund = refund,
            Merchant = Get(req, "MerchantNo")
        };

        private static void Approve(Dictionary<string, string> answer, Payment payment)
        {
            answer["Approve"] = "Y";
            answer["MerchantNo"] = payment.Merchant;
            answer["AuthorizationID"] = (100000 + payment.Invoice).ToString();
            answer["InvoiceNumber"] = payment.Invoice.ToString();
            answer["PAN"] = "400000******0002";
            answer["ProcessingCode"] = "00";
            answer["RRN"] = payment.RRN;
            answer["AcquiringBank"] = "Stand-in bank";
            answer["ResponseCode"] = "0";
            answer["TransactionAmount"] = payment.Amount.ToString();
            answer["ErrorReason"] = "0";
        }

        private static void Decline(Dictionary<string, string> answer, string responseCode, string processingCode)
        {
            answer["Approve"] = "N";
            answer["ResponseCode"] = responseCode;
            answer["ProcessingCode"] = processingCode;
            answer["ErrorReason"] = "1";
        }
    }
}
