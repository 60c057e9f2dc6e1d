// STAND-IN for the Windows service control manager behind System.ServiceProcess.ServiceController,
// which can't be had off Windows. It keeps each service's state in a folder, one folder per service
// holding a "status" file (SC_STANDIN_DIR, default "sc-standin" under the temp folder; the
// stand-in `cmd /c sc create|description|delete` beside this file writes the same folders).
// It only keeps states: it runs no services.
using System.IO;
using System.Threading;

namespace System.ServiceProcess
{
    internal enum ServiceControllerStatus { Stopped = 1, StartPending, StopPending, Running, ContinuePending, PausePending, Paused }

    internal class ServiceController : IDisposable
    {
        readonly string name;
        readonly string file;

        public ServiceController(string name)
        {
            this.name = name;
            var dir = Environment.GetEnvironmentVariable("SC_STANDIN_DIR") ?? Path.Combine(Path.GetTempPath(), "sc-standin");
            file = Path.Combine(dir, name, "status");
        }

        public ServiceControllerStatus Status => File.Exists(file)
            ? Enum.Parse<ServiceControllerStatus>(File.ReadAllText(file).Trim())
            : throw new InvalidOperationException($"Service {name} was not found on computer '.'.");

        public void Dispose() { }

        public void Start() => Set(ServiceControllerStatus.Running);

        public void Stop() => Set(ServiceControllerStatus.Stopped);

        void Set(ServiceControllerStatus status)
        {
            if (Status == status) throw new InvalidOperationException($"Service {name} is already {status}.");
            File.WriteAllText(file, status.ToString());
        }

        public void WaitForStatus(ServiceControllerStatus desired, TimeSpan timeout)
        {
            var end = DateTime.UtcNow + timeout;
            while (Status != desired)
            {
                if (DateTime.UtcNow > end) throw new System.TimeoutException($"Service {name} did not reach {desired}.");
                Thread.Sleep(100);
            }
        }
    }
}
