/*
 * Starts the tray app as the user signed in at the physical console, and passes process-identity
 * lookups on to Impersonator. LaunchDefaultTrayApp gets the console session's ID, asks WTS for
 * that session's user token, and gives the token to CreateProcessAsUser so the new process runs
 * under that user on the interactive desktop. It closes the token and the returned process and
 * thread handles before returning. No state is kept between calls.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using PrisaRix.Core;
using log4net;

namespace PrisaRix.WindowsService
{
    /// <summary>
    /// Starts the tray app in the logged-on user's session and reads the identity of a client
    /// process. The service runs as SYSTEM in session 0, so both go through the user's token.
    /// </summary>
    public static class ImpersonationHelper
    {
        private static readonly ILog Log = Logging.GetWinServiceLogger();

        /// <summary>
        /// WTSGetActiveConsoleSessionId returns this value when no session is attached to the
        /// physical console.
        /// </summary>
        private const uint NO_ACTIVE_SESSION = 0xFFFFFFFF;

        /// <summary>
        /// The field order must match the native STARTUPINFO layout, or the marshalled struct is
        /// misread. CharSet.Unicode marshals the strings as wide strings, which fits the Unicode
        /// CreateProcessAsUser chosen by its DllImport.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct STARTUPINFO
        {
            /// <summary>
            /// Must hold the struct's own size; it is set after construction, when Marshal.SizeOf
            /// can measure the instance.
            /// </summary>
            public int cb;
            public string lpReserved;
            /// <summary>
            /// Names the window station and desktop. Without winsta0\default, the tray app would
            /// not appear on the user's desktop.
            /// </summary>
            public string lpDesktop;
            public string lpTitle;
            public int dwX;
            public int dwY;
            public int dwXSize;
            public int dwYSize;
            public int dwXCountChars;
            public int dwYCountChars;
            public int dwFillAttribute;
            public int dwFlags;
            public short wShowWindow;
            public short cbReserved2;
            public IntPtr lpReserved2;
            public IntPtr hStdInput;
            public IntPtr hStdOutput;
            public IntPtr hStdError;
        }

        /// <summary>
        /// CreateProcessAsUser fills this in, and the caller owns both handles and must close them.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public int dwProcessId;
            public int dwThreadId;
        }

        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();

        /// <summary>
        /// Only succeeds for a caller holding the SE_TCB_NAME privilege, which LocalSystem has.
        /// </summary>
        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CreateProcessAsUser(IntPtr token, string applicationName, string commandLine,
            IntPtr processAttributes, IntPtr threadAttributes, bool inheritHandles, uint creationFlags,
            IntPtr environment, string currentDirectory, ref STARTUPINFO startupInfo,
            out PROCESS_INFORMATION processInformation);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Starts the tray app of this OS's bitness on the desktop of the active console session.
        /// False when the file is absent, nobody is logged on, or the start fails.
        /// </summary>
        public static bool LaunchDefaultTrayApp()
        {
            string trayAppExePath = MiscUtils.IsOSx64() ? k.File.PrisaRixTrayAppInstallLocation64 : k.File.PrisaRixTrayAppInstallLocation32;
            if (!File.Exists(trayAppExePath))
            {
                Log.WarnFormat("Tray app not found: {0}", trayAppExePath);
                return false;
            }

            IntPtr userToken = IntPtr.Zero;
            try
            {
                uint sessionId = WTSGetActiveConsoleSessionId();
                if (sessionId == NO_ACTIVE_SESSION || !WTSQueryUserToken(sessionId, out userToken))
                {
                    Log.WarnFormat("No logged-on user to start the tray app for (error {0})", Marshal.GetLastWin32Error());
                    return false;
                }

                var startupInfo = new STARTUPINFO { lpDesktop = @"winsta0\default" };
                startupInfo.cb = Marshal.SizeOf(startupInfo);
                PROCESS_INFORMATION processInfo;
                // With a null command line the executable runs without arguments, and the working
                // directory is its own folder.
                if (!CreateProcessAsUser(userToken, trayAppExePath, null, IntPtr.Zero, IntPtr.Zero, false, 0,
                    IntPtr.Zero, Path.GetDirectoryName(trayAppExePath), ref startupInfo, out processInfo))
                {
                    Log.WarnFormat("Starting the tray app failed (error {0})", Marshal.GetLastWin32Error());
                    return false;
                }

                // The tray app is not waited on. Closing these handles only releases the service's
                // references, and the process keeps running.
                CloseHandle(processInfo.hThread);
                CloseHandle(processInfo.hProcess);
                Log.InfoFormat("Tray app started in session {0} (Process ID: {1})", sessionId, processInfo.dwProcessId);
                return true;
            }
            catch (Exception ex)
            {
                Log.WarnFormat("Unable to start the tray app in the user's session: {0}", ex.Message);
                return false;
            }
            finally
            {
                // The token stays IntPtr.Zero when the query was skipped or failed, so only a
                // handle actually obtained is closed.
                if (userToken != IntPtr.Zero)
                    CloseHandle(userToken);
            }
        }

        /// <summary>
        /// The identity the given process runs as, or null when its token cannot be read.
        /// </summary>
        public static WindowsIdentity GetIdentityOfProcess(int processId)
        {
            return Impersonator.GetIdentityOfProcess(processId);
        }
    }
}
