// Stand-in for WMI (System.Management), which Mono does not implement. It holds only the members
// the library calls, and answers from the instances listed in the text file that the environment
// variable WMI_STUB_INSTANCES names: a line "[Class]" starts an instance, each "Name=Value" line
// below it is a string property, and "Name:uint16[]=1,2" an array of UInt16. No file, no instances.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObject
    {
        internal ManagementObject(string className)
        {
            ClassName = className;
        }

        internal string ClassName { get; private set; }
        internal Dictionary<string, object> Properties { get; } = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A property the instance does not list reads as null.
        /// </summary>
        public object GetPropertyValue(string propertyName)
        {
            object value;
            return Properties.TryGetValue(propertyName, out value) ? value : null;
        }

        public object this[string propertyName]
        {
            get { return GetPropertyValue(propertyName); }
        }
    }

    public class ManagementObjectCollection : IEnumerable<ManagementObject>, IDisposable
    {
        private readonly List<ManagementObject> instances;

        internal ManagementObjectCollection(List<ManagementObject> instances)
        {
            this.instances = instances;
        }

        public int Count
        {
            get { return instances.Count; }
        }

        public IEnumerator<ManagementObject> GetEnumerator()
        {
            return instances.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Every instance of the class, read anew from the file on each call.
        /// </summary>
        internal static List<ManagementObject> Load(string className)
        {
            List<ManagementObject> all = new List<ManagementObject>();
            string file = Environment.GetEnvironmentVariable("WMI_STUB_INSTANCES");
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
            {
                return all;
            }
            ManagementObject current = null;
            foreach (string raw in File.ReadAllLines(file))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    current = new ManagementObject(line.Substring(1, line.Length - 2));
                    all.Add(current);
                }
                else if (current != null && line.Contains("="))
                {
                    string name = line.Substring(0, line.IndexOf('='));
                    string value = line.Substring(name.Length + 1);
                    if (name.EndsWith(":uint16[]"))
                    {
                        current.Properties[name.Substring(0, name.Length - 9)] = value.Split(',').Select(v => UInt16.Parse(v.Trim())).ToArray();
                    }
                    else
                    {
                        current.Properties[name] = value;
                    }
                }
            }
            return all.Where(o => string.Equals(o.ClassName, className, StringComparison.OrdinalIgnoreCase)).ToList();
        }
    }

    public class ManagementClass : IDisposable
    {
        private readonly string className;

        public ManagementClass(string path)
        {
            className = path;
        }

        public ManagementObjectCollection GetInstances()
        {
            return new ManagementObjectCollection(ManagementObjectCollection.Load(className));
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Answers "SELECT * FROM Class [WHERE Prop LIKE 'pattern' [AND ...]]". In a pattern % stands
    /// for any run of characters and _ for any one; a backslash takes the next character as it is.
    /// Names, keywords and patterns ignore case, as in WQL.
    /// </summary>
    public class ManagementObjectSearcher : IDisposable
    {
        private static readonly Regex Select = new Regex(@"^\s*SELECT\s+\*\s+FROM\s+(\w+)\s*(?:WHERE\s+(.*?))?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex Term = new Regex(@"\G\s*(\w+)\s+LIKE\s+'((?:[^'\\]|\\.)*)'\s*(AND\b|$)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private readonly string query;

        public ManagementObjectSearcher(string queryString)
        {
            query = queryString;
        }

        public ManagementObjectSearcher(string scope, string queryString)
        {
            query = queryString;
        }

        public ManagementObjectCollection Get()
        {
            Match select = Select.Match(query);
            if (!select.Success)
            {
                throw new ArgumentException("Unsupported WQL: " + query);
            }
            List<ManagementObject> found = ManagementObjectCollection.Load(select.Groups[1].Value);
            string where = select.Groups[2].Value;
            int at = 0;
            while (at < where.Length)
            {
                Match term = Term.Match(where, at);
                if (!term.Success)
                {
                    throw new ArgumentException("Unsupported WQL condition: " + where.Substring(at));
                }
                string property = term.Groups[1].Value;
                Regex like = LikeToRegex(term.Groups[2].Value);
                found = found.Where(o => o.GetPropertyValue(property) is string value && like.IsMatch(value)).ToList();
                at = term.Index + term.Length;
            }
            return new ManagementObjectCollection(found);
        }

        public void Dispose()
        {
        }

        private static Regex LikeToRegex(string pattern)
        {
            StringBuilder regex = new StringBuilder("^");
            for (int i = 0; i < pattern.Length; i++)
            {
                char c = pattern[i];
                if (c == '\\' && i + 1 < pattern.Length)
                {
                    regex.Append(Regex.Escape(pattern[++i].ToString()));
                }
                else if (c == '%')
                {
                    regex.Append(".*");
                }
                else if (c == '_')
                {
                    regex.Append('.');
                }
                else
                {
                    regex.Append(Regex.Escape(c.ToString()));
                }
            }
            return new Regex(regex.Append('$').ToString(), RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }
    }
}
