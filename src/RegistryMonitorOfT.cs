/*
 * Base for monitors that re-read custom fields when the registry changes. Initialize starts a
 * static watcher on HKLM\SOFTWARE\AlveNix, one per closed type T, and subscribes this instance to
 * its change event. The first Execute and every change event call CheckRegistryFields, which
 * queues work on MainLoop that runs the subclass's GetCustomFields ten seconds later. A busy flag
 * drops requests while a read is pending. After the first pass Execute only returns Pause, so
 * later reads come from watcher events alone, until Dispose unsubscribes.
 */
using System;
using AlveNix.Cag.Core;
using AlveNix.Cag.Core.Agent.ExtensionPoints;
using AlveNix.Cag.Core.Agent;
using AlveNix.Cag.Core.Agent.DomainObjects;
using AlveNix.Cag.Core.Util;

namespace WindowsAgent
{
	abstract class RegistryMonitor<T> : Monitor<MonitorData, T>
		where T : MonitorAlert
	{
		/// <summary>
		/// Static, so every instance of the same RegistryMonitor&lt;T&gt; shares one watcher and
		/// only adds its own handler.
		/// </summary>
		private static RegistryWatcher _watcher = null;
		private bool registeredWithWatcher = false;
		private bool _scannedOnce = false;
		/// <summary>
		/// Set from queuing until GetCustomFields finishes; a change arriving in between is
		/// dropped, not queued.
		/// </summary>
		private bool busy = false;

		public override MonitorSchedule Execute()
		{
			if (Disposed)
				return MonitorSchedule.Remove;

			if (!_scannedOnce)
			{
				_scannedOnce = true;
				CheckRegistryFields();
			}

			return MonitorSchedule.Pause;
		}

		public override void Initialize(System.Collections.IDictionary settings)
		{
			CreateWatcher("SOFTWARE\\AlveNix");
			if (!registeredWithWatcher && _watcher != null)
			{
				_watcher.RegChanged += _watcher_EventArrived;
				registeredWithWatcher = true;
			}
		}

		/// <summary>
		/// The catch keeps a failing check from escaping into the watcher that raised the event.
		/// </summary>
		void _watcher_EventArrived(object sender, EventArgs e)
		{
			if (Disposed)
				return;

			try
			{
				CheckRegistryFields();
			}
			catch (Exception ex)
			{
				Logger.Warning("RegistryMonitor - OnWatchedEvent - " + ex.Message);
				Logger.Warning(ex.StackTrace);
			}
		}

		void CheckRegistryFields()
		{
			MainLoop.QueueWait(() =>
			{
				// busy is tested and set inside the queued action, not where the change arrived.
				if (IsDisposed || busy)
					return;

				busy = true;

				// The read runs 10 seconds after queuing, so several changes in that window, say
				// three within 10 s, give a single read.
				MainLoop.QueueTimeout(() =>
				{
					try
					{
						GetCustomFields();
					}
					catch (Exception ex)
					{
						Logger.Warning("{0} Could not get custom fields {1}", GetType(), ex.Message);
					}
					finally
					{
						busy = false;
					}
				}, TimeSpan.FromSeconds(10));
			});
		}

		protected abstract void GetCustomFields();

		/// <summary>
		/// Only detaches this instance; the static watcher stays started for the other instances.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (Disposed)
				return;

			if (_watcher != null)
				_watcher.RegChanged -= _watcher_EventArrived;
		}

		private void CreateWatcher(string regpath)
		{
			if (_watcher == null)
			{
				try
				{
					Logger.Information("Watching registry tree at {0}", regpath);
					_watcher = new RegistryWatcher(Microsoft.Win32.RegistryHive.LocalMachine, regpath);
					_watcher.Start();
				}
				catch (Exception e)
				{
					Logger.Warning("RegistryMonitor - Failed to Start: {0}", e.Message);
					// A watcher that did not start is not kept, so the next Initialize tries again.
					_watcher = null;
				}
			}
		}


		public override bool CanSuspend
		{
			get { return false; }
		}
	}
}
