// Stand-in for the connector's web service: pairing by an 8-digit code, the device's work queue
// and results, and the website's part (approve a code, remove a computer, send a request and read
// its result). It listens on 127.0.0.1 at the port given as its argument and keeps everything in
// memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

internal static class Server {
    private class Pairing {
        public string secret;
        public string credential;
        public DateTime expires;
    }

    private class Request {
        public Dictionary<string, object> work;
        public Dictionary<string, object> result;
    }

    private static readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 16777216 };
    private static readonly Dictionary<string, Pairing> pairings = new Dictionary<string, Pairing>();
    private static readonly Dictionary<string, Request> requests = new Dictionary<string, Request>();
    private static readonly Queue<Request> queue = new Queue<Request>();
    private static readonly object gate = new object();
    private static readonly RandomNumberGenerator random = RandomNumberGenerator.Create();

    private static string Random(int bytes) {
        byte[] b = new byte[bytes];
        lock (random) random.GetBytes(b);
        return Convert.ToBase64String(b).Replace('+', '-').Replace('/', '_');
    }

    private static string Code() {
        byte[] b = new byte[8];
        lock (random) random.GetBytes(b);
        return (BitConverter.ToUInt64(b, 0) % 100000000).ToString("D8");
    }

    static void Main(string[] args) {
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
        listener.Start();
        Console.WriteLine("Stand-in server listening on http://127.0.0.1:" + args[0]);
        while (true) {
            HttpListenerContext c = listener.GetContext();
            ThreadPool.QueueUserWorkItem(delegate { Handle(c); });
        }
    }

    private static void Handle(HttpListenerContext c) {
        int code = 200;
        object answer;
        try {
            string[] path = c.Request.Url.AbsolutePath.Trim('/').Split('/');
            string method = c.Request.HttpMethod, route = method + " " + String.Join("/", path, 0, Math.Min(3, path.Length));
            string last = path[path.Length - 1], key = (c.Request.Headers["Authorization"] ?? "").Replace("Bearer ", "");
            string text;
            using (StreamReader r = new StreamReader(c.Request.InputStream)) text = r.ReadToEnd();
            Dictionary<string, object> body = text.Trim() == "" ? new Dictionary<string, object>() : json.Deserialize<Dictionary<string, object>>(text);
            lock (gate) answer = Route(route, last, key, body, ref code);
        } catch (Exception e) {
            code = 400;
            answer = new Dictionary<string, object> { { "error", e.Message } };
        }
        byte[] b = Encoding.UTF8.GetBytes(json.Serialize(answer));
        try {
            c.Response.StatusCode = code;
            c.Response.ContentType = "application/json";
            c.Response.ContentLength64 = b.Length;
            c.Response.OutputStream.Write(b, 0, b.Length);
            c.Response.Close();
        } catch (Exception) { } // The listener has answered it already (411 for a POST without a length) or the caller left.
    }

    // Runs under the gate.
    private static object Route(string route, string last, string key, Dictionary<string, object> body, ref int code) {
        Pairing pairing;
        Request request;
        if (route == "POST api/pair/start") {
            string value;
            do value = Code(); while (pairings.ContainsKey(value));
            pairings[value] = new Pairing { secret = Random(24), expires = DateTime.UtcNow.AddMinutes(5) };
            return new Dictionary<string, object> { { "code", value }, { "secret", pairings[value].secret } };
        }
        if (route == "GET api/pair/status") {
            if (!pairings.TryGetValue(last, out pairing) || pairing.secret != key) { code = 401; return "Unknown code"; }
            if (pairing.credential == null) return new Dictionary<string, object> { { "status", pairing.expires < DateTime.UtcNow ? "expired" : "pending" } };
            return new Dictionary<string, object> { { "status", "approved" }, { "credential", pairing.credential } };
        }
        if (route == "POST api/pair/approve") {
            if (!pairings.TryGetValue(last, out pairing) || pairing.credential != null || pairing.expires < DateTime.UtcNow) { code = 404; return "No pending code"; }
            pairing.credential = Random(36);
            return new Dictionary<string, object> { { "status", "approved" } };
        }
        if (route == "DELETE api/pair/" + last) {
            if (!pairings.Remove(last)) { code = 404; return "Unknown code"; }
            return new Dictionary<string, object> { { "status", "removed" } };
        }
        if (route == "POST api/requests") {
            request = new Request { work = new Dictionary<string, object> { { "id", Random(12) }, { "operation", body["operation"] }, { "data", body.ContainsKey("data") ? body["data"] : null } } };
            requests[(string)request.work["id"]] = request;
            queue.Enqueue(request);
            Monitor.PulseAll(gate);
            return new Dictionary<string, object> { { "id", request.work["id"] } };
        }
        if (route == "GET api/requests/" + last) {
            if (!requests.TryGetValue(last, out request)) { code = 404; return "Unknown request"; }
            Dictionary<string, object> state = new Dictionary<string, object>(request.result ?? new Dictionary<string, object>());
            state["status"] = request.result == null ? "pending" : "done";
            return state;
        }
        // The device's part needs the credential of an approved pairing.
        bool paired = false;
        foreach (Pairing p in pairings.Values) paired |= key != "" && p.credential == key;
        if (!paired && route.Contains(" api/device/")) { code = 401; return "Not paired"; }
        if (route == "GET api/device/work") {
            // A long poll: waits up to 3 s for a queued request.
            DateTime end = DateTime.UtcNow.AddSeconds(3);
            while (queue.Count == 0 && DateTime.UtcNow < end) Monitor.Wait(gate, Math.Max(0, (int)(end - DateTime.UtcNow).TotalMilliseconds));
            if (queue.Count == 0) return new Dictionary<string, object> { { "operation", "idle" } };
            return queue.Dequeue().work;
        }
        if (route == "POST api/device/result") {
            if (!requests.TryGetValue(last, out request)) { code = 404; return "Unknown request"; }
            request.result = body;
            return new Dictionary<string, object> { { "status", "kept" } };
        }
        code = 404;
        return "Not found";
    }
}
