// Stand-in for the Windows service manager and the CmdMon service, compiled in place of
// System.ServiceProcess off Windows. Each service's state is one word (Running, Stopped or
// StartPending) in the file services/<name> under the temp folder; no file: not installed.
using System.IO;

namespace System.ServiceProcess {
    public enum ServiceControllerStatus { Stopped = 1, StartPending = 2, Running = 4 }

    public class ServiceController {
        string name;
        string path;
        ServiceControllerStatus? status;

        public ServiceController(string name) {
            this.name = name;
            path = Path.Combine(Path.GetTempPath(), "services", name);
        }

        // Status is read again at its next use.
        public void Refresh() {
            status = null;
        }

        public ServiceControllerStatus Status {
            get {
                if (status == null) {
                    status = (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), Read());
                }
                return status.Value;
            }
        }

        public void Start() {
            Write("Running");
        }

        public void Stop() {
            Write("Stopped");
        }

        string Read() {
            if (!File.Exists(path)) throw new InvalidOperationException("Service " + name + " was not found.");
            return File.ReadAllText(path).Trim();
        }

        void Write(string state) {
            Read();
            File.WriteAllText(path, state);
        }
    }
}
