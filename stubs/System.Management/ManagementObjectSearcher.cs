// Stand-in for System.Management.ManagementObjectSearcher (WMI): runs a WQL
// "SELECT <properties|*> FROM <class> [WHERE p = 'v' [AND q <> 'w' ...]]" over the machine file.
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private const string Condition = @"(?<n>\w+)\s*(?<op>=|<>|!=)\s*(?:'(?<v>[^']*)'|""(?<v>[^""]*)""|(?<v>[^\s'""]+))";
        private static readonly Regex Select = new Regex(@"^\s*SELECT\s+(?<p>\*|\w+(?:\s*,\s*\w+)*)\s+FROM\s+(?<c>\w+)(?:\s+WHERE\s+(?<w>.*?))?\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex Where = new Regex(@"^\s*" + Condition + @"(?:\s+AND\s+" + Condition + @")*\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);

        private readonly string _scope;
        private readonly string _query;

        public ManagementObjectSearcher(string queryString) : this((string)null, queryString)
        {
        }

        public ManagementObjectSearcher(string scope, string queryString)
        {
            _scope = scope;
            _query = queryString;
        }

        public ManagementObjectSearcher(ManagementScope scope, SelectQuery query) : this(scope.Path, query.QueryString)
        {
        }

        /// <summary>
        /// Get ignores these options, unlike the framework searcher.
        /// </summary>
        public EnumerationOptions Options { get; set; }

        public ManagementObjectCollection Get()
        {
            // Only SELECT list-or-* FROM one class, with conditions joined by AND and using =, <>
            // or !=, parses here; OR, LIKE and < or > comparisons, which WMI accepts, throw
            // ManagementException.
            Match select = Select.Match(_query);
            Match where = select.Success && select.Groups["w"].Success ? Where.Match(select.Groups["w"].Value) : null;
            if (!select.Success || (where != null && !where.Success))
            {
                throw new ManagementException("Invalid query " + _query);
            }
            string[] properties = select.Groups["p"].Value == "*" ? null
                : select.Groups["p"].Value.Split(',').Select(p => p.Trim()).ToArray();
            string[][] conditions = where == null ? null
                : Enumerable.Range(0, where.Groups["n"].Captures.Count).Select(i => new[]
                {
                    where.Groups["n"].Captures[i].Value,
                    where.Groups["op"].Captures[i].Value == "=" ? "=" : "<>",
                    where.Groups["v"].Captures[i].Value
                }).ToArray();
            return new ManagementObjectCollection(_scope, select.Groups["c"].Value, properties, conditions);
        }

        public void Dispose()
        {
        }
    }
}
