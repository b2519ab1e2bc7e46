/*
 * Hosts the monitor as a Windows service. OnStart loads the license, builds the monitoring
 * environment with a lazy cloud sink, and starts the dashboard. It then runs the engine on a
 * background task beside an hourly license revalidation loop and a ten-second license-file check,
 * all sharing one cancellation source. OnStop cancels that source, waits a bounded time, then
 * disposes the dashboard and cloud sink.
 */
using System.ServiceProcess;
using Serilog;
using UptimePier.Core.Alerts;
using UptimePier.Core.Config;
using UptimePier.Core.Cloud;
using UptimePier.Core.Dashboard;
using UptimePier.Core.Licensing;
using UptimePier.Core.Logging;
using UptimePier.Core.Monitoring;

namespace UptimePier.Cli;

/// <summary>
/// The Windows Service host: the monitor and dashboard. Installed as
/// <c>UptimePier</c>, it runs the monitor cycle and serves the local dashboard.
/// </summary>
public sealed class MonitorService : ServiceBase
{
    /// <summary>
    /// Shared by all three background loops, which end normally only when it is cancelled.
    /// </summary>
    private CancellationTokenSource? _cts;
    private Task? _loop;
    private DashboardServer? _dashboard;
    private LazyRelayCloudSink? _cloud;
    public MonitorService()
    {
        ServiceName = CliApp.ServiceName;
        CanStop = true;
    }
    protected override void OnStart(string[] args)
    {
        // Calls AppLicense.Initialize again when the license file changes, but only when the
        // follow loop polls it.
        var licenseWatcher = new LicenseFileWatcher(() => AppLicense.LicenseFilePath, AppLicense.Initialize);
        AppLicense.Initialize();
        MonitorHost.EnsureDashboardKey(null);
        _cloud = new LazyRelayCloudSink(Paths.Root, () => RelayCloudSink.ReadToken(AppLicense.LicenseFilePath));
        var env = MonitorHost.Create(AutoTicketLogging.CurrentVersion(), cloudSink: _cloud);
        _dashboard = new DashboardServer(env.LoadSettings, env.Status, env.Events);
        // A start failure is returned rather than thrown, so monitoring continues without a
        // dashboard.
        var dashError = _dashboard.Start();
        if (dashError is not null) Log.Warning("Dashboard: {Error}", dashError);
        _cts = new CancellationTokenSource();
        var engine = new MonitorEngine(env);
        _loop = Task.Run(async () =>
        {
            var revalidate = Task.Run(async () =>
            {
                while (!_cts.IsCancellationRequested)
                {
                    try { await AppLicense.RevalidateIfDueAsync(); }
                    catch (Exception ex) { Log.Warning("License check failed ({Type})", ex.GetType().Name); }
                    // Cancelling the token cuts short the hour-long wait, so a stop is not delayed
                    // by it.
                    try { await Task.Delay(TimeSpan.FromHours(1), _cts.Token); }
                    catch (OperationCanceledException) { break; }
                }
            });
            var follow = Task.Run(async () =>
            {
                while (!_cts.IsCancellationRequested)
                {
                    if (licenseWatcher.CheckAndReload())
                        Log.Information("License file changed: license reloaded");
                    try { await Task.Delay(TimeSpan.FromSeconds(10), _cts.Token); }
                    catch (OperationCanceledException) { break; }
                }
            });
            // The revalidate and follow loops are awaited only after the engine loop returns.
            await engine.RunLoopAsync(TimeSpan.FromSeconds(5), _cts.Token);
            // A loop that ends without a stop is abnormal: exit non-zero so the
            // Service Control Manager's failure actions restart the service.
            if (!_cts.IsCancellationRequested)
            {
                Log.Error("Monitor loop ended on its own");
                Environment.Exit(1);
            }
            await revalidate;
            await follow;
        });
        Log.Information("UptimePier service started");
    }
    protected override void OnStop()
    {
        _cts?.Cancel();
        // Waits at most 20 seconds, then carries on to disposal even if the loop is still running.
        try { _loop?.Wait(TimeSpan.FromSeconds(20)); } catch (AggregateException) { }
        _dashboard?.Dispose();
        // Bounded to 8 seconds so stopping cannot hang on the cloud sink.
        try { _cloud?.DisposeAsync().AsTask().Wait(TimeSpan.FromSeconds(8)); } catch (AggregateException) { }
        Log.Information("UptimePier service stopped");
    }
}
