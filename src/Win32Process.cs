using System;
using System.Runtime.InteropServices;
using Talmedor.ShutdownAgent;

namespace Talmedor.Win32
{
    public static class Win32Process
    {
        [Flags]
        public enum ProcessCreationFlags : uint
        {
            NONE = 0
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct STARTUPINFO
        {
            public Int32 cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public Int32 dwX;
            public Int32 dwY;
            public Int32 dwXSize;
            public Int32 dwYSize;
            public Int32 dwXCountChars;
            public Int32 dwYCountChars;
            public Int32 dwFillAttribute;
            public Int32 dwFlags;
            public Int16 wShowWindow;
            public Int16 cbReserved2;
            public IntPtr lpReserved2;
            public IntPtr hStdInput;
            public IntPtr hStdOutput;
            public IntPtr hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public Int32 dwProcessId;
            public Int32 dwThreadId;
        }

        [DllImport("Wtsapi32.dll", SetLastError = true)]
        public extern static bool WTSQueryUserToken(Int32 SessionId, out IntPtr phToken);

        [DllImport("Advapi32.dll", SetLastError = true)]
        public extern static bool CreateProcessAsUser(
            IntPtr hToken,
            string lpApplicationName,
            string lpCommandLine,
            IntPtr lpProcessAttributes,
            IntPtr lpThreadAttributes,
            bool bInheritHandles,
            ProcessCreationFlags dwCreationFlags,
            IntPtr lpEnvironment,
            string lpCurrentDirectory,
            ref STARTUPINFO lpStartupInfo,
            out PROCESS_INFORMATION lpProcessInformation
        );

        /// <summary>
        /// Starts the file as the user of the session, on that session's desktop. Returns false
        /// where Windows refuses.
        /// </summary>
        public static bool LaunchProcess(string file, string arguments, int sessionId, out IntPtr userToken, ProcessCreationFlags flags)
        {
            if (!WTSQueryUserToken(sessionId, out userToken))
            {
                return false;
            }
            STARTUPINFO startupInfo = new STARTUPINFO();
            startupInfo.cb = Marshal.SizeOf(typeof(STARTUPINFO));
            startupInfo.lpDesktop = "winsta0\\default";
            PROCESS_INFORMATION processInformation;
            if (!CreateProcessAsUser(userToken, null, string.Format("\"{0}\" {1}", file, arguments), IntPtr.Zero, IntPtr.Zero, false, flags, IntPtr.Zero, null, ref startupInfo, out processInformation))
            {
                return false;
            }
            Shutdown.CloseHandle(processInformation.hProcess);
            Shutdown.CloseHandle(processInformation.hThread);
            return true;
        }
    }
}
