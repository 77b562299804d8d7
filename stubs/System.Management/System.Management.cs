// Stand-in for Windows' WMI (System.Management), built off Windows in its place. It holds only the
// members that ProcessConnection.cs and COMPortInfo.cs call. A query for Win32_PnPEntity answers
// the rows of the plain text file named by the environment variable WMI_PNP_ENTITIES, one device a
// line: DeviceID<TAB>Caption. No variable or no file means no devices; other classes have no rows.

namespace System.Management
{
    public enum ImpersonationLevel { Impersonate }

    public enum AuthenticationLevel { Default }

    public class ConnectionOptions
    {
        public ImpersonationLevel Impersonation { get; set; }
        public AuthenticationLevel Authentication { get; set; }
        public bool EnablePrivileges { get; set; }
    }

    public class ManagementPath(string path)
    {
        public string Path { get; } = path;
    }

    public class ManagementScope
    {
        public ManagementPath? Path { get; set; }
        public ConnectionOptions? Options { get; set; }

        /// <summary>
        /// This machine's own WMI is always at hand here, so there is nothing to reach.
        /// </summary>
        public void Connect()
        {
        }
    }

    public class ObjectQuery(string queryString)
    {
        public string QueryString { get; } = queryString;
    }

    public class ManagementObject(Dictionary<string, object?> properties)
    {
        public object? this[string propertyName] => properties.GetValueOrDefault(propertyName);
    }

    public class ManagementObjectCollection(List<ManagementObject> objects)
    {
        public List<ManagementObject>.Enumerator GetEnumerator() => objects.GetEnumerator();
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly ObjectQuery query;

        /// <summary>
        /// The scope names this machine, whose devices are all the stand-in knows.
        /// </summary>
        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            this.query = query;
        }

        public ManagementObjectCollection Get()
        {
            var objects = new List<ManagementObject>();
            var file = Environment.GetEnvironmentVariable("WMI_PNP_ENTITIES");
            if (query.QueryString.Contains("Win32_PnPEntity", StringComparison.OrdinalIgnoreCase) && File.Exists(file))
            {
                foreach (var line in File.ReadAllLines(file))
                {
                    var fields = line.Split('\t', 2);
                    if (fields.Length == 2)
                    {
                        objects.Add(new ManagementObject(new() { ["DeviceID"] = fields[0], ["Caption"] = fields[1] }));
                    }
                }
            }
            return new ManagementObjectCollection(objects);
        }

        public void Dispose()
        {
        }
    }
}
