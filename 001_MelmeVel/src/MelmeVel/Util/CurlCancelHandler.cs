namespace MelmeVel.Util {
    /// <summary>What a transfer needs to be resumed: its torrent and where its files go.</summary>
    public class CurlCancelHandler {
        public Torrent Torrent { get; }

        public string SavePath { get; }

        public CurlCancelHandler(Torrent torrent, string savePath) {
            Torrent = torrent;
            SavePath = savePath;
        }
    }
}
