// Stand-in for System.Management.ManagementScope (WMI): the namespace a searcher queries.
namespace System.Management
{
    public class ManagementScope
    {
        public ManagementScope(string path)
        {
            Path = path;
        }

        internal string Path { get; private set; }
    }
}
