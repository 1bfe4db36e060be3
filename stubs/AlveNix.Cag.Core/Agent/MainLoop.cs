// Stand-in for the core's main loop: one background thread that runs queued tasks one at a time, so monitors and
// connectors can hand work from event threads to it.
using System;
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace AlveNix.Cag.Core.Agent
{
    public delegate void MainLoopTask();

    public static class MainLoop
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        private static readonly BlockingCollection<MainLoopTask> Tasks = new BlockingCollection<MainLoopTask>();
        private static readonly Thread LoopThread = StartLoop();

        private static Thread StartLoop()
        {
            var thread = new Thread(Run) { IsBackground = true, Name = "MainLoop" };
            thread.Start();
            return thread;
        }

        private static void Run()
        {
            foreach (var task in Tasks.GetConsumingEnumerable())
            {
                try
                {
                    task();
                }
                catch (Exception e)
                {
                    Logger.Warn(e, "MainLoop task failed");
                }
            }
        }

        /// <summary>Runs the task on the main loop and returns at once.</summary>
        public static void Queue(MainLoopTask task)
        {
            Tasks.Add(task);
        }

        /// <summary>Runs the task on the main loop and waits for it; its exception is thrown here.</summary>
        public static void QueueWait(MainLoopTask task)
        {
            if (Thread.CurrentThread == LoopThread)
            {
                task();
                return;
            }

            ExceptionDispatchInfo error = null;
            using (var done = new ManualResetEventSlim())
            {
                Tasks.Add(() =>
                {
                    try
                    {
                        task();
                    }
                    catch (Exception e)
                    {
                        error = ExceptionDispatchInfo.Capture(e);
                    }
                    finally
                    {
                        done.Set();
                    }
                });
                done.Wait();
            }
            error?.Throw();
        }

        /// <summary>Runs the task on the main loop once the timeout has passed.</summary>
        public static void QueueTimeout(MainLoopTask task, TimeSpan timeout)
        {
            Task.Delay(timeout).ContinueWith(_ => Queue(task));
        }
    }
}
