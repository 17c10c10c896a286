/*
 * Checks Qin's settings API and its start-model action against a real Qin. Saved values are
 * cleaned, checked, and written into config.json, which is laid over the defaults. Numbers are
 * read the same way under a comma-decimal locale. The start command runs only when nothing is
 * already listening on the endpoint's port.
 */
using System.IO;
using Xunit;

public class SettingsTests
{
    [Fact]
    public void SettingsSaveTakesOnlyItsKeysAndLaysConfigOverTheDefaults()
    {
        using (var q = new QinHost(new { model = "local-7b" }, start: false))
        {
            q.Env["LANG"] = "de_DE.UTF-8";   // a comma-decimal culture: numbers must still be read invariantly
            q.Start();
            var s = q.Call("/api/settings").Body;
            // The config sets only model, so maxSteps 40 comes from the defaults.
            Assert.Equal("local-7b", s["model"]); Assert.Equal(40, s["maxSteps"]);
            // The read-back shows how the saved values are cleaned. A blank name falls back to
            // Qin, and access root comes back as full. The strings "0.7" and "12" are read as
            // numbers despite the German locale. skipVersion is not taken from this call.
            Assert.Equal(200, q.Call("/api/settings", new { name = " ", access = "root", temperature = "0.7", maxSteps = "12", autoUpdate = false, skipVersion = "9.9", systemPrompt = "Be brief." }).Code);
            s = q.Call("/api/settings").Body;
            Assert.Equal("Qin", s["name"]); Assert.Equal("full", s["access"]);
            Assert.Equal(0.7m, s["temperature"]); Assert.Equal(12, s["maxSteps"]); Assert.Equal(false, s["autoUpdate"]);
            Assert.Equal("", s["skipVersion"]); Assert.Equal("Be brief.", s["systemPrompt"]);
            Assert.Contains("\"maxSteps\":12", File.ReadAllText(Path.Combine(q.Data, "config.json")));
            // /api/resetprompt restores the default prompt, which keeps its {name} placeholder.
            q.Call("/api/resetprompt", new { });
            Assert.StartsWith("You are {name}, a local AI", (string)q.Call("/api/settings").Body["systemPrompt"]);
        }
    }

    [Fact]
    public void StartModelRunsTheStartCommandOnlyWhenThePortIsClosed()
    {
        // The endpoint points at a free port with nothing listening. The start command runs
        // ModelServer.exe from stubs/bin on that port.
        int port = QinHost.FreePort();
        string start = "mono " + Path.Combine(QinHost.Root, "stubs", "bin", "ModelServer.exe") + " " + port;
        using (var q = new QinHost(new { endpoint = "http://127.0.0.1:" + port, startCommand = start }))
        {
            Assert.Equal(false, q.State()["modelUp"]);
            // The first call runs the command, and modelUp turns true once the server answers.
            Assert.StartsWith("Starting the model.", (string)q.Call("/api/startmodel", new { }).Body["message"]);
            q.WaitState(s => (bool)s["modelUp"]);
            // Now the port is open, so a second call does not run the command again.
            Assert.StartsWith("The model server is already running on port " + port, (string)q.Call("/api/startmodel", new { }).Body["message"]);
            q.Call("/api/settings", new { endpoint = "http://127.0.0.1:" + QinHost.FreePort(), startCommand = "" });
            // The new endpoint uses another free port with no command set, so the call refuses
            // before starting anything.
            Assert.Equal("No start command set (Settings).", q.Call("/api/startmodel", new { }).Body["message"]);
        }
    }
}
