/*
 * Drives the scale endpoints of a live server against a python scale program started by StandIn.
 * It checks registration, keeping the scale over a restart, weighing, search, moving the scale to
 * a new port, deletion and a timeout. Each test owns its ServerProcess, so the first test can stop
 * one server and start a second on the same folder to see what was kept.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using Xunit;

namespace POSServer.Tests
{
    /// <summary>
    /// The scales jobs through the running server and the Tiger E scale stand-in (stubs/scale.py).
    /// </summary>
    public class ScalesTests
    {
        /// <summary>
        /// Builds the body that registers an rs232 scale at the given port. The name embeds the
        /// port, so the name check after the restart relies on it. Inserting an "id" field right
        /// after the opening brace turns the same body into an update.
        /// </summary>
        private static string Scale(uint port) =>
            $"{{\"name\":\"Scale {port}\",\"model\":\"CAS\",\"protocol\":\"MettlerToledoTigerE\",\"properties\":{{\"mode\":\"rs232\",\"port\":{port},\"baudrate\":4800}}}}";

        [Fact]
        public void RegisteredScaleIsKeptOverRestartWeighedFoundAndDeleted()
        {
            using var first = new ServerProcess().Start();
            Assert.Equal("MettlerToledoTigerE", (string)first.Get("/api/scales/setup_map").body[0]["protocols"][0]["value"]);
            var (registerStatus, registered) = first.Post("/api/scales/devices/register", Scale(7));
            Assert.Equal(HttpStatusCode.OK, registerStatus);
            var id = (string)registered["ResultData"]["id"];
            first.Stop();
            // The new ServerProcess reuses the folder but gets fresh ports written into
            // config/server.json, so the scale must come back from what the first run stored
            // there.
            using var server = new ServerProcess(first.Folder).Start();
            using var scale = new StandIn("scale.py", server.Folder, "7", "1234", "2500");
            Assert.Equal(id, (string)server.Get("/api/scales/devices").body.Single()["id"]);
            Assert.Equal("Scale 7", (string)server.Get($"/api/scales/devices/{id}").body["name"]);
            // Weighing twice checks that a second read on the same device gives the same weight,
            // price and amount.
            for (int i = 0; i < 2; i++)
            {
                var (status, weight) = server.Get($"/api/scales/{id}/weight");
                Assert.Equal(HttpStatusCode.OK, status);
                Assert.Equal(new[] { 1234, 2500, 3085 }, new[] { "weight", "price", "amount" }.Select(k => (int)weight["ResultData"]["result"][k]));
            }
            var found = server.Get("/api/scales/devices/search").body["ResultData"]["scale_devices"];
            Assert.Equal(7, (int)found.Single()["properties"]["port"]);

            // An update of the scale: the next weighing goes to its new port.
            using (new StandIn("scale.py", server.Folder, "9", "850", "1000"))
            {
                // Registering again with the existing id updates that entry rather than adding
                // one; the empty list after the single delete below depends on this.
                server.Post("/api/scales/devices/register", Scale(9).Insert(1, $"\"id\":\"{id}\","));
                Assert.Equal(9, (int)server.Get($"/api/scales/devices/{id}").body["properties"]["port"]);
                Assert.Equal(850, (int)server.Get($"/api/scales/{id}/weight").body["ResultData"]["result"]["weight"]);
            }

            Assert.Equal(HttpStatusCode.OK, server.Request(HttpMethod.Delete, $"/api/scales/devices/{id}").status);
            Assert.Empty(server.Get("/api/scales/devices").body);
            // Once the scale is deleted, weighing on its old id is a 503 with a code, not a 404.
            var (unknown, error) = server.Get($"/api/scales/{id}/weight");
            Assert.Equal(HttpStatusCode.ServiceUnavailable, unknown);
            Assert.Equal(9002, (int)error["code"]); // DeviceConfigNotFound
        }

        [Fact]
        public void SilentScaleTimesOut()
        {
            using var server = new ServerProcess().Start();
            // The scale program is started with --silent, and the test expects the weighing to end
            // in a 503 with the 9016 code.
            using var scale = new StandIn("scale.py", server.Folder, "8", "1000", "100", "--silent");
            var id = (string)server.Post("/api/scales/devices/register", Scale(8)).body["ResultData"]["id"];
            var (status, error) = server.Get($"/api/scales/{id}/weight");
            Assert.Equal(HttpStatusCode.ServiceUnavailable, status);
            Assert.Equal(9016, (int)error["code"]); // TimedOut
        }
    }
}
