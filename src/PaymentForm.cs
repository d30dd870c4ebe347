using System;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.IO;
using System.Net;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace DatabaseRecoverySuite
{
    /// <summary>
    /// Licence payment dialog: shows the price, a UPI QR code and the Cashfree "Pay Now" badge,
    /// then checks the order id the user enters against Cashfree's Payment Gateway API. Only a
    /// PAID order closes it with OK.
    /// </summary>
    public class PaymentForm : Form
    {
        private readonly TextBox txtOrderId;

        /// <summary>
        /// Set only after the API reports PAID; both stay null when the dialog is cancelled or
        /// closed.
        /// </summary>
        public string VerifiedOrderId { get; private set; }
        public string VerifiedAmount { get; private set; }

        public PaymentForm(string actionName)
        {
            Text = "Secure Payment — Data Repair Pro License";
            Size = new Size(480, 470);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false; MinimizeBox = false;
            BackColor = Color.FromArgb(240, 243, 246);
            Font = new Font("Segoe UI", 9f);

            Controls.Add(new Label { Text = "🔒 License required for: " + actionName, Location = new Point(16, 14), Size = new Size(440, 20), Font = new Font("Segoe UI", 10f, FontStyle.Bold), ForeColor = Color.FromArgb(0, 90, 158) });
            Controls.Add(new Label { Text = "Premium License — ₹1199 for 30 days", Location = new Point(16, 38), Size = new Size(440, 20), ForeColor = Color.FromArgb(150, 60, 0) });
            Controls.Add(new QrCodePanel { Location = new Point(16, 66), Size = new Size(180, 180) });
            Controls.Add(new CashfreeButton(ConfigurationManager.AppSettings["CashfreePaymentLink"]) { Location = new Point(216, 66) });
            Controls.Add(new Label { Text = "Scan the UPI code or click Pay Now. After paying, enter your Cashfree order id and click Verify Payment.", Location = new Point(216, 146), Size = new Size(240, 100) });
            Controls.Add(new Label { Text = "Cashfree Order ID:", Location = new Point(16, 262), AutoSize = true });
            txtOrderId = new TextBox { Location = new Point(16, 284), Size = new Size(440, 24), BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
            Controls.Add(txtOrderId);

            Button verify = new Button { Text = "Verify Payment", Location = new Point(16, 326), Size = new Size(160, 34), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(16, 124, 65), ForeColor = Color.White, Font = new Font("Segoe UI", 9f, FontStyle.Bold) };
            verify.FlatAppearance.BorderSize = 0;
            // Verify has no DialogResult, so a click keeps the dialog open until VerifyPayment
            // sets OK.
            verify.Click += (s, e) => VerifyPayment();
            Button cancel = new Button { Text = "Cancel", Location = new Point(186, 326), Size = new Size(120, 34), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(108, 117, 125), ForeColor = Color.White, DialogResult = DialogResult.Cancel };
            cancel.FlatAppearance.BorderSize = 0;
            Controls.AddRange(new Control[] { verify, cancel });
            // Enter runs the same check as clicking Verify Payment.
            AcceptButton = verify;
            CancelButton = cancel;
        }

        private void VerifyPayment()
        {
            string orderId = txtOrderId.Text.Trim();
            // Trimmed first, so an id of only spaces counts as empty.
            if (orderId.Length == 0)
            {
                MessageBox.Show("Please enter your Cashfree order id.", "Order ID Required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            try
            {
                // TrimEnd avoids a double slash when the base ends in '/'. Escaping keeps an id
                // containing '/' or '?' inside one path segment.
                var req = (HttpWebRequest)WebRequest.Create(ConfigurationManager.AppSettings["CashfreeApiBase"].TrimEnd('/') + "/orders/" + Uri.EscapeDataString(orderId));
                req.Headers["x-client-id"] = ConfigurationManager.AppSettings["CashfreeClientId"];
                req.Headers["x-client-secret"] = ConfigurationManager.AppSettings["CashfreeClientSecret"];
                // The order_status and order_amount keys read below come from this API version's
                // order shape.
                req.Headers["x-api-version"] = "2023-08-01";
                req.Accept = "application/json";
                // 20000 ms is 20 s. The request blocks the UI thread until it answers or times
                // out.
                req.Timeout = 20000;
                Dictionary<string, object> order;
                // A non-success status such as 404 throws a WebException here, which the catch
                // below reports.
                using (var resp = req.GetResponse())
                using (var reader = new StreamReader(resp.GetResponseStream()))
                    order = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
                // A response without order_status throws KeyNotFoundException, which is also
                // reported below.
                string status = Convert.ToString(order["order_status"]);
                // This is an exact, case-sensitive match. Any other status leaves the dialog open
                // so the user can retry.
                if (status != "PAID")
                {
                    MessageBox.Show("Payment not completed yet. Order status: " + status, "Payment Pending", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                VerifiedOrderId = orderId;
                // InvariantCulture keeps '.' as the decimal separator whatever the user's locale.
                VerifiedAmount = Convert.ToString(order["order_amount"], System.Globalization.CultureInfo.InvariantCulture);
                // Setting DialogResult on a modal form closes it.
                DialogResult = DialogResult.OK;
            }
            catch (Exception ex)
            {
                // Network, HTTP, parse and missing-setting failures all land here and leave the
                // dialog open.
                MessageBox.Show("Could not verify the payment:\n" + ex.Message, "Verification Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
