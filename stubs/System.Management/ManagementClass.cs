// Stand-in for System.Management.ManagementClass (WMI): a class of the machine file, by path
// ("\root\wmi:Class") or by namespace and class name.
namespace System.Management
{
    /// <summary>
    /// GetInstances ignores its options; CreateInstance checks that the machine file has the class,
    /// then returns a new object.
    /// </summary>
    public class ManagementClass : ManagementObject
    {
        private readonly string _scope;
        private readonly string _className;

        public ManagementClass(string path) : this(path.Contains(":") ? path.Substring(0, path.IndexOf(':')) : null,
            path.Substring(path.IndexOf(':') + 1), null)
        {
        }

        public ManagementClass(string scope, string path, ObjectGetOptions options) : base(null)
        {
            _scope = scope;
            _className = path;
        }

        public ManagementObjectCollection GetInstances(EnumerationOptions options)
        {
            return new ManagementObjectCollection(_scope, _className, null, null);
        }

        public ManagementObject CreateInstance()
        {
            MachineFile.Instances(_scope, _className);
            return new ManagementObject(null);
        }
    }
}
