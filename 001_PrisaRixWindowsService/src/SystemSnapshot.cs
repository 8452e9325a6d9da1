/*
 * Collects an inventory of the local machine into one XML document whose root is SystemSnapShot.
 * GetSystemSnapShot builds the sections in a fixed order, mostly from WMI queries on root\CIMV2.
 * It adds DriveInfo for disk space, Screen together with GetDisplays for monitors, NetworkUtilsApi
 * for network data, and GetEventErrors for error entries from the System, Application and Security
 * logs. Most sections sit in their own try with an empty catch, so a section that fails is left
 * out and the others still appear. Exceptions from the event-log step or the file write are not
 * caught and reach the caller. The root is attached last, an indented copy goes to a file and the
 * compact XML is returned.
 */
using System;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Diagnostics;
using System.Xml;
using System.Management;
using System.Windows.Forms;
using System.IO;
using System.Runtime.InteropServices;
using PrisaRix.ExtApi;
using System.Xml.Linq;

namespace PrisaRix.WindowsService
{
	class SystemSnapShot
	{
		/// <summary>
		/// Each WMI property follows one pattern: a null value maps to an empty string and the
		/// attribute is set only for non-empty text, so an absent value produces no attribute
		/// rather than an empty one.
		/// </summary>
		public static string GetSystemSnapShot()
		{
			XmlDocument xmlDoc = new XmlDocument();

			// Kept detached and made the document element only after every section has been
			// appended to it.
			XmlElement SnapShotNode = xmlDoc.CreateElement("SystemSnapShot");

			//Computer System element creation
			try
			{
				XmlElement ComputerSystemNode = xmlDoc.CreateElement("ComputerSystem");
				ManagementObjectSearcher moComputerSystemSearcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_ComputerSystem");
				// If the query returns several instances, each pass overwrites the same attributes
				// and the last instance's values remain.
				foreach (ManagementObject moComputerSystem in moComputerSystemSearcher.Get())
				{
					string ComputerSystemName = moComputerSystem["Name"] != null ? moComputerSystem["Name"] as string : string.Empty;
					if (ComputerSystemName != "")
						ComputerSystemNode.SetAttribute("Name", ComputerSystemName);

					string ComputerSystemManufacturer = moComputerSystem["Manufacturer"] != null ? moComputerSystem["Manufacturer"] as string : string.Empty;
					if (ComputerSystemManufacturer != "")
						ComputerSystemNode.SetAttribute("Manufacturer", ComputerSystemManufacturer.Trim());

					string ComputerSystemModel = moComputerSystem["Model"] != null ? moComputerSystem["Model"] as string : string.Empty;
					if (ComputerSystemModel != "")
						ComputerSystemNode.SetAttribute("Model", ComputerSystemModel);

					// The cast unboxes, so the WMI value must be a uint; any other boxed type
					// throws and skips the rest of this try, including the OperatingSystem
					// section. A value of 8 becomes the text "8".
					string NumberOfLogicalProcessors = moComputerSystem["NumberOfLogicalProcessors"] != null ? Convert.ToString((uint)moComputerSystem["NumberOfLogicalProcessors"]) : string.Empty;
					if (NumberOfLogicalProcessors != "")
						ComputerSystemNode.SetAttribute("NumberOfLogicalProcessors", NumberOfLogicalProcessors);

					string ComputerSystemType = moComputerSystem["SystemType"] != null ? moComputerSystem["SystemType"] as string : string.Empty;
					if (ComputerSystemType != "")
						ComputerSystemNode.SetAttribute("SystemType", ComputerSystemType);

					// TotalPhysicalMemory is a ulong byte count written in full, for example
					// 17179869184 for 16 GiB.
					string ComputerSystemRAM = moComputerSystem["TotalPhysicalMemory"] != null ? Convert.ToString((ulong)moComputerSystem["TotalPhysicalMemory"]) : string.Empty;
					if (ComputerSystemRAM != "")
						ComputerSystemNode.SetAttribute("TotalPhysicalMemory", ComputerSystemRAM);

				}

				//Trying to get the true Build date of the system
				try
				{
					// The nested empty catch keeps a failure with this optional file from dropping
					// the ComputerSystem element. Only the file's first line is used.
					if (File.Exists(@"c:\windows\CSUP.txt"))
					{
						StreamReader reader = new StreamReader(@"c:\windows\CSUP.txt");
						ComputerSystemNode.SetAttribute("ActualMachineBuildDate", reader.ReadLine());
						reader.Close();
					}
				}
				catch
				{ }

				// Appended before the OS query runs, so a failure there still leaves
				// ComputerSystem in the snapshot.
				SnapShotNode.AppendChild(ComputerSystemNode);

				//Operating System element creation
				XmlElement OSSystemNode = xmlDoc.CreateElement("OperatingSystem");
				ManagementObjectSearcher moOSSearcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_OperatingSystem");
				foreach (ManagementObject moOS in moOSSearcher.Get())
				{
					string OSName = moOS["Caption"] != null ? moOS["Caption"] as string : string.Empty;
					if (OSName != "")
						OSSystemNode.SetAttribute("Name", OSName);

					string OSCountryCode = moOS["CountryCode"] != null ? moOS["CountryCode"] as string : string.Empty;
					if (OSCountryCode != "")
						OSSystemNode.SetAttribute("CountryCode", OSCountryCode);

					string OSLocale = moOS["Locale"] != null ? moOS["Locale"] as string : string.Empty;
					if (OSLocale != "")
						OSSystemNode.SetAttribute("Locale", OSLocale);

					// OperatingSystemSKU and OSLanguage are numeric codes, stored as decimal text
					// without translation.
					string OSOperatingSystemSKU = moOS["OperatingSystemSKU"] != null ? Convert.ToString((uint)moOS["OperatingSystemSKU"]) : string.Empty;
					if (OSOperatingSystemSKU != "")
						OSSystemNode.SetAttribute("OperatingSystemSKU", OSOperatingSystemSKU);

					string OSArchitecture = moOS["OSArchitecture"] != null ? moOS["OSArchitecture"] as string : string.Empty;
					if (OSArchitecture != "")
						OSSystemNode.SetAttribute("OSArchitecture", OSArchitecture);

					string OSLanguage = moOS["OSLanguage"] != null ? Convert.ToString((uint)moOS["OSLanguage"]) : string.Empty;
					if (OSLanguage != "")
						OSSystemNode.SetAttribute("OSLanguage", OSLanguage);

					string Version = moOS["Version"] != null ? moOS["Version"] as string : string.Empty;
					if (Version != "")
						OSSystemNode.SetAttribute("Version", Version);
				}

				SnapShotNode.AppendChild(OSSystemNode);

			}
			catch
			{ }

			//BIOS element creation
			try
			{
				XmlElement BIOSSystemNode = xmlDoc.CreateElement("BIOS");
				ManagementObjectSearcher moBIOSSearcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_BIOS");
				foreach (ManagementObject moBIOS in moBIOSSearcher.Get())
				{
					string BIOSVersion = moBIOS["SMBIOSBIOSVersion"] != null ? moBIOS["SMBIOSBIOSVersion"] as string : string.Empty;
					if (BIOSVersion != "")
						BIOSSystemNode.SetAttribute("Version", BIOSVersion);

					// InstallDate keeps the whole WMI string, while ReleaseDate below is cut to
					// its first eight characters.
					string InstallationDate = moBIOS["InstallDate"] != null ? moBIOS["InstallDate"] as string : string.Empty;
					if (InstallationDate != "")
						BIOSSystemNode.SetAttribute("InstallDate", InstallationDate);

					string ReleaseDate = moBIOS["ReleaseDate"] != null ? moBIOS["ReleaseDate"] as string : string.Empty;
					// For a DMTF value such as 20190315000000.000000+000, Substring(0, 8) keeps
					// 20190315. A shorter non-empty value throws and drops the whole BIOS element.
					if (ReleaseDate != "")
						BIOSSystemNode.SetAttribute("ReleaseDate", ReleaseDate.Substring(0,8));

					string BIOSManufacturer = moBIOS["Manufacturer"] != null ? moBIOS["Manufacturer"] as string : string.Empty;
					if (BIOSManufacturer != "")
						BIOSSystemNode.SetAttribute("Manufacturer", BIOSManufacturer.Trim());
				}

				SnapShotNode.AppendChild(BIOSSystemNode);

			}
			catch
			{ }

			//NIC element creation
			NetworkUtilsApi.GetNetworkInfo(ref xmlDoc, ref SnapShotNode);

			//Drives element creation
			try
			{
				XmlElement DrivesNode = xmlDoc.CreateElement("Drives");

				//System.IO.DriveInfo provides more detail than is exposed in HD DISK         
				DriveInfo[] diList = System.IO.DriveInfo.GetDrives();

				// Each physical disk is matched to the DriveInfo of its first lettered volume,
				// found through the disk's partitions.
				ManagementObjectSearcher moDriveSearcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_DiskDrive");
				foreach (ManagementObject moDrive in moDriveSearcher.Get())
				{
					try
					{
						XmlElement DriveNode = xmlDoc.CreateElement("Drive");

						string DriveName = moDrive["Caption"] != null ? moDrive["Caption"] as string : string.Empty;
						if (DriveName != "")
							DriveNode.SetAttribute("Name", DriveName);

						string InterfaceType = moDrive["InterfaceType"] != null ? moDrive["InterfaceType"] as string : string.Empty;
						if (InterfaceType != "")
							DriveNode.SetAttribute("InterfaceType", InterfaceType);

						// A disk without a lettered volume, or a volume that is not ready
						// (TotalSize and DriveFormat throw), drops only this Drive element through
						// the inner catch.
						DriveInfo di = null;
						// The DeviceIDs of each disk and partition are placed in WQL ASSOCIATORS
						// OF paths. A logical disk's DeviceID such as C: is then matched to the
						// DriveInfo whose Name starts with it, here C:\. Array.Find returns null
						// when nothing matches, so a later volume can still supply the match. The
						// di == null test keeps the first match found.
						foreach (ManagementObject moPartition in new ManagementObjectSearcher("root\\CIMV2", "ASSOCIATORS OF {Win32_DiskDrive.DeviceID='" + moDrive["DeviceID"] + "'} WHERE AssocClass = Win32_DiskDriveToDiskPartition").Get())
							foreach (ManagementObject moVolume in new ManagementObjectSearcher("root\\CIMV2", "ASSOCIATORS OF {Win32_DiskPartition.DeviceID='" + moPartition["DeviceID"] + "'} WHERE AssocClass = Win32_LogicalDiskToPartition").Get())
								if (di == null)
									di = Array.Find(diList, d => d.Name.StartsWith(moVolume["DeviceID"] as string));
						if (InterfaceType != "")
							DriveNode.SetAttribute("InterfaceType", InterfaceType);
						// Name is the root path, such as C:\. TotalSize and AvailableFreeSpace are
						// byte counts.
						DriveNode.SetAttribute("MappedDrive", di.Name);
						DriveNode.SetAttribute("TotalSize", Convert.ToString(di.TotalSize));
						DriveNode.SetAttribute("AvailableFreeSpace", Convert.ToString(di.AvailableFreeSpace));
						DriveNode.SetAttribute("DriveFormat", di.DriveFormat);
						DriveNode.SetAttribute("DriveType", di.DriveType.ToString());

						// Appended only after every attribute is set, so a throw above leaves no
						// half-filled Drive element.
						DrivesNode.AppendChild(DriveNode);
					}
					catch
					{ }
				}

				SnapShotNode.AppendChild(DrivesNode);

			}
			catch
			{ }

			//SoundDevices element creation
			try
			{
				XmlElement SoundDevicesNode = xmlDoc.CreateElement("SoundDevices");
				ManagementObjectSearcher moSoundDeviceSearcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_SoundDevice");
				// Every device gets an element, even one with neither Name nor Manufacturer, which
				// then has no attributes.
				foreach (ManagementObject moSoundDevice in moSoundDeviceSearcher.Get())
				{
					XmlElement SoundDeviceNode = xmlDoc.CreateElement("SoundDevice");

					string SoundDeviceName = moSoundDevice["Name"] != null ? moSoundDevice["Name"] as string : string.Empty;
					if (SoundDeviceName != "")
						SoundDeviceNode.SetAttribute("Name", SoundDeviceName);

					string SoundDeviceManufacturer = moSoundDevice["Manufacturer"] != null ? moSoundDevice["Manufacturer"] as string : string.Empty;
					if (SoundDeviceManufacturer != "")
						SoundDeviceNode.SetAttribute("Manufacturer", SoundDeviceManufacturer);

					SoundDevicesNode.AppendChild(SoundDeviceNode);
				}

				SnapShotNode.AppendChild(SoundDevicesNode);

			}
			catch
			{ }

			//VideoControllers element creation
			try
			{
				XmlElement VideoControllersNode = xmlDoc.CreateElement("VideoControllers");
				ManagementObjectSearcher moVideoControllerSearcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_VideoController");
				foreach (ManagementObject moVideoController in moVideoControllerSearcher.Get())
				{
					XmlElement VideoControllerNode = xmlDoc.CreateElement("VideoController");

					string VideoControllerName = moVideoController["Name"] != null ? moVideoController["Name"] as string : string.Empty;
					if (VideoControllerName != "")
						VideoControllerNode.SetAttribute("Name", VideoControllerName);

					// The three uint values and the two ushort values below are unboxed. A value
					// of another type throws and removes the whole VideoControllers element, not
					// just this controller.
					string VideoControllerAdapterRAM = moVideoController["AdapterRAM"] != null ? Convert.ToString((uint)moVideoController["AdapterRAM"]) : string.Empty;
					if (VideoControllerAdapterRAM != "")
						VideoControllerNode.SetAttribute("AdapterRAM", VideoControllerAdapterRAM);

					string VideoControllerMaxRefreshRate = moVideoController["MaxRefreshRate"] != null ? Convert.ToString((uint)moVideoController["MaxRefreshRate"]) : string.Empty;
					if (VideoControllerMaxRefreshRate != "")
						VideoControllerNode.SetAttribute("MaxRefreshRate", VideoControllerMaxRefreshRate);

					string VideoControllerMinRefreshRate = moVideoController["MinRefreshRate"] != null ? Convert.ToString((uint)moVideoController["MinRefreshRate"]) : string.Empty;
					if (VideoControllerMinRefreshRate != "")
						VideoControllerNode.SetAttribute("MinRefreshRate", VideoControllerMinRefreshRate);

					// VideoArchitecture and VideoMemoryType are numeric codes stored as decimal
					// text.
					string VideoControllerArch = moVideoController["VideoArchitecture"] != null ? Convert.ToString((ushort)moVideoController["VideoArchitecture"]) : string.Empty;
					if (VideoControllerArch != "")
						VideoControllerNode.SetAttribute("VideoArchitecture", VideoControllerArch);

					string VideoControllerMemoryType = moVideoController["VideoMemoryType"] != null ? Convert.ToString((ushort)moVideoController["VideoMemoryType"]) : string.Empty;
					if (VideoControllerMemoryType != "")
						VideoControllerNode.SetAttribute("VideoMemoryType", VideoControllerMemoryType);

					VideoControllersNode.AppendChild(VideoControllerNode);
				}

				SnapShotNode.AppendChild(VideoControllersNode);

			}
			catch
			{ }

			//Displays element creation
			try
			{
				XmlElement DisplaysNode = xmlDoc.CreateElement("Displays");

				// Fetched once before the loop; each screen then searches the whole list.
				SystemSnapShot.DisplayDeviceCollection ddc = SystemSnapShot.GetDisplays();

				foreach (Screen s in Screen.AllScreens)
				{
					XmlElement DisplayNode = xmlDoc.CreateElement("Display");

					DisplayNode.SetAttribute("DeviceName", s.DeviceName);

					foreach (SystemSnapShot.DISPLAY_DEVICE dd in ddc)
					{
						// Entries from GetDisplays have names like \\.\DISPLAY1\Monitor0, so
						// Contains matches them against a screen name like \\.\DISPLAY1. When
						// several entries match, each one overwrites the four attributes and the
						// last one's values remain.
						if (dd.DeviceName.Contains(s.DeviceName))
						{
							DisplayNode.SetAttribute("FriendlyName", dd.DeviceString);
							DisplayNode.SetAttribute("DeviceID", dd.DeviceID);
							DisplayNode.SetAttribute("DeviceKey", dd.DeviceKey);
							DisplayNode.SetAttribute("StateFlags", dd.StateFlags.ToString());
						}
					}

					// Rectangle.ToString gives text such as {X=0,Y=0,Width=1920,Height=1080}.
					// WorkingArea leaves out space taken by taskbars and docked windows.
					DisplayNode.SetAttribute("Bounds", s.Bounds.ToString());
					DisplayNode.SetAttribute("Type", s.GetType().ToString());
					DisplayNode.SetAttribute("WorkingArea", s.WorkingArea.ToString());
					DisplayNode.SetAttribute("PrimaryScreen", s.Primary.ToString());

					DisplaysNode.AppendChild(DisplayNode);
				}

				SnapShotNode.AppendChild(DisplaysNode);

			}
			catch
			{ }

			//Printers element creation
			try
			{
				XmlElement PrintersNode = xmlDoc.CreateElement("Printers");
				ManagementObjectSearcher moPrinterSearcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_Printer");
				foreach (ManagementObject moPrinter in moPrinterSearcher.Get())
				{
					XmlElement PrinterNode = xmlDoc.CreateElement("Printer");

					string PrinterName = moPrinter["Name"] != null ? moPrinter["Name"] as string : string.Empty;
					if (PrinterName != "")
						PrinterNode.SetAttribute("Name", PrinterName);

					string PrinterDriver = moPrinter["DriverName"] != null ? moPrinter["DriverName"] as string : string.Empty;
					if (PrinterDriver != "")
						PrinterNode.SetAttribute("DriverName", PrinterDriver.Trim());

					// A printer that reports no resolution has a null property here and gets no
					// attribute. A reported value must unbox as a uint.
					string PrinterHRes = moPrinter["HorizontalResolution"] != null ? Convert.ToString((uint)moPrinter["HorizontalResolution"]) : string.Empty;
					if (PrinterHRes != "")
						PrinterNode.SetAttribute("HorizontalResolution", PrinterHRes);

					string PrinterVRes = moPrinter["VerticalResolution"] != null ? Convert.ToString((uint)moPrinter["VerticalResolution"]) : string.Empty;
					if (PrinterVRes != "")
						PrinterNode.SetAttribute("VerticalResolution", PrinterVRes);

					PrintersNode.AppendChild(PrinterNode);
				}

				SnapShotNode.AppendChild(PrintersNode);

			}
			catch
			{ }

			//System Drivers element creation
			try
			{
				XmlElement DriversNode = xmlDoc.CreateElement("Drivers");
				ManagementObjectSearcher moDriverSearcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_PnPSignedDriver");
				foreach (ManagementObject moDriver in moDriverSearcher.Get())
				{
					string DriverVer = "";
					string PNPID = "";
					string DriverName = "";
					string DriverDate = "";

					// These reads use ToString instead of unboxing. A failure in any of them skips
					// only this driver through continue.
					try
					{
						DriverVer = moDriver["DriverVersion"] != null ? moDriver["DriverVersion"].ToString() : string.Empty;
						PNPID = moDriver["HardWareID"] != null ? moDriver["HardWareID"].ToString() : string.Empty;
						DriverName = moDriver["Description"] != null ? moDriver["Description"].ToString() : string.Empty;
						DriverDate = moDriver["DriverDate"] != null ? moDriver["DriverDate"].ToString() : string.Empty;
					}
					catch
					{
						continue;
					}

					// Entries lacking a version or a description are skipped. An empty hardware ID
					// is still written as an empty PnPID.
					if ((DriverVer == "") || (DriverName == ""))
					{ continue; }

					XmlElement DriverNode = xmlDoc.CreateElement("Driver");

					DriverNode.SetAttribute("Name", DriverName);
					DriverNode.SetAttribute("PnPID", PNPID);
					DriverNode.SetAttribute("Version", DriverVer);
					// Keeps the yyyymmdd part of the DMTF date; a missing date stays empty. This sits
					// outside the inner try, so a value of one to seven characters drops the whole
					// Drivers element.
					DriverNode.SetAttribute("ReleaseDate", DriverDate != "" ? DriverDate.Substring(0,8) : DriverDate);

					DriversNode.AppendChild(DriverNode);
				}

				SnapShotNode.AppendChild(DriversNode);

			}
			catch
			{ }

			//GetEventErrors
			GetEventErrors(ref xmlDoc, ref SnapShotNode);

			//Setting the root element as the SnapShotNode
			xmlDoc.AppendChild(SnapShotNode);

			// XDocument re-serializes with indentation for the file copy only, and the method
			// still returns the unindented OuterXml. No try surrounds the write, so its failure
			// throws to the caller.
			string formattedXml = FormatXml(xmlDoc.OuterXml);
			File.WriteAllText(@"C:\snapshot.txt", formattedXml);

			return xmlDoc.OuterXml;
		}

		/// <summary>
		/// Returns the input unchanged when it does not parse, so the file write still receives
		/// text.
		/// </summary>
		private static string FormatXml(string xml)
		{
			try
			{
				XDocument doc = XDocument.Parse(xml);
				return doc.ToString();
			}
			catch (Exception)
			{
				return xml;
			}
		}

		/// <summary>
		/// Follows the same steps for each of the three logs: open it on the local machine, keep
		/// only entries of type Error, and append one element per entry under a group node. Nothing
		/// here is caught, so an unreadable log throws through GetSystemSnapShot to its caller.
		/// EventErrors is attached to SnapShotNode only after all three logs have been read.
		/// </summary>
		public static void GetEventErrors(ref System.Xml.XmlDocument xmlDoc, ref System.Xml.XmlElement SnapShotNode)
		{
			XmlElement EventErrorsNode = xmlDoc.CreateElement("EventErrors");

			//Note: Need to assume that we are running with admin privs in order to see event errors

			//System Events
			XmlElement SystemEventErrorsNode = xmlDoc.CreateElement("SystemEventErrors");

			EventLog SystemEventLog = new EventLog("system", ".");

			EventLogEntryCollection myEventLogEntryCollection = SystemEventLog.Entries;

			foreach (EventLogEntry mySystemEvent in myEventLogEntryCollection)
			{
				if (mySystemEvent.EntryType == EventLogEntryType.Error)
				{
					XmlElement SystemEventNode = xmlDoc.CreateElement("SystemEventError");
					// InstanceId is the full event identifier including its qualifier bits, so it
					// can differ from the shorter event ID shown in Event Viewer.
					SystemEventNode.SetAttribute("EventID", mySystemEvent.InstanceId.ToString());
					SystemEventNode.SetAttribute("Source", mySystemEvent.Source);
					// Uses the current culture's short date and time formats, so the text varies
					// with the machine's locale.
					SystemEventNode.SetAttribute("TimeGenerated", mySystemEvent.TimeGenerated.ToShortDateString() + " " + mySystemEvent.TimeGenerated.ToShortTimeString());
					SystemEventNode.SetAttribute("Message", mySystemEvent.Message);
					SystemEventErrorsNode.AppendChild(SystemEventNode);
				}
			}
			// Disposed before the variable is reused for the next log.
			SystemEventLog.Dispose();
			EventErrorsNode.AppendChild(SystemEventErrorsNode);

			//Application Events
			XmlElement ApplicationEventErrorsNode = xmlDoc.CreateElement("ApplicationEventErrors");

			SystemEventLog = new EventLog("application", ".");

			myEventLogEntryCollection = SystemEventLog.Entries;

			foreach (EventLogEntry myApplicationEvent in myEventLogEntryCollection)
			{
				if (myApplicationEvent.EntryType == EventLogEntryType.Error)
				{
					XmlElement ApplicationEventNode = xmlDoc.CreateElement("ApplicationEventError");
					ApplicationEventNode.SetAttribute("EventID", myApplicationEvent.InstanceId.ToString());
					ApplicationEventNode.SetAttribute("Source", myApplicationEvent.Source);
					ApplicationEventNode.SetAttribute("TimeGenerated", myApplicationEvent.TimeGenerated.ToShortDateString() + " " + myApplicationEvent.TimeGenerated.ToShortTimeString());
					ApplicationEventNode.SetAttribute("Message", myApplicationEvent.Message);
					ApplicationEventErrorsNode.AppendChild(ApplicationEventNode);
				}
			}
			SystemEventLog.Dispose();
			EventErrorsNode.AppendChild(ApplicationEventErrorsNode);

			//Security Events
			XmlElement SecurityEventErrorsNode = xmlDoc.CreateElement("SecurityEventErrors");

			// A failure reading this log throws after the other two groups were built but before
			// anything is added to SnapShotNode.
			SystemEventLog = new EventLog("security", ".");

			myEventLogEntryCollection = SystemEventLog.Entries;

			foreach (EventLogEntry mySecurityEvent in myEventLogEntryCollection)
			{
				if (mySecurityEvent.EntryType == EventLogEntryType.Error)
				{
					XmlElement SecurityEventNode = xmlDoc.CreateElement("SecurityEventError");
					SecurityEventNode.SetAttribute("EventID", mySecurityEvent.InstanceId.ToString());
					SecurityEventNode.SetAttribute("Source", mySecurityEvent.Source);
					SecurityEventNode.SetAttribute("TimeGenerated", mySecurityEvent.TimeGenerated.ToShortDateString() + " " + mySecurityEvent.TimeGenerated.ToShortTimeString());
					SecurityEventNode.SetAttribute("Message", mySecurityEvent.Message);
					SecurityEventErrorsNode.AppendChild(SecurityEventNode);
				}
			}
			SystemEventLog.Dispose();
			EventErrorsNode.AppendChild(SecurityEventErrorsNode);
			SnapShotNode.AppendChild(EventErrorsNode);

			}

		//DLLImport user32.dll necessary for DisplayDevices
		[DllImport("user32.dll")]
		public static extern bool EnumDisplayDevices(string lpDevice, [In]uint iDevNum, [In, Out] ref DISPLAY_DEVICE lpDisplayDevice, uint dwFlags);

		//Struct used for DLLImport
		public struct DISPLAY_DEVICE
		{ 	//list for struct DISPLAY_DEVICE
			/// <summary>
			/// cb must hold the structure's marshaled size before each EnumDisplayDevices call;
			/// GetDisplays sets it with Marshal.SizeOf.
			/// </summary>
			[MarshalAs(UnmanagedType.U4)]
			public int cb;				//Specifies the size, in bytes, of the structure. 
			/// <summary>
			/// ByValTStr fields are fixed inline buffers of 32 and 128 characters, matching the
			/// native DISPLAY_DEVICE layout, so Marshal.SizeOf includes them in cb.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
			public string DeviceName;		//Adapter name or display device name. 
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
			public string DeviceString;		//Device name. 
			[MarshalAs(UnmanagedType.U4)]
			public DisplayDeviceStateFlags StateFlags;		//Device state
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
			public string DeviceID;			//Unique identifier for the device.
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
			public string DeviceKey;		//Key of the device's volatile registry entry.
		}

		//Flags used in DISPLAY_DEVICE struct
		[Flags()]
		public enum DisplayDeviceStateFlags : int
		{ 	//list for StateFlags. Used in User32.dll.
			/// <summary>
			/// Because this is a [Flags] enum, a StateFlags value of 0x5 prints as
			/// "AttachedToDesktop, PrimaryDevice", and that text is what the Display element
			/// stores.
			/// </summary>
			AttachedToDesktop = 0x1,
			MultiDriver = 0x2,
			PrimaryDevice = 0x4,
			MirroringDriver = 0x8,
			VGACompatible = 0x10,
			Removable = 0x20,
			ModesPruned = 0x8000000,
			Remote = 0x4000000,
			Disconnect = 0x2000000
		}

		//Container for DISPLAY_DEVICE structs
		public class DisplayDeviceCollection : List<DISPLAY_DEVICE>
		{ }

		//Gets the display devices.  Use to get the friendly names for each monitor
		public static DisplayDeviceCollection GetDisplays()
		{
			// Walks two levels. The outer loop enumerates display adapters by index until
			// EnumDisplayDevices returns false, and for each adapter the inner loop enumerates the
			// devices attached to it. Only inner-level entries are added, which is why their names
			// carry the adapter prefix that the Displays section matches with Contains.
			DisplayDeviceCollection DisplayDevices = new DisplayDeviceCollection();

			DISPLAY_DEVICE d = new DISPLAY_DEVICE();
			d.cb = Marshal.SizeOf(d);

			try
			{

				//jump into outer loop
				for (uint id = 0; EnumDisplayDevices(null, id, ref d, 1); id++)
				{ 	//set the size of the struct DISPLAY_DEVICE
					// The inner calls write their results into the same d and overwrite
					// d.DeviceName, so the adapter name is saved first. The next outer call, with
					// id + 1, then refills d with the next adapter.
					d.cb = Marshal.SizeOf(d);

					//assigning a local variable which will be used in inner loop. It is important to use this local variable instead of the original one.
					string localD1_str = d.DeviceName;

					//jump into inner loop
					for (uint id1 = 0; EnumDisplayDevices(localD1_str, id1, ref d, 0); id1++)
					{
						DISPLAY_DEVICE copyOfD;
						copyOfD = new DISPLAY_DEVICE();
						// Each entry is stored as its own struct value, so later calls that
						// overwrite d leave the entries already in the list unchanged.
						copyOfD.cb = d.cb;
						copyOfD.DeviceName = d.DeviceName;
						copyOfD.DeviceString = d.DeviceString;
						copyOfD.StateFlags = d.StateFlags;
						copyOfD.DeviceID = d.DeviceID;
						copyOfD.DeviceKey = d.DeviceKey;

						DisplayDevices.Add(copyOfD);

						// cb is restored before every call that reuses d.
						d.cb = Marshal.SizeOf(d);
					}

					d.cb = Marshal.SizeOf(d);
				}
			}
			catch (Exception e)
			{
				// Writes the failure to the console and still returns the devices found up to that
				// point.
				Console.WriteLine(string.Format("{0}", e.ToString()));
			}

			return DisplayDevices;
		}
	}
}
