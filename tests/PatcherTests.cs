/*
 * Tests drive the separate patcher's form against a static server folder: checking the remote
 * version, applying newer patches in order, failing on an entry outside the game folder, running
 * the start command, and an auto mode with hidden buttons. Each instance makes a game folder, used
 * as the working directory, holding a start script that records its arguments, and a server folder
 * that TestServer serves. Open writes settings.xml beside the test program and shows a form, and
 * WaitForStatus pumps until the status label matches. Control reads private fields by reflection.
 * Zip builds patch archives holding changes.txt and a files/ folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Patcher;
using Xunit;

namespace Tests {
    public class PatcherTests : IDisposable {
        /// <summary>
        /// Not created here; creating the game and server subfolders creates it.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "patcher-" + Guid.NewGuid());
        private readonly string game;
        private readonly string server;
        private readonly string startCmd;

        public PatcherTests() {
            game = Directory.CreateDirectory(Path.Combine(root, "game")).FullName;
            server = Directory.CreateDirectory(Path.Combine(root, "server")).FullName;
            startCmd = Path.Combine(game, "start.sh");
            // The script writes its arguments to started.txt in the working folder, so tests can
            // check what the patcher passed.
            File.WriteAllText(startCmd, "#!/bin/sh\necho \"$@\" > started.txt\n");
            Process.Start("chmod", "+x " + startCmd).WaitForExit();
            Directory.SetCurrentDirectory(game);
            // Mono posts every form's continuations to one control, made on the thread of the first
            // form; tests run on changing threads, so that control is made anew on this one.
            var invoker = new System.Windows.Forms.Control();
            invoker.CreateControl();
            // invoke_control is a private static field of Mono's
            // WindowsFormsSynchronizationContext, replaced by reflection.
            typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, invoker);
        }

        public void Dispose() {
            Directory.SetCurrentDirectory(Path.GetTempPath());
            Directory.Delete(root, true);
        }

        [Fact]
        public void StartChecksForUpdates() {
            using (var web = new TestServer(server)) {
                File.WriteAllText(Path.Combine(server, "patches_version.xml"), "2");
                File.WriteAllText("patches_version.xml", "1");
                FrmMain form = Open(web.Url);
                // Remote 2 over local 1 enables Patch and disables Start; with equal versions the
                // next form does the reverse.
                WaitForStatus(form, "Updates found.");
                Assert.True(Control<Button>(form, "BtnPatch").Enabled);
                Assert.False(Control<Button>(form, "BtnStart").Enabled);
                form.Close();

                File.WriteAllText("patches_version.xml", "2");
                form = Open(web.Url);
                WaitForStatus(form, "No updates found.");
                Assert.False(Control<Button>(form, "BtnPatch").Enabled);
                Assert.True(Control<Button>(form, "BtnStart").Enabled);
                form.Close();
            }

            // Loopback port 9 with nothing serving: the check fails and Patch stays disabled.
            FrmMain offline = Open("http://127.0.0.1:9/");
            WaitForStatus(offline, "Failed to check remote version.");
            Assert.False(Control<Button>(offline, "BtnPatch").Enabled);
            offline.Close();
        }

        [Fact]
        public void PatchAppliesNewerPatchesOldestFirst() {
            File.WriteAllText("patches_version.xml", "1");
            File.WriteAllText("old.txt", "old");
            File.WriteAllText(Path.Combine(server, "patches_version.xml"), "3");
            // Remote 3 over local 1: p1 is not newer and is skipped, and p4 lies above the remote
            // version and has no archive, yet the update completes.
            File.WriteAllText(Path.Combine(server, "patches_list.xml"), "// patches\n1 p1.zip\n3 p3.zip\n2 p2.zip\n4 p4.zip\n");
            Zip(Path.Combine(server, "p1.zip"), "+skip.txt", "skip.txt");
            // A blank line among the changes is accepted.
            Zip(Path.Combine(server, "p2.zip"), "+a.txt\n\n-old.txt", "a.txt");
            Zip(Path.Combine(server, "p3.zip"), "+a.txt\n+sub/c.txt", "a.txt", "sub/c.txt");

            using (var web = new TestServer(server)) {
                FrmMain form = Open(web.Url);
                WaitForStatus(form, "Updates found.");
                Control<Button>(form, "BtnPatch").PerformClick();
                WaitForStatus(form, "Update complete.");
                Assert.True(Control<Button>(form, "BtnStart").Enabled);
                form.Close();
            }

            Assert.Equal("p3.zip:a.txt", File.ReadAllText("a.txt"));
            Assert.Equal("p3.zip:sub/c.txt", File.ReadAllText("sub/c.txt"));
            Assert.False(File.Exists("old.txt"));
            Assert.False(File.Exists("skip.txt"));
            Assert.Equal("3", File.ReadAllText("patches_version.xml"));
        }

        [Fact]
        public void PatchEntryOutsideTheFolderFailsThePatch() {
            File.WriteAllText(Path.Combine(server, "patches_version.xml"), "1");
            File.WriteAllText(Path.Combine(server, "patches_list.xml"), "1 p1.zip\n");
            Zip(Path.Combine(server, "p1.zip"), "+../evil.txt", "../evil.txt");

            using (var web = new TestServer(server)) {
                FrmMain form = Open(web.Url);
                WaitForStatus(form, "Updates found.");
                Control<Button>(form, "BtnPatch").PerformClick();
                WaitForStatus(form, "Failed to apply patch 'p1.zip'.");
                form.Close();
            }

            // Nothing was written above the game folder, and no version file was created, so the
            // failed patch leaves the version unset.
            Assert.False(File.Exists(Path.Combine(root, "evil.txt")));
            Assert.False(File.Exists("patches_version.xml"));
        }

        [Fact]
        public void StartRunsTheStartCommandOrSaysItIsMissing() {
            File.WriteAllText(Path.Combine(server, "patches_version.xml"), "0");
            using (var web = new TestServer(server)) {
                FrmMain form = Open(web.Url);
                WaitForStatus(form, "No updates found.");
                Control<Button>(form, "BtnStart").PerformClick();
                Assert.True(LauncherTests.Pump(() => form.IsDisposed && File.Exists("started.txt")));
                // A short wait so the script finishes writing before its output is read.
                Thread.Sleep(200);
                Assert.Equal("-fast", File.ReadAllText("started.txt").Trim());

                string shown = null;
                // A message box would block the test; this timer finds Mono's MessageBoxForm among
                // the open forms, reads its private msgbox_text and closes it.
                var closer = new System.Windows.Forms.Timer { Interval = 100 };
                closer.Tick += (s, e) => {
                    foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList()) {
                        shown = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
                        box.Close();
                    }
                };
                closer.Start();
                form = Open(web.Url, Path.Combine(game, "missing.sh"));
                WaitForStatus(form, "No updates found.");
                Control<Button>(form, "BtnStart").PerformClick();
                Assert.True(LauncherTests.Pump(() => form.IsDisposed));
                closer.Stop();
                Assert.Equal("Start file not found.", shown);
            }
        }

        [Fact]
        public void AutoPatchesWithoutButtonsThenStarts() {
            // A non-numeric remote version makes the auto check fail, and the start command is not
            // run.
            File.WriteAllText(Path.Combine(server, "patches_version.xml"), "x");
            File.WriteAllText(Path.Combine(server, "patches_list.xml"), "1 p1.zip\n");
            Zip(Path.Combine(server, "p1.zip"), "+a.txt", "a.txt");

            using (var web = new TestServer(server)) {
                FrmMain failed = Open(web.Url, startCmd, "auto");
                WaitForStatus(failed, "Failed to check version.");
                failed.Close();
                Assert.False(File.Exists("started.txt"));

                File.WriteAllText(Path.Combine(server, "patches_version.xml"), "1");
                FrmMain form = Open(web.Url, startCmd, "auto");
                // In auto mode both buttons are hidden; the form patches, runs the start command
                // and closes itself.
                Assert.False(Control<Button>(form, "BtnPatch").Visible);
                Assert.False(Control<Button>(form, "BtnStart").Visible);
                Assert.True(LauncherTests.Pump(() => form.IsDisposed && File.Exists("started.txt")));
            }

            Assert.Equal("p1.zip:a.txt", File.ReadAllText("a.txt"));
            Assert.Equal("1", File.ReadAllText("patches_version.xml"));
        }

        /// <summary>
        /// Writes the settings file that the patcher reads beside the program, then opens it.
        /// </summary>
        private FrmMain Open(string url, string start = null, params string[] args) {
            // settings.xml goes in BaseDirectory, not the working directory, since the patcher
            // reads it beside the program.
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.xml"),
                $"<Settings><PatchesUrl>{url}</PatchesUrl><StartCmd>{start ?? startCmd}</StartCmd><StartArgs>-fast</StartArgs></Settings>");
            var form = new FrmMain(args);
            form.Show();
            return form;
        }

        /// <summary>
        /// A patch archive whose files hold their archive's and their own name.
        /// </summary>
        internal static void Zip(string path, string changes, params string[] files) {
            using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create)) {
                using (var writer = new StreamWriter(zip.CreateEntry("changes.txt").Open())) {
                    writer.Write(changes);
                }
                foreach (string file in files) {
                    using (var writer = new StreamWriter(zip.CreateEntry("files/" + file).Open())) {
                        // Each file holds "<archive name>:<entry name>", such as "p3.zip:a.txt",
                        // so tests can tell which patch wrote it.
                        writer.Write(Path.GetFileName(path) + ":" + file);
                    }
                }
            }
        }

        private static T Control<T>(FrmMain form, string name) {
            return (T)typeof(FrmMain).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        private static void WaitForStatus(FrmMain form, string status) {
            Assert.True(LauncherTests.Pump(() => Control<Label>(form, "LblStatus").Text == status));
        }
    }
}
