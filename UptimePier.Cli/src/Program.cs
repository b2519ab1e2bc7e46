using System.ServiceProcess;
using Serilog;
using UptimePier.Core.Config;
using UptimePier.Core.Logging;

namespace UptimePier.Cli;

internal static class Program
{
    private static async Task<int> Main(string[] args)
    {
        // As in the window: logging that cannot open its folder is skipped and the command still runs.
        try
        {
            Paths.EnsureAll();
            // Files roll daily with 14 kept, each capped at 1 GiB; the async buffer holds 10000
            // events.
            Log.Logger = AutoTicketLogging.AddAutoTicket(new LoggerConfiguration()
                .MinimumLevel.Information()
                .WriteTo.Async(a => a.File(Path.Combine(Paths.LogDir, "uptimepier-cli-.log"),
                                           rollingInterval: RollingInterval.Day, retainedFileCountLimit: 14, fileSizeLimitBytes: 1_073_741_824),
                               bufferSize: 10000)
                .CreateLogger(), appName: "uptimepier-cli", appVersion: AutoTicketLogging.CurrentVersion());
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }

        try
        {
            // "service" is the argument install-service registers: the Service Control Manager
            // starts the monitor with it and Run returns once the service is stopped.
            if (args is ["service"])
            {
                ServiceBase.Run(new MonitorService());
                return 0;
            }

            return await CliApp.RunAsync(args, Console.Out, Console.Error);
        }
        finally
        {
            Log.CloseAndFlush();
        }
    }
}
