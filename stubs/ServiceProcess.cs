// Stand-in for the Windows service control manager (System.ServiceProcess), compiled only where the
// host is not Windows. The services are those that stubs/bin/sc.exe recorded: one file per service
// in ServiceController.Folder holding its binPath. <name>.pid marks the running service process,
// <name>.stop asks it to stop.
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus { Stopped = 1, Running = 4 }

    public class ServiceController : IDisposable
    {
        internal const string Folder = "/var/lib/sc-services";

        public ServiceController(string name) { ServiceName = name; }

        public string ServiceName { get; private set; }

        internal string Record(string suffix) { return Path.Combine(Folder, ServiceName + suffix); }

        public static ServiceController[] GetServices()
        {
            var list = new List<ServiceController>();
            if (Directory.Exists(Folder))
                foreach (string f in Directory.GetFiles(Folder))
                    if (Path.GetExtension(f) == "") list.Add(new ServiceController(Path.GetFileName(f)));
            return list.ToArray();
        }

        // Running while the process that recorded its pid lives.
        public ServiceControllerStatus Status
        {
            get
            {
                if (!File.Exists(Record(""))) throw new InvalidOperationException("Service " + ServiceName + " was not found on computer.");
                int pid;
                return File.Exists(Record(".pid")) && int.TryParse(File.ReadAllText(Record(".pid")), out pid)
                    && Directory.Exists("/proc/" + pid) ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
            }
        }

        // Runs the recorded command line (the quoted exe, then its arguments) in a session of its
        // own, so that it outlives its caller as a service does. It has no console: its standard
        // streams are not the caller's.
        public void Start()
        {
            File.Delete(Record(".stop"));
            Process.Start(new ProcessStartInfo("setsid", File.ReadAllText(Record("")).Trim()) {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
            }).Dispose();
        }

        public void Stop() { File.WriteAllText(Record(".stop"), ""); }

        public void WaitForStatus(ServiceControllerStatus desired, TimeSpan timeout)
        {
            DateTime end = DateTime.UtcNow + timeout;
            while (Status != desired)
            {
                if (DateTime.UtcNow > end) throw new TimeoutException("Time out has expired and the operation has not been completed.");
                Thread.Sleep(200);
            }
        }

        public void Dispose() { }
    }

    public class ServiceBase
    {
        public string ServiceName { get; set; }
        public bool CanStop { get; set; }
        public bool CanShutdown { get; set; }

        protected virtual void OnStart(string[] args) { }
        protected virtual void OnStop() { }
        protected virtual void OnShutdown() { }

        // In the service's process: records its pid, starts, waits for a stop request, stops.
        public static void Run(ServiceBase service)
        {
            var sc = new ServiceController(service.ServiceName);
            Directory.CreateDirectory(ServiceController.Folder);
            File.Delete(sc.Record(".stop"));
            File.WriteAllText(sc.Record(".pid"), Process.GetCurrentProcess().Id.ToString());
            service.OnStart(new string[0]);
            while (!File.Exists(sc.Record(".stop"))) Thread.Sleep(300);
            service.OnStop();
            File.Delete(sc.Record(".pid"));
            File.Delete(sc.Record(".stop"));
        }
    }
}
