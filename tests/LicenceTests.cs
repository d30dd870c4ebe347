/*
 * Checks the payment gate on premium actions. An unpaid order keeps the payment form open, while a
 * paid one runs the action and writes a licence that a new main window reads back. Cancelling runs
 * nothing. Once the free-use count in the per-user file reaches its limit, a premium feature asks
 * for payment while other features keep showing the ad.
 */
using System;
using System.IO;
using System.Windows.Forms;
using DatabaseRecoverySuite;
using Xunit;

namespace DataRepairPro.Tests
{
    public class LicenceTests
    {
        private static string LicenseFile => Driver.LicenseFile;

        [Fact]
        public void UnpaidOrderKeepsDialogOpenThenPaidOrderRunsActionAndLicenses()
        {
            // Without a licence file the window starts unlicensed, so the guarded action opens the
            // payment form.
            File.Delete(LicenseFile);
            using (var d = new Driver())
            {
                Assert.Contains("Not Licensed", Driver.Get<Label>(d.Form, "lblLicenseStatus").Text);
                d.Call("OpenOfflineRecovery");
                var pay = Driver.WaitFor<PaymentForm>();
                Driver.Type(pay, t => true, "order-unpaid-1");
                Driver.Click(pay, "Verify Payment");
                Assert.Contains("Order status: ACTIVE", Driver.Answer("Order status"));
                Assert.True(Driver.OnUi(() => pay.Visible));
                Assert.False(File.Exists(LicenseFile));

                // Once the order is marked paid, the same Verify click opens the guarded action
                // and writes a licence file that begins with the order id.
                Driver.Cashfree.MarkPaid("order-unpaid-1");
                Driver.Click(pay, "Verify Payment");
                Driver.WaitFor<OfflineRecoveryForm>();
                Assert.StartsWith("order-unpaid-1|1199.00|", File.ReadAllText(LicenseFile));
            }
            // A second window reads the saved licence at start-up.
            using (var d = new Driver())
            {
                Assert.True(Driver.Get<bool>(d.Form, "isDatabaseLicensed"));
                Assert.Contains("Licensed — 30 days remaining", Driver.Get<Label>(d.Form, "lblLicenseStatus").Text);
            }
        }

        [Fact]
        public void CancelledPaymentRunsNothingAndSavesNoLicence()
        {
            File.Delete(LicenseFile);
            using (var d = new Driver())
            {
                d.Call("OpenOfflineRecovery");
                Driver.Click(Driver.WaitFor<PaymentForm>(), "Cancel");
                d.WaitLog("Payment cancelled or not completed. Action aborted.");
                Assert.False(File.Exists(LicenseFile));
                Assert.False(Driver.Get<bool>(d.Form, "isDatabaseLicensed"));
            }
        }
    
        private static string FreeUsesFile => Path.Combine(Driver.Home, "config", "DatabaseRecoveryTool_FreeUses.dat");

        [Fact]
        public void PremiumFeatureAfterFifteenFreeUsesAsksForPaymentWhileOthersKeepTheAd()
        {
            File.Delete(LicenseFile);
            // A count of 15 in the free-use file puts the user at the limit the message names.
            File.WriteAllText(FreeUsesFile, "15");
            using (var d = new Driver())
            {
                bool ran = false;
                // Invoke runs on the UI thread here because it sits inside Post, and the flag
                // shows whether the feature ran.
                Driver.Post(() => d.Invoke("ShowFreeAdAndProceed", new Action(() => ran = true), "SQL to Access (.mdb)"));
                Driver.Answer("exhausted the 15 free ad-supported uses");
                Driver.Click(Driver.WaitFor<PaymentForm>(), "Cancel");
                d.WaitLog("Payment cancelled");
                Assert.False(ran);

                Driver.Post(() => d.Invoke("ShowFreeAdAndProceed", new Action(() => ran = true), "Backup Database"));
                Driver.WaitForm(f => f.Text.Contains("Free Feature — Backup Database"), "ad dialog");
            }
            // The count file is removed so later tests do not start at the limit.
            File.Delete(FreeUsesFile);
        }
    }
}
