using System.IO;
using Newtonsoft.Json;

namespace MelmeVel.Games {
    /// <summary>
    /// The remembered launcher account.
    /// </summary>
    public class Conf {
        /// <summary>
        /// Reads the JSON file at path. When it is missing and create is set, an empty account is
        /// written to it.
        /// </summary>
        public Conf(string path, bool create) {
            if (File.Exists(path)) {
                JsonConvert.PopulateObject(File.ReadAllText(path), this);
            } else if (create) {
                File.WriteAllText(path, JsonConvert.SerializeObject(this, Formatting.Indented));
            }
        }

        public string Username { get; set; }

        public string Password { get; set; }
    }
}
