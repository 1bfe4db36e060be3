// Stand-in for the core's extension points that the platform add-in fills (event logs, processes, shutdown, VNC) and
// the data they hand back, plus the host's own process service that monitors may tell of a user change.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.ServiceProcess;
using Mono.Addins;

namespace AlveNix.Cag.Core.Agent.ExtensionPoints
{
    [TypeExtensionPoint]
    public interface IEventLog
    {
        IEnumerable<EventLogInfoData> GetEventLogs();
    }

    [Serializable]
    public class EventLogInfoData
    {
        public EventLogInfoData(string name, string displayName, int count, int filteredCount)
        {
            Name = name;
            DisplayName = displayName;
            Count = count;
            FilteredCount = filteredCount;
        }

        public string Name { get; private set; }
        public string DisplayName { get; private set; }
        public int Count { get; private set; }
        /// <summary>Entries that pass the request's filter; 0 when not filtered.</summary>
        public int FilteredCount { get; private set; }
    }

    [TypeExtensionPoint]
    public interface IProcess
    {
        IEnumerable<ProcessInfoData> GetAllProcesses();
        void KillChildren(int processId);
        uint GetParentProcessId(int processId);
        string GetOwner(Process process);
        /// <summary>A process that can start as the logged-on user (an IAltProcess).</summary>
        Process GetCredentialSupport();
    }

    public class ProcessInfoData
    {
        public ProcessInfoData(int id, string name, string path)
        {
            Id = id;
            Name = name;
            Path = path;
        }

        public int Id { get; private set; }
        public string Name { get; private set; }
        public string Path { get; private set; }
    }

    public class ServiceInfoData : ProcessInfoData
    {
        public ServiceInfoData(int processId, string name, string path, string displayName, string serviceName, ServiceControllerStatus status,
            string serviceType, string description, string startType, bool canPauseAndContinue, bool canStop)
            : base(processId, name, path)
        {
            DisplayName = displayName;
            ServiceName = serviceName;
            Status = status;
            ServiceType = serviceType;
            Description = description;
            StartType = startType;
            CanPauseAndContinue = canPauseAndContinue;
            CanStop = canStop;
        }

        public string DisplayName { get; private set; }
        public string ServiceName { get; private set; }
        public ServiceControllerStatus Status { get; private set; }
        public string ServiceType { get; private set; }
        public string Description { get; private set; }
        public string StartType { get; private set; }
        public bool CanPauseAndContinue { get; private set; }
        public bool CanStop { get; private set; }
    }

    [TypeExtensionPoint]
    public interface IShutdownWatcher
    {
        /// <summary>The machine is shutting down or restarting.</summary>
        event EventHandler Shutdown;

        /// <summary>A pending shutdown was cancelled.</summary>
        event EventHandler ShutdownAbort;

        void StartWatch();
        void StopWatch();
    }

    /// <summary>The host's agent process, told when the logged-on user changes.</summary>
    public interface IMellalioProcess
    {
        void UserChanged(string userName);
    }
}

namespace AlveNix.Cag.Core.Agent
{
    [TypeExtensionPoint]
    public interface ISetupVnc
    {
        /// <summary>Makes a VNC server listen for remote control; throws when it cannot.</summary>
        void Setup();
        void GetVncDriverStatus(out bool exists, out bool active);
        void StopVnc();
    }
}
