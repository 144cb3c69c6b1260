/*
 * Runs KKM 2.0 purchases, cancels and settlement through the server against kkm_terminal.py,
 * started by StandIn either listening on a device's port or dialling in to the server's
 * TcpSocketPort. The Server fixture starts the server first, then a listening terminal on a free
 * port that declines 13300, and then registers a device for that port. Its Dispose stops the
 * terminal before the server.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace POSServer.Tests
{
    /// <summary>
    /// KKM 2.0/3.0 terminals through the running server and the stubs/kkm_terminal.py stand-in:
    /// one listening on a registered device's port, one dialling in to TcpSocketPort.
    /// </summary>
    public class KkmTests : IClassFixture<KkmTests.Server>
    {
        public class Server : ServerProcess, IDisposable
        {
            public readonly StandIn Terminal;
            public readonly string DeviceId;

            public Server()
            {
                Start();
                var port = FreePort();
                Terminal = new StandIn("kkm_terminal.py", Folder, "--listen", port.ToString(), "--decline", "13300");
                DeviceId = Register(port);
            }

            public string Register(int port) => (string)Post("/api/devices/register",
                "{\"name\":\"KKM till\",\"type\":\"oschadbank\",\"model\":\"Verifone_V520\",\"protocol\":\"KKM_2_0\"," +
                $"\"properties\":{{\"mode\":\"tcp\",\"Host\":\"127.0.0.1\",\"Port\":{port}}}}}").body["id"];

            public new void Dispose()
            {
                Terminal.Dispose();
                base.Dispose();
            }
        }

        private readonly Server server;

        public KkmTests(Server server)
        {
            this.server = server;
        }

        [Fact]
        public void PurchaseCancelAndSettlement()
        {
            var id = server.DeviceId;
            var first = server.PostOk($"/api/pos/{id}/purchase", "{\"amount\":12550,\"id\":\"kkm-1\"}");
            Assert.Equal(12550, (int)first["amount"]);
            Assert.Equal(1, (int)first["txn_type"]);
            var second = server.PostOk($"/api/pos/{id}/purchase", "{\"amount\":4000,\"id\":\"kkm-2\"}");
            Assert.NotEqual((string)first["rrn"], (string)second["rrn"]);

            // The first purchase is refunded in full by rrn and the second is voided by invoice.
            // Settlement then counts both payments as debits and both returns as credits: 12550 +
            // 4000 = 16550 each way.
            var refund = server.PostOk($"/api/pos/{id}/cancel", $"{{\"amount\":12550,\"rrn\":\"{first["rrn"]}\",\"id\":\"kkm-3\"}}");
            Assert.Equal(12550, (int)refund["amount"]);
            Assert.Equal(2, (int)refund["txn_type"]);
            var voided = server.PostOk($"/api/pos/{id}/cancel", $"{{\"invoicenum\":\"{second["invoice_num"]}\",\"id\":\"kkm-4\"}}");
            Assert.Equal(4000, (int)voided["amount"]);

            // The journal print ends at the terminal's ACK.
            server.PostOk($"/api/pos/{id}/print_batch_journal");

            var totals = server.PostOk($"/api/pos/{id}/settlement");
            Assert.Equal(new[] { 2, 16550, 2, 16550 }, new[] { "totals_debit_num", "totals_debit_amt", "totals_credit_num", "totals_credit_amt" }.Select(k => (int)totals[k]));
        }

        [Fact]
        public void DeclinedPurchaseMapsTheTerminalResultCode()
        {
            // 13300 is the amount the fixture's terminal declines. Code 9420 is returned and is
            // also kept as the last result.
            var (status, error) = server.Post($"/api/pos/{server.DeviceId}/purchase", "{\"amount\":13300,\"id\":\"kkm-5\"}");
            Assert.Equal(HttpStatusCode.ServiceUnavailable, status);
            Assert.Equal(9420, (int)error["code"]);
            Assert.Equal(9420, (int)server.Get($"/api/pos/{server.DeviceId}/last-result").body["code"]);
        }

        /// <summary>
        /// Whether the tcp search lists a KKM terminal, once it is as wanted or after 10 s.
        /// </summary>
        private bool Listed(bool wanted)
        {
            // Polls the tcp search every 200 ms, because the list changes only once the terminal
            // has connected or dropped, and a single read could still see the old state.
            var deadline = DateTime.UtcNow.AddSeconds(10);
            bool listed;
            while ((listed = server.Get("/api/pos/devices/search?TypeConnect=tcp&Protocol=KKM_2_0").body["ResultData"]["pos_devices"].Any()) != wanted && DateTime.UtcNow < deadline)
                Thread.Sleep(200);
            return listed;
        }

        [Fact]
        public void DialledInTerminalIsListedUsedAndDropped()
        {
            // Nothing listens on this device's port: it can only be reached over the dialled-in link.
            var id = server.Register(ServerProcess.FreePort());
            // The terminal dials the server's TcpSocketPort, and the device registered above is
            // reached over that inbound connection. The output line checked below is printed by
            // the terminal script.
            using (var terminal = new StandIn("kkm_terminal.py", server.Folder, "--dial", $"127.0.0.1:{server.TcpPort}"))
            {
                Assert.True(Listed(true));
                Assert.Equal(700, (int)server.PostOk($"/api/pos/{id}/purchase", "{\"amount\":700,\"id\":\"kkm-6\"}")["amount"]);
                Assert.Contains("oper 1 -> 00", terminal.Output);
            }
            // Once the using block has stopped the terminal, the search must stop listing it and a
            // purchase on the device must fail.
            Assert.False(Listed(false));
            Assert.Equal(HttpStatusCode.ServiceUnavailable, server.Post($"/api/pos/{id}/purchase", "{\"amount\":700,\"id\":\"kkm-7\"}").status);
        }
    }
}
