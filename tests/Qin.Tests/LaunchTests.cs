/*
 * Checks Qin's Launch board through its API: the default list, saving a list, opening a button,
 * and the model opening buttons by name through open_program. Each test button runs sh -c touch on
 * a file in the test home, and Appears polls for that file as proof that the program was started.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

public class LaunchTests
{
    /// <summary>
    /// The button starts sh with a touch command, so opening it leaves a file behind that the test
    /// can wait for.
    /// </summary>
    static object Touch(string id, string name, string file) => new { id, name, path = "sh", args = "-c \"touch '" + file + "'\"" };
    /// <summary>
    /// Polls up to 50 times, 100 ms apart, so it waits about five seconds in all.
    /// </summary>
    static bool Appears(string file) { for (int i = 0; i < 50 && !File.Exists(file); i++) Thread.Sleep(100); return File.Exists(file); }

    [Fact]
    public void LaunchBoardStartsWithPowerShellAndOpensAButton()
    {
        using (var q = new QinHost())
        {
            // A fresh home gets exactly one default button and writes launch.json.
            var first = (Dictionary<string, object>)((object[])q.Call("/api/launch/list").Body["items"]).Single();
            Assert.Equal("PowerShell (Admin)", first["name"]); Assert.Equal("powershell.exe", first["path"]);
            Assert.True(File.Exists(Path.Combine(q.Data, "launch.json")));
            string file = Path.Combine(q.Home, "opened");
            q.Call("/api/launch/save", new { items = new[] { Touch("t1", "Touch", file) } });
            var r = q.Call("/api/launch/open", new { id = "t1" }).Body;
            Assert.Equal(true, r["ok"]); Assert.Equal("Opened Touch.", r["message"]);
            Assert.True(Appears(file));
            // An unknown id gets 404.
            Assert.Equal(404, q.Call("/api/launch/open", new { id = "gone" }).Code);
            Assert.NotNull(q.Call("/api/launch/apps").Body["apps"]);
        }
    }

    [Fact]
    public void SaveCleansTheListAndTheModelOpensByExactThenPartialName()
    {
        using (var m = new FakeModel())
        using (var q = new QinHost(new { endpoint = m.Url }))
        {
            string one = Path.Combine(q.Home, "one"), two = Path.Combine(q.Home, "two");
            // The blank-named entry is dropped, leaving 2 + 70 = 72 entries, and the saved list
            // keeps the first 60. saved[0] is Marker two, whose id 'a b!' is saved as 'ab'.
            // Marker's own 'ab' then clashes, so it gets a fresh ten-hex-digit id.
            var items = new List<object> { new { name = "", path = "x" }, Touch("a b!", "Marker two", two), Touch("ab", "Marker", one) };
            items.AddRange(Enumerable.Range(0, 70).Select(i => new { name = "n" + i, path = "p" }));
            var saved = ((object[])q.Call("/api/launch/save", new { items }).Body["items"]).Cast<Dictionary<string, object>>().ToArray();
            Assert.Equal(60, saved.Length);
            Assert.Equal("ab", saved[0]["id"]); Assert.Matches("^[0-9a-f]{10}$", (string)saved[1]["id"]);
            // A body that uses the key list instead of items gets 400.
            Assert.Equal(400, q.Call("/api/launch/save", new { list = items }).Code);

            // The first request gets four open_program calls. '?' lists the buttons. 'MARKER'
            // matches Marker exactly, ignoring case, ahead of Marker two. 'two' matches Marker two
            // by part of its name. 'zz' matches nothing.
            m.Answer = r => m.Requests.Count > 1 ? FakeModel.Text("ok") : FakeModel.Calls("open_program", new { name = "?" }, "open_program", new { name = "MARKER" }, "open_program", new { name = "two" }, "open_program", new { name = "zz" });
            q.RunToEnd("open them");
            var outs = FakeModel.Messages(m.Requests[1], "tool").Select(t => (string)t["content"]).ToArray();
            Assert.StartsWith("Buttons on the Launch board: Marker two, Marker, n0,", outs[0]);
            Assert.Equal(new[] { "Opened Marker.", "Opened Marker two." }, outs.Skip(1).Take(2));
            Assert.StartsWith("No button named 'zz'", outs[3]);
            Assert.True(Appears(one) && Appears(two));
        }
    }
}
