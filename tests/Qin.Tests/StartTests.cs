/*
 * Checks how the app starts and guards its HTTP API with a token. Each test launches the app
 * through QinHost and sends requests with and without a valid X-Qin-Token header. Passing null as
 * that header's value is expected to be refused with 403, while the default call is expected to
 * succeed.
 */
using System.IO;
using Xunit;

public class StartTests
{
    [Fact]
    public void StartServesStateOnlyWithToken()
    {
        using (var q = new QinHost())
        {
            var s = q.State();
            Assert.Equal("Qin", s["name"]); Assert.Equal("0.1.21", s["version"]); Assert.Equal(false, s["busy"]);
            // This is the same endpoint that State() reads, but with the token header set to null,
            // so it must be refused.
            Assert.Equal(403, q.Call("/api/state", null, "X-Qin-Token", null).Code);
            // The token must be 64 lowercase hex characters.
            Assert.Matches("^[0-9a-f]{64}$", q.Token);
        }
    }

    [Fact]
    public void ShortTokenIsReplacedAndQuitNeedsTheTokenThenEndsQin()
    {
        using (var q = new QinHost(start: false))
        {
            // start: false lets the test plant a 16-character token in the data folder before
            // launch; once started, the app must replace it with a 64-character one.
            File.WriteAllText(Path.Combine(q.Data, "token.txt"), "0123456789abcdef");
            q.Start();
            Assert.Matches("^[0-9a-f]{64}$", q.Token);
            Assert.Equal(403, q.Call("/api/settings", null, "X-Qin-Token", "0123456789abcdef").Code);
            Assert.Equal(403, q.Call("/api/quit", new { }, "X-Qin-Token", null).Code);
            // A refused quit must leave the process running, so it must not exit within one
            // second.
            Assert.False(q.Proc.WaitForExit(1000));
            // The default call carries the real token, so this quit succeeds and the process must
            // end within ten seconds.
            Assert.Equal(200, q.Call("/api/quit", new { }).Code);
            Assert.True(q.Proc.WaitForExit(10000));
        }
    }

    [Fact]
    public void ChatPageIsServedAndItsTokensGoOnlyToSameOriginRequests()
    {
        using (var q = new QinHost())
        {
            var page = q.Call("/", null, "X-Qin-Token", null);
            Assert.Equal(200, page.Code);
            // The root page needs no token and must match ui/index.html exactly.
            Assert.Equal(File.ReadAllText(Path.Combine(QinHost.Root, "ui", "index.html")), page.Raw);
            // uitoken returns the host token plus a 48-hex window token only when Sec-Fetch-Site
            // is same-origin; the next two calls show that a missing header and cross-site both
            // get 403.
            var t = q.Call("/api/uitoken", null, "X-Qin-Token", null, "Sec-Fetch-Site", "same-origin").Body;
            Assert.Equal(q.Token, t["token"]); Assert.Matches("^[0-9a-f]{48}$", (string)t["window"]);
            Assert.Equal(403, q.Call("/api/uitoken", null, "X-Qin-Token", null).Code);
            Assert.Equal(403, q.Call("/api/uitoken", null, "X-Qin-Token", null, "Sec-Fetch-Site", "cross-site").Code);
        }
    }
}
