// Stand-in for the Windows service control manager (advapi32.dll), which this machine lacks.
// It keeps each service where Windows does, in the registry under
// HKLM\SYSTEM\CurrentControlSet\Services\<name>, and starts a service only when its image file exists.
using System;
using System.Collections.Generic;
using System.IO;

using Microsoft.Win32;

namespace BriveriaWin32API
{
    public static class Advapi32
    {
        public const uint SERVICE_KERNEL_DRIVER = 0x00000001;
        public const uint SC_MANAGER_ALL_ACCESS = 0x000F003F;
        public const uint SERVICE_ALL_ACCESS = 0x000F01FF;
        public const uint SERVICE_ERROR_NORMAL = 0x00000001;
        public const uint SERVICE_CONTROL_STOP = 0x00000001;

        private const string SERVICES_KEY = @"SYSTEM\CurrentControlSet\Services\";

        private static Dictionary<IntPtr, string> g_Handles = new Dictionary<IntPtr, string>();
        private static HashSet<string> g_Running = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static int g_NextHandle = 0;

        private static IntPtr NewHandle(string serviceName)
        {
            IntPtr handle = new IntPtr(++g_NextHandle);
            g_Handles[handle] = serviceName;
            return handle;
        }

        private static RegistryKey OpenServiceKey(IntPtr hService, bool writable)
        {
            string name;
            if (!g_Handles.TryGetValue(hService, out name) || name == null)
            {
                return null;
            }
            return Registry.LocalMachine.OpenSubKey(SERVICES_KEY + name, writable);
        }

        public static IntPtr OpenSCManager(string machineName, string databaseName, uint dwAccess)
        {
            return NewHandle(null);
        }

        public static IntPtr OpenService(IntPtr hSCManager, string lpServiceName, uint dwDesiredAccess)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(SERVICES_KEY + lpServiceName))
            {
                return (g_Handles.ContainsKey(hSCManager) && key != null) ? NewHandle(lpServiceName) : IntPtr.Zero;
            }
        }

        public static IntPtr CreateService(IntPtr hSCManager, string lpServiceName, string lpDisplayName, uint dwDesiredAccess, uint dwServiceType, uint dwStartType, uint dwErrorControl, string lpBinaryPathName, string lpLoadOrderGroup, IntPtr lpdwTagId, string lpDependencies, string lpServiceStartName, string lpPassword)
        {
            if (!g_Handles.ContainsKey(hSCManager) || OpenService(hSCManager, lpServiceName, dwDesiredAccess) != IntPtr.Zero)
            {
                return IntPtr.Zero;
            }

            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(SERVICES_KEY + lpServiceName))
            {
                key.SetValue("Type", (int)dwServiceType, RegistryValueKind.DWord);
                key.SetValue("Start", (int)dwStartType, RegistryValueKind.DWord);
                key.SetValue("ErrorControl", (int)dwErrorControl, RegistryValueKind.DWord);
                key.SetValue("ImagePath", lpBinaryPathName, RegistryValueKind.ExpandString);
                key.SetValue("DisplayName", lpDisplayName);
            }
            return NewHandle(lpServiceName);
        }

        public static bool StartService(IntPtr hService, int dwNumServiceArgs, string[] lpServiceArgVectors)
        {
            using (RegistryKey key = OpenServiceKey(hService, false))
            {
                if (key == null || g_Running.Contains(g_Handles[hService]) || !File.Exists(key.GetValue("ImagePath", string.Empty).ToString()))
                {
                    return false;
                }
            }
            g_Running.Add(g_Handles[hService]);
            return true;
        }

        public static bool ControlService(IntPtr hService, uint dwControl, ref SERVICE_STATUS lpServiceStatus)
        {
            using (RegistryKey key = OpenServiceKey(hService, false))
            {
                if (key == null || dwControl != SERVICE_CONTROL_STOP || !g_Running.Remove(g_Handles[hService]))
                {
                    return false;
                }
            }
            lpServiceStatus.dwCurrentState = 1; // SERVICE_STOPPED
            return true;
        }

        public static bool DeleteService(IntPtr hService)
        {
            using (RegistryKey key = OpenServiceKey(hService, false))
            {
                if (key == null)
                {
                    return false;
                }
            }
            Registry.LocalMachine.DeleteSubKeyTree(SERVICES_KEY + g_Handles[hService]);
            return true;
        }

        public static bool CloseServiceHandle(IntPtr hSCObject)
        {
            return g_Handles.Remove(hSCObject);
        }
    }

    public struct SERVICE_STATUS
    {
        public int dwCurrentState;
    }
}
