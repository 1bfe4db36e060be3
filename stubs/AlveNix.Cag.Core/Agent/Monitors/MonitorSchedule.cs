// Stand-in for the core's monitor schedule: what a monitor's Execute asks the host to do next. Delay is the time until
// the host calls Execute again; null means no further scheduled call (the monitor, if not disposed, goes on working
// from its own events until the host disposes it).
using System;

namespace AlveNix.Cag.Core.Agent
{
    public sealed class MonitorSchedule
    {
        /// <summary>Run again after the default monitor interval (1 minute).</summary>
        public static readonly MonitorSchedule Default = new MonitorSchedule("Default", TimeSpan.FromMinutes(1));
        /// <summary>A polling monitor: run again after the regular interval (1 minute).</summary>
        public static readonly MonitorSchedule Repeating = new MonitorSchedule("Repeating", TimeSpan.FromMinutes(1));
        /// <summary>Run again after the interval the user set for this monitor (the default, 1 minute, here).</summary>
        public static readonly MonitorSchedule Manual = new MonitorSchedule("Manual", TimeSpan.FromMinutes(1));
        /// <summary>A device poll: run again after the longer device interval (5 minutes).</summary>
        public static readonly MonitorSchedule MonitorDelayed = new MonitorSchedule("MonitorDelayed", TimeSpan.FromMinutes(5));
        /// <summary>Try again shortly (10 seconds).</summary>
        public static readonly MonitorSchedule Retry = new MonitorSchedule("Retry", TimeSpan.FromSeconds(10));
        /// <summary>The start-up pass is done; events drive the monitor from now on.</summary>
        public static readonly MonitorSchedule Startup = new MonitorSchedule("Startup", null);
        /// <summary>Stop calling Execute; the monitor goes on working from its events.</summary>
        public static readonly MonitorSchedule Stop = new MonitorSchedule("Stop", null);
        /// <summary>Scheduled calls are not needed; the monitor works from its events.</summary>
        public static readonly MonitorSchedule NotRequired = new MonitorSchedule("NotRequired", null);
        /// <summary>Paused: no further calls until the host starts the monitor again.</summary>
        public static readonly MonitorSchedule Pause = new MonitorSchedule("Pause", null);
        /// <summary>Suspended: no further calls until the host resumes the monitor.</summary>
        public static readonly MonitorSchedule Suspend = new MonitorSchedule("Suspend", null);
        /// <summary>The monitor has stopped working; no further calls.</summary>
        public static readonly MonitorSchedule Stopped = new MonitorSchedule("Stopped", null);
        /// <summary>The monitor is done; the host may dispose and remove it.</summary>
        public static readonly MonitorSchedule Remove = new MonitorSchedule("Remove", null);
        /// <summary>The monitor is switched off (not applicable or disposed); no further calls.</summary>
        public static readonly MonitorSchedule Off = new MonitorSchedule("Off", null);
        /// <summary>No schedule at all; no further calls.</summary>
        public static readonly MonitorSchedule None = new MonitorSchedule("None", null);

        private MonitorSchedule(string name, TimeSpan? delay)
        {
            Name = name;
            Delay = delay;
        }

        public string Name { get; private set; }

        public TimeSpan? Delay { get; private set; }

        public override string ToString()
        {
            return Name;
        }
    }
}
