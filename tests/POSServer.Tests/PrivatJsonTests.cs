using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace POSServer.Tests
{
    /// <summary>
    /// Card operations through the PrivatJSON driver against the terminal stand-in
    /// (stubs/privatjson_terminal.py), over HTTP and WebSocket.
    /// </summary>
    public class PrivatJsonTests : IClassFixture<PrivatJsonTests.Till>
    {
        /// <summary>
        /// Owns both processes: Dispose stops the terminal before the server.
        /// </summary>
        public class Till : IDisposable
        {
            // The server's culture writes a decimal comma; amounts still reach the terminal with a point.
            public readonly ServerProcess Server = new ServerProcess { EnvironmentVariables = { ["LC_ALL"] = "uk_UA.UTF-8" } }.Start();
            public readonly int TerminalPort = ServerProcess.FreePort();
            public readonly StandIn Terminal;
            public readonly string Id;

            public Till()
            {
                // The --com 7 option is what the rs232 search test finds as port 7.
                Terminal = new StandIn("privatjson_terminal.py", Server.Folder, TerminalPort.ToString(), "--com", "7", "--terminal-id", "S0000042");
                Id = Register(Server, TerminalPort);
            }

            public void Dispose()
            {
                Terminal.Dispose();
                Server.Dispose();
            }
        }

        private readonly Till till;
        private ServerProcess Server => till.Server;

        public PrivatJsonTests(Till till)
        {
            this.till = till;
        }

        /// <summary>
        /// Tcp builds the properties for a terminal on 127.0.0.1. Register wraps them in a
        /// registration without an id and returns the id the server assigns.
        /// </summary>
        internal static string Tcp(int port) => $"{{\"mode\":\"tcp\",\"Host\":\"127.0.0.1\",\"Port\":{port}}}";

        internal static string Register(ServerProcess server, int port) => (string)server.Post("/api/devices/register",
            $"{{\"name\":\"Till\",\"type\":\"privatbank\",\"model\":\"PAX_S800\",\"protocol\":\"PrivatJSON\",\"properties\":{Tcp(port)}}}").body["id"];

        /// <summary>
        /// Fails the test unless the purchase returns OK, the same amount and an RRN of exactly 12
        /// digits. It returns the result object, whose rrn and invoice_num later cancels use.
        /// </summary>
        internal static JToken Purchase(ServerProcess server, string id, uint amount, string merchant)
        {
            var (status, reply) = server.Post($"/api/pos/{id}/purchase", $"{{\"amount\":{amount},\"merchant_id\":\"{merchant}\"}}");
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal(amount, (uint)reply["result"]["amount"]);
            Assert.Matches("^[0-9]{12}$", (string)reply["result"]["rrn"]);
            return reply["result"];
        }

        [Fact]
        public void TerminalInformationMerchantsAcquirersAndPing()
        {
            var (status, info) = Server.Post("/api/pos/device/PrivatJSON/information", Tcp(till.TerminalPort));
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal("S0000042", (string)info["result"]["terminal_id"]);
            (status, info) = Server.Get($"/api/pos/device/information?deviceId={till.Id}");
            Assert.Equal("S0000042", (string)info["result"]["terminal_id"]);
            Assert.NotEmpty((string)info["result"]["terminal_info"]);

            var merchants = Server.Post("/api/devices/privatbank/PrivatJSON/merchants", Tcp(till.TerminalPort)).body["merchants"];
            Assert.Contains(merchants, m => (string)m["id"] == "1" && (string)m["name"] == "Shop");
            Assert.Equal("Shop", (string)Server.Get($"/api/devices/{till.Id}/acquirers").body["ResultData"]["1"]);

            (status, info) = Server.Get($"/api/pos/{till.Id}/ping");
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.True((bool)info["success"]);
        }

        [Fact]
        public void PurchaseIsTheLastResultAndIsRefundedOrVoided()
        {
            var paid = Purchase(Server, till.Id, 12345, "2");
            Assert.Equal((string)paid["rrn"], (string)Server.Get($"/api/pos/{till.Id}/last-result").body["result"]["rrn"]);

            // A partial refund of 2345 against the purchase's RRN gets an RRN of its own.
            var (status, refund) = Server.Post($"/api/pos/{till.Id}/cancel", $"{{\"rrn\":\"{paid["rrn"]}\",\"amount\":2345,\"merchant_id\":\"2\"}}");
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal(2345, (int)refund["result"]["amount"]);
            Assert.NotEqual((string)paid["rrn"], (string)refund["result"]["rrn"]);

            // By invoice number: with an amount a part is given back, without one the rest.
            var voided = Purchase(Server, till.Id, 700, "2");
            (status, refund) = Server.Post($"/api/pos/{till.Id}/cancel", $"{{\"invoicenum\":\"{voided["invoice_num"]}\",\"amount\":300}}");
            Assert.Equal(300, (int)refund["result"]["amount"]);
            (status, refund) = Server.Post($"/api/pos/{till.Id}/cancel", $"{{\"invoicenum\":\"{voided["invoice_num"]}\"}}");
            // The cancel without an amount returns what is left: 700 paid minus 300 returned gives
            // 400.
            Assert.Equal(400, (int)refund["result"]["amount"]);

            // The terminal's own decline text reaches the caller.
            (status, refund) = Server.Post($"/api/pos/{till.Id}/cancel", "{\"rrn\":\"000000000000\",\"amount\":100}");
            Assert.Equal(HttpStatusCode.ServiceUnavailable, status);
            Assert.Equal("Transaction not found", (string)refund["description"]);
        }

        [Fact]
        public void BatchTotalsCountThePaymentsUntilSettlement()
        {
            Purchase(Server, till.Id, 1000, "3");
            Purchase(Server, till.Id, 250, "3");
            // Each job reports merchant 3's batch: 1000 + 250 = 1250 over two purchases, printed
            // as 12.50. Settlement runs last because it is the one that clears the batch.
            foreach (var job in new[] { "get_batch_totals", "print_batch_totals", "settlement" })
            {
                var (status, totals) = Server.Post($"/api/pos/{till.Id}/{job}/3");
                Assert.Equal(HttpStatusCode.OK, status);
                Assert.Equal(1250, (int)totals["result"]["amount"]);
                Assert.Contains("PURCHASES 2 12.50", (string)totals["result"]["receipt"]);
            }
            // After settlement the batch reads as empty, while the settle copy still prints the
            // closed totals.
            Assert.Contains("PURCHASES 0 0.00", (string)Server.Post($"/api/pos/{till.Id}/get_batch_totals/3").body["result"]["receipt"]);
            Assert.Contains("PURCHASES 2 12.50", (string)Server.Post($"/api/pos/{till.Id}/print_last_settle_copy/3").body["result"]["receipt"]);
            Assert.True((bool)Server.Post($"/api/pos/{till.Id}/print_batch_journal").body["success"]);
        }

        [Fact]
        public void SearchFindsTheTerminalOnItsSerialPortAndItPaysThere()
        {
            // Single fails the test unless the rs232 search finds exactly one terminal. The tcp
            // search must find none.
            var found = Server.Get("/api/pos/devices/privatbank/PAX_S800/rs232/search?Protocol=PrivatJSON").body["ResultData"]["pos_devices"].Single();
            Assert.Equal(7, (int)found["device"]["properties"]["Port"]);
            Assert.Contains(found["merchants"], m => (string)m["name"] == "Shop");
            Assert.Empty(Server.Get("/api/pos/devices/search?Protocol=PrivatJSON&TypeConnect=tcp").body["ResultData"]["pos_devices"]);

            // The device JSON the search found is posted back unchanged to register it.
            var id = (string)Server.Post("/api/devices/register", found["device"].ToString()).body["id"];
            Purchase(Server, id, 990, "1");
        }

        private static ClientWebSocket Socket(ServerProcess server, string path)
        {
            var socket = new ClientWebSocket();
            socket.ConnectAsync(new Uri($"ws://127.0.0.1:{server.Port}{path}"), CancellationToken.None).Wait();
            return socket;
        }

        private static void Send(ClientWebSocket socket, string message) =>
            socket.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, CancellationToken.None).Wait();

        /// <summary>
        /// Sends the message when one is given, then waits up to 30 s for a single frame of at most
        /// 64 KiB. A reply starting with Echo is returned as a JSON string, and any other reply is
        /// parsed as JSON. With null it only receives, which reads a repeated reply or one the
        /// server sends unasked.
        /// </summary>
        private static JToken Ask(ClientWebSocket socket, string message)
        {
            if (message != null)
                Send(socket, message);
            var buffer = new byte[65536];
            var result = socket.ReceiveAsync(buffer, new CancellationTokenSource(30000).Token).Result;
            var text = Encoding.UTF8.GetString(buffer, 0, result.Count);
            return text.StartsWith("Echo") ? text : JToken.Parse(text);
        }

        [Fact]
        public void WebSocketJobs()
        {
            // A terminal registered over the socket pays at once, with the delivery acknowledgement.
            var register = Socket(Server, "/api/devices/register");
            var device = Ask(register, $"{{\"id\":\"Till-WS\",\"name\":\"Каса 2\",\"type\":\"privatbank\",\"model\":\"PAX_S800\",\"properties\":{Tcp(till.TerminalPort)}}}");
            var id = (string)device["id"];
            // The same registration sent in two frames is one message.
            register.SendAsync(Encoding.UTF8.GetBytes("{\"id\":\"Till-WS\",\"name\":\"Каса 2\","), WebSocketMessageType.Text, false, CancellationToken.None).Wait();
            // This second frame ends the message. Registering the same id again returns that id.
            Assert.Equal(id, (string)Ask(register, $"\"type\":\"privatbank\",\"model\":\"PAX_S800\",\"properties\":{Tcp(till.TerminalPort)}}}")["id"]);
            // A list message on /api/devices returns the devices, including the one just
            // registered over the socket.
            Assert.Contains(Ask(Socket(Server, "/api/devices"), "list"), d => (string)d["name"] == "Каса 2");

            using (var purchase = Socket(Server, $"/api/pos/{id}/purchase"))
            {
                JToken paid = null;
                foreach (var amount in new[] { 4321, 55 })
                {
                    // With RequireAck the reply repeats until a delivery type_ack arrives, so each
                    // purchase is acknowledged before the next.
                    paid = Ask(purchase, $"{{\"amount\":{amount},\"merchant_id\":\"1\",\"RequireAck\":true}}");
                    Assert.Equal(amount, (int)paid["result"]["amount"]);
                    Assert.Equal(paid.ToString(), Ask(purchase, null).ToString());   // each reply is sent again until acknowledged
                    Send(purchase, "{\"type_ack\":\"delivery\"}");
                }

                // paid holds the last purchase of the loop, the one for 55, so 21 is refunded
                // against it.
                var refund = Ask(Socket(Server, $"/api/pos/{id}/cancel"), $"{{\"rrn\":\"{paid["result"]["rrn"]}\",\"amount\":21}}");
                Assert.Equal(21, (int)refund["result"]["amount"]);
                Assert.Equal((string)refund["result"]["rrn"], (string)Ask(Socket(Server, $"/api/pos/{id}/last-result"), "last")["result"]["rrn"]);
            }

            Assert.Equal(7, (int)Ask(Socket(Server, "/api/pos/devices/search?Protocol=PrivatJSON&TypeConnect=rs232"), "find")["pos_devices"].Single()["device"]["properties"]["Port"]);
            Assert.EndsWith("config.json", (string)Ask(Socket(Server, "/api/pos/saveconfig"), "save")["msg"]);
            Assert.Equal("Echo: hello", (string)Ask(Socket(Server, $"/api/pos/{id}/ping"), "hello"));
            // For an unknown device id a reply with code 100 arrives without any message being
            // sent.
            Assert.Equal(100, (int)Ask(Socket(Server, "/api/pos/no-such-till/purchase"), null)["code"]);
        }

        [Fact]
        public void UnknownDeviceEmptyBodyAndDeadTerminal()
        {
            var (status, error) = Server.Post("/api/pos/no-such-till/purchase", "{\"amount\":100}");
            Assert.Equal(HttpStatusCode.ServiceUnavailable, status);
            // An unknown device id gives 9002. For a known device, an empty body or a JSON null is
            // answered with BadRequest.
            Assert.Equal(9002, (int)error["code"]);
            Assert.Equal(HttpStatusCode.BadRequest, Server.Post($"/api/pos/{till.Id}/purchase", "").status);
            Assert.Equal(HttpStatusCode.BadRequest, Server.Post($"/api/pos/{till.Id}/purchase", "null").status);

            var port = ServerProcess.FreePort();
            using (var terminal = new StandIn("privatjson_terminal.py", Server.Folder, port.ToString()))
            {
                var id = Register(Server, port);
                Purchase(Server, id, 100, "1");
                // Stopping this second terminal closes its port, so the purchase and the ping both
                // fail.
                terminal.Stop();
                foreach (var (method, url) in new[] { ("POST", $"/api/pos/{id}/purchase"), ("GET", $"/api/pos/{id}/ping") })
                {
                    (status, error) = Server.Request(new System.Net.Http.HttpMethod(method), url, method == "POST" ? "{\"amount\":100}" : null);
                    Assert.Equal(HttpStatusCode.ServiceUnavailable, status);
                    Assert.Equal(9013, (int)error["code"]);   // ConnectionRefused
                }
            }

            // A terminal that hangs up without a reply: the ping ends with an empty answer.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Accepts one connection, reads up to 100 bytes and closes it without writing. The
            // task runs in the background while the ping below waits.
            _ = Task.Run(() => { using (var client = listener.AcceptTcpClient()) _ = client.GetStream().Read(new byte[100]); });
            (status, error) = Server.Get($"/api/pos/{Register(Server, ((IPEndPoint)listener.LocalEndpoint).Port)}/ping");
            listener.Stop();
            Assert.Equal(9000, (int)error["code"]);
        }
    }
}
