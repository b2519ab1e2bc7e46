// Stand-in for System.ServiceProcess.ServiceBase on the stand-in Service Control Manager (see ServiceRegistry).
namespace System.ServiceProcess;

public class ServiceBase
{
    public string ServiceName { get; set; } = "";
    public bool CanStop { get; set; }

    protected virtual void OnStart(string[] args) { }
    protected virtual void OnStop() { }

    /// <summary>
    /// Calls OnStart, records Running and returns after sc.exe has asked for a stop and OnStop has run. As on
    /// Windows, a service that is not installed, or whose other instance runs, cannot be started this way.
    /// </summary>
    public static void Run(ServiceBase service)
    {
        string name = service.ServiceName;
        if (ServiceRegistry.Read(name) is null || ServiceRegistry.State(name) != ServiceControllerStatus.Stopped)
        {
            Console.Error.WriteLine("Cannot start service from the command line or a debugger. A Windows Service must first be installed and then started with the Service Control Manager.");
            return;
        }

        string stop = ServiceRegistry.PathOf(name, ".stop");
        File.Delete(stop);
        try
        {
            ServiceRegistry.SetState(service, ServiceControllerStatus.StartPending);
            service.OnStart([]);
            ServiceRegistry.SetState(service, ServiceControllerStatus.Running);
            while (!File.Exists(stop)) Thread.Sleep(250);
            ServiceRegistry.SetState(service, ServiceControllerStatus.StopPending);
            service.OnStop();
        }
        finally
        {
            // No state file reads as Stopped.
            File.Delete(ServiceRegistry.PathOf(name, ".state"));
            File.Delete(stop);
        }
    }
}
