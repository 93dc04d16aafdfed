using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

// The forms share one display connection, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test gets an isolated home, the stand-in server (started once, in this process, before any
// Connector reads CONNECTOR_SERVER) and the windows and processes it opens, closed after it.
public abstract class Session : IDisposable {
    private static readonly string server;
    internal static readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 16777216 };
    protected readonly string home = Path.Combine(Path.GetTempPath(), "connector-test-" + Guid.NewGuid().ToString("N"));
    private readonly List<Form> forms = new List<Form>();
    private readonly List<Process> processes = new List<Process>();

    static Session() {
        System.Net.Sockets.TcpListener l = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        l.Start();
        string port = ((IPEndPoint)l.LocalEndpoint).Port.ToString();
        l.Stop();
        server = "http://127.0.0.1:" + port;
        Environment.SetEnvironmentVariable("CONNECTOR_SERVER", server);
        ServicePointManager.DefaultConnectionLimit = 12;
        MethodInfo main = Assembly.Load("server").GetType("Server").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
        new Thread(delegate () { main.Invoke(null, new object[] { new[] { port } }); }) { IsBackground = true }.Start();
    }

    public void Dispose() {
        foreach (Form f in forms) f.Close();
        foreach (Process p in processes) { try { p.Kill(); } catch (InvalidOperationException) { } p.Dispose(); }
    }

    internal static T Field<T>(object o, string name) {
        return (T)o.GetType().GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
    }

    internal static string Status(Connector c) { return Field<Label>(c, "status").Text; }

    internal static void Click(Connector c, string button) { Field<Button>(c, button).PerformClick(); }

    // Waits while the window's messages are handled.
    internal static void Until(Func<bool> done, int seconds) {
        DateTime end = DateTime.UtcNow.AddSeconds(seconds);
        while (!done()) {
            if (DateTime.UtcNow > end) throw new TimeoutException();
            Application.DoEvents();
            Thread.Sleep(50);
        }
    }

    // Shows a Connector on this test's home and waits for its first list of applications.
    internal Connector Open() {
        Connector c = new Connector(home);
        forms.Add(c);
        c.Show();
        Until(delegate { return Field<ComboBox>(c, "apps").Items.Count > 0; }, 30);
        return c;
    }

    // Starts a copy of sleep under the given path, so that the agent lists it by that path.
    internal Process Run(string path) {
        if (!File.Exists(path)) {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.Copy("/bin/sleep", path);
        }
        Process p = Process.Start(new ProcessStartInfo(path, "600") { UseShellExecute = false });
        processes.Add(p);
        return p;
    }

    internal static void Select(Connector c, int pid) {
        ComboBox apps = Field<ComboBox>(c, "apps");
        Click(c, "refresh");
        foreach (object item in apps.Items)
            if ((int)Field<Dictionary<string, object>>(item, "data")["pid"] == pid) apps.SelectedItem = item;
    }

    internal static void Share(Connector c, int pid) {
        Select(c, pid);
        Click(c, "share");
    }

    // Connect this computer, then approve its code as the website does; answers the code.
    internal static string Pair(Connector c) {
        TextBox code = Field<TextBox>(c, "code");
        Click(c, "pair");
        Until(delegate { return code.Text.Length == 8; }, 20);
        string value = code.Text;
        Website("POST", "/api/pair/approve/" + value, null);
        Until(delegate { return code.Text == "" && Field<Button>(c, "share").Enabled; }, 20);
        return value;
    }

    internal static Dictionary<string, object> Website(string method, string path, object body) {
        HttpWebRequest r = (HttpWebRequest)WebRequest.Create(server + path);
        r.Method = method;
        if (method != "GET") {
            byte[] b = Encoding.UTF8.GetBytes(json.Serialize(body ?? new Dictionary<string, object>()));
            r.ContentType = "application/json";
            using (Stream s = r.GetRequestStream()) s.Write(b, 0, b.Length);
        }
        using (WebResponse w = r.GetResponse())
        using (StreamReader s = new StreamReader(w.GetResponseStream()))
            return json.Deserialize<Dictionary<string, object>>(s.ReadToEnd());
    }

    // Sends a request to the paired computer as the website does and waits for its result.
    internal static Dictionary<string, object> Ask(string operation, object data) {
        string id = (string)Website("POST", "/api/requests", new Dictionary<string, object> { { "operation", operation }, { "data", data } })["id"];
        Dictionary<string, object> result = null;
        Until(delegate { result = Website("GET", "/api/requests/" + id, null); return (string)result["status"] == "done"; }, 30);
        return result;
    }
}
