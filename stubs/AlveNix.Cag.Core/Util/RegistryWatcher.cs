// Stand-in for the core's registry watcher: polls a key tree through Microsoft.Win32.Registry (Mono's registry off
// Windows) and raises RegChanged when any subkey or value under it is added, removed or changed.
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace AlveNix.Cag.Core.Util
{
    public sealed class RegistryWatcher : IDisposable
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);

        private readonly RegistryHive _hive;
        private readonly string _path;
        private readonly object _sync = new object();
        private Timer _timer;
        private string _snapshot;

        public RegistryWatcher(RegistryHive hive, string path)
        {
            _hive = hive;
            _path = path;
        }

        public event EventHandler RegChanged;

        public void Start()
        {
            lock (_sync)
            {
                if (_timer != null)
                    return;
                _snapshot = Snapshot();
                _timer = new Timer(Poll, null, PollInterval, Timeout.InfiniteTimeSpan);
            }
        }

        public void Stop()
        {
            lock (_sync)
            {
                if (_timer != null)
                    _timer.Dispose();
                _timer = null;
            }
        }

        public void Dispose()
        {
            Stop();
        }

        private void Poll(object state)
        {
            try
            {
                var snapshot = Snapshot();
                var changed = snapshot != _snapshot;
                _snapshot = snapshot;
                if (changed)
                    RegChanged?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception e)
            {
                Logger.Warn(e, "RegistryWatcher - could not read {0}\\{1}", _hive, _path);
            }

            lock (_sync)
            {
                if (_timer != null)
                    _timer.Change(PollInterval, Timeout.InfiniteTimeSpan);
            }
        }

        /// <summary>The key tree as text: every key's name, then its values' names, kinds and data.</summary>
        private string Snapshot()
        {
            var text = new StringBuilder();
            using (var root = RegistryKey.OpenBaseKey(_hive, RegistryView.Default))
            using (var key = root.OpenSubKey(_path))
            {
                if (key != null)
                    Append(key, text);
            }
            return text.ToString();
        }

        private static void Append(RegistryKey key, StringBuilder text)
        {
            text.Append('[').Append(key.Name).AppendLine("]");
            foreach (var name in key.GetValueNames())
            {
                var value = key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                var items = value as Array;
                text.Append(name).Append('(').Append(key.GetValueKind(name)).Append(")=")
                    .AppendLine(items != null ? string.Join(",", items.Cast<object>().Select(item => Convert.ToString(item, CultureInfo.InvariantCulture)).ToArray())
                                              : Convert.ToString(value, CultureInfo.InvariantCulture));
            }
            foreach (var subKeyName in key.GetSubKeyNames())
            {
                using (var subKey = key.OpenSubKey(subKeyName))
                {
                    if (subKey != null)
                        Append(subKey, text);
                }
            }
        }
    }
}
