/*
 * P/Invoke wrapper that shuts down or restarts Windows. ShutdownEx opens the current process
 * token, enables SeShutdownPrivilege on it, and then calls ExitWindowsEx with the given flags and
 * reason. Whenever one of these Win32 calls reports failure, ThrowException reads the last error,
 * looks up its system text and throws ExitSystemException carrying the code. Once the token is
 * open, a finally block closes it whether or not a later step fails. The structs and enums mirror
 * the native layouts and values that these calls expect.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Text;

namespace Talmedor.ShutdownAgent
{
    public sealed class Shutdown
    {
        public const string SE_SHUTDOWN_NAME = "SeShutdownPrivilege";
        public const int FORMAT_MESSAGE_FROM_SYSTEM = 0x00001000;
        public const int LANG_USER_DEFAULT = 0x00000400;

        /// <summary>
        /// Native locally unique identifier, a 64-bit value split into two 32-bit halves in
        /// sequential layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct LUID
        {
            public Int32 LowPart;
            public Int32 HighPart;
        }

        /// <summary>
        /// Holds a single LUID_AND_ATTRIBUTES inline instead of an array, so it can only describe
        /// PrivilegeCount = 1. Marshal.SizeOf of this struct is the one-entry size passed as
        /// BufferLength.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct TOKEN_PRIVILEGES
        {
            public Int32 PrivilegeCount;
            public LUID_AND_ATTRIBUTES Privileges;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct LUID_AND_ATTRIBUTES
        {
            public LUID Luid;
            public Privilege Attributes;
        }

        /// <summary>
        /// SetLastError = true makes the runtime keep the Win32 error code, so
        /// Marshal.GetLastWin32Error in ThrowException reports this call's failure.
        /// </summary>
        [DllImport("Advapi32.dll", SetLastError = true)]
        public extern static bool OpenProcessToken(
            IntPtr ProcessHandle,
            TokenAccess DesiredAccess,
            out IntPtr TokenHandle
        );

        [DllImport("Advapi32.dll", SetLastError = true)]
        public extern static bool LookupPrivilegeValue(
            string lpSystemName,
            string lpName,
            out LUID pluid
        );

        [DllImport("Advapi32.dll", SetLastError = true)]
        public extern static bool AdjustTokenPrivileges(
            IntPtr TokenHandle,
            bool DisableAllPrivileges,
            ref TOKEN_PRIVILEGES NewState,
            Int32 BufferLength,
            out TOKEN_PRIVILEGES PreviousState,
            out Int32 ReturnLength
        );

        [DllImport("User32.dll", SetLastError = true)]
        public extern static bool ExitWindowsEx(
            ExitWindowsExFlags uFlags,
            ExitWindowsExReason dwReason
        );

        [DllImport("Kernel32.dll")]
        public static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// Returns the number of characters written into lpBuffer, or 0 when it fails;
        /// ThrowException branches on that.
        /// </summary>
        [DllImport("Kernel32.dll")]
        public static extern int FormatMessage(
            int dwFlags,
            IntPtr lpSource,
            int dwMessageId,
            int dwLanguageId,
            StringBuilder lpBuffer,
            int nSize,
            IntPtr Arguments
        );

        [Flags]
        public enum TokenAccess : int
        {
            TOKEN_ASSIGN_PRIMARY    = 0x00000001,
            TOKEN_DUPLICATE         = 0x00000002,
            TOKEN_IMPERSONATE       = 0x00000004,
            TOKEN_QUERY             = 0x00000008,
            TOKEN_QUERY_SOURCE      = 0x00000010,
            TOKEN_ADJUST_PRIVILEGES = 0x00000020,
            TOKEN_ADJUST_GROUPS     = 0x00000040,
            TOKEN_ADJUST_DEFAULT    = 0x00000080,
            TOKEN_ADJUST_SESSIONID  = 0x00000100
        }

        public enum Privilege : uint
        {
            SE_PRIVILEGE_ENABLED_BY_DEFAULT = 0x00000001,
            SE_PRIVILEGE_ENABLED = 0x00000002,
            SE_PRIVILEGE_REMOVED = 0x00000004,
            SE_PRIVILEGE_USED_FOR_ACCESS = 0x80000000
        }

        /// <summary>
        /// EWX_LOGOFF is 0, so it means no other bits are set; callers OR the other values
        /// together, such as EWX_SHUTDOWN | EWX_FORCE.
        /// </summary>
        [Flags]
        public enum ExitWindowsExFlags
        {
            EWX_LOGOFF = 0,
            EWX_SHUTDOWN = 1,
            EWX_REBOOT = 2,
            EWX_FORCE = 4,
            EWX_POWEROFF = 8,
            EWX_FORCEIFHUNG = 0x00000010,
        }

        /// <summary>
        /// Major reason codes passed to ExitWindowsEx for the shutdown log; the callers use
        /// SHTDN_REASON_MAJOR_POWER.
        /// </summary>
        [FlagsAttribute]
        public enum ExitWindowsExReason : uint
        {
            SHTDN_REASON_MAJOR_APPLICATION = 0x00040000,
            SHTDN_REASON_MAJOR_HARDWARE = 0x00010000,
            SHTDN_REASON_MAJOR_LEGACY_API = 0x00070000,
            SHTDN_REASON_MAJOR_OPERATINGSYSTEM = 0x00020000,
            SHTDN_REASON_MAJOR_OTHER = 0x00000000,
            SHTDN_REASON_MAJOR_POWER = 0x00060000,
            SHTDN_REASON_MAJOR_SOFTWARE = 0x00030000,
            SHTDN_REASON_MAJOR_SYSTEM = 0x00050000,
        };

        public static void ShutdownEx(ExitWindowsExFlags flags, ExitWindowsExReason reason)
        {
            // Handle of the current process; the privilege is enabled on this process's own token.
            IntPtr processHandle = Process.GetCurrentProcess().Handle;
            IntPtr tokenHandle = IntPtr.Zero;            
            // TOKEN_ADJUST_PRIVILEGES is needed for AdjustTokenPrivileges, and TOKEN_QUERY is
            // needed because a previous-state buffer is requested. If this fails, the exception is
            // thrown before the try, so there is no handle to close.
            if (!OpenProcessToken(processHandle,TokenAccess.TOKEN_QUERY|TokenAccess.TOKEN_ADJUST_PRIVILEGES,out tokenHandle))
            {
                ThrowException();
            }

            try
            {
                LUID luid;
                // A null system name looks the privilege up on the local machine.
                if (!LookupPrivilegeValue(null, SE_SHUTDOWN_NAME, out luid))
                {
                    ThrowException();
                }
                LUID_AND_ATTRIBUTES luidAndAttributes = new LUID_AND_ATTRIBUTES();
                luidAndAttributes.Luid = luid;
                luidAndAttributes.Attributes = Privilege.SE_PRIVILEGE_ENABLED;
                TOKEN_PRIVILEGES tokenPrivileges = new TOKEN_PRIVILEGES();
                tokenPrivileges.PrivilegeCount = 1;
                tokenPrivileges.Privileges = luidAndAttributes;                
                TOKEN_PRIVILEGES previousState = new TOKEN_PRIVILEGES();
                Int32 returnLength;
                // DisableAllPrivileges is false, so only the one listed privilege is changed, to
                // SE_PRIVILEGE_ENABLED; the old state is written into previousState.
                if (!AdjustTokenPrivileges(tokenHandle, false, ref tokenPrivileges, Marshal.SizeOf(typeof(TOKEN_PRIVILEGES)), out previousState, out returnLength))
                {
                    ThrowException();
                }
                 
                // ExitWindowsEx needs the shutdown privilege enabled above on the calling
                // process's token. It returns once the shutdown has started.
                if (!ExitWindowsEx(flags, reason))
                {
                    ThrowException();
                }
            }
            finally
            {
                // The guard skips CloseHandle when no token was obtained.
                if (tokenHandle != IntPtr.Zero)
                {
                    CloseHandle(tokenHandle);
                }
            }
        }

        private static void ThrowException()
        {
            // The builder's capacity and the nSize passed to FormatMessage are both
            // LANG_USER_DEFAULT, 0x400, so the message can be up to 1024 characters.
            StringBuilder messageBuffer = new StringBuilder(LANG_USER_DEFAULT);
            // Get the error code returned by the last API that failed
            int errorCode = Marshal.GetLastWin32Error();

            // The error code is read before this call so that FormatMessage cannot overwrite it.
            int formatMessageResult = FormatMessage(
                FORMAT_MESSAGE_FROM_SYSTEM,
                IntPtr.Zero,
                errorCode,
                LANG_USER_DEFAULT,
                messageBuffer,
                LANG_USER_DEFAULT,
                IntPtr.Zero);

            // A positive result means FormatMessage wrote the system text; otherwise a fixed
            // fallback string is used.
            string message = formatMessageResult > 0 ? messageBuffer.ToString() : "Description not fount";                

            throw new ExitSystemException(errorCode, message);
        }
    }

    /// <summary>
    /// Deriving from Win32Exception keeps the Win32 error code in NativeErrorCode alongside the
    /// formatted message.
    /// </summary>
    public class ExitSystemException : System.ComponentModel.Win32Exception
    {
        public ExitSystemException(Int32 error, string message) : base(error, message) { }
    }
}
