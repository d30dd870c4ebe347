// Stand-in for System.Management (WMI) on machines without it: the printer classes the printer
// resolver queries, answered from CUPS (lpstat, lpadmin, cancel, cupsenable/cupsdisable), and
// Win32_PnPEntity from the USB printer stand-in: a device list, one device a line
// "model<TAB>instance<TAB>friendly name<TAB>port" in $USB_PRINTERS, by default
// ~/.local/share/UsbPrinterStandIn/devices.tsv. Listing the devices also writes each one's key
// under HKLM\SYSTEM\CurrentControlSet\Enum\USBPRINT, as plugging a printer in does.
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string query;
        public ManagementObjectSearcher(string queryString) { query = queryString; }
        public ManagementObjectCollection Get() { return new ManagementObjectCollection(Wmi.Query(query)); }
        public void Dispose() { }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> items;
        internal ManagementObjectCollection(List<ManagementObject> items) { this.items = items; }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
        public void Dispose() { }
    }

    public class ManagementBaseObject
    {
        internal readonly Dictionary<string, object> Props = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public object this[string propertyName]
        {
            // An unknown property gives null here, where System.Management throws a
            // ManagementException (Not found).
            get { return Props.TryGetValue(propertyName, out var v) ? v : null; }
            set { Props[propertyName] = value; }
        }
    }

    public class ManagementObject : ManagementBaseObject, IDisposable
    {
        private string Queue => (string)Props["Name"];

        /// <summary>Win32_Printer's CancelAllJobs, SetDefaultPrinter and Resume; ReturnValue is the CUPS command's exit code.</summary>
        public ManagementBaseObject InvokeMethod(string methodName, object inParameters, object options)
        {
            int code;
            switch (methodName)
            {
                case "CancelAllJobs": Wmi.Run("cancel", new[] { "-a", Queue }, out code, out _); break;
                case "SetDefaultPrinter": Wmi.Run("lpadmin", new[] { "-d", Queue }, out code, out _); break;
                case "Resume": Wmi.Run("cupsenable", new[] { Queue }, out code, out _); if (code == 0) Wmi.Run("cupsaccept", new[] { Queue }, out code, out _); break;
                // System.Management reports an unknown method with a ManagementException, not a
                // NotSupportedException.
                default: throw new NotSupportedException(methodName);
            }
            var result = new ManagementBaseObject();
            result["ReturnValue"] = (uint)code;
            return result;
        }

        /// <summary>Writes WorkOffline back: an offline printer is a disabled CUPS queue.</summary>
        public void Put() { Wmi.Run(Convert.ToBoolean(this["WorkOffline"]) ? "cupsdisable" : "cupsenable", Queue); }

        public void Delete() { Wmi.Run("lpadmin", "-x", Queue); }

        public void Dispose() { }
    }

    internal static class Wmi
    {
        internal static string Run(string exe, params string[] args)
        {
            string output = Run(exe, args, out int code, out string error);
            if (code != 0 && !(exe == "lpstat" && error.Contains("No destinations"))) throw new ManagementException(exe + ": " + error.Trim());
            return output;
        }

        internal static string Run(string exe, string[] args, out int code, out string error)
        {
            var psi = new ProcessStartInfo(exe, string.Join(" ", args.Select(a => "\"" + a.Replace("\"", "\\\"") + "\""))) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var p = Process.Start(psi))
            {
                string output = p.StandardOutput.ReadToEnd();
                error = p.StandardError.ReadToEnd();
                p.WaitForExit();
                code = p.ExitCode;
                return output;
            }
        }

        internal static List<ManagementObject> Query(string wql)
        {
            // Only "FROM class" with at most one "property = value" test is understood, and any
            // SELECT list is ignored; WMI also accepts AND, OR, LIKE and the other WQL forms.
            var m = Regex.Match(wql, @"FROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s*=\s*'?((?:[^'\\]|\\.)*?)'?\s*)?$", RegexOptions.IgnoreCase);
            if (!m.Success) throw new ManagementException("Invalid query");
            List<ManagementObject> all;
            switch (m.Groups[1].Value.ToLowerInvariant())
            {
                case "win32_printer": all = Printers(); break;
                case "win32_printjob": all = Jobs(); break;
                case "win32_pnpentity": all = Devices(); break;
                default: throw new ManagementException("Invalid class");
            }
            if (!m.Groups[2].Success) return all;
            string value = Regex.Replace(m.Groups[3].Value, @"\\(.)", "$1");
            return all.Where(o => string.Equals(Convert.ToString(o[m.Groups[2].Value]), value, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        private static List<ManagementObject> Printers()
        {
            var list = new List<ManagementObject>();
            string def = Regex.Match(Run("lpstat", "-d"), @"destination: (\S+)").Groups[1].Value;
            var uris = Regex.Matches(Run("lpstat", "-v"), @"device for (\S+): (\S+)").Cast<Match>().ToDictionary(x => x.Groups[1].Value, x => x.Groups[2].Value);
            foreach (Match p in Regex.Matches(Run("lpstat", "-l", "-p"), @"^printer (\S+) (.*?)$((?:\n\t.*)*)", RegexOptions.Multiline))
            {
                string name = p.Groups[1].Value, state = p.Groups[2].Value, details = p.Groups[3].Value;
                string location = Regex.Match(details, @"Location: (.*)").Groups[1].Value.Trim();
                var o = new ManagementObject();
                o["Name"] = name;
                o["PortName"] = location.Length > 0 ? location : uris.TryGetValue(name, out var u) ? u : "";
                o["DriverName"] = Regex.Match(details, @"Description: (.*)").Groups[1].Value.Trim();
                o["Default"] = name == def;
                o["WorkOffline"] = state.StartsWith("disabled");
                o["PrinterStatus"] = state.StartsWith("now printing") ? 4 : 3;
                list.Add(o);
            }
            return list;
        }

        private static List<ManagementObject> Jobs()
        {
            var list = new List<ManagementObject>();
            foreach (Match j in Regex.Matches(Run("lpstat", "-o"), @"^(\S+)-(\d+)\s", RegexOptions.Multiline))
            {
                var o = new ManagementObject();
                o["Name"] = j.Groups[1].Value + ", " + j.Groups[2].Value;
                list.Add(o);
            }
            return list;
        }

        internal static string DeviceList
        {
            get
            {
                string env = Environment.GetEnvironmentVariable("USB_PRINTERS");
                return string.IsNullOrEmpty(env) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "UsbPrinterStandIn", "devices.tsv") : env;
            }
        }

        private static List<ManagementObject> Devices()
        {
            var list = new List<ManagementObject>();
            if (!File.Exists(DeviceList)) return list;
            foreach (var f in File.ReadAllLines(DeviceList).Select(l => l.Split('\t')).Where(f => f.Length == 4))
            {
                using (var key = Registry.LocalMachine.CreateSubKey($@"SYSTEM\CurrentControlSet\Enum\USBPRINT\{f[0]}\{f[1]}"))
                {
                    key.SetValue("FriendlyName", f[2]);
                    key.SetValue("DeviceDesc", f[2]);
                    using (var dp = key.CreateSubKey("Device Parameters")) dp.SetValue("PortName", f[3]);
                }
                var o = new ManagementObject();
                o["PNPDeviceID"] = $@"USBPRINT\{f[0]}\{f[1]}";
                o["Name"] = f[2];
                o["ConfigManagerErrorCode"] = 0;
                list.Add(o);
            }
            return list;
        }
    }

    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message) { }
    }
}
