/*
 * Wraps Windows service control for one named service and opens a fresh ServiceController on every
 * call, so status is never cached. The query methods swallow every error and return null or false.
 * Start, Stop and Restart let exceptions reach the caller and block until the target state is
 * reached or 15 seconds pass.
 */
using System.ServiceProcess;

namespace SqlConnector.TrayApp;

public class ServiceManager
{
    private readonly string _serviceName;
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

    public ServiceManager(string? serviceName = null)
    {
        _serviceName = string.IsNullOrWhiteSpace(serviceName) ? "SqlConnectorService" : serviceName;
    }

    public ServiceControllerStatus? GetStatus()
    {
        try
        {
            using var sc = new ServiceController(_serviceName);
            return sc.Status;
        }
        catch { return null; }
    }

    public bool IsInstalled()
    {
        try
        {
            using var sc = new ServiceController(_serviceName);
            // Reading Status throws when no such service exists, so this read is the whole
            // existence check.
            _ = sc.Status;
            return true;
        }
        catch { return false; }
    }

    public void Start()
    {
        using var sc = new ServiceController(_serviceName);
        // Skipping Start when the service is already running or starting makes repeated calls
        // harmless, but the wait still runs.
        if (sc.Status != ServiceControllerStatus.Running &&
            sc.Status != ServiceControllerStatus.StartPending)
            sc.Start();
        sc.WaitForStatus(ServiceControllerStatus.Running, Timeout);
    }

    public void Stop()
    {
        using var sc = new ServiceController(_serviceName);
        if (sc.Status != ServiceControllerStatus.Stopped &&
            sc.Status != ServiceControllerStatus.StopPending)
            sc.Stop();
        sc.WaitForStatus(ServiceControllerStatus.Stopped, Timeout);
    }

    public void Restart()
    {
        // Each step has its own 15-second wait, so a restart can block for up to 30 seconds.
        Stop();
        Start();
    }
}
