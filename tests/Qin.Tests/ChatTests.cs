/*
 * Drives whole chat runs through the running Qin against a scripted FakeModel. It covers tool
 * calls and their results, history and events surviving a restart, refused sends, the step limit,
 * retries of cut-off tool calls, trimming of old history, and Stop. Each test sets m.Answer to
 * choose the model's replies. It then reads m.Requests to see exactly what Qin sent, and reads the
 * events or state.json to see what Qin recorded.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

public class ChatTests
{
    [Fact]
    public void ChatRunAnswersToolCallsAndKeepsTheConversationAcrossARestart()
    {
        using (var m = new FakeModel())
        using (var q = new QinHost(new { endpoint = m.Url }))
        {
            // A request whose last message is the user's gets a list_dir call. A request ending in
            // the tool result gets that result echoed back, so the say event shows the directory
            // listing.
            m.Answer = r => (string)FakeModel.Last(r)["role"] == "user" ? FakeModel.Calls("list_dir", new { path = q.Home }) : FakeModel.Text("Found: " + FakeModel.Last(r)["content"]);
            string ev = q.RunToEnd("what is in my home?");
            Assert.Contains("tool: list_dir:  " + q.Home, ev);
            // The listing must show the .quinn data folder that QinHost made in the home, written
            // with a trailing backslash.
            Assert.Contains("say: Found: .quinn\\", ev);
            // Requests[1] is the second model call. It must carry exactly one tool message, tied
            // to the id c1 that FakeModel.Calls gave the call.
            var tool = FakeModel.Messages(m.Requests[1], "tool").Single();
            Assert.Equal("c1", tool["tool_call_id"]);
            // After quitting and restarting, the event log must read the same as before the
            // restart.
            q.Quit(); q.Start();
            Assert.Equal(ev, QinHost.Text(q.State()["events"]));
            q.RunToEnd("again");
            // The first run used two requests, so Requests[2] opens the second run. Its first user
            // message must still be the old question, which shows that the history was kept across
            // the restart.
            Assert.Equal("what is in my home?", FakeModel.Messages(m.Requests[2], "user")[0]["content"]);
        }
    }

    [Fact]
    public void RunRefusesEmptyAndBusySendsAndSinceOutOfRangeStartsAtZero()
    {
        using (var m = new FakeModel())
        using (var q = new QinHost(new { endpoint = m.Url }))
        {
            // Text that is only whitespace is refused with 400 before any model request is made.
            Assert.Equal(400, q.Call("/api/send", new { text = "  " }).Code);
            m.Answer = r => { m.Release.WaitOne(); return FakeModel.Text("done"); };
            Assert.Equal(200, q.Call("/api/send", new { text = "first" }).Code);
            // While the first send is held by Release, a second send gets 409.
            Assert.Equal(409, q.Call("/api/send", new { text = "second" }).Code);
            m.Release.Set();
            q.WaitState(s => !(bool)s["busy"]);
            // The value since=99 is past the end, so the whole list of this run's two events comes
            // back. The value since=1 returns only the events after the first.
            var all = q.Call("/api/state?since=99").Body;
            Assert.Equal(2, ((object[])all["events"]).Length);
            Assert.Single((object[])q.Call("/api/state?since=1").Body["events"]);
        }
    }

    [Fact]
    public void StepLimitEndsTheRunWithItsMessage()
    {
        using (var m = new FakeModel())
        using (var q = new QinHost(new { endpoint = m.Url, maxSteps = 2 }))
        {
            m.Answer = r => FakeModel.Calls("list_dir", new { path = q.Home });
            // Every reply is another tool call, so only maxSteps = 2 ends the run, after exactly
            // two model requests.
            Assert.Contains("info: Stopped at the step limit (2).", q.RunToEnd("loop"));
            Assert.Equal(2, m.Requests.Count);
        }
    }

    [Fact]
    public void CutOffToolCallIsRetriedThreeTimesThenTheRunStops()
    {
        using (var m = new FakeModel())
        using (var q = new QinHost(new { endpoint = m.Url }))
        {
            // Every model request fails with a 500 carrying a tool-call parse error. Qin retries
            // three times, making four requests in all, then gives up with an error event.
            m.Answer = r => Tuple.Create(500, "{\"error\":\"Failed to parse tool call arguments as JSON\"}");
            string ev = q.RunToEnd("write a big file");
            Assert.Equal(4, m.Requests.Count);
            Assert.Equal(3, ev.Split('\n').Count(l => l.StartsWith("info: That tool call was too big")));
            Assert.Contains("error: A tool call kept coming out too big", ev);
            // Each retry sends a message starting with the too-large hint as the conversation's
            // last message.
            Assert.StartsWith("Your last tool call was too large", (string)FakeModel.Last(m.Requests[1])["content"]);
        }
    }

    [Fact]
    public void TrimDropsOldTurnsThenShortensOldToolOutputNear70000Characters()
    {
        using (var m = new FakeModel())
        using (var q = new QinHost(new { endpoint = m.Url }, start: false))
        {
            // A saved history with an old user turn and a 75000-character reply is written to
            // state.json before Qin starts, so Qin loads it at startup.
            var old = new object[] { new { role = "user", content = "old" }, new { role = "assistant", content = new string('a', 75000) } };
            File.WriteAllText(Path.Combine(q.Data, "state.json"), QinHost.J.Serialize(new { history = old, events = new object[0] }));
            string big = Path.Combine(q.Home, "big.txt");
            File.WriteAllText(big, new string('b', 13000));
            q.Start();
            // The first request gets six read_file calls on a 13000-character file, which would
            // add 78000 characters of tool output. Every later request gets plain text.
            m.Answer = r => m.Requests.Count == 1 ? FakeModel.Calls(Enumerable.Repeat(new object[] { "read_file", new { path = big } }, 6).SelectMany(x => x).ToArray()) : FakeModel.Text("ok");
            q.RunToEnd("read it six times");
            // The first user message in the first request is the new one, so the old turns were
            // already dropped before the first model call.
            Assert.Equal("read it six times", FakeModel.Messages(m.Requests[0], "user")[0]["content"]);
            var tools = FakeModel.Messages(m.Requests[1], "tool").Select(t => ((string)t["content"]).Length > 1000 ? "full" : (string)t["content"]);
            // In the second request, the two oldest outputs become the trimmed marker and the four
            // newest stay whole. An output counts as whole when it is over 1000 characters. The
            // four whole outputs total 52000 characters.
            Assert.Equal(new[] { "[older output trimmed]", "[older output trimmed]", "full", "full", "full", "full" }, tools);
        }
    }

    [Fact]
    public void StopAbortsTheModelRequestAndKillsTheToolAndNewIsRefusedWhileBusy()
    {
        using (var m = new FakeModel())
        using (var q = new QinHost(new { endpoint = m.Url }))
        {
            // The model request is held and never answered. Stop must still end the run within 10
            // s, which shows that the request itself is aborted.
            m.Answer = r => { m.Release.WaitOne(); return FakeModel.Text("late"); };
            q.Call("/api/send", new { text = "think long" });
            q.WaitState(s => m.Requests.Count == 1);
            // /api/new is refused with 409 while a run is busy.
            Assert.Equal(409, q.Call("/api/new", new { }).Code);
            q.Call("/api/stop", new { });
            Assert.Contains("info: Stopped.", QinHost.Text(q.WaitState(s => !(bool)s["busy"], 10)["events"]));

            // The first call sleeps 60 s in PowerShell. Stop must end the run within 10 s, so the
            // sleep cannot be waited out.
            m.Answer = r => FakeModel.Calls("run_powershell", new { command = "Start-Sleep 60" }, "list_dir", new { path = q.Home });
            q.Call("/api/send", new { text = "sleep" });
            q.WaitState(s => QinHost.Text(s["events"]).Contains("tool: run_powershell"));
            q.Call("/api/stop", new { });
            Assert.EndsWith("info: Stopped.", QinHost.Text(q.WaitState(s => !(bool)s["busy"], 10)["events"]));
            // The queued list_dir call is not run. It is recorded in state.json with the Stop
            // reason as its result.
            Assert.Contains("Not run: the owner pressed Stop.", File.ReadAllText(Path.Combine(q.Data, "state.json")));

            Assert.Equal(200, q.Call("/api/new", new { }).Code);
            var st = q.State();
            // Once the run is idle, /api/new clears the events and epoch reads 1.
            Assert.Empty((object[])st["events"]); Assert.Equal(1, st["epoch"]);
        }
    }
}
