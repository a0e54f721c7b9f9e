using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace MelmeVel.Games {
    public class Settings {
        private readonly string path;

        /// <summary>
        /// Reads the JSON file at path. When it is missing and create is set, the defaults are
        /// written to it.
        /// </summary>
        public Settings(string path, bool create) {
            this.path = path;
            if (File.Exists(path)) {
                JsonConvert.PopulateObject(File.ReadAllText(path), this);
            } else if (create) {
                SaveToJsonFile();
            }
        }

        public string UiLanguage { get; set; }

        public string GameLanguage { get; set; }

        /// <summary>
        /// Game.Ident to the game's install folder.
        /// </summary>
        public Dictionary<string, string> Folders { get; set; } = new Dictionary<string, string>();

        public string AccountServiceUrl { get; set; }

        public void SaveToJsonFile() {
            File.WriteAllText(path, JsonConvert.SerializeObject(this, Formatting.Indented));
        }
    }
}
