/*
 * Drives the main window end to end through its private controls, read by reflection. Each test
 * gets a fresh temporary data folder and settings holding one device whose TCP check points at a
 * shared open loopback port. The test then opens the window on the shared UI thread through
 * Window. Message boxes and dialogs are caught by a timer that reads and closes them, and
 * background work is awaited by polling with Until. Tests run one at a time because they share
 * environment variables, the UI thread and the service name.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceProcess;
using SOLMEVIO.Tools.Ratchet;
using UptimePier.Core.Config;
using UptimePier.Core.Licensing;
using UptimePier.Core.Model;
using UptimePier.Core.Updates;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UptimePier.UI.Tests;

/// <summary>The window's jobs through MainForm as Program creates it, each with its own data folder, on the one UI thread.</summary>
public sealed class MainFormTests : IDisposable
{
    // A port that is open on 127.0.0.1, for the device every test's settings hold.
    private static readonly TcpListener Open = Listening();
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own folder under the temp
    /// directory.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "uptimepier-ui-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Every test's check targets this port on the shared listener. The listener is never accepted
    /// from, but the connection still completes through its backlog, so the check reports the port
    /// open.
    /// </summary>
    private readonly int _port = ((IPEndPoint)Open.LocalEndpoint).Port;

    /// <summary>
    /// These variables are set before Window creates MainForm, so the form reads them. The update
    /// and ticket URLs get ports that FreePort just released, so nothing answers on them unless a
    /// test replaces one.
    /// </summary>
    public MainFormTests()
    {
        Directory.CreateDirectory(_root);
        Environment.SetEnvironmentVariable("UPTIMEPIER_DATA", _root);
        Environment.SetEnvironmentVariable("UPTIMEPIER_SCM_DIR", Path.Combine(_root, "scm"));
        Environment.SetEnvironmentVariable("UPTIMEPIER_RATCHET_URL", $"http://127.0.0.1:{FreePort()}/");
        Environment.SetEnvironmentVariable("UPTIMEPIER_AUTOTICKET_URL", $"http://127.0.0.1:{FreePort()}/");
        // FailuresBeforeDown = 1 means a single failed check would mark the device down. The
        // dashboard port starts at 0, which the Dashboard test later overwrites.
        SettingsStore.Save(new AppSettings
        {
            DashboardPort = 0,
            Devices = [new Device { Name = "Local", Host = "127.0.0.1", Checks = [new CheckDef { Kind = CheckKind.Tcp, Name = "Port", Port = _port, FailuresBeforeDown = 1 }] }],
        });
    }

    public void Dispose()
    {
        // An IOException, such as a file still being held, leaves the folder behind rather than
        // failing the test.
        try { Directory.Delete(_root, true); } catch (IOException) { }
    }

    [Fact]
    public Task It_opens_with_its_tabs_and_the_not_running_banner() => Window(form =>
    {
        // This checks both the captions and their order.
        Assert.Equal(["Status", "Devices", "Alerts", "History", "Dashboard", "License", "About"],
            F<TabControl>(form, "_tabs").TabPages.Cast<TabPage>().Select(t => t.Text));
        Assert.StartsWith("MONITORING IS NOT RUNNING.", F<Label>(form, "_banner").Text);
        return Task.CompletedTask;
    });

    [Fact]
    public Task Checks_fill_status_and_history_and_closing_while_monitoring_only_hides() => Window(async form =>
    {
        var status = Tab(form, "Status");
        // Expects a line of the form "OK    Local - Port: Port <port> open" for the one configured
        // check.
        Assert.Contains($"OK    Local - Port: Port {_port} open", await MessageBoxOf(Find<Button>(status, "Check everything now")));

        Find<Button>(status, "Monitor in this window").PerformClick();
        var checks = F<ListView>(form, "_checks");
        // Monitoring fills the list in the background, so the test polls for up to 15 seconds.
        await Until(() => checks.Items.Count > 0);
        Assert.Equal(["OK", "Local", "Port"], checks.Items[0].SubItems.Cast<ListViewItem.ListViewSubItem>().Take(3).Select(c => c.Text));
        Tab(form, "History");
        var history = F<ListView>(form, "_history");
        await Until(() => history.Items.Count > 0);
        // The first recorded transition goes from the initial UNKNOWN state to OK.
        Assert.Equal("UNKNOWN to OK", history.Items[0].SubItems[3].Text);

        // While monitoring runs, Close leaves the form hidden but not disposed. Only the tray's
        // Exit in Window disposes it.
        form.Close();
        Assert.False(form.Visible);
        Assert.False(form.IsDisposed);
    });

    [Fact]
    public Task Edit_and_remove_take_the_selected_device_after_another_window_saved() => Window(async form =>
    {
        var devices = Tab(form, "Devices");
        // Another window puts a device first; the rows on screen are not drawn again before the click.
        Button Selected(string button)
        {
            // The helper saves a device named Other ahead of Local without redrawing the list. The
            // asserts expect Local, which a row index into the reloaded list would not give,
            // because Other now sits at Local's old index.
            var saved = SettingsStore.Load();
            saved.Devices.Insert(0, new Device { Name = "Other", Host = "localhost" });
            SettingsStore.Save(saved);
            F<ListView>(form, "_devices").Items.Cast<ListViewItem>().First(i => i.Text == "Local").Selected = true;
            return Find<Button>(devices, button);
        }
        Assert.StartsWith("Remove Local ", await MessageBoxOf(Selected("Remove")));
        string? editing = null;
        // The timer is started before the click. Its ticks run on this thread's message loop, so
        // they can close the dialog even if the click does not return until the dialog closes. The
        // ??= keeps the first name it reads.
        using var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "DeviceDialog").ToList())
            {
                editing ??= F<TextBox>(dialog, "_name").Text;
                dialog.Close();
            }
        };
        timer.Start();
        Selected("Edit...").PerformClick();
        await Until(() => editing is not null);
        Assert.Equal("Local", editing);
    });

    [Fact]
    public Task Alerts_keep_secrets_out_of_settings_and_the_free_test_alert_goes_to_the_tray() => Window(async form =>
    {
        var alerts = Tab(form, "Alerts");
        Find<CheckBox>(alerts, "Microsoft Teams (workflow webhook)").Checked = true;
        F<TextBox>(form, "_teamsUrl").Text = "https://hooks.example/teams-secret";
        Find<Button>(alerts, "Save").PerformClick();
        // The switch is saved to settings, but the URL must not appear in the settings file. It
        // must instead be readable from the credential store under "webhook:teams".
        Assert.True(SettingsStore.Load().Alerts.Teams);
        Assert.DoesNotContain("teams-secret", File.ReadAllText(Paths.SettingsFile));
        Assert.Equal("https://hooks.example/teams-secret", CredentialStore.TryGet("webhook:teams", out _));

        var sent = await MessageBoxOf(Find<Button>(alerts, "Send test alert"));
        // In the free edition, the test alert reports only the tray as sent, leaves the webhook
        // channel out, and includes EditionPolicy.FreeNote.
        Assert.StartsWith("Tray: sent", sent);
        Assert.DoesNotContain("Teams:", sent);
        Assert.Contains(EditionPolicy.FreeNote, sent);
    });

    [Fact]
    public Task Dashboard_save_keeps_the_port_site_name_and_key() => Window(form =>
    {
        var dashboard = Tab(form, "Dashboard");
        // The leading and trailing spaces test trimming: " Lab " is saved as "Lab".
        F<TextBox>(form, "_siteName").Text = " Lab ";
        F<NumericUpDown>(form, "_dashPort").Value = 8585;
        Find<Button>(dashboard, "Save").PerformClick();
        var saved = SettingsStore.Load();
        Assert.Equal(("Lab", 8585), (saved.SiteName, saved.DashboardPort));
        // The first save creates a 32-character lowercase hex key. The second save must keep that
        // same key.
        Assert.Matches("^[0-9a-f]{32}$", saved.DashboardKey);
        Find<Button>(dashboard, "Save").PerformClick();
        Assert.Equal(saved.DashboardKey, SettingsStore.Load().DashboardKey);
        return Task.CompletedTask;
    });

    [Fact]
    public Task License_trial_is_refused() => Window(async form =>
    {
        var panel = Tab(form, "License").Controls.OfType<SOLMEVIO.Tools.LicensingUI.LicensePanel>().Single();
        F<TextBox>(panel, "_trialEmail").Text = "you@example.com";
        Find<Button>(panel, "Start free trial").PerformClick();
        var result = F<Label>(panel, "_result");
        // The refusal arrives asynchronously in the panel's result label. Afterwards the app must
        // still be on the unpaid edition.
        await Until(() => result.Text.Contains("refused the trial"));
        Assert.False(AppLicense.IsPaidEdition);
    });

    [Fact]
    public Task About_saves_the_update_messages_switch() => Window(form =>
    {
        // Unchecking the box saves at once, with no Save button, so the stored model reads
        // MessagesOff right away.
        Find<CheckBox>(Tab(form, "About"), "Show update messages").Checked = false;
        Assert.True(UpdateNoticeModel.ForProduct(AppInfo.Version).MessagesOff);
        return Task.CompletedTask;
    });

    [Fact]
    public async Task The_update_strip_shows_an_offered_version_and_skip_is_saved()
    {
        int port = FreePort();
        // Serves exactly one request, offering latest 99.0.0 and minimum 0.1. The URL variable is
        // set before Window, so the new form checks against this listener.
        using var ratchet = new HttpListener();
        ratchet.Prefixes.Add($"http://127.0.0.1:{port}/");
        ratchet.Start();
        _ = Task.Run(async () =>
        {
            var ctx = await ratchet.GetContextAsync();
            var body = System.Text.Encoding.UTF8.GetBytes("{\"latest\":\"99.0.0\",\"minimum\":\"0.1\"}");
            ctx.Response.OutputStream.Write(body, 0, body.Length);
            ctx.Response.Close();
        });
        Environment.SetEnvironmentVariable("UPTIMEPIER_RATCHET_URL", $"http://127.0.0.1:{port}/");
        await Window(async form =>
        {
            var strip = F<FlowLayoutPanel>(form, "_updates");
            await Until(() => strip.Visible);
            Assert.Contains("99.0.0", strip.Controls[0].Controls[0].Text);
            Find<Button>(strip, "Skip this version").PerformClick();
            Assert.False(strip.Visible);
        });
        // After Skip, the same offered versions must yield no notices.
        Assert.Empty(UpdateNoticeModel.ForProduct(AppInfo.Version).NoticesFor(new ProductVersions("99.0.0", "0.1", null, null)));
    }

    [Fact]
    public Task Install_service_registers_and_starts_it_through_cmd_and_sc() => Window(async form =>
    {
        // Walks up from the test output folder to the one holding UptimePier.sln. If no folder
        // holds it, GetDirectoryName eventually returns null and Path.Combine throws.
        string stubs = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(stubs, "UptimePier.sln"))) stubs = Path.GetDirectoryName(stubs)!;
        stubs = Path.Combine(stubs, "stubs", "path");
        // Putting the stub folder first on PATH makes the install run the stub cmd and sc.
        Environment.SetEnvironmentVariable("PATH", stubs + ":" + Environment.GetEnvironmentVariable("PATH"));
        using var service = new ServiceController("UptimePier");
        try
        {
            Find<Button>(Tab(form, "Status"), "Install Windows service...").PerformClick();
            // 600 tenths gives the install up to 60 seconds to register and start the service.
            await Until(() => Installed(service) && service.Status == ServiceControllerStatus.Running, 600);
        }
        finally
        {
            // Stops and deletes the service only if it got registered, so a later run starts
            // clean.
            if (Installed(service)) { Sc(stubs, "stop"); Sc(stubs, "delete"); }
        }
    });

    private static bool Installed(ServiceController service)
    {
        // Reading Status throws InvalidOperationException for a service that is not registered.
        // Any value it returns means the service exists.
        try { return service.Status >= 0; }
        catch (InvalidOperationException) { return false; }
    }

    /// <summary>
    /// Runs the stub sc.exe with a verb such as "stop" on the UptimePier service and waits for it
    /// to exit.
    /// </summary>
    private static void Sc(string path, string verb) =>
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Path.Combine(path, "sc.exe"), verb + " UptimePier") { UseShellExecute = false })!.WaitForExit();

    // Creates the window as Program does and runs the job once it shows; then the tray's Exit ends it.
    private static Task Window(Func<MainForm, Task> job) => Ui.Run(async () =>
    {
        // The theme and license are initialized before the form is created, as Program does.
        SOLMEVIO.Tools.WinFormsKit.ThemeManager.Initialize(SOLMEVIO.Tools.WinFormsKit.UiSettingsStore.PathFor("UptimePier"));
        AppLicense.Initialize();
        var form = new MainForm();
        var shown = new TaskCompletionSource<bool>();
        form.Shown += (_, _) => shown.TrySetResult(true);
        form.Show();
        await shown.Task;
        // The finally clicks the tray's Exit even when the job fails, so the next test never meets
        // a leftover window.
        try { await job(form); }
        finally { F<NotifyIcon>(form, "_tray").ContextMenuStrip!.Items.Cast<ToolStripItem>().Single(i => i.Text == "Exit").PerformClick(); }
        // Exit, unlike Close, must dispose the form.
        Assert.True(form.IsDisposed);
    });

    // Presses the button and answers the text of the message box it shows, closing the box.
    private static async Task<string> MessageBoxOf(Button button)
    {
        string? text = null;
        using var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
            {
                // Reads the box's text from its private field, since the box offers no public way
                // to get it.
                text ??= (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(box)!;
                box.Close();
            }
        };
        timer.Start();
        button.PerformClick();
        await Until(() => text is not null);
        return text!;
    }

    private static async Task Until(Func<bool> done, int tenths = 150)
    {
        // Polls every 100 ms, by default 150 times, which is about 15 seconds. The final Assert
        // fails the test if the condition still does not hold.
        for (int i = 0; i < tenths && !done(); i++) await Task.Delay(100);
        Assert.True(done());
    }

    private static TabPage Tab(MainForm form, string text)
    {
        var tabs = F<TabControl>(form, "_tabs");
        // Selecting the tab matters because some controls fill only when their tab is shown.
        // Single throws if the caption is missing or repeated.
        tabs.SelectedTab = tabs.TabPages.Cast<TabPage>().Single(t => t.Text == text);
        return tabs.SelectedTab;
    }

    private static T Find<T>(Control root, string text) where T : Control =>
        root.Controls.Cast<Control>().Select(c => c is T t && c.Text == text ? t : Find<T>(c, text)).FirstOrDefault(c => c is not null)!;

    private static T F<T>(object o, string name) =>
        (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(o)!;

    private static TcpListener Listening()
    {
        // Port 0 lets the operating system pick a free port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return listener;
    }

    private static int FreePort()
    {
        var l = Listening();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        // Stopping the listener frees the port for the caller to hand out as a URL.
        l.Stop();
        return port;
    }
}
