/*
 * Lists Windows printer queues through WMI, finds working USB print devices that have no queue
 * yet, and runs repair actions on queues, reporting progress through the Log callback.
 * GetInstalledPrinters is the shared snapshot: USB detection uses its port names to decide whether
 * a device already has a queue, and install, unique-name and auto-resolve steps re-query it
 * afterwards to check results. Actions that need rights beyond the current process go through
 * RunElevated, which shows an elevation prompt and waits for the child process with a timeout. The
 * one-click methods chain these steps in a fixed order and collect per-step lines into a text
 * report.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Management;
using System.ServiceProcess;
using System.Text;

namespace DatabaseRecoverySuite
{
    /// <summary>
    /// Auto Printer Issue Resolver: list, diagnose and fix printers (including detecting
    /// USB printers that are plugged in but have no Windows queue yet).
    /// </summary>
    public static class PrinterManager
    {
        /// <summary>
        /// Receives each message with a flag that is true for errors; when left null, messages are
        /// dropped.
        /// </summary>
        public static Action<string, bool> Log;

        private static void WriteLog(string m, bool err = false)
        {
            // Any exception thrown by the handler is swallowed, so a failing log sink can never
            // abort a printer operation halfway.
            try { Log?.Invoke(m, err); } catch { }
        }

        /// <summary>
        /// Builds one InstalledPrinter per Win32_Printer instance, filling missing or unconvertible
        /// WMI values with "", false or 0 through the As* helpers.
        /// </summary>
        public static List<InstalledPrinter> GetInstalledPrinters()
        {
            var list = new List<InstalledPrinter>();
            try
            {
                using (var s = new ManagementObjectSearcher("SELECT * FROM Win32_Printer"))
                using (var c = s.Get())
                {
                    foreach (ManagementObject p in c)
                    {
                        // Status holds PrinterStatus, whose standard WMI codes 1 to 7 are the ones
                        // DescribeStatus maps; a null value becomes 0 and falls to its default
                        // branch.
                        var info = new InstalledPrinter
                        {
                            Name = AsString(p["Name"]),
                            PortName = AsString(p["PortName"]),
                            DriverName = AsString(p["DriverName"]),
                            IsDefault = AsBool(p["Default"]),
                            WorkOffline = AsBool(p["WorkOffline"]),
                            Status = AsInt(p["PrinterStatus"])
                        };
                        // JobCount must be filled before DescribeStatus runs, because the status
                        // text for unlisted codes depends on it.
                        info.JobCount = CountJobs(info.Name);
                        info.StatusText = DescribeStatus(info);
                        list.Add(info);
                        p.Dispose();
                    }
                }
            }
            catch (Exception ex) { WriteLog("Enumerate printers failed: " + ex.Message, true); }
            // If enumeration throws partway, the printers read so far are still returned; the
            // default printer sorts first because true orders above false in a descending sort,
            // and the rest follow by name.
            return list.OrderByDescending(x => x.IsDefault).ThenBy(x => x.Name).ToList();
        }

        /// <summary>
        /// Runs a fresh query over every print job on each call, so listing N printers issues N job
        /// queries; any failure yields the count reached so far.
        /// </summary>
        private static int CountJobs(string printerName)
        {
            int n = 0;
            try
            {
                using (var s = new ManagementObjectSearcher("SELECT Name FROM Win32_PrintJob"))
                using (var c = s.Get())
                {
                    foreach (ManagementObject j in c)
                    {
                        // Win32_PrintJob names have the form "printer, jobId"; requiring the comma
                        // keeps printer "HP" from counting jobs named "HP LaserJet, 3" while still
                        // matching "HP, 12".
                        if (AsString(j["Name"]).StartsWith(printerName + ",", StringComparison.OrdinalIgnoreCase)) n++;
                        j.Dispose();
                    }
                }
            }
            catch { }
            return n;
        }

        private static string DescribeStatus(InstalledPrinter p)
        {
            // The offline flag takes precedence over every numeric status code.
            if (p.WorkOffline) return "🔴 Offline (paused/disconnected)";
            switch (p.Status)
            {
                case 1: return "Other";
                case 2: return "Unknown";
                case 3: return "🟢 Ready";
                case 4: return "🖨 Printing";
                case 5: return "Warming up";
                case 6: return "🟠 Stopped";
                case 7: return "🔴 Offline";
                // Covers 0 and any other unlisted code: the queue shows as busy when it holds
                // jobs, otherwise as ready.
                default: return p.JobCount > 0 ? "🖨 Busy" : "🟢 Ready";
            }
        }

        // ---------------- USB detection & auto-install ----------------

        /// <summary>USB print-class hardware present on the system (regardless of driver/queue).</summary>
        public static List<UsbPrinterDevice> DetectUsbPrinterDevices()
        {
            // Port names of existing queues, compared case-insensitively, later decide HasQueue
            // for each device.
            var result = new List<UsbPrinterDevice>();
            var existingPorts = new HashSet<string>(GetInstalledPrinters().Select(p => p.PortName ?? ""), StringComparer.OrdinalIgnoreCase);

            // active USB printer hardware via PnP
            var activePnpIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Friendly names are recorded together with the IDs, so every ID in the active set
            // also has a name entry.
            var friendlyFromPnp = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // ConfigManagerErrorCode 0 keeps only devices Windows reports as working, so
                // disabled or failed entries never appear in the result.
                var q = "SELECT PNPDeviceID, Name, ConfigManagerErrorCode FROM Win32_PnPEntity WHERE ConfigManagerErrorCode = 0";
                using (var s = new ManagementObjectSearcher(q))
                using (var c = s.Get())
                {
                    foreach (ManagementObject o in c)
                    {
                        var id = AsString(o["PNPDeviceID"]);
                        if (id.StartsWith(@"USBPRINT\", StringComparison.OrdinalIgnoreCase))
                        {
                            activePnpIds.Add(id);
                            friendlyFromPnp[id] = AsString(o["Name"]);
                        }
                        o.Dispose();
                    }
                }
            }
            catch (Exception ex) { WriteLog("PnP active-device scan failed: " + ex.Message, true); }
            // No working USB print device means there is nothing to match in the registry, so the
            // scan stops with an empty list.
            if (activePnpIds.Count == 0) return result;

            // device detail (friendly name + assigned port) from the USBPRINT registry branch
            try
            {
                // Each model key under the USBPRINT branch holds one subkey per device instance.
                var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);
                using (var usbPrint = baseKey.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\USBPRINT"))
                {
                    if (usbPrint == null) return result;
                    foreach (var model in usbPrint.GetSubKeyNames())
                    {
                        using (var mKey = usbPrint.OpenSubKey(model))
                        {
                            if (mKey == null) continue;
                            foreach (var instance in mKey.GetSubKeyNames())
                            {
                                // Rebuilds the PnP ID as USBPRINT\model\instance so registry
                                // entries can be matched against the working devices found above;
                                // stale entries for unplugged hardware are skipped.
                                var pnpId = @"USBPRINT\" + model + @"\" + instance;
                                if (!activePnpIds.Contains(pnpId)) continue;
                                using (var iKey = mKey.OpenSubKey(instance))
                                {
                                    if (iKey == null) continue;
                                    string name = friendlyFromPnp.ContainsKey(pnpId) ? friendlyFromPnp[pnpId]
                                                 : (iKey.GetValue("FriendlyName") as string)
                                                 ?? (iKey.GetValue("DeviceDesc") as string)
                                                 ?? model;
                                    // strip "vendor;Name" driver-style strings down to just the name part
                                    int si = name.LastIndexOf(';');
                                    // Only text after the last semicolon is kept, so "Vendor;Model
                                    // X" becomes "Model X"; a name ending in a semicolon is left
                                    // unchanged.
                                    if (si >= 0 && si < name.Length - 1) name = name.Substring(si + 1);
                                    // Stays null when the instance has no Device Parameters key or
                                    // PortName value, which AutoInstallUsbPrinters reports as a
                                    // device with no port.
                                    string port = null;
                                    using (var dp = iKey.OpenSubKey("Device Parameters"))
                                        if (dp != null) port = dp.GetValue("PortName") as string;
                                    result.Add(new UsbPrinterDevice
                                    {
                                        FriendlyName = name.Trim(),
                                        PortName = port,
                                        HasQueue = port != null && existingPorts.Contains(port)
                                    });
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex) { WriteLog("USB registry scan failed: " + ex.Message, true); }
            // A registry failure midway still returns the devices added before it.
            return result;
        }

        /// <summary>Force Windows to re-enumerate all PnP devices (forces USB re-detection).</summary>
        public static void RescanDevices()
        {
            // The exit code is not checked; callers rely on the later detection pass to see the
            // effect.
            WriteLog("Triggering Windows device rescan (pnputil /scan-devices)…");
            // Allows the rescan up to 60 seconds before RunElevated stops waiting.
            RunElevated("pnputil.exe", "/scan-devices", 60000);
        }

        /// <summary>
        /// One-click: for each detected USB printer with no queue, install a Generic/Text Only
        /// queue on its assigned port.
        /// </summary>
        public static string AutoInstallUsbPrinters()
        {
            // Per-device lines are collected here and the summary is inserted in front of them at
            // the end.
            var sb = new StringBuilder();
            RescanDevices();
            // Waits 2500 ms between the rescan and detection before reading device state.
            System.Threading.Thread.Sleep(2500);
            var devices = DetectUsbPrinterDevices();
            if (devices.Count == 0)
            {
                WriteLog("No USB printer hardware detected. Make sure the USB cable is plugged in and the printer is powered on.", true);
                return "No USB printer detected. Plug in the USB cable, power on the printer, then retry.";
            }
            // Each device lands in exactly one counter: for example, one device with a queue, one
            // without a port and one successful install give "1 newly installed, 1 already
            // present, 1 failed".
            int installed = 0, already = 0, failed = 0;
            foreach (var d in devices)
            {
                if (d.HasQueue) { already++; sb.AppendLine($"✔ {d.FriendlyName} — already installed on {d.PortName}"); WriteLog("Already installed: " + d.FriendlyName + " (" + d.PortName + ")"); continue; }
                // A device without a port counts as failed and appears only in the report, not in
                // the log.
                if (string.IsNullOrEmpty(d.PortName)) { failed++; sb.AppendLine($"✖ {d.FriendlyName} — no USB port assigned yet"); continue; }
                // The queue gets a unique name so it cannot collide with an existing queue that
                // shares the friendly name.
                var name = MakeUniqueName(d.FriendlyName);
                WriteLog("Installing generic driver for '" + d.FriendlyName + "' on " + d.PortName + "…");
                string msg;
                if (InstallGenericPrinter(name, d.PortName, out msg))
                {
                    installed++;
                    sb.AppendLine($"✅ {name} installed on {d.PortName} (Generic / Text Only)");
                }
                else
                {
                    failed++;
                    sb.AppendLine($"✖ {d.FriendlyName} — {msg}");
                }
            }
            var summary = $"USB scan complete: {installed} newly installed, {already} already present, {failed} failed.";
            WriteLog(summary);
            // Two newlines leave a blank line between the summary and the per-device lines.
            sb.Insert(0, summary + Environment.NewLine + Environment.NewLine);
            return sb.ToString();
        }

        /// <summary>
        /// Blank names fall back to "USB Printer"; taken names get numbered suffixes, e.g. "HP"
        /// becomes "HP (2)", then "HP (3)", up to "HP (49)".
        /// </summary>
        private static string MakeUniqueName(string baseName)
        {
            var name = string.IsNullOrWhiteSpace(baseName) ? "USB Printer" : baseName.Trim();
            // Names are compared case-insensitively, matching how the rest of the class looks
            // printers up by name.
            var existing = new HashSet<string>(GetInstalledPrinters().Select(p => p.Name), StringComparer.OrdinalIgnoreCase);
            if (!existing.Contains(name)) return name;
            for (int i = 2; i < 50; i++)
            {
                var candidate = name + " (" + i + ")";
                if (!existing.Contains(candidate)) return candidate;
            }
            // After 48 taken numbered names, four random hex characters from a new GUID are
            // appended instead.
            return name + " " + Guid.NewGuid().ToString("N").Substring(0, 4);
        }

        /// <summary>Add a printer queue using Windows' bundled generic printer driver (ntprint).</summary>
        public static bool InstallGenericPrinter(string name, string port, out string message)
        {
            // Points at ntprint.inf under the Windows folder, the driver file that holds the
            // Generic / Text Only model.
            var inf = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), @"inf\ntprint.inf");
            // printui switches: /if installs a printer, /b sets the queue name, /f the INF file,
            // /r the port and /m the driver model.
            var arg = $"printui.dll,PrintUIEntry /if /b \"{name}\" /f \"{inf}\" /r \"{port}\" /m \"Generic / Text Only\"";
            var code = RunElevated("rundll32.exe", arg, 90000);
            // Success is judged by whether a queue with that name now exists, not by the exit
            // code, which only appears in the failure message.
            var found = GetInstalledPrinters().Any(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (found)
            {
                message = "Installed";
                return true;
            }
            message = "printui exit code " + code + " (driver may need vendor INF)";
            return false;
        }

        // ---------------- Fix actions ----------------

        public static bool PrintTestPage(string printerName, out string message)
        {
            try
            {
                // IsValid is false when no installed printer has this name, which stops the method
                // before any document is created.
                var ps = new PrinterSettings { PrinterName = printerName };
                if (!ps.IsValid) { message = "Printer not found or not ready: " + printerName; WriteLog(message, true); return false; }
                using (var pd = new PrintDocument())
                {
                    pd.PrinterSettings.PrinterName = printerName;
                    pd.DocumentName = "Data Repair Pro — Test Page";
                    // Draws one page top-down from y = 60: title, then printer line at 100, date
                    // at 124, status at 148, a rule at 188 and the footer at 208.
                    pd.PrintPage += (s, e) =>
                    {
                        var g = e.Graphics;
                        var titleFont = new System.Drawing.Font("Segoe UI", 16, System.Drawing.FontStyle.Bold);
                        var bodyFont = new System.Drawing.Font("Segoe UI", 10);
                        var smallFont = new System.Drawing.Font("Segoe UI", 9);
                        var brush = System.Drawing.Brushes.Black;
                        var gray = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(80, 80, 80));
                        float y = 60;
                        g.DrawString("Test Page - Data Repair Pro", titleFont, brush, 60, y); y += 40;
                        g.DrawString("Printer : " + printerName, bodyFont, brush, 60, y); y += 24;
                        g.DrawString("Date    : " + DateTime.Now.ToString("dd-MMM-yyyy  HH:mm:ss"), bodyFont, brush, 60, y); y += 24;
                        g.DrawString("Status  : Printer is working correctly.", bodyFont, brush, 60, y); y += 40;
                        g.DrawLine(System.Drawing.Pens.Gray, 60, y, 500, y); y += 20;
                        g.DrawString("This page was printed by the Auto Printer Issue Resolver.", smallFont, gray, 60, y);
                        // Fonts and the gray brush are created and disposed on every page event;
                        // the stock black brush and gray pen are shared objects and are not
                        // disposed.
                        titleFont.Dispose(); bodyFont.Dispose(); smallFont.Dispose(); gray.Dispose();
                        // Ends the job after this single page.
                        e.HasMorePages = false;
                    };
                    // Returns once the page is handed to the spooler, so the success message says
                    // the page was sent, not that it printed.
                    pd.Print();
                }
                message = "Test page sent to " + printerName;
                WriteLog(message);
                return true;
            }
            catch (Exception ex) { message = ex.Message; WriteLog("Test print failed: " + ex.Message, true); return false; }
        }

        /// <summary>
        /// Tries the service controller first and falls back to an elevated command on any
        /// exception, including a 30-second wait timeout.
        /// </summary>
        public static bool RestartSpooler(out string message)
        {
            WriteLog("Restarting Print Spooler service…");
            try
            {
                using (var sc = new ServiceController("Spooler"))
                {
                    // Stop is skipped when the service is already stopped, so the same path also
                    // starts a stopped spooler.
                    if (sc.Status != ServiceControllerStatus.Stopped)
                    {
                        sc.Stop();
                        sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                    }
                    sc.Start();
                    sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                }
                message = "Print Spooler restarted.";
                WriteLog(message);
                return true;
            }
            catch (Exception)
            {
                // service control may be denied without admin; fall back to elevated command
                var code = RunElevatedCmd("net stop spooler & net start spooler", 60000);
                // With &, cmd runs net start even when net stop fails.
                message = code == 0 ? "Print Spooler restarted (elevated)." : "Could not restart spooler (run app as administrator).";
                WriteLog(message, code != 0);
                return code == 0;
            }
        }

        /// <summary>
        /// Purges queued files for every printer on the machine, not only one, and restarts the
        /// spooler in the same elevated command.
        /// </summary>
        public static bool ClearStuckJobsAllPrinters(out string message)
        {
            WriteLog("Clearing all stuck print jobs (spool purge)…");
            // stop spooler, wipe spool folder, start spooler (elevated)
            var spoolPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"spool\PRINTERS");
            // The spooler is stopped first so no spool file is still open during deletion; /Q
            // skips the confirmation prompt and /F also removes read-only files.
            var code = RunElevatedCmd("net stop spooler & del /Q /F \"" + spoolPath + "\\*.*\" & net start spooler", 60000);
            message = code == 0 ? "Print queues cleared and spooler restarted." : "Could not clear queues (run app as administrator).";
            WriteLog(message, code != 0);
            return code == 0;
        }

        /// <summary>
        /// Acts only on the first printer the query returns; with no match the loop never runs and
        /// the method reports "Printer not found".
        /// </summary>
        public static bool CancelJobs(string printerName, out string message)
        {
            try
            {
                // The name goes through WqlEscape so backslashes in network printer names and
                // quotes survive inside the WQL string literal.
                using (var s = new ManagementObjectSearcher($"SELECT * FROM Win32_Printer WHERE Name='{WqlEscape(printerName)}'"))
                using (var c = s.Get())
                {
                    foreach (ManagementObject p in c)
                    {
                        // Success here means the WMI call completed and returned 0.
                        var r = p.InvokeMethod("CancelAllJobs", null, null);
                        p.Dispose();
                        // A ReturnValue of 0 is treated as success; any other value is included in
                        // the failure message.
                        uint code = Convert.ToUInt32(r["ReturnValue"]);
                        message = code == 0 ? "Cancelled all jobs on " + printerName : "Could not cancel jobs on " + printerName + " (error " + code + ").";
                        WriteLog(message, code != 0);
                        return code == 0;
                    }
                }
            }
            catch (Exception ex) { message = ex.Message; WriteLog("Cancel jobs failed: " + ex.Message, true); return false; }
            message = "Printer not found"; return false;
        }

        /// <summary>
        /// Same lookup and return-code handling as CancelJobs, invoking SetDefaultPrinter on the
        /// first match.
        /// </summary>
        public static bool SetDefault(string printerName, out string message)
        {
            try
            {
                using (var s = new ManagementObjectSearcher($"SELECT * FROM Win32_Printer WHERE Name='{WqlEscape(printerName)}'"))
                using (var c = s.Get())
                {
                    foreach (ManagementObject p in c)
                    {
                        var r = p.InvokeMethod("SetDefaultPrinter", null, null);
                        p.Dispose();
                        uint code = Convert.ToUInt32(r["ReturnValue"]);
                        message = code == 0 ? printerName + " is now the default printer." : "Could not set " + printerName + " as default (error " + code + ").";
                        WriteLog(message, code != 0);
                        return code == 0;
                    }
                }
            }
            catch (Exception ex) { message = ex.Message; WriteLog("Set default failed: " + ex.Message, true); return false; }
            message = "Printer not found"; return false;
        }

        /// <summary>
        /// Two independent attempts per matching printer: calling Resume, and clearing WorkOffline
        /// then saving with Put; either one succeeding counts as success.
        /// </summary>
        public static bool SetOnline(string printerName, out string message)
        {
            bool didSomething = false;
            try
            {
                using (var s = new ManagementObjectSearcher($"SELECT * FROM Win32_Printer WHERE Name='{WqlEscape(printerName)}'"))
                using (var c = s.Get())
                {
                    foreach (ManagementObject p in c)
                    {
                        // Only a ReturnValue of 0 counts; a nonzero return or an exception leaves
                        // the flag unchanged and moves on to the next attempt.
                        try { if (Convert.ToUInt32(p.InvokeMethod("Resume", null, null)["ReturnValue"]) == 0) didSomething = true; } catch { }
                        // Put counts as success once it completes, even if the printer was already
                        // online.
                        try { p["WorkOffline"] = false; p.Put(); didSomething = true; } catch { }
                        p.Dispose();
                    }
                }
            }
            catch (Exception ex) { message = ex.Message; WriteLog("Set online failed: " + ex.Message, true); return false; }
            // With no matching printer both attempts are skipped, so a missing name ends up in
            // this failure message.
            message = didSomething ? printerName + " set online / resumed." : "Could not change online state (try Restart Spooler).";
            WriteLog(message, !didSomething);
            return didSomething;
        }

        /// <summary>
        /// Deletes the first matching queue; a missing printer returns false without trying the
        /// fallback.
        /// </summary>
        public static bool RemovePrinter(string printerName, out string message)
        {
            try
            {
                using (var s = new ManagementObjectSearcher($"SELECT * FROM Win32_Printer WHERE Name='{WqlEscape(printerName)}'"))
                using (var c = s.Get())
                {
                    foreach (ManagementObject p in c)
                    {
                        p.Delete();
                        p.Dispose();
                        message = "Removed printer " + printerName;
                        WriteLog(message);
                        return true;
                    }
                }
            }
            catch (Exception)
            {
                // fallback to elevated printui
                var code = RunElevated("rundll32.exe", $"printui.dll,PrintUIEntry /dl /n \"{printerName}\"", 30000);
                // The fallback's success rests solely on printui's exit code.
                message = code == 0 ? "Removed printer " + printerName : "Could not remove printer (run app as administrator).";
                WriteLog(message, code != 0);
                return code == 0;
            }
            message = "Printer not found"; return false;
        }

        /// <summary>One-click: cancel jobs → clear spool → set online → set default → report status.</summary>
        public static string AutoResolve(string printerName)
        {
            // Only steps that succeed add a line to the report; failed steps show up in the log
            // alone.
            var sb = new StringBuilder();
            sb.AppendLine($"🔧 Auto-resolve started for: {printerName}");
            WriteLog("Auto-resolve started for " + printerName);
            string m;
            if (CancelJobs(printerName, out m)) sb.AppendLine("• " + m);
            // Restarts the spooler and purges jobs for all printers, not just the one being
            // resolved.
            if (ClearStuckJobsAllPrinters(out m)) sb.AppendLine("• " + m);
            if (SetOnline(printerName, out m)) sb.AppendLine("• " + m);
            if (SetDefault(printerName, out m)) sb.AppendLine("• " + m);
            // Fresh query after all steps, so the reported status reflects their combined effect.
            var refreshed = GetInstalledPrinters().FirstOrDefault(x => x.Name.Equals(printerName, StringComparison.OrdinalIgnoreCase));
            string statusLine = refreshed == null ? "Printer no longer present." : "Current status: " + refreshed.StatusText;
            sb.AppendLine("• " + statusLine);
            sb.AppendLine("✅ Auto-resolve finished. Try a test print.");
            WriteLog("Auto-resolve finished for " + printerName);
            return sb.ToString();
        }

        // ---------------- helpers ----------------

        private static int RunElevated(string exe, string args, int timeoutMs)
        {
            try
            {
                // The runas verb needs UseShellExecute, which is why output cannot be redirected
                // and only the exit code comes back.
                var psi = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = exe,
                    Arguments = args,
                    UseShellExecute = true,
                    Verb = "runas",
                    WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
                };
                using (var p = System.Diagnostics.Process.Start(psi))
                {
                    if (p == null) return -1;
                    if (!p.WaitForExit(timeoutMs)) return -2;
                    return p.ExitCode;
                }
            }
            catch (Exception ex) { WriteLog("Elevated command failed: " + ex.Message, true); return -3; }
        }

        /// <summary>
        /// Runs the text through cmd /c so chained commands joined with &amp; work in one elevated
        /// process and one prompt.
        /// </summary>
        private static int RunElevatedCmd(string command, int timeoutMs)
        {
            return RunElevated("cmd.exe", "/c " + command, timeoutMs);
        }

        /// <summary>
        /// Null inputs become "", false or 0; AsBool and AsInt also return false or 0 when
        /// conversion throws, so one bad WMI value never aborts enumeration.
        /// </summary>
        private static string AsString(object o) { return o == null ? "" : o.ToString(); }
        private static bool AsBool(object o) { try { return o != null && Convert.ToBoolean(o); } catch { return false; } }
        private static int AsInt(object o) { try { return o == null ? 0 : Convert.ToInt32(o); } catch { return 0; } }
        /// <summary>
        /// Backslashes are doubled and quotes escaped with one, because WQL string literals treat
        /// backslash as the escape.
        /// </summary>
        private static string WqlEscape(string s) { return (s ?? "").Replace("\\", "\\\\").Replace("'", "\\'"); }
    }
}
