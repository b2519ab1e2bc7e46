/*
 * Turns one argument array into a single command: it manages the device list, runs checks once,
 * reads the monitor's status and event files, hosts the monitor and dashboard in this window,
 * controls the Windows service through sc.exe, and handles cloud reporting, test alerts and
 * licensing. RunAsync builds one Ctx from the data root, clock, writers, probe and edition
 * overrides, and most commands take their paths, time and output only from it. Commands that
 * change settings load with LoadOrThrow, change the list in memory and save once at the end. Any
 * ArgumentException raised while parsing becomes exit 2 with the usage text.
 */
using UptimePier.Core.Dashboard;
using System.Diagnostics;
using UptimePier.Core.Cloud;
using UptimePier.Core.Checks;
using UptimePier.Core.Config;
using UptimePier.Core.Demo;
using UptimePier.Core.Licensing;
using UptimePier.Core.Logging;
using UptimePier.Core.Model;
using UptimePier.Core.Alerts;
using UptimePier.Core.Monitoring;

namespace UptimePier.Cli;

/// <summary>
/// Command line and service control: everything people and scripts do to UptimePier. Tested through
/// the input and output streams with an isolated settings folder and injected probes, so no command is
/// exercised by trusting the console alone.
/// </summary>
public static class CliApp
{
    /// <summary>
    /// Name passed to every sc.exe call below: create, description, failure, start, stop and delete
    /// all address the service by it.
    /// </summary>
    public const string ServiceName = "UptimePier";

    /// <summary>
    /// Printed for help and for a missing command, and appended by Fail after every error message.
    /// </summary>
    public const string Usage = @"UptimePier command line

  uptimepier-cli devices                          list devices and their checks
  uptimepier-cli device-add --name <text> --host <name or IP> [--group <name>] [--ping] [--tcp <port>] [--http <url> [--expect <text>]] [--cert [port]]
                           [--service <service name>] [--disk <C:>] [--snmp <oid> [--community <text>] [--min <n>] [--max <n>]] [--interval <seconds>]
  uptimepier-cli device-remove <name>
  uptimepier-cli import <file> [--group <name>]    one host per line (# starts a comment); each gets a ping check
  uptimepier-cli run-once [--demo]                runs every check once and prints the result (exit 1 when anything is down)
  uptimepier-cli status [--stale-minutes <n>]     what the running monitor says (exit 3 when the monitor has stopped)
  uptimepier-cli events [--last <n>]              recent changes of status
  uptimepier-cli serve [--demo]                   runs the monitor and the dashboard in this window until you press Ctrl+C
  uptimepier-cli install-service                  installs and starts the Windows service ""UptimePier"" (needs an elevated prompt)
  uptimepier-cli uninstall-service                stops and removes it
  uptimepier-cli dashboard-key                    shows the dashboard access key (made on first use)
  uptimepier-cli cloud on --name <site name> | cloud off | cloud status   optional add-on: UptimePier Cloud alerts you if UptimePier itself stops running (off by default)
  uptimepier-cli test-alert                       sends a test alert to the channels you switched on
  uptimepier-cli license status | license trial <email> | license activate <key> <email>

--demo (any command) uses a pretend network and its own data folder: nothing is probed anywhere.";

    /// <summary>
    /// Built once per RunAsync call. Root is the data folder, FixedNow pins the clock, and
    /// ProbesOverride and PaidOverride replace the real probes and the stored licence, so one call
    /// can run against an isolated folder.
    /// </summary>
    private sealed record Ctx(string Root, DateTime? FixedNow, TextWriter Out, TextWriter Err, IProbes? ProbesOverride, bool? PaidOverride)
    {
        /// <summary>
        /// With no fixed time, each read returns the current UTC time, so two reads in one command
        /// can differ.
        /// </summary>
        public DateTime Now => FixedNow ?? DateTime.UtcNow;
        /// <summary>
        /// The demo file name keeps a demo from ever reading or overwriting the real settings.json.
        /// </summary>
        public string SettingsPath(bool demo) => Path.Combine(Root, demo ? "demo-settings.json" : "settings.json");
        public string CredentialPath => Path.Combine(Root, "credentials.dat");
        /// <summary>
        /// For example, status.json becomes demo-status.json when demo is true.
        /// </summary>
        public string DataFile(bool demo, string file) => Path.Combine(Root, demo ? "demo-" + file : file);
        public bool Paid => PaidOverride ?? AppLicense.IsPaidEdition;
        /// <summary>
        /// With no override the plan decides. An override of true gives null, which is the paid
        /// case, and false gives a limit of 10.
        /// </summary>
        public int? Limit => PaidOverride is null ? DevicePlan.Current() : (PaidOverride.Value ? null : 10);
    }

    /// <summary>
    /// Runs one command and returns the exit code. Exit 1 means "something is down or alerting" so a
    /// script can test it; exit 2 means the command itself was wrong; exit 3 means the monitor has
    /// stopped (status only).
    /// </summary>
    public static async Task<int> RunAsync(string[] args, TextWriter output, TextWriter error, CancellationToken ct = default,
        string? dataRoot = null, DateTime? nowUtc = null, IProbes? probesOverride = null, bool? paidOverride = null)
    {
        // The help words are matched exactly, so "HELP" falls through to the unknown-command case.
        if (args.Length == 0 || args[0] is "-h" or "--help" or "help")
        {
            output.WriteLine(Usage);
            // A bare call is a usage mistake and exits 2; asking for help explicitly succeeds with
            // 0.
            return args.Length == 0 ? 2 : 0;
        }

        try
        {
            // The context is built inside the try so an ArgumentException raised while
            // constructing it is also reported as a usage error.
            var c = new Ctx(dataRoot ?? Paths.Root, nowUtc, output, error, probesOverride, paidOverride);
            // The command word is matched without regard to case, for example "Run-Once" becomes
            // "run-once". Only the remaining arguments are searched for options, so the command
            // word can never be read as an option value.
            var command = args[0].ToLowerInvariant();
            var rest = args.Skip(1).ToArray();
            return command switch
            {
                "devices" => Devices(rest, c),
                "device-add" => DeviceAdd(rest, c),
                "device-remove" => DeviceRemove(rest, c),
                "import" => Import(rest, c),
                "run-once" => await RunOnceAsync(rest, c, ct),
                "status" => Status(rest, c),
                "events" => Events(rest, c),
                "serve" => await ServeAsync(rest, c, ct),
                "install-service" => InstallService(c),
                "uninstall-service" => UninstallService(c),
                "dashboard-key" => DashboardKey(c),
                "cloud" => Cloud(rest, c),
                "test-alert" => await TestAlertAsync(c, ct),
                "license" => await LicenseAsync(rest, output, error),
                _ => Fail(error, $"Unknown command '{args[0]}'.")
            };
        }
        catch (ArgumentException ex)
        {
            // Covers every validation throw in the commands, for example a missing --name, a bad
            // port or an option with no value; these all exit 2 with usage.
            return Fail(error, ex.Message);
        }
        catch (SettingsUnreadableException ex)
        {
            // A command refused because the settings file could not be read. Say so and stop, instead of
            // rewriting settings.json as empty and removing or disabling every device and credential in it.
            error.WriteLine(ex.Message);
            error.WriteLine("Nothing was changed. Try again in a moment.");
            // Exit 1 rather than 2, because the command line itself was correct.
            return 1;
        }
    }

    /// <summary>
    /// Returns null when the option is absent, the next argument when it has one, and "" only for
    /// optional-value options. Example: ["--tcp", "--ping"] throws "--tcp needs a value.", while
    /// ["--cert", "--ping"] returns "". Only a double dash marks an option, so a value such as "-5"
    /// for --min is accepted. When an option is repeated, the first occurrence wins.
    /// </summary>
    private static string? Option(string[] args, string name, bool optionalValue = false)
    {
        // A value that is itself an option is not a value.
        // optionalValue is for options that may be given without one, such as --cert.
        int index = Array.FindIndex(args, a => a.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (index < 0) return null;
        if (index + 1 >= args.Length || args[index + 1].StartsWith("--", StringComparison.Ordinal))
        {
            if (!optionalValue) throw new ArgumentException($"{name} needs a value.");
            return "";
        }

        return args[index + 1];
    }

    /// <summary>
    /// A flag is found anywhere in the arguments, so its position relative to other options does
    /// not matter.
    /// </summary>
    private static bool Flag(string[] args, string name) => args.Any(a => a.Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Every call returns exit code 2, the "command was wrong" code.
    /// </summary>
    private static int Fail(TextWriter error, string message)
    {
        error.WriteLine(message);
        error.WriteLine();
        error.WriteLine(Usage);
        return 2;
    }

    /// <summary>
    /// Used by read-only commands: real settings come through Load, not LoadOrThrow, and a demo
    /// gets generated settings that are never saved.
    /// </summary>
    private static (AppSettings Settings, bool Demo) Open(string[] args, Ctx c)
    {
        bool demo = Flag(args, "--demo");
        if (!demo && c.PaidOverride is null)
        {
            // A demo never uses the stored licence, and an override replaces it.
            AppLicense.Initialize();
        }

        // Demo settings come from DemoData in memory, so a demo listing or run never reads a
        // settings file.
        return (demo ? DemoData.Settings() : SettingsStore.Load(c.SettingsPath(false)), demo);
    }

    private static int Devices(string[] args, Ctx c)
    {
        var (settings, _) = Open(args, c);
        foreach (var d in settings.Devices)
        {
            // The group in brackets appears only when it is non-empty, and DISABLED only for
            // disabled devices.
            c.Out.WriteLine($"{d.DisplayName}  ({d.Host}){(d.Group.Length > 0 ? "  [" + d.Group + "]" : "")}{(d.Enabled ? "" : "  DISABLED")}");
            foreach (var k in d.Checks)
            {
                c.Out.WriteLine($"    {k.DisplayName}: {Describe(k)} every {k.IntervalSeconds}s");
            }
        }

        // The empty message follows the loop, so it appears only when nothing was printed above.
        if (settings.Devices.Count == 0)
        {
            c.Out.WriteLine("No devices yet. Add one with device-add, import a list, or use the window.");
        }

        return 0;
    }

    /// <summary>
    /// Public so callers outside the command line get the same check description this listing
    /// prints.
    /// </summary>
    public static string Describe(CheckDef k) => CheckText.Describe(k);

    /// <summary>
    /// Every option is parsed and validated before the settings file is opened, so a bad option
    /// throws before anything is loaded or saved. Each check option adds one check, and all of a
    /// device's checks share one interval.
    /// </summary>
    private static int DeviceAdd(string[] args, Ctx c)
    {
        string name = Option(args, "--name") ?? throw new ArgumentException("--name is required.");
        string host = Option(args, "--host") ?? throw new ArgumentException("--host is required.");
        if (!Probes.IsValidHost(host)) throw new ArgumentException("--host must be a DNS name or an IP address.");
        // An interval below 10 or above 86400 is clamped, for example "5" gives 10 and "100000"
        // gives 86400. A missing or non-numeric value gives 60.
        int interval = int.TryParse(Option(args, "--interval"), out int n) ? Math.Clamp(n, 10, 86400) : 60;

        // Name, host and group are stored trimmed, and the duplicate-name test further down
        // compares the trimmed name.
        var device = new Device { Name = name.Trim(), Host = host.Trim(), Group = (Option(args, "--group") ?? "").Trim() };
        if (Flag(args, "--ping")) device.Checks.Add(Check(CheckKind.Ping, "Ping", interval));

        string? tcp = Option(args, "--tcp");
        if (tcp is not null)
        {
            // Anything that is not an integer from 1 to 65535 is rejected, for example "0" or
            // "http".
            if (!int.TryParse(tcp, out int port) || port is < 1 or > 65535) throw new ArgumentException("--tcp needs a port number 1-65535.");
            var k = Check(CheckKind.Tcp, $"Port {port}", interval);
            k.Port = port;
            device.Checks.Add(k);
        }

        string? http = Option(args, "--http");
        if (http is not null)
        {
            // Relative addresses and other schemes, such as ftp, are rejected.
            if (!Uri.TryCreate(http, UriKind.Absolute, out var u) || u.Scheme is not ("http" or "https"))
                throw new ArgumentException("--http needs a full http:// or https:// address.");
            var k = Check(CheckKind.Http, "Web page", interval);
            k.Url = http;
            // --expect is read only here, so it has no effect without --http. When absent it is
            // stored as an empty string.
            k.ExpectText = Option(args, "--expect") ?? "";
            device.Checks.Add(k);
        }

        // --cert with no number means 443.
        string? cert = Option(args, "--cert", optionalValue: true);
        if (cert is not null)
        {
            var k = Check(CheckKind.Certificate, "Certificate", interval);
            // For example, "" gives 443, "8443" gives 8443, and "0" or "abc" throws.
            k.Port = cert.Length == 0 ? 443
                : (int.TryParse(cert, out int port) && port is > 0 and < 65536 ? port : throw new ArgumentException("--cert needs a port number."));
            device.Checks.Add(k);
        }

        string? service = Option(args, "--service");
        if (service is not null)
        {
            // The label keeps the service name as typed, while the stored service name is trimmed.
            var k = Check(CheckKind.WindowsService, "Service " + service, interval);
            k.ServiceName = service.Trim();
            device.Checks.Add(k);
        }

        string? disk = Option(args, "--disk");
        if (disk is not null)
        {
            if (!Probes.IsValidDrive(disk)) throw new ArgumentException("--disk needs a drive like C:");
            // Lower-case input is normalised, so "c:" is stored and labelled "C:".
            var k = Check(CheckKind.DiskSpace, "Disk " + disk.ToUpperInvariant(), interval);
            k.Drive = disk.Trim().ToUpperInvariant();
            device.Checks.Add(k);
        }

        string? snmp = Option(args, "--snmp");
        if (snmp is not null)
        {
            if (!Snmp.IsValidOid(snmp)) throw new ArgumentException("--snmp needs an OID like 1.3.6.1.2.1.1.3.0");
            var k = Check(CheckKind.Snmp, "SNMP " + snmp, interval);
            k.Oid = snmp;
            // The port is always set to 161 and the community defaults to "public".
            k.Port = 161;
            k.Community = Option(args, "--community") ?? "public";
            string? minimum = Option(args, "--min");
            if (minimum is not null)
            {
                // Invariant culture means "2.5" parses as 2.5 whatever the machine's locale is.
                // --min and --max are each optional and independent of the other.
                k.SnmpMin = double.TryParse(minimum, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double v)
                    ? v : throw new ArgumentException("--min needs a number.");
            }

            string? maximum = Option(args, "--max");
            if (maximum is not null)
            {
                k.SnmpMax = double.TryParse(maximum, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double v)
                    ? v : throw new ArgumentException("--max needs a number.");
            }

            device.Checks.Add(k);
        }

        // Reached only after every option has been validated, so this is the last check before the
        // file is touched.
        if (device.Checks.Count == 0)
        {
            throw new ArgumentException("Pick at least one check (--ping, --tcp, --http, --cert, --service, --disk, --snmp).");
        }

        // LoadOrThrow lets an unreadable file raise SettingsUnreadableException, which RunAsync
        // reports without saving. Loading the file after validation keeps the window between load
        // and save short.
        var settings = SettingsStore.LoadOrThrow(c.SettingsPath(false));
        // Names are compared without regard to case, so "router" is refused when "Router" already
        // exists.
        if (settings.Devices.Any(d => d.Name.Equals(device.Name, StringComparison.OrdinalIgnoreCase)))
            throw new ArgumentException($"A device named '{device.Name}' already exists.");
        settings.Devices.Add(device);
        SettingsStore.Save(settings, c.SettingsPath(false));
        c.Out.WriteLine($"Added {device.Name} with {device.Checks.Count} check(s).");
        // Saving never deletes devices beyond the edition's limit; only the plan's note is printed.
        string? plan = DevicePlan.Problem(c.Limit, settings.Devices.Count);
        // A limit that has been exceeded produces only this note, and the command still exits 0.
        if (plan is not null) c.Out.WriteLine(plan);
        return 0;
    }

    /// <summary>
    /// Only kind, label and interval are set; every other property keeps its CheckDef default.
    /// </summary>
    private static CheckDef Check(CheckKind kind, string label, int interval = 60) => new()
    {
        Kind = kind,
        Name = label,
        IntervalSeconds = interval
    };

    /// <summary>
    /// The first argument that does not start with "--" is taken as the name. Every device with
    /// that name, in any case, is removed. When nothing matches, the command exits 2 and the file
    /// is not saved.
    /// </summary>
    private static int DeviceRemove(string[] args, Ctx c)
    {
        string name = args.FirstOrDefault(a => !a.StartsWith("--", StringComparison.Ordinal))
            ?? throw new ArgumentException("device-remove needs a device name.");
        var settings = SettingsStore.LoadOrThrow(c.SettingsPath(false));
        int removed = settings.Devices.RemoveAll(d => d.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (removed == 0)
        {
            c.Err.WriteLine($"No device named '{name}'.");
            return 2;
        }

        SettingsStore.Save(settings, c.SettingsPath(false));
        c.Out.WriteLine($"Removed {name}.");
        return 0;
    }

    /// <summary>
    /// The file name is the first argument that does not start with "--". Each new host becomes a
    /// device named after itself, with one ping check that uses the CheckDef default interval.
    /// </summary>
    private static int Import(string[] args, Ctx c)
    {
        string file = args.FirstOrDefault(a => !a.StartsWith("--", StringComparison.Ordinal))
            ?? throw new ArgumentException("import needs a file.");
        if (!File.Exists(file))
        {
            c.Err.WriteLine("That file does not exist.");
            return 2;
        }

        // A file that exists but cannot be read stops the import with exit 2 before the settings
        // are loaded.
        if (!HostList.TryReadFile(file, out string text, out string readProblem))
        {
            c.Err.WriteLine(readProblem);
            return 2;
        }

        // Parsing happens before the settings are loaded, so lines in the file are checked only
        // against each other at this stage.
        var (hosts, invalid) = ParseHosts(text);
        var settings = SettingsStore.LoadOrThrow(c.SettingsPath(false));
        string group = (Option(args, "--group") ?? "").Trim();
        int added = 0;
        foreach (string host in hosts)
        {
            // Duplicates are found by host, not by name, and without regard to case, so a device
            // added earlier under another name still blocks its host.
            if (settings.Devices.Any(d => d.Host.Equals(host, StringComparison.OrdinalIgnoreCase))) continue;
            settings.Devices.Add(new Device
            {
                Name = host,
                Host = host,
                Group = group,
                Checks = [new CheckDef { Kind = CheckKind.Ping, Name = "Ping" }]
            });
            added++;
        }

        // The settings are saved even when nothing was added.
        SettingsStore.Save(settings, c.SettingsPath(false));
        // For example, a file with 5 valid hosts, 2 of them already present, prints "Added 3
        // device(s); 2 were already listed." Invalid lines are not counted in either number.
        c.Out.WriteLine($"Added {added} device(s); {hosts.Count - added} were already listed.");
        foreach (string bad in invalid) c.Out.WriteLine("Skipped (not a valid name): " + bad);
        // The same note device-add prints: nothing gets disabled or deleted here.
        string? plan = DevicePlan.Problem(c.Limit, settings.Devices.Count);
        if (plan is not null) c.Out.WriteLine(plan);
        return 0;
    }

    /// <summary>Splits a host file into valid, de-duplicated host names and the invalid lines.</summary>
    public static (List<string> Hosts, List<string> Invalid) ParseHosts(string text) => HostList.Parse(text);

    /// <summary>
    /// Runs every enabled check of the allowed devices concurrently and prints one line per check.
    /// It exits 1 when any result is not Ok or any note was produced, and 0 otherwise.
    /// </summary>
    private static async Task<int> RunOnceAsync(string[] args, Ctx c, CancellationToken ct)
    {
        var (settings, demo) = Open(args, c);
        // A saved list longer than this edition's limit still runs the devices it allows; the problem
        // is printed as a note.
        var problems = new List<string>();
        // ActiveDevices applies the device limit and adds a note to problems for anything it
        // leaves out.
        List<Device> devices = MonitorEngine.ActiveDevices(settings, c.Limit, problems);

        // Probes are chosen in this order: the injected override, then demo probes, then real
        // probes.
        IProbes probes = c.ProbesOverride ?? (demo ? new DemoProbes() : new Probes());
        var runner = new CheckRunner(probes);
        bool any = false;

        // Flattens devices into (device, check) pairs for enabled checks only. Task.WhenAll
        // returns results in input order, so the lines print in device and check order even though
        // the checks run at the same time.
        var all = devices.SelectMany(d => d.Checks.Where(k => k.Enabled).Select(k => (Device: d, Check: k))).ToList();
        foreach (var (device, check, result) in await Task.WhenAll(all.Select(async w =>
            (w.Device, w.Check, Result: await runner.RunAsync(w.Device, w.Check, c.Now, ct)))))
        {
            if (result.Level != Level.Ok) any = true;
            // Any level other than Ok or Warn prints as DOWN.
            c.Out.WriteLine($"{(result.Level == Level.Ok ? "OK  " : result.Level == Level.Warn ? "WARN" : "DOWN")}  {device.DisplayName} - {check.DisplayName}: {result.Message}");
        }

        foreach (string p in problems)
        {
            c.Out.WriteLine("NOTE  " + p);
            // A note alone is enough to make the exit code 1.
            any = true;
        }

        // With no checks and no notes, the command still exits 0.
        if (all.Count == 0) c.Out.WriteLine("No checks to run.");
        return any ? 1 : 0;
    }

    /// <summary>
    /// Reads the status file the monitor writes rather than probing anything. It exits 3 when the
    /// status is stale or missing, 1 when anything is down, warning or noted, and 0 otherwise.
    /// </summary>
    private static int Status(string[] args, Ctx c)
    {
        // --stale-minutes overrides the saved threshold. A missing or non-numeric value falls back
        // to the settings, which are read with Load.
        int stale = int.TryParse(Option(args, "--stale-minutes"), out int n) ? n : SettingsStore.Load(c.SettingsPath(false)).StaleAfterMinutes;
        // Always reads the non-demo status.json, so --demo has no effect on this command.
        var status = new StatusStore(c.DataFile(false, "status.json")).Load();
        // "Never written a status" must read as the monitor having never run, not as a status of ten
        // years ago.
        if (StatusStore.IsStale(status, c.Now, stale))
        {
            c.Out.WriteLine(status is null
                ? "MONITORING HAS STOPPED: UptimePier has never written a status. Start the service (uptimepier-cli install-service) or the window."
                : "MONITORING HAS STOPPED: the last heartbeat was " + DashboardHtml.Ago(c.Now - status.HeartbeatUtc) + " ago.");
            return 3;
        }

        // Only Down, Warning and Up are counted, so the three numbers may add up to less than the
        // total.
        int down = status.Checks.Count(x => x.Status == CheckStatus.Down);
        int warn = status.Checks.Count(x => x.Status == CheckStatus.Warning);
        int ok = status.Checks.Count(x => x.Status == CheckStatus.Up);
        c.Out.WriteLine($"{status.Checks.Count} checks: {down} down, {warn} warning, {ok} ok. Heartbeat {DashboardHtml.Ago(c.Now - status.HeartbeatUtc)} ago, version {status.Version}.");
        // Problem checks are listed in descending order of the status enum's values, which groups
        // Down and Warning lines together.
        foreach (var x in status.Checks.Where(x => x.Status is CheckStatus.Down or CheckStatus.Warning).OrderByDescending(x => x.Status))
        {
            c.Out.WriteLine($"{DashboardHtml.Label(x.Status)}  {x.DeviceName} - {x.CheckName}: {x.Message} (since {x.SinceUtc:yyyy-MM-dd HH:mm} UTC)");
        }

        foreach (string p in status.Problems) c.Out.WriteLine("NOTE  " + p);
        // For example, 0 down, 1 warning and no notes gives exit 1.
        return down + warn > 0 || status.Problems.Count > 0 ? 1 : 0;
    }

    private static int Events(string[] args, Ctx c)
    {
        // The count is clamped to 1 through 1000, for example "0" gives 1 and "5000" gives 1000. A
        // missing or non-numeric value gives 20.
        int last = int.TryParse(Option(args, "--last"), out int n) ? Math.Clamp(n, 1, 1000) : 20;
        // Always reads the non-demo events.jsonl, so demo runs do not show up here.
        var events = new EventStore(c.DataFile(false, "events.jsonl")).Load(last);
        foreach (var e in events)
        {
            c.Out.WriteLine($"{e.TimeUtc:yyyy-MM-dd HH:mm}  {e.DeviceName} - {e.CheckName}: {DashboardHtml.Label(e.From)} to {DashboardHtml.Label(e.To)}  {e.Message}");
        }

        if (events.Count == 0) c.Out.WriteLine("No changes recorded yet.");
        return 0;
    }

    /// <summary>
    /// Hosts the monitor loop and dashboard in this process until Ctrl+C or the caller's token
    /// cancels. In demo mode it reads generated settings and writes demo-prefixed status and event
    /// files.
    /// </summary>
    private static async Task<int> ServeAsync(string[] args, Ctx c, CancellationToken ct)
    {
        bool demo = Flag(args, "--demo");
        if (!demo && c.PaidOverride is null)
        {
            AppLicense.Initialize();
        }

        // The data folder must exist before the dashboard key is written and before the stores
        // write their files.
        Directory.CreateDirectory(c.Root);
        if (!demo)
        {
            // A demo never writes a dashboard key into the real settings.
            MonitorHost.EnsureDashboardKey(c.SettingsPath(false));
        }

        string settingsPath = c.SettingsPath(demo);
        // Both loaders return generated settings in demo mode. Outside demo, TryLoad may return
        // null where Load would not.
        Func<AppSettings> loadSettings = demo ? DemoData.Settings : () => SettingsStore.Load(settingsPath);
        Func<AppSettings?> tryLoadSettings = demo ? DemoData.Settings : () => SettingsStore.TryLoad(settingsPath);
        // The shared host pieces are built once, and alert titles are echoed to this window. Only
        // some of them are reused in the environment below, which replaces the settings loaders
        // and the stores.
        MonitorEnvironment env = MonitorHost.Create(AutoTicketLogging.CurrentVersion(), c.Root, c.ProbesOverride ?? (demo ? new DemoProbes() : null), alert => { c.Out.WriteLine("ALERT " + alert.Title); }, null);
        // IsPaid, DeviceLimit and Now are lambdas, so the engine reads the context on every call.
        // In demo mode Dispatcher and Ping are left null, and the stores point at demo-prefixed
        // files.
        var environment = new MonitorEnvironment
        {
            LoadSettings = loadSettings,
            TryLoadSettings = tryLoadSettings,
            Runner = env.Runner,
            Status = new StatusStore(c.DataFile(demo, "status.json")),
            Events = new EventStore(c.DataFile(demo, "events.jsonl")),
            Dispatcher = demo ? null : env.Dispatcher,
            Secret = env.Secret,
            IsPaid = () => c.Paid,
            DeviceLimit = () => c.Limit,
            Tray = env.Tray,
            Ping = demo ? null : env.Ping,
            Version = env.Version,
            Now = () => c.Now
        };
        // The dashboard reads the same settings loader and the same stores as the engine, so both
        // show one view.
        var dashboardServer = new DashboardServer(loadSettings, environment.Status, environment.Events);
        try
        {
            // Start returns a reason when the dashboard is blocked. Otherwise the URL is printed
            // only when a port above zero was bound.
            if (dashboardServer.Start() is { } blockedReason) c.Err.WriteLine("Dashboard: " + blockedReason);
            else if (dashboardServer.Port > 0) c.Out.WriteLine($"Dashboard: http://localhost:{dashboardServer.Port}/");

            c.Out.WriteLine("Monitoring started. Press Ctrl+C to stop.");
            var engine = new MonitorEngine(environment);
            using var shutdown = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Setting e.Cancel keeps the process alive after Ctrl+C, so the loop can return,
            // "Stopped." is printed and the finally block disposes the dashboard. The linked
            // source also stops the loop when the caller's token is cancelled.
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; shutdown.Cancel(); };
            // The loop runs on a five-second tick until the token is cancelled.
            await engine.RunLoopAsync(TimeSpan.FromSeconds(5), shutdown.Token);
            c.Out.WriteLine("Stopped.");
            return 0;
        }
        finally
        {
            // Runs even when the loop throws, so the dashboard is disposed on every exit path once
            // it has been constructed.
            dashboardServer.Dispose();
        }
    }

    /// <summary>
    /// With no verb the command shows the status. Verbs are matched exactly, and the settings are
    /// loaded with LoadOrThrow even just to show the status.
    /// </summary>
    private static int Cloud(string[] args, Ctx c)
    {
        string path = c.SettingsPath(false);
        var settings = SettingsStore.LoadOrThrow(path);
        string verb = args.Length > 0 ? args[0] : "status";
        switch (verb)
        {
            case "on":
                // The name is the argument after an exact "--name". A missing or blank name is
                // refused before anything is changed.
                string name = (args.SkipWhile(a => a != "--name").Skip(1).FirstOrDefault() ?? "").Trim();
                if (name.Length == 0) throw new ArgumentException("cloud on needs --name \"<site name>\": it is the name in the alert if this site stops reporting.");
                settings.Cloud.Enabled = true;
                // A longer name is cut to CloudPayload.MaxNameLength characters.
                settings.Cloud.SiteName = name.Length > CloudPayload.MaxNameLength ? name[..CloudPayload.MaxNameLength] : name;
                // A site id is created only when none exists, so turning cloud off and on again
                // keeps the same id.
                if (settings.Cloud.SiteId.Length == 0) settings.Cloud.SiteId = CloudSettings.NewSiteId();
                SettingsStore.Save(settings, path);
                c.Out.WriteLine($"Cloud reporting is ON for site '{settings.Cloud.SiteName}'. UptimePier sends, over HTTPS and outbound only: device and check names, check type, status, the times it changed and was last checked, and a heartbeat each minute.");
                c.Out.WriteLine("It never sends host names, addresses, check messages or values, passwords, webhook URLs or mail settings. Turn it off any time with: cloud off");
                c.Out.WriteLine("Unnamed devices are sent as 'Device N', never by host name. It only sends while your license includes UptimePier Cloud (or the trial).");
                return 0;
            case "off":
                settings.Cloud.Enabled = false;
                SettingsStore.Save(settings, path);
                c.Out.WriteLine("Cloud reporting is OFF. Nothing more is sent (the site id is kept, so turning it on again continues the same site).");
                return 0;
            case "status":
                c.Out.WriteLine(settings.Cloud.Enabled ? $"Cloud reporting: ON, site '{settings.Cloud.SiteName}' ({settings.Cloud.SiteId})." : "Cloud reporting: OFF.");
                return 0;
            default:
                throw new ArgumentException("cloud takes on --name <site name>, off or status.");
        }
    }

    /// <summary>
    /// Makes sure a key exists, then reloads the settings to read it. What is printed depends on
    /// whether the dashboard listens on every interface.
    /// </summary>
    private static int DashboardKey(Ctx c)
    {
        MonitorHost.EnsureDashboardKey(c.SettingsPath(false));
        var s = SettingsStore.LoadOrThrow(c.SettingsPath(false));
        // With network listening on, the key is placed in the query string of the URL; otherwise
        // only the localhost address is shown.
        c.Out.WriteLine(s.DashboardAllInterfaces
            ? $"http://<this computer>:{s.DashboardPort}/?key={s.DashboardKey}"
            : $"The dashboard listens on this computer only: http://localhost:{s.DashboardPort}/ (no key needed).");
        c.Out.WriteLine("Access key (needed only when 'listen on the network' is on): " + s.DashboardKey);
        return 0;
    }

    /// <summary>
    /// Sends one test alert through the saved alert settings with real HTTP and mail senders. It
    /// exits 0 only when every channel result is Ok, which includes the case of no results at all.
    /// </summary>
    private static async Task<int> TestAlertAsync(Ctx c, CancellationToken ct)
    {
        if (c.PaidOverride is null) AppLicense.Initialize();
        var settings = SettingsStore.Load(c.SettingsPath(false));
        var dispatcher = new AlertDispatcher(new HttpPoster(), new SmtpMailSender());
        // Credentials are looked up by name in credentials.dat under the data root. Tray alerts
        // are printed here instead of being shown in a tray.
        var results = await dispatcher.DeliverAsync(new[] { AlertEngine.TestAlert(c.Now) }, settings.Alerts, c.Paid,
            name => CredentialStore.TryGet(name, out _, c.CredentialPath),
            a => c.Out.WriteLine("Tray: " + a.Title), c.Now, ct);
        foreach (var r in results) c.Out.WriteLine($"{r.Channel}: {(r.Ok ? "sent" : "FAILED - " + r.Error)}");
        if (!c.Paid) c.Out.WriteLine(EditionPolicy.FreeNote);
        return results.All(r => r.Ok) ? 0 : 1;
    }

    /// <summary>
    /// Each argument goes through ArgumentList, so a value with spaces, such as the quoted binPath,
    /// reaches sc.exe as one argument. Output and error text are joined and trimmed, and the exit
    /// code is returned with them.
    /// </summary>
    private static (int Code, string Output) Sc(params string[] args)
    {
        var info = new ProcessStartInfo("sc.exe") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
        foreach (string a in args) info.ArgumentList.Add(a);
        using var process = Process.Start(info)!;
        string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output.Trim());
    }

    private static int InstallService(Ctx c)
    {
        string exe = Environment.ProcessPath ?? throw new ArgumentException("The program path is unknown.");
        // The service runs this same executable with the argument "service", and it starts with
        // delayed automatic start.
        var created = Sc("create", ServiceName, "binPath=", $"\"{exe}\" service", "start=", "delayed-auto", "DisplayName=", "UptimePier monitoring");
        // An existing service (1073) is fine: reinstalling only needs the start below.
        if (created.Code != 0 && !created.Output.Contains("1073", StringComparison.Ordinal))
        {
            c.Err.WriteLine("The service could not be created (open an elevated prompt): " + created.Output);
            return 2;
        }

        // The result is not checked: a failed description does not stop the install.
        Sc("description", ServiceName, "UptimePier: runs the monitoring checks, alerts and the web dashboard.");
        // The failure counter resets after 86400 seconds, and restarts follow after 5, 30 and 60
        // seconds.
        Sc("failure", ServiceName, "reset=", "86400", "actions=", "restart/5000/restart/30000/restart/60000");
        var started = Sc("start", ServiceName);
        // 1056 is "already running" on a reinstall, which is what we are underway with.
        if (started.Code != 0 && !started.Output.Contains("1056", StringComparison.Ordinal))
        {
            c.Err.WriteLine("The service was created but did not start: " + started.Output);
            return 2;
        }

        // The port is read with Load only for this message; the service itself is already running.
        c.Out.WriteLine("The UptimePier service is installed and started. It restarts itself after a crash. Dashboard: http://localhost:" + SettingsStore.Load(c.SettingsPath(false)).DashboardPort + "/");
        return 0;
    }

    private static int UninstallService(Ctx c)
    {
        // The result of stop is not checked, so a service that is already stopped can still be
        // deleted.
        Sc("stop", ServiceName);
        var deleted = Sc("delete", ServiceName);
        if (deleted.Code != 0)
        {
            c.Err.WriteLine("The service could not be removed: " + deleted.Output);
            return 2;
        }

        c.Out.WriteLine("The UptimePier service was removed.");
        return 0;
    }

    /// <summary>
    /// Always initialises the stored licence, ignoring the paid override and the data root, and
    /// writes straight to the given writers. Trial needs exactly one more argument and activate
    /// exactly two; any other form exits 2 with usage.
    /// </summary>
    private static async Task<int> LicenseAsync(string[] args, TextWriter output, TextWriter error)
    {
        AppLicense.Initialize();
        // The verb is lower-cased, so "STATUS" works, and no verb falls through to the default
        // case.
        string? verb = args.FirstOrDefault()?.ToLowerInvariant();
        switch (verb)
        {
            case "status":
                output.WriteLine(AppLicense.StatusText());
                output.WriteLine(AppLicense.IsPaidEdition ? "Paid features are on." : EditionPolicy.FreeNote);
                return 0;
            case "trial" when args.Length == 2:
                var (trialOk, trialMessage) = await AppLicense.StartTrialAsync(args[1], s => output.WriteLine(s));
                if (!trialOk) { error.WriteLine(trialMessage); return 2; }
                output.WriteLine(AppLicense.StatusText());
                return 0;
            case "activate" when args.Length == 3:
                var (actOk, actMessage) = await AppLicense.ActivateAsync(args[1], args[2], s => output.WriteLine(s));
                if (!actOk) { error.WriteLine(actMessage); return 2; }
                output.WriteLine(AppLicense.StatusText());
                return 0;
            default:
                return Fail(error, "Use: license status | license trial <email> | license activate <key> <email>");
        }
    }
}
