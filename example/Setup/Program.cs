using System;
using System.Collections;
using System.Configuration.Install;

namespace Setup
{
    // The setup host's part of the custom action, as Windows Installer plays it: the /key=value
    // arguments become the install context, then the installer class runs Install.
    class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            InstallDB.InstallerDB installer = new InstallDB.InstallerDB();
            installer.Context = new InstallContext();
            foreach (string arg in args)
            {
                int equals = arg.IndexOf('=');
                installer.Context.Parameters[arg.Substring(1, equals - 1)] = arg.Substring(equals + 1);
            }
            try
            {
                installer.Install(new Hashtable());
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }
    }
}
