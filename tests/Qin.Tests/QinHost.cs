/*
 * Test harness shared by every Qin test class. QinHost gives each test a fresh temp home with a
 * .quinn data folder and can write config.json there. It starts Qin.exe under mono with that home,
 * waits for the API on the fixed port 4760, and sends calls signed with Qin's token. FakeModel is
 * an in-process chat-completions server: tests script its replies through Answer and inspect the
 * Requests it recorded. Because every Qin uses the same port, the assembly turns off test
 * parallelization, and each host is disposed before the next one starts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Starts the real Qin.exe under mono as its users do (--no-window, a home of its own), talks to its API, and ends it.
sealed class QinHost : IDisposable
{
    public static readonly JavaScriptSerializer J = new JavaScriptSerializer();
    /// <summary>
    /// Root is where stubs and stubs/bin are looked up, both for the child environment and for
    /// ModelServer.exe.
    /// </summary>
    public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
    public static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Qin.exe");
    /// <summary>
    /// A unique temp folder for each host. It serves as HOME and TMPDIR for Qin, and Processes
    /// looks for it in each process's environment.
    /// </summary>
    public readonly string Home = Path.Combine(Path.GetTempPath(), "qin-test-" + Guid.NewGuid().ToString("N"));
    public string Data => Path.Combine(Home, ".quinn");
    /// <summary>
    /// The token is read from the file on every use, so it always matches the one Qin wrote at its
    /// latest start.
    /// </summary>
    public string Token => File.ReadAllText(Path.Combine(Data, "token.txt")).Trim();
    /// <summary>
    /// These values are applied last in Mono and override the defaults. They take effect only for
    /// processes started after they are set.
    /// </summary>
    public readonly Dictionary<string, string> Env = new Dictionary<string, string>();
    public Process Proc;

    public QinHost(object config = null, bool start = true)
    {
        Directory.CreateDirectory(Data);
        // The config is serialized exactly as given, so it holds only the keys the test passes in.
        if (config != null) File.WriteAllText(Path.Combine(Data, "config.json"), J.Serialize(config));
        if (start) Start();
    }
    /// <summary>
    /// Walks up one parent folder at a time until a folder holds Qin.csproj.
    /// </summary>
    static string FindRoot(string d) => File.Exists(Path.Combine(d, "Qin.csproj")) ? d : FindRoot(Path.GetDirectoryName(d.TrimEnd('/')));
    /// <summary>
    /// Binding port 0 lets the OS pick an unused port, which is read back and released at once.
    /// </summary>
    public static int FreePort() { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); int p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return p; }

    public ProcessStartInfo Mono(string args)
    {
        // Both output streams are redirected. Start drains them asynchronously, and Ask reads
        // standard output itself.
        var psi = new ProcessStartInfo("mono", "\"" + Exe + "\" " + args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        var e = psi.EnvironmentVariables;
        // Pointing HOME, TMPDIR and NORLAFEN_TEST_HOME at the test home keeps Qin's files inside
        // it. With XDG_CONFIG_HOME and XDG_DATA_HOME removed, mono's special folders also fall
        // back under HOME.
        e["NORLAFEN_UPDATE_DEV"] = "1"; e["NORLAFEN_TEST_HOME"] = Home; e["HOME"] = Home; e["TMPDIR"] = Home; e["MONO_IOMAP"] = "all";
        e.Remove("XDG_CONFIG_HOME"); e.Remove("XDG_DATA_HOME");
        // Putting stubs first on PATH makes programs that Qin starts by name resolve there first.
        // Every child also gets libuser32.so from stubs/bin preloaded.
        e["PATH"] = Path.Combine(Root, "stubs") + ":" + e["PATH"];
        e["LD_LIBRARY_PATH"] = Path.Combine(Root, "stubs", "bin"); e["LD_PRELOAD"] = Path.Combine(Root, "stubs", "bin", "libuser32.so");
        foreach (var kv in Env) e[kv.Key] = kv.Value;
        return psi;
    }
    public void Start()
    {
        // Start polls up to 100 times, 200 ms apart, so it waits about 20 s. Errors raised while
        // Qin is not yet listening are swallowed.
        Proc = Process.Start(Mono("--no-window"));
        Proc.BeginOutputReadLine(); Proc.BeginErrorReadLine();
        for (int i = 0; i < 100; i++)
        {
            // token.txt must exist before the call because Call reads it for the X-Qin-Token
            // header.
            try { if (File.Exists(Path.Combine(Data, "token.txt")) && Call("/api/state").Code == 200) return; } catch { }
            Thread.Sleep(200);
        }
        throw new Exception("Qin did not start");
    }
    public void Quit()
    {
        // The quit call may fail as Qin goes down, so its errors are ignored. A Qin still running
        // after 10 s is killed.
        try { Call("/api/quit", new { }); } catch { }
        if (!Proc.WaitForExit(10000)) Proc.Kill();
    }

    public (int Code, Dictionary<string, object> Body, string Raw) Call(string path, object post = null, params string[] headers)
    {
        // Every call goes to port 4760 with a 60 s timeout and the current token attached.
        var r = (HttpWebRequest)WebRequest.Create("http://localhost:4760" + path);
        r.Proxy = null; r.Timeout = 60000; r.Headers["X-Qin-Token"] = Token;
        // Extra headers come as name and value pairs. A null value removes that header, which lets
        // a test send a request without the token. A trailing name with no value is ignored.
        for (int i = 0; i + 1 < headers.Length; i += 2) if (headers[i + 1] == null) r.Headers.Remove(headers[i]); else r.Headers[headers[i]] = headers[i + 1];
        if (post != null)
        {
            r.Method = "POST"; r.ContentType = "application/json";
            // A string is sent as it is, and anything else is serialized to JSON. When no post
            // body is given, the call is a GET.
            var b = Encoding.UTF8.GetBytes(post as string ?? J.Serialize(post));
            using (var s = r.GetRequestStream()) s.Write(b, 0, b.Length);
        }
        HttpWebResponse resp;
        // GetResponse throws on error status codes. The response carried inside the exception is
        // used instead, so 4xx and 5xx statuses come back as codes. Failures that carry no
        // response, such as a refused connection, still throw.
        try { resp = (HttpWebResponse)r.GetResponse(); } catch (WebException ex) when (ex.Response != null) { resp = (HttpWebResponse)ex.Response; }
        string raw; using (resp) using (var sr = new StreamReader(resp.GetResponseStream())) raw = sr.ReadToEnd();
        // Body is null when the reply is not a JSON object. Raw keeps the reply text in every
        // case.
        Dictionary<string, object> body = null; try { body = J.DeserializeObject(raw) as Dictionary<string, object>; } catch { }
        return ((int)resp.StatusCode, body, raw);
    }
    public Dictionary<string, object> State() => Call("/api/state").Body;
    /// <summary>
    /// Turns events into lines of the form 'k: x', for example 'info: Stopped.', joined by
    /// newlines. These lines are what the tests match against.
    /// </summary>
    public static string Text(object events) => string.Join("\n", ((object[])events).Cast<Dictionary<string, object>>().Select(e => e["k"] + ": " + e["x"]));
    // Polls /api/state until the condition holds.
    public Dictionary<string, object> WaitState(Func<Dictionary<string, object>, bool> until, int seconds = 30)
    {
        // The deadline is checked only after a fresh state fetch, so the condition always gets one
        // last look before the timeout throws with the event log.
        var end = DateTime.Now.AddSeconds(seconds);
        while (true)
        {
            var s = State();
            if (until(s)) return s;
            if (DateTime.Now > end) throw new Exception("timed out; events:\n" + Text(s["events"]));
            Thread.Sleep(200);
        }
    }
    public string RunToEnd(string text)
    {
        // The send must be accepted with 200. The method then waits up to 30 s for busy to clear
        // and returns the run's event text.
        Assert.Equal(200, Call("/api/send", new { text }).Code);
        return Text(WaitState(s => !(bool)s["busy"])["events"]);
    }
    // Every process that still carries this home in its environment (Qin, and what it started).
    public List<int> Processes() => Directory.GetDirectories("/proc").Select(d => Path.GetFileName(d)).Where(p => p.All(char.IsDigit)).Where(p =>
    { try { return File.ReadAllText("/proc/" + p + "/environ").Contains("NORLAFEN_TEST_HOME=" + Home + "\0"); } catch { return false; } }).Select(int.Parse).ToList();
    public void Dispose()
    {
        // Only a Qin that is still running is asked to quit. Then every process that inherited
        // this home is killed, such as a model server Qin started, and the home is deleted. Errors
        // are ignored throughout.
        if (Proc != null && !Proc.HasExited) Quit();
        foreach (int p in Processes()) try { Process.GetProcessById(p).Kill(); } catch { }
        try { Directory.Delete(Home, true); } catch { }
    }
}

// A model server the test scripts: it keeps each chat-completions request, and Answer gives the reply
// (a message, or a Tuple of HTTP code and body for an error).
sealed class FakeModel : IDisposable
{
    /// <summary>
    /// The port is chosen once at construction, so Url stays fixed for this server's lifetime.
    /// </summary>
    public readonly string Url = "http://127.0.0.1:" + QinHost.FreePort();
    public readonly List<Dictionary<string, object>> Requests = new List<Dictionary<string, object>>();
    /// <summary>
    /// Release starts unset. An Answer that waits on it holds its request open until the test or
    /// Dispose calls Set.
    /// </summary>
    public readonly ManualResetEvent Release = new ManualResetEvent(false);
    /// <summary>
    /// By default, each request is answered by echoing the content of its last message.
    /// </summary>
    public Func<Dictionary<string, object>, object> Answer = r => Text("You said: " + Last(r)["content"]);
    readonly HttpListener l = new HttpListener();
    public FakeModel()
    {
        l.Prefixes.Add(Url + "/"); l.Start();
        // Each request is served on a pool thread, so an answer that is held open does not block
        // later requests. The accepting thread is a background thread and does not keep the test
        // process alive.
        new Thread(() => { while (true) { var c = l.GetContext(); ThreadPool.QueueUserWorkItem(_ => Serve(c)); } }) { IsBackground = true }.Start();
    }
    void Serve(HttpListenerContext c)
    {
        // Anything other than a POST gets 200 and a model list holding the single id fake.
        int code = 200; string text = "{\"data\":[{\"id\":\"fake\"}]}";
        if (c.Request.HttpMethod == "POST")
        {
            var req = (Dictionary<string, object>)QinHost.J.DeserializeObject(new StreamReader(c.Request.InputStream).ReadToEnd());
            lock (Requests) Requests.Add(req);
            var a = Answer(req);
            // A Tuple<int,string> answer sends that status code and raw body as they are. Any
            // other answer is wrapped as choices[0].message.
            if (a is Tuple<int, string> e) { code = e.Item1; text = e.Item2; }
            else text = QinHost.J.Serialize(new { choices = new[] { new { message = a } } });
        }
        var b = Encoding.UTF8.GetBytes(text);
        // Write errors are ignored, for example when Qin has already dropped a request it stopped.
        try { c.Response.StatusCode = code; c.Response.OutputStream.Write(b, 0, b.Length); c.Response.Close(); } catch { }
    }
    public static Dictionary<string, object> Last(Dictionary<string, object> req) { var m = (object[])req["messages"]; return (Dictionary<string, object>)m[m.Length - 1]; }
    public static Dictionary<string, object>[] Messages(Dictionary<string, object> req, string role) => ((object[])req["messages"]).Cast<Dictionary<string, object>>().Where(m => (string)m["role"] == role).ToArray();
    public static Dictionary<string, object> Text(string s) => new Dictionary<string, object> { { "role", "assistant" }, { "content", s } };
    // An assistant message with tool calls c1, c2, ...: name, arguments object, name, arguments object, ...
    public static Dictionary<string, object> Calls(params object[] nameArgs)
    {
        var calls = new List<object>();
        // The arguments are sent as a JSON string, as chat-completions tool calls carry them. The
        // id counts pairs, so the pair at i = 2 gets c2.
        for (int i = 0; i < nameArgs.Length; i += 2)
            calls.Add(new { id = "c" + (i / 2 + 1), type = "function", function = new { name = nameArgs[i], arguments = QinHost.J.Serialize(nameArgs[i + 1]) } });
        return new Dictionary<string, object> { { "role", "assistant" }, { "content", "" }, { "tool_calls", calls } };
    }
    /// <summary>
    /// Setting Release lets any answer still waiting finish its pool thread before the listener
    /// closes.
    /// </summary>
    public void Dispose() { Release.Set(); l.Close(); }
}
