using MelmeVel.Games;
using MelmeVel.Processes;

namespace MelmeVel.Browser {
    /// <summary>
    /// Registered for the page under Application.JS_OBJECT_NAME; its public methods are the
    /// page's calls.
    /// </summary>
    public class JsBridge {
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
                var torrent = new Util.Torrent(torrentPath);
                if (!Globals.CzSettings.Folders.TryGetValue(game.Ident, out string savePath)) {
                    savePath = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, game.Ident);
                    Globals.CzSettings.Folders[game.Ident] = savePath;
                    Globals.CzSettings.SaveToJsonFile();
                }
                var download = new Download(game.Ident, game.Name ?? game.Ident, new Util.CurlProcess(new Util.CurlCancelHandler(torrent, savePath)));
                Globals.CzBridge.Register(download);
                Globals.Curl.Start(download);
            } catch (System.Exception e) {
                System.Diagnostics.Trace.TraceError("Download of {0} from {1} not queued: {2}", game.Ident, torrentPath, e.Message);
            }
        }
    }
}
