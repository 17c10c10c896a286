/*
 * Tests Qin's speaker. It covers the /api/speak switch and its config entry, and the voice
 * channel's key checks. It also calls Speakable and SpeakAsync by reflection on the Quinn type
 * inside Qin.exe. The reflection tests set Quinn's static DataDir and Cfg themselves and run
 * without a Qin process. A TcpListener on port 12393 receives whatever SpeakAsync posts, and
 * speak.log in the data folder records what it did.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Xunit;

public class SpeakTests
{
    /// <summary>
    /// Looks up the non-public type Quinn in the Qin assembly. Run and Set reach its non-public
    /// static members by name, so renaming one breaks these tests at run time, not at compile time.
    /// </summary>
    static readonly Type Quinn = Type.GetType("Quinn, Qin");
    static object Run(string method, params object[] a) => Quinn.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, a);
    static void Set(string field, object v) => Quinn.GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, v);

    [Fact]
    public void SpeakerOnAndOffIsSavedAndShown()
    {
        using (var q = new QinHost())
        {
            // The reply echoes the new setting, and the same setting shows up in state and in
            // config.json.
            Assert.Equal(false, q.Call("/api/speak", new { on = false }).Body["speak"]);
            Assert.Equal(false, q.State()["speak"]);
            Assert.Contains("\"speak\":false", File.ReadAllText(Path.Combine(q.Data, "config.json")));
            q.Call("/api/speak", new { on = true });
            Assert.Equal(true, q.State()["speak"]);
        }
    }

    [Fact]
    public void SpeakableDropsMarkupAndMakesOneLineOfSentences()
    {
        // The expected result shows how the text is cleaned. Markup, code blocks, the think block,
        // the emoji and the pipe are dropped, and link and image text is kept. A bare URL becomes
        // 'a link', Qin becomes Quinn, and each line becomes a sentence.
        string s = "# Plan\n- **Bold** step\n> a `quote`\n```\nx = 1\n```\n<think>hidden</think>See ![pic](p.png) and [the docs](http://x.y) or https://a.b/c \U0001F600\nQin | is _ready_!";
        Assert.Equal("Plan. Bold step. a quote. See pic and the docs or a link. Quinn is ready!", Run("Speakable", s));
        // Eighty 30-character sentences make 2400 characters. The output must stop at a sentence
        // end between 1300 and 1400 characters.
        string sentences = string.Concat(Enumerable.Repeat("This sentence is long enough. ", 80));
        string cut = (string)Run("Speakable", sentences);
        Assert.True(cut.Length <= 1400 && cut.Length > 1300); Assert.EndsWith("enough.", cut);
        // A 2000-character text with no sentence end is cut at exactly 1400 characters.
        Assert.Equal(1400, ((string)Run("Speakable", new string('a', 2000))).Length);
    }

    [Fact]
    public void SpeakAsyncSendsTheSpeakableReplyWithTheFaceKeyOnlyWhenOnAndKeyed()
    {
        string data = Path.Combine(Path.GetTempPath(), "qin-speak-" + Guid.NewGuid().ToString("N")), face = Path.Combine(data, "face"), log = Path.Combine(data, "speak.log");
        Directory.CreateDirectory(face);
        File.WriteAllText(Path.Combine(face, "face-gate.json"), "{\"token\":\"key-1\"}");
        // Cfg is set to this very dictionary, so setting cfg["speak"] later changes what
        // SpeakAsync sees.
        var cfg = (Dictionary<string, object>)Run("Defaults");
        Set("DataDir", data); Set("Cfg", cfg);
        // SpeakAsync posts to the fixed port 12393, so the listener must be bound before the first
        // call.
        var l = new TcpListener(IPAddress.Loopback, 12393); l.Start();
        Func<string> Log = () => File.Exists(log) ? File.ReadAllText(log) : "";
        try
        {
            Run("SpeakAsync", "**Hello** from Qin");
            using (var c = l.AcceptTcpClient())
            {
                var buf = new byte[4096]; string req = ""; var ns = c.GetStream();
                while (!req.EndsWith("}")) req += Encoding.UTF8.GetString(buf, 0, ns.Read(buf, 0, buf.Length));
                Assert.StartsWith("POST /qh/say HTTP/1.1", req);
                Assert.Contains("X-Face-Key: key-1\r\n", req);
                // The posted text has been through Speakable: 'Hello from Quinn.' is 17
                // characters, which the log later reports.
                Assert.EndsWith("\r\n\r\n{\"who\":\"quinn\",\"text\":\"Hello from Quinn.\"}", req);
                var ok = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 0\r\n\r\n"); ns.Write(ok, 0, ok.Length);
            }
            File.Delete(Path.Combine(face, "face-gate.json"));
            Run("SpeakAsync", "Second reply");
            for (int i = 0; i < 50 && !Log().Contains("skipped: no face key"); i++) Thread.Sleep(100);
            // Once face-gate.json is deleted there is no key, so the second reply is logged as
            // skipped and not sent.
            Assert.Contains("sent 17 chars as quinn", Log()); Assert.Contains("skipped: no face key", Log());
            cfg["speak"] = false;
            Run("SpeakAsync", "Third reply");
            // The skip is asserted with no wait, so when the speaker is off it must be logged
            // before SpeakAsync returns.
            Assert.EndsWith("skipped: speaker off in Qin\r\n", Log());
            Thread.Sleep(500);
            // No pending connection after 500 ms shows that neither skipped reply reached the
            // listener.
            Assert.False(l.Pending());
        }
        finally { l.Stop(); Directory.Delete(data, true); }
    }

    [Fact]
    public void VoiceChannelRefusesBrowsersAndMissingShortOrWrongKeys()
    {
        using (var q = new QinHost())
        {
            string key = Path.Combine(q.Data, "face", "qin-voice.key");
            // Each check posts to /api/voice with the given header pairs, requires a 403, and
            // returns the message.
            Func<string[], string> voice = h => { var r = q.Call("/api/voice", new { text = "hi" }, h); Assert.Equal(403, r.Code); return (string)r.Body["message"]; };
            // An Origin header marks the request as coming from a browser and is refused before
            // any key is looked at.
            Assert.Equal("voice channel: browser requests not allowed", voice(new[] { "Origin", "http://localhost:4760" }));
            Assert.Equal("voice channel: no voice key on this PC", voice(new string[0]));
            Directory.CreateDirectory(Path.GetDirectoryName(key));
            File.WriteAllText(key, "short-key");
            // A key file holding only 'short-key' is treated as having no key. A 40-character key
            // that does not match gives 'wrong voice key'.
            Assert.Equal("voice channel: no voice key on this PC", voice(new[] { "X-Qin-Voice", "short-key" }));
            File.WriteAllText(key, new string('k', 40));
            Assert.Equal("voice channel: wrong voice key", voice(new[] { "X-Qin-Voice", new string('j', 40) }));
        }
    }
}
