// Stand-in for WMI: the System.Management types and members that the code calls, answered from a
// device file that describes the stand-in device (namespaces, classes with an optional superclass,
// instances and their properties). The file is named by the environment variable WMI_DEVICE_FILE,
// else it is wmi-device.json beside this assembly; it is read for every query. A namespace or class
// the file does not hold answers as WMI does: ManagementException "Invalid namespace"/"Invalid class".
using Newtonsoft.Json.Linq;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace System.Management
{
    /// <summary>
    /// Setting a name the instance does not have adds it as a new property here. WMI instead
    /// refuses a property that the object's class does not define.
    /// </summary>
    public class ManagementException : SystemException
    {
        internal ManagementException(string message) : base(message) { }
    }

    public class ConnectionOptions { }

    public class InvokeMethodOptions { }

    public class EventQuery
    {
        public EventQuery(string query) { QueryString = query; }
        public string QueryString { get; set; }
    }

    public class PropertyData
    {
        internal PropertyData(string name, object value) { Name = name; Value = value; }
        public string Name { get; }
        public object Value { get; set; }
    }

    public class PropertyDataCollection : IEnumerable<PropertyData>
    {
        private readonly Dictionary<string, PropertyData> properties = new(StringComparer.OrdinalIgnoreCase);

        internal void Add(PropertyData property) => properties[property.Name] = property;

        public PropertyData this[string propertyName] =>
            properties.TryGetValue(propertyName, out var property) ? property : throw new ManagementException("Not found ");

        public IEnumerator<PropertyData> GetEnumerator() => properties.Values.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ManagementBaseObject : IDisposable
    {
        internal ManagementBaseObject(JObject instance, ICollection<string> selected)
        {
            foreach (var property in instance.Properties())
            {
                if (selected == null || selected.Contains(property.Name, StringComparer.OrdinalIgnoreCase))
                {
                    Properties.Add(new PropertyData(property.Name, Device.ToValue(property.Value)));
                }
            }
        }

        public PropertyDataCollection Properties { get; } = new();

        public object this[string propertyName]
        {
            get => Properties[propertyName].Value;
            set => Properties.Add(new PropertyData(propertyName, value));
        }

        public void Dispose() { }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(JObject instance, ICollection<string> selected) : base(instance, selected) { }

        /// <summary>The device file describes no methods: WMI's answer for a method that is not there.</summary>
        public ManagementBaseObject GetMethodParameters(string methodName) => throw new ManagementException("Method not found ");

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options) =>
            throw new ManagementException("Method not found ");
    }

    public class ManagementObjectCollection : IEnumerable<ManagementBaseObject>, IDisposable
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects) { this.objects = objects; }

        public int Count => objects.Count;

        public IEnumerator<ManagementBaseObject> GetEnumerator() => objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Dispose() { }
    }

    public class ManagementScope
    {
        internal readonly string Namespace;

        public ManagementScope(string path, ConnectionOptions options) { Namespace = Device.NamespaceOf(path); }

        public void Connect() => Device.Namespace(Namespace);
    }

    /// <summary>A WMI class given as "namespace:Class" (the namespace defaults to root\cimv2).</summary>
    public class ManagementClass : IDisposable
    {
        private readonly string nameSpace, className;

        public ManagementClass(string path)
        {
            int colon = path.LastIndexOf(':');
            nameSpace = Device.NamespaceOf(colon < 0 ? "" : path.Substring(0, colon));
            className = path.Substring(colon + 1);
        }

        /// <summary>A new, empty instance of a class the device file holds.</summary>
        public ManagementObject CreateInstance()
        {
            Device.Instances(nameSpace, className);
            // The instance has no properties at all, so reading any of them throws "Not found"
            // until it has been set. A real CreateInstance gives an instance that already holds
            // every property its class defines.
            return new ManagementObject(new JObject(), null);
        }

        public ManagementObjectCollection GetInstances() =>
            new(Device.Instances(nameSpace, className).Select(i => new ManagementObject(i, null)).ToList());

        public void Dispose() { }
    }

    /// <summary>Answers "SELECT * | p1, p2 FROM Class [WHERE Property = 'text' | number]".</summary>
    public class ManagementObjectSearcher : IDisposable
    {
        private static readonly Regex Wql = new(
            @"^\s*select\s+(?<select>.+?)\s+from\s+(?<class>\w+)(\s+where\s+(?<property>\w+)\s*=\s*('(?<text>(\\.|[^'\\])*)'|(?<value>\S+)))?\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);

        private readonly string nameSpace, query;

        public ManagementObjectSearcher(string queryString) : this("", queryString) { }

        public ManagementObjectSearcher(string scope, string queryString)
        {
            nameSpace = Device.NamespaceOf(scope);
            query = queryString;
        }

        public ManagementObjectCollection Get()
        {
            Match match = Wql.Match(query);
            if (!match.Success)
            {
                throw new ManagementException("Invalid query ");
            }
            string select = match.Groups["select"].Value.Trim();
            string[] selected = select == "*" ? null : select.Split(',').Select(p => p.Trim()).ToArray();
            string property = match.Groups["property"].Value;
            string wanted = match.Groups["text"].Success ? Regex.Unescape(match.Groups["text"].Value) : match.Groups["value"].Value;
            var instances = Device.Instances(nameSpace, match.Groups["class"].Value)
                .Where(i => property.Length == 0 || string.Equals(Convert.ToString(Device.ToValue(
                    i.Properties().FirstOrDefault(p => string.Equals(p.Name, property, StringComparison.OrdinalIgnoreCase))?.Value)),
                    wanted, StringComparison.OrdinalIgnoreCase));
            return new(instances.Select(i => new ManagementObject(i, selected)).ToList());
        }

        public void Dispose() { }
    }

    public class EventArrivedEventArgs : EventArgs
    {
        internal EventArrivedEventArgs(ManagementBaseObject newEvent) { NewEvent = newEvent; }
        public ManagementBaseObject NewEvent { get; }
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    /// <summary>
    /// Raises EventArrived for each instance of the event class that is added to the device file
    /// after Start, checking the file twice a second.
    /// </summary>
    public class ManagementEventWatcher : IDisposable
    {
        private static readonly Regex From = new(@"\bfrom\s+(?<class>\w+)", RegexOptions.IgnoreCase);
        private readonly string nameSpace, className;
        private Timer timer;
        private int seen;

        public event EventArrivedEventHandler EventArrived;

        public ManagementEventWatcher(ManagementScope scope, EventQuery query)
        {
            nameSpace = scope.Namespace;
            className = From.Match(query.QueryString).Groups["class"].Value;
        }

        public void Start()
        {
            seen = Device.Instances(nameSpace, className).Count;
            timer = new Timer(_ => Poll(), null, 500, 500);
        }

        private void Poll()
        {
            List<JObject> instances;
            try
            {
                instances = Device.Instances(nameSpace, className);
            }
            catch (Exception)
            {
                return; // the file is being rewritten; look again on the next tick
            }
            for (; seen < instances.Count; seen++)
            {
                EventArrived?.Invoke(this, new EventArrivedEventArgs(new ManagementBaseObject(instances[seen], null)));
            }
        }

        public void Stop()
        {
            timer?.Dispose();
            timer = null;
        }

        public void Dispose() => Stop();
    }

    internal static class Device
    {
        private const string DefaultNamespace = @"root\cimv2";

        /// <summary>"\\server\root\X", "root\X" or "" as the namespace name, "" being root\cimv2.</summary>
        internal static string NamespaceOf(string path)
        {
            string name = Regex.Replace(path ?? "", @"^\\\\[^\\]+\\", "");
            return name.Length == 0 ? DefaultNamespace : name;
        }

        internal static JObject Namespace(string name)
        {
            string file = Environment.GetEnvironmentVariable("WMI_DEVICE_FILE");
            if (string.IsNullOrEmpty(file))
            {
                file = Path.Combine(Path.GetDirectoryName(typeof(Device).Assembly.Location), "wmi-device.json");
            }
            JObject device = JObject.Parse(File.ReadAllText(file));
            return device.Properties().FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))?.Value as JObject
                ?? throw new ManagementException("Invalid namespace ");
        }

        /// <summary>The instances of the class and of the classes derived from it.</summary>
        internal static List<JObject> Instances(string nameSpace, string className)
        {
            JObject classes = Namespace(nameSpace);
            JProperty Find(string name) =>
                classes.Properties().FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
            if (Find(className) == null)
            {
                throw new ManagementException("Invalid class ");
            }
            bool DerivesFrom(JProperty c) =>
                c != null && (string.Equals(c.Name, className, StringComparison.OrdinalIgnoreCase)
                    || DerivesFrom(Find((string)c.Value["superclass"])));
            return classes.Properties().Where(DerivesFrom)
                .SelectMany(c => c.Value["instances"]?.OfType<JObject>() ?? Enumerable.Empty<JObject>()).ToList();
        }

        /// <summary>
        /// Every JSON array becomes a string[] here, and JSON numbers come back as long or double.
        /// WMI gives values of the property's own CIM type, such as uint32 or a ushort[] for a
        /// uint16 array.
        /// </summary>
        internal static object ToValue(JToken token) => token switch
        {
            null => null,
            JArray array => array.Select(t => (string)t).ToArray(),
            JValue value => value.Value,
            _ => token.ToString(),
        };
    }
}
