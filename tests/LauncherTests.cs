/*
 * Tests build the launcher's main form in a temp working folder and check start-up: window and
 * bridge setup, languages normalised and written back to config, a missing game list, the JSON
 * record of a simulated process, provider fallback and locale conversion. Pump and TraceCapture
 * are shared with the other test classes. Pump runs the WinForms message loop until a condition
 * holds, and TraceCapture collects trace output under a lock so tests can search it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using CefSharp.WinForms;
using MelmeVel;
using MelmeVel.Processes;
using MelmeVel.Util;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests {
    public class LauncherTests : IDisposable {
        private readonly string root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "launcher-" + Guid.NewGuid())).FullName;

        public LauncherTests() {
            Directory.SetCurrentDirectory(root);
            // Full locales, which start-up is expected to cut to two letters and save back.
            File.WriteAllText(Application.CONFIG_FILE, "{\"UiLanguage\": \"en-US\", \"GameLanguage\": \"de-DE\"}");
            File.WriteAllText(Application.GAME_LIST, "[{\"Ident\": \"game\", \"Name\": \"Game\"}]");
        }

        public void Dispose() {
            Directory.SetCurrentDirectory(Path.GetTempPath());
            Directory.Delete(root, true);
        }

        [Fact]
        public void StartShowsWindowRegistersBridgeAndPushesProgressOfPageCall() {
            var trace = new TraceCapture();
            Trace.Listeners.Add(trace);
            // The file named by PAGE_CALLS_VARIABLE lists page calls as tab-separated method, name
            // and description; here it holds one StartSimulatedProcess call.
            File.WriteAllText("calls.txt", "StartSimulatedProcess\tsim-start\tstarted by the page\n");
            Environment.SetEnvironmentVariable(ChromiumWebBrowser.PAGE_CALLS_VARIABLE, Path.GetFullPath("calls.txt"));
            try {
                using (var form = new FrmMain()) {
                    Assert.Equal("MelmeVel", form.Text);
                    // Opacity stays 0 until the form is shown; the pump below waits for it to
                    // reach 1.
                    Assert.Equal(0, form.Opacity);
                    Assert.True(Globals.Games.ContainsKey("game"));
                    Assert.True(Globals.ChromiumBrowser.JavascriptObjectRepository.IsBound(Application.JS_OBJECT_NAME));

                    form.Show();

                    // The record shows up only in the scripts pushed to the page.
                    Assert.True(Pump(() => form.Opacity >= 1 && trace.Text.Contains("{\"name\":\"sim-start\",\"description\":\"started by the page\"")));
                }
            } finally {
                // Cleared in finally so forms built by later tests do not replay this call.
                Environment.SetEnvironmentVariable(ChromiumWebBrowser.PAGE_CALLS_VARIABLE, null);
                Trace.Listeners.Remove(trace);
            }
        }

        [Fact]
        public void StartNormalisesLanguagesAndWritesThemBack() {
            using (new FrmMain()) {
                Assert.Equal("en", Globals.CzSettings.UiLanguage);
                Assert.Equal("de", Globals.CzSettings.GameLanguage);
            }

            JObject stored = JObject.Parse(File.ReadAllText(Application.CONFIG_FILE));
            Assert.Equal("en", (string)stored["UiLanguage"]);
            Assert.Equal("de", (string)stored["GameLanguage"]);
        }

        [Fact]
        public void MissingGameListStopsTheStart() {
            File.Delete(Application.GAME_LIST);

            Assert.Throws<FileNotFoundException>(() => new FrmMain());
        }

        [Fact]
        public void SimulatedProcessStartedByPageReachesBridgeAsOneRecord() {
            using (new FrmMain()) {
                Globals.JsBridgeMethods.StartSimulatedProcess("sim-json", "simulated");
                AppProcess process = Globals.CzBridge.GetActiveProcesses(p => p.Name == "sim-json").Single();
                // After 400 ms the simulated process has moved on but not finished, so percent
                // lies between 0.1 and 99.
                Thread.Sleep(400);

                // ToJson returns properties without braces, so braces are added before parsing;
                // the key order is fixed.
                string json = process.ToJson();
                Assert.StartsWith("\"name\":", json);
                JObject record = JObject.Parse("{" + json + "}");
                Assert.Equal(new[] { "name", "description", "percent", "status", "complete", "cancelled" }, record.Properties().Select(p => p.Name));
                Assert.Equal("simulated", (string)record["description"]);
                Assert.InRange((float)record["percent"], 0.1f, 99f);
                Assert.Equal(SystemLanguage.쏩쐁(), (string)record["status"]);
                Assert.False((bool)record["complete"]);
            }
        }

        [Fact]
        public void UnknownProviderFallsBackToDefault() {
            // An unknown provider name returns the very instance stored under "default".
            Assert.Same(Globals.Providers["default"], Globals.GetProvider("unknown"));
            Assert.IsType<SecondaryProvider>(Globals.GetProvider("alternative"));
        }

        [Theory]
        [InlineData("en-US", "en")]
        [InlineData("", "")]
        public void LocaleConverterGivesTwoLetterLanguage(string locale, string expected) {
            Assert.Equal(expected, LocaleConverter.ConvertLocale2Char(locale));
        }

        /// <summary>
        /// Pumps the form's messages until done holds, for up to 30 s; a file still being written
        /// (IOException) counts as not done yet.
        /// </summary>
        internal static bool Pump(Func<bool> done) {
            // 1200 rounds of a 25 ms sleep come to about 30 s, plus time spent in DoEvents.
            for (int i = 0; i < 1200; i++) {
                try {
                    if (done()) {
                        return true;
                    }
                } catch (IOException) {
                }
                // DoEvents runs queued messages on this thread, so form events and timers fire
                // while the test waits.
                System.Windows.Forms.Application.DoEvents();
                Thread.Sleep(25);
            }

            // One last check after time runs out, so a condition met during the final sleep still
            // passes; an IOException here is not caught.
            return done();
        }

        /// <summary>
        /// Gathers everything written to Trace; the lock guards against writes from other threads
        /// while a test reads Text.
        /// </summary>
        internal class TraceCapture : TraceListener {
            private readonly StringBuilder text = new StringBuilder();

            public string Text {
                get { lock (text) return text.ToString(); }
            }

            public override void Write(string message) {
                lock (text) text.Append(message);
            }

            public override void WriteLine(string message) {
                lock (text) text.AppendLine(message);
            }
        }
    }
}
