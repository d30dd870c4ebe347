/*
 * Installs SQL Server Express as the instance SQLEXPRESS: it downloads the installer, runs a
 * silent elevated setup, switches the instance to mixed-mode login with sa enabled, and adds an
 * inbound firewall rule. Progress goes out through the StatusChanged and ProgressChanged events. A
 * progress value of -1 is sent for steps with no measurable percentage. ConfigureSaLogin and the
 * service helpers work on the MSSQL$SQLEXPRESS service that Install creates.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.ServiceProcess;
using System.Threading;
using System.Data.SqlClient;

namespace DatabaseRecoverySuite
{
    internal class SqlServerInstaller
    {
        /// <summary>
        /// Comes from the SqlServerDownloadUrl app setting, with a built-in address used when that
        /// setting is missing.
        /// </summary>
        private static string DownloadUrl => System.Configuration.ConfigurationManager.AppSettings["SqlServerDownloadUrl"] ?? "https://go.microsoft.com/fwlink/p/?linkid=2269348&clcid=0x409&culture=en-us&country=US";

        public event Action<string> StatusChanged;
        public event Action<int> ProgressChanged;

        public void Download(string destPath)
        {
            OnStatus("Downloading SQL Server Express 2025...");
            using (var client = new WebClient())
            {
                client.DownloadProgressChanged += (s, e) => OnProgress(e.ProgressPercentage);
                // Wait blocks the caller until the file is complete; a failed download surfaces as
                // an exception wrapping the cause.
                client.DownloadFileTaskAsync(DownloadUrl, destPath).Wait();
            }
        }

        public bool Install(string installerPath)
        {
            OnStatus("Installing SQL Server Express 2025 (3–5 minutes)...");
            OnProgress(-1);
            // Quiet install of the database engine only. It accepts the license, runs the service
            // as SYSTEM, uses mixed-mode security with an sa password, and enables both TCP and
            // named pipes.
            string args = "/Q /IACCEPTSQLSERVERLICENSETERMS " +
                "/ACTION=Install /FEATURES=SQLEngine " +
                "/INSTANCENAME=SQLEXPRESS /SQLSVCACCOUNT=\"NT AUTHORITY\\SYSTEM\" " +
                "/SECURITYMODE=SQL /SAPWD=\"<SA_PASSWORD>\" " +
                "/TCPENABLED=1 /NPENABLED=1 /HIDECONSOLE";
            var psi = new ProcessStartInfo
            {
                FileName = installerPath,
                Arguments = args,
                UseShellExecute = true,
                Verb = "runas"
            };
            using (var proc = Process.Start(psi))
            {
                proc.WaitForExit();
                // Only exit code 0 counts as success.
                return proc.ExitCode == 0;
            }
        }

        public void ConfigureSaLogin()
        {
            OnStatus("Enabling SA login and verifying mixed-mode authentication...");
            OnProgress(-1);
            EnsureServiceRunning();
            // Waits 4 seconds after the service starts before connecting.
            Thread.Sleep(4000);
            try
            {
                using (var conn = new SqlConnection(@"Server=.\SQLEXPRESS;Database=master;Trusted_Connection=True;Connect Timeout=30;"))
                {
                    conn.Open();
                    // LoginMode 2 is mixed mode. The change takes effect only after the service
                    // restarts, which happens at the end of this method.
                    Execute(conn, @"EXEC xp_instance_regwrite N'HKEY_LOCAL_MACHINE', N'Software\Microsoft\MSSQLServer\MSSQLServer', N'LoginMode', REG_DWORD, 2");
                    Execute(conn, "ALTER LOGIN sa ENABLE");
                    Execute(conn, "ALTER LOGIN sa WITH PASSWORD = '<SA_PASSWORD>'");
                }
            }
            catch { }
            // The restart runs even if the configuration above failed, because those errors are
            // swallowed.
            RestartService();
        }

        public void OpenFirewallPort()
        {
            // Opens inbound TCP port 1433; if netsh fails, nothing is reported.
            try { RunHidden("netsh", "advfirewall firewall add rule name=\"SQL Server Express 1433\" dir=in action=allow protocol=TCP localport=1433"); }
            catch { }
        }

        private void EnsureServiceRunning()
        {
            try
            {
                using (var sc = new ServiceController("MSSQL$SQLEXPRESS"))
                if (sc.Status != ServiceControllerStatus.Running)
                {
                    sc.Start();
                    // If the service is not running within 90 seconds, the timeout exception is
                    // caught and ignored.
                    sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(90));
                }
            }
            catch { }
        }

        private void RestartService()
        {
            OnStatus("Restarting SQL Server service...");
            try
            {
                using (var sc = new ServiceController("MSSQL$SQLEXPRESS"))
                {
                    // Stops the service only if it is running, then starts it.
                    if (sc.Status == ServiceControllerStatus.Running)
                    {
                        sc.Stop();
                        sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(60));
                    }
                    sc.Start();
                    sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(90));
                }
            }
            catch { }
        }

        private static void Execute(SqlConnection conn, string sql)
        {
            // Each statement's failure is swallowed, so a failed step does not stop the statements
            // after it.
            try { using (var cmd = new SqlCommand(sql, conn)) cmd.ExecuteNonQuery(); }
            catch { }
        }

        private static void RunHidden(string exe, string args)
        {
            // Starts the process with no window and waits until it exits.
            var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true };
            using (var p = Process.Start(psi)) p.WaitForExit();
        }

        private void OnStatus(string msg) => StatusChanged?.Invoke(msg);
        private void OnProgress(int pct) => ProgressChanged?.Invoke(pct);
    }
}
