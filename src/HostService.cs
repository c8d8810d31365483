using System;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;

internal sealed class HostService : ServiceBase
{
    private const string TaskName = "SelvoTorHostInteractive";
    private readonly object gate = new object();
    private Timer timer;
    private bool stopping;

    internal HostService()
    {
        ServiceName = "SelvoTorHost";
        CanStop = true;
        CanShutdown = true;
        AutoLog = true;
    }

    private static void WithTask(Action<object> action)
    {
        dynamic scheduler = null;
        dynamic folder = null;
        dynamic task = null;
        try
        {
            scheduler = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service", true));
            scheduler.Connect();
            folder = scheduler.GetFolder(@"\");
            task = folder.GetTask(TaskName);
            action(task);
        }
        finally
        {
            // Released in reverse order of acquisition.
            if (task != null)
            {
                Marshal.FinalReleaseComObject(task);
            }
            if (folder != null)
            {
                Marshal.FinalReleaseComObject(folder);
            }
            if (scheduler != null)
            {
                Marshal.FinalReleaseComObject(scheduler);
            }
        }
    }

    protected override void OnStart(string[] args)
    {
        stopping = false;
        timer = new Timer(CheckAgent, null, TimeSpan.Zero, TimeSpan.FromSeconds(10));
    }

    private void CheckAgent(object state)
    {
        // Skip the tick rather than wait, so slow COM calls never pile up ticks and ticks do
        // nothing while OnStop holds the lock.
        if (!Monitor.TryEnter(gate))
        {
            return;
        }

        try
        {
            // Checked under the lock because a tick already in flight when OnStop disposes the
            // timer could otherwise restart the task after it was stopped.
            if (stopping)
            {
                return;
            }

            WithTask(delegate (dynamic task)
            {
                int taskState = (int)task.State;
                // Task Scheduler state 2 is queued and 4 is running.
                bool running = taskState == 2 || taskState == 4;
                if (!running)
                {
                    // Run returns a running-task object, released at once so no COM reference is
                    // held.
                    object started = task.Run(null);
                    if (started != null)
                    {
                        Marshal.FinalReleaseComObject(started);
                    }
                }
            });
        }
        catch (COMException)
        {
            // The task may be temporarily unavailable. Try again on the next tick.
        }
        finally
        {
            Monitor.Exit(gate);
        }
    }

    protected override void OnStop()
    {
        timer.Dispose();
        lock (gate)
        {
            stopping = true;
            try
            {
                WithTask(delegate (dynamic task)
                {
                    int taskState = (int)task.State;
                    bool running = taskState == 4;
                    if (running)
                    {
                        task.Stop(0);
                    }
                });
            }
            catch (COMException)
            {
                // Stopping the interactive task is best effort if the task is absent.
            }
        }
    }

    protected override void OnShutdown()
    {
        // ServiceBase does not call OnStop at shutdown, so the task is halted here.
        OnStop();
        base.OnShutdown();
    }

    internal static void Main()
    {
        Run(new HostService());
    }
}
