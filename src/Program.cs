/*
 * Starts the driver installer: an optional numeric first argument picks the install type (0 when
 * absent or unparsable), then one form extracts, runs and cleans up in that order.
 */
using System;
using System.Windows.Forms;

namespace Escort.DriverInstall
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            int iInstallType = 0; //INSTALL_TYPE.INSTALL

            //1:uninstall
            if ((args != null) && (args.Length > 0))
            {
                try
                {
                    // For example "1" gives 1 (uninstall), while "abc" throws and falls back to 0.
                    iInstallType = Convert.ToInt32(args[0]);
                }
                catch (Exception) { iInstallType = 0; }
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            frmInstall objInstall = new frmInstall();
            objInstall.Run(iInstallType);
            objInstall.Clean();
        }
    
    }
}
