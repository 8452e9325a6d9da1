using System;

namespace PrisaRix.Core
{
    /// <summary>
    /// Holds the descriptor data of a WMI BIOS interface.
    /// </summary>
    public class WmiDescriptor
    {
        /// <summary>
        /// Gets and sets the name of the WMI vendor.
        /// </summary>
        public string Vendor { get; set; }

        /// <summary>
        /// Gets and sets the WMI method signature.
        /// </summary>
        public string Signature { get; set; }

        /// <summary>
        /// Gets and sets the version of WMI BIOS.
        /// </summary>
        public int Version { get; set; }

        /// <summary>
        /// Gets and sets the WMI buffer length.
        /// </summary>
        public int BufferLength { get; set; }

        /// <summary>
        /// Gets and sets a flag indication whether descriptor data is populated.
        /// </summary>
        public bool IsInitialized { get; set; }

        /// <summary>
        /// Class object contructor.
        /// </summary>
        public WmiDescriptor()
        {
            // Empty strings instead of null let callers read Vendor and Signature before the
            // descriptor is populated without a null check.
            Vendor = "";
            Signature = "";
            // -1 marks the version and buffer length as unset. The setters accept any int, so test
            // IsInitialized instead.
            Version = -1;
            BufferLength = -1;
            IsInitialized = false;
        }
    }
}
