/*
 * Binds an identifier and a transfer to the progress fields that the fetching code fills in.
 */
using MelmeVel.Util;

namespace MelmeVel.Processes {
    /// <summary>A game's download, registered with Globals.CzBridge and run by Globals.Curl.</summary>
    public class Download : AppProcess {
        public string Ident { get; }

        public CurlProcess CurlProcess { get; }

        public Download(string ident, string name, CurlProcess curlProcess) : base(name, curlProcess.CurlCancelHandler.Torrent.Name) {
            Ident = ident;
            CurlProcess = curlProcess;
        }

        public override float GetPercent() {
            // Max 200 and Current 50 give 0.5 × 50 = 25; Max 0 gives 0 rather than a division by
            // zero.
            return Max != 0 ? 100f / Max * Current : 0f;
        }
    }
}
