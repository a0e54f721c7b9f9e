/*
 * Declares one static class of parameterless accessors, each returning a string literal identical
 * to its own method name. Nothing is stored or computed, so every call gives the same text, and
 * callers receive the name itself, not any other value.
 */
namespace MelmeVel.Handlers.Tera.a
{
    /// <summary>
    /// Hidden strings: each accessor returns just its own name.
    /// </summary>
    static class ac
    {
        /// <summary>
        /// Each name and its literal are kept in step by hand: renaming a method without editing
        /// its literal makes the two differ, and no code checks this.
        /// </summary>
        public static string 쎘() => "쎘";
        public static string 쎢() => "쎢";
        public static string 쎧() => "쎧";
        public static string 쎩() => "쎩";
        public static string 쎭() => "쎭";
        public static string 쎸() => "쎸";
        public static string 쏇() => "쏇";
        public static string 쏈() => "쏈";
        public static string 쏋() => "쏋";
        public static string 쏑() => "쏑";
        public static string 쏚() => "쏚";
        public static string 쏛() => "쏛";
        public static string 쏢() => "쏢";
        public static string 쏣() => "쏣";
        /// <summary>
        /// From here the names are two characters long, all starting with 쏩; they work exactly as
        /// the one-character accessors above do.
        /// </summary>
        public static string 쏩쎒() => "쏩쎒";
        public static string 쏩쎕() => "쏩쎕";
        public static string 쏩쎚() => "쏩쎚";
        public static string 쏩쎰() => "쏩쎰";
        public static string 쏩쎱() => "쏩쎱";
        public static string 쏩쎴() => "쏩쎴";
        public static string 쏩쎶() => "쏩쎶";
        public static string 쏩쎹() => "쏩쎹";
        public static string 쏩쎺() => "쏩쎺";
        public static string 쏩쏅() => "쏩쏅";
        public static string 쏩쏒() => "쏩쏒";
        public static string 쏩쏓() => "쏩쏓";
        public static string 쏩쏕() => "쏩쏕";
        public static string 쏩쏩() => "쏩쏩";
        public static string 쏩쏮() => "쏩쏮";
        public static string 쏩쏲() => "쏩쏲";
        public static string 쏩쏻() => "쏩쏻";
        public static string 쏩쏿() => "쏩쏿";
        public static string 쏩쐉() => "쏩쐉";
        public static string 쏪() => "쏪";
        public static string 쏭() => "쏭";
        public static string 쏰() => "쏰";
        public static string 쏺() => "쏺";
        public static string 쏼() => "쏼";
        public static string 쏽() => "쏽";
        public static string 쏿() => "쏿";
        public static string 쐌() => "쐌";
    }
}
