// Stand-in for System.Management.ObjectGetOptions (WMI): the code passes null.
namespace System.Management
{
    public class ObjectGetOptions
    {
    }
}
