/*
 * Provides the agent's process extension on Windows. It lists processes and services by joining
 * live Process and ServiceController data with WMI records, looks up a process's owner and parent,
 * and terminates a process's descendants. The listing, owner and parent lookups are independent
 * calls that share no state besides the logger. KillChildren walks the WMI process table
 * recursively, and GetCredentialSupport hands out a UserSpecificProcess for starting programs
 * under other credentials.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.ComponentModel;
using AlveNix.Cag.Core.Agent;
using NLog;
using System.Management;
using System.Runtime.InteropServices;
using AlveNix.Cag.Core.Agent.ExtensionPoints;
using System.ServiceProcess;
using System.Diagnostics;
using WindowsAgent.Win32;
using Microsoft.Win32;
using System.Security.Principal;
using System.Linq;
using System.Collections;
using Mono.Addins;

namespace WindowsAgent
{
    [Extension]
    public class ProcessSupport : IProcess
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Returns a new UserSpecificProcess on each call; callers fill its StartInfo and start it
        /// through that type's own start methods.
        /// </summary>
        public Process GetCredentialSupport()
        {
            return new UserSpecificProcess();
        }

        /// <summary>
        /// Terminates every descendant of processId, deepest first, and leaves processId itself
        /// running. An unknown processId returns without killing anything. An exception ends the
        /// walk at the recursion level where it happens and is only logged, so callers never see
        /// it.
        /// </summary>
        public void KillChildren(int processId)
        {
            try
            {
                var managementScope = new ManagementScope(@"\\localhost\root\CIMV2", new ConnectionOptions());
                var query = new ObjectQuery("SELECT * FROM Win32_Process");
                using (ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher(managementScope, query))
                {
                    ManagementObjectCollection managementObjectCollection = managementObjectSearcher.Get();
                    // Ids are matched by comparing their string forms. The same WMI snapshot is
                    // reused below to find children, so processes started after this query are not
                    // seen at this level.
                    ManagementBaseObject parent = managementObjectCollection.Cast<ManagementBaseObject>()
                        .FirstOrDefault(p => p.GetPropertyValue("ProcessId").ToString() == processId.ToString());
                    if (parent == null)
                    {
                        return;
                    }
                    DateTime parentCreationDate = ManagementDateTimeConverter.ToDateTime(parent.GetPropertyValue("CreationDate").ToString());
                    foreach (ManagementObject current in managementObjectCollection)
                    {
                        int childId = int.Parse(current.GetPropertyValue("ProcessId").ToString(), CultureInfo.InvariantCulture);
                        // Both conditions are needed. A process whose recorded parent id equals
                        // processId but which was created before the current holder of that id is
                        // a child of an earlier process that reused the id, so it is left alone.
                        if (current.GetPropertyValue("ParentProcessId").ToString() == processId.ToString() &&
                            ManagementDateTimeConverter.ToDateTime(current.GetPropertyValue("CreationDate").ToString()) > parentCreationDate)
                        {
                            // Recursing before the kill means that for a chain 10 → 20 → 30 called
                            // with 10, process 30 is killed before 20.
                            KillChildren(childId);
                            Logger.Info("Killing child process - " + current.GetPropertyValue("Caption"));
                            // GetProcessById throws if the child exited between the query and
                            // here; the outer catch then skips the remaining siblings.
                            Process child = Process.GetProcessById(childId);
                            if (!child.HasExited)
                            {
                                child.Kill();
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Warn(e, "Could not kill possible child processes");
            }
        }

        /// <summary>
        /// A service counts as per-user only when both type bits are set, its name contains an
        /// underscore and the OS major version is at least 10. For example, a type of 0xE0 passes
        /// the mask test while 0x50 does not.
        /// </summary>
        private bool IsPerUserService(ServiceController service)
        {
            const int kUserServiceInstance = 0x80;
            const int kUserService = 0x40;

            var isPerUserProcess = (((int)service.ServiceType) & (kUserServiceInstance | kUserService)) == (kUserServiceInstance | kUserService);

            var isWindows10 = Environment.OSVersion.Version.Major >= 10;

            return isPerUserProcess && service.ServiceName.Contains("_") && isWindows10;
        }

        /// <summary>
        /// Builds one list: a ProcessInfoData for each running process, followed by a
        /// ServiceInfoData for each service that is not per-user. The WMI tables are fetched once
        /// and looked up by process id or service name. If a lookup or construction throws, only
        /// that entry is logged and skipped, so the result can be shorter than the live lists.
        /// </summary>
        public IEnumerable<ProcessInfoData> GetAllProcesses()
        {
            var listProcesses = new List<ProcessInfoData>();
            var allProcessesWmi = WmiNormalProcess.GetAll();
            var allServicesWmi = WmiServiceProcess.GetAll();

            var allProcesses = Process.GetProcesses();

            foreach (Process p in allProcesses)
            {
                try
                {
                    WmiNormalProcess wmiNormalProcess = allProcessesWmi[p.Id];
                    listProcesses.Add(new ProcessInfoData(p.Id, p.ProcessName, wmiNormalProcess.PathName));
                }
                catch (Exception e)
                {
                    Logger.Warn(e, CultureInfo.InvariantCulture, "Could not get Wmi process info for {0}", p.ProcessName);
                }
            }

            var allServices = ServiceController.GetServices();

            foreach (ServiceController svc in allServices)
            {
                try
                {
                    // Filter any per-user services as those should not be shown nor can be managed
                    if (!IsPerUserService(svc))
                    {
                        WmiServiceProcess wmiServiceProcess = allServicesWmi[svc.ServiceName];
                        // Service entries carry the WMI process id and an empty process name. The
                        // display name, status and pause/stop abilities come from
                        // ServiceController; the path, type, description and start type come from
                        // WMI.
                        listProcesses.Add(new ServiceInfoData(wmiServiceProcess.ProcessId, string.Empty,
                                                          wmiServiceProcess.PathName, svc.DisplayName,
                                                          svc.ServiceName, svc.Status, wmiServiceProcess.ServiceType,
                                                          wmiServiceProcess.Description, wmiServiceProcess.StartType,
                                                          svc.CanPauseAndContinue, svc.CanStop));
                    }
                }
                catch (Exception e)
                {
                    Logger.Warn(e, CultureInfo.InvariantCulture, "Could not get Wmi service info for {0}", svc.ServiceName);
                }

            }

            return listProcesses;
        }

        public static string GetProcessUserName(IntPtr processHandle)
        {
            try
            {
                IntPtr token;
                if (NativeMethods.OpenProcessToken(processHandle, TokenAccessLevels.Query, out token))
                {
                    try
                    {
                        using (var wi = new WindowsIdentity(token))
                        {
                            return wi.Name;
                        }
                    }
                    finally
                    {
                        NativeMethods.CloseHandle(token);
                    }
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        public string GetOwner(Process process)
        {
            if (process != null)
            {
                string userName = GetProcessUserName(process.Handle);
                if (userName != null && userName.Contains(@"\"))
                {
                    // Only the second segment is kept, so "A\B\C" yields "B".
                    userName = userName.Split(new[] { '\\' })[1];
                }
                return userName;
            }
            return null;
        }

        /// <summary>
        /// Asks WMI for one process's parent id and throws a plain Exception when no process has
        /// that id. Unlike KillChildren, it makes no creation-time comparison, so the returned
        /// parent may have exited or had its id reused.
        /// </summary>
        public uint GetParentProcessId(int processId)
        {
            string query = string.Format(CultureInfo.InvariantCulture, "SELECT ParentProcessId FROM Win32_Process WHERE ProcessId = {0}", processId);
            using (var searcher = new ManagementObjectSearcher(@"root\CIMV2", query))
            using (ManagementObjectCollection processes = searcher.Get())
            using (ManagementObjectCollection.ManagementObjectEnumerator enumerator = processes.GetEnumerator())
            {
                if (!enumerator.MoveNext())
                {
                    throw new Exception(string.Format(CultureInfo.InvariantCulture, "Process with Id:{0} not found.", processId));
                }
                // WMI reports ParentProcessId as an unsigned 32-bit value, so the unboxing cast to
                // uint matches its boxed type.
                return (uint)enumerator.Current["ParentProcessId"];
            }
        }
    }
}
