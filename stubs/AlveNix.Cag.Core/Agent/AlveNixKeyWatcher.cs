// Stand-in for the core's shared watcher of the agent's registry key HKLM\SOFTWARE\AlveNix: one RegistryWatcher runs
// while anyone is subscribed, and every change in the key tree is passed on to the subscribers.
using System;
using AlveNix.Cag.Core.Util;
using Microsoft.Win32;

namespace AlveNix.Cag.Core.Agent
{
    public static class AlveNixKeyWatcher
    {
        private static readonly object Sync = new object();
        private static RegistryWatcher _watcher;
        private static event EventHandler Changed;

        public static void Subscribe(EventHandler handler)
        {
            lock (Sync)
            {
                Changed += handler;
                if (_watcher == null)
                {
                    _watcher = new RegistryWatcher(RegistryHive.LocalMachine, @"SOFTWARE\AlveNix");
                    _watcher.RegChanged += (sender, args) => Changed?.Invoke(sender, args);
                    _watcher.Start();
                }
            }
        }

        public static void Unsubscribe(EventHandler handler)
        {
            lock (Sync)
            {
                Changed -= handler;
                if (Changed == null && _watcher != null)
                {
                    _watcher.Dispose();
                    _watcher = null;
                }
            }
        }
    }
}
