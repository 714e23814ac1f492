/*
 * Stand-in for the Windows service control manager's ServiceController, over mono-service. The
 * installed services are the lines "NAME<TAB>DISPLAY NAME<TAB>PATH OF THE EXE" of a plain table,
 * SERVICE_TABLE (default /tmp/services.table), which the README's install step writes. A service
 * runs while NAME.lock beside the table holds the pid of a live process: Start runs mono-service
 * with that lock file, Stop signals the pid so that the service's OnStop runs.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4
    }

    public class TimeoutException : SystemException
    {
        public TimeoutException(string message) : base(message)
        {
        }
    }

    public class ServiceController
    {
        private readonly string executable;
        private readonly string lockFile;

        private ServiceController(string[] entry)
        {
            ServiceName = entry[0];
            DisplayName = entry[1];
            executable = entry[2];
            lockFile = Path.Combine(Path.GetDirectoryName(Table), ServiceName + ".lock");
            Refresh();
        }

        private static string Table
        {
            get { return Environment.GetEnvironmentVariable("SERVICE_TABLE") ?? "/tmp/services.table"; }
        }

        public string ServiceName { get; }
        public string DisplayName { get; }
        public ServiceControllerStatus Status { get; private set; }

        public static ServiceController[] GetServices()
        {
            if (!File.Exists(Table))
                return new ServiceController[0];
            return File.ReadAllLines(Table).Where(line => line.Contains('\t')).Select(line => new ServiceController(line.Split('\t'))).ToArray();
        }

        private int Pid()
        {
            int pid;
            return File.Exists(lockFile) && int.TryParse(File.ReadAllText(lockFile).Trim(), out pid) ? pid : 0;
        }

        public void Refresh()
        {
            int pid = Pid();
            Status = pid > 0 && Directory.Exists("/proc/" + pid) ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
        }

        public void Start()
        {
            // Mono writes this process's registry changes to disk 3 s later; the service reads them from there.
            Thread.Sleep(3500);
            Process.Start("mono-service", "-l:" + lockFile + " " + executable).WaitForExit();
            Status = ServiceControllerStatus.StartPending;
        }

        public void Stop()
        {
            Process.Start("kill", Pid().ToString()).WaitForExit();
            Status = ServiceControllerStatus.StopPending;
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime end = DateTime.Now + timeout;
            for (Refresh(); Status != desiredStatus; Refresh())
            {
                if (DateTime.Now > end)
                    throw new TimeoutException("Time out has expired and the operation has not been completed.");
                Thread.Sleep(250);
            }
        }
    }
}
