using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace MelmeVel.Util {
    /// <summary>
    /// A torrent file's metainfo (bencoded): info.name, info.length or info.files (length, path)
    /// and the url-list of HTTP web seeds. A missing file throws IOException, a malformed one
    /// FormatException.
    /// </summary>
    public class Torrent {
        public string TorrentPath { get; }

        public string Name { get; }

        public bool SingleFile { get; }

        /// <summary>
        /// Path parts below the save path and length of each file: the name for a single file,
        /// the path inside the torrent's folder (name) for several, as the save path is the
        /// game's folder.
        /// </summary>
        public List<KeyValuePair<string[], long>> Files { get; } = new List<KeyValuePair<string[], long>>();

        public List<string> WebSeeds { get; } = new List<string>();

        public Torrent(string torrentPath) {
            TorrentPath = torrentPath;
            byte[] data = File.ReadAllBytes(torrentPath);
            try {
                int pos = 0;
                var root = (Dictionary<string, object>)Decode(data, ref pos);
                var info = (Dictionary<string, object>)root["info"];
                Name = (string)info["name"];
                if (info.TryGetValue("files", out object files)) {
                    foreach (Dictionary<string, object> f in (List<object>)files) {
                        Files.Add(new KeyValuePair<string[], long>(((List<object>)f["path"]).Cast<string>().ToArray(), (long)f["length"]));
                    }
                } else {
                    SingleFile = true;
                    Files.Add(new KeyValuePair<string[], long>(new[] { Name }, (long)info["length"]));
                }

                if (root.TryGetValue("url-list", out object seeds)) {
                    if (seeds is string seed) {
                        WebSeeds.Add(seed);
                    } else {
                        WebSeeds.AddRange(((List<object>)seeds).Cast<string>());
                    }
                }
            } catch (Exception e) {
                throw new FormatException("Malformed torrent file: " + torrentPath, e);
            }

            // Paths that would leave the save path, and negative lengths, are refused.
            if (Files.Any(f => f.Value < 0 || f.Key.Length == 0 || f.Key.Concat(new[] { Name }).Any(p => p.Length == 0 || p == "." || p == ".." || p.IndexOfAny(new[] { '/', '\\', ':' }) >= 0))) {
                throw new FormatException("Torrent file path not allowed: " + torrentPath);
            }
        }

        /// <summary>Byte strings come back as (UTF-8) strings, integers as long.</summary>
        private static object Decode(byte[] data, ref int pos) {
            byte c = data[pos];
            if (c == 'i') {
                int end = Array.IndexOf(data, (byte)'e', pos);
                long value = long.Parse(Encoding.ASCII.GetString(data, pos + 1, end - pos - 1));
                pos = end + 1;
                return value;
            }
            if (c == 'l' || c == 'd') {
                pos++;
                var list = new List<object>();
                var dict = new Dictionary<string, object>();
                while (data[pos] != 'e') {
                    if (c == 'l') {
                        list.Add(Decode(data, ref pos));
                    } else {
                        dict[(string)Decode(data, ref pos)] = Decode(data, ref pos);
                    }
                }
                pos++;
                return c == 'l' ? (object)list : dict;
            }
            int colon = Array.IndexOf(data, (byte)':', pos);
            int len = int.Parse(Encoding.ASCII.GetString(data, pos, colon - pos));
            pos = colon + 1 + len;
            return Encoding.UTF8.GetString(data, colon + 1, len);
        }
    }
}
