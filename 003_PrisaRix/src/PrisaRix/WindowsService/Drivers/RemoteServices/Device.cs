/*
 * Serializable device record with an ID, vendor version, release date and list of PnP IDs; only
 * PnP starts initialized, as an empty list.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace PrisaRix.WindowsService.Drivers.RemoteServices
{
    [Serializable]
    public class Device
    {
        [XmlAttribute]
        public string ID;
        public string VendorVersion;
        public DateTime Released;
        [XmlAttribute]
        public List<string> PnP = new List<string>();
    }
}
