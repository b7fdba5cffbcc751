/*
 * Stand-in for the Windows service control manager: Mono on Linux has no service manager, and its
 * ServiceController throws NotImplementedException. It is compiled in place of System.ServiceProcess
 * on builds that are not for Windows and holds only the members the tray app calls. An installed
 * service is a file named after the service in the folder that SERVICES_DIR names (default:
 * "services" in the temp folder), holding its status name. A read-only file refuses Start and Stop,
 * as a user without administrator rights is refused.
 */
namespace System.ServiceProcess;

public enum ServiceControllerStatus
{
    Stopped = 1, StartPending, StopPending, Running, ContinuePending, PausePending, Paused
}

public class ServiceController : IDisposable
{
    private readonly string _path;

    public ServiceController(string name)
    {
        var dir = Environment.GetEnvironmentVariable("SERVICES_DIR");
        _path = Path.Combine(string.IsNullOrEmpty(dir) ? Path.Combine(Path.GetTempPath(), "services") : dir, name);
    }

    public ServiceControllerStatus Status => File.Exists(_path)
        ? (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), File.ReadAllText(_path).Trim())
        : throw new InvalidOperationException($"Service {Path.GetFileName(_path)} was not found on this computer.");

    public void Start() => Write(ServiceControllerStatus.Running);

    public void Stop() => Write(ServiceControllerStatus.Stopped);

    private void Write(ServiceControllerStatus status)
    {
        _ = Status;   // a service that is not installed throws here, as on Windows
        if (new FileInfo(_path).IsReadOnly)
            throw new UnauthorizedAccessException($"Access to service {Path.GetFileName(_path)} is denied.");
        File.WriteAllText(_path, status.ToString());
    }

    public void WaitForStatus(ServiceControllerStatus desired, TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (Status != desired)
        {
            if (DateTime.UtcNow > deadline)
                throw new TimeoutException($"Service {Path.GetFileName(_path)} did not reach {desired}.");
            Thread.Sleep(200);
        }
    }

    public void Dispose() { }
}
