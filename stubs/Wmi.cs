/*
 * Stand-in for System.Management (WMI), compiled into CalvaVia.exe on non-Windows builds only,
 * where Mono's WMI throws on every query. It holds only the members CalvaVia calls and answers
 * from a JSON file named by the environment variable WMI_DATA: a class name to a list of
 * instances, e.g. {"Win32_ComputerSystem": [{"Manufacturer": "Dell Inc.", ...}]}. A query is
 * parsed here: the SELECT list, the FROM class and a WHERE of the form Property=value (number,
 * True/False or quoted text). A class missing from the file, or no file, throws as WMI does for
 * an invalid class.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace System.Management
{
    public class EnumerationOptions
    {
        public TimeSpan Timeout { get; set; }
        public bool ReturnImmediately { get; set; }
    }

    public class ManagementBaseObject
    {
        private readonly IDictionary<string, object> properties;
        internal ManagementBaseObject(IDictionary<string, object> properties) { this.properties = properties; }
        // A selected property that the instance lacks reads as null.
        public object this[string name] { get { object value; return properties.TryGetValue(name, out value) ? value : null; } }
    }

    public class ManagementObject : ManagementBaseObject, IDisposable
    {
        internal ManagementObject(IDictionary<string, object> properties) : base(properties) { }
        public void Dispose() { }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> items;
        internal ManagementObjectCollection(List<ManagementObject> items) { this.items = items; }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
        public void Dispose() { }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string query;
        public ManagementObjectSearcher(string query) { this.query = query; }
        public ManagementObjectSearcher(string scope, string query, EnumerationOptions options) { this.query = query; }

        public ManagementObjectCollection Get()
        {
            var parts = Regex.Match(query, @"^\s*SELECT\s+(.+?)\s+FROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s*=\s*(.+?))?\s*$", RegexOptions.IgnoreCase);
            if (!parts.Success) throw new ArgumentException("Ongeldige query: " + query);
            string file = Environment.GetEnvironmentVariable("WMI_DATA");
            if (string.IsNullOrEmpty(file) || !File.Exists(file)) throw new InvalidOperationException("Ongeldige klasse " + parts.Groups[2].Value + ": geen WMI-gegevens (WMI_DATA).");
            var data = (IDictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(file));
            object instances;
            if (data == null || !data.TryGetValue(parts.Groups[2].Value, out instances)) throw new InvalidOperationException("Ongeldige klasse " + parts.Groups[2].Value + ".");
            string[] fields = parts.Groups[1].Value.Split(',').Select(f => f.Trim()).ToArray();
            string wanted = parts.Groups[4].Value.Trim().Trim('\'', '"');
            var result = new List<ManagementObject>();
            foreach (IDictionary<string, object> source in (object[])instances)
            {
                // WMI property names are case-insensitive.
                var instance = new Dictionary<string, object>(source, StringComparer.OrdinalIgnoreCase);
                object actual;
                if (parts.Groups[3].Success && !(instance.TryGetValue(parts.Groups[3].Value, out actual) && string.Equals(Convert.ToString(actual, CultureInfo.InvariantCulture), wanted, StringComparison.OrdinalIgnoreCase))) continue;
                result.Add(new ManagementObject(fields.Where(instance.ContainsKey).ToDictionary(f => f, f => instance[f], StringComparer.OrdinalIgnoreCase)));
            }
            return new ManagementObjectCollection(result);
        }

        public void Dispose() { }
    }
}
