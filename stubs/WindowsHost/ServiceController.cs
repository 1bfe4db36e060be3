// Stand-in for the service control manager (System.ServiceProcess) off Windows: the services are the
// <service> elements of the stand-in machine file (WINDOWSHOST_MACHINE); Start and Stop write the new
// State back to the file.
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using WindowsHost;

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
        Paused = 7,
    }

    [Flags]
    public enum ServiceType
    {
        KernelDriver = 0x1,
        FileSystemDriver = 0x2,
        Adapter = 0x4,
        RecognizerDriver = 0x8,
        Win32OwnProcess = 0x10,
        Win32ShareProcess = 0x20,
        InteractiveProcess = 0x100,
    }

    public class TimeoutException : SystemException
    {
        public TimeoutException(string message) : base(message)
        {
        }
    }

    public class ServiceController : Component
    {
        private readonly string _name;
        private ServiceControllerStatus? _status;

        public ServiceController(string name)
        {
            _name = name;
        }

        public static ServiceController[] GetServices() =>
            Machine.Load().Elements("service").Select(s => new ServiceController((string)s.Attribute("Name"))).ToArray();

        public string ServiceName => Attribute("Name");

        public string DisplayName => Attribute("DisplayName");

        /// <summary>Read once and kept until Refresh, as the real controller does.</summary>
        public ServiceControllerStatus Status => (_status ?? (_status = State(Machine.Service(Machine.Load(), _name)))).Value;

        /// <summary>Win32_Service's names ("Own Process", "Share Process", "Kernel Driver"...) or a number.</summary>
        public ServiceType ServiceType
        {
            get
            {
                var text = Attribute("ServiceType") ?? string.Empty;
                int number;
                return text.Length == 0 ? 0 : int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out number)
                    ? (ServiceType)number
                    : Enum.GetValues(typeof(ServiceType)).Cast<ServiceType>().FirstOrDefault(t => t.ToString().EndsWith(text.Replace(" ", string.Empty), StringComparison.OrdinalIgnoreCase));
            }
        }

        public bool CanStop => Status != ServiceControllerStatus.Stopped && !Machine.Eq(Attribute("AcceptStop"), "False");

        public bool CanPauseAndContinue => Machine.Eq(Attribute("AcceptPause"), "True");

        public void Start()
        {
            Machine.Update(machine =>
            {
                var service = Machine.Service(machine, _name);
                if (State(service) != ServiceControllerStatus.Stopped || Machine.Eq((string)service.Attribute("StartMode"), "Disabled"))
                {
                    throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "Cannot start service {0} on computer '.'.", _name));
                }
                // The state jumps straight to Running, with no StartPending stage in between; the
                // real service control manager reports a pending state while the service starts.
                service.SetAttributeValue("State", "Running");
            });
            _status = null;
        }

        public void Stop()
        {
            Machine.Update(machine =>
            {
                var service = Machine.Service(machine, _name);
                if (State(service) == ServiceControllerStatus.Stopped)
                {
                    throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "Cannot stop {0} service on computer '.'.", _name));
                }
                // The state is set to Stopped at once, with no StopPending stage, and dependent
                // services are left as they are, whereas the real Stop stops them first.
                service.SetAttributeValue("State", "Stopped");
                if (service.Attribute("ProcessId") != null)
                {
                    service.SetAttributeValue("ProcessId", "0");
                }
            });
            _status = null;
        }

        public void Refresh()
        {
            _status = null;
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            var end = DateTime.UtcNow + timeout;
            Refresh();
            while (Status != desiredStatus)
            {
                if (DateTime.UtcNow >= end)
                {
                    throw new TimeoutException("Time out has expired and the operation has not been completed.");
                }
                Thread.Sleep(250);
                Refresh();
            }
        }

        private string Attribute(string name) => (string)Machine.Service(Machine.Load(), _name).Attribute(name);

        /// <summary>Win32_Service's State ("Running", "Stop Pending"...) as a status.</summary>
        private static ServiceControllerStatus State(XElement service) =>
            (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), ((string)service.Attribute("State") ?? "Stopped").Replace(" ", string.Empty), true);
    }
}
