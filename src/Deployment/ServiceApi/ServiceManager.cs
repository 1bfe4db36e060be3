/*
 * Opens the service control manager of this machine and hands out ServiceInstance objects for
 * installed services, each holding a handle opened with OpenService (ANSI, as ServiceInstance
 * declares it) with the rights ServiceInstance needs: query status, start, stop and delete.
 * Dispose closes the manager's handle; each ServiceInstance closes its own.
 */
using System;
using System.Runtime.InteropServices;

using AlveNix.Cag.Core.Agent.Deployment;

namespace WindowsAgent.Deployment.ServiceApi
{
    public sealed class ServiceManager : IDisposable
    {
        private const int SC_MANAGER_CONNECT = 0x0001;

        private IntPtr _handle;

        [DllImport("advapi32.dll", EntryPoint = "OpenSCManagerA", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern IntPtr OpenSCManager(string lpMachineName, string lpDatabaseName, int dwDesiredAccess);

        [DllImport("advapi32.dll", EntryPoint = "OpenServiceA", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern IntPtr OpenService(IntPtr hSCManager, string lpServiceName, ServiceRights dwDesiredAccess);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern int CloseServiceHandle(IntPtr hSCObject);

        public ServiceManager()
        {
            _handle = OpenSCManager(null, null, SC_MANAGER_CONNECT);
            if (_handle == IntPtr.Zero)
            {
                DeployException.ThrowLastWin32Error("Could not open the service control manager.");
            }
        }

        public ServiceInstance GetService(string name)
        {
            IntPtr handle = OpenService(_handle, name, ServiceRights.QueryStatus | ServiceRights.Start | ServiceRights.Stop | ServiceRights.Delete);
            if (handle == IntPtr.Zero)
            {
                DeployException.ThrowLastWin32Error("Could not open the {0} service.", name);
            }
            return new ServiceInstance(this) { ServiceHandle = handle, Name = name };
        }

        // A zero handle is skipped; a failed close throws unless ignoreErrors is set.
        public static void CloseService(IntPtr handle, bool ignoreErrors)
        {
            if (handle != IntPtr.Zero && CloseServiceHandle(handle) == 0 && !ignoreErrors)
            {
                DeployException.ThrowLastWin32Error("Could not close the service handle.");
            }
        }

        public void Dispose()
        {
            CloseService(_handle, true);
            _handle = IntPtr.Zero;
        }
    }
}
