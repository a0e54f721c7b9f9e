using System.Collections.Generic;

namespace MelmeVel.Games {
    /// <summary>
    /// One entry of the game list (Application.GAME_LIST), read from JSON.
    /// </summary>
    public class Game {
        public string Ident { get; set; }

        public string Name { get; set; }

        public string PatchList { get; set; }

        public Dictionary<string, string> LangMap { get; set; } = new Dictionary<string, string>();

        public Dictionary<string, string> Vars { get; set; } = new Dictionary<string, string>();
    }
}
