/*
 * Wraps two user32 calls so that instances can broadcast a registered window message, turning a
 * missing library or entry point into a fallback value instead of an exception.
 */
using System;
using System.Runtime.InteropServices;

namespace MelmeVel.Util {
    /// <summary>
    /// Win32 window messages between instances. Without user32 (Mono on Linux) WM_SHOWME is -1,
    /// which no real message has, and PostMessage does nothing.
    /// </summary>
    internal static class PipeActions {
        /// <summary>
        /// Passed as the window handle, 0xffff makes PostMessage post to every top-level window.
        /// </summary>
        public const int HWND_BROADCAST = 0xffff;

        /// <summary>
        /// RegisterWindowMessage gives the same number for the same string in every process, which
        /// is what lets separate instances recognise each other's message.
        /// </summary>
        public static readonly int WM_SHOWME = RegisterShowMe();

        public static bool PostMessage(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam) {
            try {
                return NativePostMessage(hwnd, msg, wparam, lparam);
            } catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException) {
                return false;
            }
        }

        private static int RegisterShowMe() {
            try {
                return RegisterWindowMessage("WM_SHOWME");
            } catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException) {
                return -1;
            }
        }

        [DllImport("user32", EntryPoint = "PostMessage")]
        private static extern bool NativePostMessage(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam);

        [DllImport("user32", CharSet = CharSet.Unicode)]
        private static extern int RegisterWindowMessage(string message);
    }
}
