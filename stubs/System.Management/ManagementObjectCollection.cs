// Stand-in for WMI: the instances a query found in wmi.txt (see WmiFile).
using System.Collections.Generic;

namespace System.Management
{
    public class ManagementObjectCollection : IDisposable
    {
        private readonly List<ManagementBaseObject> instances;

        internal ManagementObjectCollection(List<ManagementBaseObject> instances)
        {
            this.instances = instances;
        }

        public ManagementObjectEnumerator GetEnumerator()
        {
            return new ManagementObjectEnumerator(instances);
        }

        /// <summary>
        /// Dispose releases nothing in this stub, unlike System.Management, whose collection frees
        /// the WMI objects it holds.
        /// </summary>
        public void Dispose()
        {
        }

        public class ManagementObjectEnumerator : IDisposable
        {
            private readonly List<ManagementBaseObject> instances;
            private int index = -1;

            internal ManagementObjectEnumerator(List<ManagementBaseObject> instances)
            {
                this.instances = instances;
            }

            public ManagementBaseObject Current => instances[index];

            public bool MoveNext()
            {
                return ++index < instances.Count;
            }

            public void Dispose()
            {
            }
        }
    }
}
