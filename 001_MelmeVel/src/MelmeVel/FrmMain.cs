/*
 * Builds the main window, which loads configuration and the game list into the shared globals,
 * queries transfer info, then fills itself with a Chromium browser and registers a script bridge
 * object on it. The window starts invisible; once the page finishes loading it waits 100 ms, fades
 * in, and only then starts background work. That work is a loop that pushes active process JSON to
 * the page every 500 ms, re-queuing of downloads saved at the last close, and a sign-in that moves
 * the page to a profile route. On close, unfinished downloads are written to a tab-separated
 * restore file that the next start reads back. A message broadcast by a second instance brings
 * this window to the front.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using MelmeVel.Authentication;
using MelmeVel.Authentication.Data;
using MelmeVel.Browser;
using MelmeVel.Games;
using MelmeVel.Processes;
using MelmeVel.Util;
using Newtonsoft.Json;
using static MelmeVel.Globals;
using CefSharp;
using CefSharp.WinForms;

namespace MelmeVel {
    public class FrmMain : Form {
        private const string TORRENTS_FOLDER = "torrents";
        private const string RESUME_FOLDER = TORRENTS_FOLDER + "/resume";
        private IContainer components;

        /// <summary>
        /// Globals.Games is filled here, well before the deferred torrent restore looks up idents
        /// in it.
        /// </summary>
        public FrmMain() {
            // make window transparent until CEF is loaded
            this.Opacity = 0;
            InitializeComponent();

            this.ClientSize = new Size(1280, 720);

            // Each assignment replaces the designer's 1084x661. The last one, 1366x768, is the
            // size the window opens at.
            this.ClientSize = new Size(1366, 768);

            LoadConfigurationAndConvertOldFormats();
            LoadGameList();
            CheckActiveTransfers();

            SetupBrowser();
        }

        /// <summary>
        /// WM_SHOWME is what Program.Main broadcasts when another instance is already running. This
        /// form restores itself from minimized and raises itself by briefly toggling TopMost.
        /// </summary>
        protected override void WndProc(ref Message m) {
            if (m.Msg == PipeActions.WM_SHOWME) {
                if (WindowState == FormWindowState.Minimized) {
                    WindowState = FormWindowState.Normal;
                }
                // get our current "TopMost" value (ours will always be false though)
                bool top = TopMost;
                // make our form jump to the top of everything
                TopMost = true;
                // set it back to whatever it was
                TopMost = top;

                // Returning here keeps the custom message away from the base window procedure.
                return;
            }
            base.WndProc(ref m);
        }

        private void CheckActiveTransfers() {
            Curl.QueryInfo();
        }

        /// <summary>
        /// Each line is expected as ident, torrent path and save path separated by tabs, as
        /// SaveTorrentsFilesState writes them. For example "gameA\tC:\\a.torrent\tD:\\Games" queues
        /// game gameA with C:\\a.torrent. Lines with fewer than three fields are skipped, and the
        /// save path is not used. Idents missing from Globals.Games are ignored. Any exception is
        /// only logged, so a bad file does not stop startup.
        /// </summary>
        private void RestoreTorrentsFilesState() {
            try {
                if (!File.Exists(Application.TORRENT_RESTORE_FILE)) {
                    return;
                }
                
                foreach (string line in File.ReadAllLines(Application.TORRENT_RESTORE_FILE)) {
                    string[] fields = line.Split('\t');
                    
                    if (fields.Length < 3) {
                        continue;
                    }

                    string ident = fields[0];
                    string torrentPath = fields[1];

                    if (Globals.Games.TryGetValue(ident, out Game game)) {
                        JsBridgeMethods.AddToTorrentsQueue(game, torrentPath);
                    }
                }
            } catch (Exception e) {
                Trace.TraceError("Torrent restore file: " + e);
            }
        }

        /// <summary>
        /// Wraps the JSON in a single-quoted script call, e.g. {"a":1} becomes
        /// window._initTorrentState('{"a":1}'); .
        /// </summary>
        private string GetAppProcessJsonForTorrent(AppProcess process) {
            string json = process.ToJson();
            
            return "window._initTorrentState('" + json + "'); ";
        }

        private void LoadConfigurationAndConvertOldFormats() {
            CzConf = new Conf(Application.CONF_FILE, true);
            CzSettings = new Settings(Application.CONFIG_FILE, true);

            // Both languages go through ConvertLocale2Char, and the result is saved straight back,
            // so the settings file on disk holds the converted form afterwards.
            CzSettings.UiLanguage = LocaleConverter.ConvertLocale2Char(CzSettings.UiLanguage);
            CzSettings.GameLanguage = LocaleConverter.ConvertLocale2Char(CzSettings.GameLanguage);

            CzSettings.SaveToJsonFile();
        }

        private void LoadGameList() {
            string gameListJson = File.ReadAllText(Application.GAME_LIST);
            // The indexer assignment means a later entry with the same Ident replaces an earlier
            // one instead of throwing.
            foreach (Game g in JsonConvert.DeserializeObject<Game[]>(gameListJson)) {
                Globals.Games[g.Ident] = g;
            }
        }

        private void SetupBrowser() {
            // The browser goes into Globals.ChromiumBrowser and the bridge into
            // Globals.JsBridgeMethods, which is how the background tasks below reach the page.
            var browser = new ChromiumWebBrowser(Application.MAIN_HTML_PAGE);
            browser.Dock = DockStyle.Fill;
            browser.MenuHandler = new BrowserContextMenuHandler(this);
            browser.LoadingStateChanged += FadeInBrowserWhenLoaded;
            
            ChromiumBrowser = browser;

            Controls.Add(browser);

            var jsObjects = browser.JavascriptObjectRepository;
            var methods = new JsBridge(this);
            JsBridgeMethods = methods;

            // Binds the bridge under Application.JS_OBJECT_NAME with isAsync false and default
            // binding options.
            jsObjects.Register(Application.JS_OBJECT_NAME, methods, false, null);
        }

        private void FadeInBrowserWhenLoaded(object sender, LoadingStateChangedEventArgs e) {
            // The Opacity check stops the fade from starting again after the window is already
            // fully visible.
            if (!e.IsLoading && this.Opacity < 1) {
                Task.Delay(100).ContinueWith(FadeInAndStartTasks);
            }
        }

        private Task FadeInAndStartTasks(Task delay) {
            // The continuation chain runs a 100 ms delay, then a 100 ms fade, then the background
            // tasks. None of this runs on the UI thread.
            return DoFadeIn(100).ContinueWith(StartBackgroundTasks);
        }

        private void StartBackgroundTasks(Task fadeIn) {
            StartGetUserUpdate();
            // Re-queuing saved downloads happens only after the page has loaded and faded in.
            RestoreTorrentsFilesState();
            StartGetHasInternetCheck();
        }

        private void StartGetUserUpdate() {
            // Runs forever on a thread-pool thread. When there are no processes, nothing is sent.
            // Records are joined with "}, {" and wrapped in "{" and "}", so two records a and b
            // become _addToTorrentState({a}, {b}). The guard keeps the script from throwing before
            // the page defines the function.
            Task.Run(() => {
                var records = new List<string>();
                while (true) {
                    List<AppProcess> processes = CzBridge.GetActiveProcesses();

                    if (processes.Count != 0) {
                        records.Clear();
                        foreach (AppProcess process in processes) {
                            string json = process.ToJson();
                            records.Add(json);
                        }

                        string jsSt = "if(window._addToTorrentState){if(window._addToTorrentState.constructor === Function)window._addToTorrentState({" + string.Join("}, {", records) + "});}";
                        JsBridgeMethods.RunJs(jsSt);
                    }

                    System.Threading.Thread.Sleep(500);
                }
            });
        }

        private void StartGetHasInternetCheck() {
            Task.Run(async () => {
                try {
                    // Only when Ticket yields stored credentials and SignIn succeeds does the page
                    // move to #/profile/ plus the username, with '+' turned into '-' (e.g. "a+b"
                    // gives #/profile/a-b). Any exception is swallowed, which leaves the page
                    // where it is.
                    if (CheaterZeroMethods.Ticket(out string username, out string password)) {
                        GeneralSignInResponse resp = await CheaterZeroMethods.SignIn(username, password);
                        if (resp.Success) {
                            // translate + => -
                            string token = username.Replace("+", "-");

                            JsBridgeMethods.RunJs(string.Format("window.location.hash = '#/profile/{0}'", token));
                        }
                    }
                } catch (Exception) {}
            });
        }

        private async Task DoFadeIn(int msToTransition) {
            double opacity = this.Opacity;
            double remainingP = (1 - opacity);
            double fadeTime = 10;
            // The step is the remaining opacity spread over msToTransition in 10 ms ticks. From 0
            // with 100 ms, each tick adds 0.1, so the fade takes roughly ten ticks.
            double stepChange = remainingP / msToTransition * fadeTime;

            while (opacity < 1) {
                opacity += stepChange;
                // The fade runs in a continuation off the UI thread, so the Opacity change is
                // marshalled through InvokeIfRequired.
                this.InvokeIfRequired(() => this.Opacity = opacity);
                await Task.Delay((int)fadeTime);
            }
        }

        private void SaveTorrentsFilesState(object sender, FormClosedEventArgs e) {
            try {
                // Only downloads that are neither complete nor cancelled are kept. Other process
                // kinds are dropped by OfType.
                IEnumerable<Download> encurso = CzBridge.GetActiveProcesses(p => !p.IsComplete && !p.Cancelled).OfType<Download>();
                StringBuilder contents = new StringBuilder();

                foreach (Download dl in encurso) {
                    string ident = dl.Ident; // name of game from ident
                    string rutaTorrent = dl.CurlProcess.CurlCancelHandler.Torrent.TorrentPath; // torrent file
                    string saveLocation = dl.CurlProcess.CurlCancelHandler.SavePath;
                    contents.AppendFormat("{0}\t{1}\t{2}", ident, rutaTorrent, saveLocation);
                    contents.AppendLine();
                }

                if (!Directory.Exists(Application.TEMP_DIRECTORY)) {
                    Directory.CreateDirectory(Application.TEMP_DIRECTORY);
                }

                // The file is rewritten even when no downloads are active. An empty file then
                // means nothing is restored on the next start.
                File.WriteAllText(Application.TORRENT_RESTORE_FILE, contents.ToString());
            } catch (Exception error) {
                // Failures are only logged, so closing the window never throws from here.
                Trace.TraceError("Error creating torrent restore file: " + error);
            }
        }

        protected override void Dispose(bool disposing) {
            if (disposing && components != null) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent() {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(FrmMain));
            this.SuspendLayout();
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(1084, 661);
            this.Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
            this.KeyPreview = true;
            this.Name = "FrmMain";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "MelmeVel";
            this.FormClosed += new FormClosedEventHandler(this.SaveTorrentsFilesState);
            this.ResumeLayout(false);
        }
    }

    internal static class WinformsThreadExtensions {
        // this resolves the "Cross-thread operation not valid" error
        public static void InvokeIfRequired(this System.Windows.Forms.Control control, Action visit) {                   
            if (control.InvokeRequired) {
                control.Invoke(new MethodInvoker(() => visit()));
            } else {
                visit();
            }
        }

        public static IEnumerable<string> SplitLines(this string input, bool removeEmpty = false) {
            // Lines are split on \r\n, \n or \r, and are yielded lazily. With removeEmpty,
            // whitespace-only lines are skipped too, so "a\n\n b" gives "a" and " b".
            using (var sr = new StringReader(input)) {
                string line;
                while ((line = sr.ReadLine()) != null) {
                    if (removeEmpty && String.IsNullOrWhiteSpace(line)) {
                        continue;
                    }
                    
                    yield return line;
                }
            }
        }
    }
}
