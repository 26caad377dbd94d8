/*
 * Extracts the embedded dpinst installer and two driver packages from resources into an
 * ESCORT\DriverInstallation folder on the application's drive, runs dpinst through cmd to install
 * or uninstall each package, and then deletes that folder. The constructor does the extraction and
 * sets m_bExtracted only when every write succeeded. Run checks that flag, builds one command line
 * per package and waits for each process. Clean removes the folder and closes the form, so calls
 * must go constructor, Run, Clean, as Main does. Failures during extraction are appended to a log
 * file on the desktop.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.Resources;
using System.Windows.Forms;
using System.Globalization;

using Escort.DriverInstall.Properties;


namespace Escort.DriverInstall
{
    /// <summary>
    /// The form is hidden in its constructor and is never run as a window; it only holds the
    /// install steps.
    /// </summary>
    public class frmInstall : System.Windows.Forms.Form
    {
        /// <summary>
        /// INSTALL is 0 and UNINSTALL is 1, matching the numbers Main parses; Run compares only
        /// against INSTALL.
        /// </summary>
        private enum INSTALL_TYPE { INSTALL, UNINSTALL };
        /// <summary>
        /// Each name is also a folder name and an .inf base name under InstallDirectory, and Run
        /// visits them in declaration order.
        /// </summary>
        private enum INF_TYPES { ESCORT_Virtual_Serial, EscortBoot };

        public frmInstall()
        {
            this.Hide();
            this.Visible = false;

            try
            {
                // This tests the bitness of Windows, not of the running process, because the x86
                // dpinst refuses to run on 64-bit Windows.
                if (Environment.Is64BitOperatingSystem)
                {
                    m_strExecFile = "dpinst_x64.exe";
                    // INSTALLPath reads m_strExecFile, so the file name must be assigned before
                    // this write; InstallDirectory creates the folder if it is missing.
                    File.WriteAllBytes(INSTALLPath, Resources.dpinst_x64);
                }
                else
                {
                    m_strExecFile = "dpinst_x86.exe";
                    File.WriteAllBytes(INSTALLPath, Resources.dpinst_x86);
                }

                //Write ESCORT_Virtual_Serial installation files.
                string strESCORT_Virtual_FolderPath = Path.Combine(InstallDirectory, INF_TYPES.ESCORT_Virtual_Serial.ToString());
                if (!Directory.Exists(strESCORT_Virtual_FolderPath))
                    Directory.CreateDirectory(strESCORT_Virtual_FolderPath);
                File.WriteAllText(Path.Combine(strESCORT_Virtual_FolderPath, INF_TYPES.ESCORT_Virtual_Serial.ToString() + ".inf"), Resources.ESCORT_Virtual_Serial_inf);
                // This catalog name is lowercased, giving escort_virtual_serial.cat, while the
                // EscortBoot catalog keeps its casing.
                File.WriteAllBytes(Path.Combine(strESCORT_Virtual_FolderPath, INF_TYPES.ESCORT_Virtual_Serial.ToString().ToLower() + ".cat"), Resources.ESCORT_Virtual_Serial_cat);

                //Write EscortBoot installation files.
                string strEscortBoot_InstallPath = Path.Combine(InstallDirectory, INF_TYPES.EscortBoot.ToString());
                if (!Directory.Exists(strEscortBoot_InstallPath))
                    Directory.CreateDirectory(strEscortBoot_InstallPath);
                File.WriteAllText(Path.Combine(strEscortBoot_InstallPath, INF_TYPES.EscortBoot.ToString() + ".inf"), Resources.EscortBoot_inf);
                File.WriteAllBytes(Path.Combine(strEscortBoot_InstallPath, INF_TYPES.EscortBoot.ToString() + ".cat"), Resources.EscortBoot_cat);

                // The coinstaller DLLs go into both x86 and amd64 subfolders of the EscortBoot
                // package, whatever the current OS bitness.
                string strEscortBoot_x86Path = Path.Combine(strEscortBoot_InstallPath, "x86");
                if (!Directory.Exists(strEscortBoot_x86Path))
                    Directory.CreateDirectory(strEscortBoot_x86Path);
                File.WriteAllBytes(Path.Combine(strEscortBoot_x86Path, "WdfCoInstaller01009.dll"), Resources.x86_WdfCoInstaller01009);
                File.WriteAllBytes(Path.Combine(strEscortBoot_x86Path, "winusbcoinstaller2.dll"), Resources.x86_winusbcoinstaller2);
                File.WriteAllBytes(Path.Combine(strEscortBoot_x86Path, "WUDFUpdate_01009.dll"), Resources.x86_WUDFUpdate_01009);

                string strEscortBoot_amd64Path = Path.Combine(strEscortBoot_InstallPath, "amd64");
                if (!Directory.Exists(strEscortBoot_amd64Path))
                    Directory.CreateDirectory(strEscortBoot_amd64Path);
                File.WriteAllBytes(Path.Combine(strEscortBoot_amd64Path, "WdfCoInstaller01009.dll"), Resources.amd64_WdfCoInstaller01009);
                File.WriteAllBytes(Path.Combine(strEscortBoot_amd64Path, "winusbcoinstaller2.dll"), Resources.amd64_winusbcoinstaller2);
                File.WriteAllBytes(Path.Combine(strEscortBoot_amd64Path, "WUDFUpdate_01009.dll"), Resources.amd64_WUDFUpdate_01009);
                // Reached only after every write above succeeded; any exception skips it, and Run
                // then does nothing.
                m_bExtracted = true;
            }
            catch (Exception ex)
            {
                // The failure is logged and shown but not rethrown, so Main still goes on to Run,
                // which then calls no dpinst, and Clean.
                WriteLine("INSTALL ERROR: " + ex.Message);
                WriteLine(ex);

                MessageBox.Show("Driver installation failed.", "DriverInstall.exe", MessageBoxButtons.OK, MessageBoxIcon.Hand); 
            }
        }

        /// <summary>
        /// 0 installs, any value above 0 uninstalls, and a negative value does nothing, as does
        /// any value after a failed extraction. Each package is handled in enum order.
        /// </summary>
        public void Run(int InstallType)
        {
            if (!m_bExtracted)
                return;
            foreach (string strENUMName in Enum.GetNames(typeof(INF_TYPES)))
            {
                // For example, with drive root C:\ this gives
                // C:\ESCORT\DriverInstallation\EscortBoot\EscortBoot.inf.
                string strInfPath = InstallDirectory + "\\" + strENUMName + "\\" + strENUMName + ".inf";
                if (InstallType == (int)INSTALL_TYPE.INSTALL)
                {
                    // When the .inf is absent, the builder returns an empty string and RunCommand
                    // skips the call.
                    RunCommand(ArgInstallDriver(strInfPath));
                }
                else if (InstallType > (int)INSTALL_TYPE.INSTALL)
                {
                    RunCommand(ArgUninstallDriver(strInfPath));
                }
            }
        }

        public void Clean()
        {
            // InstallDirectory's getter recreates the folder before this check, so the recursive
            // delete always runs and removes dpinst and both packages.
            if (Directory.Exists(InstallDirectory))
            {
                Directory.Delete(InstallDirectory, true);
            }
            this.Close();
        }

        #region Private Methods

        private void RunCommand(string strArg)
        {
            // Empty arguments come from the argument builders when the .inf file does not exist.
            if (string.IsNullOrEmpty(strArg))
            {
                return;
            }

            if (strArg.Contains("/l "))
            {
                strArg = strArg.Replace("/l ", "/L ");
            }

            ProcessStartInfo procStartInfo = new ProcessStartInfo();
            procStartInfo.RedirectStandardInput = true;
            procStartInfo.RedirectStandardOutput = true;
            procStartInfo.RedirectStandardError = true;
            procStartInfo.UseShellExecute = false;
            procStartInfo.CreateNoWindow = true;
            procStartInfo.FileName = "cmd";
            // The whole command is lowercased before cmd receives it; its leading /c makes cmd run
            // the dpinst path and exit.
            procStartInfo.Arguments = strArg.ToLower();
            procStartInfo.WindowStyle = ProcessWindowStyle.Hidden;

            using (Process proc = Process.Start(procStartInfo))
            {
                // Blocks until the cmd process exits, so each command finishes before the next
                // package or Clean starts.
                proc.WaitForExit();
            }
        }

        private string ArgInstallDriver(string infFile)
        {
            string arg = string.Empty;
            try
            {
                if (File.Exists(infFile))
                {
                    bool isChineseSys = false;
                    CultureInfo cif = CultureInfo.CurrentUICulture;
                    // Chinese UI cultures, CHS or CHT, add the /L 0x804 switch to the dpinst call.
                    if (cif.ThreeLetterWindowsLanguageName.Equals("CHS") || cif.ThreeLetterWindowsLanguageName.Equals("CHT"))
                    {
                        isChineseSys = true;
                    }

                    // Example on a 64-bit non-legacy system: /c
                    // c:\escort\driverinstallation\dpinst_x64.exe /sw /f /path
                    // c:\escort\driverinstallation\escortboot.
                    arg = "/c " + INSTALLPath.ToLower();
                    if (isChineseSys)
                    {
                        arg += " /L 0x804";
                    }
                    // Legacy systems, meaning 9x, NT below major 6 or any other platform, also get
                    // /lm.
                    if (LegacyOS)
                    {
                        arg = arg + " /lm /sw /f /path " + Path.GetDirectoryName(infFile).ToLower();
                    }
                    else
                    {
                        arg = arg + " /sw /f /path " + Path.GetDirectoryName(infFile).ToLower();
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return arg.ToLower();
        }

        private static string ArgUninstallDriver(string infFile)
        {
            string arg = string.Empty;
            try
            {
                if (File.Exists(infFile))
                {
                    // Uninstall passes the .inf file itself after /u rather than a folder after
                    // /path, and appends the language switch last, e.g. /c
                    // c:\escort\driverinstallation\dpinst_x64.exe /u
                    // c:\escort\driverinstallation\escortboot\escortboot.inf /d.
                    arg = " /c  " + INSTALLPath + " /u " + infFile.ToLower() + " /d";

                    bool isChineseSys = false;
                    CultureInfo cif = CultureInfo.CurrentUICulture;
                    if (cif.ThreeLetterWindowsLanguageName.Equals("CHS") || cif.ThreeLetterWindowsLanguageName.Equals("CHT"))
                    {
                        isChineseSys = true;
                    }
                    if (isChineseSys)
                    {
                        arg += " /l 0x804";
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return arg.ToLower();
        }

        #endregion Private Methods

        #region Private Properties

        /// <summary>
        /// Static and assigned only by the constructor; INSTALLPath depends on it.
        /// </summary>
        private static string m_strExecFile;
        /// <summary>
        /// True only after the constructor has written every resource.
        /// </summary>
        private bool m_bExtracted;

        private static bool LegacyOS
        {
            get
            {
                // Win32NT with major version 6 or above clears this flag. Every other platform or
                // version keeps the legacy value.
                bool bIsLegacy = true;

                OperatingSystem osInfo = System.Environment.OSVersion;
                Version ver = osInfo.Version;

                if (osInfo.Platform == PlatformID.Win32Windows)//Win98, Win98SE, WinMe
                {
                    bIsLegacy = true;
                }
                else if (osInfo.Platform == PlatformID.Win32NT)
                {
                    // Any major version above 5 reaches the default branch, so for example 6 or 10
                    // both count as non-legacy.
                    switch (ver.Major)
                    {
                        case 3:
                        case 4:
                        case 5:
                            bIsLegacy = true;
                            break;
                        case 6:
                        default:
                            bIsLegacy = false;
                            break;
                    }
                }

                return bIsLegacy;
            }
        }

        private static string InstallDirectory
        {
            get
            {
                // GetDirectoryRoot gives the drive root of the application folder, e.g. C:\ for
                // C:\Tools\, giving C:\ESCORT\DriverInstallation; every read creates it if it is
                // missing.
                string strInstallDirPath = Directory.GetDirectoryRoot(AppDomain.CurrentDomain.BaseDirectory) + "ESCORT\\DriverInstallation";
                if (!Directory.Exists(strInstallDirPath))
                {
                    Directory.CreateDirectory(strInstallDirPath);
                }
                return strInstallDirPath;
            }
        }

        private static string EXECPath
        {
            get
            {
                string strContainDirPath = @"C:\Program Files (x86)\Escort\DetectorTools\Drivers";
                return strContainDirPath;
            }
        }

        private static string INSTALLPath
        {
            get
            {
                // Combines the extraction folder with the dpinst file name chosen for the OS
                // bitness, e.g. C:\ESCORT\DriverInstallation\dpinst_x86.exe.
                return Path.Combine(InstallDirectory, m_strExecFile);
            }
        }

        #endregion Private Properties

        #region Logs
        private static void WriteLine(Exception e)
        {

            // Builds a multi-line entry of failing method, message and inner message, each added
            // only when non-empty, and logs it through the string overload.
            string strException = "Detector Tools Exception: Module:DriverInstall";
            if (!string.IsNullOrEmpty(e.TargetSite.Name))
                strException = strException + Environment.NewLine + "Method: " + e.TargetSite.Name;

            if (!string.IsNullOrEmpty(e.Message))
                strException = strException + Environment.NewLine + "Message: " + e.Message;

            if ((e.InnerException != null) && (!string.IsNullOrEmpty(e.InnerException.Message)))
                strException = strException + Environment.NewLine + "Inner Exception: " + e.InnerException.Message;

            WriteLine(strException);
        }

        private static void WriteLine(string str)
        {
            StreamWriter streamWriter = null;
            try
            {
                if (!string.IsNullOrEmpty(str))
                {
                    // Appends to DetectorToolsInstall_ErrorLogs.txt on the current user's desktop,
                    // writing one line per call that starts with * and the current time.
                    string strErrorLogFilePath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop) + "\\DetectorToolsInstall_ErrorLogs.txt";
                    streamWriter = System.IO.File.AppendText(strErrorLogFilePath);
                    streamWriter.WriteLine("*" + DateTime.Now.ToString() + " -- " + str);
                    streamWriter.Flush();
                    streamWriter.Close();
                }
            }
            catch (Exception) { }
            finally
            {
                // Closes the writer if an exception struck between opening it and the Close above.
                if (streamWriter != null)
                    streamWriter.Close();
            }
        }
        #endregion Logs
    }
}
