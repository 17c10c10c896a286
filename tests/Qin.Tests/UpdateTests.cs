/*
 * Tests the update check and install against a local HttpListener acting as the update feed. A
 * background thread serves the fixed setup payload for /setup.exe and the current latest JSON for
 * any other path. Offer rewrites that JSON, so each test sets the offer before the app asks. Qin()
 * points the app's feed variable at the listener and sets TMPDIR before Start, because the Env
 * changes only take effect if made before launch. The running version is 0.1.21, so an offer of
 * 0.1.21 counts as up to date.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

public class UpdateTests : IDisposable
{
    readonly string url = "http://127.0.0.1:" + QinHost.FreePort() + "/";
    readonly HttpListener feed = new HttpListener();
    /// <summary>
    /// Each byte is i*7 truncated to 8 bits, so for i=40 the value 280 becomes 24; the content is
    /// fixed, which lets Sha recompute its hash.
    /// </summary>
    readonly byte[] setup = Enumerable.Range(0, 100000).Select(i => (byte)(i * 7)).ToArray();
    string latest;

    public UpdateTests()
    {
        feed.Prefixes.Add(url); feed.Start();
        // IsBackground keeps this serving loop from holding the test process open.
        new Thread(() => { while (true) { var c = feed.GetContext(); var b = c.Request.Url.AbsolutePath == "/setup.exe" ? setup : Encoding.UTF8.GetBytes(latest); c.Response.OutputStream.Write(b, 0, b.Length); c.Response.Close(); } }) { IsBackground = true }.Start();
    }
    public void Dispose() => feed.Close();
    /// <summary>
    /// Produces lowercase hex without dashes, the form used in the sha256 field.
    /// </summary>
    string Sha(byte[] b) => BitConverter.ToString(SHA256.Create().ComputeHash(b)).Replace("-", "").ToLowerInvariant();
    /// <summary>
    /// The default size and hash describe the real payload; tests override one of them to make the
    /// install fail.
    /// </summary>
    void Offer(string version, long size = 100000, string sha = null) =>
        latest = QinHost.J.Serialize(new { version, url = url + "setup.exe", sha256 = sha ?? Sha(setup), size, notes = "Faster." });
    QinHost Qin(object config = null)
    {
        var q = new QinHost(config, start: false);
        q.Env["NORLAFEN_UPDATE_FEED"] = url + "latest.json";
        // The folder name contains non-ASCII letters, so temp paths with such characters are
        // exercised.
        q.Env["TMPDIR"] = Directory.CreateDirectory(Path.Combine(q.Home, "Zoë Ångström")).FullName;   // a user name with non-ASCII letters
        q.Start();
        return q;
    }
    /// <summary>
    /// Returns the result field, which these tests expect to be "available" or "uptodate".
    /// </summary>
    static string Check(QinHost q) => (string)q.Call("/api/update", new { what = "check" }).Body["result"];

    [Fact]
    public void StartupCheckOffersTheNewerVersionThenLaterAndSkip()
    {
        Offer("0.1.22");
        using (var q = Qin())
        {
            // The startup check runs by itself; the test waits until the state shows the prompt.
            var s = q.WaitState(x => (bool)x["updPrompt"], 15);
            Assert.Equal("0.1.22", s["update"]); Assert.Equal("Faster.", s["updNotes"]);
            q.Call("/api/update", new { what = "later" });
            Assert.Equal(false, q.State()["updPrompt"]);
            // Skip records skipVersion, but a manual Check still reports the version as available.
            Assert.Equal("Skipped version 0.1.22. You won't be asked about it again; Check For Updates still finds it.", q.Call("/api/update", new { what = "skip" }).Body["message"]);
            Assert.Equal("0.1.22", q.Call("/api/settings").Body["skipVersion"]);
            Assert.Equal("available", Check(q));
        }
    }

    [Fact]
    public void SameOrPreReleaseIsUpToDateAndABadEntryFallsBackToTheNewestSetupInTheFolder()
    {
        string dir = Path.Combine(Path.GetTempPath(), "qin-upd-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        // Only the 0.1.30 file is expected to be picked, so 0.1.30 must rank above 0.1.9, and the
        // beta and unversioned names must not win.
        foreach (var f in new[] { "Qin-Setup-0.1.9.exe", "Qin-Setup-0.1.30.exe", "Qin-Setup-0.4.0-beta.exe", "Qin-Setup-old.exe" }) File.WriteAllText(Path.Combine(dir, f), "x");
        Offer("0.1.21");
        using (var q = Qin(new { autoUpdate = false, updateDir = dir }))
        {
            Assert.Equal("uptodate", Check(q));
            // A pre-release of the same version also counts as up to date.
            Offer("0.1.21-beta");
            Assert.Equal("uptodate", Check(q));
            // With an invalid hash, the feed entry is set aside and the folder supplies the
            // answer.
            Offer("0.2.0", sha: "not-a-hash");
            Assert.Equal("available", Check(q));
            var u = q.Call("/api/update").Body;
            Assert.Equal("0.1.30", u["latest"]); Assert.Equal("folder", u["from"]);
        }
        Directory.Delete(dir, true);
    }

    [Fact]
    public void InstallRejectsAWrongSizeOrHashThenInstallsAndEndsQin()
    {
        using (var q = Qin(new { autoUpdate = false }))
        {
            // The download is expected under TMPDIR in this subfolder.
            string file = Path.Combine(q.Env["TMPDIR"], "NorlaFenUpdates", "qin", "Qin-Setup-0.1.22.exe");
            // A size of 99999, one byte short, must make install answer 409 and leave no file
            // behind.
            Offer("0.1.22", size: 99999); Check(q);
            var r = q.Call("/api/update", new { what = "install" });
            Assert.Equal(409, r.Code); Assert.StartsWith("The download was the wrong size", (string)r.Body["message"]);
            Assert.False(File.Exists(file));
            // The size is now correct but the hash does not match, so the install must again be
            // refused.
            Offer("0.1.22", sha: new string('0', 64)); Check(q);
            Assert.Equal("The download did not match its SHA-256 fingerprint, so it was not installed.", q.Call("/api/update", new { what = "install" }).Body["message"]);
            Assert.False(File.Exists(file));
            Offer("0.1.22"); Check(q);
            Assert.StartsWith("Updating to 0.1.22.", (string)q.Call("/api/update", new { what = "install" }).Body["message"]);
            Assert.Equal(setup, File.ReadAllBytes(file));
            // The helper script saved next to the download must name the file; after that the app
            // ends.
            Assert.Contains(file, File.ReadAllText(Path.Combine(Path.GetDirectoryName(file), "update-and-reopen.cmd")));
            Assert.True(q.Proc.WaitForExit(10000));
        }
    }
}
