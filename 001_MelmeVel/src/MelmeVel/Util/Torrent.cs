namespace MelmeVel.Util {
    // Placeholder with only what FrmMain names; the downloads issue replaces it.
    public class Torrent {
        public string TorrentPath { get; set; }
    }
}
