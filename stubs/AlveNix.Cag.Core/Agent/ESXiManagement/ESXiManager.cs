// Stand-in for the core's ESXi host manager. In place of asking the host, it reads the hosts' sensors on every query
// from the text file named by the environment variable ESXI_HOSTS_FILE:
//   # comment
//   [device UID]
//   kind: sensor name = status        (kind: disk, fan or psu; status as the host reports it, e.g. Normal, Warning)
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace AlveNix.Cag.Core.Agent.ESXiManagement
{
    public sealed class ESXiManager
    {
        private readonly string _deviceUID;

        private ESXiManager(string deviceUID)
        {
            _deviceUID = deviceUID;
        }

        /// <summary>The manager of the host with this UID, or null when no such host is known.</summary>
        public static ESXiManager GetInstance(string deviceUID)
        {
            return ReadSensors(deviceUID) != null ? new ESXiManager(deviceUID) : null;
        }

        public Dictionary<string, string> GetDiskHealthStatus()
        {
            return GetStatus("disk");
        }

        public Dictionary<string, string> GetFanStatus()
        {
            return GetStatus("fan");
        }

        public Dictionary<string, string> GetPSUStatus()
        {
            return GetStatus("psu");
        }

        /// <summary>Sensor name to status for the sensors of one kind.</summary>
        private Dictionary<string, string> GetStatus(string kind)
        {
            var sensors = ReadSensors(_deviceUID);
            if (sensors == null)
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "ESXi host '{0}' is not reachable", _deviceUID));

            Dictionary<string, string> statuses;
            return sensors.TryGetValue(kind, out statuses) ? statuses : new Dictionary<string, string>();
        }

        /// <summary>The host's sensors by kind, or null when the file does not list the host.</summary>
        private static Dictionary<string, Dictionary<string, string>> ReadSensors(string deviceUID)
        {
            var path = Environment.GetEnvironmentVariable("ESXI_HOSTS_FILE");
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return null;

            Dictionary<string, Dictionary<string, string>> sensors = null;
            var inDevice = false;
            foreach (var rawLine in File.ReadAllLines(path))
            {
                var line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                    continue;

                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    inDevice = line.Substring(1, line.Length - 2).Trim() == deviceUID;
                    if (inDevice && sensors == null)
                        sensors = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
                    continue;
                }

                var colon = line.IndexOf(':');
                var equals = line.LastIndexOf('=');
                if (colon < 0 || equals < colon)
                    throw new FormatException(string.Format(CultureInfo.InvariantCulture, "{0}: not 'kind: sensor = status': {1}", path, rawLine));
                if (!inDevice)
                    continue;

                var kind = line.Substring(0, colon).Trim();
                Dictionary<string, string> statuses;
                if (!sensors.TryGetValue(kind, out statuses))
                    sensors[kind] = statuses = new Dictionary<string, string>();
                statuses[line.Substring(colon + 1, equals - colon - 1).Trim()] = line.Substring(equals + 1).Trim();
            }
            return sensors;
        }
    }
}
