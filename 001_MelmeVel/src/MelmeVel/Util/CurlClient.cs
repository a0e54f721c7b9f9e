namespace MelmeVel.Util {
    // Placeholder with only what FrmMain names; the downloads issue replaces it.
    public class CurlClient {
        public void QueryInfo() {
        }
    }
}
