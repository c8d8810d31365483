// Stand-in for Windows' Task Scheduler and COM activation, compiled only off Windows. Declared in
// the global namespace, these classes come before System.Type and Marshal in src/HostService.cs,
// so it binds to them unchanged. A task is a shell script in the folder named by TASKS_DIR.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

internal static class Type
{
    internal static System.Type GetTypeFromProgID(string progID, bool throwOnError)
    {
        System.Type found = typeof(Type).Assembly.GetTypes().FirstOrDefault(type =>
            type.GetCustomAttributes(typeof(ProgIdAttribute), false).Any(id => ((ProgIdAttribute)id).Value == progID));
        if (found == null && throwOnError)
        {
            throw new COMException("Class not registered: " + progID, unchecked((int)0x80040154));
        }
        return found;
    }
}

internal static class Marshal
{
    // Nothing here is a COM object, so there is no reference to release.
    internal static int FinalReleaseComObject(object o)
    {
        return 0;
    }
}

[ProgId("Schedule.Service")]
internal sealed class TaskService
{
    private string tasksDir;

    public void Connect()
    {
        tasksDir = Environment.GetEnvironmentVariable("TASKS_DIR");
        if (tasksDir == null)
        {
            throw new COMException("TASKS_DIR names no task folder");
        }
    }

    public TaskFolder GetFolder(string path)
    {
        return new TaskFolder(Path.Combine(tasksDir, path.TrimStart('\\')));
    }
}

internal sealed class TaskFolder
{
    private readonly string dir;

    internal TaskFolder(string dir)
    {
        this.dir = dir;
    }

    public RegisteredTask GetTask(string name)
    {
        string path = Path.Combine(dir, name);
        if (!File.Exists(path))
        {
            // As Task Scheduler answers for a task it does not hold: file not found.
            throw new COMException("No task " + name, unchecked((int)0x80070002));
        }
        return new RegisteredTask(path);
    }
}

internal sealed class RegisteredTask
{
    private readonly string path;
    // The pid is kept in a file so that a restarted service still sees the task that runs.
    private readonly string pidPath;

    internal RegisteredTask(string path)
    {
        this.path = path;
        pidPath = path + ".pid";
    }

    // 4 is running and 3 is ready, as Task Scheduler numbers them.
    public int State
    {
        get { return Started() == null ? 3 : 4; }
    }

    public object Run(object parameters)
    {
        Process process = Process.Start(new ProcessStartInfo("/bin/sh", "\"" + path + "\"") { UseShellExecute = false });
        File.WriteAllText(pidPath, process.Id.ToString());
        return process;
    }

    public void Stop(int flags)
    {
        Process process = Started();
        if (process != null)
        {
            process.Kill();
        }
    }

    private Process Started()
    {
        if (!File.Exists(pidPath))
        {
            return null;
        }
        try
        {
            Process process = Process.GetProcessById(int.Parse(File.ReadAllText(pidPath)));
            return process.HasExited ? null : process;
        }
        catch (ArgumentException)
        {
            // No process has that pid any more.
            return null;
        }
    }
}
