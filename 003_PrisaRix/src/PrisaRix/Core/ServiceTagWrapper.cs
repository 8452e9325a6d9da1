/*
 * Passes through, unchanged, the string returned by a native DLL export, which the runtime
 * converts from a BSTR.
 */
using System.Runtime.InteropServices;

namespace PrisaRix.Core
{
    public class ServiceTagWrapper
    {
        /// <summary>
        /// The export is bound by its exact entry point name, so a renamed export fails at the
        /// first call.
        /// </summary>
        [DllImport("ServiceTagPlusPlus.dll", EntryPoint = "_GetServiceTag")]
        [return: MarshalAs(UnmanagedType.BStr)]
        static extern string _GetServiceTag();

        public static string GetServiceTag()
        {
            return _GetServiceTag();
        }
    }
}
