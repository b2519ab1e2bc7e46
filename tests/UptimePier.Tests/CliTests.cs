/*
 * Drives the command-line app end to end and checks its exit code, its printed output and error
 * text, and the settings file it leaves behind. Most tests call the inherited Cli helper, which
 * runs CliApp.RunAsync in-process against a fresh data folder, with FakeProbes answering every
 * probe. Exit codes follow one pattern across the assertions: 0 for success, 1 when a check is
 * down or a save fails, 2 for a usage mistake, and 3 when status has nothing to read. The serve
 * tests start the loop without awaiting it, poll with WaitFor until the status file appears, then
 * cancel the loop. The service test instead launches the built program as a separate process
 * through Program.
 */
using System.Net;
using System.Text.Json;
using UptimePier.Core.Config;
using Xunit;

namespace UptimePier.Tests;

/// <summary>Every command of the usage text, through CliApp.RunAsync as the program runs it.</summary>
public sealed class CliTests : CliRun
{
    [Fact]
    public async Task DeviceAdd_with_every_kind_is_saved_and_listed()
    {
        // Seven check options are given (ping, tcp, http, cert, service, disk, snmp), hence the
        // expected 7 checks. --cert takes no value here, and --max is written in exponent form.
        var r = await Cli("device-add", "--name", "Router", "--host", "up.lan", "--group", "Net", "--ping", "--tcp", "22", "--http", "http://up.lan/", "--expect", "hello",
            "--cert", "--service", "Spooler", "--disk", "d:", "--snmp", "1.3.6.1.2.1.1.3.0", "--community", "private", "--min", "0.5", "--max", "1e3", "--interval", "5");
        Assert.Equal(0, r.Code);
        Assert.Contains("Added Router with 7 check(s).", r.Out);
        var checks = SettingsStore.Load(File("settings.json")).Devices.Single().Checks;
        // --interval 5 is stored as 10 on every check, so the interval is raised to a floor.
        Assert.All(checks, k => Assert.Equal(10, k.IntervalSeconds));
        // A bare --cert falls back to port 443.
        Assert.Equal(443, checks.Single(k => k.Kind == Core.Model.CheckKind.Certificate).Port);
        // The drive letter is stored in upper case, so "d:" becomes "D:".
        Assert.Equal("D:", checks.Single(k => k.Kind == Core.Model.CheckKind.DiskSpace).Drive);
        var snmp = checks.Single(k => k.Kind == Core.Model.CheckKind.Snmp);
        // "1e3" parses as 1000.0, and the --community value replaces the default.
        Assert.Equal((0.5, 1000.0, "private"), (snmp.SnmpMin!.Value, snmp.SnmpMax!.Value, snmp.Community));

        var list = await Cli("devices");
        // The listing shows the name, then the host in parentheses, then the group in brackets,
        // separated by two spaces.
        Assert.Contains("Router  (up.lan)  [Net]", list.Out);
        Assert.Contains("Windows service Spooler", list.Out);
        Assert.Contains("certificate on port 443", list.Out);
    }

    /// <summary>
    /// Each case joins its arguments with '|' so that a value holding a space, such as "a b", stays
    /// one argument. "0,5" shows that a comma decimal is refused, and "--name|--host" shows that an
    /// option cannot serve as the previous option's value.
    /// </summary>
    [Theory]
    [InlineData("--name|A|--ping", "--host is required.")]
    [InlineData("--name|A|--host|a b|--ping", "--host must be a DNS name or an IP address.")]
    [InlineData("--name|A|--host|h|--tcp|70000", "--tcp needs a port number 1-65535.")]
    [InlineData("--name|A|--host|h|--http|ftp://h/", "--http needs a full http:// or https:// address.")]
    [InlineData("--name|A|--host|h|--cert|x", "--cert needs a port number.")]
    [InlineData("--name|A|--host|h|--disk|C:\\", "--disk needs a drive like C:")]
    [InlineData("--name|A|--host|h|--snmp|1.40", "--snmp needs an OID")]
    [InlineData("--name|A|--host|h|--snmp|1.3.6.1|--min|0,5", "--min needs a number.")]
    [InlineData("--name|A|--host|h", "Pick at least one check")]
    [InlineData("--name|--host|h|--ping", "--name needs a value.")]
    public async Task DeviceAdd_refuses_a_bad_option_and_saves_nothing(string args, string message)
    {
        // Splitting on '|' rebuilds the argument list, and the spread puts device-add in front of
        // it.
        var r = await Cli(["device-add", .. args.Split('|')], default, true);
        Assert.Equal(2, r.Code);
        Assert.Contains(message, r.Err);
        // No settings file exists afterwards, so every validation error is raised before the first
        // save.
        Assert.False(System.IO.File.Exists(File("settings.json")));
    }

    [Fact]
    public async Task DeviceAdd_refuses_a_repeated_name_and_device_remove_removes()
    {
        await Cli("device-add", "--name", "Router", "--host", "a.lan", "--ping");
        // The name is trimmed and compared without regard to case, and the error quotes the
        // trimmed name as it was typed.
        var again = await Cli("device-add", "--name", " router ", "--host", "b.lan", "--ping");
        Assert.Equal(2, again.Code);
        Assert.Contains("A device named 'router' already exists.", again.Err);

        // Removing an unknown name is a usage error.
        Assert.Equal(2, (await Cli("device-remove", "Nobody")).Code);
        var removed = await Cli("device-remove", "ROUTER");
        // Removal also ignores case, and the message echoes the argument exactly as given.
        Assert.Equal((0, "Removed ROUTER."), (removed.Code, removed.Out.Trim()));
        Assert.Contains("No devices yet.", (await Cli("devices")).Out);
    }

    [Fact]
    public async Task Import_reads_comments_commas_bad_lines_and_repeats()
    {
        await Cli("device-add", "--name", "Known", "--host", "known.lan", "--ping");
        var list = File("hosts.txt");
        // The list mixes a comment line, comma and semicolon separators, an invalid host, an
        // inline # comment, and hosts that differ from earlier ones only in case.
        System.IO.File.WriteAllText(list, "# office\nprinter.lan, nas.lan ; KNOWN.lan\nnot a host\nNAS.lan # again\n");
        var r = await Cli("import", list, "--group", "Office");
        Assert.Equal(0, r.Code);
        // Only printer.lan and nas.lan are new, so 2 devices are added. The other entries repeat
        // hosts already seen, differing only in case.
        Assert.Contains("Added 2 device(s); 1 were already listed.", r.Out);
        Assert.Contains("Skipped (not a valid name): not a host", r.Out);
        // Skip(1) passes over Known, which was added before the import and has no group.
        Assert.All(SettingsStore.Load(File("settings.json")).Devices.Skip(1), d => Assert.Equal("Office", d.Group));

        var missing = await Cli("import", File("nope.txt"));
        // A missing file is a usage error, and the error text holds only that sentence.
        Assert.Equal((2, "That file does not exist."), (missing.Code, missing.Err.Trim()));
    }

    [Fact]
    public async Task DashboardKey_is_made_once_and_kept()
    {
        var first = await Cli("dashboard-key");
        var key = SettingsStore.Load(File("settings.json")).DashboardKey;
        // The key is 32 lowercase hex characters.
        Assert.Matches("^[0-9a-f]{32}$", key);
        Assert.Contains("http://localhost:8484/", first.Out);
        // The second run prints the stored key rather than making a new one.
        Assert.Contains(key, (await Cli("dashboard-key")).Out);
    }

    [Fact]
    public async Task Cloud_on_needs_a_name_and_off_keeps_the_site()
    {
        // cloud on without --name is refused.
        Assert.Equal(2, (await Cli("cloud", "on")).Code);
        Assert.Equal(0, (await Cli("cloud", "on", "--name", "Head office")).Code);
        var site = SettingsStore.Load(File("settings.json")).Cloud.SiteId;
        await Cli("cloud", "off");
        Assert.Equal("Cloud reporting: OFF.", (await Cli("cloud", "status")).Out.Trim());
        await Cli("cloud", "on", "--name", "Again");
        // The SiteId survives turning cloud off and on again under another name.
        Assert.Equal(site, SettingsStore.Load(File("settings.json")).Cloud.SiteId);
        Assert.Equal(2, (await Cli("cloud", "sideways")).Code);
    }

    [Fact]
    public async Task RunOnce_prints_a_line_per_check_and_exits_1_when_down()
    {
        // FakeProbes answers up.lan with a 5 ms ping and a 3 ms TCP connect. down.lan throws
        // ProbeException("No answer.").
        await Cli("device-add", "--name", "Good", "--host", "up.lan", "--ping", "--tcp", "80");
        await Cli("device-add", "--name", "Bad", "--host", "down.lan", "--ping");
        var r = await Cli("run-once");
        // One DOWN line is enough to make run-once exit with 1.
        Assert.Equal(1, r.Code);
        Assert.Contains("OK    Good - Ping: Replied in 5 ms", r.Out);
        Assert.Contains("OK    Good - Port 80: Port 80 open (3 ms)", r.Out);
        Assert.Contains("DOWN  Bad - Ping: No answer.", r.Out);
        await Cli("device-remove", "Bad");
        // Once the failing device is gone, every check is OK and the exit code is 0.
        Assert.Equal(0, (await Cli("run-once")).Code);
    }

    [Fact]
    public async Task RunOnce_demo_runs_the_pretend_network_and_probes_nothing()
    {
        // Passing false gives no probe override. The demo device names come from the app itself,
        // and settings.json is never written.
        var r = await Cli(["run-once", "--demo"], default, false);
        Assert.Contains("Office router - Ping", r.Out);
        Assert.Contains("Backup NAS - Port 22", r.Out);
        Assert.False(System.IO.File.Exists(File("settings.json")));
    }

    [Fact]
    public async Task Serve_writes_status_and_events_that_status_events_and_the_dashboard_read()
    {
        // Before any serve run there is no status to show, which gives exit code 3.
        Assert.Equal(3, (await Cli("status")).Code);
        int port = FreePort();
        // A site name containing '<' and '>' checks that the dashboard escapes it as HTML.
        // FreePort keeps the dashboard off a port that is already in use.
        SettingsStore.Save(new AppSettings { DashboardPort = port, SiteName = "<Lab>" }, File("settings.json"));
        await Cli("device-add", "--name", "Bad", "--host", "down.lan", "--ping");
        using var stop = new CancellationTokenSource();
        // The serve task is not awaited, so it keeps running alongside the HTTP calls until stop
        // is cancelled.
        var serve = Cli(["serve"], stop.Token, true);
        // The appearance of status.json marks the first completed cycle.
        await WaitFor(() => System.IO.File.Exists(File("status.json")));
        using var http = new HttpClient();
        var page = await http.GetStringAsync($"http://localhost:{port}/");
        Assert.Contains("&lt;Lab&gt;", page);
        Assert.Equal(HttpStatusCode.OK, (await http.GetAsync($"http://localhost:{port}/healthz")).StatusCode);
        using var api = JsonDocument.Parse(await http.GetStringAsync($"http://localhost:{port}/api/status"));
        // Straight after a fresh cycle, the API reports the status as not stale.
        Assert.False(api.RootElement.GetProperty("stale").GetBoolean());
        stop.Cancel();
        // Cancelling ends serve with exit code 0 and the message "Stopped.", so cancellation
        // counts as a normal stop.
        var served = await serve;
        Assert.Equal(0, served.Code);
        Assert.Contains("Stopped.", served.Out);

        var status = await Cli("status");
        Assert.Equal(0, status.Code);
        // The single check is counted, but in none of down, warning or ok, and no change was
        // logged as an event.
        Assert.Contains("1 checks: 0 down, 0 warning, 0 ok.", status.Out);
        Assert.Contains("No changes recorded yet.", (await Cli("events")).Out);
    }

    [Fact]
    public async Task Serve_demo_uses_its_own_files()
    {
        // Demo mode reads demo-settings.json, so this port setting applies to the demo run only.
        SettingsStore.Save(new AppSettings { DashboardPort = 0 }, File("demo-settings.json"));
        using var stop = new CancellationTokenSource();
        var serve = Cli(["serve", "--demo"], stop.Token, false);
        await WaitFor(() => System.IO.File.Exists(File("demo-status.json")));
        stop.Cancel();
        Assert.Equal(0, (await serve).Code);
        // The normal status file is never touched by the demo run.
        Assert.False(System.IO.File.Exists(File("status.json")));
        Assert.Contains("Office router", System.IO.File.ReadAllText(File("demo-status.json")));
    }

    [Fact]
    public async Task Unknown_command_and_help()
    {
        var r = await Cli("sideways");
        Assert.Equal(2, r.Code);
        Assert.Contains("Unknown command 'sideways'.", r.Err);
        // An unknown command prints the usage text to the error stream.
        Assert.Contains("uptimepier-cli devices", r.Err);
        Assert.Equal(0, (await Cli("--help")).Code);
        // No arguments at all is a usage error, while --help exits with 0.
        Assert.Equal(2, (await Cli([], default, true)).Code);
    }

    [Fact]
    public async Task An_unreadable_settings_file_changes_nothing()
    {
        // RetryDelayMs is static, so this short delay makes the retries against the locked file
        // finish fast and stays in effect for the rest of the process.
        SettingsStore.RetryDelayMs = 1;
        await Cli("device-add", "--name", "A", "--host", "a.lan", "--ping");
        var before = System.IO.File.ReadAllText(File("settings.json"));
        // FileShare.None makes every other open of settings.json fail while this block lasts.
        using (new FileStream(File("settings.json"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
            var r = await Cli("device-add", "--name", "B", "--host", "b.lan", "--ping");
            // The exit code is 1 rather than 2 because the request itself was valid; only the save
            // failed.
            Assert.Equal(1, r.Code);
            Assert.Contains("Nothing was changed.", r.Err);
        }
        // After the lock is released, the file text equals the earlier copy, so nothing was partly
        // written.
        Assert.Equal(before, System.IO.File.ReadAllText(File("settings.json")));
    }

    [Fact]
    public async Task Install_service_starts_the_service_and_uninstall_removes_it()
    {
        SettingsStore.Save(new AppSettings { DashboardPort = 0 }, File("settings.json"));
        Assert.Equal(0, Program("uptimepier-cli.exe", "install-service").Code);
        // status.json appearing shows that the installed service has run a cycle.
        await WaitFor(() => System.IO.File.Exists(File("status.json")));
        var status = Program("uptimepier-cli.exe", "status");
        Assert.Equal(0, status.Code);
        Assert.Contains("0 checks: 0 down, 0 warning, 0 ok. Heartbeat", status.Out);
        var removed = Program("uptimepier-cli.exe", "uninstall-service");
        Assert.Equal((0, "The UptimePier service was removed."), (removed.Code, removed.Out.Trim()));
        // After uninstall, sc query reports 1060, the Windows error code for a service that does
        // not exist.
        Assert.Contains("1060", Program("sc.exe", "query UptimePier").Out);
    }

    // Runs a program as a user would, under mono with the stand-ins on PATH and its own data and SCM folders.
    private (int Code, string Out) Program(string exe, string args)
    {
        string repo = AppContext.BaseDirectory;
        while (!System.IO.File.Exists(Path.Combine(repo, "UptimePier.sln"))) repo = Path.GetDirectoryName(repo)!;
        // sc.exe runs straight from stubs/path. Other programs run under mono, with the full path
        // quoted so a space in it stays one argument.
        var start = new System.Diagnostics.ProcessStartInfo(exe == "sc.exe" ? Path.Combine(repo, "stubs", "path", exe) : "mono",
            exe == "sc.exe" ? args : $"\"{Path.Combine(AppContext.BaseDirectory, exe)}\" {args}")
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardInput = true };
        // The ':' separator is the Unix PATH form. stubs/path is placed first, so the commands the
        // program starts are looked up there before anywhere else.
        start.EnvironmentVariables["PATH"] = Path.Combine(repo, "stubs", "path") + ":" + Environment.GetEnvironmentVariable("PATH");
        // The data folder and the SCM folder both sit under this test's Root, keeping the
        // service's files apart from other tests.
        start.EnvironmentVariables["UPTIMEPIER_DATA"] = Root;
        start.EnvironmentVariables["UPTIMEPIER_SCM_DIR"] = File("scm");
        // Both URLs point at a loopback port that FreePort has just released.
        start.EnvironmentVariables["UPTIMEPIER_AUTOTICKET_URL"] = start.EnvironmentVariables["UPTIMEPIER_RATCHET_URL"] = $"http://127.0.0.1:{FreePort()}/";
        using var process = System.Diagnostics.Process.Start(start)!;
        // Standard output is read to its end before WaitForExit, so the child cannot block on a
        // full pipe.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    internal static int FreePort()
    {
        // Port 0 lets the operating system pick a free port. Stopping the listener hands that port
        // to the caller, though another process could still take it first.
        var l = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    internal static async Task WaitFor(Func<bool> done)
    {
        // This polls up to 100 times at 100 ms intervals, about 10 seconds in all. The final
        // assert turns a timeout into a test failure.
        for (int i = 0; i < 100 && !done(); i++) await Task.Delay(100);
        Assert.True(done());
    }
}
