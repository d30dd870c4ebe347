/*
 * Covers the offline raw scan of a damaged data file and the user guide window. The scan test
 * builds a small byte file, picks it through the file dialog, runs the scan, and compares every
 * grid row as its cell values joined by spaces.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DatabaseRecoverySuite;
using Xunit;

namespace DataRepairPro.Tests
{
    public class JobTests
    {
        [Fact]
        public void OfflineRawScanListsTextRunsWithOffsets()
        {
            string file = Path.Combine(Driver.Home, "damaged.mdf");
            // Bytes 16 to 41 hold a 26-character text and byte 42 ends it; a five-character run
            // starts at 48 and is ended at 53. The expected grid has one row, offset 16 shown as
            // 0x00000010 with length 26, so the short run must not be listed.
            var bytes = new byte[64];
            System.Text.Encoding.ASCII.GetBytes("CustomerName=Alice Johnson").CopyTo(bytes, 16);
            bytes[42] = 1;
            System.Text.Encoding.ASCII.GetBytes("short").CopyTo(bytes, 48);
            bytes[53] = 2;
            File.WriteAllBytes(file, bytes);
            using (var d = new Driver())
            {
                d.License();
                d.Call("OpenOfflineRecovery");
                var scan = Driver.WaitFor<OfflineRecoveryForm>();
                Driver.Click(scan, "Browse...");
                Driver.ChooseFile(file);
                Driver.WaitUntil(() => Driver.All(scan).OfType<TextBox>().First().Text == file, "chosen file");
                Driver.Click(scan, "Start Scan");
                Driver.WaitUntil(() => Driver.All(scan).OfType<Label>().Any(l => l.Text == "Scan complete."), "scan");
                var rows = Driver.OnUi(() => Driver.All(scan).OfType<DataGridView>().First().Rows.Cast<DataGridViewRow>()
                    .Select(r => string.Join(" ", r.Cells.Cast<DataGridViewCell>().Select(c => c.Value))).ToList());
                Assert.Equal(new[] { "0x00000010 26 CustomerName=Alice Johnson" }, rows);
            }
        }

        [Fact]
        public void UserGuideOpens()
        {
            using (var d = new Driver())
            {
                d.Call("OpenUserGuide");
                Assert.Contains("User Guide", Driver.WaitFor<UserGuideForm>().Text);
            }
        }
    }
}
