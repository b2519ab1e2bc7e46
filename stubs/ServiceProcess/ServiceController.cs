// Stand-in for System.ServiceProcess.ServiceController on the stand-in Service Control Manager (see ServiceRegistry).
namespace System.ServiceProcess;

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

public class ServiceController(string name, string machineName) : IDisposable
{
    public ServiceController(string name) : this(name, ".") { }

    /// <summary>
    /// Read afresh each time. Throws InvalidOperationException, as on Windows, when the service is not installed
    /// or the computer's Service Control Manager cannot be reached; only this computer's can.
    /// </summary>
    public ServiceControllerStatus Status
    {
        get
        {
            if (machineName != "." && !machineName.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"Cannot open Service Control Manager on computer '{machineName}'. This operation might require other privileges.");
            if (ServiceRegistry.Read(name) is null)
                throw new InvalidOperationException($"Service '{name}' was not found on computer '{machineName}'.");
            return ServiceRegistry.State(name);
        }
    }

    public void Dispose() { }
}
