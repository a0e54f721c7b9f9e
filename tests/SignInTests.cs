/*
 * Tests FrmMain's sign-in against a local python account service. Each test runs in a fresh temp
 * folder made current, with one account "a+b"/"pw", a config pointing at the service URL and an
 * empty game list. Dispose stops the service and deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using MelmeVel;
using Xunit;

namespace Tests {
    public class SignInTests : IDisposable {
        private readonly string root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "signin-" + Guid.NewGuid())).FullName;
        private readonly TestServer accountService;

        public SignInTests() {
            Directory.SetCurrentDirectory(root);
            File.WriteAllText("accounts.json", "{\"a+b\": \"pw\"}");
            File.WriteAllText("servers.json", "{}");
            accountService = new TestServer(root, TestServer.AccountService, "accounts.json", "servers.json");
            File.WriteAllText(Application.CONFIG_FILE, "{\"AccountServiceUrl\": \"" + accountService.Url + "\"}");
            File.WriteAllText(Application.GAME_LIST, "[]");
        }

        public void Dispose() {
            accountService.Dispose();
            // Leaves the folder first, so it is no longer the working directory when it is
            // deleted.
            Directory.SetCurrentDirectory(Path.GetTempPath());
            Directory.Delete(root, true);
        }

        [Fact]
        public void RememberedAccountSignsInAfterStartAndShowsProfile() {
            File.WriteAllText(Application.CONF_FILE, "{\"Username\": \"a+b\", \"Password\": \"pw\"}");
            var trace = new LauncherTests.TraceCapture();
            Trace.Listeners.Add(trace);
            try {
                using (var form = new FrmMain()) {
                    form.Show();
                    // The '+' in the remembered username shows up as '-' in the profile hash the
                    // trace must contain.
                    Assert.True(LauncherTests.Pump(() => trace.Text.Contains("window.location.hash = '#/profile/a-b'")));
                }
            } finally {
                Trace.Listeners.Remove(trace);
            }
        }

        [Fact]
        public void SignInFailsOnWrongPasswordOrNoServiceAndNeedsRememberedAccount() {
            using (new FrmMain()) {
                // No remembered account file was written here, so Ticket fails.
                Assert.False(Globals.CheaterZeroMethods.Ticket(out _, out _));
                // Off the form's thread, as FrmMain.StartGetHasInternetCheck calls it.
                Assert.False(Task.Run(() => Globals.CheaterZeroMethods.SignIn("a+b", "wrong")).Result.Success);

                // Killing the service makes the next sign-in throw a WebException, which Result
                // wraps in an AggregateException.
                accountService.Dispose();
                var error = Assert.ThrowsAny<AggregateException>(() => Task.Run(() => Globals.CheaterZeroMethods.SignIn("a+b", "pw")).Result);
                Assert.IsType<WebException>(error.GetBaseException());
            }
        }
    }
}
