/*
 * Drives Ingenico BPOS and Verifone/Printec terminals end to end through the server's HTTP API,
 * with one server shared by every test of the class. The Server fixture sets the declined amount
 * in the environment before the server starts, so both drivers refuse exactly that amount. Each
 * test registers its own device id, mostly on a port of its own, posts purchases, cancels, totals
 * and settlement to the device's /api/pos path, and checks the JSON replies. Post wraps each call
 * with a status check, and Register returns the path that later calls extend.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace POSServer.Tests
{
    /// <summary>
    /// Ingenico BPOS and Verifone/Printec terminals through the server, with their in-process
    /// driver stand-ins (stubs/Ingenico/CBPOSClient.cs, stubs/CardPay.cs).
    /// </summary>
    public class IngenicoVerifoneTests : IClassFixture<IngenicoVerifoneTests.Server>
    {
        /// <summary>
        /// The purchase amount, in minor units, that both drivers are told to decline, so the
        /// decline tests get a refusal rather than a payment.
        /// </summary>
        private const int Declined = 66600;

        public class Server : ServerProcess
        {
            public Server()
            {
                // The stand-ins decline these amounts.
                EnvironmentVariables["BPOS_DECLINE_AMOUNTS"] = Declined.ToString();
                EnvironmentVariables["CARDPAY_DECLINE_AMOUNTS"] = Declined.ToString();
                // Start must follow the two variables, because the server process takes its
                // environment when it is launched.
                Start();
            }
        }

        private readonly ServerProcess server;

        public IngenicoVerifoneTests(Server server)
        {
            this.server = server;
        }

        /// <summary>
        /// Returns the reply body, and fails with the url, status and body in the message when the
        /// status is not the expected one (OK unless a decline test passes ServiceUnavailable).
        /// </summary>
        private JToken Post(string url, string json = null, HttpStatusCode status = HttpStatusCode.OK)
        {
            var reply = server.Post(url, json);
            Assert.True(status == reply.status, $"{url}: {reply.status} {reply.body}");
            return reply.body;
        }

        /// <summary>
        /// The JSON is built by interpolation, so the values must not contain quotes, and
        /// properties goes in raw as a JSON object. The result, for example /api/pos/ingenico, is
        /// the prefix for that device's operations.
        /// </summary>
        private string Register(string id, string protocol, string type, string properties)
        {
            Post("/api/devices/register", $"{{\"id\":\"{id}\",\"name\":\"{id}\",\"type\":\"{type}\",\"protocol\":\"{protocol}\",\"properties\":{properties}}}");
            return $"/api/pos/{id}";
        }

        [Fact]
        public void IngenicoPurchaseCancelTotalsSettlement()
        {
            var (status, info) = server.Get("/api/pos/protocol/IngenicoBPOS");
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.True((bool)info["ResultData"]["driver_installed"]);
            // Install finds the driver this machine has instead of asking to register it.
            Assert.True((bool)Post("/api/pos/protocol/IngenicoBPOS")["Success"]);

            const string tcp = "{\"mode\":\"tcp\",\"Host\":\"127.0.0.1\",\"Port\":3101}";
            var terminal = Post("/api/pos/device/IngenicoBPOS/information", tcp)["result"];
            var merchants = Post("/api/devices/oschadbank/IngenicoBPOS/merchants", tcp)["merchants"];
            // terminal_info is slash-separated with the merchant names after its first field, so
            // dropping that field gives the names of merchants 1 and 2 in order.
            Assert.Equal(new[] { "1", "2" }, merchants.Select(m => (string)m["id"]));
            Assert.Equal(((string)terminal["terminal_info"]).Split('/').Skip(1), merchants.Select(m => (string)m["name"]));
            var pos = Register("ingenico", "IngenicoBPOS", "oschadbank", tcp);
            Assert.True((bool)server.Get(pos + "/ping").body["success"]);

            // Purchases on two merchants each get their own RRN, invoice numbers run on by one
            // across merchants, and last-result then holds the second purchase.
            var first = Post(pos + "/purchase", "{\"amount\":12345,\"merchant_id\":\"1\"}");
            var second = Post(pos + "/purchase", "{\"amount\":5000,\"merchant_id\":\"2\"}")["result"];
            Assert.True((bool)first["success"]);
            Assert.Equal(12345, (int)first["result"]["amount"]);
            Assert.NotEqual((string)first["result"]["rrn"], (string)second["rrn"]);
            Assert.Equal((int)first["result"]["invoice_num"] + 1, (int)second["invoice_num"]);
            Assert.Equal((string)second["rrn"], (string)server.Get(pos + "/last-result").body["result"]["rrn"]);

            // A cancel with an amount and rrn gives back part of a payment (txn_type 2, 2345 of
            // 12345), while one with only an invoice number voids the whole second purchase
            // (txn_type 3, the full 5000).
            var refund = Post(pos + "/cancel", $"{{\"amount\":2345,\"rrn\":\"{first["result"]["rrn"]}\",\"merchant_id\":\"1\"}}")["result"];
            Assert.Equal(2, (int)refund["txn_type"]);
            var voided = Post(pos + "/cancel", $"{{\"invoicenum\":\"{second["invoice_num"]}\",\"merchant_id\":\"2\"}}")["result"];
            Assert.Equal(3, (int)voided["txn_type"]);
            Assert.Equal(5000, (int)voided["amount"]);

            // After these four operations the batch holds one debit of 12345, one credit of 2345
            // and one cancelled 5000. The journal prints 2345 as 23.45.
            var totals = Post(pos + "/get_batch_totals")["result"];
            Assert.Equal(new[] { 1, 12345, 1, 2345, 1, 5000 }, new[] { "debit_num", "debit_amt", "credit_num", "credit_amt", "cancelled_num", "cancelled_amt" }.Select(k => (int)totals["totals_" + k]));
            Assert.Equal(0, (int)Post(pos + "/print_batch_totals/2")["result"]["totals_debit_num"]);
            Assert.Contains("REFUND 23.45", (string)Post(pos + "/print_batch_journal")["result"]["receipt"]);
            // Settlement returns the totals it closed and empties the batch, so the next totals
            // read shows no debits. The settle copy repeats that receipt after a COPY line.
            var settlement = Post(pos + "/settlement")["result"];
            Assert.Equal(12345, (int)settlement["totals_debit_amt"]);
            Assert.Equal(0, (int)Post(pos + "/get_batch_totals")["result"]["totals_debit_num"]);
            Assert.Equal("COPY\n" + settlement["receipt"], (string)Post(pos + "/print_last_settle_copy")["result"]["receipt"]);
        }

        [Fact]
        public void IngenicoWithoutConfirmOnANumberedSerialPort()
        {
            // A numbered serial port is the link COM<n> in the working folder on this machine.
            File.WriteAllText(Path.Combine(server.Folder, "COM31"), "");
            // Port 31 resolves to the COM31 file written above, so both the registration and the
            // rs232 merchants call reach the terminal.
            var pos = Register("nocfm", "BPOS1_NO_CONFIRM", "privatbank", "{\"mode\":\"rs232\",\"Port\":31,\"Baudrate\":115200}");
            var purchase = Post(pos + "/purchase", "{\"amount\":700,\"merchant_id\":\"1\"}");
            Assert.True((bool)purchase["success"]);
            Assert.Equal(700, (int)purchase["result"]["amount"]);
            Assert.Equal(new[] { "1", "2" }, Post("/api/devices/privatbank/BPOS1_NO_CONFIRM/merchants", "{\"mode\":\"rs232\",\"Port\":31}")["merchants"].Select(m => (string)m["id"]));

            // No COM32 file exists, so the ping of this device fails with code 9051.
            var missing = Register("nocfm32", "BPOS1_NO_CONFIRM", "privatbank", "{\"mode\":\"rs232\",\"Port\":32}");
            Assert.Equal(9051, (int)server.Get(missing + "/ping").body["code"]);
        }

        [Fact]
        public void IngenicoDeclinesAndUnknownInvoices()
        {
            var pos = Register("ingdecline", "IngenicoBPOS", "oschadbank", "{\"mode\":\"tcp\",\"Host\":\"127.0.0.1\",\"Port\":3103}");
            // A decline comes back as ServiceUnavailable with a code in the body, and last-result
            // keeps that failure.
            var declined = Post(pos + "/purchase", $"{{\"amount\":{Declined},\"merchant_id\":\"1\"}}", HttpStatusCode.ServiceUnavailable);
            Assert.Equal(9202, (int)declined["code"]);
            Assert.Equal(9202, (int)server.Get(pos + "/last-result").body["code"]);

            // A code the driver does not map comes back as ResultCodeIsUnknown with the terminal's own code.
            var unknown = Post(pos + "/cancel", "{\"invoicenum\":\"77\",\"merchant_id\":\"1\"}", HttpStatusCode.ServiceUnavailable);
            Assert.Equal(9023, (int)unknown["code"]);
            Assert.StartsWith("ResponseCode=25 :", (string)unknown["description"]);
        }

        [Fact]
        public void VerifonePurchaseCancelTotalsSettlement()
        {
            const string tcp = "{\"mode\":\"tcp\",\"Host\":\"127.0.0.1\",\"Port\":3201}";
            var terminal = Post("/api/pos/device/VerifonePrintec/information", tcp)["result"];
            Assert.StartsWith("S/N VX", (string)terminal["terminal_info"]);
            var merchants = Post("/api/devices/oschadbank/VerifonePrintec/merchants", tcp)["merchants"];
            Assert.Equal(new[] { "Goods", "Services" }, merchants.Select(m => (string)m["name"]));
            // Merchant ids are read from the reply rather than fixed, and the first one (Goods) is
            // used for every operation below.
            var merchant = (string)merchants[0]["id"];
            var pos = Register("verifone", "VerifonePrintec", "oschadbank", tcp);
            Assert.Equal((string)terminal["terminal_id"], (string)server.Get(pos + "/ping").body["result"]["terminal_id"]);

            var purchase = Post(pos + "/purchase", $"{{\"amount\":4200,\"merchant_id\":\"{merchant}\"}}")["result"];
            Assert.Equal(4200, (int)purchase["amount"]);
            Assert.Equal(1, (int)purchase["txn_type"]);
            Assert.Contains((string)purchase["rrn"], (string)purchase["receipt"]);
            var refund = Post(pos + "/cancel", $"{{\"amount\":1200,\"rrn\":\"{purchase["rrn"]}\",\"merchant_id\":\"{merchant}\"}}")["result"];
            Assert.Equal(2, (int)refund["txn_type"]);
            Assert.NotEqual((string)purchase["rrn"], (string)refund["rrn"]);

            var totals = Post(pos + "/print_batch_totals")["result"];
            // print_batch_totals returns the open batch (one debit of 4200, one credit of 1200).
            // Settlement closes it, so the next print shows no debits.
            Assert.Equal(new[] { 1, 4200, 1, 1200 }, new[] { "debit_num", "debit_amt", "credit_num", "credit_amt" }.Select(k => (int)totals["totals_" + k]));
            Assert.Equal(4200, (int)Post(pos + "/settlement")["result"]["totals_debit_amt"]);
            Assert.Equal(0, (int)Post(pos + "/print_batch_totals")["result"]["totals_debit_num"]);
            // The driver does not implement these: it returns no response, stored as an empty value.
            Assert.Equal(9000, (int)Post(pos + "/get_batch_totals", null, HttpStatusCode.ServiceUnavailable)["code"]);
        }

        [Fact]
        public void VerifoneDeclines()
        {
            var pos = Register("vfdecline", "VerifonePrintec", "oschadbank", "{\"mode\":\"tcp\",\"Host\":\"127.0.0.1\",\"Port\":3202}");
            Assert.Equal(9026, (int)Post(pos + "/purchase", $"{{\"amount\":{Declined}}}", HttpStatusCode.ServiceUnavailable)["code"]);
            Assert.Equal(9026, (int)Post(pos + "/cancel", "{\"amount\":100,\"rrn\":\"000000000000\"}", HttpStatusCode.ServiceUnavailable)["code"]);
        }
    }
}
