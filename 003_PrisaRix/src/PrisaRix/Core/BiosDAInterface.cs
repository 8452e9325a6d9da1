using System;
using System.Management;
using System.Runtime.InteropServices;
using log4net;

namespace PrisaRix.Core
{
    /// <summary>
    /// BIOS DA interface wrapper class
    /// </summary>
    public static class BiosDAInterface
    {
        #region Declaractions

        /// <summary>
        /// Minimum size of the interface buffer
        /// </summary>
        const int MINIMUM_INTERFACE_BUFFER_SIZE = 0x24;

        /// <summary>
        /// WMI descriptor vendor length
        /// </summary>
        const int WMI_DESCRIPTOR_VENDOR_LENGTH = 4;

        /// <summary>
        /// WMI descriptor signature length
        /// </summary>
        const int WMI_DESCRIPTOR_SIGNATURE_LENGTH = 4;

        /// <summary>
        /// WMI valid vendor signature 
        /// </summary>
        const string WMI_DESCRIPTOR_VALID_VENDOR_SIGNATURE = "TORRITIX";

        /// <summary>
        /// WMI valid object signature
        /// </summary>
        const string WMI_DESCRIPTOR_VALID_OBJECT_SIGNATURE = " WMI";

        /// <summary>
        /// WMI namespace
        /// </summary>
        private const string WMI_NAMESPACE = @"root/wmi";

        /// <summary>
        /// WMI SmBios query
        /// </summary>
        const string WMI_QUERY_GET_ALL_RAW_SMBIOS_TABLES = @"SELECT * FROM MSSmBios_RawSMBiosTables";

        /// <summary>
        /// WMI ACPI instance
        /// </summary>
        const string WMI_ACPI_INSTANCE = @"ACPI\PNP0C14\0_0";

        /// <summary>
        /// WMI 'BDAT' class
        /// </summary>
        const string WMI_CLASS_NAME_BDAT = "BDat";

        /// <summary>
        /// WMI 'BFN' class
        /// </summary>
        const string WMI_CLASS_NAME_BFN = "BFn";

        /// <summary>
        /// WMI 'WMI_Query' class
        /// </summary>
        const string WMI_CLASS_NAME_WMI_QUERY = "WMI_Query";

        /// <summary>
        /// BFN 'DoBFN' method
        /// </summary>
        const string WMI_BFN_METHOD_DOBFN = "DoBFn";

        /// <summary>
        /// WMI 'Bytes' property name
        /// </summary>
        const string WMI_PROPERTY_NAME_BYTES = "Bytes";

        /// <summary>
        /// WMI 'Data' property name
        /// </summary>
        const string WMI_PROPERTY_NAME_DATA = "Data";

        /// <summary>
        /// WMI 'InstanceName' property name
        /// </summary>
        const string WMI_PROPERTY_NAME_INSTANCENAME = "InstanceName";

        /// <summary>
        /// BiosDA interface 'QDATA' property name
        /// </summary>
        const string WMI_PROPERTY_NAME_QDATA = "QDATA";

        /// <summary>
        /// BiosDA interface 'Size' property name
        /// </summary>
        const string WMI_PROPERTY_NAME_SIZE = "Size";

        /// <summary>
        /// BiosDA interface 'SMBiosData' property name
        /// </summary>
        const string WMI_PROPERTY_NAME_SMBIOSDATA = "SMBiosData";

        /// <summary>
        /// Every failure path in this class logs at Debug level and returns a status instead of
        /// throwing.
        /// </summary>
        private static readonly ILog Log = Logging.GetWinServiceLogger();

        #endregion
        #region Data Structs

        /// <summary>
        /// Pack = 1 with four UInt32 fields gives an exact 16-byte layout matching the start of the
        /// firmware descriptor. Reordering or adding fields shifts every offset.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct WmiDescriptorStruct
        {
            public UInt32 VendorSignature;
            public UInt32 ObjectSignature;
            public UInt32 WmiInterfaceVersion;
            public UInt32 WmiBufferLength;
        }

        #endregion
        #region Private Members

        /// <summary>
        /// Checks whether the class and selector values passed to the interface 
        /// are valid. If not, the method returns false. Otherwise, it returns 
        /// true.
        /// </summary>
        /// <param name="classValue">Specifies the Class to be verified</param>
        /// <param name="selectorValue">Specifies the Selector to be verified</param>
        /// <returns>True if the Class and Selector are valid, False otherwise</returns>
        private static bool IsValidClassAndSelector( int classValue, int selectorValue )
        {
            // Allowlist of commands. Anything not listed returns false, so only class 10 with
            // selector 3 can reach the firmware.
            bool retStatus = false;

            switch( classValue )
            {
                // Security Class
                case 10: 
                    retStatus = ( selectorValue == 3 );
                    break;
            }

            return retStatus;
        }

        /// <summary>
        /// Get the ManagmentObjectSearcher for a given WMI class
        /// </summary>
        /// <param name="className">WMI class name</param>
        /// <returns>Instance of a ManagementObjectSearcher</returns>
        static ManagementObjectSearcher GetObjectSearcher(string className)
        {

            // Initialize a search for the WMI class instance
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(new ManagementScope(WMI_NAMESPACE),
                                                                            new SelectQuery(className));
            // Set the enumeration options 
            EnumerationOptions optionsEnumerator = new EnumerationOptions();

            // We want the instances in all locations
            optionsEnumerator.EnsureLocatable = true;

            // Set the searcher options
            searcher.Options = optionsEnumerator;

            // EnsureLocatable makes the returned objects carry a WMI path. InvokeMethod on a
            // search result needs that path.
            return searcher;
        }

        #endregion
        #region Public Members

        /// <summary>
        /// Initalize the BIOS DA interface WMI
        /// </summary>
        /// <returns>Instance of the WMI descriptor</returns>
        public static WmiDescriptor Initialize()
        {
            // Returned even on failure. Callers must check IsInitialized, because this method
            // never throws.
            WmiDescriptor wmiDescriptor = new WmiDescriptor();

            try
            {
                // Get the WMI object or instance
                ManagementObjectSearcher managementObjectSearcher = GetObjectSearcher(WMI_CLASS_NAME_WMI_QUERY);

                // Loop through the results
                foreach (ManagementObject searchResults in managementObjectSearcher.Get())
                {
                    // Ensure this is the ACPI instance
                    string instanceName = searchResults[WMI_PROPERTY_NAME_INSTANCENAME].ToString().ToUpperInvariant();

                    // Compared case-insensitively, since both sides are upper-cased with the
                    // invariant culture.
                    if (instanceName.Equals(WMI_ACPI_INSTANCE.ToUpperInvariant()))
                    {
                        // Extract the WMI descriptor object and initialize object members
                        if (((ManagementBaseObject)searchResults[WMI_PROPERTY_NAME_QDATA])[WMI_PROPERTY_NAME_BYTES] != null)
                        {
                            var desc = new WmiDescriptorStruct();

                            // QDATA is read again here. The null check above only confirms the
                            // Bytes property is present.
                            byte[] retBytes = (byte[])((ManagementBaseObject)(searchResults[WMI_PROPERTY_NAME_QDATA]))[WMI_PROPERTY_NAME_BYTES];
                            if (retBytes == null)
                            {
                                Log.Debug("WMI returned a null SMBIOS data buffer");
                                continue;
                            }

                            // The buffer must hold at least the 16-byte descriptor, or
                            // BytesToStruct would throw.
                            if (retBytes.Length < Marshal.SizeOf(desc))
                            {
                                Log.DebugFormat("WMI returned an invalid SMBIOS data buffer (length={0} bytes)", retBytes.Length);
                                continue;
                            }

                            desc = ByteMapper.BytesToStruct<WmiDescriptorStruct>(retBytes);
                            // Turns the four little-endian bytes back into their in-memory order,
                            // then decodes them with the system ANSI code page.
                            wmiDescriptor.Vendor = System.Text.Encoding.Default.GetString(BitConverter.GetBytes(desc.VendorSignature));
                            if (wmiDescriptor.Vendor.CompareTo(WMI_DESCRIPTOR_VALID_VENDOR_SIGNATURE) != 0)
                            {
                                Log.DebugFormat("WMI returned an invalid SMBIOS vendor signature \"{0}\")", wmiDescriptor.Vendor);
                                // A mismatch skips to the next instance instead of failing the
                                // whole search.
                                continue;
                            }

                            wmiDescriptor.Signature = System.Text.Encoding.Default.GetString(BitConverter.GetBytes(desc.ObjectSignature));
                            if (wmiDescriptor.Signature.CompareTo(WMI_DESCRIPTOR_VALID_OBJECT_SIGNATURE) != 0)
                            {
                                Log.DebugFormat("WMI returned an invalid SMBIOS object signature \"{0}\")", wmiDescriptor.Signature);
                                continue;
                            }

                            wmiDescriptor.Version = (int)desc.WmiInterfaceVersion;
                            // A UInt32 above int.MaxValue becomes negative when cast, so the <= 0
                            // check below also rejects it.
                            wmiDescriptor.BufferLength = (int)desc.WmiBufferLength;
                            if (wmiDescriptor.BufferLength <= 0)
                            {
                                Log.DebugFormat("WMI returned an invalid SMBIOS buffer length ({0} bytes)", wmiDescriptor.BufferLength);
                                continue;
                            }

                            // Only an instance that passes every check sets this. The break keeps
                            // the first valid instance.
                            wmiDescriptor.IsInitialized = true;
                            break;
                        }
                    }
                }

                if (!wmiDescriptor.IsInitialized)
                {
                    Log.DebugFormat("Unable to get SMBIOS WMI descriptor");
                }

            }
            // No WMI initialization happens if the user has insufficient rights
            catch (Exception ex)
            {
                // Any WMI error, including access denied, leaves IsInitialized false.
                Log.DebugFormat("Possible problem with user permissions: {0}", ex.Message);
            }

            return wmiDescriptor;
        }

        /// <summary>
        /// Execute a BIOS DA interface command
        /// </summary>
        /// <param name="wmiDescriptor">BIOS DA interface WMI descriptor</param>
        /// <param name="interfaceBuffer">BIOS DA interface buffer</param>
        /// <returns>Execution status</returns>
        public static bool ExecuteDACommand(WmiDescriptor wmiDescriptor, ref byte[] interfaceBuffer)
        {
            // Validate arguments
            if (wmiDescriptor == null)
            {
                Log.Debug("WMI descriptor is null");
                return false;
            }
            if (!wmiDescriptor.IsInitialized)
            {
                Log.Debug("WMI not initialized");
                return false;
            }
            // 0x24 is 36 bytes, the smallest buffer the interface accepts.
            if (wmiDescriptor.BufferLength < MINIMUM_INTERFACE_BUFFER_SIZE)
            {
                Log.Debug("The WMI buffer size is less than the minimum required buffer size");
                return false;
            }
            if (interfaceBuffer == null)
            {
                Log.Debug("The interface buffer is null");
                return false;
            }
            if (interfaceBuffer.Length < MINIMUM_INTERFACE_BUFFER_SIZE)
            {
                Log.Debug("The interface buffer size is less than the minimum required buffer size");
                return false;
            }
            // The caller must size the buffer to exactly the length the firmware advertised in the
            // descriptor.
            if (interfaceBuffer.Length != wmiDescriptor.BufferLength)
            {
                Log.Debug("The WMI buffer size and interface buffer size do not match");
                return false;
            }

            // Validate Class and Selector
            ushort wmiBufferClass = BitConverter.ToUInt16(interfaceBuffer, 0);
            // Class is read from bytes 0–1 and selector from bytes 2–3, both little-endian, as
            // BitConverter reads them on x86/x64.
            ushort wmiBufferSelector = BitConverter.ToUInt16(interfaceBuffer, 2);

            if (!IsValidClassAndSelector(wmiBufferClass, wmiBufferSelector))
            {
                Log.DebugFormat("Invalid Class ({0}) or Selector ({1}) requested",
                    wmiBufferClass, wmiBufferSelector);
                return false;
            }

            bool value = false;

            try
            {
                // Get the WMI object or instance
                ManagementClass bDatObject = new ManagementClass(WMI_NAMESPACE, WMI_CLASS_NAME_BDAT, null);

           
                // Set an instance of WMI BDat class
                ManagementBaseObject bDatObjectInstance = bDatObject.CreateInstance();
                // The whole caller buffer is copied into the BDat instance sent to DoBFn.
                bDatObjectInstance.SetPropertyValue(WMI_PROPERTY_NAME_BYTES, interfaceBuffer);

                // Get the WMI object or instance
                ManagementObjectSearcher bFnObjectCollection = GetObjectSearcher(WMI_CLASS_NAME_BFN);

                // Loop through the results
                foreach (ManagementObject searchResults in bFnObjectCollection.Get())
                {
                    // Ensure this is the ACPI instance
                    string instanceName = searchResults[WMI_PROPERTY_NAME_INSTANCENAME].ToString().ToUpperInvariant();

                    // Only the ACPI instance is invoked. Other instances of BFn are ignored.
                    if (instanceName.Equals(WMI_ACPI_INSTANCE.ToUpperInvariant()))
                    {
                        // Get method parameters
                        ManagementBaseObject methodParameters = searchResults.GetMethodParameters(WMI_BFN_METHOD_DOBFN);

                        // Set value for the required method input parameter
                        methodParameters[WMI_PROPERTY_NAME_DATA] = bDatObjectInstance;

                        // Invoke the WMI method
                        ManagementBaseObject returnParameters = searchResults.InvokeMethod(WMI_BFN_METHOD_DOBFN, methodParameters, null);

                        // read output parameter
                        bDatObjectInstance = (ManagementBaseObject)returnParameters.Properties[WMI_PROPERTY_NAME_DATA].Value;

                        // Extract the output buffer 
                        interfaceBuffer = (byte[])bDatObjectInstance[WMI_PROPERTY_NAME_BYTES];

                        // Set success flag
                        value = true;

                        // Set only after the output buffer has been assigned. An exception during
                        // the call leaves the result false.
                        break;
                    }
                }

            }
            // No WMI initialization happens if the user has insufficient rights
            catch (Exception ex)
            {
                // Errors are logged and reported only through the false return value.
                Log.DebugFormat("Exception thrown while executing DA call: {0}", ex.Message);
            }

            return value;
        }
        #endregion
    }
}
