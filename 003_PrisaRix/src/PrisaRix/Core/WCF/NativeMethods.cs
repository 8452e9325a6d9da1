/*
 * Declares the kernel32 call that returns the process id of the server end of a named pipe handle.
 */
using System;
using System.Runtime.InteropServices;

namespace PrisaRix.Core.WCF
{
    internal class NativeMethods
    {

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool GetNamedPipeServerProcessId(
            IntPtr Pipe,
            out uint ServerProcessId
        );
    }
}
