/*
 * Tests drive the launcher form end to end against a local web seed to check torrent downloads:
 * restoring queued downloads at start, a seed with nothing listening, and torrents that are
 * missing or malformed. Each instance makes a fresh temp folder and makes it the current
 * directory. It writes the config and a one-game list with a random ident, and lays out srv/game
 * with a binary file and a nested text file. MakeTorrent bencodes a multi-file torrent of that
 * folder with Be, pointing its url-list at the seed. Downloads filters the shared bridge's
 * processes by ident, and captured trace text shows what the form logged or pushed to the page.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using MelmeVel;
using MelmeVel.Games;
using MelmeVel.Processes;
using MelmeVel.Util;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests {
    /// <summary>
    /// Downloads from a torrent's web seed (python3 -m http.server on 127.0.0.1); each test uses
    /// its own ident, as the process bridge is shared by all tests.
    /// </summary>
    public class DownloadTests : IDisposable {
        /// <summary>
        /// Each instance gets its own folder, so one test's config, game list and torrent files
        /// never mix with another's.
        /// </summary>
        private readonly string root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "downloads-" + Guid.NewGuid())).FullName;
        /// <summary>
        /// Eight hex characters of a new GUID, so records that other tests leave in the shared
        /// bridge do not match this test's ident.
        /// </summary>
        private readonly string ident = "dl" + Guid.NewGuid().ToString("N").Substring(0, 8);
        private readonly LauncherTests.TraceCapture trace = new LauncherTests.TraceCapture();

        public DownloadTests() {
            // From here on, relative names such as Application.CONFIG_FILE and the torrent paths
            // resolve inside root.
            Directory.SetCurrentDirectory(root);
            File.WriteAllText(Application.CONFIG_FILE, "{\"UiLanguage\": \"en\", \"GameLanguage\": \"en\"}");
            File.WriteAllText(Application.GAME_LIST, "[{\"Ident\": \"" + ident + "\", \"Name\": \"Game\"}]");
            Trace.Listeners.Add(trace);
            var seedFiles = Directory.CreateDirectory(Path.Combine(root, "srv", "game", "sub")).FullName;
            // 300000 bytes of i*7 truncated to a byte: the pattern repeats every 256 bytes but is
            // not constant, so a block written at the wrong offset changes the comparison below.
            File.WriteAllBytes(Path.Combine(root, "srv", "game", "a.bin"), Enumerable.Range(0, 300000).Select(i => (byte)(i * 7)).ToArray());
            // A file name with a space inside a subfolder; the test reads it back from the saved
            // folder under the same name.
            File.WriteAllText(Path.Combine(seedFiles, "b c.txt"), "hello");
        }

        public void Dispose() {
            Trace.Listeners.Remove(trace);
            // Leaves root before deleting it, since the current directory would otherwise sit
            // inside the tree being removed.
            Directory.SetCurrentDirectory(Path.GetTempPath());
            Directory.Delete(root, true);
        }

        [Fact]
        public void RestoreFileAtStartFetchesKnownGameIntoFolderBesideProgramAndCloseForgetsIt() {
            // A known game with no configured folder downloads into a folder named after the ident
            // beside the test program; it lies outside root, so the finally block removes it.
            string saved = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ident);
            using (var seed = new TestServer(Path.Combine(root, "srv"))) {
                MakeTorrent("t.torrent", seed.Url);
                Directory.CreateDirectory(Application.TEMP_DIRECTORY);
                // Three restore lines: a known ident, an ident not in the game list, and a line
                // with only two fields; the asserts expect only the first to become a download.
                File.WriteAllText(Application.TORRENT_RESTORE_FILE, $"{ident}\tt.torrent\tx\nunknown{ident}\tt.torrent\tx\nshort\tline\n");
                try {
                    using (var form = new FrmMain()) {
                        // Checked before Show, so the curl status line must already be traced
                        // while the form is constructed.
                        Assert.Contains("Curl: 0 active transfer(s)", trace.Text);
                        form.Show();
                        // The finished download's record reaches the page through the pushed scripts.
                        Assert.True(LauncherTests.Pump(() => Downloads(ident).Any(d => d.IsComplete) && trace.Text.Contains("\"description\":\"game\",\"percent\":100.0")));
                        form.Close();
                    }
                    // After Close the record stays in the bridge, the chosen folder is saved under
                    // Folders in the config, and the ident's line is gone from the restore file.
                    Assert.Single(Downloads(ident));
                    Assert.Empty(Downloads("unknown" + ident));
                    Assert.Equal(File.ReadAllBytes(Path.Combine(root, "srv", "game", "a.bin")), File.ReadAllBytes(Path.Combine(saved, "a.bin")));
                    Assert.Equal("hello", File.ReadAllText(Path.Combine(saved, "sub", "b c.txt")));
                    Assert.Equal(saved, (string)JObject.Parse(File.ReadAllText(Application.CONFIG_FILE))["Folders"][ident]);
                    Assert.DoesNotContain(ident, File.ReadAllText(Application.TORRENT_RESTORE_FILE));
                } finally {
                    if (Directory.Exists(saved)) {
                        Directory.Delete(saved, true);
                    }
                }
            }
        }

        [Fact]
        public void SeedNotAnsweringIsLoggedAndCloseListsTheUnfinishedDownloadOnly() {
            // Backslashes are doubled so a Windows path stays valid inside the hand-written JSON
            // string.
            File.WriteAllText(Application.CONFIG_FILE, $"{{\"Folders\": {{\"{ident}\": \"{Path.Combine(root, "game").Replace("\\", "\\\\")}\"}}}}");
            // Binding port 0 picks a free port and Stop releases it, so the seed URL points at a
            // loopback port with nothing listening.
            var closed = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            closed.Start();
            int port = ((System.Net.IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();
            MakeTorrent("dead.torrent", $"http://127.0.0.1:{port}/");
            using (var form = new FrmMain()) {
                form.Show();
                Globals.JsBridgeMethods.AddToTorrentsQueue(Globals.Games[ident], "dead.torrent");
                // A completed download registered directly under ident+"done"; the restore file
                // filtered by the ident prefix must still hold just one line, the unfinished one.
                var finished = new Download(ident + "done", "Done", new CurlProcess(new CurlCancelHandler(new Torrent("dead.torrent"), root))) { IsComplete = true };
                Globals.CzBridge.Register(finished);
                // Pumps until the trace records the failed download for this ident and torrent.
                Assert.True(LauncherTests.Pump(() => trace.Text.Contains($"Download {ident} (dead.torrent)")));
                form.Close();
            }
            Download dl = Downloads(ident).Single();
            Assert.False(dl.IsComplete);
            Assert.NotEqual("Downloading", dl.StatusText);
            string[] lines = File.ReadAllLines(Application.TORRENT_RESTORE_FILE).Where(l => l.StartsWith(ident)).ToArray();
            // Restore lines are ident, torrent path and target folder separated by tabs, the
            // format the first test feeds in at start.
            Assert.Equal(new[] { $"{ident}\tdead.torrent\t{Path.Combine(root, "game")}" }, lines);
        }

        [Fact]
        public void MissingOrMalformedTorrentIsLoggedAndNotQueued() {
            // The info dictionary's name key has no value and nothing closes the dictionaries, so
            // parsing fails.
            File.WriteAllText("bad.torrent", "d4:infod4:name");
            // The form is never shown; constructing it fills Globals.Games and the bridge methods
            // used below.
            using (new FrmMain()) {
                Globals.JsBridgeMethods.AddToTorrentsQueue(Globals.Games[ident], "missing.torrent");
                Globals.JsBridgeMethods.AddToTorrentsQueue(Globals.Games[ident], "bad.torrent");
            }
            Assert.Contains($"Download of {ident} from missing.torrent not queued", trace.Text);
            Assert.Contains($"Download of {ident} from bad.torrent not queued: Malformed torrent file", trace.Text);
            Assert.Empty(Downloads(ident));
        }

        private static List<Download> Downloads(string ident) {
            // GetActiveProcesses spans every test in the run, so filtering by ident keeps only
            // this test's records.
            return Globals.CzBridge.GetActiveProcesses().OfType<Download>().Where(d => d.Ident == ident).ToList();
        }

        // A multi-file torrent of srv/game.
        private void MakeTorrent(string path, string seed) {
            // Paths inside the torrent are relative to srv/game, split on the separator into the
            // segment list of a multi-file torrent.
            string folder = Path.Combine(root, "srv", "game");
            var files = Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Select(f => (object)new Dictionary<string, object> {
                ["length"] = new FileInfo(f).Length,
                ["path"] = f.Substring(folder.Length + 1).Split(Path.DirectorySeparatorChar).Cast<object>().ToList()
            }).ToList();
            var info = new Dictionary<string, object> { ["name"] = "game", ["piece length"] = 16384L, ["pieces"] = "", ["files"] = files };
            File.WriteAllBytes(path, Be(new Dictionary<string, object> { ["url-list"] = new List<object> { seed }, ["info"] = info }));
        }

        /// <summary>
        /// Bencodes the shapes used here: a long as i&lt;n&gt;e, a string as &lt;byte
        /// count&gt;:&lt;bytes&gt;, a list as l…e, and anything else cast to a string-keyed
        /// dictionary written as d…e with keys in ordinal order. For example, 42L gives i42e and
        /// "ab" gives 2:ab.
        /// </summary>
        private static byte[] Be(object value) {
            switch (value) {
                case long n:
                    return Encoding.ASCII.GetBytes("i" + n + "e");
                case string s:
                    // The prefix is the UTF-8 byte count rather than the char count, so non-ASCII
                    // text still gets a correct length.
                    return Encoding.UTF8.GetBytes(Encoding.UTF8.GetByteCount(s) + ":" + s);
                case List<object> list:
                    return new[] { (byte)'l' }.Concat(list.SelectMany(Be)).Concat(new[] { (byte)'e' }).ToArray();
                default:
                    var dict = (Dictionary<string, object>)value;
                    return new[] { (byte)'d' }.Concat(dict.OrderBy(p => p.Key, StringComparer.Ordinal).SelectMany(p => Be(p.Key).Concat(Be(p.Value)))).Concat(new[] { (byte)'e' }).ToArray();
            }
        }
    }
}
