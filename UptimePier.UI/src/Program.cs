/*
 * Runs the desktop UI as a single instance, sets up file logging, installs exception handlers,
 * then runs the main form until it closes. IO or access errors during logging setup are swallowed,
 * so the UI still starts without a file log.
 */
using System.Security.Principal;
using Serilog;
using UptimePier.Core.Config;
using UptimePier.Core.Logging;

namespace UptimePier.UI;

internal static class Program
{
    [STAThread]
    private static int Main()
    {
        using Mutex mutex = new(true, "Local\\UptimePier_UI", out bool created);
        // A second launch exits at once with code 0; the first holds the mutex until Main returns.
        if (!created) return 0;

        try
        {
            Paths.EnsureAll();
            // Daily rolling files, keeping 14, each capped at 1 GiB, written through an async
            // buffer of 10000 events.
            Log.Logger = AutoTicketLogging.AddAutoTicket(new LoggerConfiguration()
                .MinimumLevel.Information()
                .WriteTo.Async(a => a.File(Path.Combine(Paths.LogDir, "UptimePier-.log"),
                                           rollingInterval: RollingInterval.Day, retainedFileCountLimit: 14, fileSizeLimitBytes: 1_073_741_824),
                               bufferSize: 10000)
                .CreateLogger(), appName: "UptimePier", appVersion: AppInfo.Version);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }

        ApplicationConfiguration.Initialize();
        // UI-thread exceptions go to ThreadException below instead of ending the process.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) =>
        {
            Log.Error(e.Exception, "UI.ThreadException");
            MessageBox.Show(
                $"Something went wrong and was reported to SOLMEVIO: {e.Exception.Message}",
                "UptimePier", MessageBoxButtons.OK, MessageBoxIcon.Error);
        };
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception ex) Log.Fatal(ex, "UI.UnhandledException");
            // Flushes the async buffer so the fatal entry is written before the process ends.
            Log.CloseAndFlush();
        };

        SOLMEVIO.Tools.WinFormsKit.ThemeManager.Initialize(
            SOLMEVIO.Tools.WinFormsKit.UiSettingsStore.PathFor("UptimePier"));
        Core.Licensing.AppLicense.Initialize();
        Application.Run(new MainForm());
        // Writes any buffered events before exit.
        Log.CloseAndFlush();
        return 0;
    }

}
