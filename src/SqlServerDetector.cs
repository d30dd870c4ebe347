/*
 * Checks whether a SQLEXPRESS instance and SQL Server Management Studio are present on this
 * machine, and whether the instance's service is running. Every check swallows its own errors, so
 * these methods return false instead of throwing.
 */
using System;
using System.Data.SqlClient;
using Microsoft.Win32;
using System.ServiceProcess;

namespace DatabaseRecoverySuite
{
    internal static class SqlServerDetector
    {
        /// <summary>
        /// Tries three tests in order and returns true at the first success: the instance registry
        /// entry, then the service, then a live connection.
        /// </summary>
        public static bool IsSqlExpressInstalled()
        {
            // Checks both the native registry view and the WOW6432Node view, so a 32-bit or 64-bit
            // registration is found either way.
            var regPaths = new[] {
                @"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL",
                @"SOFTWARE\WOW6432Node\Microsoft\Microsoft SQL Server\Instance Names\SQL"
            };
            foreach (var path in regPaths)
            {
                try
                {
                    using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(path))
                        if (key?.GetValue("SQLEXPRESS") != null) return true;
                }
                catch { }
            }
            try
            {
                // Reading Status throws when no service has this name, so getting past that line
                // proves the service exists, whatever state it is in.
                using (var sc = new ServiceController("MSSQL$SQLEXPRESS"))
                {
                    var status = sc.Status;
                    return true;
                }
            }
            catch { }
            try
            {
                // A Windows-authenticated login to master, which waits at most 5 seconds for the
                // connection.
                using (var conn = new SqlConnection(@"Server=.\SQLEXPRESS;Database=master;Trusted_Connection=True;Connect Timeout=5;"))
                { conn.Open(); return true; }
            }
            catch { }
            return false;
        }

        public static bool IsSsmsInstalled()
        {
            var uninstallPaths = new[] {
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
            };
            foreach (var path in uninstallPaths)
            {
                try
                {
                    using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(path))
                    {
                        if (key == null) continue;
                        // Looks for any installed program whose DisplayName contains the
                        // Management Studio name; unreadable entries are skipped.
                        foreach (var sub in key.GetSubKeyNames())
                        {
                            try
                            {
                                using (var app = key.OpenSubKey(sub))
                                {
                                    var name = app?.GetValue("DisplayName") as string;
                                    if (name != null && name.Contains("SQL Server Management Studio"))
                                        return true;
                                }
                            }
                            catch { }
                        }
                    }
                }
                catch { }
            }
            // A fallback that looks for Ssms.exe in the default install folders for versions 18
            // through 21.
            for (int v = 18; v <= 21; v++)
                if (System.IO.File.Exists($@"C:\Program Files (x86)\Microsoft SQL Server Management Studio {v}\Common7\IDE\Ssms.exe"))
                    return true;
            return false;
        }

        public static bool IsSqlExpressRunning()
        {
            try
            {
                // A missing service or any other error gives false.
                using (var sc = new ServiceController("MSSQL$SQLEXPRESS"))
                    return sc.Status == ServiceControllerStatus.Running;
            }
            catch { return false; }
        }
    }
}
