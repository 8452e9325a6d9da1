// Stand-in for System.Management.EnumerationOptions (WMI): options the code sets; the machine file
// has no class hierarchy and no remote objects, so they change nothing.
namespace System.Management
{
    public class EnumerationOptions
    {
        public bool EnumerateDeep { get; set; }

        public bool EnsureLocatable { get; set; }
    }
}
