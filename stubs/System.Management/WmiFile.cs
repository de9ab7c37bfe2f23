// Stand-in for WMI (System.Management): the machine's firmware and adapters are a device, so the
// answers come from a plain text file, wmi.txt beside this assembly, read at every query.
// Each line is Class.Property=value; a property on several lines is a string array.
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
    internal static class WmiFile
    {
        /// <summary>
        /// The one instance of the class, or null when the file has no line for it.
        /// </summary>
        public static ManagementBaseObject ReadInstance(string className)
        {
            string path = Path.Combine(Path.GetDirectoryName(typeof(WmiFile).Assembly.Location), "wmi.txt");
            if (!File.Exists(path))
            {
                return null;
            }

            var names = new List<string>();
            var values = new Dictionary<string, List<string>>();
            foreach (string line in File.ReadAllLines(path))
            {
                int dot = line.IndexOf('.');
                int equals = line.IndexOf('=');
                if (dot <= 0 || equals < dot || !line.Substring(0, dot).Trim().Equals(className, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                string name = line.Substring(dot + 1, equals - dot - 1).Trim();
                if (!values.ContainsKey(name))
                {
                    names.Add(name);
                    values[name] = new List<string>();
                }
                values[name].Add(line.Substring(equals + 1));
            }
            if (names.Count == 0)
            {
                return null;
            }

            var properties = new List<PropertyData>();
            foreach (string name in names)
            {
                List<string> v = values[name];
                properties.Add(new PropertyData(name, v.Count == 1 ? (object)v[0] : v.ToArray()));
            }
            return new ManagementBaseObject(new PropertyDataCollection(properties));
        }

        public static ManagementObjectCollection Query(string className)
        {
            var instances = new List<ManagementBaseObject>();
            ManagementBaseObject instance = ReadInstance(className);
            if (instance != null)
            {
                instances.Add(instance);
            }
            return new ManagementObjectCollection(instances);
        }
    }
}
