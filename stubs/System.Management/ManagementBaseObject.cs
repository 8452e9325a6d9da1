// Stand-in for System.Management.ManagementBaseObject (WMI): one instance, embedded object or
// parameter set, holding the values read from the machine file (see MachineFile.cs).
using System.Collections.Generic;

namespace System.Management
{
    public class ManagementBaseObject : IDisposable
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        // False once a query has selected named properties: others are then "Not found".
        internal bool AllProperties = true;

        public object this[string propertyName]
        {
            get
            {
                object value;
                if (_values.TryGetValue(propertyName, out value))
                {
                    return value;
                }
                if (!AllProperties)
                {
                    throw new ManagementException("Not found " + propertyName);
                }
                return null;
            }
            set
            {
                SetPropertyValue(propertyName, value);
            }
        }

        public PropertyDataCollection Properties
        {
            get { return new PropertyDataCollection(this); }
        }

        public void SetPropertyValue(string propertyName, object propertyValue)
        {
            _values[propertyName] = propertyValue;
        }

        public void Dispose()
        {
        }
    }
}
