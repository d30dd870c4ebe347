/*
 * Shows a fixed-size panel with an embedded WebBrowser that renders a styled "Pay Now" link to a
 * URL, and hands link clicks to Process.Start instead of navigating inside the control. The
 * constructor attaches the Navigating handler before calling UpdateUrl, and the handler and
 * UpdateUrl share currentUrl, so the URL that opens is the latest one UpdateUrl stored.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Security.Principal;
using System.Windows.Forms;

namespace DatabaseRecoverySuite
{
    public class CashfreeButton : Panel
    {
        private WebBrowser webBrowser;
        private string currentUrl;

        public CashfreeButton(string initialUrl)
        {
            this.Size = new Size(240, 70); 
            this.BackColor = Color.White;

            webBrowser = new WebBrowser
            {
                Dock = DockStyle.Fill,
                ScrollBarsEnabled = false,
                IsWebBrowserContextMenuEnabled = false,
                WebBrowserShortcutsEnabled = false,
                ScriptErrorsSuppressed = true
            };

            // Block internal navigation and open the link in the default browser
            webBrowser.Navigating += (s, e) =>
            {
                // Only addresses beginning with "http" are cancelled, so the non-http page load
                // caused by setting DocumentText is not blocked; clicking the link always matches.
                if (e.Url.ToString().StartsWith("http"))
                {
                    e.Cancel = true;
                    // Opens currentUrl rather than e.Url, and reports failures in a message box
                    // instead of letting them escape the event handler.
                    try { Process.Start(currentUrl); } catch (Exception ex) { MessageBox.Show("Failed to open link: " + ex.Message, "Error"); }
                }
            };

            this.Controls.Add(webBrowser);
            // Runs after the handler is attached and the browser is added, so currentUrl is set
            // before any click can reach the handler.
            UpdateUrl(initialUrl);
        }

        public void UpdateUrl(string newUrl)
        {
            currentUrl = newUrl;
            // Escape turns characters such as & and quotes into entities so the URL cannot end the
            // href attribute early; "a&b" becomes "a&amp;b".
            string safeUrl = System.Security.SecurityElement.Escape(currentUrl);
            string htmlContent = $@"
<!DOCTYPE html>
<html>
<head>
<meta http-equiv=""X-UA-Compatible"" content=""IE=edge"" />
<style>
  body {{ margin: 0; padding: 0; background-color: #ffffff; overflow: hidden; font-family: Arial, sans-serif; }}
  .button-container {{ 
    border: 1px solid black; 
    border-radius: 15px; 
    display: flex; 
    padding: 10px; 
    width: fit-content; 
    cursor: pointer; 
    background: #000000;
    text-decoration: none;
    box-sizing: border-box;
  }}
  .button-container:hover {{
    background: #222222;
  }}
  .text-container {{ 
    display: flex; 
    flex-direction: column; 
    align-items: center; 
    margin: 0 10px; 
    justify-content: center; 
  }}
  .logo-container {{ width: 40px; height: 40px; }}
  .seconday-logo-container {{ width: 16px; height: 16px; vertical-align: middle; }}
  a {{ text-decoration: none; }}
</style>
</head>
<body>
  <a href=""{safeUrl}"" target=""_parent"">
    <div class=""button-container"">
      <div>
        <img src=""https://cashfreelogo.cashfree.com/cashfreepayments/logosvgs/Group_4355.svg"" alt=""logo"" class=""logo-container"">
      </div>
      <div class=""text-container"">
        <div style=""color: #fff; margin-bottom: 5px; font-size: 14px; font-weight: bold;"">Pay Now</div>
        <div style=""color: #fff; font-size: 10px;"">
            <span>Powered By Cashfree</span>
            <img src=""https://cashfreelogo.cashfree.com/cashfreepayments/logosvgs/Group_4355.svg"" alt=""logo"" class=""seconday-logo-container"">
        </div>
      </div>
    </div>
  </a>
</body>
</html>";
            // Each call replaces the whole page; doubled braces in the interpolated string produce
            // literal CSS braces.
            webBrowser.DocumentText = htmlContent;
        }
    }
}
