/*
 * MessageWindow registers a window class, creates a zero-size, parentless window and pumps
 * messages on the thread that calls Run. Incoming WM_COPYDATA goes to the subclass's OnCopyData,
 * and answers go back to the sender's handle through SendCopyData. SnailPatcherProxy is that
 * subclass, and MessageId numbers what it exchanges. GameHandler is the contract that SnailPatcher
 * fills for JsBridge, and WindowInfo holds what NativeMethods.FindWindows reports.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using MelmeVel.Authentication.Data;
using MelmeVel.Games;

namespace MelmeVel.Handlers.Tera
{
    /// <summary>
    /// The game handler: launch arguments, the running game, patching and game-account sign-in.
    /// </summary>
    abstract class GameHandler
    {
        /// <summary>
        /// JsBridge.LaunchGame calls this first, before OnLaunch and before the process starts; an
        /// exception here refuses the launch.
        /// </summary>
        public abstract string PrepareArguments(Game game, string arg);

        /// <summary>
        /// Receives the process built but not yet started, so throwing here keeps the game from
        /// running.
        /// </summary>
        public abstract void OnLaunch(Game game, Process process);

        /// <summary>
        /// Runs from the process's Exited handler, before JsBridge resets Globals.GameState.
        /// </summary>
        public abstract void OnExit(Game game, Process process);

        /// <summary>
        /// Returns whether patching was started; the work itself goes on after the call returns.
        /// </summary>
        public abstract bool Patch(Game game);

        public abstract Task<SignInResponse> SignIn(string login, string accountName, string password);
    }

    /// <summary>
    /// A hidden Win32 window whose WM_COPYDATA messages go to OnCopyData.
    /// </summary>
    abstract class MessageWindow
    {
        private readonly string className;

        private readonly string windowName;

        // kept alive for as long as the window class may call it
        private NativeMethods.WndProc wndProc;

        /// <summary>
        /// Set by Run; SendCopyData passes it as wParam, so the receiver knows which window sent
        /// the data.
        /// </summary>
        private IntPtr handle;

        protected MessageWindow(string className, string windowName)
        {
            this.className = className;
            this.windowName = windowName;
        }

        /// <summary>
        /// Creates the window and runs its message loop until the window is gone.
        /// </summary>
        public void Run()
        {
            wndProc = WindowProc;
            var windowClass = new NativeMethods.WndClass
            {
                lpfnWndProc = Marshal.GetFunctionPointerForDelegate(wndProc),
                hInstance = Marshal.GetHINSTANCE(typeof(MessageWindow).Module),
                lpszClassName = className
            };
            // RegisterClass returns a zero atom on failure, for example when this class name is
            // already registered in the process, and the Win32 error is thrown.
            if (NativeMethods.RegisterClass(ref windowClass) == 0)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            // Style 0 and a zero size give a window that is never shown and has no parent or menu.
            handle = NativeMethods.CreateWindowEx(0, className, windowName, 0, 0, 0, 0, 0, IntPtr.Zero, IntPtr.Zero, windowClass.hInstance, IntPtr.Zero);
            if (handle == IntPtr.Zero)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            var msg = new NativeMethods.Msg();
            // GetMessage returns 0 for WM_QUIT and -1 on error, so both end the loop; IsWindow
            // ends it once the window has been destroyed.
            while (NativeMethods.IsWindow(handle) && NativeMethods.GetMessage(ref msg, IntPtr.Zero, 0, 0) > 0)
            {
                NativeMethods.TranslateMessage(ref msg);
                NativeMethods.DispatchMessage(ref msg);
            }
        }

        /// <summary>
        /// Every WM_COPYDATA is answered with 1, even when OnCopyData threw, so the sender cannot
        /// tell a failed request from a handled one; all other messages get default handling.
        /// </summary>
        private IntPtr WindowProc(IntPtr hwnd, uint message, IntPtr wParam, IntPtr lParam)
        {
            if (message != NativeMethods.WM_COPYDATA)
            {
                return NativeMethods.DefWindowProc(hwnd, message, wParam, lParam);
            }
            try
            {
                // lParam points at the sender's COPYDATASTRUCT, which is valid only during this
                // call; wParam is the sending window, passed on as hwnd for the reply.
                OnCopyData(wParam, Marshal.PtrToStructure<NativeMethods.CopyDataStruct>(lParam));
            }
            catch (Exception exception)
            {
                Trace.TraceError("Message window: {0}", exception);
            }
            return new IntPtr(1);
        }

        protected abstract void OnCopyData(IntPtr hwnd, NativeMethods.CopyDataStruct s);

        /// <summary>
        /// Sends data to hwnd as WM_COPYDATA, message in dwData.
        /// </summary>
        protected bool SendCopyData(IntPtr hwnd, int message, byte[] data)
        {
            // At least one byte is allocated, so an empty payload still has a real buffer pointer;
            // cbData stays 0.
            IntPtr buffer = Marshal.AllocHGlobal(Math.Max(data.Length, 1));
            IntPtr pointer = IntPtr.Zero;
            try
            {
                Marshal.Copy(data, 0, buffer, data.Length);
                var s = new NativeMethods.CopyDataStruct { dwData = new IntPtr(message), cbData = data.Length, lpData = buffer };
                pointer = Marshal.AllocHGlobal(Marshal.SizeOf(s));
                Marshal.StructureToPtr(s, pointer, false);
                // SendMessage blocks until the receiver returns or calls ReplyMessage; a non-zero
                // result counts as accepted.
                return NativeMethods.SendMessage(hwnd, NativeMethods.WM_COPYDATA, handle, pointer) != 0;
            }
            finally
            {
                // Freed only after SendMessage has returned, because the receiver reads the data
                // during the call; pointer stays IntPtr.Zero if its allocation threw, and
                // FreeHGlobal ignores that.
                Marshal.FreeHGlobal(pointer);
                Marshal.FreeHGlobal(buffer);
            }
        }
    }

    /// <summary>
    /// A window found by NativeMethods.FindWindows.
    /// </summary>
    class WindowInfo
    {
        public IntPtr Handle { get; private set; }

        public string WindowName { get; private set; }

        public string ClassName { get; private set; }

        public void SetHandle(IntPtr handle)
        {
            Handle = handle;
        }

        public void SetWindowName(string windowName)
        {
            WindowName = windowName;
        }

        public void SetClassName(string className)
        {
            ClassName = className;
        }
    }

    /// <summary>
    /// Message ids (dwData) between the game and SnailPatcherProxy.
    /// </summary>
    enum MessageId
    {
        /// <summary>
        /// Each request has an odd id and its reply the next even one, e.g. TicketRequest 3 is
        /// answered with Ticket 4.
        /// </summary>
        AccountNameRequest = 1,
        AccountName = 2,
        TicketRequest = 3,
        Ticket = 4,
        ServerListRequest = 5,
        ServerList = 6
    }
}
