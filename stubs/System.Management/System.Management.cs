// Stand-in for Windows' WMI behind System.Management, which these machines lack (Mono's own throws
// NotImplementedException). It answers "SELECT * FROM <class>" from the instance file named by
// STUB_WMI_FILE: each "[<class>]" line starts an instance of that class, and the "Name=value"
// lines after it are its properties. No file, no instances.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObject
    {
        internal readonly Dictionary<string, object> Properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The property's value, or null when the instance doesn't have it.
        /// </summary>
        public object this[string propertyName]
        {
            get
            {
                object value;
                return Properties.TryGetValue(propertyName, out value) ? value : null;
            }
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        readonly List<ManagementObject> instances;

        internal ManagementObjectCollection(List<ManagementObject> instances)
        {
            this.instances = instances;
        }

        public IEnumerator GetEnumerator()
        {
            return instances.GetEnumerator();
        }
    }

    public class ManagementObjectSearcher
    {
        readonly string className;

        public ManagementObjectSearcher(string queryString)
        {
            Match match = Regex.Match(queryString, @"^\s*SELECT\s+\*\s+FROM\s+(\w+)", RegexOptions.IgnoreCase);
            className = match.Success ? match.Groups[1].Value : null;
        }

        public ManagementObjectCollection Get()
        {
            List<ManagementObject> instances = new List<ManagementObject>();
            string path = Environment.GetEnvironmentVariable("STUB_WMI_FILE");
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return new ManagementObjectCollection(instances);

            ManagementObject current = null;
            foreach (string rawLine in File.ReadAllLines(path))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith(";"))
                    continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    bool wanted = string.Equals(line.Substring(1, line.Length - 2).Trim(), className, StringComparison.OrdinalIgnoreCase);
                    current = wanted ? new ManagementObject() : null;
                    if (wanted)
                        instances.Add(current);
                    continue;
                }
                int equals = line.IndexOf('=');
                if (current != null && equals > 0)
                    current.Properties[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
            return new ManagementObjectCollection(instances);
        }
    }
}
