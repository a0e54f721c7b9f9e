/*
 * Carries the handler holding a transfer's torrent and save path, which Download and the client
 * read.
 */
namespace MelmeVel.Util {
    /// <summary>One transfer run by CurlClient.</summary>
    public class CurlProcess {
        public CurlCancelHandler CurlCancelHandler { get; }

        public CurlProcess(CurlCancelHandler curlCancelHandler) {
            CurlCancelHandler = curlCancelHandler;
        }
    }
}
