// Stand-in for the core's monitor base classes: the host creates a monitor from its /Core/Monitors node, fills its
// MonitorData, calls Initialize, then Execute as each returned MonitorSchedule says, collects AlertsQueue and
// finally disposes it.
using System;
using System.Collections;
using System.Collections.Generic;
using AlveNix.Cag.Core.Agent.DomainObjects;
using Mono.Addins;

namespace AlveNix.Cag.Core.Agent
{
    [TypeExtensionPoint(Path = "/Core/Monitors")]
    public abstract class Monitor : IDisposable
    {
        protected static readonly Logger Logger = new Logger();

        protected Monitor()
            : this(new MonitorData())
        {
        }

        protected Monitor(MonitorData monitorData)
        {
            MonitorData = monitorData;
            AlertsQueue = new AlertQueue();
        }

        /// <summary>The monitor's configuration, filled by the host before Initialize.</summary>
        public MonitorData MonitorData { get; set; }

        public AlertQueue AlertsQueue { get; private set; }

        public int AlertCount
        {
            get { return AlertsQueue.Count; }
        }

        public bool Disposed { get; protected set; }

        public bool IsDisposed
        {
            get { return Disposed; }
        }

        public abstract bool CanSuspend { get; }

        public abstract void Initialize(IDictionary settings);

        public abstract MonitorSchedule Execute();

        protected abstract void Dispose(bool disposing);

        public void Dispose()
        {
            Dispose(true);
            Disposed = true;
            GC.SuppressFinalize(this);
        }
    }

    public abstract class Monitor<TData, TAlert> : Monitor
        where TData : MonitorData, new()
        where TAlert : MonitorAlert
    {
        protected Monitor()
            : base(new TData())
        {
        }

        public new TData MonitorData
        {
            get { return (TData)base.MonitorData; }
            set { base.MonitorData = value; }
        }
    }

    /// <summary>The alerts a monitor has raised, oldest first, until the host collects them.</summary>
    public sealed class AlertQueue : Queue<MonitorAlert>
    {
        public void Add(MonitorAlert alert)
        {
            Enqueue(alert);
        }
    }
}
