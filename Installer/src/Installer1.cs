using System;

using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;

using Microsoft.Win32;

using BriveriaWin32API;
using BriveriaWin32API.MSIControlLibrary;

namespace Installer
{
    /// <summary>
    /// Custom action run by the Windows Installer. Install refuses to proceed unless a setup flag
    /// in the registry is set, Commit registers and starts the bundled kernel driver, and Uninstall
    /// removes that driver and deletes the shared data folder.
    /// </summary>
    [RunInstaller(true)]
    public class Installer1 : System.Configuration.Install.Installer
    {
        private System.ComponentModel.IContainer components;

        private string g_strSetupFlag = @"SOFTWARE\BRIVERIA\ROG Gaming Center\Installer";

        public Installer1()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Returns true only when the 32-bit HKLM view holds Status == 1 under the setup flag key.
        /// The key is created as volatile if absent, so the flag does not survive a reboot and must
        /// be set again by the launcher before each install.
        /// </summary>
        private bool CanRunInstall()
        {
            bool bRes = false;
            RegistryKey hKey;
            hKey = Microsoft.Win32.RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            if (hKey != null)
            {
                RegistryKey subKey = hKey.CreateSubKey(g_strSetupFlag, RegistryKeyPermissionCheck.Default, RegistryOptions.Volatile);
                if (subKey != null)
                {
                    // A missing value yields the default 0, which counts as not allowed. The (int)
                    // cast throws if Status was written as a non-DWORD type.
                    object status = subKey.GetValue("Status", 0);
                    if (status != null)
                    {
                        bRes = (int)status == (int)ROG_GC_STATUS_FALG.ROG_GC_STATUS_FALG_INSTALL;
                    }
                    subKey.Close();
                }

                hKey.Close();
            }
            return bRes;
        }

        /// <summary>
        /// True when an Uninstall entry for this product code exists in the chosen registry view
        /// and its Publisher contains "BRIVERIA". A missing key or an empty Publisher gives false.
        /// </summary>
        public static bool MSIIsExist(string ProductCode, bool Is64Bits)
        {
            bool bRes = false;
            Microsoft.Win32.RegistryKey hKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Default);
            if (hKey != null)
            {
                RegistryKey subKey = null;
                if (Is64Bits)
                {
                    // Opened writable although it is only read, so a caller without write access
                    // to this key gets a security exception rather than false.
                    subKey = hKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + ProductCode, true);
                }
                else
                {
                    subKey = hKey.OpenSubKey(@"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\" + ProductCode, true);
                }

                if (subKey != null)
                {
                    object publisher = subKey.GetValue("Publisher", string.Empty);
                    if (publisher != null)
                    {
                        bRes = publisher.ToString().Contains("BRIVERIA");
                    }
                    subKey.Close();
                }

                hKey.Close();
            }

            return bRes;
        }

        [System.Security.Permissions.SecurityPermissionAttribute(System.Security.Permissions.SecurityAction.Demand)]
        public override void Install(System.Collections.IDictionary stateSaver)
        {
            // Pause before reading the flag. Installation is aborted with an exception whenever
            // the flag is not set.
            System.Threading.Thread.Sleep(500);

            if (this.CanRunInstall())
            {
                base.Install(stateSaver);
            }
            else
            {
                throw new Exception("Please, the installation from ROGGameCenterSetup.exe");
            }
        }

        [System.Security.Permissions.SecurityPermissionAttribute(System.Security.Permissions.SecurityAction.Demand)]
        public override void Commit(System.Collections.IDictionary savedState)
        {
            base.Commit(savedState);
            // Runs after base.Commit, so the driver is installed only once the file copy has been
            // committed and the .sys file sits next to this assembly.
            this.InstallAMDDriverService(true);
        }

        [System.Security.Permissions.SecurityPermissionAttribute(System.Security.Permissions.SecurityAction.Demand)]
        public override void Rollback(System.Collections.IDictionary savedState)
        {
            base.Rollback(savedState);
        }

        [System.Security.Permissions.SecurityPermissionAttribute(System.Security.Permissions.SecurityAction.Demand)]
        public override void Uninstall(System.Collections.IDictionary savedState)
        {
            // Driver removal and folder deletion are best-effort. Any failure is swallowed so that
            // uninstall still completes.
            base.Uninstall(savedState);

            try
            {
                // This name must match the one registered in InstallAMDDriverService.
                BriveriaAPIClass.Uninstall("AMDRyzenMasterDriverForROGGC");
                // Short wait after the driver is removed before the data folder is deleted.
                Thread.Sleep(500);

                string dataFolder = Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + @"\BRIVERIA\ROGGamingCenter";
                if (Directory.Exists(dataFolder))
                {
                    Directory.Delete(dataFolder, true);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The driver path is resolved from this assembly's own folder. On failure the exception is
        /// shown in a message box and not rethrown, so Commit still succeeds without a running
        /// driver.
        /// </summary>
        private void InstallAMDDriverService(bool IsSupportTurboGear)
        {
            try
            {
                string driverPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\AMDRyzenMasterDriver.sys";
                BriveriaAPIClass.InstallAndStart("AMDRyzenMasterDriverForROGGC", "AMD Ryzen Master Driver For ROG GC", Advapi32.SERVICE_KERNEL_DRIVER, driverPath, ServiceBootFlag.SystemStart);
            }
            catch (Exception exc)
            {
                System.Windows.Forms.MessageBox.Show(exc.ToString());
            }
        }

        private void StartAMDService()
        {
            try
            {
                // Uses the service name "AMDRyzenMasterDriver", not the "...ForROGGC" name that is
                // installed by this class.
                using (ServiceController sc = new ServiceController("AMDRyzenMasterDriver"))
                {
                    if (sc.Status == ServiceControllerStatus.Stopped || sc.Status == ServiceControllerStatus.StopPending)
                    {
                        sc.Start();
                    }
                    // Waits up to 10 s for Running. On timeout the exception is swallowed by the
                    // catch below.
                    sc.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 10));
                    sc.Refresh();
                    if (sc.Status == ServiceControllerStatus.Running)
                    {
                        sc.ExecuteCommand(189);
                    }
                    sc.Close();
                    System.Threading.Thread.Sleep(2000);
                }
            }
            catch (Exception)
            {
            }
        }

        private bool StopAMDService()
        {
            bool res = false;
            try
            {
                using (ServiceController sc = new ServiceController("AMDRyzenMasterDriver"))
                {
                    if (sc.Status == ServiceControllerStatus.Running)
                    {
                        sc.Stop();
                    }
                    // Returns true only if Stopped is reached within 10 s. A timeout or a missing
                    // service gives false.
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 0, 10));
                    res = true;
                    sc.Close();
                }
            }
            catch (Exception)
            {
                res = false;
            }
            return res;
        }
        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }
        #endregion

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }
     }
}
