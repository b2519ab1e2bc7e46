/*
 * Tests licensing and the free-edition limits, through the CLI and through the licensing types
 * directly. No paid override is given, so the stored license file under the data folder decides
 * the edition. The constructor points UPTIMEPIER_DATA at a fresh temp folder and Dispose clears it
 * again. DemoProbes answer every check. One test follows the 10-device cap through import,
 * device-add, run-once, an engine cycle and status.
 */
using SOLMEVIO.Tools;
using UptimePier.Cli;
using UptimePier.Core.Cloud;
using UptimePier.Core.Config;
using UptimePier.Core.Demo;
using UptimePier.Core.Licensing;
using UptimePier.Core.Monitoring;
using Xunit;

namespace UptimePier.Tests;

// The license commands read the license file under UPTIMEPIER_DATA: same collection as other users of it.
[Collection("Env")]
public sealed class LicensingTests : IDisposable
{
    /// <summary>
    /// Each instance gets its own folder, so license files never carry over between tests.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "up-lic-" + Guid.NewGuid().ToString("N"));

    public LicensingTests()
    {
        Directory.CreateDirectory(_root);
        Environment.SetEnvironmentVariable("UPTIMEPIER_DATA", _root);
    }

    public void Dispose() => Environment.SetEnvironmentVariable("UPTIMEPIER_DATA", null);

    // No paid override: the stored license decides, as for a user.
    private async Task<(int Code, string Out, string Err)> Cli(params string[] args)
    {
        StringWriter o = new(), e = new();
        // Without paidOverride, the edition comes from the license file. nowUtc is the real clock.
        int code = await CliApp.RunAsync(args, o, e, dataRoot: _root, nowUtc: DateTime.UtcNow, probesOverride: new DemoProbes());
        return (code, o.ToString(), e.ToString());
    }

    [Theory]
    [InlineData("license status", 0, "No license: free edition.")]
    [InlineData("license trial you@example.com", 2, "refused the trial")]
    [InlineData("license activate KEY you@example.com", 2, "refused the activation")]
    [InlineData("license trial", 2, "Use: license status")]
    public async Task License_commands_print_the_status_or_the_refusal(string line, int code, string text)
    {
        // The line is split on spaces. Trial and activation get a refusal with exit 2, and trial
        // without an address prints the usage text.
        var r = await Cli(line.Split(' '));
        Assert.Equal(code, r.Code);
        Assert.Contains(text, r.Out + r.Err);
        if (code == 0) Assert.Contains(EditionPolicy.FreeNote, r.Out);
        // No command in these cases switches on the paid edition.
        Assert.False(AppLicense.IsPaidEdition);
    }

    [Fact]
    public async Task A_license_file_the_server_does_not_confirm_leaves_the_free_edition()
    {
        Directory.CreateDirectory(Paths.LicenseDir);
        // The file claims the Pro tier, cloud and 5000 devices. Unconfirmed, it leaves the Free
        // tier, a cap of 10 devices and cloud refused.
        File.WriteAllText(AppLicense.LicenseFilePath, "{\"key\":\"K-1\",\"tier\":\"Pro\",\"features\":{\"cloud\":\"true\",\"devices\":\"5000\"}}");
        var r = await Cli("license", "status");
        Assert.Contains("could not be verified", r.Out);
        Assert.Equal(AppLicenseTier.Free, AppLicense.Core.Tier);
        Assert.Equal(10, DevicePlan.Current());
        Assert.False(CloudPolicy.Allowed(AppLicense.Core.Tier, LicenseManager.GetFeature("cloud")));
    }

    [Fact]
    public async Task The_eleventh_device_stays_unchecked_in_import_add_run_once_and_the_engine()
    {
        string file = Path.Combine(_root, "hosts.txt");
        File.WriteAllLines(file, Enumerable.Range(1, 11).Select(i => $"h{i}.example"));
        // Eleven hosts against a cap of 10 leave one unchecked.
        Assert.Contains("The free edition checks 10 enabled devices: 1 more stay unchecked.", (await Cli("import", file)).Out);
        var add = await Cli("device-add", "--name", "extra", "--host", "extra.example", "--ping");
        // With 12 enabled devices, 2 now stay unchecked.
        Assert.Contains("The free edition checks 10 enabled devices: 2 more stay unchecked.", add.Out);
        var run = await Cli("run-once");
        Assert.Equal(1, run.Code);
        // Exactly 10 lines of the run-once output start with OK.
        Assert.Equal(10, run.Out.Split('\n').Count(l => l.StartsWith("OK", StringComparison.Ordinal)));
        Assert.Contains("NOTE  The free edition checks 10 enabled devices: 2 more", run.Out);
        // An engine cycle writes the status file, and the status command then shows the same note
        // from it.
        await new MonitorEngine(MonitorHost.Create("test", _root, new DemoProbes())).RunCycleAsync(CancellationToken.None);
        Assert.Contains("NOTE  The free edition checks 10 enabled devices: 2 more", (await Cli("status")).Out);
    }

    [Fact]
    public async Task Test_alert_goes_to_the_tray_only_in_the_free_edition()
    {
        var s = new AppSettings();
        s.Alerts.Teams = s.Alerts.Slack = s.Alerts.Email = true;
        SettingsStore.Save(s, Path.Combine(_root, "settings.json"));
        var r = await Cli("test-alert");
        Assert.Equal(0, r.Code);
        Assert.Contains("Tray: sent", r.Out);
        Assert.DoesNotContain("Teams:", r.Out);
        Assert.Contains(EditionPolicy.FreeNote, r.Out);
    }

    [Theory]
    [InlineData(null, 6000, null)]
    [InlineData(10, 10, null)]
    [InlineData(250, 300, "Your plan covers 250 enabled devices: 50 more")]
    public void DevicePlan_problem_only_beyond_the_allowance(int? limit, int enabled, string? start)
    {
        // A null limit means no cap even at 6000 devices, and equal counts raise no problem. 300
        // against a limit of 250 gives "50 more".
        string? p = DevicePlan.Problem(limit, enabled);
        if (start is null) Assert.Null(p);
        else Assert.StartsWith(start, p);
    }

    [Fact]
    public void LicenseFileWatcher_reloads_only_on_a_change()
    {
        string path = Path.Combine(_root, "a.dat");
        int reloads = 0;
        // The path is read through the lambda, so reassigning path later switches the watched
        // file.
        var w = new LicenseFileWatcher(() => path, () => reloads++);
        // Trace: missing file false, first write true, unchanged false, identical text rewritten
        // false, new text true, switch to the missing b.dat true. The three trues give 3 reloads.
        Assert.False(w.CheckAndReload());
        File.WriteAllText(path, "one");
        Assert.True(w.CheckAndReload());
        Assert.False(w.CheckAndReload());
        File.WriteAllText(path, "one");
        Assert.False(w.CheckAndReload());
        File.WriteAllText(path, "two");
        Assert.True(w.CheckAndReload());
        path = Path.Combine(_root, "b.dat");
        Assert.True(w.CheckAndReload());
        Assert.Equal(3, reloads);
    }
}
