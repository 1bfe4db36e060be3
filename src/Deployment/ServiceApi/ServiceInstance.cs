/*
 * Wraps one service handle, set through ServiceHandle after construction, around the advapi32
 * service control calls. Start and Stop first read State, which queries the live status on every
 * access. Depending on that state they return early, send the request to the operating system, or
 * throw. Delete treats a deletion that is already pending as success. Every failure is raised
 * through DeployException. Replacing the handle or calling Dispose passes the current handle to
 * ServiceManager.CloseService.
 */
using System;
using System.Runtime.InteropServices;

using AlveNix.Cag.Core.Agent.Deployment;

namespace WindowsAgent.Deployment.ServiceApi
{
    public sealed class ServiceInstance : IDisposable
    {
        // Internal class to hold the Service Status
        [StructLayout(LayoutKind.Sequential)]
        internal class ServiceStatus
        {
            /// <summary>
            /// Keep these fields in their declared order: with sequential layout the status calls
            /// write the native status record straight into them. Because this is a class, it is
            /// passed by reference without ref.
            /// </summary>
            public int dwServiceType = 0;
            public ServiceState dwCurrentState = 0;
            public int dwControlsAccepted = 0;
            public int dwWin32ExitCode = 0;
            public int dwServiceSpecificExitCode = 0;
            public int dwCheckPoint = 0;
            public int dwWaitHint = 0;
        };

        // Manager object (from which the service came).
        private readonly ServiceManager _manager;

        // The Windows handle to the Service
        private IntPtr _serviceHandle = IntPtr.Zero;

        // Private methods imported from the Advapi32 DLL
        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern int QueryServiceStatus(IntPtr hService,
                                                      ServiceStatus lpServiceStatus);

        /// <summary>
        /// StartServiceA is the ANSI entry point, and the default character set marshals the
        /// argument strings as ANSI to match it.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "StartServiceA", SetLastError = true)]
        private static extern int StartService(IntPtr hService, int dwNumServiceArgs, string[] lpServiceArgVectors);

        [DllImport("advapi32.dll", EntryPoint = "OpenServiceA", CharSet = CharSet.Ansi)]
        private static extern IntPtr OpenService(IntPtr hSCManager, string lpServiceName, ServiceRights dwDesiredAccess);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern int ControlService(IntPtr hService, ServiceControl dwControl, ServiceStatus lpServiceStatus);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern int DeleteService(IntPtr hService);

        /// <summary>
        /// A shared placeholder with no manager, a zero handle and a null Name, exposed through
        /// Null.
        /// </summary>
        private static readonly ServiceInstance _null = new ServiceInstance();


        private ServiceInstance()
        {

        }

        // This only constructs a valid object if a new service is made (via the CreateService Win32 API or the
        // internals of ServiceManager.CreateService() and the subsequent ServiceManager.GetService()
        internal ServiceInstance(ServiceManager manager)
        {
            _manager = manager;
        }

        // Start the current service
        public void Start()
        {
            Start(null);
        }

        public void Start(string[] args)
        {
            // The state is read once and drives the choice: Starting or Run returns at once, Stop
            // or Stopping issues the start, and any other state such as Paused throws.
            ServiceState currState = State;

            if (currState == ServiceState.Starting || currState == ServiceState.Run) return; // Attempt to start an already started service = none for me.

            if (currState == ServiceState.Stop || currState == ServiceState.Stopping) // if it's absolutely stopped, stopping or has no state.
            {
                // With null args the call gets a count of 0 and a null vector; with args {"-v"} it
                // gets 1.
                if (StartService(_serviceHandle, args == null ? 0 : args.Length, args) == 0)
                {
                    DeployException.ThrowLastWin32Error("Could not start Service {0}.", Name);
                }
            }
            else
            {
                DeployException.Throw("Invalid status {1} for Service {0}.", Name, currState.ToString());
            }
        }

        public void Stop()
        {
            ServiceState currState = State;

            if (currState == ServiceState.Stopping || currState == ServiceState.Stop) return; // Attempt to stop an already stopped service = none for me

            if (currState == ServiceState.Starting || currState == ServiceState.Run)
            {
                ServiceStatus ss = new ServiceStatus();
                // The call returns once the stop request is accepted and does not wait for the
                // service to reach Stop.
                if (ControlService(_serviceHandle, ServiceControl.Stop, ss) == 0)
                {
                    DeployException.ThrowLastWin32Error("Could not stop the {0} service.", Name);
                }
            }
            else
            {
                DeployException.Throw("Invalid status {1} for Service {0}.", Name, currState.ToString());
            }
        }

        public void Delete()
        {
            if (DeleteService(_serviceHandle) == 0)
            {
                // The error code must be read here, before any other call can overwrite it.
                int lastError = Marshal.GetLastWin32Error();
                // A service that was already deleted while handles to it are still open reports
                // this code, so a repeated Delete returns quietly.
                if (lastError == WinErrors.ERROR_SERVICE_MARKED_FOR_DELETE)
                {
                    // Nothing to do, the service is already marked for delete.
                    return;
                }

                // fail for any other error
                DeployException.ThrowLastWin32Error("Could not delete the {0} service.", Name);
            }
        }

        #region Properties

        /// <summary>
        /// Get or set the handle to the service. Using the setter has the side-effect of closing the previous handle.
        /// </summary>
        public IntPtr ServiceHandle
        {
            get
            {
                return _serviceHandle;
            }
            // Setting a handle also closes the previous one, so two wrappers must never share one
            // handle.
            set
            {
                // Close the existing handle.
                ServiceManager.CloseService(_serviceHandle, true);

                // Set a new handle.
                _serviceHandle = value;
            }
        }


        public string Name { get; internal set; }

        public string DisplayName { get; internal set; }

        public string Executable { get; internal set; }

        public ServiceState State
        {
            get
            {
                ServiceStatus ss = new ServiceStatus();
                // Nothing is cached, so two reads in a row can return different states while the
                // service is changing.
                if (QueryServiceStatus(_serviceHandle, ss) == 0)
                {
                    DeployException.ThrowLastWin32Error("Unable to get state for Service {0}.", Name);
                }
                return ss.dwCurrentState;
            }
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Only the handle is released here; the manager is left as it is.
        /// </summary>
        public void Dispose()
        {
            // close the service handle to allow the system to delete the service.
            ServiceManager.CloseService(_serviceHandle, true);
        }
        #endregion

        /// <summary>
        /// Callers get the same single instance every time, so setting its handle affects every
        /// holder.
        /// </summary>
        public static ServiceInstance Null { get { return _null; } }
    }
}
