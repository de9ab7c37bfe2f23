// Stand-in for WMI: one instance read from wmi.txt (see WmiFile).
namespace System.Management
{
    public class ManagementBaseObject : IDisposable
    {
        internal ManagementBaseObject(PropertyDataCollection properties)
        {
            Properties = properties;
        }

        public virtual PropertyDataCollection Properties { get; }

        /// <summary>
        /// The property's value: a string, or a string array for a property on several lines;
        /// null when the instance has no such property.
        /// </summary>
        public virtual object this[string propertyName]
        {
            get
            {
                foreach (PropertyData data in Properties)
                {
                    if (data.Name.Equals(propertyName, StringComparison.OrdinalIgnoreCase))
                    {
                        return data.Value;
                    }
                }
                return null;
            }
        }

        public void Dispose()
        {
        }
    }
}
