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
        }
    }
}
