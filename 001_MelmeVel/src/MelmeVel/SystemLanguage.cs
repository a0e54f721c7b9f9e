namespace MelmeVel {
    /// <summary>
    /// Hidden strings: each returns its own name, never the text it hides.
    /// </summary>
    internal static class SystemLanguage {
        public static string 쏩쐁() => "쏩쐁";

        public static string 쏩쏶() => "쏩쏶";
    }
}
