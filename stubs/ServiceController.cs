// Stand-in for Windows' service control manager (System.ServiceProcess.ServiceController), which Mono
// lacks, compiled into the installer off Windows. It reads the services that the WMI stand-in
// registers and starts one's PathName under mono-service, whose lock file holds its process id.
using System;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus { Stopped = 1, Running = 4 }

    public class ServiceController : IDisposable
    {
        private readonly string name;

        public ServiceController(string name) { this.name = name; }

        private string Lock { get { return Path.Combine(Path.GetTempPath(), name + ".lock"); } }

        // Running once the process in the lock file catches SIGTERM, which mono-service sets up after
        // OnStart has returned; the lock file is gone when the service stops.
        public ServiceControllerStatus Status
        {
            get
            {
                try
                {
                    string status = File.ReadAllText("/proc/" + File.ReadAllText(Lock).Trim() + "/status");
                    ulong caught = Convert.ToUInt64(Regex.Match(status, @"SigCgt:\s*(\w+)").Groups[1].Value, 16);
                    return (caught & 1UL << 14) != 0 ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
                }
                catch (IOException)
                {
                    return ServiceControllerStatus.Stopped;
                }
            }
        }

        public void Start()
        {
            string path;
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ManagementBaseObject.Services + name))
                path = (string)key.GetValue("PathName");
            // The mono-service script splits paths with spaces, so its program runs directly.
            string service = Path.Combine(Path.GetDirectoryName(typeof(object).Assembly.Location), "mono-service.exe");
            Process.Start(new ProcessStartInfo("mono", "\"" + service + "\" \"-l:" + Lock + "\" " + path) { UseShellExecute = false });
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            while (Status != desiredStatus)
            {
                if (stopwatch.Elapsed > timeout) throw new TimeoutException("The service did not reach " + desiredStatus + ".");
                Thread.Sleep(100);
            }
        }

        public void Dispose() { }
    }
}
