// Stand-in for System.ServiceProcess.ServiceController: Mono's throws NotImplementedException and
// there is no service control manager here, so the services live in a plain file (SERVICES_FILE,
// else services.list), one a line: name<TAB>display name<TAB>state; the native libadvapi32 stand-in
// uses the same file.
using System;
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
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7
    }

    public class ServiceController
    {
        private readonly string mName;

        private ServiceController(string name, string displayName)
        {
            mName = name;
            DisplayName = displayName;
        }

        public string DisplayName { get; }

        /// <summary>
        /// Re-read from the file on every get, unlike the real class, which keeps the last status
        /// until Refresh is called.
        /// </summary>
        public ServiceControllerStatus Status
        {
            get
            {
                string[] line = Read().FirstOrDefault(l => l[0] == mName);
                if (line == null) throw new InvalidOperationException("Service " + mName + " was not found.");
                return (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), line[2]);
            }
        }

        public static ServiceController[] GetServices()
        {
            return Read().Select(l => new ServiceController(l[0], l[1])).ToArray();
        }

        /// <summary>
        /// Writes Running at once and does not throw for a service already running, unlike Windows,
        /// which passes through StartPending and throws InvalidOperationException then.
        /// </summary>
        public void Start() { SetStatus(ServiceControllerStatus.Running); }

        public void Stop() { SetStatus(ServiceControllerStatus.Stopped); }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime end = DateTime.Now + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.Now >= end) throw new TimeoutException("Service " + mName + " did not reach " + desiredStatus + ".");
                Thread.Sleep(250);
            }
        }

        private void SetStatus(ServiceControllerStatus status)
        {
            string[][] lines = Read();
            if (!lines.Any(l => l[0] == mName)) throw new InvalidOperationException("Service " + mName + " was not found.");
            File.WriteAllLines(FilePath(), lines.Select(l => l[0] == mName ? l[0] + "\t" + l[1] + "\t" + status : string.Join("\t", l)));
        }

        private static string FilePath()
        {
            string path = Environment.GetEnvironmentVariable("SERVICES_FILE");
            return string.IsNullOrEmpty(path) ? "services.list" : path;
        }

        private static string[][] Read()
        {
            if (!File.Exists(FilePath())) return new string[0][];
            return File.ReadAllLines(FilePath()).Where(l => l.Length > 0).Select(l => l.Split('\t')).ToArray();
        }
    }
}
