/*
 * Drives the HTTP API end to end over real loopback requests. The reader sees a field of tags
 * described by a text file with one "EPC TID" line per tag, named by R1_FIELD_FILE. The Bridge
 * helper writes that file and a config.json with a free port, then loads the config and starts a
 * reader and a server on it. Call sends one request and asserts both its status and its CORS
 * header. Tests change the field file while the reader runs, to make tags appear, change EPC,
 * vanish or make the reader fail. The reader is global to the process, so every test builds its
 * own Bridge and disposes it before the next one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Xunit;

namespace Bralalia.R1Bridge.Tests {
/// <summary>
/// Runs against the stand-in of the R1 SDK (stubs/), whose field file is named by R1_FIELD_FILE.
/// The stand-in is one reader per process, so these tests stay in one class and run in turn.
/// </summary>
public class ReaderTests {
    private const string Oms = "https://oms.shop.example";
    private const string OtherTid = "E28068942000A1B2C3D4E5F6";
    /// <summary>
    /// One field line in the "EPC TID" form the reader parses, ending in a newline.
    /// </summary>
    private static readonly string OneTag = Samples.Epc + " " + Samples.Tid + "\n";

    /// <summary>The reader and the local API joined as Program.Main joins them.</summary>
    private sealed class Bridge : IDisposable {
        /// <summary>
        /// Path of the field file; tests overwrite or delete it to change what the running reader
        /// sees.
        /// </summary>
        internal readonly string Field;
        private readonly ReaderService reader;
        private readonly BridgeServer server;
        private readonly JavaScriptSerializer serializer = new JavaScriptSerializer();
        /// <summary>
        /// Headers of the last response, kept so a test can inspect preflight headers after Call
        /// returns.
        /// </summary>
        internal WebHeaderCollection Headers;

        /// <summary>
        /// The empty default identityFile makes the standard routes build unsigned envelopes
        /// instead of signed requests.
        /// </summary>
        internal Bridge(string field, string identityFile = "") {
            string dir = Samples.TempDirectory();
            Field = Path.Combine(dir, "field.txt");
            File.WriteAllText(Field, field);
            // The variable is set before the reader and server are created below, so the new
            // reader uses this Bridge's field file.
            Environment.SetEnvironmentVariable("R1_FIELD_FILE", Field);
            // Binding port 0 lets the system choose a free port, which is read back and released
            // for the server to take.
            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            int port = ((IPEndPoint)socket.LocalEndpoint).Port;
            socket.Stop();
            // presence_ms 350 and default_power 20 are the values later tests rely on (tags
            // dropping after 400 ms, status power 20), and only Oms is allowed as an origin.
            File.WriteAllText(Path.Combine(dir, "config.json"), serializer.Serialize(new {
                port, presence_ms = 350, default_power = 20, write_identity_file = identityFile, allowed_origins = new[] { Oms }
            }));
            BridgeConfig config = BridgeConfig.Load(dir);
            reader = new ReaderService(config);
            server = new BridgeServer(config, reader);
            server.Start();
        }

        /// <summary>
        /// Returns the parsed JSON answer, or null for an empty body; any status other than
        /// expected fails the test with the status and body in the message.
        /// </summary>
        internal Dictionary<string, object> Call(int expected, string method, string path, object body = null, string origin = Oms) {
            HttpWebResponse response;
            var request = (HttpWebRequest)WebRequest.Create(server.Address + path.TrimStart('/'));
            request.Method = method;
            // No proxy, so the request always goes straight to the loopback listener.
            request.Proxy = null;
            // The long timeout covers the remove-and-reread call, which stays open until the tag
            // is put back.
            request.Timeout = 90000;
            if (origin != null) request.Headers["Origin"] = origin;
            if (body != null) {
                byte[] bytes = Encoding.UTF8.GetBytes(serializer.Serialize(body));
                request.ContentType = "application/json";
                using (Stream output = request.GetRequestStream()) output.Write(bytes, 0, bytes.Length);
            } else if (method == "POST") {
                request.ContentLength = 0;
            }
            try { response = (HttpWebResponse)request.GetResponse(); }
            catch (WebException ex) when (ex.Response != null) { response = (HttpWebResponse)ex.Response; }
            using (response)
            using (var input = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) {
                string text = input.ReadToEnd();
                Assert.True(expected == (int)response.StatusCode, (int)response.StatusCode + " " + text);
                // Only a request carrying the allowed origin may get the
                // Access-Control-Allow-Origin header; a foreign or missing origin must get none,
                // even on its 403.
                Assert.Equal(origin == Oms ? Oms : null, response.Headers["Access-Control-Allow-Origin"]);
                Headers = response.Headers;
                return text.Length == 0 ? null : serializer.Deserialize<Dictionary<string, object>>(text);
            }
        }

        internal Dictionary<string, object>[] ConnectAndRead(int count) {
            Assert.Equal(true, Call(200, "POST", "/connect")["connected"]);
            return ReadTags(count);
        }

        /// <summary>Waits until count tags are listed, each read at least three times.</summary>
        internal Dictionary<string, object>[] ReadTags(int count) {
            for (int i = 0; i < 50; i++) {
                Thread.Sleep(50);
                // JavaScriptSerializer turns JSON arrays into ArrayList and small numbers into
                // int, hence the casts here and in the tests.
                var tags = ((System.Collections.ArrayList)Call(200, "GET", "/tags")["tags"]).Cast<Dictionary<string, object>>().ToArray();
                if (tags.Length == count && tags.All(tag => (int)tag["reads"] >= 3)) return tags;
            }
            throw new TimeoutException("tags not read");
        }

        /// <summary>
        /// The server is stopped first so no request thread reaches a reader that is being
        /// disposed.
        /// </summary>
        public void Dispose() { server.Dispose(); reader.Dispose(); }
    }

    [Fact]
    public void ConnectIsRefusedWhenNoReaderIsPluggedIn() {
        // The path names a file in a fresh directory that is never written, so the reader finds
        // nothing to connect to.
        Environment.SetEnvironmentVariable("R1_FIELD_FILE", Path.Combine(Samples.TempDirectory(), "field.txt"));
        using (var reader = new ReaderService(BridgeConfig.Load(Samples.TempDirectory()))) {
            var error = Assert.Throws<InvalidOperationException>(() => reader.Connect());
            Assert.Contains("没有发现已连接的 R1 USB 设备", error.Message);
            Assert.Equal(false, reader.Status()["connected"]);
        }
    }

    [Fact]
    public void StatusDescribesTheReaderAndTheIdentityFile() {
        using (var bridge = new Bridge(OneTag)) {
            Dictionary<string, object> status = bridge.Call(200, "GET", "/status");
            // Nothing has connected yet, power is the configured default 20, and with no identity
            // file configured reads false.
            Assert.Equal(new object[] { false, 20, false }, new[] { status["connected"], status["power"], ((Dictionary<string, object>)status["identity"])["configured"] });
        }
        using (var bridge = new Bridge(OneTag, Samples.IdentityFile(Oms))) {
            var identity = (Dictionary<string, object>)bridge.Call(200, "GET", "/status")["identity"];
            // With an identity file the status reports it as valid and shows its helper id and
            // server origin.
            Assert.Equal(new object[] { true, "shop-01", Oms }, new[] { identity["identity_file_valid"], identity["helper_id"], identity["server_origin"] });
        }
    }

    [Fact]
    public void OnlyAllowedOriginsReachTheReader() {
        using (var bridge = new Bridge(OneTag)) {
            // The origin check runs before routing, so neither a foreign origin nor a missing one
            // reaches /connect or /status.
            Assert.Contains("OMS", (string)bridge.Call(403, "POST", "/connect", null, "https://evil.example")["error"]);
            Assert.Contains("OMS", (string)bridge.Call(403, "GET", "/status", null, null)["error"]);
            // The preflight answers 204 without a body, so Call returns null and the CORS headers
            // are read from Headers.
            Assert.Null(bridge.Call(204, "OPTIONS", "/connect"));
            Assert.Equal(new[] { "GET, POST", "Content-Type", "Origin" },
                new[] { bridge.Headers["Access-Control-Allow-Methods"], bridge.Headers["Access-Control-Allow-Headers"], bridge.Headers["Vary"] });
            Assert.Equal(false, bridge.Call(200, "GET", "/status")["connected"]);
            // /connect exists only as POST, so the GET is an unknown route.
            bridge.Call(404, "GET", "/connect");
        }
    }

    [Fact]
    public void ConnectAndDisconnect() {
        using (var bridge = new Bridge(OneTag)) {
            Dictionary<string, object> status = bridge.Call(200, "POST", "/connect");
            // Connecting also starts inventory; link_id and device_id are what the reader reports
            // for its device.
            Assert.Equal(new object[] { true, true, 1, "21041" }, new[] { status["connected"], status["inventory"], status["link_id"], status["device_id"] });
            status = bridge.Call(200, "POST", "/disconnect");
            // After disconnect, link_id falls back to -1 and inventory is off.
            Assert.Equal(new object[] { false, false, -1 }, new[] { status["connected"], status["inventory"], status["link_id"] });
        }
    }

    [Fact]
    public void InventoryStopsAndStarts() {
        using (var bridge = new Bridge(OneTag)) {
            bridge.ConnectAndRead(1);
            Assert.Equal(false, bridge.Call(200, "POST", "/inventory/stop")["inventory"]);
            // 400 ms is longer than presence_ms 350, so tags last read before the stop have
            // dropped out of the list.
            Thread.Sleep(400);
            Assert.Empty((System.Collections.ArrayList)bridge.Call(200, "GET", "/tags")["tags"]);
            Assert.Equal(true, bridge.Call(200, "POST", "/inventory/start")["inventory"]);
            bridge.ReadTags(1);
        }
    }

    [Fact]
    public void PowerIsSetWithinTheConfiguredRange() {
        using (var bridge = new Bridge(OneTag)) {
            bridge.ConnectAndRead(1);
            // The power change is made while inventory runs, and status still reports inventory on
            // afterwards.
            Assert.Equal(new object[] { 12, true }, new[] { bridge.Call(200, "POST", "/power", new { power = 12 })["power"], bridge.Call(200, "GET", "/status")["inventory"] });
            // 26 is above the upper bound of the default 5 to 25 range, so the request fails and
            // power stays at 12.
            Assert.Contains("功率必须在 5～25 dBm 之间", (string)bridge.Call(400, "POST", "/power", new { power = 26 })["error"]);
            Assert.Equal(12, bridge.Call(200, "GET", "/status")["power"]);
        }
    }

    [Fact]
    public void TagsListsEveryTagInTheField() {
        // The malformed middle line yields no tag; only the two valid lines appear.
        using (var bridge = new Bridge(OneTag + "not a tag\n" + Samples.NewEpc + " " + OtherTid + "\n")) {
            // Sorting by TID puts OtherTid (E280689...) before Samples.Tid (E280699...), so
            // tags[0] is the new-EPC tag.
            var tags = bridge.ConnectAndRead(2).OrderBy(tag => (string)tag["tid"]).ToArray();
            Assert.Equal(new object[] { Samples.NewEpc, OtherTid, "3000", "separate-pc", -50 },
                new[] { tags[0]["epc"], tags[0]["tid"], tags[0]["pc"], tags[0]["epc_layout"], tags[0]["rssi"] });
            Assert.Equal(Samples.Tid, tags[1]["tid"]);
        }
    }

    [Fact]
    public void WriteLandsTheNewEpcOnTheOneTagAndReadsItBack() {
        using (var bridge = new Bridge(OneTag)) {
            bridge.ConnectAndRead(1);
            Dictionary<string, object> written = bridge.Call(200, "POST", "/write", new { old_epc = Samples.Epc, tid = Samples.Tid, new_epc = Samples.NewEpc });
            Assert.Equal(new object[] { true, Samples.NewEpc, Samples.Tid }, new[] { written["written"], written["readback_epc"], written["readback_tid"] });
            // The write rewrites the field file, so the tag now carries the new EPC under the same
            // TID.
            Assert.Equal(Samples.NewEpc + " " + Samples.Tid + "\n", File.ReadAllText(bridge.Field));
            // Repeating the write with the old EPC fails because no tag matches both the old EPC
            // and the TID anymore.
            Assert.Contains("原 EPC/TID 完全匹配", (string)bridge.Call(400, "POST", "/write", new { old_epc = Samples.Epc, tid = Samples.Tid, new_epc = "485901810123456789ABCDEF" })["error"]);
        }
    }

    [Fact]
    public void FreshCycleRereadVerifiesAfterRestartingInventory() {
        using (var bridge = new Bridge(OneTag)) {
            bridge.ConnectAndRead(1);
            Dictionary<string, object> result = bridge.Call(200, "POST", "/readback/fresh-cycle", new { epc = Samples.Epc, tid = Samples.Tid });
            Assert.Equal(new object[] { "fresh-rf-cycle-v1", true }, new[] { result["verification_mode"], result["reader_ack_verified"] });
            // The reported RF-off time is at least 600 ms, and at least three matching reads
            // followed the restart.
            Assert.True((int)result["rf_off_ms"] >= 600 && (int)result["matching_samples"] >= 3);
        }
    }

    [Fact]
    public async Task RemoveAndRereadWaitsForTheTagToBeTakenAwayAndPutBack() {
        using (var bridge = new Bridge(OneTag)) {
            bridge.ConnectAndRead(1);
            // The call runs on another task because it blocks until the tag has left the field and
            // returned.
            Task<Dictionary<string, object>> call = Task.Run(() => bridge.Call(200, "POST", "/readback/remove-and-reread", new { epc = Samples.Epc, tid = Samples.Tid }));
            Thread.Sleep(500);
            // Emptying the field file takes the tag away while the call waits.
            File.WriteAllText(bridge.Field, "");
            Thread.Sleep(3000);
            // Three seconds without the tag are not enough to finish; the call needs it put back.
            Assert.False(call.IsCompleted);
            File.WriteAllText(bridge.Field, OneTag);
            Dictionary<string, object> result = await call;
            // The counts prove at least three empty samples over at least 500 ms, then three
            // matching reads after the return.
            Assert.True((int)result["removed_samples"] >= 3 && (int)result["absence_ms"] >= 500 && (int)result["matching_samples"] >= 3);
        }
    }

    [Fact]
    public void RecoveryObservesTheOriginalTagWithoutWriting() {
        using (var bridge = new Bridge(OneTag)) {
            bridge.Call(200, "POST", "/connect");
            // A lower-case old EPC is accepted and echoed back in upper case.
            Dictionary<string, object> result = bridge.Call(200, "POST", "/recovery/observe", new { old_epc = Samples.Epc.ToLowerInvariant(), tid = Samples.Tid });
            Assert.Equal(new object[] { Samples.Epc, true }, new[] { result["old_epc"], result["confirmed_single_tag"] });
            // An unchanged field file shows the observe call wrote nothing to the tag.
            Assert.Equal(OneTag, File.ReadAllText(bridge.Field));
            // An EPC that does not match the tag under this TID fails with 400.
            Assert.Contains("双码已变化", (string)bridge.Call(400, "POST", "/recovery/observe", new { old_epc = "AAAA", tid = Samples.Tid })["error"]);
        }
    }

    [Fact]
    public void StandardRequestsAreSignedWithTheIdentityFile() {
        using (var bridge = new Bridge(OneTag, Samples.IdentityFile(Oms))) {
            Dictionary<string, object> signed = bridge.Call(200, "POST", "/rfid/standard/readback", new { readback_permit = "p-2" });
            Samples.AssertSigned(signed, Oms, "/rfid/standard/readback", "{\"readback_permit\":\"p-2\"}");
            // issued_at must lie within the last minute, showing it comes from the clock at
            // request time.
            Assert.InRange(Convert.ToInt64(signed["issued_at"]), DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 60, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        }
    }

    [Fact]
    public void StandardRequestsAreEnvelopedWithoutAnIdentityFile() {
        using (var bridge = new Bridge(OneTag)) {
            Dictionary<string, object> envelope = bridge.Call(200, "POST", "/rfid/standard/recover-reservation", new { recovery_permit = "p-3" });
            Assert.Equal(new object[] { "portable-r1-v1", Oms, "p-3" },
                new[] { envelope["transport"], envelope["server_origin"], ((Dictionary<string, object>)envelope["payload"])["recovery_permit"] });
            // The recover-reservation path needs recovery_permit; a body carrying only
            // write_permit is refused.
            Assert.Contains("服务器许可", (string)bridge.Call(400, "POST", "/rfid/standard/recover-reservation", new { write_permit = "p-3" })["error"]);
        }
    }

    [Fact]
    public void UnpluggingTheReaderFaultsTheNextReaderCall() {
        using (var bridge = new Bridge(OneTag)) {
            bridge.ConnectAndRead(1);
            // Deleting the field file makes the reader's next reads fail while inventory runs.
            File.Delete(bridge.Field);
            // The pause gives the inventory loop time to hit the failure.
            Thread.Sleep(400);
            Dictionary<string, object> status = bridge.Call(200, "GET", "/status");
            Assert.Equal(false, status["connected"]);
            Assert.True((int)status["read_errors"] > 0);
            // Once the failure has disconnected the reader, inventory cannot restart without a new
            // connect.
            Assert.Contains("R1 尚未连接", (string)bridge.Call(400, "POST", "/inventory/start")["error"]);
        }
    }
}
}
