/*
 * Downloads the SQL Server Management Studio installer and runs it silently with elevation,
 * reporting progress through events in the same way as SqlServerInstaller. The download address
 * comes from the SsmsDownloadUrl app setting, with a built-in default.
 */
using System;
using System.Diagnostics;
using System.Net;

namespace DatabaseRecoverySuite
{
    internal class SsmsInstaller
    {
        private static string DownloadUrl => System.Configuration.ConfigurationManager.AppSettings["SsmsDownloadUrl"] ?? "https://aka.ms/ssmsfullsetup";

        public event Action<string> StatusChanged;
        public event Action<int> ProgressChanged;

        public void Download(string destPath)
        {
            OnStatus("Downloading SQL Server Management Studio (~650 MB)...");
            using (var client = new WebClient())
            {
                client.DownloadProgressChanged += (s, e) => OnProgress(e.ProgressPercentage);
                client.DownloadFileTaskAsync(DownloadUrl, destPath).Wait();
            }
        }

        public bool Install(string installerPath, out bool restartRequired)
        {
            OnStatus("Installing SSMS (5–10 minutes)...");
            OnProgress(-1);
            // A quiet install that suppresses any reboot, so the caller has to decide about
            // restarting.
            var psi = new ProcessStartInfo
            {
                FileName = installerPath,
                Arguments = "/install /quiet /norestart",
                UseShellExecute = true,
                Verb = "runas"
            };
            using (var proc = Process.Start(psi))
            {
                proc.WaitForExit();
                // Exit code 3010 means the install succeeded but needs a reboot, so it counts as
                // success and also sets restartRequired. Any other non-zero code is a failure.
                restartRequired = proc.ExitCode == 3010;
                return proc.ExitCode == 0 || proc.ExitCode == 3010;
            }
        }

        private void OnStatus(string msg) => StatusChanged?.Invoke(msg);
        private void OnProgress(int pct) => ProgressChanged?.Invoke(pct);
    }
}
