// Stand-in for Microsoft's download servers: a static file server on 127.0.0.1 that serves the
// files of one folder (the setup stand-ins) by name, e.g. http://127.0.0.1:8090/SetupStandIn.exe.
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace DownloadHost
{
    public class FileHost
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string folder;

        public FileHost(int port, string folder)
        {
            this.folder = folder;
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop() { listener.Close(); }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); } catch { return; }
                string path = Path.Combine(folder, Path.GetFileName(Uri.UnescapeDataString(ctx.Request.Url.AbsolutePath)));
                try
                {
                    if (!File.Exists(path)) { ctx.Response.StatusCode = 404; continue; }
                    byte[] data = File.ReadAllBytes(path);
                    ctx.Response.ContentType = "application/octet-stream";
                    ctx.Response.ContentLength64 = data.Length;
                    ctx.Response.OutputStream.Write(data, 0, data.Length);
                }
                finally { ctx.Response.Close(); }
            }
        }

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8090;
            string folder = args.Length > 1 ? args[1] : AppDomain.CurrentDomain.BaseDirectory;
            new FileHost(port, folder);
            Console.WriteLine("Download host on http://127.0.0.1:" + port + "/ serving " + folder);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
