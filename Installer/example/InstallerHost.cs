using System;
using System.Collections;
using System.Configuration.Install;

namespace InstallerHost
{
    /// <summary>
    /// Does Windows Installer's part for the custom action: Install, then Commit or, when Install
    /// throws, Rollback; Uninstall on removal.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            Installer.Installer1 installer = new Installer.Installer1();
            installer.Context = new InstallContext();
            IDictionary state = new Hashtable();

            try
            {
                if (args.Length == 1 && args[0] == "install")
                {
                    try
                    {
                        installer.Install(state);
                    }
                    catch (Exception)
                    {
                        installer.Rollback(state);
                        throw;
                    }
                    installer.Commit(state);
                    Console.WriteLine("Installed.");
                }
                else if (args.Length == 1 && args[0] == "uninstall")
                {
                    installer.Uninstall(state);
                    Console.WriteLine("Uninstalled.");
                }
                else
                {
                    Console.WriteLine("Usage: InstallerHost.exe install|uninstall");
                    return 2;
                }
            }
            catch (Exception exc)
            {
                Console.WriteLine("Failed: " + exc.Message);
                return 1;
            }
            return 0;
        }
    }
}
