using System;
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

using Microsoft.Win32;

namespace BriveriaWin32API.MSIControlLibrary
{
    public enum ROGGC_RESULT
    {
        ROGGC_RESULT_FAILURE = 1603,
        ROGGC_RESULT_SUCCESS_REBOOT = 3010
    }

    public enum ROG_GC_STATUS_FALG
    {
        ROG_GC_STATUS_FALG_INSTALL = 1,
        ROG_GC_STATUS_FALG_UNINSTALL = 2
    }

    /// <summary>
    /// Command line, registry and Windows Installer helpers of the setup launcher.
    /// </summary>
    public static class MSIControlHelper
    {
        public const uint UNINSTALL = 1;
        public const uint QUIET = 2;
        public const uint NON_ROG_GAMINCENTER_CENTER = 4;

        private const string CORE_PRODUCT_CODE = "{09D386DB-324B-4E81-8D21-5AF1433ED600}";
        private const string UNINSTALL_KEY = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
        private const string SETUP_FLAG_KEY = @"SOFTWARE\BRIVERIA\ROG Gaming Center\Installer";

        public static uint RetreiveCommandLine()
        {
            uint CommandLine = 0;
            foreach (string arg in Environment.GetCommandLineArgs())
            {
                if (string.Compare(arg, "/uninstall", true) == 0)
                {
                    CommandLine |= UNINSTALL;
                }
                else if (string.Compare(arg, "/quiet", true) == 0)
                {
                    CommandLine |= QUIET;
                }
                else if (string.Compare(arg, "/non_rog_gamincenter_center", true) == 0)
                {
                    CommandLine |= NON_ROG_GAMINCENTER_CENTER;
                }
            }
            return CommandLine;
        }

        /// <summary>
        /// 0 for Intel, 1 for AMD, -1 for another vendor or when the processor can't be read.
        /// </summary>
        public static int CPUVendor()
        {
            int VendorID = -1;
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0"))
            {
                object vendor = (key != null) ? key.GetValue("VendorIdentifier") : null;
                if (vendor != null && vendor.ToString() == "GenuineIntel")
                {
                    VendorID = 0;
                }
                else if (vendor != null && vendor.ToString() == "AuthenticAMD")
                {
                    VendorID = 1;
                }
            }
            return VendorID;
        }

        /// <summary>
        /// The setup flag that the installer custom action reads before it lets an install run.
        /// </summary>
        public static bool SetROGGCStatusFlag(int status)
        {
            try
            {
                using (RegistryKey hKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                using (RegistryKey subKey = hKey.CreateSubKey(SETUP_FLAG_KEY, RegistryKeyPermissionCheck.Default, RegistryOptions.Volatile))
                {
                    subKey.SetValue("Status", status, RegistryValueKind.DWord);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// True when the product's Uninstall entry exists in the view and its Publisher names BRIVERIA.
        /// </summary>
        public static bool MSIIsExist(string productCode, RegistryView view)
        {
            using (RegistryKey hKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
            using (RegistryKey subKey = hKey.OpenSubKey(UNINSTALL_KEY + productCode, false))
            {
                return subKey != null && subKey.GetValue("Publisher", string.Empty).ToString().Contains("BRIVERIA");
            }
        }

        public static uint InstallMSI(string path, string package, string argument)
        {
            using (Process process = Process.Start("msiexec.exe", "/i \"" + path + package + "\" " + argument))
            {
                process.WaitForExit();
                return (uint)process.ExitCode;
            }
        }

        public static int UninstallMSI(string productCode, string argument, bool wait)
        {
            using (Process process = Process.Start("msiexec.exe", "/x " + productCode + " " + argument))
            {
                if (!wait)
                {
                    return 0;
                }
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Intel: the SQL Server Compact runtimes, then the core package.
        /// </summary>
        public static int RunXTUPackageProcess(string path, uint CommandLine)
        {
            string argument = ((CommandLine & QUIET) == QUIET) ? "/quiet /norestart" : string.Empty;
            InstallMSI(path, "SSCERuntime_x86-ENU.msi", argument);
            InstallMSI(path, "SSCERuntime_x64-ENU.msi", argument);
            return RunAMDPackageProcess(path, CommandLine);
        }

        /// <summary>
        /// The core package; its custom action registers the driver.
        /// </summary>
        public static int RunAMDPackageProcess(string path, uint CommandLine)
        {
            string argument = ((CommandLine & QUIET) == QUIET) ? "/quiet /norestart" : string.Empty;
            return (int)InstallMSI(path, "ROGGamingCenterCore.msi", argument);
        }

        /// <summary>
        /// Removes the core package by its product code, as its Uninstall entry may be gone.
        /// </summary>
        public static int UninstallCPUVendorPackageProcess(uint CommandLine)
        {
            string argument = ((CommandLine & QUIET) == QUIET) ? "/qn /norestart" : string.Empty;
            return UninstallMSI(CORE_PRODUCT_CODE, argument, true);
        }

        public static bool GrantAccess(string folder)
        {
            try
            {
                DirectoryInfo info = new DirectoryInfo(folder);
                DirectorySecurity security = info.GetAccessControl();
                security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null), FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
                info.SetAccessControl(security);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Copies the uninstaller and its libraries from the launcher's folder to the Uninstall folder
        /// inside the shared data folder.
        /// </summary>
        public static bool BackupUnisntallFiles()
        {
            try
            {
                string folder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\BRIVERIA\ROGGamingCenter\Uninstall";
                Directory.CreateDirectory(folder);
                foreach (string file in new string[] { "Uninstall.exe", "MSIControlLibrary.dll", "AsControlHelper.dll" })
                {
                    File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), folder + @"\" + file, true);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static void RemoveInstallPackageInformation(RegistryView view, string productCode)
        {
            using (RegistryKey hKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
            using (RegistryKey subKey = hKey.OpenSubKey(UNINSTALL_KEY, true))
            {
                if (subKey != null)
                {
                    subKey.DeleteSubKeyTree(productCode, false);
                }
            }
        }

        public static bool ChangeMSIUninstallProduceCode(RegistryView view, string productCode, string uninstallPath, bool windowsInstaller)
        {
            try
            {
                using (RegistryKey hKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (RegistryKey subKey = hKey.OpenSubKey(UNINSTALL_KEY + productCode, true))
                {
                    if (subKey == null)
                    {
                        return false;
                    }
                    subKey.SetValue("UninstallString", uninstallPath);
                    subKey.SetValue("WindowsInstaller", windowsInstaller ? 1 : 0, RegistryValueKind.DWord);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
