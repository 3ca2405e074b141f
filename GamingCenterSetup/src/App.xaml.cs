using System;
using BriveriaWin32API.Logger;
using BriveriaWin32API.MSIControlLibrary;
using System.Runtime.InteropServices;
using System.Windows;
using System.Threading;
using System.Diagnostics;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using System.Reflection;

namespace GamingCenterSetup
{


    /// <summary>
    /// App.xaml 的互動邏輯
    /// </summary>
    public partial class App : Application
    {
        public static bool g_ServiceFlagShow = false;

        static bool createdNew_;
        static Mutex _mutex = null;
        static private string path;

        [DllImport("AsControlHelper.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool File_GetInfo(string lpPath, StringBuilder lpReturnedSignature,
                            StringBuilder lpReturnedSerialNumber);

        protected static String GetExePath(String subDirectory)
        {
            String exePath = null;

            // Get the file
            try
            {
                String moduleName = System.Diagnostics.Process.GetCurrentProcess().Modules[0].FileName;
                string path = Path.GetDirectoryName(moduleName) + subDirectory;

                //判斷資料夾是否存在
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }

                exePath = path;
            }
            catch (Exception ex)
            {
            }

            return exePath;
        }

        /* Ensure that only one instance runs at a time */
        static App()
        {
            string exepath = GetExePath("");

            if (string.IsNullOrEmpty(exepath))
            {
                exepath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\BRIVERIA\ROGGamingCenter";
            }
                
            Logger.init("ROGGamingSetupLog_" + string.Format("{0:00}{1:00}{2:00}", DateTime.Now.Hour, DateTime.Now.Minute, DateTime.Now.Second), exepath + @"\Log");
            Logger.enable((int)LOG_FLAG.FLAG_ALL);

            Logger.log_info("Being -  ", "App", MethodBase.GetCurrentMethod().Name);

            _mutex = new Mutex(false, "{ADC27F25-D1B7-41C8-8B59-6952F14821A3}", out createdNew_);
            _mutex.WaitOne();
            if (createdNew_ == false)
            {
                _mutex.ReleaseMutex();
                Environment.Exit((int)ROGGC_RESULT.ROGGC_RESULT_SUCCESS_REBOOT);
            }
            else
            {   
                _mutex.ReleaseMutex();


                if (CheckingSecurity() == false)
                {
                    MessageBox.Show("Package does not match intended download. Please download again.", "ROG Gaming Center");
                    Environment.Exit((int)ROGGC_RESULT.ROGGC_RESULT_FAILURE);
                }

                int Result = -1;
                Boolean bl = false;

                path = System.IO.Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName) + "\\";

                // Get The  parameter
                uint CommandLine = MSIControlHelper.RetreiveCommandLine();
                Logger.log_info("RetreiveCommandLine   -  " + CommandLine, "App", MethodBase.GetCurrentMethod().Name);

                int VendorID = MSIControlHelper.CPUVendor();
                Logger.log_info("VendorID -  " + VendorID, "App", MethodBase.GetCurrentMethod().Name);

                Logger.log_info("ROG Status Flag -  " + bl.ToString(), "App", MethodBase.GetCurrentMethod().Name);

                if ((CommandLine & MSIControlHelper.UNINSTALL) == MSIControlHelper.UNINSTALL)
                {
                    bl = MSIControlHelper.SetROGGCStatusFlag((int)ROG_GC_STATUS_FALG.ROG_GC_STATUS_FALG_UNINSTALL);
                    Logger.log_info("ROG Status Flag -  " + bl.ToString(), "App", MethodBase.GetCurrentMethod().Name);

                    Result = 0;
                    // Uninstall

                    if ((CommandLine & MSIControlHelper.NON_ROG_GAMINCENTER_CENTER) == MSIControlHelper.NON_ROG_GAMINCENTER_CENTER)
                    {
                        Logger.log_info("COMMAND Line - NON_ROG_GAMINCENTER_CENTER", "App", MethodBase.GetCurrentMethod().Name);

                        Result = MSIControlHelper.UninstallCPUVendorPackageProcess(CommandLine);
                        Logger.log_info("Uninstall Result  - " + Result.ToString(), "App", MethodBase.GetCurrentMethod().Name);
                    }
                    else
                    {
                        string argument = string.Empty;

                        if ((CommandLine & MSIControlHelper.QUIET) == MSIControlHelper.QUIET)
                        {
                            argument = "/qn /norestart";
                        }

                        Logger.log_info("COMMAND Line -  " + argument, "App", MethodBase.GetCurrentMethod().Name);

                        // Uninstall Gaming Center MSI
                        if (MSIControlHelper.MSIIsExist("{CC182DBF-FC67-4F79-9930-6A2682E60BDD}", RegistryView.Registry64))
                        {
                            Result = MSIControlHelper.UninstallMSI("{CC182DBF-FC67-4F79-9930-6A2682E60BDD}", argument, true);
                            Logger.log_info("The uninstall result of ROG Gaming Center - " + Result, "App", MethodBase.GetCurrentMethod().Name);
                        }

                        // Uninstall CPU vendor 
                        if (MSIControlHelper.MSIIsExist("{CC182DBF-FC67-4F79-9930-6A2682E60BDD}", RegistryView.Registry64) == false)
                        {
                            Result = MSIControlHelper.UninstallCPUVendorPackageProcess(CommandLine);
                            Logger.log_info("The result of UninstallCPUVendorPackageProcess - " + Result, "App", MethodBase.GetCurrentMethod().Name);
                        }
                    }

                }
                else
                {
                    bl = MSIControlHelper.SetROGGCStatusFlag((int)ROG_GC_STATUS_FALG.ROG_GC_STATUS_FALG_INSTALL);
                    Logger.log_info("ROG Status Flag -  " + bl.ToString(), "App", MethodBase.GetCurrentMethod().Name);

                    // Install
                    if (MSIControlHelper.MSIIsExist("{CC182DBF-FC67-4F79-9930-6A2682E60BDD}", RegistryView.Registry64) == false)
                    {
                        CheckROGGamingCenterCoreIsExist();
                    }
                    
                    Result = InstallFlowProcess(VendorID, CommandLine, path);
                }

                Environment.Exit((Result == 0 || Result == (int)ROGGC_RESULT.ROGGC_RESULT_SUCCESS_REBOOT) ? (int)ROGGC_RESULT.ROGGC_RESULT_SUCCESS_REBOOT : Result);
            }

            Logger.log_info("End -  ", "App", MethodBase.GetCurrentMethod().Name);
            Logger.disable((int)LOG_FLAG.FLAG_ALL);
            Logger.close();
        }

        public static bool CopyKey(RegistryKey parentKey, string keyNameToCopy, string newKeyName)
        {
            try
            {
                //Create new key
                using (RegistryKey destinationKey = parentKey.CreateSubKey(newKeyName))
                //Open the sourceKey we are copying from
                using (RegistryKey sourceKey = parentKey.OpenSubKey(keyNameToCopy))
                {
                    RecurseCopyKey(sourceKey, destinationKey);
                }

            }
            catch (Exception ex)
            {

            }

            return true;
        }

        public static void RecurseCopyKey(RegistryKey sourceKey, RegistryKey destinationKey)
        {
            try
            {
                //copy all the values
                foreach (string valueName in sourceKey.GetValueNames())
                {
                    object objValue = sourceKey.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                    RegistryValueKind valKind = sourceKey.GetValueKind(valueName);
                    destinationKey.SetValue(valueName, objValue, valKind);
                }

                //For Each subKey 
                //Create a new subKey in destinationKey 
                //Call myself 
                foreach (string sourceSubKeyName in sourceKey.GetSubKeyNames())
                {
                    using (RegistryKey sourceSubKey = sourceKey.OpenSubKey(sourceSubKeyName))
                    using (RegistryKey destSubKey = destinationKey.CreateSubKey(sourceSubKeyName))
                    {
                        //Copy all the keys that are inside this one
                        RecurseCopyKey(sourceSubKey, destSubKey);
                    }
                }
            }
            catch (Exception ex)
            {

            }

        }

        public static void CheckROGGamingCenterCoreIsExist()
        {
            Logger.log_info("Being - ", "CheckROGGamingCenterCoreIsExist", MethodBase.GetCurrentMethod().Name);

            Boolean bExist = false;

            RegistryKey classesRootKey = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Default);
            if (classesRootKey != null)
            {
                Logger.log_info("Open LocalMachine Success ", "CheckROGGamingCenterCoreIsExist", MethodBase.GetCurrentMethod().Name);

                RegistryKey productKey = classesRootKey.OpenSubKey("Installer\\Products\\BD683D90B42318E4D812A51F34E36D00", false);
                if (productKey != null)
                {
                    Object productName = productKey.GetValue("ProductName");
                    if (productName != null && productName.ToString() == "ROG Gaming Center Core")
                    {
                        bExist = true;
                    }

                    productKey.Close();
                }

                classesRootKey.Close();
            }

            if (bExist)
            {
                RegistryKey rootKey = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Default);
                if (rootKey != null)
                {
                    RegistryKey productsKey = rootKey.OpenSubKey("Installer\\Products", true);
                    if (productsKey != null)
                    {
                        CopyKey(productsKey, "BD683D90B42318E4D812A51F34E36D00", "BD683D90B42318E4D812A51F34E36D00_");

                        productsKey.DeleteSubKeyTree("BD683D90B42318E4D812A51F34E36D00");
                        productsKey.Close();
                    }

                    rootKey.Close();
                }
            }

            Logger.log_info("End - " + bExist.ToString(), "CheckROGGamingCenterCoreIsExist", MethodBase.GetCurrentMethod().Name);
        }

        public static Int32 InstallFlowProcess(Int32 VendorID, uint CommandLine, string path)
        {
            Int32 Result = -1;

            Logger.log_info("Being - VendorID " + VendorID, "InstallFlowProcess", MethodBase.GetCurrentMethod().Name);

            // Install CPU vendor
            if (VendorID == 0)
            {
                Result = MSIControlHelper.RunXTUPackageProcess(path, CommandLine);
            }
            else
            {
                Result = MSIControlHelper.RunAMDPackageProcess(path, CommandLine);
            }
            
            // Check ROG GC is not installed
            if (MSIControlHelper.MSIIsExist("{CC182DBF-FC67-4F79-9930-6A2682E60BDD}", RegistryView.Registry64) == false)
            {
                Logger.log_info("returen code : " + Result, "InstallFlowProcess", MethodBase.GetCurrentMethod().Name);

                string argument = string.Empty;

                if ((CommandLine & MSIControlHelper.QUIET) == MSIControlHelper.QUIET)
                {
                    argument = "/quiet /norestart";
                }

                // Install ROG GC
                if (MSIControlHelper.MSIIsExist("{09D386DB-324B-4E81-8D21-5AF1433ED600}", RegistryView.Registry64))
                {
                    Result = (Int32)MSIControlHelper.InstallMSI(path, "ROGGamingCenter\\ROGGamingCenterSetup.msi", argument);
                    Logger.log_info("The result of InstallMSI " + Result  + " Argument " + argument, "InstallFlowProcess", MethodBase.GetCurrentMethod().Name);

                    // Isntall ROG GC Core success and then check ROG GC MSI 
                    if (MSIControlHelper.MSIIsExist("{CC182DBF-FC67-4F79-9930-6A2682E60BDD}", RegistryView.Registry64) == true)
                    {
                        string ROGGamingCenterFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\BRIVERIA\ROGGamingCenter";
                        Logger.log_info("Get Folder Path : " + ROGGamingCenterFolder, "InstallFlowProcess", MethodBase.GetCurrentMethod().Name);

                        // Grant user permission on ROG GC Folder
                        if (MSIControlHelper.GrantAccess(ROGGamingCenterFolder) == true)
                        {
                            Logger.log_info("GrantAccess : True " , "InstallFlowProcess", System.Reflection.MethodBase.GetCurrentMethod().Name);

                            // Back up uninstall files
                            if (MSIControlHelper.BackupUnisntallFiles() == true)
                            {
                                Logger.log_info("BackupUninstallFiles : True ", "InstallFlowProcess", MethodBase.GetCurrentMethod().Name);

                                MSIControlHelper.RemoveInstallPackageInformation(RegistryView.Registry64, "{09D386DB-324B-4E81-8D21-5AF1433ED600}");
                                Logger.log_info("ChangeMSIUninstallProduceCode : CPU Vendor MSI " , "InstallFlowProcess", MethodBase.GetCurrentMethod().Name);

                                bool b = MSIControlHelper.ChangeMSIUninstallProduceCode(RegistryView.Registry64, "{CC182DBF-FC67-4F79-9930-6A2682E60BDD}", ROGGamingCenterFolder + "\\Uninstall\\Uninstall.exe", false);
                                Logger.log_info("ChangeMSIUninstallProduceCode : ROG Gaming Center MSI" + b.ToString(), "InstallFlowProcess", MethodBase.GetCurrentMethod().Name);
                            }
                        }
                    }
                    else
                    {
                        Int32 UninstallResult = MSIControlHelper.UninstallCPUVendorPackageProcess(CommandLine | MSIControlHelper.QUIET);
                        Logger.log_info("The result of  UninstallCPUVendorPackageProcess - " + UninstallResult, "InstallFlowProcess", MethodBase.GetCurrentMethod().Name);
                    }
                }
            }

            Logger.log_info("End - ", "App", MethodBase.GetCurrentMethod().Name);
            return Result;
        }

        private static IEnumerable<string> EnumerateFiles(string path, bool recursive, params string[] extensions)
        {
            var options = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;

            foreach (var file in Directory.EnumerateFiles(path, "*.*", options))
            {
                if (extensions.Contains(Path.GetExtension(file), StringComparer.OrdinalIgnoreCase))
                {
                    yield return file;
                }
            }
        }

        private static bool CheckingSecurity()
        {
            try
            {
                Boolean boolAsControlHelper = false;
                Boolean boolMSIControlLibrary = false;
                Boolean boolUninstall = false;
                Boolean boolGamingCenterSetup = false;
                Boolean boolROGGamingCenterCoreMSI = false;
                Boolean boolROGGamingCenterSetupMSI = false;
                Boolean boolSSCERuntime_x64_ENU_MSI = false;
                Boolean boolSSCERuntime_x86_ENU_MSI = false;
                Boolean boolvcredist_x64 = false;
                Boolean boolvcredist_x86 = false;

                StringBuilder Manufacturer = new StringBuilder(260);
                StringBuilder SerialNumber = new StringBuilder(260);

                foreach (string file in EnumerateFiles(AppDomain.CurrentDomain.BaseDirectory, true, new string[] { ".dll", ".exe", ".msi" }))
                {
                    string fileName = Path.GetFileName(file);
                    if (string.Compare(fileName, "AsControlHelper.dll", true) == 0)
                    {
                        if (File_GetInfo(file, Manufacturer, SerialNumber))
                        {
                            boolAsControlHelper = ((string.Compare(Manufacturer.ToString(), "ObroDor Computer Inc.", true) == 0) && (string.Compare(SerialNumber.ToString(), "085081ac808931622fa4543e468f7dbf", true) == 0));
                        }
                    }
                    else if (string.Compare(fileName, "MSIControlLibrary.dll", true) == 0)
                    {
                        if (File_GetInfo(file, Manufacturer, SerialNumber))
                        {
                            boolMSIControlLibrary = ((string.Compare(Manufacturer.ToString(), "ObroDor Computer Inc.", true) == 0) && (string.Compare(SerialNumber.ToString(), "085081ac808931622fa4543e468f7dbf", true) == 0));
                        }
                    }
                    else if (string.Compare(fileName, "Uninstall.exe", true) == 0)
                    {
                        if (File_GetInfo(file, Manufacturer, SerialNumber))
                        {
                            boolUninstall = ((string.Compare(Manufacturer.ToString(), "ObroDor Computer Inc.", true) == 0) && (string.Compare(SerialNumber.ToString(), "085081ac808931622fa4543e468f7dbf", true) == 0));
                        }
                    }
                    else if (string.Compare(fileName, "GamingCenterSetup.exe", true) == 0)
                    {
                        if (File_GetInfo(file, Manufacturer, SerialNumber))
                        {
                            boolGamingCenterSetup = ((string.Compare(Manufacturer.ToString(), "ObroDor Computer Inc.", true) == 0) && (string.Compare(SerialNumber.ToString(), "085081ac808931622fa4543e468f7dbf", true) == 0));
                        }
                    }
                    else if (string.Compare(fileName, "ROGGamingCenterCore.msi", true) == 0)
                    {
                        if (File_GetInfo(file, Manufacturer, SerialNumber))
                        {
                            boolROGGamingCenterCoreMSI = ((string.Compare(Manufacturer.ToString(), "ObroDor Computer Inc.", true) == 0) && (string.Compare(SerialNumber.ToString(), "085081ac808931622fa4543e468f7dbf", true) == 0));
                        }
                    }
                    else if (string.Compare(fileName, "ROGGamingCenterSetup.msi", true) == 0)
                    {
                        if (File_GetInfo(file, Manufacturer, SerialNumber))
                        {
                            boolROGGamingCenterSetupMSI = ((string.Compare(Manufacturer.ToString(), "ObroDor Computer Inc.", true) == 0) && (string.Compare(SerialNumber.ToString(), "085081ac808931622fa4543e468f7dbf", true) == 0));
                        }
                    }
                    else if(string.Compare(fileName, "SSCERuntime_x64-ENU.msi", true) == 0)
                    {
                        if (File_GetInfo(file, Manufacturer, SerialNumber))
                        {
                            boolSSCERuntime_x64_ENU_MSI = (string.Compare(Manufacturer.ToString(), "Microsoft Corporation", true) == 0);
                        }
                    }
                    else if(string.Compare(fileName, "SSCERuntime_x86-ENU.msi", true) == 0)
                    {
                        if (File_GetInfo(file, Manufacturer, SerialNumber))
                        {
                            boolSSCERuntime_x86_ENU_MSI = (string.Compare(Manufacturer.ToString(), "Microsoft Corporation", true) == 0);
                        }
                    }
                    else if (string.Compare(fileName, "vcredist_x64.exe", true) == 0)
                    {
                        if (File_GetInfo(file, Manufacturer, SerialNumber))
                        {
                            boolvcredist_x64 = (string.Compare(Manufacturer.ToString(), "Microsoft Corporation", true) == 0);
                        }
                    }
                    else if (string.Compare(fileName, "vcredist_x86.exe", true) == 0)
                    {
                        if (File_GetInfo(file, Manufacturer, SerialNumber))
                        {
                            boolvcredist_x86 = (string.Compare(Manufacturer.ToString(), "Microsoft Corporation", true) == 0);

                        }
                    }
                    else
                    {
                        Logger.log_info("The file : " + file + " is additional.", "CheckingSecurity", System.Reflection.MethodBase.GetCurrentMethod().Name);
                        boolAsControlHelper = false;
                        break;
                    }
                }

                return (boolAsControlHelper
                    && boolMSIControlLibrary
                    && boolUninstall
                    && boolGamingCenterSetup
                    && boolROGGamingCenterCoreMSI
                    && boolROGGamingCenterSetupMSI
                    && boolSSCERuntime_x64_ENU_MSI
                    && boolSSCERuntime_x86_ENU_MSI
                    && boolvcredist_x64
                    && boolvcredist_x86
                    );
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Initialization,Easy to remove the startup XAML (Auto generated XAML code with out-of-order loading code errors)
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCode()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent()
        {
            this.StartupUri = new System.Uri("MainWindow.xaml", System.UriKind.Relative);
        }


        /// <summary>
        /// Stand-alone build application entrance method
        /// </summary>
        [System.STAThreadAttribute()]
        [System.Diagnostics.DebuggerNonUserCode()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public static void Main()
        {
            GamingCenterSetup.App app = new GamingCenterSetup.App();
            app.InitializeComponent();
            app.Run();
        }
    }


}
