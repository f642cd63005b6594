/*
 * Stand-in for Windows Management Instrumentation (System.Management) where Windows is absent.
 * It holds only the members that CareServices calls. Instances come from a plain text repository
 * file named by the WMI_REPOSITORY environment variable: "[Win32_Processor]" starts an instance of
 * that class, each following "Property=Value" line sets one property, and a property written more
 * than once becomes a string array. "SELECT * FROM X" returns the instances of class X in file
 * order; without a repository the query fails.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementBaseObject : IDisposable
    {
        internal readonly string ClassName;
        readonly Dictionary<string, List<string>> properties = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        internal ManagementBaseObject(string className) { ClassName = className; }

        internal void Set(string name, string value)
        {
            List<string> values;
            if (!properties.TryGetValue(name, out values)) properties.Add(name, values = new List<string>());
            values.Add(value);
        }

        /// <summary>
        /// A missing property reads as null, one written once as its text, and one written more
        /// than once as a string array.
        /// </summary>
        public object this[string propertyName]
        {
            get
            {
                List<string> values;
                if (!properties.TryGetValue(propertyName, out values)) return null;
                return values.Count == 1 ? (object)values[0] : values.ToArray();
            }
        }

        public void Dispose() { }
    }

    public class ManagementObjectCollection : IEnumerable<ManagementBaseObject>, IDisposable
    {
        readonly List<ManagementBaseObject> items;
        internal ManagementObjectCollection(List<ManagementBaseObject> items) { this.items = items; }
        public IEnumerator<ManagementBaseObject> GetEnumerator() { return items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
        public void Dispose() { }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        readonly string query;
        public ManagementObjectSearcher(string queryString) { query = queryString; }

        public ManagementObjectCollection Get()
        {
            Match m = Regex.Match(query ?? "", @"^\s*SELECT\s+\*\s+FROM\s+(\w+)\s*$", RegexOptions.IgnoreCase);
            if (!m.Success) throw new ArgumentException("Unsupported query: " + query);
            string path = Environment.GetEnvironmentVariable("WMI_REPOSITORY");
            if (String.IsNullOrEmpty(path)) throw new InvalidOperationException("No WMI repository: WMI_REPOSITORY is not set.");
            List<ManagementBaseObject> found = new List<ManagementBaseObject>();
            ManagementBaseObject current = null;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    current = new ManagementBaseObject(line.Substring(1, line.Length - 2).Trim());
                    if (String.Equals(current.ClassName, m.Groups[1].Value, StringComparison.OrdinalIgnoreCase)) found.Add(current);
                    continue;
                }
                int eq = line.IndexOf('=');
                if (current == null || eq <= 0) throw new FormatException("Bad WMI repository line: " + raw);
                current.Set(line.Substring(0, eq).Trim(), line.Substring(eq + 1).Trim());
            }
            return new ManagementObjectCollection(found);
        }

        public void Dispose() { }
    }

    public static class ManagementDateTimeConverter
    {
        /// <summary>
        /// Converts a DMTF datetime, yyyyMMddHHmmss.ffffff followed by a signed UTC offset in
        /// minutes (20240315093000.000000+060), to a local DateTime.
        /// </summary>
        public static DateTime ToDateTime(string dmtfDate)
        {
            Match m = Regex.Match(dmtfDate ?? "", @"^(\d{14})\.(\d{6})([+-])(\d{3})$");
            if (!m.Success) throw new ArgumentOutOfRangeException("dmtfDate", dmtfDate, "Not a DMTF datetime.");
            DateTime stamp = DateTime.ParseExact(m.Groups[1].Value, "yyyyMMddHHmmss", CultureInfo.InvariantCulture).AddTicks(long.Parse(m.Groups[2].Value) * 10);
            int offset = int.Parse(m.Groups[4].Value) * (m.Groups[3].Value == "-" ? -1 : 1);
            return DateTime.SpecifyKind(stamp.AddMinutes(-offset), DateTimeKind.Utc).ToLocalTime();
        }
    }
}
