/*
 * Runs payment operations through one shared server against three kinds of terminal: an SSI JSON
 * python program on a free port, ASAP PEC answered by the Asapecr component inside the server, and
 * SSI ECR, whose driver is absent. The fixture sets ASAPECR_DECLINE_AMOUNTS before starting the
 * server, so the amounts 777 and 888 are answered differently from others. Each test registers its
 * own device and uses a distinct id string in every request body.
 */
using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;

namespace POSServer.Tests
{
    /// <summary>
    /// SSI JSON terminals (through stubs/ssi_terminal.py), ASAP PEC terminals (through the in-process
    /// Asapecr stand-in) and SSI ECR (no COM driver here) through the running server.
    /// </summary>
    public class SsiAsapTests : IClassFixture<SsiAsapTests.Server>
    {
        public class Server : ServerProcess
        {
            public Server()
            {
                // The Asapecr stand-in declines these amounts; 27001 is "no answer from the host".
                EnvironmentVariables["ASAPECR_DECLINE_AMOUNTS"] = "777,888:27001";
                Start();
            }
        }

        private readonly ServerProcess server;

        public SsiAsapTests(Server server)
        {
            this.server = server;
        }

        private string Register(string model, string protocol, int port, string merchant = null) =>
            (string)server.Post("/api/devices/register", new JObject
            {
                ["name"] = protocol, ["type"] = "pumb", ["model"] = model, ["protocol"] = protocol,
                ["properties"] = new JObject { ["mode"] = "tcp", ["Host"] = "127.0.0.1", ["Port"] = port, ["MerchantId"] = merchant }
            }.ToString()).body["id"];

        /// <summary>
        /// Body for a purchase: an integer amount and the caller's id string.
        /// </summary>
        private static string Pay(uint amount, string id) => $"{{\"amount\":{amount},\"id\":\"{id}\"}}";

        [Fact]
        public void SsiJsonPurchaseRefundVoidAndSettlement()
        {
            var port = ServerProcess.FreePort();
            using (new StandIn("ssi_terminal.py", server.Folder, port.ToString()))
            {
                var id = Register("Verifone_V675", "SSIJson", port);
                var (status, info) = server.Get($"/api/pos/device/information?deviceId={id}");
                Assert.Equal(HttpStatusCode.OK, status);
                Assert.Equal("SSI00001", (string)info["result"]["terminal_id"]);

                var purchase = server.PostOk($"/api/pos/{id}/purchase", Pay(1234, "s-1"));
                Assert.Equal(1234, (int)purchase["amount"]);
                Assert.Equal(1, (int)purchase["txn_type"]);
                // A cancel that carries the purchase's rrn comes back as txn_type 2 with a new
                // rrn. The cancel below carries invoicenum and comes back as 3, so the key that is
                // sent selects the kind of cancel.
                var refund = server.PostOk($"/api/pos/{id}/cancel", $"{{\"amount\":1234,\"rrn\":\"{purchase["rrn"]}\",\"id\":\"s-2\"}}");
                Assert.Equal(2, (int)refund["txn_type"]);
                Assert.NotEqual((string)purchase["rrn"], (string)refund["rrn"]);

                var second = server.PostOk($"/api/pos/{id}/purchase", Pay(500, "s-3"));
                var voided = server.PostOk($"/api/pos/{id}/cancel", $"{{\"amount\":500,\"invoicenum\":\"{second["invoice_num"]}\",\"id\":\"s-4\"}}");
                Assert.Equal(3, (int)voided["txn_type"]);
                Assert.Equal(500, (int)voided["amount"]);

                var totals = server.PostOk($"/api/pos/{id}/get_batch_totals");
                // After the 1234 purchase and its cancel, and then the 500 purchase and its void,
                // the totals show one debit and one cancel of 1234 each. The voided 500 is in
                // neither.
                Assert.Equal(new[] { 1, 1234, 1, 1234 }, new[] { (int)totals["totals_debit_num"], (int)totals["totals_debit_amt"], (int)totals["totals_cancelled_num"], (int)totals["totals_cancelled_amt"] });
                var settlement = server.PostOk($"/api/pos/{id}/settlement");
                Assert.Equal(6, (int)settlement["txn_type"]);
                Assert.Equal(1234, (int)settlement["totals_debit_amt"]);
                Assert.Equal((string)settlement["receipt"], (string)server.PostOk($"/api/pos/{id}/print_last_settle_copy")["receipt"]);
                // After settlement the batch totals are empty, giving 0 debits, yet the settlement
                // receipt can still be printed again.
                Assert.Equal(0, (int)server.PostOk($"/api/pos/{id}/print_batch_totals")["totals_debit_num"]);

                // print_batch_journal is answered with code 9006 instead of a result.
                Assert.Equal(9006, (int)server.Post($"/api/pos/{id}/print_batch_journal").body["code"]);
            }
        }

        [Fact]
        public void SsiJsonErrorsMapTheirCodeAndALostHostLinkIsLookedUpByUid()
        {
            var port = ServerProcess.FreePort();
            // Each --error option pairs an amount with a terminal error: 777 gets E17 and 888 gets
            // E10.
            using (new StandIn("ssi_terminal.py", server.Folder, port.ToString(), "--error", "777:E17", "--error", "888:E10"))
            {
                var id = Register("Verifone_V675", "SSIJson", port);
                var (status, error) = server.Post($"/api/pos/{id}/purchase", Pay(777, "e-1"));
                Assert.Equal(HttpStatusCode.ServiceUnavailable, status);
                Assert.Equal(9202, (int)error["code"]);
                // The terminal's own code stays visible, in parentheses, in the description.
                Assert.Contains("(E17)", (string)error["description"]);

                // E10: the terminal lost the host's answer; the payment is found by its uid.
                Assert.Equal(888, (int)server.PostOk($"/api/pos/{id}/purchase", Pay(888, "e-2"))["amount"]);
            }

            // The SSI ECR driver is a Windows COM object, which this machine does not have.
            var ecr = Register("Verifone_V520", "SSIECR", 2000, "1");
            Assert.Equal(9011, (int)server.Post($"/api/pos/{ecr}/purchase", Pay(100, "e-3")).body["code"]);
        }

        [Fact]
        public void AsapPurchaseRefundSettlementAndDecline()
        {
            // Port 57771 is only stored: the Asapecr component answers inside the server, and no
            // StandIn is started.
            var id = Register("Tactilion_P2000L", "Asap_PEC", 57771, "M0001");
            var purchase = server.PostOk($"/api/pos/{id}/purchase", Pay(1234, "a-1"));
            Assert.Equal(new object[] { 1234, 1, "M0001" }, new object[] { (int)purchase["amount"], (int)purchase["txn_type"], (string)purchase["merchant_id"] });
            var refund = server.PostOk($"/api/pos/{id}/cancel", $"{{\"amount\":1234,\"rrn\":\"{purchase["rrn"]}\",\"id\":\"a-2\"}}");
            Assert.Equal(2, (int)refund["txn_type"]);

            // 888 gets ResponseCode 27001: the driver asks the journal (JRN) for the payment.
            Assert.Equal(888, (int)server.PostOk($"/api/pos/{id}/purchase", Pay(888, "a-3"))["amount"]);

            var settlement = server.PostOk($"/api/pos/{id}/settlement");
            // SalesCount 2 covers the two purchases. The amount 888 equals 1234 + 888 − 1234, the
            // two purchases less the refund.
            Assert.Equal("2", (string)settlement["additional_properties"]["SalesCount"]);
            Assert.Equal(888, (int)settlement["amount"]);

            // ResponseCode 116 with ProcessingCode 51: the specific status is reported.
            var (status, decline) = server.Post($"/api/pos/{id}/purchase", Pay(777, "a-4"));
            Assert.Equal(HttpStatusCode.ServiceUnavailable, status);
            Assert.Equal(9420, (int)decline["code"]);
        }
    }
}
