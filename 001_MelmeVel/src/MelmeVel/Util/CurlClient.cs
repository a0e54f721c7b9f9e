// No peers are contacted: peer-to-peer exchange is not rebuilt here. A torrent's files are
// fetched over HTTP from its web seeds (the url-list of its metainfo) only.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using MelmeVel.Processes;

namespace MelmeVel.Util {
    public class CurlClient {
        private readonly List<Download> transfers = new List<Download>();

        /// <summary>Writes the active transfers to the trace, and a line when there are none.</summary>
        public void QueryInfo() {
            lock (transfers) {
                Trace.TraceInformation("Curl: {0} active transfer(s)", transfers.Count);
                foreach (Download dl in transfers) {
                    Trace.TraceInformation("Curl: {0} {1}/{2} bytes into {3}", dl.Ident, dl.Current, dl.Max, dl.CurlProcess.CurlCancelHandler.SavePath);
                }
            }
        }

        /// <summary>
        /// Fetches every file of the torrent into the save path on a pool thread, counting bytes
        /// into dl.Current. Files already there at their full length are not fetched again. On an
        /// error the download stays unfinished (so it is saved for the next start), its
        /// StatusText says why and the error is traced.
        /// </summary>
        public Task Start(Download dl) {
            lock (transfers) {
                transfers.Add(dl);
            }
            return Task.Run(() => Fetch(dl));
        }

        private void Fetch(Download dl) {
            CurlCancelHandler handler = dl.CurlProcess.CurlCancelHandler;
            Torrent torrent = handler.Torrent;
            try {
                dl.Max = torrent.Files.Sum(f => f.Value);
                dl.StatusText = "Downloading";
                foreach (KeyValuePair<string[], long> file in torrent.Files) {
                    string target = Path.Combine(handler.SavePath, Path.Combine(file.Key));
                    if (File.Exists(target) && new FileInfo(target).Length == file.Value) {
                        dl.Current += file.Value;
                        continue;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(target));

                    long start = dl.Current;
                    Exception failure = new IOException("No web seed (url-list) in " + torrent.TorrentPath);
                    foreach (string seed in torrent.WebSeeds) {
                        try {
                            Get(Url(seed, torrent, file.Key), target, file.Value, dl);
                            failure = null;
                            break;
                        } catch (Exception e) {
                            dl.Current = start;
                            failure = e;
                            Trace.TraceWarning("Web seed {0}: {1}", seed, e.Message);
                        }
                    }
                    if (failure != null) {
                        throw failure;
                    }
                }
                dl.StatusText = "Complete";
                dl.IsComplete = true;
            } catch (Exception e) {
                dl.StatusText = e.Message;
                Trace.TraceError("Download {0} ({1}): {2}", dl.Ident, torrent.TorrentPath, e);
            } finally {
                lock (transfers) {
                    transfers.Remove(dl);
                }
            }
        }

        // A single-file seed URL is the file itself unless it ends with '/'; otherwise the name
        // (and, for several files, the path inside it) is appended.
        private static string Url(string seed, Torrent torrent, string[] path) {
            if (torrent.SingleFile && !seed.EndsWith("/")) {
                return seed;
            }
            string[] parts = torrent.SingleFile ? path : new[] { torrent.Name }.Concat(path).ToArray();
            return seed.TrimEnd('/') + "/" + string.Join("/", parts.Select(Uri.EscapeDataString));
        }

        private static void Get(string url, string target, long length, Download dl) {
            WebRequest request = WebRequest.Create(url);
            request.Timeout = 15000;
            if (request is HttpWebRequest http) {
                http.ReadWriteTimeout = 15000;
            }
            long total = 0;
            using (WebResponse response = request.GetResponse())
            using (Stream input = response.GetResponseStream())
            using (FileStream output = File.Create(target)) {
                var buffer = new byte[65536];
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0) {
                    output.Write(buffer, 0, read);
                    total += read;
                    dl.Current += read;
                }
            }
            if (total != length) {
                throw new IOException(string.Format("{0}: {1} bytes, torrent says {2}", url, total, length));
            }
        }
    }
}
