/*
 * Checks that the app starts a vault helper once Unlock.exe appears in the expected folder under
 * Home, forwards /api/unlock calls to it, and shows the model only login names and usernames.
 * Before the exe exists, status answers 503. The first status call after copying it starts the
 * vault, and the test then polls until status answers 200.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

public class VaultTests
{
    [Fact]
    public void QinStartsTheVaultAndForwardsToItAndTheModelSeesNamesOnly()
    {
        using (var m = new FakeModel())
        using (var q = new QinHost(new { endpoint = m.Url }))
        {
            var none = q.Call("/api/unlock/status");
            Assert.Equal(503, none.Code); Assert.Equal("The vault has not been started yet.", none.Body["message"]);

            string dir = Path.Combine(q.Home, ".local", "share", "Programs", "Unlock");
            Directory.CreateDirectory(dir);
            // The stub is copied into the folder the app searches for the vault program.
            File.Copy(Path.Combine(QinHost.Root, "stubs", "bin", "Unlock.exe"), Path.Combine(dir, "Unlock.exe"));
            Assert.StartsWith("Starting the vault.", (string)q.Call("/api/unlock/status").Body["message"]);
            // The predicate ignores the state passed in and polls the status endpoint instead.
            q.WaitState(s => q.Call("/api/unlock/status").Code == 200);

            Assert.Equal(200, q.Call("/api/unlock/save-login", new { name = "Mail", username = "me", password = "pw1" }).Code);
            q.Call("/api/unlock/save-login", new { name = "Bank", username = "ann", password = "pw2" });
            var sites = ((object[])q.Call("/api/unlock/list").Body["sites"]).Cast<Dictionary<string, object>>();
            // Logins must be listed in the order they were saved.
            Assert.Equal(new[] { "Mail", "Bank" }, sites.Select(s => s["name"]));
            // Passwords must never appear in the list.
            Assert.All(sites, s => Assert.False(s.ContainsKey("password")));

            // The first request gets a list_logins call filtered by "mai"; later requests get
            // plain text.
            m.Answer = r => m.Requests.Count > 1 ? FakeModel.Text("ok") : FakeModel.Calls("list_logins", new { filter = "mai" });
            q.RunToEnd("which logins?");
            // The tool result, the last message of the second request, lists only Mail with its
            // username, so the filter matched Mail regardless of case and excluded Bank.
            Assert.Equal("Login buttons in the Vault tab (the owner presses Log in on one; you cannot):\n- Mail (me)", FakeModel.Last(m.Requests[1])["content"]);
        }
    }
}
