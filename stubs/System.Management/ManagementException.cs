// Stand-in for System.Management.ManagementException (WMI): the error a failed query or call raises.
namespace System.Management
{
    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message)
        {
        }
    }
}
