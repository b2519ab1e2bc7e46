/*
 * Builds the UptimePier desktop window, whose tabs show live check status, edit the device list,
 * set alert channels, list history, configure the web dashboard, manage the license and show
 * product details. Settings come from SettingsStore and are written back only after a fresh read
 * has succeeded, while a --demo flag swaps in pretend settings that are never saved. A 4-second
 * timer calls RefreshLive, which reads the status and event stores and redraws the Status and
 * History tabs and a problem banner; RefreshAll also rebuilds the device rows and reloads the
 * Alerts and Dashboard fields. Monitoring can run inside the window through MonitorEngine and
 * DashboardServer, and then the window reads the stores that loop writes and closing it only hides
 * it to the tray.
 */
using Serilog;
using SOLMEVIO.Tools.LicensingClient;
using SOLMEVIO.Tools.LicensingUI;
using SOLMEVIO.Tools.Ratchet;
using SOLMEVIO.Tools.WinFormsKit;
using UptimePier.Core.Alerts;
using UptimePier.Core.Checks;
using UptimePier.Core.Cloud;
using UptimePier.Core.Config;
using UptimePier.Core.Dashboard;
using UptimePier.Core.Demo;
using UptimePier.Core.Monitoring;
using UptimePier.Core.Licensing;
using UptimePier.Core.Model;
using UptimePier.Core.Updates;

namespace UptimePier.UI;

/// <summary>The desktop app: watch the status, add or edit devices, manage the alert
/// channels, keep an eye on the history, and unlock it with a license.
/// <para>This window can both show a running UptimePier service and monitor on its own.
/// When the service is installed the window only displays its status; when it is not,
/// "Check now" checks the devices right away and "Monitor in this window" keeps checking
/// while the window is open, both off the same loop and alert engine the service runs.
/// Editing a device writes settings.json; the service reloads every cycle and this window
/// refreshes every few seconds.</para></summary>
internal sealed class MainForm : Form
{
    private const string AppName = "UptimePier";
    /// <summary>
    /// Name that ServiceRunning and ServiceInstalled look up through ServiceController; AppName is
    /// only the caption of message boxes.
    /// </summary>
    private const string ServiceName = "UptimePier";

    // The settings the app was launched with.
    private static readonly AppSettings? InitialSettings = SettingsStore.TryLoad();

    private readonly TabControl _tabs = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// Starts at height 0 so nothing shows until RefreshLive finds a problem; this red is kept for
    /// stale status, and other problems switch it to orange.
    /// </summary>
    private readonly Label _banner = new()
    {
        Dock = DockStyle.Top, AutoSize = false, Height = 0, Padding = new Padding(8, 6, 8, 6),
        ForeColor = Color.White, BackColor = Color.FromArgb(198, 40, 40),
    };
    /// <summary>
    /// Holds one row per update notice; stays hidden until ShowNotices adds at least one row.
    /// </summary>
    private readonly FlowLayoutPanel _updates = new()
        { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.TopDown, Visible = false };
    private readonly Label _status = new()
        { Dock = DockStyle.Bottom, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(8, 0, 0, 0) };
    /// <summary>
    /// 4000 ms, so the Status and History tabs redraw about every 4 seconds through RefreshLive.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 4000 };
    /// <summary>
    /// Visible from construction even while the window is shown; OnFormClosing hides and disposes
    /// it.
    /// </summary>
    private readonly NotifyIcon _tray = new() { Text = "UptimePier", Visible = true };
    private readonly UpdateNoticeModel _updateModel = UpdateNoticeModel.ForProduct(AppInfo.Version);
    private LicensePanel? _licensePanel;
    /// <summary>
    /// Set only by the tray menu's Exit, so OnFormClosing lets the window close even while
    /// monitoring runs in it.
    /// </summary>
    private bool _reallyExit;

    // Settings are only ever written from what was loaded, and when the file is unreadable the
    // load falls back to defaults: saving then would replace the whole file.
    // Saves are refused until a load succeeds instead.
    private AppSettings _settings = InitialSettings ?? new AppSettings();
    /// <summary>
    /// Reload rewrites this flag on every read, so one later successful read re-enables saving.
    /// </summary>
    private bool _settingsUnread = InitialSettings is null;
    // For try it out: a pretend network instead of yours.
    private bool _demo;
    /// <summary>
    /// Built once; in demo mode device edits change only this in-memory copy, because Reload and
    /// SaveSettings return early then.
    /// </summary>
    private readonly AppSettings _demoSettings = DemoData.Settings();
    // What the cycle in this window wrote, or the demo files for it: the window must show the
    // same place the cycle is writing, not the installed service's files.
    private StatusStore _statusStore = new();
    private EventStore _eventStore = new();

    /// <summary>
    /// The device list, RunOnceAsync and the stale limit go through this; the Alerts and Dashboard
    /// tabs read and write _settings directly.
    /// </summary>
    private AppSettings Effective => _demo ? _demoSettings : _settings;

    private void ShowDemoStatus() => SetStatus("Demo mode: a pretend network, nothing is probed. Use 'Monitor in this window' to watch it.");

    // Monitoring started from this window: a loop, a dashboard and the host's notifier.
    // Null while the service owns monitoring.
    private CancellationTokenSource? _hostCts;
    private DashboardServer? _hostDashboard;
    /// <summary>
    /// A non-null _hostCts is the test ToggleHost, RefreshLive and OnFormClosing use for monitoring
    /// running in this window.
    /// </summary>
    private MonitorEngine? _hostEngine;

    /// <summary>
    /// Column order must match the six strings RefreshLive puts in each row; widths are in pixels.
    /// </summary>
    private readonly ListView _checks = Grid(("Status", 80), ("Device", 190), ("Check", 170),
        ("Result", 330), ("Since", 130), ("30-day uptime", 90));
    private readonly Label _summary = new() { AutoSize = true, Margin = new Padding(8, 8, 8, 0) };
    private readonly Button _hostBtn = new() { Text = "Monitor in this window", AutoSize = true };
    private readonly Button _serviceBtn = new() { Text = "Install Windows service...", AutoSize = true };
    private readonly Button _runOnceBtn = new() { Text = "Check everything now", AutoSize = true };

    /// <summary>
    /// Matches the five values RefreshAll writes per device; each row's Tag carries the device Id.
    /// </summary>
    private readonly ListView _devices = Grid(("Device", 200), ("Address", 200), ("Group", 120),
        ("Checks", 300), ("On", 40));
    private readonly Label _deviceNote = new() { AutoSize = true, Margin = new Padding(8, 8, 8, 0) };

    /// <summary>
    /// Matches the five values RefreshLive writes per event.
    /// </summary>
    private readonly ListView _history = Grid(("Time", 140), ("Device", 190), ("Check", 170),
        ("Change", 160), ("Message", 360));

    private readonly CheckBox _trayAlert = new() { Text = "Tray notice in this window (free edition)", AutoSize = true };
    private readonly CheckBox _teams = new() { Text = "Microsoft Teams (workflow webhook)", AutoSize = true };
    /// <summary>
    /// Masked and never filled from settings: SaveAlerts stores any text typed here and then clears
    /// the box, so empty means keep the stored address.
    /// </summary>
    private readonly TextBox _teamsUrl = new() { Width = 420, UseSystemPasswordChar = true, PlaceholderText = "https://... (saved encrypted; leave empty to keep)" };
    private readonly CheckBox _slack = new() { Text = "Slack (incoming webhook)", AutoSize = true };
    private readonly TextBox _slackUrl = new() { Width = 420, UseSystemPasswordChar = true, PlaceholderText = "https://... (saved encrypted; leave empty to keep)" };
    private readonly CheckBox _email = new() { Text = "Email through your own mail server", AutoSize = true };
    private readonly TextBox _smtpHost = new() { Width = 200, PlaceholderText = "smtp host" };
    /// <summary>
    /// Range is that of TCP ports; LoadAlerts clamps the saved port into it.
    /// </summary>
    private readonly NumericUpDown _smtpPort = new() { Minimum = 1, Maximum = 65535, Value = 587, Width = 70 };
    private readonly CheckBox _smtpSsl = new() { Text = "TLS", Checked = true, AutoSize = true };
    private readonly TextBox _smtpUser = new() { Width = 160, PlaceholderText = "user (empty = none)" };
    private readonly TextBox _smtpPass = new() { Width = 160, UseSystemPasswordChar = true, PlaceholderText = "password (empty = keep)" };
    private readonly TextBox _smtpFrom = new() { Width = 220, PlaceholderText = "from address" };
    private readonly TextBox _smtpTo = new() { Width = 300, PlaceholderText = "to address(es), comma separated" };
    private readonly TextBox _heartbeat = new() { Width = 420, UseSystemPasswordChar = true, PlaceholderText = "dead-man address (optional, saved encrypted; leave empty to keep)" };
    /// <summary>
    /// 10080 minutes is seven days; 0 is the never value named in the Alerts tab label.
    /// </summary>
    private readonly NumericUpDown _remind = new() { Minimum = 0, Maximum = 10080, Value = 240, Width = 70 };
    private readonly CheckBox _ruleDown = new() { Text = "Alert when something is DOWN", AutoSize = true };
    private readonly CheckBox _ruleWarn = new() { Text = "Alert on warnings (certificate near expiry, disk filling)", AutoSize = true };
    private readonly CheckBox _ruleUp = new() { Text = "Alert when it is OK again", AutoSize = true };

    /// <summary>
    /// 0 turns the dashboard off, as LoadDashboard's link text shows.
    /// </summary>
    private readonly NumericUpDown _dashPort = new() { Minimum = 0, Maximum = 65535, Value = 8484, Width = 80 };
    private readonly CheckBox _dashNet = new() { Text = "Let other computers open the dashboard (needs the access key; the service or an administrator)", AutoSize = true };
    /// <summary>
    /// Read only: filled from settings and replaced by SaveDashboard when the saved key is shorter
    /// than 16 characters.
    /// </summary>
    private readonly TextBox _dashKey = new() { Width = 320, ReadOnly = true };
    private readonly TextBox _siteName = new() { Width = 260 };
    private readonly LinkLabel _dashLink = new() { AutoSize = true };

    public MainForm()
    {
        Text = "UptimePier - monitoring";
        // The null-forgiving operator only quiets the nullable return of ExtractAssociatedIcon.
        Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? Application.ExecutablePath)!;
        AutoScaleMode = AutoScaleMode.Dpi;
        ScreenFit.Init(this, new Size(1100, 720), new Size(800, 560), ScreenFit.CursorTarget);

        // Tabs appear in the order these builders run.
        BuildStatusTab(); BuildDevicesTab(); BuildAlertsTab(); BuildHistoryTab(); BuildDashboardTab();
        BuildLicenseTab();
        BuildAboutTab();

        var bottom = new Panel { Dock = DockStyle.Bottom, Height = 30 };
        bottom.Controls.Add(_status);

        // Docking lays out the last-added control first, so the bottom panel takes the bottom
        // edge, the banner the top, the update rows sit under the banner and the tabs fill what is
        // left.
        Controls.Add(_tabs);
        Controls.Add(_updates);
        Controls.Add(_banner);
        Controls.Add(bottom);

        // The tray reuses the window icon set above.
        _tray.Icon = Icon;
        var menu = new ContextMenuStrip();
        menu.Items.Add("Open UptimePier", null, (_, _) => ShowWindow());
        // Setting _reallyExit before Close makes OnFormClosing close instead of hiding to the
        // tray.
        menu.Items.Add("Exit", null, (_, _) => { _reallyExit = true; Close(); });
        _tray.ContextMenuStrip = menu;
        _tray.DoubleClick += (_, _) => ShowWindow();

        // A Windows Forms timer ticks on the UI thread, so RefreshLive may touch controls
        // directly.
        _timer.Tick += (_, _) => RefreshLive();
        _timer.Start();
        AppLicense.LicenseChanged += () =>
        {
            // The event may be raised off the UI thread, so the refresh is marshalled with
            // BeginInvoke, which needs a window handle and would throw before one exists.
            if (IsHandleCreated) BeginInvoke(RefreshAll);
        };

        Load += async (_, _) =>
        {
            // Skip(1) drops the program path; the flag is matched without regard to case, so
            // --DEMO works too.
            if (Environment.GetCommandLineArgs().Skip(1).Any(d => d.Equals("--demo", StringComparison.OrdinalIgnoreCase)))
            {
                _demo = true;
                ShowDemoStatus();
            }
            RefreshAll();
            // The update check finishes before license revalidation starts; both run after the
            // first RefreshAll so the window is already filled.
            await CheckForUpdateAsync();
            await RevalidateAsync();
        };

        ThemeManager.Attach(this);
        FormClosing += OnFormClosing;
    }

    // ---- UI helpers ---------------------------------------------------------

    private static ListView Grid(params (string Title, int Width)[] cols)
    {
        // Single-select, full-row details view; with HideSelection off the chosen row stays
        // highlighted while a button has focus.
        var lv = new ListView
        {
            Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true,
            HideSelection = false, MultiSelect = false,
        };
        foreach (var (title, width) in cols) lv.Columns.Add(title, width);
        return lv;
    }

    private static FlowLayoutPanel Flow(params Control[] c)
    {
        // Docks to the top and wraps, so a row of buttons flows onto more lines in a narrow
        // window.
        var p = new FlowLayoutPanel
        {
            AutoSize = true, Dock = DockStyle.Top, WrapContents = true, Padding = new Padding(6, 4, 6, 4),
        };
        p.Controls.AddRange(c);
        return p;
    }

    private static Label Lbl(string t) => new() { Text = t, AutoSize = true, Margin = new Padding(8, 8, 4, 0) };

    /// <summary>
    /// Read on every use, so a license change takes effect at the next refresh.
    /// </summary>
    private static bool Paid => AppLicense.IsPaidEdition;

    private void SetStatus(string text) => _status.Text = text;

    // ---- Status tab ---------------------------------------------------------

    private void BuildStatusTab()
    {
        // The grid is added before the top-docked button row so the button row takes the top edge
        // and the grid fills the space below it.
        var tab = new TabPage("Status");
        _hostBtn.Click += (_, _) => ToggleHost();
        _serviceBtn.Click += (_, _) => InstallService();
        _runOnceBtn.Click += async (_, _) => await RunOnceAsync();
        tab.Controls.Add(_checks);
        tab.Controls.Add(Flow(_hostBtn, _serviceBtn, _runOnceBtn, _summary));
        _tabs.TabPages.Add(tab);
    }

    // The Windows service holds the only running copy of the cycle; starting a
    // second copy in this window would double every alert.
    private static bool ServiceRunning()
    {
        // Any state other than Running, such as Stopped or a pending state, counts as not running.
        try
        {
            using var controller = new System.ServiceProcess.ServiceController(ServiceName);
            return controller.Status == System.ServiceProcess.ServiceControllerStatus.Running;
        }
        catch (InvalidOperationException) { return false; }
    }

    private static bool ServiceInstalled()
    {
        try
        {
            using var controller = new System.ServiceProcess.ServiceController(ServiceName);
            // Reading Status makes ServiceController look the service up, which throws
            // InvalidOperationException when no service has that name.
            _ = controller.Status;
            return true;
        }
        catch (InvalidOperationException) { return false; }
    }

    private void ToggleHost()
    {
        // A second press stops the loop and redraws from the service's files.
        if (_hostCts is not null) { StopHost(); RefreshLive(); return; }
        // Demo mode ignores the service because its pretend network is probed by no one else and
        // it sends no channel alerts.
        if (!_demo && ServiceRunning())
        {
            MessageBox.Show(this,
                "The UptimePier service is already monitoring. Running a second monitor would double every alert.",
                AppName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var root = Paths.Root;
        // In demo mode both delegates hand the loop the same in-memory demo settings, so device
        // edits made in the window reach the next cycle.
        Func<AppSettings> load = _demo ? () => _demoSettings : () => SettingsStore.Load();
        Func<AppSettings?> tryLoad = _demo ? () => _demoSettings : () => SettingsStore.TryLoad();
        // The tray callback runs on the loop's thread, so the balloon is shown through
        // BeginInvoke; Severity.Low and higher get the error icon, anything lower the info icon.
        var env = MonitorHost.Create(AppInfo.Version, root,
            probes: _demo ? new DemoProbes() : null,
            tray: a => BeginInvoke(() => _tray.ShowBalloonTip(8000, a.Title, a.Body,
                a.Severity >= Severity.Low ? ToolTipIcon.Error : ToolTipIcon.Info)));
        // What is monitored is what is on the screen: the dashboard and Refresh read the
        // same store the cycle writes, not the installed service's.
        _statusStore = _demo ? new StatusStore(Path.Combine(root, "demo-status.json")) : env.Status;
        _eventStore = _demo ? new EventStore(Path.Combine(root, "demo-events.jsonl")) : env.Events;
        // In demo mode the dispatcher and ping are null, IsPaid is always true and DeviceLimit is
        // null, so only the tray receives alerts.
        var host = new MonitorEnvironment
        {
            LoadSettings = load,
            TryLoadSettings = tryLoad,
            Runner = env.Runner,
            Status = _statusStore, Events = _eventStore,
            // In a pretend network alerts go to the tray only and there is no device limit.
            Dispatcher = _demo ? null : env.Dispatcher,
            Secret = env.Secret,
            IsPaid = () => _demo || Paid,
            DeviceLimit = () => _demo ? null : DevicePlan.Current(),
            Tray = env.Tray,
            Ping = _demo ? null : env.Ping,
            Version = AppInfo.Version,
        };

        // The dashboard gets the same settings delegate and stores as the loop, so the browser
        // shows what this window monitors.
        _hostDashboard = new DashboardServer(load, _statusStore, _eventStore);
        // A non-null result from Start is shown in the status line; monitoring starts either way.
        var started = _hostDashboard.Start();
        if (started is not null) SetStatus(started);

        _hostEngine = new MonitorEngine(host);
        _hostCts = new CancellationTokenSource();
        var token = _hostCts.Token;
        // The loop runs on the thread pool and is not awaited; StopHost ends it through the token.
        _ = Task.Run(() => _hostEngine.RunLoopAsync(TimeSpan.FromSeconds(3), token));
        _hostBtn.Text = "Stop monitoring in this window";
        RefreshLive();
    }

    private void StopHost()
    {
        // Cancel only signals the token; clearing the fields makes RefreshLive fall back to the
        // service's or demo files on the next tick.
        _hostCts?.Cancel();
        _hostCts = null;
        _hostDashboard?.Dispose();
        _hostDashboard = null;
        _hostBtn.Text = "Monitor in this window";
    }

    private void InstallService()
    {
        if (_demo) return;
        // Tries the lower-case executable name first, then the project-style name.
        var cli = Path.Combine(AppContext.BaseDirectory, "uptimepier-cli.exe");
        if (!File.Exists(cli)) cli = Path.Combine(AppContext.BaseDirectory, "UptimePier.Cli.exe");
        if (!File.Exists(cli))
        {
            MessageBox.Show(this, "The command line program is missing from the install folder. Run the UptimePier installer again.",
                AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Stops the in-window loop first, so it and the service to be installed do not monitor at
        // the same time.
        if (_hostCts is not null) StopHost();
        try
        {
            // The outer quotes keep cmd from stripping the quoted path, & pause holds the console
            // open to read the output, and the runas verb with shell execute asks for elevation.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("cmd.exe",
                    $"/c \"\"{cli}\" install-service & pause\"") { UseShellExecute = true, Verb = "runas" });
        }
        catch (System.ComponentModel.Win32Exception) { }
    }

    private async Task RunOnceAsync()
    {
        // Disabled so a second click cannot start an overlapping run; the finally block re-enables
        // it even when a check throws.
        _runOnceBtn.Enabled = false;
        try
        {
            var settings = Effective;
            var problems = new List<string>();
            // ActiveDevices adds its notes to problems; demo mode passes no device limit.
            var all = MonitorEngine.ActiveDevices(settings, _demo ? null : DevicePlan.Current(), problems);
            var runner = new CheckRunner(_demo ? new DemoProbes() : new Probes());
            var lines = new List<string>();
            // Flattens each enabled check of each active device into one pair and runs them all at
            // once; WhenAll keeps input order, so two devices with three checks give six lines in
            // device then check order.
            foreach (var (d, c, r) in await Task.WhenAll(all.SelectMany(d => d.Checks.Where(k => k.Enabled)
                                                                            .Select(k => (Device: d, Check: k))).ToList()
                       .Select(async w => (w.Device, w.Check, Result: await runner.RunAsync(w.Device, w.Check, DateTime.UtcNow, CancellationToken.None)))))
                lines.Add($"{(r.Level == Level.Ok ? "OK  " : r.Level == Level.Warn ? "WARN" : "DOWN")}  {d.DisplayName} - {c.DisplayName}: {r.Message}");
            // Notes from ActiveDevices follow the check results.
            lines.AddRange(problems);
            // Shows at most 60 lines; with 75 lines the first 60 appear followed by an ellipsis
            // line.
            MessageBox.Show(this, lines.Count == 0 ? "Nothing to check yet. Add a device first." :
                string.Join(Environment.NewLine, lines.Take(60)) + (lines.Count > 60 ? "\r\n..." : ""),
                AppName + " - check results");
        }
        finally
        {
            _runOnceBtn.Enabled = true;
        }
    }

    // ---- Devices tab --------------------------------------------------------

    private void BuildDevicesTab()
    {
        var tab = new TabPage("Devices");
        var add = Btn("Add device...", (_, _) => AddDevice());
        var edit = Btn("Edit...", (_, _) => EditDevice());
        var remove = Btn("Remove", (_, _) => RemoveDevice());
        var import = Btn("Import list...", (_, _) => ImportDevices());
        // Double-click is a shortcut for the Edit button.
        _devices.DoubleClick += (_, _) => EditDevice();
        tab.Controls.Add(_devices);
        tab.Controls.Add(Flow(add, edit, remove, import, _deviceNote));
        _tabs.TabPages.Add(tab);
    }

    private static Button Btn(string text, EventHandler click)
    {
        var b = new Button { Text = text, AutoSize = true };
        b.Click += click;
        return b;
    }

    private void Reload()
    {
        // Demo settings have no file behind them, so there is nothing to reread.
        if (_demo) return;
        var loaded = SettingsStore.TryLoad();
        // A failed read keeps the previous _settings for display but blocks saving until a later
        // read succeeds.
        _settingsUnread = loaded is null;
        if (loaded is not null) _settings = loaded;
    }

    // True when the settings were read, so a save may go ahead.
    private bool CanSave()
    {
        // Shows why the save was skipped, since callers only stop quietly.
        if (!_settingsUnread) return true;
        SetStatus("settings.json could not be read right now, so nothing was saved. Try again in a moment.");
        return false;
    }

    private void SaveSettings()
    {
        // Demo changes stay in memory; a blocked save leaves the edit in _settings, but the next
        // Reload that succeeds replaces it.
        if (_demo || !CanSave()) return;
        SettingsStore.Save(_settings);
    }

    private void AddDevice()
    {
        // Rereads first so the new device is added to the current file contents, not to an older
        // copy.
        Reload();
        using var d = new DeviceDialog(null);
        if (d.ShowDialog(this) != DialogResult.OK) return;
        // In demo mode this adds to the demo settings instead of the user's.
        Effective.Devices.Add(d.Result!);
        SaveSettings();
        RefreshAll();
    }

    private void EditDevice()
    {
        Reload();
        // Each row carries its device's Id from RefreshAll, and the device is found by it in the
        // fresh read, as another window may have changed the list since the rows were drawn. A
        // device that is gone is not edited.
        if (_devices.SelectedIndices.Count == 0) return;
        // Equals with object arguments compares the boxed Id stored in the row's Tag with each
        // device's Id.
        var index = Effective.Devices.FindIndex(x => Equals(x.Id, _devices.SelectedItems[0].Tag));
        // The selected device is no longer in the fresh read, so the list is redrawn rather than
        // editing another device.
        if (index < 0) { RefreshAll(); return; }
        using var d = new DeviceDialog(Effective.Devices[index]);
        if (d.ShowDialog(this) != DialogResult.OK) return;
        // The index found before the dialog opened is used for the replacement.
        Effective.Devices[index] = d.Result!;
        SaveSettings();
        RefreshAll();
    }

    private void RemoveDevice()
    {
        Reload();
        if (_devices.SelectedIndices.Count == 0) return;
        var index = Effective.Devices.FindIndex(x => Equals(x.Id, _devices.SelectedItems[0].Tag));
        if (index < 0) { RefreshAll(); return; }
        if (MessageBox.Show(this, $"Remove {Effective.Devices[index].DisplayName} and stop watching it?",
                AppName, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // Removal follows the Yes answer only; any other answer returned above.
        Effective.Devices.RemoveAt(index);
        SaveSettings();
        RefreshAll();
    }

    private void ImportDevices()
    {
        Reload();
        // A server inventory already written down in a file (or CSV): every name becomes a device with a ping check.
        using var open = new OpenFileDialog
        {
            Filter = "Text or CSV (*.txt;*.csv)|*.txt;*.csv|All files|*.*",
            Title = "A list with one computer or device per line",
        };
        if (open.ShowDialog(this) != DialogResult.OK) return;
        // On failure the error text from TryReadFile is shown as is and nothing is added.
        if (!HostList.TryReadFile(open.FileName, out var contents, out var error))
        {
            MessageBox.Show(this, error, AppName);
            return;
        }
        var (hosts, skipped) = HostList.Parse(contents);
        var added = 0;
        // The Any test rereads the device list for each name, including devices added earlier in
        // this loop, so a file listing srv1 and SRV1 adds only one device.
        foreach (var host in hosts.Where(h => !Effective.Devices.Any(d => d.Host.Equals(h, StringComparison.OrdinalIgnoreCase))))
        {
            Effective.Devices.Add(new Device
            {
                Name = host, Host = host,
                Checks = [new CheckDef { Kind = CheckKind.Ping, Name = "Ping" }],
            });
            added++;
        }
        // Saves even when no device was added, which still needs a readable settings.json.
        SaveSettings();
        RefreshAll();
        // Lists at most the first ten rejected lines after the count.
        MessageBox.Show(this, $"Added {added} device(s) with a ping check. {skipped.Count} line(s) were not valid names." +
            (skipped.Count > 0 ? Environment.NewLine + string.Join(", ", skipped.Take(10)) : ""), AppName);
    }

    // ---- Alerts tab ---------------------------------------------------------

    private void BuildAlertsTab()
    {
        var tab = new TabPage("Alerts") { AutoScroll = true };
        var panel = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.TopDown, Padding = new Padding(10), WrapContents = false };
        panel.Controls.Add(new Label { AutoSize = true, Text = "Where alerts go. Teams, Slack and email need the free trial or a license; webhook addresses and the mail password are saved encrypted on this computer." });
        panel.Controls.Add(_trayAlert);
        panel.Controls.Add(_teams);
        panel.Controls.Add(_teamsUrl);
        panel.Controls.Add(_slack);
        panel.Controls.Add(_slackUrl);
        panel.Controls.Add(_email);
        panel.Controls.Add(Flow(_smtpHost, _smtpPort, _smtpSsl, _smtpUser, _smtpPass));
        panel.Controls.Add(Flow(_smtpFrom, _smtpTo));
        panel.Controls.Add(new Label { AutoSize = true, Text = "When to alert", Margin = new Padding(0, 12, 0, 0) });
        panel.Controls.Add(_ruleDown);
        panel.Controls.Add(_ruleWarn);
        panel.Controls.Add(_ruleUp);
        panel.Controls.Add(Flow(Lbl("Remind every (minutes, 0 = never) while still down"), _remind));
        panel.Controls.Add(new Label { AutoSize = true, Text = "Dead-man address: UptimePier calls it after every healthy cycle, so a service like Healthchecks tells you if UptimePier itself stops.", Margin = new Padding(0, 12, 0, 0) });
        panel.Controls.Add(_heartbeat);
        // Send test alert first saves the form through SaveAlerts.
        panel.Controls.Add(Flow(Btn("Save", (_, _) => SaveAlerts()), Btn("Send test alert", async (_, _) => await TestAlertAsync())));
        tab.Controls.Add(panel);
        _tabs.TabPages.Add(tab);
    }

    private void LoadAlerts()
    {
        // Reads _settings, not Effective; the webhook, dead-man and password boxes are never
        // filled from saved data.
        var a = _settings.Alerts;
        _trayAlert.Checked = a.Tray;
        _teams.Checked = a.Teams;
        _slack.Checked = a.Slack;
        _email.Checked = a.Email;
        _smtpHost.Text = a.Smtp.Host;
        // NumericUpDown throws when Value is outside Minimum and Maximum, so saved numbers are
        // clamped into the control's range first.
        _smtpPort.Value = Math.Clamp(a.Smtp.Port, 1, 65535);
        _smtpSsl.Checked = a.Smtp.UseSsl;
        _smtpUser.Text = a.Smtp.User;
        _smtpFrom.Text = a.Smtp.From;
        _smtpTo.Text = string.Join(", ", a.Smtp.To);
        _ruleDown.Checked = a.RuleDown;
        _ruleWarn.Checked = a.RuleWarning;
        _ruleUp.Checked = a.RuleRecovered;
        _remind.Value = Math.Clamp(a.RemindEveryMinutes, 0, 10080);
    }

    private void SaveAlerts()
    {
        // Rereads first so the alert fields are written onto the current file contents.
        Reload();
        if (_demo) { SetStatus("Demo mode does not save settings."); return; }
        var a = _settings.Alerts;
        a.Tray = _trayAlert.Checked;
        a.Teams = _teams.Checked;
        a.Slack = _slack.Checked;
        a.Email = _email.Checked;
        a.Smtp.Host = _smtpHost.Text.Trim();
        a.Smtp.Port = (int)_smtpPort.Value;
        a.Smtp.UseSsl = _smtpSsl.Checked;
        a.Smtp.User = _smtpUser.Text.Trim();
        a.Smtp.From = _smtpFrom.Text.Trim();
        a.Smtp.To = _smtpTo.Text.Split([',', ';']).Select(t => t.Trim()).Where(t => t.Length > 0).ToList();
        a.RuleDown = _ruleDown.Checked;
        a.RuleWarning = _ruleWarn.Checked;
        a.RuleRecovered = _ruleUp.Checked;
        a.RemindEveryMinutes = (int)_remind.Value;

        // Each tuple pairs a masked box with its credential key and the name shown in a rejection
        // message.
        foreach (var (box, name, label) in new[] { (_teamsUrl, AlertSettings.TeamsKey, "Teams"), (_slackUrl, AlertSettings.SlackKey, "Slack"), (_heartbeat, AlertSettings.HeartbeatKey, "dead-man") })
        {
            var raw = box.Text.Trim();
            // An empty box keeps whatever address is already stored.
            if (raw.Length == 0) continue;
            // A rejected address returns before settings.json is written and leaves the text in
            // its box.
            if (!AlertDispatcher.IsAcceptableWebhookUrl(raw))
            {
                MessageBox.Show(this, $"The {label} address must start with https://.", AppName);
                return;
            }
            // The address goes to CredentialStore, not settings.json, and the box is cleared once
            // stored.
            CredentialStore.Set(name, raw);
            box.Clear();
        }
        // The password is stored untrimmed; any non-empty text replaces the stored one.
        if (_smtpPass.Text.Length > 0)
        {
            CredentialStore.Set(AlertSettings.SmtpPasswordKey, _smtpPass.Text);
            _smtpPass.Clear();
        }
        // The credentials above are stored whether or not this check lets the settings file be
        // written.
        if (!CanSave())
            return;
        SettingsStore.Save(_settings);
        SetStatus("Alert settings saved.");
    }

    private async Task TestAlertAsync()
    {
        // Saving first makes the dispatcher see the form's current switches and rules through
        // _settings.Alerts.
        SaveAlerts();
        // The dispatcher is given the stored-credential lookup and a tray callback, and returns
        // one result per channel it tried.
        var sent = await new AlertDispatcher(new HttpPoster(), new SmtpMailSender(), null).DeliverAsync(
            new[] { AlertEngine.TestAlert(DateTime.UtcNow) }, _settings.Alerts, Paid,
            name => CredentialStore.TryGet(name, out _),
            a => _tray.ShowBalloonTip(5000, a.Title, a.Body, ToolTipIcon.Info),
            DateTime.UtcNow);
        // An empty result means every channel is off; the free-edition note is added for unpaid
        // editions.
        MessageBox.Show(this, sent.Count == 0 ? "No channel is switched on." :
            string.Join("\r\n", sent.Select(r => $"{r.Channel}: {(r.Ok ? "sent" : r.Error)}")) +
            (Paid ? "" : "\r\n" + EditionPolicy.FreeNote), AppName + " - test alert");
    }

    // ---- History tab --------------------------------------------------------

    private void BuildHistoryTab()
    {
        var tab = new TabPage("History");
        tab.Controls.Add(_history);
        _tabs.TabPages.Add(tab);
    }

    // ---- Dashboard tab ------------------------------------------------------

    private void BuildDashboardTab()
    {
        var tab = new TabPage("Dashboard");
        var panel = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.TopDown, Padding = new Padding(10), WrapContents = false };
        panel.Controls.Add(new Label { AutoSize = true, Text = "The web dashboard shows the same status as the Status tab in any browser. It is read only and refreshes itself." });
        panel.Controls.Add(Flow(Lbl("Name shown at the top"), _siteName));
        panel.Controls.Add(Flow(Lbl("Port (0 = no dashboard)"), _dashPort));
        panel.Controls.Add(_dashNet);
        panel.Controls.Add(Flow(Lbl("Access key"), _dashKey));
        panel.Controls.Add(_dashLink);
        panel.Controls.Add(Flow(Btn("Save", (_, _) => SaveDashboard())));
        // Uses the saved port, so a port typed but not yet saved is not opened.
        _dashLink.LinkClicked += (_, _) => OpenUrl($"http://localhost:{_settings.DashboardPort}/");
        tab.Controls.Add(panel);
        _tabs.TabPages.Add(tab);
    }

    private void LoadDashboard()
    {
        _siteName.Text = _settings.SiteName;
        // Clamped for the same reason as in LoadAlerts.
        _dashPort.Value = Math.Clamp(_settings.DashboardPort, 0, 65535);
        _dashNet.Checked = _settings.DashboardAllInterfaces;
        _dashKey.Text = _settings.DashboardKey;
        // Port 0 shows the off text instead of a link.
        _dashLink.Text = _settings.DashboardPort > 0 ? $"Open http://localhost:{_settings.DashboardPort}/" : "The dashboard is off.";
    }

    private void SaveDashboard()
    {
        Reload();
        // In demo mode nothing is written and no status is shown.
        if (_demo) return;
        _settings.SiteName = _siteName.Text.Trim();
        _settings.DashboardPort = (int)_dashPort.Value;
        _settings.DashboardAllInterfaces = _dashNet.Checked;
        // A key shorter than 16 characters, including an empty one, is replaced by
        // AppSettings.NewKey.
        if (_settings.DashboardKey.Length < 16) _settings.DashboardKey = AppSettings.NewKey();
        if (!CanSave())
            return;
        // The port and the listening address only change when the listener starts
        // (service start or "Monitor in this window" press): the save says so.
        SettingsStore.Save(_settings);
        // Redraws the key and link from what was just saved.
        LoadDashboard();
        SetStatus("Saved. Restart the service (or stop and start monitoring here) to apply a new port.");
    }

    // ---- License tab --------------------------------------------------------

    private void BuildLicenseTab()
    {
        var tab = new TabPage("License");
        // The adapter pairs the license core with the note and disclosure shown in the panel.
        _licensePanel = new LicensePanel(new AppLicenseCoreAdapter(AppLicense.Core, new LicenseScreenOptions
        {
            MachineNote = "A license covers one site (up to 250, 1,000 or 5,000 devices depending on the plan, unlimited checks) and the computer that runs UptimePier. It is bound to the first computer that activates it.",
            Disclosure = AppInfo.Disclosure,
        })) { Dock = DockStyle.Fill };
        // A license change redraws everything, as the edition limits may have changed.
        _licensePanel.LicenseChanged += (_, _) => RefreshAll();
        tab.Controls.Add(_licensePanel);
        _tabs.TabPages.Add(tab);
    }

    private void BuildAboutTab()
    {
        var tab = new TabPage("About");
        var box = new TextBox
        {
            Dock = DockStyle.Fill, Multiline = true, ReadOnly = true,
            ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.None,
            Text =
                $"UptimePier {AppInfo.Version}\r\n\r\n" +
                "UptimePier watches your servers, network devices and websites from one Windows computer: ping, ports, web pages, certificates, Windows services, disk space and SNMP. It alerts you when something fails and again when it recovers, and keeps a history and a web dashboard. A flat price covers every check; nothing is counted per sensor.\r\n\r\n" +
                AppInfo.Disclosure + "\r\n\r\n" +
                "Privacy: https://www.vendor.example/privacy\r\n" +
                "Support: https://helpdesk.example/d/vendor\r\n\r\n" +
                "(c) Example Vendor, LLC",
        };
        var messages = new CheckBox
        {
            Text = "Show update messages", AutoSize = true, Dock = DockStyle.Bottom,
            Checked = !_updateModel.MessagesOff, Padding = new Padding(8),
        };
        // Each tick or untick is passed straight to the update model.
        messages.CheckedChanged += (_, _) => _updateModel.SetMessages(messages.Checked);
        tab.Controls.Add(box);
        tab.Controls.Add(messages);
        _tabs.TabPages.Add(tab);
    }

    // ---- live data ------------------------------------------------------------

    private void RefreshAll()
    {
        // Rebuilds the device rows from Effective, then reloads the other tabs and the live data.
        var s = Effective;
        _devices.Items.Clear();
        foreach (var d in s.Devices)
        {
            // The Tag stores the device Id that EditDevice and RemoveDevice look up in a fresh
            // read.
            _devices.Items.Add(new ListViewItem(new[]
            {
                d.DisplayName, d.Host, d.Group,
                string.Join(", ", d.Checks.Select(c => c.DisplayName)),
                d.Enabled ? "yes" : "no",
            }) { Tag = d.Id });
        }

        // Only enabled devices count toward the plan limit; demo mode has no limit and so no note.
        var overLimit = _demo ? null : DevicePlan.Problem(DevicePlan.Current(), s.Devices.Count(d => d.Enabled));
        _deviceNote.Text = $"{s.Devices.Count} devices." + (overLimit is null ? "" : " " + overLimit);
        // Firebrick marks an over-limit note, grey the plain count.
        _deviceNote.ForeColor = overLimit is null ? SystemColors.GrayText : Color.Firebrick;

        // These reload from _settings, so unsaved typing on the Alerts and Dashboard tabs is
        // replaced.
        LoadAlerts();
        LoadDashboard();
        // The free-edition note replaces the status line for unpaid editions outside demo mode.
        if (!_demo && !Paid) SetStatus(EditionPolicy.FreeNote);
        RefreshLive();
    }

    private void RefreshLive()
    {
        try
        {
            // The host's own store: the one this window's cycle writes. demo-status.json
            // holds only what this window's cycle wrote, never the installed service's.
            var statusStore = _hostCts is not null ? _statusStore!
                : _demo ? new StatusStore(Path.Combine(Paths.Root, "demo-status.json"))
                : new StatusStore();
            var eventsStore = _hostCts is not null ? _eventStore!
                : _demo ? new EventStore(Path.Combine(Paths.Root, "demo-events.jsonl"))
                : new EventStore();
            // The status may be null when nothing has written it yet.
            var status = statusStore.Load();
            var now = DateTime.UtcNow;
            // Stale uses the effective settings' StaleAfterMinutes against the status heartbeat.
            var stale = StatusStore.IsStale(status, now, Effective.StaleAfterMinutes);
            // Only decides the "(Windows service)" suffix of the summary.
            var service = ServiceRunning();

            // Hidden in demo mode and once the service exists, whether it runs or not.
            _serviceBtn.Visible = !_demo && !ServiceInstalled();
            var problems = new List<string>();
            if (stale)
                problems.Add(status is null
                    ? "MONITORING IS NOT RUNNING. Nothing is being checked and no alert will be sent. Install the Windows service or press 'Monitor in this window'."
                    : $"MONITORING HAS STOPPED (last heartbeat {DashboardHtml.Ago(now - status.HeartbeatUtc)} ago). Nothing is being checked and no alert will be sent.");
            // Problems reported by the cycle follow the stale warning.
            problems.AddRange(status?.Problems ?? []);
            _banner.Text = string.Join("  |  ", problems);
            // Red when monitoring is stale, orange for other problems.
            _banner.BackColor = stale ? Color.FromArgb(198, 40, 40) : Color.FromArgb(239, 143, 0);
            // A drawn control keeps its height when its text is cleared: the banner collapses back
            // once the service is running and every device is up.
            _banner.Height = problems.Count == 0 ? 0 : 34;

            var states = status?.Checks ?? [];
            // The newest 500 events feed the uptime column; the History tab shows the first 300 of
            // them.
            var events = eventsStore.Load(500);

            // BeginUpdate holds off repainting while rows are cleared and re-added.
            _checks.BeginUpdate();
            _checks.Items.Clear();
            // Rows sort by the numeric order of CheckStatus, highest first, then by device name
            // without regard to case.
            foreach (var s in states.OrderByDescending(c => c.Status).ThenBy(c => c.DeviceName, StringComparer.OrdinalIgnoreCase))
            {
                // A null uptime leaves the cell empty; otherwise 99.5 shows as "99.5%" and 100 as
                // "100%".
                var up = StateMachine.UptimePercent(events, s, now, 30);
                var item = new ListViewItem(new[]
                {
                    DashboardHtml.Label(s.Status), s.DeviceName, s.CheckName, s.Message,
                    s.Status == CheckStatus.Unknown ? "" : s.SinceUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm"),
                    up is null ? "" : up.Value.ToString("0.##") + "%",
                });
                // Down rows are red, warnings orange, up rows green and the rest grey.
                item.ForeColor = s.Status switch
                {
                    CheckStatus.Down => Color.Firebrick,
                    CheckStatus.Warning => Color.DarkOrange,
                    CheckStatus.Up => Color.SeaGreen,
                    _ => SystemColors.GrayText,
                };
                _checks.Items.Add(item);
            }
            _checks.EndUpdate();

            // A stale status replaces the counts; otherwise the suffix names who is monitoring, or
            // nothing when neither the window nor the service is.
            _summary.Text = stale
                ? "Monitoring: stopped"
                : $"{states.Count(c => c.Status == CheckStatus.Down)} down, {states.Count(c => c.Status == CheckStatus.Warning)} warning, {states.Count(c => c.Status == CheckStatus.Up)} ok"
                  + (_hostCts is not null ? " (monitoring in this window)" : service ? " (Windows service)" : "");

            // The history list is cleared and refilled on every tick.
            _history.Items.Clear();
            foreach (var e in events.Take(300))
            {
                _history.Items.Add(new ListViewItem(new[]
                {
                    e.TimeUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm"), e.DeviceName, e.CheckName,
                    $"{DashboardHtml.Label(e.From)} to {DashboardHtml.Label(e.To)}", e.Message,
                }));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    // ---- tray and exit --------------------------------------------------------

    private void ShowWindow()
    {
        // Restores a minimised or hidden window and brings it to the front.
        Show();
        WindowState = FormWindowState.Normal;
        Activate();
    }

    private void OnFormClosing(object? sender, FormClosingEventArgs e)
    {
        // Only a user close while this window monitors is turned into hiding; the tray Exit,
        // shutdown, or no monitoring here closes for real.
        if (!_reallyExit && e.CloseReason == CloseReason.UserClosing && _hostCts is not null)
        {
            // Closing the window must not quietly stop monitoring.
            e.Cancel = true;
            Hide();
            _tray.ShowBalloonTip(4000, "UptimePier is still monitoring",
                "Closing the window keeps monitoring running. Use the tray icon to open it or exit.", ToolTipIcon.Info);
            return;
        }
        // Stops the in-window loop and dashboard, then removes the tray icon so it does not linger
        // after exit.
        StopHost();
        _tray.Visible = false;
        _tray.Dispose();
        _timer.Stop();
    }

    private async Task RevalidateAsync()
    {
        try
        {
            // Any failure is logged as a warning and the window keeps running.
            await AppLicense.RevalidateIfDueAsync();
            RefreshAll();
        }
        catch (Exception ex) { Log.Warning(ex, "License revalidation failed"); }
    }

    private async Task CheckForUpdateAsync()
    {
        try
        {
            // Only cancellation is absorbed here.
            ShowNotices(_updateModel.NoticesFor(await _updateModel.CheckAsync()));
        }
        catch (OperationCanceledException) { }
    }

    private void ShowNotices(IReadOnlyList<UpdateNotice> notices)
    {
        // Clears earlier rows so notices are never shown twice.
        _updates.Controls.Clear();
        foreach (var notice in notices)
        {
            // The width cap makes rows wrap with the window; it never drops below 300 pixels.
            var row = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = true, MaximumSize = new Size(Math.Max(300, ClientSize.Width - 30), 0) };
            var message = new LinkLabel
            {
                Text = notice.Text, AutoSize = true,
                MaximumSize = new Size(Math.Max(300, ClientSize.Width - 40), 0),
            };
            // Clearing removes the default link that spans the whole text, so only the ranges from
            // LinksIn are clickable.
            message.Links.Clear();
            foreach (var (start, length, url) in UpdateNoticeModel.LinksIn(notice.Text))
                message.Links.Add(start, length, url);
            // The clicked range's URL goes through OpenUrl, which ignores anything that is not a
            // web link.
            message.LinkClicked += (_, e) => OpenUrl(e.Link?.LinkData as string);
            row.Controls.Add(message);

            // A new-version notice offers release notes when a URL is given, skipping that
            // version, or turning messages off.
            if (notice.Kind == UpdateNoticeKind.NewVersion)
            {
                if (notice.ReleaseNotesUrl is { } releaseNotes)
                    Action(row, "Release notes", () => OpenUrl(releaseNotes));
                Action(row, "Skip this version", () => _updateModel.SkipVersion(notice));
                Action(row, "Don't show update messages", () => _updateModel.SetMessages(false));
            }
            else
            {
                // Other notices are reminders, which may also offer adding the product to Ratchet.
                if (notice.OfferAddToRatchet)
                {
                    var add = new Button { Text = "Add to Ratchet", AutoSize = true };
                    add.Click += async (_, _) =>
                    {
                        // Disabled while the request runs so it cannot be sent twice.
                        add.Enabled = false;
                        var (ok, text) = await _updateModel.AddToRatchetAsync();
                        SetStatus(text);
                        // On success the row is disposed and the panel hidden when no rows remain;
                        // on failure the button is enabled again.
                        if (ok) { row.Dispose(); _updates.Visible = _updates.Controls.Count > 0; }
                        else add.Enabled = true;
                    };
                    row.Controls.Add(add);
                }
                Action(row, "Remind me later", () => _updateModel.ReminderShown());
                Action(row, "Don't show again", () => _updateModel.DontShowReminderAgain());
            }
            _updates.Controls.Add(row);
        }
        _updates.Visible = _updates.Controls.Count > 0;

        // Each button runs its action, disposes its row and hides the panel once the last row is
        // gone.
        void Action(FlowLayoutPanel row, string label, Action act)
        {
            var button = new Button { Text = label, AutoSize = true };
            button.Click += (_, _) =>
            {
                act();
                row.Dispose();
                _updates.Visible = _updates.Controls.Count > 0;
            };
            row.Controls.Add(button);
        }
    }

    private static void OpenUrl(string? url)
    {
        // Only links IsWebLink accepts are opened.
        if (!UpdateNoticeModel.IsWebLink(url)) return;
        try
        {
            // Shell execute opens the URL in the default browser; a Win32Exception, such as when
            // no handler is registered, is ignored.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (System.ComponentModel.Win32Exception) { }
    }
}
