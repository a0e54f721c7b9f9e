/*
 * Answers WM_COPYDATA requests that reach the proxy's hidden window. An account name request gets
 * the name as UTF-16, a ticket request the ticket as ASCII, and a server-list request the list
 * fetched from an address in the game's Vars and packed into binary records by GetServerListBytes,
 * each sent back to the asking window under the matching reply id. A request made while nobody is
 * signed in throws; MessageWindow traces that and still answers 1. NativeMethods holds the user32
 * imports and structures that MessageWindow and this class use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using MelmeVel.Games;
using MelmeVel.Handlers.Tera.Data;

namespace MelmeVel.Handlers.Tera
{
    class SnailPatcherProxy : MessageWindow
    {
        private readonly Game m_game;

        private readonly SnailPatcher m_patcher;

        /// <summary>
        /// Both names go to MessageWindow, which registers the class and creates the window when
        /// Run is called.
        /// </summary>
        public SnailPatcherProxy(Game game, SnailPatcher patcher) : base(a.ac.쏣(), a.ac.쎘())
        {
            m_game = game;
            m_patcher = patcher;
        }

        /// <summary>
        /// Sent synchronously from the window thread back to hwnd, the window that made the
        /// request.
        /// </summary>
        private bool Send(IntPtr hwnd, MessageId message, byte[] value)
        {
            return base.SendCopyData(hwnd, (int)message, value);
        }

        protected override void OnCopyData(IntPtr hwnd, NativeMethods.CopyDataStruct s)
        {
            // dwData carries the MessageId; ids not listed, reply ids among them, are answered
            // with ReplyMessage(1) and otherwise ignored.
            switch ((MessageId)s.dwData.ToInt32())
            {
                case MessageId.AccountNameRequest:
                    {
                        // Throws before any reply, so the requester stays blocked until WindowProc
                        // has traced the exception and returned 1.
                        if (!m_patcher.IsSignedIn)
                        {
                            throw new InvalidOperationException(a.ac.쎢());
                        }
                        // UTF-16 without a terminator, e.g. a 3-character name gives 6 bytes.
                        Send(hwnd, MessageId.AccountName, Encoding.Unicode.GetBytes(m_patcher.AccountName));
                        break;
                    }
                case MessageId.TicketRequest:
                    {
                        if (!m_patcher.IsSignedIn)
                        {
                            throw new InvalidOperationException(a.ac.쎢());
                        }
                        // Encoding.ASCII turns any non-ASCII character into '?', and a null Ticket
                        // makes GetBytes throw.
                        Send(hwnd, MessageId.Ticket, Encoding.ASCII.GetBytes(m_patcher.Ticket));
                        break;
                    }
                case MessageId.ServerListRequest:
                    {
                        if (!m_patcher.IsSignedIn)
                        {
                            throw new InvalidOperationException(a.ac.쎢());
                        }
                        // Releases the requester from its SendMessage before the slow HTTP call,
                        // so the list arrives later as a separate ServerList message.
                        NativeMethods.ReplyMessage(1u);
                        // A game whose Vars lack the server-list key throws here, after the
                        // requester has already been released, so no ServerList message follows.
                        if (!m_game.Vars.TryGetValue(a.ac.쏺(), out string value))
                        {
                            throw new InvalidOperationException(a.ac.쎭());
                        }
                        // Blocks the window thread; no other message is handled until the reply
                        // arrives or the request throws.
                        ServerListResponse serverList = m_patcher.GetServerList(value, m_patcher.AccountName, m_patcher.Password);
                        Send(hwnd, MessageId.ServerList, GetServerListBytes(serverList));
                        break;
                    }
                default:
                    NativeMethods.ReplyMessage(1u);
                    break;
            }
        }

        /// <summary>
        /// Shorter strings are padded on both sides with widths left = (min - length) / 2 and right
        /// = the rest, e.g. length 2 with min 5 gives 1 and 2; strings over max are cut to max
        /// characters; lengths in between pass unchanged. A null m throws at m.Length.
        /// </summary>
        private static string TransformString(string m, int min, int max)
        {
            if (max < min)
            {
                throw new ArgumentException(a.ac.쏼());
            }
            if (m.Length < min)
            {
                int left = (min - m.Length) / 2;
                int right = min - m.Length - left;
                m = string.Concat(a.ac.쏿().PadLeft(left, ' '), m, a.ac.쏿().PadRight(right, ' '));
            }
            else if (m.Length > max)
            {
                m = m.Substring(0, max);
            }
            return m;
        }

        /// <summary>
        /// Runs TransformString first, then formats each UTF-16 code unit as an int with one format
        /// string, giving one formatted code per remaining character.
        /// </summary>
        private static string ToCharCodes(string m, int min, int max)
        {
            m = TransformString(m, min, max);
            StringBuilder stringBuilder = new StringBuilder();
            for (int i = 0; i < m.Length; i++)
            {
                stringBuilder.AppendFormat(a.ac.쏩쏻(), (int)m[i]);
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Maps a status text to one of four results: three groups of exact matches and a fallback
        /// for anything else, null included.
        /// </summary>
        private static string ToWhichState(string m)
        {
            if (m == a.ac.쏩쏩() || m == a.ac.쏩쎒() || m == a.ac.쏩쏿() || m == a.ac.쏩쎰())
            {
                return a.ac.쏩쎴();
            }
            if (m == a.ac.쏩쐉() || m == a.ac.쏩쎹() || m == a.ac.쏩쎕())
            {
                return a.ac.쏩쎱();
            }
            if (m == a.ac.쏩쏕() || m == a.ac.쏩쎶() || m == a.ac.쏩쏅() || m == a.ac.쏩쏒())
            {
                return a.ac.쏩쏓();
            }
            return a.ac.쏩쎺();
        }

        /// <summary>
        /// One record per server, highest ServerId first, then a trailer carrying LastServerId; a
        /// null response or server list gives an empty payload, which is still sent as a ServerList
        /// message.
        /// </summary>
        private byte[] GetServerListBytes(ServerListResponse m)
        {
            if (m?.Servers == null)
            {
                return new byte[0];
            }
            using (MemoryStream memoryStream = new MemoryStream())
            {
                using (BinaryWriter binaryWriter = new BinaryWriter(memoryStream))
                {
                    foreach (ServerInfo server in m.Servers.OrderByDescending((ServerInfo q) => q.ServerId))
                    {
                        // The name field carries the text itself, cut to 8 characters or padded up
                        // to 2, while title, open and crowdness carry the char-code forms of their
                        // texts.
                        string name = TransformString(server.Name, 2, 8);
                        string title = string.Format(a.ac.쏩쏮(), ToCharCodes(server.Name, 2, 8), server.CharacterCount);
                        // Category is cut to 3 characters, or padded when shorter.
                        string category = TransformString(server.Category, 3, 3);
                        string open = string.Format(a.ac.쏩쎚(), ToWhichState(server.Open), ToCharCodes(server.Open, 5, 8));
                        string crowdness = string.Format(a.ac.쏩쎚(), ToWhichState(server.Crowdness), ToCharCodes(server.Crowdness, 7, 7));
                        byte[] nameBytes = Encoding.Unicode.GetBytes(name);
                        byte[] titleBytes = Encoding.Unicode.GetBytes(title);
                        byte[] categoryBytes = Encoding.Unicode.GetBytes(category);
                        byte[] openBytes = Encoding.Unicode.GetBytes(open);
                        byte[] crowdnessBytes = Encoding.Unicode.GetBytes(crowdness);
                        // size is 40 plus the byte lengths of name, title, open and crowdness; it
                        // is written as one byte, so only the low 8 bits survive, e.g. 300 becomes
                        // 44.
                        int size = 40 + nameBytes.Length + titleBytes.Length + openBytes.Length + crowdnessBytes.Length;
                        binaryWriter.Write((byte)10);
                        binaryWriter.Write((byte)size);
                        binaryWriter.Write((ushort)3331);
                        // BinaryWriter writes ints little-endian, e.g. ServerId 7 as 07 00 00 00.
                        binaryWriter.Write(server.ServerId);
                        binaryWriter.Write((byte)18);
                        // Each length byte counts bytes, twice the character count in UTF-16, e.g.
                        // an 8-character name gives 16; a count over 255 wraps like size.
                        binaryWriter.Write((byte)nameBytes.Length);
                        binaryWriter.Write(nameBytes);
                        binaryWriter.Write((byte)26);
                        binaryWriter.Write((byte)categoryBytes.Length);
                        binaryWriter.Write(categoryBytes);
                        binaryWriter.Write((byte)34);
                        binaryWriter.Write((byte)titleBytes.Length);
                        binaryWriter.Write(titleBytes);
                        binaryWriter.Write((byte)42);
                        binaryWriter.Write((byte)openBytes.Length);
                        // Open and crowdness have an extra byte 1 between their length byte and
                        // their text, and the length counts only the text.
                        binaryWriter.Write((byte)1);
                        binaryWriter.Write(openBytes);
                        binaryWriter.Write((byte)50);
                        binaryWriter.Write((byte)crowdnessBytes.Length);
                        binaryWriter.Write((byte)1);
                        binaryWriter.Write(crowdnessBytes);
                        binaryWriter.Write((byte)61);
                        binaryWriter.Write(server.GetIntIpAddress());
                        binaryWriter.Write((byte)69);
                        // The port takes 4 bytes, little-endian, e.g. 7801 as 79 1E 00 00.
                        binaryWriter.Write(server.Port);
                        binaryWriter.Write(333);
                        binaryWriter.Write((ushort)20992);
                        binaryWriter.Write((byte)0);
                    }
                    // The trailer follows the records even for an empty list: a marker byte,
                    // LastServerId as 4 bytes, another marker byte and four zero bytes.
                    binaryWriter.Write((byte)21);
                    binaryWriter.Write(m.LastServerId);
                    binaryWriter.Write((byte)29);
                    binaryWriter.Write(0u);
                }
                // MemoryStream.ToArray still works after the writer's disposal has closed the
                // stream.
                return memoryStream.ToArray();
            }
        }
    }

    static class NativeMethods
    {
        public const int WM_COPYDATA = 74;

        public const int CUSTOM_MESSAGE = 1410;

        /// <summary>
        /// Returns the class atom, or 0 on failure; SetLastError lets MessageWindow read the error
        /// through Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "RegisterClassW", SetLastError = true)]
        public static extern ushort RegisterClass([In] ref WndClass lpWndClass);

        [DllImport("user32.dll", EntryPoint = "CreateWindowExW", SetLastError = true)]
        public static extern IntPtr CreateWindowEx(uint dwExStyle, [MarshalAs(UnmanagedType.LPWStr)] string lpClassName, [MarshalAs(UnmanagedType.LPWStr)] string lpWindowName, uint dwStyle, int x, int y, int nWidth, int nHeight, IntPtr hWndParent, IntPtr hMenu, IntPtr hInstance, IntPtr lpParam);

        [DllImport("user32.dll", EntryPoint = "DefWindowProcW", SetLastError = true)]
        public static extern IntPtr DefWindowProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", EntryPoint = "DestroyWindow", SetLastError = true)]
        public static extern bool DestroyWindow(IntPtr hWnd);

        [DllImport("user32.dll", EntryPoint = "FindWindow")]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll", EntryPoint = "FindWindowEx")]
        public static extern IntPtr FindWindowEx(IntPtr hWndParent, IntPtr hWndChildAfter, string lpszClass, string lpszWindow);

        [DllImport("user32.dll", EntryPoint = "IsWindow")]
        public static extern bool IsWindow(IntPtr hWnd);

        [DllImport("user32.dll", EntryPoint = "GetClassName")]
        public static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

        [DllImport("user32.dll", EntryPoint = "GetWindowText", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

        [DllImport("user32.dll", EntryPoint = "GetWindowTextLength", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int GetWindowTextLength(IntPtr hWnd);

        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        public static extern int SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", EntryPoint = "GetMessage")]
        public static extern int GetMessage(ref Msg lpMsg, IntPtr hWnd, uint wMsgFilterMin, uint wMsgFilterMax);

        [DllImport("user32.dll", EntryPoint = "TranslateMessage")]
        public static extern bool TranslateMessage([In] ref Msg lpMsg);

        [DllImport("user32.dll", EntryPoint = "DispatchMessage")]
        public static extern uint DispatchMessage([In] ref Msg lpMsg);

        /// <summary>
        /// Lets the receiver of a sent message release the blocked sender early with a result; the
        /// proxy calls it before slow work.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "ReplyMessage")]
        public static extern bool ReplyMessage(uint lResult);

        [DllImport("user32.dll", EntryPoint = "SetTimer")]
        public static extern UIntPtr SetTimer(IntPtr hWnd, UIntPtr nIDEvent, uint uElapse, IntPtr lpTimerFunc);

        /// <summary>
        /// Walks the top-level windows with exactly this title, each FindWindowEx call continuing
        /// after the last handle found until it returns zero; a null windowName lists every
        /// top-level window. Class names are cut to 254 characters by the 255-character buffer.
        /// </summary>
        public static IList<WindowInfo> FindWindows(string windowName)
        {
            List<WindowInfo> list = new List<WindowInfo>();
            IntPtr handle = IntPtr.Zero;
            do
            {
                if ((handle = FindWindowEx(IntPtr.Zero, handle, null, windowName)) != IntPtr.Zero)
                {
                    WindowInfo item = new WindowInfo();
                    item.SetHandle(handle);
                    item.SetWindowName(windowName);
                    StringBuilder stringBuilder = new StringBuilder(255);
                    GetClassName(handle, stringBuilder, stringBuilder.Capacity);
                    item.SetClassName(stringBuilder.ToString());
                    list.Add(item);
                }
            } while (handle != IntPtr.Zero);
            return list;
        }

        /// <summary>
        /// Mirrors the Win32 MSG layout; only passed through GetMessage, TranslateMessage and
        /// DispatchMessage.
        /// </summary>
        public struct Msg
        {
            public IntPtr hwnd;

            public uint message;

            public IntPtr wParam;

            public IntPtr lParam;

            public uint time;

            public Point pt;
        }

        public delegate IntPtr WndProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Mirrors COPYDATASTRUCT: dwData carries the MessageId, cbData the byte count and lpData
        /// the bytes.
        /// </summary>
        public struct CopyDataStruct
        {
            public IntPtr dwData;

            public int cbData;

            public IntPtr lpData;
        }

        /// <summary>
        /// The Unicode CharSet matches RegisterClassW, so the class name is marshalled as a UTF-16
        /// string pointer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct WndClass
        {
            public uint style;

            public IntPtr lpfnWndProc;

            public int cbClsExtra;

            public int cbWndExtra;

            public IntPtr hInstance;

            public IntPtr hIcon;

            public IntPtr hCursor;

            public IntPtr hbrBackground;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string lpszMenuName;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string lpszClassName;
        }

        public struct Point
        {
            public uint x;

            public uint y;
        }
    }
}
