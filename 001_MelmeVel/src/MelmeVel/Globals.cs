/*
 * Static properties hold the state shared across the app. FrmMain sets the browser, bridge,
 * configuration and settings during startup, while the clients, bridge, game map and providers are
 * created when the type first initializes. FrmMain fills Games from the game list, keyed by Ident.
 * Named providers are looked up through GetProvider.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using CefSharp.WinForms;
using MelmeVel.Browser;
using MelmeVel.Games;
using MelmeVel.Util;

namespace MelmeVel {
    internal static class Globals {
        public static ChromiumWebBrowser ChromiumBrowser { get; set; }

        public static JsBridge JsBridgeMethods { get; set; }

        public static Conf CzConf { get; set; }

        public static Settings CzSettings { get; set; }

        public static AppServices Services { get; } = new AppServices();

        public static CheaterZeroClient CheaterZeroMethods { get; } = new CheaterZeroClient();

        public static Dictionary<string, Game> Games { get; } = new Dictionary<string, Game>();

        public static Game CurrentGame { get; set; }

        public static Process GameProcess { get; set; }

        public static ProcessBridge CzBridge { get; } = new ProcessBridge();

        public static CurlClient Curl { get; } = new CurlClient();

        public static int GameState { get; set; }

        /// <summary>
        /// The "default" key is the fallback that GetProvider relies on.
        /// </summary>
        public static Dictionary<string, Provider> Providers { get; } = new Dictionary<string, Provider> {
            ["default"] = new PrimaryProvider(),
            ["alternative"] = new SecondaryProvider()
        };

        /// <summary>
        /// An unknown name falls back to the "default" entry, so GetProvider("x") returns the
        /// PrimaryProvider. It throws InvalidOperationException only when neither lookup finds
        /// anything. A null name makes TryGetValue throw ArgumentNullException.
        /// </summary>
        public static Provider GetProvider(string name) {
            Provider provider;
            if (!Providers.TryGetValue(name, out provider) && !Providers.TryGetValue("default", out provider)) {
                throw new InvalidOperationException("No provider available.");
            }

            return provider;
        }
    }
}
