/*
 * Tests exercise the game handler through JsBridge: sign-in and sign-up against a local account
 * service, patching from a static patch server, launching a shell script as the game, language
 * fallback while preparing arguments, and the server list bytes built by the proxy. The
 * constructor writes an accounts file and a three-server list, then starts the service over them.
 * It also installs global settings, the game's folder and the game into Globals, which the bridge
 * and handler read. A ChromiumWebBrowser is created only so Globals holds one. Trace output is
 * captured so refusals and handler messages can be asserted.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using CefSharp.WinForms;
using MelmeVel;
using MelmeVel.Browser;
using MelmeVel.Games;
using MelmeVel.Handlers.Tera;
using MelmeVel.Handlers.Tera.Data;
using Xunit;

namespace Tests {
    /// <summary>
    /// The game handler's jobs through the JsBridge calls that join it to the launcher, against
    /// the account-service stand-in and a static patch server.
    /// </summary>
    public class HandlerTests : IDisposable {
        private readonly string root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "handler-" + Guid.NewGuid())).FullName;
        private readonly string folder;
        private readonly TestServer service;
        private readonly LauncherTests.TraceCapture log = new LauncherTests.TraceCapture();
        private readonly JsBridge bridge = new JsBridge(null);
        /// <summary>
        /// LangMap maps the settings language "en" to EN, the value the fallback test looks for in
        /// the trace.
        /// </summary>
        private readonly Game game = new Game { Ident = "tera", Name = "Tera", Executable = "game.sh", Arguments = "-lang=쏇", LangMap = { ["en"] = "EN" } };

        public HandlerTests() {
            folder = Directory.CreateDirectory(Path.Combine(root, "game")).FullName;
            File.WriteAllText(Path.Combine(root, "accounts.json"), "{\"alice\": \"pw1\"}");
            // Servers listed out of id order (2, 7, 5) with LastServerId 7, so the proxy test can
            // see them reordered.
            File.WriteAllText(Path.Combine(root, "servers.json"), "{\"Servers\": [" + Server(2, "10.0.0.2") + ", " + Server(7, "10.0.0.7") + ", " + Server(5, "10.0.0.5") + "], \"LastServerId\": 7}");
            service = new TestServer(root, TestServer.AccountService, Path.Combine(root, "accounts.json"), Path.Combine(root, "servers.json"));
            // Points the game's server-list variable at the service's servers path; the server
            // list test passes this value to GetServerList.
            game.Vars["쏺"] = service.Url + "servers";
            // Settings file kept under root, with the account service URL and game language the
            // handler reads.
            Globals.CzSettings = new Settings(Path.Combine(root, "settings.json"), false) { AccountServiceUrl = service.Url, GameLanguage = "en" };
            Globals.CzSettings.Folders["tera"] = folder;
            Globals.Games["tera"] = game;
            // a control installs a WinForms context, which no loop pumps here: keep xunit's
            SynchronizationContext context = SynchronizationContext.Current;
            Globals.ChromiumBrowser = new ChromiumWebBrowser("page");
            SynchronizationContext.SetSynchronizationContext(context);
            Trace.Listeners.Add(log);
        }

        public void Dispose() {
            Trace.Listeners.Remove(log);
            service.Dispose();
            Directory.Delete(root, true);
        }

        [Fact]
        public async Task GameSignInGetsTicketAndWrongPasswordSignsOut() {
            // A successful sign-in leaves the handler signed in with a 32-character lowercase hex
            // ticket; the failed one that follows clears both, so the earlier success does not
            // linger.
            Assert.True(await bridge.SignInGame("tera", "alice", "pw1"));
            Assert.True(bridge.handler.IsSignedIn);
            Assert.Matches("^[0-9a-f]{32}$", bridge.handler.Ticket);

            Assert.False(await bridge.SignInGame("tera", "alice", "wrong"));
            Assert.False(bridge.handler.IsSignedIn);
            Assert.Null(bridge.handler.Ticket);
        }

        [Fact]
        public async Task SignUpCreatesAccountThatSignsIn() {
            // bob signs in only after sign-up; a second sign-up with the same name fails.
            Assert.False(await bridge.SignInGame("tera", "bob", "pw2"));
            Assert.True(await bridge.SignUpGame("bob", "pw2", "dev", "t"));
            Assert.False(await bridge.SignUpGame("bob", "pw2", "dev", "t"));
            Assert.True(await bridge.SignInGame("tera", "bob", "pw2"));
        }

        [Fact]
        public void PatchAppliesNewerPatchesOldestFirstAndWritesVersion() {
            string patches = Directory.CreateDirectory(Path.Combine(root, "patches")).FullName;
            // A comment line and ids out of order; the version file holds 1, so p2 and then p3
            // apply and the version ends at 3.
            File.WriteAllText(Path.Combine(patches, "list.txt"), "// list\n1 p1.zip\n3 p3.zip\n2 p2.zip\n");
            PatcherTests.Zip(Path.Combine(patches, "p1.zip"), "+skip.txt", "skip.txt");
            PatcherTests.Zip(Path.Combine(patches, "p2.zip"), "+data/a.txt\n-old.txt", "data/a.txt");
            PatcherTests.Zip(Path.Combine(patches, "p3.zip"), "+data/a.txt", "data/a.txt");
            File.WriteAllText(Path.Combine(folder, "old.txt"), "old");
            // The file under this name holds the installed version: patching starts from 1, and
            // the pump waits for it to read 3.
            File.WriteAllText(Path.Combine(folder, "쎩"), "1");

            // Refused before PatchList is set on the game.
            Assert.False(bridge.PatchGame("tera"));
            using (var web = new TestServer(patches)) {
                game.PatchList = web.Url + "list.txt";
                Assert.True(bridge.PatchGame("tera"));
                Assert.True(LauncherTests.Pump(() => File.ReadAllText(Path.Combine(folder, "쎩")) == "3"));
                // The patching client is the last process in the shared bridge once this patch has
                // run.
                var client = (PatchingClient)Globals.CzBridge.GetActiveProcesses().Last();
                Assert.True(client.IsComplete);
                Assert.Equal(100f, client.GetPercent());
            }
            // p3's copy wins over p2's because patches apply oldest first; p2 removed old.txt, and
            // p1's skip.txt was never written because p1 is not above the installed version.
            Assert.Equal("p3.zip:data/a.txt", File.ReadAllText(Path.Combine(folder, "data/a.txt")));
            Assert.False(File.Exists(Path.Combine(folder, "old.txt")));
            Assert.False(File.Exists(Path.Combine(folder, "skip.txt")));

            // With no folder configured for the game, PatchGame refuses again.
            Globals.CzSettings.Folders.Remove("tera");
            Assert.False(bridge.PatchGame("tera"));
        }

        [Fact]
        public async Task PatchEntryLeavingFolderStopsAtVersionReached() {
            string patches = Directory.CreateDirectory(Path.Combine(root, "patches")).FullName;
            File.WriteAllText(Path.Combine(patches, "list.txt"), "1 p1.zip\n2 p2.zip\n");
            PatcherTests.Zip(Path.Combine(patches, "p1.zip"), "+a.txt", "a.txt");
            // p2 deletes a path above the game folder; patching stops there, cancelled, with the
            // version left at 1 from p1.
            PatcherTests.Zip(Path.Combine(patches, "p2.zip"), "-../outside.txt", "a.txt");
            using (var web = new TestServer(patches)) {
                var client = new PatchingClient("tera", "Tera", web.Url + "list.txt", folder, 0);
                Assert.True(client.CheckForPatches());
                await client.Patch();
                Assert.True(client.Cancelled);
                Assert.Equal(1, client.GetVersion());
                // A list URL the server does not have gives no patches.
                Assert.False(new PatchingClient("tera", "Tera", web.Url + "none.txt", folder, 0).CheckForPatches());
            }
        }

        [Fact]
        public async Task LaunchCopiesLanguageFilePassesArgumentsAndSetsGameState() {
            // The script writes its arguments to args.txt in its working folder and sleeps a
            // second, so GameState reads 1 before the process exits.
            File.WriteAllText(Path.Combine(folder, "game.sh"), "#!/bin/sh\necho \"$*\" > args.txt\nsleep 1\n");
            Process.Start("chmod", "+x " + Path.Combine(folder, "game.sh")).WaitForExit();
            File.WriteAllText(Path.Combine(folder, "쏈"), "lang");

            // Not signed in yet, so launch is refused with an alert in the trace and the script
            // never runs.
            Assert.False(bridge.LaunchGame("tera"));
            Assert.Contains("alert(\"Launch refused: 쏪\")", log.Text);
            Assert.False(File.Exists(Path.Combine(folder, "args.txt")));

            Assert.True(await bridge.SignInGame("tera", "alice", "pw1"));
            Assert.True(bridge.LaunchGame("tera"));
            Assert.Equal(1, Globals.GameState);
            Assert.Same(game, Globals.CurrentGame);
            // GameState drops back to 0 only after the game process exits.
            Assert.True(LauncherTests.Pump(() => Globals.GameState == 0 && Globals.GameProcess.HasExited));
            // The script's echo shows the argument line the handler built from the game's
            // Arguments.
            Assert.Equal("-lang=쏛\n", File.ReadAllText(Path.Combine(folder, "args.txt")));
            // The language file written above shows up under a second name with the same content.
            Assert.Equal("lang", File.ReadAllText(Path.Combine(folder, "쏽")));
            // no user32 here: the message window's failure is traced by the handler
            Assert.True(LauncherTests.Pump(() => log.Text.Contains("쏩쏲")));
        }

        [Fact]
        public void LanguageFallsBackToFirstMappedThenDefault() {
            // With GameLanguage "fr" and only "en" in LangMap, the trace shows a fallback to the
            // first mapped value EN; after LangMap is cleared it shows another fallback, and with
            // no folders PrepareArguments throws ArgumentException.
            var handler = new SnailPatcher();
            Globals.CzSettings.GameLanguage = "fr";
            handler.PrepareArguments(game, "");
            Assert.Contains("쏑fr쎧EN쏋", log.Text);
            Assert.Contains("쎸", log.Text);

            game.LangMap.Clear();
            handler.PrepareArguments(game, "");
            Assert.Contains("쏑fr쏰쏚쏋", log.Text);
            Globals.CzSettings.Folders.Clear();
            Assert.Throws<ArgumentException>(() => handler.PrepareArguments(game, ""));
        }

        [Fact]
        public void ServerListFromProxyAddressLaidOutHighestIdFirst() {
            var handler = new SnailPatcher();
            ServerListResponse list = handler.GetServerList(game.Vars["쏺"], "alice", "pw1");
            // GetServerList keeps the file's order, 2, 7, 5.
            Assert.Equal(new[] { 2, 7, 5 }, list.Servers.Select(s => s.ServerId));

            var proxy = new SnailPatcherProxy(game, handler);
            // GetServerListBytes is not public, so it is called by reflection.
            var bytes = (byte[])typeof(SnailPatcherProxy).GetMethod("GetServerListBytes", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(proxy, new object[] { list });
            var ids = new List<int>();
            int p = 0;
            // Each server record starts with byte 10 and has its id as an int at offset 4; the
            // loop ends at the first record start that is not 10.
            while (bytes[p] == 10) {
                ids.Add(BitConverter.ToInt32(bytes, p + 4));
                p += 8;
                for (int i = 0; i < 5; i++) {
                    // Five length-prefixed fields follow the 8-byte head; each takes 2 header
                    // bytes plus the length held in its second byte, and the last two are one byte
                    // longer.
                    p += 2 + bytes[p + 1] + (i >= 3 ? 1 : 0);
                }
                // Then come bytes 61, 10, 0, 0 and the id, with the port as an int at offset 6;
                // for id 7 that is 7807, the record's 17 bytes in all.
                Assert.Equal(new byte[] { 61, 10, 0, 0, (byte)ids.Last() }, bytes.Skip(p).Take(5));
                Assert.Equal(7800 + ids.Last(), BitConverter.ToInt32(bytes, p + 6));
                p += 17;
            }
            // Records come highest id first, then byte 21 and the int 7, the LastServerId.
            Assert.Equal(new[] { 7, 5, 2 }, ids);
            Assert.Equal(21, bytes[p]);
            Assert.Equal(7, BitConverter.ToInt32(bytes, p + 1));
        }

        private static string Server(int id, string address) {
            // The port is 7800 plus the id, which the proxy byte check relies on.
            return $"{{\"ServerId\": {id}, \"Name\": \"S{id}\", \"Category\": \"PVE\", \"Open\": \"open\", \"Crowdness\": \"low\", \"CharacterCount\": 1, \"Address\": \"{address}\", \"Port\": {7800 + id}}}";
        }
    }
}
