// Stand-in for System.Management.ManagementObjectCollection (WMI): the instances of a class in the
// machine file that meet the query's conditions, with the selected properties. As with WMI, an
// unknown namespace or class fails when the collection is enumerated.
using System.Collections;
using System.Globalization;
using System.Xml;

namespace System.Management
{
    public class ManagementObjectCollection : IEnumerable
    {
        private readonly string _scope;
        private readonly string _className;
        private readonly string[] _properties;
        private readonly string[][] _conditions;

        // properties null = all; each condition is { property, "=" or "<>", value }.
        internal ManagementObjectCollection(string scope, string className, string[] properties, string[][] conditions)
        {
            _scope = scope;
            _className = className;
            _properties = properties;
            _conditions = conditions ?? new string[0][];
        }

        public IEnumerator GetEnumerator()
        {
            foreach (XmlElement instance in MachineFile.Instances(_scope, _className))
            {
                ManagementObject row = MachineFile.ReadObject(instance);
                if (Array.TrueForAll(_conditions, c => Matches(row[c[0]], c[1], c[2])))
                {
                    yield return _properties == null ? row : Select(row);
                }
            }
        }

        private static bool Matches(object value, string op, string literal)
        {
            bool equal = string.Equals(Convert.ToString(value, CultureInfo.InvariantCulture), literal, StringComparison.OrdinalIgnoreCase);
            return op == "=" ? equal : !equal;
        }

        private ManagementObject Select(ManagementObject row)
        {
            var selected = new ManagementObject(null);
            selected.AllProperties = false;
            foreach (string name in _properties)
            {
                selected[name] = row[name];
            }
            return selected;
        }
    }
}
