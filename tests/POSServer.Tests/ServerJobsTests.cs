/*
 * Exercises the server endpoints that need no terminal or scale: swagger, setup map, error
 * catalogue, protocol driver information, device register/list/get/delete, validation errors and
 * diagnostic routes. All tests in ServerJobsTests share one server through the xUnit class
 * fixture, so devices registered by one test stay visible to the others, and each test checks only
 * its own ids. StartTests instead builds its own processes. They check what a restart keeps, how a
 * held socket port is reported, and the administrator and service start modes.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace POSServer.Tests
{
    /// <summary>
    /// The device-free jobs of the running server.
    /// </summary>
    public class ServerJobsTests : IClassFixture<ServerJobsTests.Server>
    {
        /// <summary>
        /// xUnit creates one instance for the whole class, and its constructor starts the process,
        /// so every test finds the server answering. ServerProcess.Dispose stops it and deletes its
        /// folder after the last test.
        /// </summary>
        public class Server : ServerProcess
        {
            public Server() { Start(); }
        }

        private readonly ServerProcess server;

        public ServerJobsTests(Server server)
        {
            this.server = server;
        }

        /// <summary>
        /// Short wrappers that let the tests read as Get/Send. Both return the status and the
        /// parsed reply, with a JSON-in-string reply already unwrapped by Request.
        /// </summary>
        private (HttpStatusCode status, JToken body) Get(string url) => server.Get(url);

        private (HttpStatusCode status, JToken body) Send(HttpMethod method, string url, string json = null) => server.Request(method, url, json);

        [Fact]
        public void SwaggerDocumentAndUiAnswer()
        {
            var (status, doc) = Get("/swagger/v1/swagger.json");
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.NotNull(doc["paths"]["/api/pos/{device_id}/purchase"]);
            // Names without a JsonProperty are documented camel-cased, as GET /api/devices/{id} writes them.
            Assert.Equal(new[] { "host", "port" }, ((JObject)doc["components"]["schemas"]["TCPConnectPropertiesPOS"]["properties"]).Properties().Select(p => p.Name).OrderBy(n => n));
            // The UI page goes through the raw HttpClient because its body is HTML, which Request
            // would try to parse as JSON.
            Assert.Equal(HttpStatusCode.OK, server.Http.GetAsync("/swagger/index.html").Result.StatusCode);
        }

        [Fact]
        public void SetupMapListsBanksModelsAndProtocols()
        {
            var (status, map) = Get("/api/pos/setup_map");
            Assert.Equal(HttpStatusCode.OK, status);
            // Single throws unless privatbank, and then Ingenico_All, appear exactly once, so a
            // duplicate entry in the map fails the test too.
            var privatbank = map["ResultData"]["bank_devices"].Single(b => (string)b["value"] == "privatbank");
            var ingenico = privatbank["mapping_devices_info"].Single(m => (string)m["value"] == "Ingenico_All");
            Assert.Equal(new[] { "IngenicoBPOS", "PrivatJSON", "BPOS1_NO_CONFIRM" }, ingenico["protocols"].Select(p => (string)p["value"]));
        }

        [Fact]
        public void ErrorCatalogueHasEveryStatusOnceWithItsTexts()
        {
            var (status, errors) = Get("/api/pos/errors");
            Assert.Equal(HttpStatusCode.OK, status);
            var codes = errors["ResultData"].Select(e => (int)e["ErrorCode"]).ToList();
            // Equal counts before and after Distinct mean no ErrorCode is listed twice.
            Assert.Equal(codes.Count, codes.Distinct().Count());
            var busy = errors["ResultData"].Single(e => (int)e["ErrorCode"] == 9009);
            Assert.Equal("Device is busy", (string)busy["ErrorMessage"]);
            // The description must be real text, not just the status name repeated.
            Assert.NotEqual("DeviceBusy", (string)busy["ErrorDescription"]);
        }

        [Fact]
        public void ProtocolInformationReportsTheDriver()
        {
            var (status, info) = Get("/api/pos/protocol/PrivatJSON");
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.False((bool)info["ResultData"]["driver_used"]);

            // The SSI ECR driver is a Windows COM object, which this machine does not have.
            (status, info) = Get("/api/pos/protocol/SSIECR");
            Assert.Equal(HttpStatusCode.ServiceUnavailable, status);
            Assert.Equal(9011, (int)info["code"]);

            // Install: PrivatJSON needs no driver; the COM driver cannot be installed here.
            Assert.True((bool)Send(HttpMethod.Post, "/api/pos/protocol/PrivatJSON").body["success"]);
            Assert.Equal(9001, (int)Send(HttpMethod.Post, "/api/pos/protocol/SSIECR").body["code"]);
        }

        [Fact]
        public void RegisterListGetDelete()
        {
            // The properties are sent with capitalised Port and Baudrate, but the read below finds
            // lower-case port. The test therefore also covers how names change between the request
            // and the stored device.
            var (status, device) = Send(HttpMethod.Post, "/api/devices/register",
                "{\"name\":\"Till 1\",\"type\":\"privatbank\",\"model\":\"PAX_S800\",\"properties\":{\"mode\":\"rs232\",\"Port\":7,\"Baudrate\":115200}}");
            Assert.Equal(HttpStatusCode.OK, status);
            var id = (string)device["id"];
            Assert.Equal("PrivatJSON", (string)device["protocol"]);
            // Registering it again updates it; the reply is the device object, not a string holding it.
            Assert.StartsWith("{", server.Http.PostAsync("/api/devices/register", new StringContent(device.ToString(), Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result);

            var (_, list) = Get("/api/devices");
            Assert.Contains(list, d => (string)d["id"] == id);

            // The device is read back through the /api/pos/devices route, a second route next to
            // the /api/devices one it was registered on.
            var (getStatus, one) = Get($"/api/pos/devices/{id}");
            Assert.Equal(HttpStatusCode.OK, getStatus);
            Assert.Equal(7, (int)one["properties"]["port"]);

            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Delete, $"/api/devices/{id}").status);
            Assert.DoesNotContain(Get("/api/devices").body, d => (string)d["id"] == id);
            // Deleting the same id a second time is answered with error code 100; only the code is
            // checked, not the status.
            var (again, error) = Send(HttpMethod.Delete, $"/api/devices/{id}");
            Assert.Equal(100, (int)error["code"]);
        }

        [Fact]
        public void UnknownDeviceIsNotFound()
        {
            // An unknown id gives a 404 whose body carries a msg text, not the code field that
            // other failures in these tests return.
            var (status, error) = Get("/api/devices/no-such-terminal");
            Assert.Equal(HttpStatusCode.NotFound, status);
            Assert.Equal("POS terminal not found", (string)error["msg"]);
        }

        [Fact]
        public void InvalidRegistrationBodyIsAValidationError()
        {
            var (status, error) = Send(HttpMethod.Post, "/api/devices/register", "{\"name\":\"x\",\"protocol\":\"PrivatJSON\",\"properties\":{\"mode\":\"bluetooth\"}}");
            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.StartsWith("9301", (string)error["msg"]);   // unsupported connect mode, in the body checked
            Assert.Contains("{\"mode\":\"bluetooth\"}", (string)error["msg"]);
        }

        [Fact]
        public void DiagnosticRoutesAnswer()
        {
            // These routes reply with bare JSON values (a string, or an object with success),
            // which Request returns as the parsed token.
            Assert.Equal("This is an HTTP GET request", (string)Get("/api/test").body);
            Assert.Equal("Test 42", (string)Get("/api/GetInfo/42").body);
            Assert.True((bool)Get("/api/get").body["success"]);

            // Feeds a terminal reply straight into the PrivatJSON protocol parser. The decimal
            // amount "12.34" comes back as 1234, i.e. multiplied by 100, and the rrn passes
            // through unchanged.
            var (status, reply) = Send(HttpMethod.Post, "/api/testprotocol/PrivatJSON",
                "{\"method\":\"Purchase\",\"step\":0,\"params\":{\"amount\":\"12.34\",\"rrn\":\"000011112222\",\"responseCode\":\"00\"},\"error\":false,\"errorDescription\":\"\"}");
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal(1234, (int)reply["result"]["amount"]);
            Assert.Equal("000011112222", (string)reply["result"]["rrn"]);
            // An error reply with no params keeps the terminal's text.
            Assert.Equal("Card blocked", (string)Send(HttpMethod.Post, "/api/testprotocol/PrivatJSON",
                "{\"method\":\"ServiceMessage\",\"step\":0,\"error\":true,\"errorDescription\":\"Card blocked\"}").body["error"]);
        }
    }

    /// <summary>
    /// Start modes and what a restart keeps.
    /// </summary>
    public class StartTests
    {
        [Fact]
        public void SavedConfigurationSurvivesARestart()
        {
            // One free port serves the terminal program for the whole test. It is registered with
            // the first server and must come back from the second.
            var port = ServerProcess.FreePort();
            using (var first = new ServerProcess().Start())
            using (new StandIn("privatjson_terminal.py", first.Folder, port.ToString()))
            {
                // Registering and paying use the PrivatJsonTests helpers. The rrn of the payment
                // is kept so it can be compared with last-result after the restart.
                var id = PrivatJsonTests.Register(first, port);
                var paid = PrivatJsonTests.Purchase(first, id, 3300, "1");
                // Stop kills the process rather than shutting it down, so the configuration is
                // saved explicitly before it.
                Assert.Equal(HttpStatusCode.OK, first.Post("/api/pos/saveconfig").status);
                first.Stop();

                // The second server reuses first.Folder, but its constructor rewrites
                // config/server.json with its own new ports. It is not started yet, so its TcpPort
                // can be occupied first.
                using (var second = new ServerProcess(first.Folder))
                {
                    // Its socket port still held (as by an earlier instance): the server says so
                    // and serves on.
                    var held = new TcpListener(IPAddress.Any, second.TcpPort);
                    // The listener binds the server's socket port on all addresses before Start.
                    // Start only waits for the HTTP port, so the server must keep answering HTTP
                    // and print the message asserted below.
                    held.Start();
                    second.Start();
                    var device = second.Get($"/api/devices/{id}").body;
                    Assert.Equal("tcp", (string)device["properties"]["mode"]);
                    Assert.Equal("127.0.0.1", (string)device["properties"]["host"]);
                    Assert.Equal((string)paid["rrn"], (string)second.Get($"/api/pos/{id}/last-result").body["result"]["rrn"]);
                    Assert.Contains("TCP server is not started", second.Output);
                    held.Stop();
                }
            }
        }

        [Fact]
        public void AdministratorRunInstallsAndExits()
        {
            // The install run needs administrator (root) rights, which the test run has.
            Assert.True(System.Environment.IsPrivilegedProcess);
            using (var server = new ServerProcess())
            {
                // Run waits for the process to exit and returns its exit code. The device id
                // passed after --loaddriver is expected back in the output.
                Assert.Equal(0, server.Run("--protocol", "--loaddriver", "VID_1234&PID_5678"));
                Assert.Contains("Run with administrator rights", server.Output);
                Assert.Contains("Install driver of VID_1234&PID_5678", server.Output);
                Assert.Contains("Stop with administrator rights", server.Output);
            }
        }

        [Fact]
        public void ServiceRunReportsThatServicesNeedWindows()
        {
            using (var server = new ServerProcess())
            {
                // The service mode is expected to exit with code 0 even though its output contains
                // PlatformNotSupportedException.
                Assert.Equal(0, server.Run("service"));
                Assert.Contains("Start POS server as service", server.Output);
                Assert.Contains("PlatformNotSupportedException", server.Output);
                Assert.Contains("App_stop", server.Output);
            }
        }
    }
}
