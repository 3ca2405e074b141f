using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;

using Microsoft.Win32;
using Xunit;

using BriveriaWin32API.MSIControlLibrary;
using Installer;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Installer1 driven as Windows Installer drives it: Install, then Commit; Uninstall on removal.
    /// </summary>
    public class InstallerTests : IDisposable
    {
        private const string SERVICE_KEY = @"SYSTEM\CurrentControlSet\Services\AMDRyzenMasterDriverForROGGC";
        private readonly string m_DataFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\BRIVERIA";

        private static Installer1 NewInstaller()
        {
            Installer1 installer = new Installer1();
            installer.Context = new InstallContext();
            return installer;
        }

        public void Dispose()
        {
            using (RegistryKey hKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            {
                hKey.DeleteSubKeyTree(@"SOFTWARE\BRIVERIA", false);
            }
            Registry.LocalMachine.DeleteSubKeyTree(SERVICE_KEY, false);
            if (Directory.Exists(m_DataFolder))
            {
                Directory.Delete(m_DataFolder, true);
            }
        }

        [Fact]
        public void Install_RefusedUntilTheLauncherSetsTheInstallFlag()
        {
            Assert.True(MSIControlHelper.SetROGGCStatusFlag((int)ROG_GC_STATUS_FALG.ROG_GC_STATUS_FALG_UNINSTALL));
            Exception refusal = Assert.ThrowsAny<Exception>(() => NewInstaller().Install(new Hashtable()));
            Assert.Equal("Please, the installation from ROGGameCenterSetup.exe", refusal.Message);

            Assert.True(MSIControlHelper.SetROGGCStatusFlag((int)ROG_GC_STATUS_FALG.ROG_GC_STATUS_FALG_INSTALL));
            NewInstaller().Install(new Hashtable());
        }

        [Fact]
        public void Commit_RegistersTheDriver_Uninstall_RemovesItAndTheDataFolder()
        {
            MSIControlHelper.SetROGGCStatusFlag((int)ROG_GC_STATUS_FALG.ROG_GC_STATUS_FALG_INSTALL);
            IDictionary state = new Hashtable();
            Installer1 installer = NewInstaller();
            installer.Install(state);
            installer.Commit(state);

            using (RegistryKey service = Registry.LocalMachine.OpenSubKey(SERVICE_KEY))
            {
                Assert.NotNull(service);
                Assert.Equal(Path.GetDirectoryName(typeof(Installer1).Assembly.Location) + @"\AMDRyzenMasterDriver.sys", service.GetValue("ImagePath"));
                Assert.Equal(1, service.GetValue("Start"));
                Assert.Equal(1, service.GetValue("Type"));
            }

            Directory.CreateDirectory(m_DataFolder + @"\ROGGamingCenter\Log");
            NewInstaller().Uninstall(new Hashtable());

            Assert.Null(Registry.LocalMachine.OpenSubKey(SERVICE_KEY));
            Assert.False(Directory.Exists(m_DataFolder + @"\ROGGamingCenter"));
        }
    }
}
