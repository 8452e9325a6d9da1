// Stand-in for System.Management.SelectQuery (WMI): all properties of a class.
namespace System.Management
{
    public class SelectQuery
    {
        public SelectQuery(string className)
        {
            QueryString = "SELECT * FROM " + className;
        }

        public string QueryString { get; private set; }
    }
}
