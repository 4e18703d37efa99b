/*
 * Serves a small JSON API on the loopback address. A background thread accepts connections and
 * gives each its own thread. Serve checks the Origin header, answers CORS preflights, reads the
 * JSON body and passes method plus path to Route. Route maps each key to a single reader, identity
 * or envelope call. Serve then answers 200 with the route's result, 404 when the result is null,
 * and 400 with the message of any exception thrown while parsing or routing. Start must run before
 * requests are answered, and Dispose ends the accept loop by stopping the listener.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Bralalia.R1Bridge {
/// <summary>
/// The local HTTP API of the OMS pages. It answers only requests whose Origin header is one of
/// allowed_origins, each on its own thread, and turns every route into one call of ReaderService,
/// WorkstationIdentity or PortableR1.
/// </summary>
internal sealed class BridgeServer : IDisposable {
    private readonly BridgeConfig config;
    private readonly ReaderService reader;
    private readonly HttpListener listener = new HttpListener();

    internal BridgeServer(BridgeConfig config, ReaderService reader) {
        this.config = config;
        this.reader = reader;
        listener.Prefixes.Add(Address);
    }

    internal string Address { get { return "http://127.0.0.1:" + config.port + "/"; } }

    internal void Start() {
        listener.Start();
        // A background thread does not keep the process alive, so disposing the server and
        // returning from Main is enough to end it.
        new Thread(Listen) { IsBackground = true, Name = "Bralalia-R1-Http" }.Start();
    }

    private void Listen() {
        while (listener.IsListening) {
            HttpListenerContext context;
            // GetContext throws once Dispose stops or closes the listener; returning then ends the
            // loop instead of retrying a dead listener.
            try { context = listener.GetContext(); }
            catch (Exception) { return; }
            // context is declared inside the loop, so each lambda captures its own request rather
            // than a variable shared across iterations.
            new Thread(() => Serve(context)) { IsBackground = true, Name = "Bralalia-R1-Request" }.Start();
        }
    }

    private void Serve(HttpListenerContext context) {
        HttpListenerRequest request = context.Request;
        HttpListenerResponse response = context.Response;
        JavaScriptSerializer serializer = new JavaScriptSerializer();
        try {
            string origin = request.Headers["Origin"];
            // Array.IndexOf compares strings exactly and case-sensitively, so a missing header or
            // an origin differing only in case, port or a trailing slash is refused.
            if (origin == null || Array.IndexOf(config.allowed_origins, origin) < 0) {
                Answer(response, 403, Error("请求来源不在允许的OMS网页之列"), serializer);
                return;
            }
            // The allowed origin is echoed back instead of a wildcard, and Vary: Origin keeps
            // caches from reusing one origin's answer for another.
            response.AddHeader("Access-Control-Allow-Origin", origin);
            response.AddHeader("Vary", "Origin");
            // A preflight reaches this point only after the origin check, so a preflight from an
            // unlisted origin also gets 403.
            if (request.HttpMethod == "OPTIONS") {
                response.AddHeader("Access-Control-Allow-Methods", "GET, POST");
                response.AddHeader("Access-Control-Allow-Headers", "Content-Type");
                Answer(response, 204, null, serializer);
                return;
            }
            object result;
            try {
                string body;
                // An empty or whitespace body gives null values, which Value treats as every key
                // being missing.
                using (StreamReader input = new StreamReader(request.InputStream, Encoding.UTF8)) body = input.ReadToEnd();
                Dictionary<string, object> values = string.IsNullOrWhiteSpace(body) ? null : serializer.Deserialize<Dictionary<string, object>>(body);
                // The key is the method and the path without query string, for example "POST
                // /power".
                result = Route(request.HttpMethod + " " + request.Url.AbsolutePath, origin, values, serializer);
            } catch (Exception ex) {
                Answer(response, 400, Error(ex.Message), serializer);
                return;
            }
            if (result == null) Answer(response, 404, Error("没有这个接口"), serializer);
            else Answer(response, 200, result, serializer);
        } catch (Exception) {
            // The page has gone away; nothing is left to answer.
        } finally {
            // The response is closed whether or not an answer was written, and a failure to close
            // is ignored because the client may already be gone.
            try { response.Close(); } catch { }
        }
    }

    /// <summary>
    /// Returns the answer of the route, or null for an unknown route.
    /// </summary>
    private object Route(string route, string origin, Dictionary<string, object> body, JavaScriptSerializer serializer) {
        // The method is part of the key, so a GET to a POST-only path such as /connect matches
        // nothing and becomes 404.
        switch (route) {
            case "GET /status":
                Dictionary<string, object> status = reader.Status();
                // The identity description is added to the dictionary returned by reader.Status()
                // before it is serialised.
                status["identity"] = WorkstationIdentity.Describe(config.write_identity_file, serializer);
                return status;
            case "POST /connect": return reader.Connect();
            case "POST /disconnect": return reader.Disconnect();
            case "POST /inventory/start": return reader.StartInventory();
            case "POST /inventory/stop": return reader.StopInventory();
            // When the body has no power key, Convert.ToInt32 of null gives 0, and that 0 is what
            // SetPower receives.
            case "POST /power": return reader.SetPower(Convert.ToInt32(Value(body, "power")));
            case "GET /tags": return new Dictionary<string, object> { { "tags", reader.CurrentTags() } };
            case "POST /write": return reader.WriteSingleEpc(Text(body, "old_epc"), Text(body, "tid"), Text(body, "new_epc"));
            case "POST /readback/fresh-cycle": return reader.FreshCycleReread(Text(body, "epc"), Text(body, "tid"));
            case "POST /readback/remove-and-reread": return reader.RemoveAndReread(Text(body, "epc"), Text(body, "tid"));
            case "POST /recovery/observe": return reader.ObserveOriginalForRecovery(Text(body, "old_epc"), Text(body, "tid"));
            case "POST /rfid/standard/write-authorize":
            case "POST /rfid/standard/readback":
            case "POST /rfid/standard/recover-reservation":
                // "POST /rfid/standard/readback" becomes "/rfid/standard/readback", the path that
                // the envelope or the signature covers.
                string path = route.Substring("POST ".Length);
                if (string.IsNullOrWhiteSpace(config.write_identity_file)) return PortableR1.Envelope(origin, path, body);
                // The identity file is read again on every request, so edits to it apply on the
                // next call; a missing or unparsable file surfaces as 400.
                Dictionary<string, object> identity = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(config.write_identity_file, Encoding.UTF8));
                return WorkstationIdentity.Sign(identity, origin, path, body, DateTimeOffset.UtcNow.ToUnixTimeSeconds(), serializer);
        }
        return null;
    }

    private static object Value(Dictionary<string, object> body, string key) {
        object value;
        return body != null && body.TryGetValue(key, out value) ? value : null;
    }
    /// <summary>
    /// Convert.ToString of a null object returns an empty string, so a missing key reaches the
    /// reader as "" rather than null.
    /// </summary>
    private static string Text(Dictionary<string, object> body, string key) { return Convert.ToString(Value(body, key)); }

    private static Dictionary<string, object> Error(string message) {
        return new Dictionary<string, object> { { "error", message } };
    }

    private static void Answer(HttpListenerResponse response, int status, object value, JavaScriptSerializer serializer) {
        response.StatusCode = status;
        // A null value sets only the status, with no body or content type; the preflight's 204
        // relies on this.
        if (value == null) return;
        byte[] bytes = Encoding.UTF8.GetBytes(serializer.Serialize(value));
        response.ContentType = "application/json; charset=utf-8";
        response.ContentLength64 = bytes.Length;
        response.OutputStream.Write(bytes, 0, bytes.Length);
    }

    public void Dispose() {
        // Stop is called only while listening, so Dispose also works when Start never ran; the
        // following Close makes the pending GetContext in Listen throw.
        if (listener.IsListening) listener.Stop();
        listener.Close();
    }
}
}
