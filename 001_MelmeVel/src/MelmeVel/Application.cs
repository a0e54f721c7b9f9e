namespace MelmeVel {
    /// <summary>
    /// File names, relative to the working directory (the program's folder).
    /// </summary>
    internal static class Application {
        public const string CONF_FILE = "conf.json";
        public const string CONFIG_FILE = "settings.json";
        public const string GAME_LIST = "games.json";
        public const string MAIN_HTML_PAGE = "html/index.html";
        public const string JS_OBJECT_NAME = "bridge";
        public const string TEMP_DIRECTORY = "temp";
        public const string TORRENT_RESTORE_FILE = TEMP_DIRECTORY + "/torrents.txt";
    }
}
