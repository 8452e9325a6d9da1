// Stand-in for System.Management.ManagementObject (WMI): an instance from the machine file; its
// methods answer with the out-parameters that the file lists under <Method> in the instance.
using System.Xml;

namespace System.Management
{
    public class ManagementObject : ManagementBaseObject
    {
        private readonly XmlElement _element;

        internal ManagementObject(XmlElement element)
        {
            _element = element;
        }

        // Out-parameters other than ReturnValue go into args in the order the file lists them.
        public object InvokeMethod(string methodName, object[] args)
        {
            object returnValue = null;
            int i = 0;
            foreach (XmlElement p in Method(methodName).SelectNodes("Property"))
            {
                if (p.GetAttribute("Name") == "ReturnValue")
                {
                    returnValue = MachineFile.ReadValue(p);
                }
                else
                {
                    args[i++] = MachineFile.ReadValue(p);
                }
            }
            return returnValue;
        }

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            return MachineFile.ReadObject(Method(methodName));
        }

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            Method(methodName);
            return new ManagementBaseObject();
        }

        private XmlElement Method(string methodName)
        {
            XmlElement method = _element == null ? null : MachineFile.Child(_element, "Method", methodName);
            if (method == null)
            {
                throw new ManagementException("Invalid method " + methodName);
            }
            return method;
        }
    }
}
