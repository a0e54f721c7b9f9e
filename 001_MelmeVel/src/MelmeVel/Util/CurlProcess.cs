namespace MelmeVel.Util {
    // Placeholder with only what FrmMain names; the downloads issue replaces it.
    public class CurlProcess {
        public CurlCancelHandler CurlCancelHandler { get; set; }
    }
}
