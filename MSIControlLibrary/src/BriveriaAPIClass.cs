using System;

namespace BriveriaWin32API
{
    public enum ServiceBootFlag
    {
        SystemStart = 1
    }

    /// <summary>
    /// Registers, starts and removes services through the service control manager.
    /// </summary>
    public static class BriveriaAPIClass
    {
        private static IntPtr OpenServiceManager()
        {
            IntPtr scm = Advapi32.OpenSCManager(null, null, Advapi32.SC_MANAGER_ALL_ACCESS);
            if (scm == IntPtr.Zero)
            {
                throw new ApplicationException("Could not open the service control manager.");
            }
            return scm;
        }

        /// <summary>
        /// Opens the service, or creates it when it is not installed, and starts it. Throws when the
        /// service can't be created or started.
        /// </summary>
        public static void InstallAndStart(string serviceName, string displayName, uint serviceType, string fileName, ServiceBootFlag bootFlag)
        {
            IntPtr scm = OpenServiceManager();
            try
            {
                IntPtr service = Advapi32.OpenService(scm, serviceName, Advapi32.SERVICE_ALL_ACCESS);
                if (service == IntPtr.Zero)
                {
                    service = Advapi32.CreateService(scm, serviceName, displayName, Advapi32.SERVICE_ALL_ACCESS, serviceType, (uint)bootFlag, Advapi32.SERVICE_ERROR_NORMAL, fileName, null, IntPtr.Zero, null, null, null);
                }

                if (service == IntPtr.Zero)
                {
                    throw new ApplicationException("Failed to install service " + serviceName + ".");
                }

                try
                {
                    if (!Advapi32.StartService(service, 0, null))
                    {
                        throw new ApplicationException("Could not start service " + serviceName + " from " + fileName + ".");
                    }
                }
                finally
                {
                    Advapi32.CloseServiceHandle(service);
                }
            }
            finally
            {
                Advapi32.CloseServiceHandle(scm);
            }
        }

        /// <summary>
        /// Stops and deletes the service. A service that is not installed is left as it is.
        /// </summary>
        public static void Uninstall(string serviceName)
        {
            IntPtr scm = OpenServiceManager();
            try
            {
                IntPtr service = Advapi32.OpenService(scm, serviceName, Advapi32.SERVICE_ALL_ACCESS);
                if (service == IntPtr.Zero)
                {
                    return;
                }

                try
                {
                    // A service that is not running can't be stopped; it is deleted all the same.
                    SERVICE_STATUS status = new SERVICE_STATUS();
                    Advapi32.ControlService(service, Advapi32.SERVICE_CONTROL_STOP, ref status);

                    if (!Advapi32.DeleteService(service))
                    {
                        throw new ApplicationException("Could not delete service " + serviceName + ".");
                    }
                }
                finally
                {
                    Advapi32.CloseServiceHandle(service);
                }
            }
            finally
            {
                Advapi32.CloseServiceHandle(scm);
            }
        }
    }
}
