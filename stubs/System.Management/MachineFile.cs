// Stand-in for WMI (the framework's System.Management): the machine-description file that answers
// every query and method call. Its path is in the environment variable WMI_MACHINE_FILE; it is read
// again on each query, so a test can change it between calls. Format:
//   <Machine>
//     <Namespace Name="root\cimv2">
//       <Class Name="Win32_BIOS">
//         <Instance>
//           <Property Name="SMBIOSBIOSVersion" Type="string">1.14.0</Property>
//           <Method Name="GetOwnerSid">  (out-parameters, ReturnValue first)
//             <Property Name="ReturnValue" Type="uint32">0</Property> ...
// Types: string, datetime (DMTF text), uint16, uint32, uint64, uint8[] (hex), object (nested
// Property elements). A namespace, class or method the file lacks fails as on a machine that lacks
// it; a property the file lacks reads as null.
using System.Globalization;
using System.Xml;

namespace System.Management
{
    internal static class MachineFile
    {
        public const string Variable = "WMI_MACHINE_FILE";

        public static XmlNodeList Instances(string scope, string className)
        {
            string path = Environment.GetEnvironmentVariable(Variable);
            if (string.IsNullOrEmpty(path))
            {
                throw new ManagementException(Variable + " is not set: no machine file to answer WMI from");
            }
            var doc = new XmlDocument();
            doc.Load(path);
            string ns = string.IsNullOrEmpty(scope) ? @"root\cimv2" : scope.Replace('/', '\\').Trim('\\');
            XmlElement nsElement = Child(doc.DocumentElement, "Namespace", ns);
            if (nsElement == null)
            {
                throw new ManagementException("Invalid namespace " + ns);
            }
            XmlElement classElement = Child(nsElement, "Class", className);
            if (classElement == null)
            {
                throw new ManagementException("Invalid class " + className);
            }
            return classElement.SelectNodes("Instance");
        }

        public static XmlElement Child(XmlElement parent, string tag, string name)
        {
            foreach (XmlElement e in parent.SelectNodes(tag))
            {
                if (string.Equals(e.GetAttribute("Name"), name, StringComparison.OrdinalIgnoreCase))
                {
                    return e;
                }
            }
            return null;
        }

        public static ManagementObject ReadObject(XmlElement element)
        {
            var obj = new ManagementObject(element);
            foreach (XmlElement p in element.SelectNodes("Property"))
            {
                obj.SetPropertyValue(p.GetAttribute("Name"), ReadValue(p));
            }
            return obj;
        }

        public static object ReadValue(XmlElement p)
        {
            string text = p.InnerText.Trim();
            switch (p.GetAttribute("Type"))
            {
                case "string":
                case "datetime":
                    return text;
                case "uint16":
                    return ushort.Parse(text, CultureInfo.InvariantCulture);
                case "uint32":
                    return uint.Parse(text, CultureInfo.InvariantCulture);
                case "uint64":
                    return ulong.Parse(text, CultureInfo.InvariantCulture);
                case "uint8[]":
                    string hex = string.Concat(text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
                    var bytes = new byte[hex.Length / 2];
                    for (int i = 0; i < bytes.Length; i++)
                    {
                        bytes[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
                    }
                    return bytes;
                case "object":
                    return ReadObject(p);
                default:
                    throw new ManagementException("Type mismatch: " + p.GetAttribute("Name") + " has type '" + p.GetAttribute("Type") + "'");
            }
        }
    }
}
