/*
 * Runs one tool-calling round against FakeModel. The first model request is answered with six tool
 * calls, which the app runs. The second request then carries each tool's output as a "tool"
 * message, and these outputs are checked in call order. Switching access to chat must then drop
 * the tool list from later requests.
 */
using System.IO;
using System.Linq;
using Xunit;

public class ToolTests
{
    [Fact]
    public void ToolsRunAndAnswerTheModelAndChatAccessOffersNone()
    {
        using (var m = new FakeModel())
        using (var q = new QinHost(new { endpoint = m.Url }))
        {
            string dir = Path.Combine(q.Home, "notes"), file = Path.Combine(dir, "a.txt");
            // Only the first request, when Requests.Count is 1, gets the tool calls; every later
            // request gets the plain text "done", so the run ends.
            m.Answer = r => m.Requests.Count > 1 ? FakeModel.Text("done") : FakeModel.Calls(
                "write_file", new { path = file, content = "hello" }, "read_file", new { path = file }, "list_dir", new { path = dir },
                "read_file", new { path = Path.Combine(dir, "missing.txt") },
                "run_powershell", new { command = "Write-Output \"in $((Get-Location).Path)\"; exit 3" },
                "run_powershell", new { command = "Start-Sleep 30", timeout_sec = 1 });
            q.RunToEnd("use the tools");
            var outs = FakeModel.Messages(m.Requests[1], "tool").Select(t => (string)t["content"]).ToArray();
            // "hello" is 5 characters, which gives the count in the message.
            Assert.Equal("Wrote 5 characters to " + file, outs[0]);
            Assert.Equal("hello", outs[1]);
            Assert.Equal("a.txt  5", outs[2].Trim());
            Assert.StartsWith("ERROR: ", outs[3]);
            // The command runs with the home folder as its current directory, and its nonzero exit
            // code is appended; removing \r lets CRLF output compare equal.
            Assert.Equal("in " + q.Home + "\n[exit code 3]\n", outs[4].Replace("\r", ""));
            // timeout_sec 1 must cut the 30-second sleep short and report that it was stopped.
            Assert.Equal("[timed out after 1 s and was stopped]\n", outs[5].Replace("\r", ""));
            Assert.True(m.Requests[0].ContainsKey("tools"));

            q.Call("/api/settings", new { access = "chat" });
            q.RunToEnd("just talk");
            // Requests[2] is the first request of the second run, made after access became chat.
            Assert.False(m.Requests[2].ContainsKey("tools"));
        }
    }
}
