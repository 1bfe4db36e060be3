// The host's part of the agent, and no more: starts Mono.Addins on its own folder, registers the add-in's extension
// objects in TinyIoC, creates the monitor named on the command line from its /Core/Monitors node, fills its
// MonitorData from name=value arguments, calls Initialize and Execute for a few passes and prints the alerts.
//   mono Example.exe MonitorName [Name=Value ...] [passes=N] [wait=SECONDS] [RetryCount=N]
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using Thread = System.Threading.Thread;
using AlveNix.Cag.Core.Agent;
using AlveNix.Cag.Core.Util;
using Mono.Addins;
using TinyIoC;

namespace Example
{
    public static class Host
    {
        /// <summary>Starts Mono.Addins on the program's folder and registers every extension object in TinyIoC.</summary>
        public static void Start()
        {
            if (AddinManager.IsInitialized)
                return;
            var folder = Path.GetDirectoryName(typeof(Host).Assembly.Location);
            AddinManager.Initialize(folder, folder);
            AddinManager.Registry.Update();

            var container = TinyIoCContainer.Current;
            container.Register<IProcessExecutor, ProcessExecutor>();
            foreach (var point in typeof(Monitor).Assembly.GetTypes().Where(t => t.IsInterface && t.IsDefined(typeof(TypeExtensionPointAttribute), false)))
            {
                foreach (TypeExtensionNode node in AddinManager.GetExtensionNodes(point))
                {
                    try
                    {
                        container.Register(point, node.Type);
                    }
                    catch (TypeLoadException e)
                    {
                        // A Windows-only class (ShutdownWatcher: System.Diagnostics.Eventing.Reader) does not load on Mono.
                        Console.Error.WriteLine("{0} not registered: {1}", node.Type.FullName, e.Message);
                    }
                }
            }
        }

        /// <summary>Creates the monitor whose /Core/Monitors node has the given class name, through TinyIoC.</summary>
        public static Monitor CreateMonitor(string name)
        {
            var node = AddinManager.GetExtensionNodes("/Core/Monitors").Cast<TypeExtensionNode>()
                .FirstOrDefault(n => n.Type.Name == name);
            if (node == null)
                throw new ArgumentException("No monitor named " + name + " in /Core/Monitors");
            return (Monitor)TinyIoCContainer.Current.Resolve(node.Type);
        }

        /// <summary>Sets one MonitorData property (Response.X for the response) from its text.</summary>
        public static void Set(MonitorData data, string name, string text)
        {
            object target = data;
            if (name.StartsWith("Response.", StringComparison.Ordinal))
            {
                target = data.Response ?? (data.Response = new MonitorResponse());
                name = name.Substring("Response.".Length);
            }
            var property = target.GetType().GetProperty(name);
            if (property == null)
                throw new ArgumentException(target.GetType().Name + " has no property " + name);
            property.SetValue(target, Parse(property.PropertyType, text));
        }

        private static object Parse(Type type, string text)
        {
            if (type == typeof(IPAddress))
                return IPAddress.Parse(text);
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (var item in text.Split(','))
                    list.Add(Parse(type.GetGenericArguments()[0], item.Trim()));
                return list;
            }
            return TypeDescriptor.GetConverter(type).ConvertFromInvariantString(text);
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: Example.exe MonitorName [Name=Value ...] [passes=N] [wait=SECONDS] [RetryCount=N]");
                return 2;
            }
            NLog.Config.SimpleConfigurator.ConfigureForConsoleLogging(NLog.LogLevel.Warn);
            Host.Start();
            var monitor = Host.CreateMonitor(args[0]);
            var passes = 3;
            var wait = TimeSpan.FromSeconds(15);
            var settings = new Hashtable { { "RetryCount", 1 } };
            foreach (var pair in args.Skip(1).Select(a => a.Split(new[] { '=' }, 2)))
            {
                if (pair[0] == "passes")
                    passes = int.Parse(pair[1]);
                else if (pair[0] == "wait")
                    wait = TimeSpan.FromSeconds(double.Parse(pair[1]));
                else if (pair[0] == "RetryCount")
                    settings["RetryCount"] = int.Parse(pair[1]);
                else
                    Host.Set(monitor.MonitorData, pair[0], pair[1]);
            }

            Console.WriteLine("{0} ({1})", monitor, monitor.GetType().FullName);
            monitor.Initialize(settings);
            for (var pass = 1; pass <= passes; pass++)
            {
                var schedule = monitor.Execute();
                // The host waits as the schedule says; a few passes here, each at most 'wait' apart.
                Thread.Sleep(schedule.Delay.HasValue && schedule.Delay < wait ? schedule.Delay.Value : wait);
                var alerts = monitor.AlertsQueue.ToArray();
                Console.WriteLine("pass {0}: {1}, {2} alert(s)", pass, schedule, alerts.Length);
                foreach (var alert in alerts)
                    Console.WriteLine("  " + alert);
            }
            monitor.Dispose();
            return 0;
        }
    }
}
