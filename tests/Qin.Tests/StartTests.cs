using System.IO;
using System.Text.RegularExpressions;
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
            Assert.Equal(403, q.Call("/api/state", null, "X-Qin-Token", null).Code);
            Assert.Matches("^[0-9a-f]{64}$", q.Token);
        }
    }
}
