// Stand-in for the WebView2 control and its Core (the Edge renderer), which these machines lack.
// It shows the page it is pointed at plainly: the page's title and its text without tags, read
// from the file the URI names (a file URI, or https://host/... through a folder mapping).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

    public class CoreWebView2EnvironmentOptions { }

    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            // Returns at once and ignores all three arguments, unlike WebView2, which starts a
            // browser process and uses the folders given.
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsScriptEnabled { get; set; } = true;
    }

    public class CoreWebView2
    {
        private readonly Dictionary<string, string> folders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Action<string, string> show;

        internal CoreWebView2(Action<string, string> show) { this.show = show; }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            // accessKind is ignored, while WebView2 applies it to the mapped resources.
            folders[hostName] = folderPath;
        }

        public void Navigate(string uri)
        {
            var u = new Uri(uri);
            // Only file URIs and mapped host names are read. Any other address, such as a live web
            // site that WebView2 would load, shows Page not found, and no script runs whatever
            // Settings says.
            string path = u.IsFile ? u.LocalPath : folders.TryGetValue(u.Host, out var folder) ? Path.Combine(folder, Uri.UnescapeDataString(u.AbsolutePath).TrimStart('/')) : null;
            if (path == null || !File.Exists(path)) { show("Page not found", uri + " could not be found."); return; }
            string html = File.ReadAllText(path);
            string title = Regex.Match(html, @"<title[^>]*>(.*?)</title>", RegexOptions.Singleline | RegexOptions.IgnoreCase).Groups[1].Value;
            string text = Regex.Replace(html, @"<(script|style|title|head)\b.*?</\1>", " ", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"<(br|p|div|tr|h\d|li|section|table)\b[^>]*>", "\n", RegexOptions.IgnoreCase);
            text = WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]+>", " "));
            text = Regex.Replace(Regex.Replace(text, @"[ \t\r]+", " "), @"\s*\n[\s\n]*", "\r\n").Trim();
            show(WebUtility.HtmlDecode(title).Trim(), text);
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private readonly Label title = new Label { Dock = DockStyle.Top, Height = 26, Font = new Font(FontFamily.GenericSansSerif, 11f, FontStyle.Bold) };
        private readonly TextBox body = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = Color.White };
        private Uri source;

        public WebView2()
        {
            Controls.Add(body);
            Controls.Add(title);
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2((t, text) => { title.Text = t; body.Text = text; });
            return Task.CompletedTask;
        }

        public Uri Source
        {
            get { return source; }
            set { source = value; EnsureCoreWebView2Async(); CoreWebView2.Navigate(value.AbsoluteUri); }
        }
    }
}
