// Stand-in for WMI: the properties of one instance read from wmi.txt (see WmiFile).
using System.Collections.Generic;

namespace System.Management
{
    /// <summary>
    /// Unlike System.Management, this stub offers no lookup by property name, only enumeration in
    /// file order.
    /// </summary>
    public class PropertyDataCollection
    {
        private readonly List<PropertyData> properties;

        internal PropertyDataCollection(List<PropertyData> properties)
        {
            this.properties = properties;
        }

        public PropertyDataEnumerator GetEnumerator()
        {
            return new PropertyDataEnumerator(properties);
        }

        public class PropertyDataEnumerator
        {
            private readonly List<PropertyData> properties;
            private int index = -1;

            internal PropertyDataEnumerator(List<PropertyData> properties)
            {
                this.properties = properties;
            }

            public PropertyData Current => properties[index];

            public bool MoveNext()
            {
                return ++index < properties.Count;
            }
        }
    }
}
