// Stand-in for System.Management.InvokeMethodOptions (WMI): the code passes null.
namespace System.Management
{
    public class InvokeMethodOptions
    {
    }
}
