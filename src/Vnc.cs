/*
 * Makes sure a VNC server is listening on port 5900 for the agent, starting the bundled UltraVNC
 * service when nothing answers, and stops that service again only if the agent started it. Vnc is
 * the extension entry point. It calls the static VncService, whose lock and static fields record
 * whether the agent started the service and when a start was last requested. VncDriver reports
 * whether a particular display hook driver is present and attached by enumerating display devices.
 * VncService can also install the service from the winvnc.exe beside the agent assembly and kill
 * leftover winvnc processes.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;
using AlveNix.Cag.Core.Agent;
using AlveNix.Cag.Core.Util;
using AlveNix.Cag.Core.Win32;
using NLog;
using Microsoft.Win32;
using Mono.Addins;

namespace WindowsAgent
{
    [Extension]
    public class Vnc : ISetupVnc
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Throws ApplicationException when the service cannot be started or the port does not
        /// become ready; otherwise returns normally. SetSoftwareSASGeneration and
        /// ResetLastStartRequest run only when the port was already ready on entry.
        /// </summary>
        public void Setup()
        {
            bool succeeded = false;
            string exceptionMessage = string.Empty;

            bool woodmereIsReady = true;

            try
            {
                woodmereIsReady = TcpListenPort.IsReady(VncService.ListenPort);
                Logger.Info("Listen port IsReady() on {0} reports {1}", VncService.ListenPort, woodmereIsReady);
            }
            catch (Exception ex)
            {
                // Better then to report as ready and fail later
                Logger.Warn(ex, "Assuming port IsReady() as failed with");
            }

            if (!woodmereIsReady)
            {
                Logger.Info(VncService.SettingUpOwn);
                // ChangeToRunningState also returns true when the service was already running or
                // starting, for example when it was up but not yet listening.
                if (VncService.ChangeToRunningState())
                {
                    TimeSpan buffer = TimeSpan.FromSeconds(10);
                    TimeSpan wait = TimeSpan.FromMilliseconds(1000);
                    // maxChecks = 10000 ms / 1000 ms = 10. checkCount is compared before each
                    // sleep, so the loop allows 10 sleeps and 11 probes (about ten seconds) before
                    // giving up with PortNotReady.
                    var maxChecks = (int)(buffer.TotalMilliseconds / wait.TotalMilliseconds);

                    int checkCount = 0;

                    while (!TcpListenPort.IsReady(VncService.ListenPort))
                    {
                        if (checkCount == maxChecks)
                        {
                            exceptionMessage = VncService.PortNotReady;
                            break;
                        }
                        Logger.Info(VncService.WaitingForPort);
                        Thread.Sleep(wait);
                        checkCount++;
                    }

                    // An empty message means the loop ended because the port became ready.
                    if (exceptionMessage.Length == 0)
                    {
                        succeeded = true;
                    }
                }
                else
                {
                    exceptionMessage = "The VNC service on the remote machine could not be started";
                }
            }
            else
            {
                succeeded = true;
                SetSoftwareSASGeneration();
                VncService.ResetLastStartRequest();
            }

            if (!succeeded)
            {
                // Both failure paths set a non-empty message, so the thrown message is never
                // blank.
                throw new ApplicationException(exceptionMessage);
            }
        }

        public void GetVncDriverStatus(out bool exists, out bool active)
        {
            VncDriver.GetStatus(out exists, out active);
        }

        /// <summary>
        /// Stops the service only when this agent started it through ChangeToRunningState; a
        /// service that was already running or starting is left alone.
        /// </summary>
        public void StopVnc()
        {
            if (VncService.RunningFromManual)
            {
                VncService.StopService();
            }
        }

        /// <summary>
        /// Writes the DWORD SoftwareSASGeneration = 3 under the HKLM Policies\System key. If the
        /// key is missing, OpenSubKey returns null and the write throws; that, like a denied write,
        /// is caught and only logged.
        /// </summary>
        private void SetSoftwareSASGeneration()
        {
            // We don't have the powershell libraries on Win8 and this is not required for Win7, so we do it via the Registry

            const string subkeySoft = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System";
            RegistryView view;

            if (Environment.Is64BitOperatingSystem)
            {
                view = RegistryView.Registry64; //64-bit version, the one the system reads, also from a 32-bit process
            }
            else
            {
                view = RegistryView.Registry32; //32-bit version
            }

            try
            {
                using (RegistryKey hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (RegistryKey key = hive.OpenSubKey(subkeySoft, true))
                {
                    key.SetValue("SoftwareSASGeneration", 3, RegistryValueKind.DWord);
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Setting SoftwareSASGeneration failed");
            }
        }
    }

    /// <summary>
    /// Looks for one display device by its description string, using the user32 enumeration API.
    /// </summary>
    public static class VncDriver
    {
        [Flags]
        internal enum DisplayDeviceStateFlags
        {
            AttachedToDesktop = 0x1,
            MultiDriver = 0x2,
            PrimaryDevice = 0x4,
            MirroringDriver = 0x8,
            VGACompatible = 0x16,
            Removable = 0x20,
            ModesPruned = 0x8000000,
            Remote = 0x4000000,
            Disconnect = 0x2000000
        }

        /// <summary>
        /// Field order, ANSI strings and fixed sizes must match the native structure, because
        /// EnumDisplayDevices fills it in place.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        internal struct DISPLAY_DEVICE
        {
            [MarshalAs(UnmanagedType.U4)]
            public int cb;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string DeviceName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string DeviceString;
            [MarshalAs(UnmanagedType.U4)]
            public DisplayDeviceStateFlags StateFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string DeviceID;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string DeviceKey;
        }

        [DllImport("user32.dll")]
        internal static extern bool EnumDisplayDevices(string lpDevice, uint iDevNum, ref DISPLAY_DEVICE lpDisplayDevice, uint dwFlags);

        /// <summary>
        /// Enumerates device indexes from 0 until EnumDisplayDevices returns false. exists becomes
        /// true when any DeviceString equals "mv video hook driver2" ignoring case, and active
        /// reflects the AttachedToDesktop bit of the last matching device. With no match, both stay
        /// false.
        /// </summary>
        public static void GetStatus(out bool exists, out bool active)
        {
            exists = false;
            active = false;

            var dd = new DISPLAY_DEVICE();
            // cb must hold the structure size before the first call; the same structure is reused
            // for every index.
            dd.cb = Marshal.SizeOf(dd);

            for (uint devNum = 0; EnumDisplayDevices(null, devNum, ref dd, 0); devNum++)
            {
                if (string.Compare("mv video hook driver2", dd.DeviceString, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    exists = true;
                    active = (dd.StateFlags & DisplayDeviceStateFlags.AttachedToDesktop) ==
                             DisplayDeviceStateFlags.AttachedToDesktop;
                }
            }
        }
    }

    /// <summary>
    /// Manages the UltraVNC Windows service. _lock serializes starting and stopping,
    /// _runningFromManual records whether the agent itself started the service, and
    /// _lastStartRequest holds the time of the latest start attempt or reset.
    /// </summary>
    internal static class VncService
    {
        public const string VncFolder = "UltraVnc";
        private const string VncServiceName = "uvnc_service";
        private const string VncBinary = "winvnc.exe";

        // public constant used for logging
        public const string LoggingName = "VNC service";
        
        // Used to know its in a ready state
        public const int ListenPort = 5900;

        public const string PortNotReady =
            "The remote agent could not connect to VNC. Please check that VNC is running and listening on the loopback address port 5900.";

        public const string SettingUpOwn = "Setting up own VNC";
        public const string WaitingForPort = "Waiting for VNC port to ready";

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private static readonly object _lock = new object();

        private static bool _runningFromManual = false;
        /// <summary>
        /// Read by StopVnc to decide whether stopping the service is this agent's job.
        /// </summary>
        public static bool RunningFromManual => _runningFromManual;

        private static DateTime _lastStartRequest;
        public static DateTime LastStartRequest => _lastStartRequest;

        public static void ResetLastStartRequest()
        {
            // Called from Setup when the port is already ready, so the timestamp also moves on a
            // confirmation, not only on a start attempt.
            _lastStartRequest = DateTime.Now;
        }

        /// <summary>
        /// Returns true when the service is running or was brought to running. A stopped service is
        /// started, a pending start is awaited, and a pending stop is awaited and then restarted,
        /// each wait lasting up to 5 seconds. Only the two branches that call Start set
        /// _runningFromManual. Any other state returns false, and any exception, including a wait
        /// timeout, is logged and returns false. The finally stamps _lastStartRequest on every
        /// call.
        /// </summary>
        public static bool ChangeToRunningState()
        {
            lock (_lock)
            {
                using (var vncService = new ServiceController(VncServiceName))
                {
                    try
                    {
                        switch (vncService.Status)
                        {
                            case ServiceControllerStatus.Stopped:
                                Logger.Info(CultureInfo.InvariantCulture, "Starting own {0}", LoggingName);

                                vncService.Start();
                                // A timeout here throws, so the flag below stays unset even though
                                // Start was issued.
                                vncService.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 5));

                                _runningFromManual = true;

                                return true;

                            case ServiceControllerStatus.Running:
                                Logger.Info(CultureInfo.InvariantCulture, "{0} already started", LoggingName);

                                return true;

                            case ServiceControllerStatus.StartPending:
                                Logger.Info(CultureInfo.InvariantCulture, "{0} busy starting", LoggingName);

                                vncService.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 5));

                                return true;

                            case ServiceControllerStatus.StopPending:
                                Logger.Info(CultureInfo.InvariantCulture, "{0} busy stopping", LoggingName);

                                vncService.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 0, 5));

                                vncService.Start();
                                vncService.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 5));

                                _runningFromManual = true;

                                return true;

                            default:
                                Logger.Info(CultureInfo.InvariantCulture, "Cannot handle {0} state - {1}", LoggingName, vncService.Status);

                                return false;
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Info(ex, "ChangeToRunningState failed");
                        return false;
                    }
                    finally
                    {
                        _lastStartRequest = DateTime.Now;
                    }
                }
            }
        }

        /// <summary>
        /// Clears the flag first, so StopVnc will not try again even if the stop below fails. A
        /// service not in Running is left as it is, and any exception is swallowed.
        /// </summary>
        public static void StopService()
        {
            lock (_lock)
            {
                _runningFromManual = false;

                try
                {
                    using (var vncService = new ServiceController(VncServiceName))
                    {
                        if (vncService.Status == ServiceControllerStatus.Running)
                        {
                            Logger.Info(CultureInfo.InvariantCulture, "Stopping {0} as no longer required", LoggingName);
                            vncService.Stop();
                        }
                    }
                }
                catch
                {
                    // purposefully ignore
                }
            }
        }

        public static void KillAllInstancesIfServiceStopped()
        {
            // Kill the processes instead of stopping the service.  This is done instead of just
            //  stopping the process because in the random chance that the service is stopped and we win a 
            //  race condition with the service manager trying to restart it.
            using (var vncService = new ServiceController(VncServiceName))
            {
                // winvnc processes are killed only when the service reports Stopped. Each Process
                // object is disposed after Kill, and an exception from Kill is not caught here.
                if (vncService.Status == ServiceControllerStatus.Stopped)
                {
                    var processes = System.Diagnostics.Process.GetProcessesByName("winvnc");
                    foreach (var process in processes)
                    {
                        using (process)
                        {
                            process.Kill();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Scans every installed service for the exact, case-sensitive name uvnc_service. The loop
        /// never breaks early, so every controller gets disposed.
        /// </summary>
        public static bool Installed()
        {
            var installed = false;
            foreach (var service in ServiceController.GetServices())
            {
                if (service.ServiceName == VncServiceName)
                {
                    installed = true;
                }
                service.Dispose();
            }

            return installed;
        }

        /// <summary>
        /// Does nothing when the service already exists. Otherwise it runs &lt;agent assembly
        /// folder&gt;\UltraVnc\winvnc.exe with -install and does not check the exit code. A missing
        /// binary throws ApplicationException naming the path.
        /// </summary>
        public static void Install()
        {
            if (!Installed())
            {
                var vncPath = Path.Combine(Path.Combine(
                                               Path.GetDirectoryName(System.Reflection.Assembly
                                                                       .GetAssembly(typeof(VncService))
                                                                       .Location),
                                               VncFolder),
                                           VncBinary);

                if (File.Exists(vncPath))
                {
                    Logger.Info(CultureInfo.InvariantCulture, "Installing {0} at {1} ", LoggingName, vncPath);

                    using (var process = System.Diagnostics.Process.Start(vncPath, "-install"))
                    {
                        // Process.Start can return null, hence the null-conditional call. The wait
                        // ends after 5000 ms even if the installer is still running.
                        process?.WaitForExit(5 * 1000);
                    }
                }
                else
                {
                    throw new ApplicationException("VNC binary cannot be found in " + vncPath);
                }
            }
        }
    }
}
