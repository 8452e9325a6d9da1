using System.Collections.Generic;

namespace PrisaRix.Catalog
{
    /// <summary>
    /// The Windows versions the catalogs know, keyed by the architecture and the major and minor
    /// version that WMI reports, with the OS code the catalogs' OS attributes use. An OS code is
    /// the version code (W7, W8, W81, WB) followed by the bitness (32 or 64); WMI reports every
    /// version-10 OS (Windows 10, Windows 11, WinPE) as 10.0, so they share WB.
    /// </summary>
    public static class OperatingSystemsMap
    {
        public class OperatingSystemEntry
        {
            public OperatingSystemEntry(string architecture, string majorVersion, string minorVersion, string osCode)
            {
                Architecture = architecture;
                MajorVersion = majorVersion;
                MinorVersion = minorVersion;
                OSCode = osCode;
            }

            /// <summary>
            /// As Win32_ComputerSystem.SystemType names it before the first '-': x86 or x64.
            /// </summary>
            public string Architecture { get; }
            public string MajorVersion { get; }
            public string MinorVersion { get; }
            public string OSCode { get; }
        }

        public static IEnumerable<OperatingSystemEntry> OperatingSystems { get; } = new List<OperatingSystemEntry>
        {
            new OperatingSystemEntry("x86", "6", "1", "W732"),
            new OperatingSystemEntry("x64", "6", "1", "W764"),
            new OperatingSystemEntry("x86", "6", "2", "W832"),
            new OperatingSystemEntry("x64", "6", "2", "W864"),
            new OperatingSystemEntry("x86", "6", "3", "W8132"),
            new OperatingSystemEntry("x64", "6", "3", "W8164"),
            new OperatingSystemEntry("x86", "10", "0", "WB32"),
            new OperatingSystemEntry("x64", "10", "0", "WB64")
        };
    }
}
