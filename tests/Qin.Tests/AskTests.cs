/*
 * Runs Qin.exe a second time with --ask while QinHost already has a Qin running, building the
 * start info through QinHost.Mono so both processes share one test home. It checks that the reply
 * is printed on standard output with a newline and written to the --out file without one, and that
 * no second Qin is left behind. It also checks that a run already in progress turns the ask into
 * an ERROR line and exit code one.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

public class AskTests
{
    static (int Code, string Out) Ask(QinHost q, string args)
    {
        using (var p = Process.Start(q.Mono(args)))
        {
            // The read starts before the wait so the child cannot stall on a full output pipe
            // while the test waits for it to exit.
            var o = p.StandardOutput.ReadToEndAsync();
            Assert.True(p.WaitForExit(60000));
            // The process can exit while the read still has not finished; that happens when
            // another process holds the same pipe open.
            Assert.True(o.Wait(5000), "the output is still held open: by a second Qin?");
            return (p.ExitCode, o.Result);
        }
    }

    [Fact]
    public void AskPrintsTheReplyOfTheRunningQin()
    {
        using (var m = new FakeModel())
        using (var q = new QinHost(new { endpoint = m.Url }))
        {
            string file = Path.Combine(q.Home, "reply.txt");
            var r = Ask(q, "--ask hello --out \"" + file + "\"");
            Assert.Equal(0, r.Code);
            Assert.Equal("You said: hello\n", r.Out);
            Assert.Equal("You said: hello", File.ReadAllText(file));
            Assert.Equal(new[] { q.Proc.Id }, q.Processes());   // no second Qin was started
        }
    }

    [Fact]
    public void AskWhileARunIsBusyPrintsTheErrorAndExitsOne()
    {
        using (var m = new FakeModel())
        using (var q = new QinHost(new { endpoint = m.Url }))
        {
            // The held answer keeps the first send busy for the whole test. FakeModel.Dispose sets
            // Release at teardown and lets that request finish.
            m.Answer = r => { m.Release.WaitOne(); return FakeModel.Text("late"); };
            q.Call("/api/send", new { text = "slow" });
            var r = Ask(q, "--ask again");
            Assert.Equal(1, r.Code);
            Assert.StartsWith("ERROR: ", r.Out);
            Assert.Contains("busy - still working on the last job", r.Out);
        }
    }
}
