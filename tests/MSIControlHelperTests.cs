using System;
using System.IO;

using Microsoft.Win32;
using Xunit;

using BriveriaWin32API.Logger;
using BriveriaWin32API.MSIControlLibrary;
using Installer;

namespace Tests
{
    public class MSIControlHelperTests : IDisposable
    {
        private const string UNINSTALL_KEY = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
        private const string PRODUCT_CODE = "{6C1F7A52-0000-4E5B-9C1D-7E3A2B1C0D99}";
        private const string CPU_KEY = @"HARDWARE\DESCRIPTION\System\CentralProcessor\0";
        private readonly string m_LogFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        private static void MakeEntry(string publisher)
        {
            using (RegistryKey entry = Registry.LocalMachine.CreateSubKey(UNINSTALL_KEY + PRODUCT_CODE))
            {
                entry.SetValue("Publisher", publisher);
            }
        }

        public void Dispose()
        {
            Registry.LocalMachine.DeleteSubKeyTree(UNINSTALL_KEY + PRODUCT_CODE, false);
            if (Directory.Exists(m_LogFolder))
            {
                Directory.Delete(m_LogFolder, true);
            }
        }

        [Fact]
        public void MSIIsExist_FollowsThePublisherOfTheUninstallEntry()
        {
            Assert.False(Installer1.MSIIsExist(PRODUCT_CODE, true));
            Assert.False(MSIControlHelper.MSIIsExist(PRODUCT_CODE, RegistryView.Registry64));

            MakeEntry("Other Corp.");
            Assert.False(Installer1.MSIIsExist(PRODUCT_CODE, true));
            Assert.False(MSIControlHelper.MSIIsExist(PRODUCT_CODE, RegistryView.Registry64));

            MakeEntry("BRIVERIA Computer Inc.");
            Assert.True(Installer1.MSIIsExist(PRODUCT_CODE, true));
            Assert.True(MSIControlHelper.MSIIsExist(PRODUCT_CODE, RegistryView.Registry64));
        }

        [Fact]
        public void UninstallEntry_IsPointedAtTheBackupAndRemoved()
        {
            Assert.False(MSIControlHelper.ChangeMSIUninstallProduceCode(RegistryView.Registry64, PRODUCT_CODE, @"C:\Uninstall\Uninstall.exe", false));

            MakeEntry("BRIVERIA Computer Inc.");
            Assert.True(MSIControlHelper.ChangeMSIUninstallProduceCode(RegistryView.Registry64, PRODUCT_CODE, @"C:\Uninstall\Uninstall.exe", false));
            using (RegistryKey entry = Registry.LocalMachine.OpenSubKey(UNINSTALL_KEY + PRODUCT_CODE))
            {
                Assert.Equal(@"C:\Uninstall\Uninstall.exe", entry.GetValue("UninstallString"));
                Assert.Equal(0, entry.GetValue("WindowsInstaller"));
            }

            MSIControlHelper.RemoveInstallPackageInformation(RegistryView.Registry64, PRODUCT_CODE);
            Assert.False(MSIControlHelper.MSIIsExist(PRODUCT_CODE, RegistryView.Registry64));
        }

        [Fact]
        public void CPUVendor_ReadsTheVendorIdentifier()
        {
            using (RegistryKey cpu = Registry.LocalMachine.CreateSubKey(CPU_KEY))
            {
                object previous = cpu.GetValue("VendorIdentifier");
                try
                {
                    cpu.SetValue("VendorIdentifier", "GenuineIntel");
                    Assert.Equal(0, MSIControlHelper.CPUVendor());
                    cpu.SetValue("VendorIdentifier", "AuthenticAMD");
                    Assert.Equal(1, MSIControlHelper.CPUVendor());
                    cpu.SetValue("VendorIdentifier", "CyrixInstead");
                    Assert.Equal(-1, MSIControlHelper.CPUVendor());
                }
                finally
                {
                    if (previous == null)
                    {
                        cpu.DeleteValue("VendorIdentifier", false);
                    }
                    else
                    {
                        cpu.SetValue("VendorIdentifier", previous);
                    }
                }
            }
        }

        [Fact]
        public void Logger_WritesOnlyWhileEnabled()
        {
            Logger.init("TestLog", m_LogFolder);
            Logger.enable((int)LOG_FLAG.FLAG_ALL);
            Logger.log_info("first", "App", "Run");
            Logger.disable((int)LOG_FLAG.FLAG_ALL);
            Logger.log_info("second", "App", "Run");
            Logger.close();

            string[] lines = File.ReadAllLines(Directory.GetFiles(m_LogFolder)[0]);
            Assert.Single(lines);
            Assert.Contains("[App] [Run] first", lines[0]);
        }
    }
}
