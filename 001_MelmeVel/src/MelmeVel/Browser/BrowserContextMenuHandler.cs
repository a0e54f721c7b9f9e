/*
 * CefSharp context menu handler; its constructor ignores the form it receives.
 */
using CefSharp;

namespace MelmeVel.Browser {
    internal class BrowserContextMenuHandler : IContextMenuHandler {
        public BrowserContextMenuHandler(FrmMain form) {
        }
    }
}
