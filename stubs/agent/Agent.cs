// Stand-in for the Windows agent that the connector embeds as agent.exe. The real agent lists the
// open applications and attaches to the chosen one's window; this one lists the processes of this
// machine from /proc, answers the target's state, echoes the commands it is sent and draws a frame
// naming the target and the last command.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;

internal static class Agent {
    private static readonly JavaScriptSerializer json = new JavaScriptSerializer();

    [DllImport("libc")]
    private static extern int readlink(string path, byte[] buffer, int size);

    private static string ExePath(int pid) {
        byte[] b = new byte[4096];
        int n = readlink("/proc/" + pid + "/exe", b, b.Length);
        return n > 0 ? Encoding.UTF8.GetString(b, 0, n) : null;
    }

    static void Main(string[] args) {
        if (args.Length == 1 && args[0] == "--list-apps") {
            List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();
            foreach (Process p in Process.GetProcesses()) {
                try {
                    string path = ExePath(p.Id);
                    if (path == null) continue;
                    // Linux processes have no window title: the command line stands in for it.
                    string title = File.ReadAllText("/proc/" + p.Id + "/cmdline").Replace('\0', ' ').Trim();
                    list.Add(new Dictionary<string, object> { { "exe", Path.GetFileName(path) }, { "path", path }, { "pid", p.Id }, { "title", title } });
                } catch (IOException) { } finally { p.Dispose(); }
            }
            byte[] output = Encoding.UTF8.GetBytes(json.Serialize(list));
            using (Stream s = Console.OpenStandardOutput()) s.Write(output, 0, output.Length);
            return;
        }
        // agent.ini: [target] exe, path, pid and [agent] port, token, one key=value a line.
        Dictionary<string, string> ini = new Dictionary<string, string>();
        foreach (string line in File.ReadAllLines(args[0])) {
            int at = line.IndexOf('=');
            if (at > 0) ini[line.Substring(0, at)] = line.Substring(at + 1);
        }
        int pid = int.Parse(ini["pid"]);
        string lastCommand = "none";
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + ini["port"] + "/");
        listener.Start();
        while (true) {
            HttpListenerContext c = listener.GetContext();
            byte[] body = new byte[0];
            try {
                if (c.Request.Headers["Authorization"] != "Bearer " + ini["token"]) c.Response.StatusCode = 401;
                else if (c.Request.Url.AbsolutePath == "/state") {
                    // The generation is the target's start time in clock ticks since boot (field 22
                    // of /proc/<pid>/stat): it changes when the process is started again.
                    string stat = File.ReadAllText("/proc/" + pid + "/stat");
                    long generation = long.Parse(stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[19]);
                    c.Response.ContentType = "application/json";
                    body = Encoding.UTF8.GetBytes(json.Serialize(new Dictionary<string, object> { { "pid", pid }, { "exe", ini["exe"] }, { "generation", generation } }));
                } else if (c.Request.Url.AbsolutePath == "/command" && c.Request.HttpMethod == "POST") {
                    NameValueCollection form;
                    using (StreamReader r = new StreamReader(c.Request.InputStream)) form = HttpUtility.ParseQueryString(r.ReadToEnd());
                    Dictionary<string, object> received = new Dictionary<string, object>();
                    foreach (string key in form.AllKeys) received[key] = form[key];
                    lastCommand = json.Serialize(received);
                    c.Response.ContentType = "application/json";
                    body = Encoding.UTF8.GetBytes(json.Serialize(new Dictionary<string, object> { { "received", received } }));
                } else if (c.Request.Url.AbsolutePath == "/frame") {
                    using (Bitmap frame = new Bitmap(480, 120))
                    using (Graphics g = Graphics.FromImage(frame))
                    using (Font font = new Font(FontFamily.GenericSansSerif, 12F))
                    using (MemoryStream m = new MemoryStream()) {
                        g.Clear(Color.White);
                        g.DrawString(ini["exe"] + " · PID " + pid + "\nLast command: " + lastCommand, font, Brushes.Black, 10, 10);
                        frame.Save(m, ImageFormat.Png);
                        c.Response.ContentType = "image/png";
                        body = m.ToArray();
                    }
                } else c.Response.StatusCode = 404;
            } catch (Exception e) {
                c.Response.StatusCode = 500;
                body = Encoding.UTF8.GetBytes(e.Message);
            }
            c.Response.ContentLength64 = body.Length;
            c.Response.OutputStream.Write(body, 0, body.Length);
            c.Response.Close();
        }
    }
}
