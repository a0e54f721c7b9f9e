namespace MelmeVel.Util {
    // Placeholder with only what FrmMain names; the downloads issue replaces it.
    public class CurlCancelHandler {
        public Torrent Torrent { get; set; }

        public string SavePath { get; set; }
    }
}
