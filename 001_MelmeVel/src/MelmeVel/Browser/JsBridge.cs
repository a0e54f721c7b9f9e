using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using MelmeVel.Authentication.Data;
using MelmeVel.Games;
using MelmeVel.Handlers.Tera;
using MelmeVel.Processes;
using MelmeVel.Util;
using Newtonsoft.Json;

namespace MelmeVel.Browser {
    /// <summary>
    /// Registered for the page under Application.JS_OBJECT_NAME; its public methods are the
    /// page's calls.
    /// </summary>
    public class JsBridge {
        internal readonly SnailPatcher handler = new SnailPatcher();

        public JsBridge(FrmMain form) {
        }

        public void RunJs(string script) {
            Globals.ChromiumBrowser.ExecuteScriptAsync(script);
        }

        /// <summary>
        /// Its progress reaches the page through FrmMain.StartGetUserUpdate.
        /// </summary>
        public void StartSimulatedProcess(string name, string description) {
            var process = new SimulatedProcess(name, description);
            Globals.CzBridge.Register(process);
            process.Start();
        }

        public void AddToTorrentsQueue(Game game, string torrentPath) {
            // Files come from the torrent's HTTP web seeds only (see CurlClient). A missing or
            // malformed torrent file is traced and nothing is queued.
            try {
                var torrent = new Torrent(torrentPath);
                if (!Globals.CzSettings.Folders.TryGetValue(game.Ident, out string savePath)) {
                    savePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, game.Ident);
                    Globals.CzSettings.Folders[game.Ident] = savePath;
                    Globals.CzSettings.SaveToJsonFile();
                }
                var download = new Download(game.Ident, game.Name ?? game.Ident, new CurlProcess(new CurlCancelHandler(torrent, savePath)));
                Globals.CzBridge.Register(download);
                Globals.Curl.Start(download);
            } catch (Exception e) {
                Trace.TraceError("Download of {0} from {1} not queued: {2}", game.Ident, torrentPath, e.Message);
            }
        }

        /// <summary>
        /// Signs the handler in to a game account; a failed sign-in leaves it signed out.
        /// </summary>
        public async Task<bool> SignInGame(string login, string accountName, string password) {
            SignInResponse response = await handler.SignIn(login, accountName, password);
            return response.Success;
        }

        public async Task<bool> SignUpGame(string uid, string pwd, string dev, string ticket) {
            SignUpResponse response = await handler.SignUp(uid, pwd, dev, ticket);
            return response.Success;
        }

        /// <summary>
        /// False when the game is unknown, has no patch list or mapped folder, or nothing newer;
        /// otherwise the patch runs on and its progress reaches the page.
        /// </summary>
        public bool PatchGame(string ident) {
            bool started = Globals.Games.TryGetValue(ident, out Game game) && handler.Patch(game);
            Trace.TraceInformation("Patch {0}: {1}", ident, started ? "started" : "refused");
            return started;
        }

        /// <summary>
        /// Starts the game's program from its folder; a refusal (unknown or unmapped game, not
        /// signed in) is traced and told to the page.
        /// </summary>
        public bool LaunchGame(string ident) {
            try {
                Game game = Globals.Games[ident];
                string arguments = handler.PrepareArguments(game, game.Arguments ?? "");
                string folder = Globals.CzSettings.Folders[ident];
                var process = new Process {
                    StartInfo = new ProcessStartInfo(Path.Combine(folder, game.Executable), arguments) { WorkingDirectory = folder, UseShellExecute = false },
                    EnableRaisingEvents = true
                };
                // refuses before the program starts when not signed in
                handler.OnLaunch(game, process);
                process.Exited += (sender, e) => {
                    handler.OnExit(game, process);
                    Globals.GameState = 0;
                    Trace.TraceInformation("Game {0} exited with {1}, state {2}", ident, process.ExitCode, Globals.GameState);
                };
                Globals.CurrentGame = game;
                Globals.GameProcess = process;
                Globals.GameState = 1;
                process.Start();
                Trace.TraceInformation("Game {0} started: {1} {2}, state {3}", ident, process.StartInfo.FileName, arguments, Globals.GameState);
                return true;
            } catch (Exception e) {
                Globals.GameState = 0;
                Trace.TraceError("Launch {0} refused: {1}", ident, e.Message);
                RunJs("alert(" + JsonConvert.SerializeObject("Launch refused: " + e.Message) + ")");
                return false;
            }
        }
    }
}
