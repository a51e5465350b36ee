// Stand-in for the Windows print spooler's WMI class Win32_PrintJob, for machines without WMI.
// A printer is a folder spool/<printer name>/ in the working directory, and each file in it,
// named by its job id, is one job holding Document= and TotalPages= lines.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Management {
    public class ManagementObject {
        private readonly Dictionary<string, object> properties;

        internal ManagementObject(Dictionary<string, object> properties) { this.properties = properties; }

        public object this[string propertyName] {
            // A property that is not set gives null here, unlike WMI, which throws a
            // ManagementException.
            get { object value; return properties.TryGetValue(propertyName, out value) ? value : null; }
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects) { this.objects = objects; }

        public IEnumerator GetEnumerator() { return objects.GetEnumerator(); }
        public void Dispose() {}
    }

    public class ManagementObjectSearcher : IDisposable {
        private const string SpoolDirectory = "spool";
        private readonly string query;

        public ManagementObjectSearcher(string queryString) { query = queryString; }

        public ManagementObjectCollection Get() {
            List<ManagementObject> jobs = new List<ManagementObject>();
            // Any other query, including one with a WHERE clause, yields nothing here, unlike WMI,
            // which runs it.
            if (query.EndsWith("FROM Win32_PrintJob", StringComparison.OrdinalIgnoreCase) && Directory.Exists(SpoolDirectory)) {
                foreach (string printer in Directory.GetDirectories(SpoolDirectory)) {
                    int id;
                    foreach (string file in Directory.GetFiles(printer).Where(path => int.TryParse(Path.GetFileName(path), out id)).OrderBy(path => int.Parse(Path.GetFileName(path)))) {
                        Dictionary<string, object> job = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                        foreach (string line in File.ReadAllLines(file)) {
                            int index = line.IndexOf('=');
                            if (index > 0) job[line.Substring(0, index)] = line.Substring(index + 1);
                        }
                        // All values are strings here, while WMI gives JobId and TotalPages as
                        // integers.
                        job["JobId"] = Path.GetFileName(file);
                        job["Name"] = Path.GetFileName(printer) + ", " + job["JobId"];
                        jobs.Add(new ManagementObject(job));
                    }
                }
            }
            return new ManagementObjectCollection(jobs);
        }

        public void Dispose() {}
    }
}
