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
    public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
    public static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Qin.exe");
    public readonly string Home = Path.Combine(Path.GetTempPath(), "qin-test-" + Guid.NewGuid().ToString("N"));
    public string Data => Path.Combine(Home, ".quinn");
    public string Token => File.ReadAllText(Path.Combine(Data, "token.txt")).Trim();
    public readonly Dictionary<string, string> Env = new Dictionary<string, string>();
    public Process Proc;

    public QinHost(object config = null, bool start = true)
    {
        Directory.CreateDirectory(Data);
        if (config != null) File.WriteAllText(Path.Combine(Data, "config.json"), J.Serialize(config));
        if (start) Start();
    }
    static string FindRoot(string d) => File.Exists(Path.Combine(d, "Qin.csproj")) ? d : FindRoot(Path.GetDirectoryName(d.TrimEnd('/')));
    public static int FreePort() { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); int p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return p; }

    public ProcessStartInfo Mono(string args)
    {
        var psi = new ProcessStartInfo("mono", "\"" + Exe + "\" " + args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        var e = psi.EnvironmentVariables;
        e["NORLAFEN_UPDATE_DEV"] = "1"; e["NORLAFEN_TEST_HOME"] = Home; e["HOME"] = Home; e["TMPDIR"] = Home; e["MONO_IOMAP"] = "all";
        e.Remove("XDG_CONFIG_HOME"); e.Remove("XDG_DATA_HOME");
        e["PATH"] = Path.Combine(Root, "stubs") + ":" + e["PATH"];
        e["LD_LIBRARY_PATH"] = Path.Combine(Root, "stubs", "bin"); e["LD_PRELOAD"] = Path.Combine(Root, "stubs", "bin", "libuser32.so");
        foreach (var kv in Env) e[kv.Key] = kv.Value;
        return psi;
    }
    public void Start()
    {
        Proc = Process.Start(Mono("--no-window"));
        Proc.BeginOutputReadLine(); Proc.BeginErrorReadLine();
        for (int i = 0; i < 100; i++)
        {
            try { if (File.Exists(Path.Combine(Data, "token.txt")) && Call("/api/state").Code == 200) return; } catch { }
            Thread.Sleep(200);
        }
        throw new Exception("Qin did not start");
    }
    public void Quit()
    {
        try { Call("/api/quit", new { }); } catch { }
        if (!Proc.WaitForExit(10000)) Proc.Kill();
    }

    public (int Code, Dictionary<string, object> Body) Call(string path, object post = null, params string[] headers)
    {
        var r = (HttpWebRequest)WebRequest.Create("http://localhost:4760" + path);
        r.Proxy = null; r.Timeout = 60000; r.Headers["X-Qin-Token"] = Token;
        for (int i = 0; i + 1 < headers.Length; i += 2) if (headers[i + 1] == null) r.Headers.Remove(headers[i]); else r.Headers[headers[i]] = headers[i + 1];
        if (post != null)
        {
            r.Method = "POST"; r.ContentType = "application/json";
            var b = Encoding.UTF8.GetBytes(post as string ?? J.Serialize(post));
            using (var s = r.GetRequestStream()) s.Write(b, 0, b.Length);
        }
        HttpWebResponse resp;
        try { resp = (HttpWebResponse)r.GetResponse(); } catch (WebException ex) when (ex.Response != null) { resp = (HttpWebResponse)ex.Response; }
        using (resp) using (var sr = new StreamReader(resp.GetResponseStream()))
            return ((int)resp.StatusCode, J.DeserializeObject(sr.ReadToEnd()) as Dictionary<string, object>);
    }
    public Dictionary<string, object> State() => Call("/api/state").Body;
    public static string Text(object events) => string.Join("\n", ((object[])events).Cast<Dictionary<string, object>>().Select(e => e["k"] + ": " + e["x"]));
    // Polls /api/state until the condition holds.
    public Dictionary<string, object> WaitState(Func<Dictionary<string, object>, bool> until, int seconds = 30)
    {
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
        Assert.Equal(200, Call("/api/send", new { text }).Code);
        return Text(WaitState(s => !(bool)s["busy"])["events"]);
    }
    // Every process that still carries this home in its environment (Qin, and what it started).
    public List<int> Processes() => Directory.GetDirectories("/proc").Select(d => Path.GetFileName(d)).Where(p => p.All(char.IsDigit)).Where(p =>
    { try { return File.ReadAllText("/proc/" + p + "/environ").Contains("NORLAFEN_TEST_HOME=" + Home + "\0"); } catch { return false; } }).Select(int.Parse).ToList();
    public void Dispose()
    {
        if (Proc != null && !Proc.HasExited) Quit();
        foreach (int p in Processes()) try { Process.GetProcessById(p).Kill(); } catch { }
        try { Directory.Delete(Home, true); } catch { }
    }
}
