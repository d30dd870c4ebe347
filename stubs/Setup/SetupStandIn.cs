// Stand-in for the SQL Server Express setup program and the SSMS setup program, as the download
// host serves them. SQL Server's arguments (/Q /IACCEPTSQLSERVERLICENSETERMS /ACTION=Install …)
// register instance SQLEXPRESS as SQL Server's setup does; SSMS's (/install /quiet /norestart)
// write its Uninstall entry. Both go to Mono's registry. Anything else exits 1.
using System;
using System.Linq;
using Microsoft.Win32;

namespace SetupStandIn
{
    public static class Setup
    {
        public static int Main(string[] args)
        {
            Func<string, bool> has = a => args.Any(x => x.Equals(a, StringComparison.OrdinalIgnoreCase));
            if (has("/IACCEPTSQLSERVERLICENSETERMS") && has("/ACTION=Install"))
            {
                using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL"))
                    key.SetValue("SQLEXPRESS", "MSSQL16.SQLEXPRESS");
                Console.WriteLine("SQL Server Express instance SQLEXPRESS installed.");
                return 0;
            }
            if (has("/install") && has("/quiet"))
            {
                using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\SSMS"))
                    key.SetValue("DisplayName", "SQL Server Management Studio 21");
                Console.WriteLine("SQL Server Management Studio installed.");
                return 0;
            }
            Console.Error.WriteLine("Setup: missing or unknown arguments.");
            return 1;
        }
    }
}
