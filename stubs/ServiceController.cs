// Stand-in for the Windows service manager (System.ServiceProcess.ServiceController), compiled
// into the program only where the build is not on Windows. Each service is a JSON file
// <name>.json under the folder that the SERVICES_STUB_ROOT environment variable names:
// { "status": "Running", "canStop": true, "disabled": false, "dependentServices": ["Other"] }.
using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4
    }

    public sealed class ServiceController : IDisposable
    {
        private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
        {
            WriteIndented = true,
            Converters = { new JsonStringEnumConverter() }
        };
        private ServiceState? _state;

        public ServiceController(string name)
        {
            ServiceName = name;
        }

        public string ServiceName { get; }

        /// <summary>
        /// Read once and kept until Refresh, as on Windows; a service with no file throws here.
        /// </summary>
        public ServiceControllerStatus Status => State.Status;

        public bool CanStop => State.Status == ServiceControllerStatus.Running && State.CanStop;

        public ServiceController[] DependentServices =>
            State.DependentServices.Select(name => new ServiceController(name)).ToArray();

        private ServiceState State => _state ??= Load();

        private string FilePath => Path.Combine(
            Environment.GetEnvironmentVariable("SERVICES_STUB_ROOT") ?? Path.Combine(Path.GetTempPath(), "services-stub"),
            ServiceName + ".json");

        public void Refresh() => _state = null;

        /// <summary>
        /// Stops the running dependents first, then the service.
        /// </summary>
        public void Stop()
        {
            Refresh();
            if (!CanStop)
            {
                throw new InvalidOperationException($"Cannot stop {ServiceName} service on computer '.'.");
            }

            foreach (var dependent in DependentServices.Where(service => service.Status != ServiceControllerStatus.Stopped))
            {
                dependent.Stop();
            }

            Save(State with { Status = ServiceControllerStatus.Stopped });
        }

        public void Start()
        {
            Refresh();
            if (State.Disabled || State.Status != ServiceControllerStatus.Stopped)
            {
                throw new InvalidOperationException($"Cannot start service {ServiceName} on computer '.'.");
            }

            Save(State with { Status = ServiceControllerStatus.Running });
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// A missing service throws as on Windows, with ERROR_SERVICE_DOES_NOT_EXIST inside.
        /// </summary>
        private ServiceState Load()
        {
            if (!File.Exists(FilePath))
            {
                throw new InvalidOperationException($"Service {ServiceName} was not found on computer '.'.", new Win32Exception(1060));
            }

            return JsonSerializer.Deserialize<ServiceState>(File.ReadAllText(FilePath), Options)
                ?? throw new InvalidOperationException($"Service {ServiceName} was not found on computer '.'.", new Win32Exception(1060));
        }

        private void Save(ServiceState state)
        {
            File.WriteAllText(FilePath, JsonSerializer.Serialize(state, Options));
            _state = state;
        }

        private sealed record ServiceState(ServiceControllerStatus Status, bool CanStop, bool Disabled, List<string> DependentServices)
        {
            public List<string> DependentServices { get; init; } = DependentServices ?? new();
        }
    }
}
