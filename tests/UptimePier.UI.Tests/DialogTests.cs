/*
 * Tests the dialogs for editing a check and a device. Validate is called directly for each check
 * kind's field rules, where null means the form is valid. The form tests build the dialogs inside
 * Ui.Run, set private controls found by reflection through F, and click the form's accept button
 * through PressOk. They check both what a saved form stores after trimming and normalising, and
 * that a rejected save leaves the edited object as it was.
 */
using System.Reflection;
using UptimePier.Core.Model;
using Xunit;

namespace UptimePier.UI.Tests;

public class DialogTests
{
    /// <summary>
    /// Cases: a Tcp or Certificate check needs a port. A URL must be http or https after trimming.
    /// A service name cannot be blank. The drive must be a letter and colon, accepted after
    /// trimming and in lower case. An OID must be well formed. SNMP bounds accept "1.5" and "2e3"
    /// but refuse "1,5".
    /// </summary>
    [Theory]
    [InlineData(CheckKind.Ping, 0, "", "", "", "", "", "", true)]
    [InlineData(CheckKind.Tcp, 22, "", "", "", "", "", "", true)]
    [InlineData(CheckKind.Tcp, 0, "", "", "", "", "", "", false)]
    [InlineData(CheckKind.Certificate, 443, "", "", "", "", "", "", true)]
    [InlineData(CheckKind.Certificate, 0, "", "", "", "", "", "", false)]
    [InlineData(CheckKind.Http, 0, " https://127.0.0.1/health ", "", "", "", "", "", true)]
    [InlineData(CheckKind.Http, 0, "ftp://127.0.0.1/", "", "", "", "", "", false)]
    [InlineData(CheckKind.Http, 0, "127.0.0.1", "", "", "", "", "", false)]
    [InlineData(CheckKind.WindowsService, 0, "", "Spooler", "", "", "", "", true)]
    [InlineData(CheckKind.WindowsService, 0, "", " ", "", "", "", "", false)]
    [InlineData(CheckKind.DiskSpace, 0, "", "", " d: ", "", "", "", true)]
    [InlineData(CheckKind.DiskSpace, 0, "", "", @"C:\", "", "", "", false)]
    [InlineData(CheckKind.Snmp, 161, "", "", "", "1.3.6.1.2.1.1.3.0", "1.5", "2e3", true)]
    [InlineData(CheckKind.Snmp, 161, "", "", "", "1.40", "", "", false)]
    [InlineData(CheckKind.Snmp, 161, "", "", "", "1.3.6.1.2.1.1.3.0", "1,5", "", false)]
    public void Validate_checks_the_kinds_fields(CheckKind k, int port, string url, string service,
                                                 string drive, string oid, string min, string max, bool ok) =>
        Assert.Equal(ok, CheckDialog.Validate(k, port, url, service, drive, oid, min, max) is null);

    [Fact]
    public Task Adding_a_check_saves_the_form() => Ui.Run(() =>
    {
        using var d = new CheckDialog(null);
        F<ComboBox>(d, "_kind").SelectedItem = "Http";
        F<TextBox>(d, "_url").Text = " https://127.0.0.1/health ";
        F<ComboBox>(d, "_severity").SelectedItem = "Medium";
        Assert.Equal(DialogResult.OK, PressOk(d));
        // The saved URL has been trimmed.
        Assert.Equal((CheckKind.Http, "https://127.0.0.1/health", Severity.Medium), (d.Result.Kind, d.Result.Url, d.Result.Severity));
    });

    [Fact]
    public Task Editing_a_check_works_in_place_and_a_rejected_form_changes_nothing() => Ui.Run(() =>
    {
        var check = new CheckDef { Kind = CheckKind.Http, Url = "https://127.0.0.1/", Severity = Severity.Info };
        using (var d = new CheckDialog(check))
        {
            // The dialog edits the object it was given, not a copy.
            Assert.Same(check, d.Result);
            F<TextBox>(d, "_name").Text = "changed";
            F<TextBox>(d, "_url").Text = "ftp://127.0.0.1/";
            Assert.NotEqual(DialogResult.OK, PressOk(d));
        }
        // The rejected form changed neither the name nor the URL, so edits are copied back only on
        // an accepted save.
        Assert.Equal(("", "https://127.0.0.1/", Severity.Info), (check.Name, check.Url, check.Severity));
        // Info is shown as Low, and saving stores what is shown.
        using (var d = new CheckDialog(check)) Assert.Equal(DialogResult.OK, PressOk(d));
        // Info is shown as Low, and saving stores Low.
        Assert.Equal(Severity.Low, check.Severity);
    });

    [Theory]
    [InlineData("Certificate", 0, 443)]
    [InlineData("Certificate", 8443, 8443)]
    public Task Switching_kind_fills_only_an_empty_port(string kind, int port, int expected) => Ui.Run(() =>
    {
        using var d = new CheckDialog(new CheckDef { Port = port });
        F<ComboBox>(d, "_kind").SelectedItem = kind;
        // A port of 0 is filled with 443, while 8443 is kept.
        Assert.Equal(expected, (int)F<NumericUpDown>(d, "_port").Value);
    });

    [Fact]
    public Task Editing_a_device_works_on_a_copy() => Ui.Run(() =>
    {
        var original = new Device { Host = "db01", Checks = [new CheckDef()] };
        using var d = new DeviceDialog(original);
        F<TextBox>(d, "_host").Text = " db02 ";
        Assert.Equal(DialogResult.OK, PressOk(d));
        // The result holds its own check list, so edits never reach the original's list.
        Assert.NotSame(original.Checks, d.Result.Checks);
        // A blank name takes the address.
        Assert.Equal(("db02", "db02"), (d.Result.Host, d.Result.Name));
        Assert.Equal(("", "db01"), (original.Name, original.Host));
    });

    [Theory]
    [InlineData("not a host!", true)]
    [InlineData("db02", false)]
    public Task A_device_needs_a_valid_address_and_a_check(string host, bool withCheck) => Ui.Run(() =>
    {
        // Both cases must be refused: an invalid host with a check, and a valid host with no
        // checks.
        using var d = new DeviceDialog(new Device { Host = "db01", Checks = withCheck ? [new CheckDef()] : [] });
        F<TextBox>(d, "_host").Text = host;
        Assert.NotEqual(DialogResult.OK, PressOk(d));
        // Because the save was rejected, Result still has the old host.
        Assert.Equal("db01", d.Result.Host);
    });

    /// <summary>
    /// Reads a private field by name, so renaming a control field in a dialog breaks these tests.
    /// </summary>
    static T F<T>(object o, string name) =>
        (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(o)!;

    // Presses the form's real OK button; the timer closes the message box a rejected save shows.
    static DialogResult PressOk(Form form)
    {
        form.Show();
        using var timer = new System.Windows.Forms.Timer { Interval = 200 };
        timer.Tick += (_, _) =>
        {
            // ToList copies the open forms before closing them, because closing changes
            // Application.OpenForms.
            foreach (Form open in Application.OpenForms.Cast<Form>().Where(f => f != form).ToList()) open.Close();
        };
        timer.Start();
        ((Button)form.AcceptButton!).PerformClick();
        // The result is read after the click; a rejected save leaves it at something other than
        // OK.
        return form.DialogResult;
    }
}
