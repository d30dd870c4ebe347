/*
 * Exercises PrinterManager's queue and device jobs directly, and the resolver window through a
 * Driver, against the CUPS print system. The USB device list is the file named by the USB_PRINTERS
 * environment variable. PlugIn rewrites it with one tab-separated line per device, and the third
 * field is read back as the device name and the fourth as its port. Tests that add queues give
 * them random names and remove them at the end, and tests that change the default printer set it
 * back to the PDF queue with lpadmin.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using DatabaseRecoverySuite;
using Xunit;

namespace DataRepairPro.Tests
{
    /// <summary>The printer resolver's jobs through PrinterManager, on CUPS with the WMI, command and USB printer stand-ins.</summary>
    public class PrinterTests
    {
        /// <summary>
        /// With no arguments the file is written empty, which means no device is plugged in.
        /// </summary>
        private static void PlugIn(params string[] devices) { File.WriteAllLines(Environment.GetEnvironmentVariable("USB_PRINTERS"), devices); }

        private static string NewQueue()
        {
            // Queue names are unique per run, so parallel or repeated tests do not collide.
            string name = "Test_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // "Test_" is five characters long, so the port is USB0 followed by the first two hex
            // digits: Test_3fa2c9d1 gets USB03f.
            Assert.True(PrinterManager.InstallGenericPrinter(name, "USB0" + name.Substring(5, 2), out _));
            return name;
        }

        /// <summary>
        /// Returns null when no queue has that name, which the removal test relies on.
        /// </summary>
        private static InstalledPrinter Printer(string name) { return PrinterManager.GetInstalledPrinters().FirstOrDefault(p => p.Name == name); }

        /// <summary>
        /// Runs the command through sh -c and waits for it to exit. The exit code is not checked,
        /// and the command is wrapped in double quotes, so it must not contain any itself.
        /// </summary>
        private static void Sh(string command)
        {
            using (var p = Process.Start(new ProcessStartInfo("sh", "-c \"" + command + "\"") { UseShellExecute = false })) p.WaitForExit();
        }

        [Fact]
        public void ResolverWindowListsCupsPrintersAndUsbDevices()
        {
            PlugIn("HP_LaserJet_1020\t7&1\tHP_LaserJet_1020\tUSB001");
            using (var d = new Driver())
            {
                d.License();
                d.Call("OpenPrinterResolver");
                var f = Driver.WaitFor<PrinterResolverForm>();
                // Layout check: the top-docked toolbar panel must end exactly where the table
                // layout begins.
                Assert.True(Driver.OnUi(() => f.Controls.OfType<Panel>().Single(p => p.Dock == DockStyle.Top).Bottom == f.Controls.OfType<TableLayoutPanel>().Single().Top), "the body starts below the toolbar");
                // Both lists fill in the background, so each one is polled until the PDF queue and
                // the plugged-in device appear.
                Driver.WaitUntil(() => Driver.All(f).OfType<DataGridView>().First().Rows.Cast<DataGridViewRow>().Any(r => ((string)r.Cells[0].Value).EndsWith("PDF")), "CUPS printers");
                Driver.WaitUntil(() => Driver.All(f).OfType<ListBox>().First().Items.Cast<string>().Any(i => i.StartsWith("HP_LaserJet_1020  →  USB001")), "USB device");
            }
        }

        [Fact]
        public void AutoInstallAddsAQueueOnceThenReportsItInstalledOrNoDevice()
        {
            // The queue name doubles as the device name, and the port is USB9 followed by two
            // characters of the random suffix.
            string name = "Brother_" + Guid.NewGuid().ToString("N").Substring(0, 6);
            PlugIn($"Brother\t{name}\t{name}\tUSB9{name.Substring(8, 2)}");
            Assert.Contains("1 newly installed", PrinterManager.AutoInstallUsbPrinters());
            var p = Printer(name);
            Assert.Equal("Generic / Text Only", p.DriverName);
            Assert.StartsWith("USB9", p.PortName);
            // A second run on the same device must not install a second queue.
            Assert.Contains("already installed", PrinterManager.AutoInstallUsbPrinters());
            PlugIn();
            // With an empty device file, the same call reports that no device was found.
            Assert.StartsWith("No USB printer detected", PrinterManager.AutoInstallUsbPrinters());
            PrinterManager.RemovePrinter(name, out _);
        }

        [Fact]
        public void RescanFindsAPrinterPluggedInSinceTheLastScan()
        {
            PlugIn();
            Assert.Empty(PrinterManager.DetectUsbPrinterDevices());
            PlugIn("Epson\t1\tEpson_LX350\tUSB002");
            // The device is written after an empty detection, so finding it proves the rescan
            // refreshed the list. Single also requires exactly one device.
            PrinterManager.RescanDevices();
            Assert.Equal("Epson_LX350", PrinterManager.DetectUsbPrinterDevices().Single().FriendlyName);
        }

        [Fact]
        public void RestartSpoolerBringsCupsBack()
        {
            Assert.True(PrinterManager.RestartSpooler(out string message), message);
            // After the restart, the PDF queue must be listed again.
            Assert.Contains(PrinterManager.GetInstalledPrinters(), p => p.Name == "PDF");
        }

        [Fact]
        public void TestPrintWritesAPdf()
        {
            string folder = Path.Combine(Environment.GetEnvironmentVariable("HOME"), "PDF");
            // Counts the PDFs that already exist, since earlier runs may have left some.
            int before = Directory.Exists(folder) ? Directory.GetFiles(folder, "*.pdf").Length : 0;
            Assert.True(PrinterManager.PrintTestPage("PDF", out string message), message);
            // Printing finishes after the call returns, so the test waits for the count to rise.
            Driver.WaitUntil(() => Directory.Exists(folder) && Directory.GetFiles(folder, "*.pdf").Length > before, "test page PDF");
        }

        [Fact]
        public void SetDefaultSetOnlineAndClearQueue()
        {
            string name = NewQueue();
            Assert.True(PrinterManager.SetDefault(name, out _));
            Assert.True(Printer(name).IsDefault);

            // cupsdisable stops the queue, which then shows as offline, so the single job sent
            // with lp stays in it.
            Sh($"cupsdisable {name}; echo job | lp -d {name}");
            var p = Printer(name);
            Assert.True(p.WorkOffline);
            Assert.Equal(1, p.JobCount);
            Assert.True(PrinterManager.CancelJobs(name, out _));
            Assert.Equal(0, Printer(name).JobCount);
            Assert.True(PrinterManager.SetOnline(name, out _));
            Assert.False(Printer(name).WorkOffline);
            // The default printer goes back to PDF before the queue is removed.
            Sh("lpadmin -d PDF");
            PrinterManager.RemovePrinter(name, out _);
        }

        [Fact]
        public void AutoFixReportsItsStepsAndRemoveDeletesTheQueue()
        {
            string name = NewQueue();
            // The queue is disabled first so that AutoResolve has something to fix.
            Sh($"cupsdisable {name}");
            string report = PrinterManager.AutoResolve(name);
            // Each of these lines must appear in the report, in any order, ending in a Ready
            // status.
            foreach (var step in new[] { "Cancelled all jobs on " + name, "Print queues cleared and spooler restarted.", name + " set online / resumed.", name + " is now the default printer.", "Current status: 🟢 Ready" })
                Assert.Contains(step, report);
            Sh("lpadmin -d PDF");
            Assert.True(PrinterManager.RemovePrinter(name, out _));
            Assert.Null(Printer(name));
        }
    }
}
