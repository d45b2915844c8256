// Stand-in for Windows' WMI device list (System.Management) on machines that have none. It answers
// "SELECT ... FROM Win32_PnPEntity WHERE PNPDeviceID LIKE '...'" from ./pnp-devices.txt, one device
// a line: PNPDeviceID<TAB>Name<TAB>ConfigManagerErrorCode. No file means no devices.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management {
public sealed class ManagementObjectSearcher : IDisposable {
    static readonly Regex Query = new Regex(@"^\s*SELECT\s+(?<columns>.+?)\s+FROM\s+Win32_PnPEntity\s+WHERE\s+PNPDeviceID\s+LIKE\s+'(?<pattern>[^']*)'\s*$", RegexOptions.IgnoreCase);
    readonly string query;
    public ManagementObjectSearcher(string queryString) { query = queryString; }

    public ManagementObjectCollection Get() {
        Match m = Query.Match(query);
        if (!m.Success) throw new NotSupportedException("The device list stand-in does not answer: " + query);
        // WQL's LIKE: '%' is any run of characters, '_' one character, and case does not count.
        var like = new Regex("^" + Regex.Escape(m.Groups["pattern"].Value).Replace("%", ".*").Replace("_", ".") + "$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        var found = new List<ManagementObject>();
        if (File.Exists("pnp-devices.txt"))
            foreach (string line in File.ReadAllLines("pnp-devices.txt")) {
                string[] cells = line.Split('\t');
                if (cells.Length < 3 || !like.IsMatch(cells[0])) continue;
                var all = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) {
                    { "PNPDeviceID", cells[0] }, { "Name", cells[1] }, { "ConfigManagerErrorCode", uint.Parse(cells[2]) } };
                // Like WMI, an object holds only the properties the query selected.
                var selected = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (string column in m.Groups["columns"].Value.Split(',')) selected[column.Trim()] = all[column.Trim()];
                found.Add(new ManagementObject(selected));
            }
        return new ManagementObjectCollection(found);
    }

    public void Dispose() { }
}

public sealed class ManagementObjectCollection : IEnumerable, IDisposable {
    readonly List<ManagementObject> objects;
    internal ManagementObjectCollection(List<ManagementObject> objects) { this.objects = objects; }
    public IEnumerator GetEnumerator() { return objects.GetEnumerator(); }
    public void Dispose() { }
}

public sealed class ManagementObject : IDisposable {
    readonly Dictionary<string, object> properties;
    internal ManagementObject(Dictionary<string, object> properties) { this.properties = properties; }
    public object this[string propertyName] { get { return properties[propertyName]; } }
    public void Dispose() { }
}
}
