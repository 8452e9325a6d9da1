using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using log4net;

namespace PrisaRix.Core
{
    /// <summary>
    /// Runs actions as the user of the tray app that last initialised a session, so that they
    /// see that user's settings (e.g. the proxy).
    /// </summary>
    public static class Impersonator
    {
        private static readonly ILog Log = Logging.GetWinServiceLogger();

        private const uint PROCESS_QUERY_INFORMATION = 0x0400;
        private const uint TOKEN_DUPLICATE = 0x0002;
        private const uint TOKEN_IMPERSONATE = 0x0004;
        private const uint TOKEN_QUERY = 0x0008;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint desiredAccess, bool inheritHandle, int processId);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// The tray app's process id; 0 until a tray app has initialised a session.
        /// </summary>
        public static uint ProcessId { get; set; }

        /// <summary>
        /// Runs the action as the tray app's user. With no tray app, or when Windows refuses the
        /// impersonation, the action runs as the service instead. Returns true when the action
        /// ran to its end, false when it threw (the exception is logged).
        /// </summary>
        public static bool RunImpersonated(Action action, string description)
        {
            WindowsImpersonationContext context = null;
            try
            {
                using (var identity = ProcessId != 0 ? GetIdentityOfProcess((int)ProcessId) : null)
                {
                    if (identity != null)
                        context = identity.Impersonate();
                }
                Log.DebugFormat("{0} as {1}.", description, context != null ? "the tray app's user" : "the service");
                action();
                return true;
            }
            catch (Exception e)
            {
                Log.Error(description + " failed.", e);
                return false;
            }
            finally
            {
                if (context != null)
                    context.Undo();
            }
        }

        /// <summary>
        /// The identity the given process runs as, or null when its token cannot be read.
        /// </summary>
        public static WindowsIdentity GetIdentityOfProcess(int processId)
        {
            IntPtr process = IntPtr.Zero;
            IntPtr token = IntPtr.Zero;
            try
            {
                process = OpenProcess(PROCESS_QUERY_INFORMATION, false, processId);
                if (process == IntPtr.Zero || !OpenProcessToken(process, TOKEN_QUERY | TOKEN_DUPLICATE | TOKEN_IMPERSONATE, out token))
                {
                    Log.WarnFormat("Unable to read the token of process {0} (error {1})", processId, Marshal.GetLastWin32Error());
                    return null;
                }

                // WindowsIdentity keeps its own duplicate of the token.
                return new WindowsIdentity(token);
            }
            catch (Exception ex)
            {
                Log.WarnFormat("Unable to get the identity of process {0}: {1}", processId, ex.Message);
                return null;
            }
            finally
            {
                if (token != IntPtr.Zero)
                    CloseHandle(token);
                if (process != IntPtr.Zero)
                    CloseHandle(process);
            }
        }
    }
}
