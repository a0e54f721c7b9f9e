namespace MelmeVel.Util {
    public static class LocaleConverter {
        /// <summary>
        /// "en-US" (or "en_US") gives "en". An empty or null name, as under LANG=C, comes back as given.
        /// </summary>
        public static string ConvertLocale2Char(string locale) {
            if (string.IsNullOrEmpty(locale)) {
                return locale;
            }

            return locale.Split('-', '_')[0].ToLowerInvariant();
        }
    }
}
