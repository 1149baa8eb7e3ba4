using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Talmedor.Win32
{
    public static class TerminalServices
    {
        public static readonly IntPtr WTS_CURRENT_SERVER_HANDLE = IntPtr.Zero;

        public enum WTS_CONNECTSTATE_CLASS
        {
            Active,
            Connected,
            ConnectQuery,
            Shadow,
            Disconnected,
            Idle,
            Listen,
            Reset,
            Down,
            Init
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct WTS_SESSION_INFO
        {
            public Int32 SessionID;
            [MarshalAs(UnmanagedType.LPStr)]
            public string pWinStationName;
            public WTS_CONNECTSTATE_CLASS State;
        }

        public enum MessageStyle : int
        {
            MB_ICONEXCLAMATION = 0x00000030,
            MB_ICONASTERISK = 0x00000040
        }

        [DllImport("Wtsapi32.dll", SetLastError = true)]
        public extern static IntPtr WTSOpenServer(string pServerName);

        [DllImport("Wtsapi32.dll")]
        public extern static void WTSCloseServer(IntPtr hServer);

        [DllImport("Wtsapi32.dll", SetLastError = true)]
        public extern static bool WTSEnumerateSessions(
            IntPtr hServer,
            Int32 Reserved,
            Int32 Version,
            out IntPtr ppSessionInfo,
            out Int32 pCount
        );

        [DllImport("Wtsapi32.dll")]
        public extern static void WTSFreeMemory(IntPtr pMemory);

        [DllImport("Wtsapi32.dll", SetLastError = true)]
        public extern static bool WTSSendMessage(
            IntPtr hServer,
            Int32 SessionId,
            string pTitle,
            Int32 TitleLength,
            string pMessage,
            Int32 MessageLength,
            MessageStyle Style,
            Int32 Timeout,
            out Int32 pResponse,
            bool bWait
        );

        [DllImport("Kernel32.dll")]
        public extern static Int32 WTSGetActiveConsoleSessionId();

        /// <summary>
        /// "." is the local server.
        /// </summary>
        static IntPtr OpenServer(string server)
        {
            return server == "." ? WTS_CURRENT_SERVER_HANDLE : WTSOpenServer(server);
        }

        static void CloseServer(IntPtr serverHandle)
        {
            if (serverHandle != WTS_CURRENT_SERVER_HANDLE)
            {
                WTSCloseServer(serverHandle);
            }
        }

        public static List<WTS_SESSION_INFO> ListSessions(string server)
        {
            List<WTS_SESSION_INFO> sessions = new List<WTS_SESSION_INFO>();
            IntPtr serverHandle = OpenServer(server);
            try
            {
                IntPtr sessionInfo;
                Int32 count;
                if (WTSEnumerateSessions(serverHandle, 0, 1, out sessionInfo, out count))
                {
                    Int32 size = Marshal.SizeOf(typeof(WTS_SESSION_INFO));
                    for (int i = 0; i < count; i++)
                    {
                        sessions.Add((WTS_SESSION_INFO)Marshal.PtrToStructure(new IntPtr(sessionInfo.ToInt64() + i * size), typeof(WTS_SESSION_INFO)));
                    }
                    WTSFreeMemory(sessionInfo);
                }
            }
            finally
            {
                CloseServer(serverHandle);
            }
            return sessions;
        }

        /// <summary>
        /// Shows a message box in each active session, without waiting for an answer.
        /// </summary>
        public static void SendMessageToAllSessions(string server, string title, string text, MessageStyle style, int timeoutSeconds)
        {
            IntPtr serverHandle = OpenServer(server);
            try
            {
                foreach (WTS_SESSION_INFO session in ListSessions(server))
                {
                    if (session.State == WTS_CONNECTSTATE_CLASS.Active)
                    {
                        Int32 response;
                        WTSSendMessage(serverHandle, session.SessionID, title, title.Length, text, text.Length, style, timeoutSeconds, out response, false);
                    }
                }
            }
            finally
            {
                CloseServer(serverHandle);
            }
        }
    }
}
