/*
 * Edits one CheckDef through Result. LoadFields copies it into the controls, clamping numbers to
 * each control's range. Enable greys out what the selected kind does not use and fills in a
 * default port. Save runs Validate for that kind before writing every control back. Validate is
 * static and returns a user-facing message or null, so it can be called without a dialog.
 */
using UptimePier.Core.Checks;
using UptimePier.Core.Model;

namespace UptimePier.UI;

/// <summary>One check's settings. The form only offers the fields for the chosen
/// kind, but every field is always saved, so changing your mind keeps the values.</summary>
sealed partial class CheckDialog : Form
{
    /// <summary>
    /// Holds CheckKind names as strings; Kind parses the selected one back.
    /// </summary>
    readonly ComboBox _kind = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    readonly TextBox _name = new();
    /// <summary>
    /// Interval in seconds, from 10 s up to one day; LoadFields clamps to the same bounds.
    /// </summary>
    readonly NumericUpDown _interval = new() { Minimum = 10, Maximum = 86400 };
    readonly NumericUpDown _fails = new() { Minimum = 1, Maximum = 10 };
    /// <summary>
    /// 0 stands for an unset port: Enable replaces it with a per-kind default, and Validate rejects
    /// it for Tcp and Certificate.
    /// </summary>
    readonly NumericUpDown _port = new() { Minimum = 0, Maximum = 65535 };
    readonly TextBox _url = new();
    readonly TextBox _expect = new() { PlaceholderText = "optional, e.g. a word the page must contain" };
    readonly TextBox _service = new();
    readonly TextBox _drive = new() { PlaceholderText = "C:" };
    readonly NumericUpDown _warnFree = new() { Minimum = 1, Maximum = 99 };
    readonly NumericUpDown _failFree = new() { Minimum = 1, Maximum = 99 };
    readonly NumericUpDown _warnDays = new() { Minimum = 1, Maximum = 365 };
    readonly TextBox _oid = new() { PlaceholderText = "for example 1.3.6.1.2.1.1.3.0" };
    readonly TextBox _community = new();
    /// <summary>
    /// Free text for the SNMP bounds; an empty box means no bound and is saved as null.
    /// </summary>
    readonly TextBox _min = new();
    readonly TextBox _max = new();
    readonly ComboBox _severity = new() { DropDownStyle = ComboBoxStyle.DropDownList };

    public CheckDef Result { get; }

    void LoadFields()
    {
        CheckDef d = Result;
        _kind.SelectedItem = d.Kind.ToString();
        _name.Text = d.Name;
        // NumericUpDown throws when Value is set outside Minimum..Maximum, so each stored number
        // is clamped first; an interval of 5 loads as 10 and is saved as 10 if OK is pressed.
        _interval.Value = Math.Clamp(d.IntervalSeconds, 10, 86400);
        _fails.Value = Math.Clamp(d.FailuresBeforeDown, 1, 10);
        // A severity below Low is shown as Low, and saving stores the shown one.
        _severity.SelectedItem = (d.Severity < Severity.Low ? Severity.Low : d.Severity).ToString();
        _port.Value = Math.Clamp(d.Port, 0, 65535);
        _url.Text = d.Url;
        _expect.Text = d.ExpectText;
        _service.Text = d.ServiceName;
        _drive.Text = d.Drive;
        _warnFree.Value = Math.Clamp(d.WarnFreePercent, 1, 99);
        _failFree.Value = Math.Clamp(d.FailFreePercent, 1, 99);
        _warnDays.Value = Math.Clamp(d.WarnDays, 1, 365);
        _oid.Text = d.Oid;
        _community.Text = d.Community;
        // Invariant culture matches the parse in Save and Validate, so 0.5 shows as "0.5" even
        // where the Windows locale writes "0,5".
        _min.Text = d.SnmpMin?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "";
        _max.Text = d.SnmpMax?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "";
    }

    /// <summary>
    /// Falls back to Ping when nothing is selected or the text is not a CheckKind name.
    /// </summary>
    CheckKind Kind => Enum.TryParse<CheckKind>(_kind.SelectedItem as string, out CheckKind k) ? k : CheckKind.Ping;

    void Enable()
    {
        CheckKind k = Kind;
        _port.Enabled = k is CheckKind.Tcp or CheckKind.Certificate or CheckKind.Snmp;
        _url.Enabled = _expect.Enabled = k == CheckKind.Http;
        _service.Enabled = k == CheckKind.WindowsService;
        _drive.Enabled = _warnFree.Enabled = _failFree.Enabled = k == CheckKind.DiskSpace;
        _warnDays.Enabled = k == CheckKind.Certificate;
        _oid.Enabled = _community.Enabled = _min.Enabled = _max.Enabled = k == CheckKind.Snmp;
        // The defaults apply only while the port is 0, so a port already entered survives
        // switching between kinds.
        if (k == CheckKind.Certificate && _port.Value == 0) _port.Value = 443;
        if (k == CheckKind.Snmp && _port.Value == 0) _port.Value = 161;
    }

    /// <summary>
    /// On failure, shows the message and returns false without touching Result. On success,
    /// overwrites every field of Result, including those the current kind does not use.
    /// </summary>
    bool Save()
    {
        CheckKind kind = Kind;
        string? problem = Validate(kind, (int)_port.Value, _url.Text, _service.Text, _drive.Text,
                                   _oid.Text, _min.Text, _max.Text);
        if (problem != null)
        {
            MessageBox.Show(this, problem, "UptimePier", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }

        CheckDef d = Result;
        d.Kind = kind;
        d.Name = _name.Text.Trim();
        d.IntervalSeconds = (int)_interval.Value;
        d.FailuresBeforeDown = (int)_fails.Value;
        // A selection that does not parse is stored as Critical.
        d.Severity = Enum.TryParse<Severity>(_severity.SelectedItem as string, out Severity sev) ? sev : Severity.Critical;
        d.Port = (int)_port.Value;
        d.Url = _url.Text.Trim();
        d.ExpectText = _expect.Text;
        d.ServiceName = _service.Text.Trim();
        // Normalised so that "c:" is stored as "C:".
        d.Drive = _drive.Text.Trim().ToUpperInvariant();
        d.WarnFreePercent = (int)_warnFree.Value;
        d.FailFreePercent = (int)_failFree.Value;
        d.WarnDays = (int)_warnDays.Value;
        d.Oid = _oid.Text.Trim();
        d.Community = _community.Text;
        // Empty or non-numeric text becomes null, meaning no bound. NumberStyles.Float accepts
        // signs, decimals and exponents, so "1e3" gives 1000 while "1,000" gives null. For kinds
        // other than Snmp, Validate does not look at these boxes, so such text is simply stored as
        // null.
        d.SnmpMin = double.TryParse(_min.Text, System.Globalization.NumberStyles.Float,
                                    System.Globalization.CultureInfo.InvariantCulture, out double lo) ? lo : null;
        d.SnmpMax = double.TryParse(_max.Text, System.Globalization.NumberStyles.Float,
                                    System.Globalization.CultureInfo.InvariantCulture, out double hi) ? hi : null;
        return true;
    }

    /// <summary>Checks the fields the chosen kind actually uses; null means they are
    /// fine.</summary>
    public static string? Validate(CheckKind k, int port, string url, string service, string drive,
                                    string oid, string min, string max)
    {
        // Kinds without a case, such as Ping, pass with no checks.
        switch (k)
        {
            case CheckKind.Tcp:
                if (port is < 1 or > 65535)
                    return "Enter the port number (1-65535).";
                break;
            case CheckKind.Certificate:
                if (port is < 1 or > 65535)
                    return "Enter the port number, usually 443.";
                break;
            case CheckKind.Http:
                if (!System.Uri.TryCreate(url.Trim(), System.UriKind.Absolute, out System.Uri? uri)
                    || uri.Scheme is not ("http" or "https"))
                    return "The web address must start with http:// or https://.";
                break;
            case CheckKind.WindowsService:
                if (string.IsNullOrWhiteSpace(service))
                    return "Enter the service name (the short name, like Spooler).";
                break;
            case CheckKind.DiskSpace:
                if (!Probes.IsValidDrive(drive))
                    return "Enter the drive as a letter and a colon, like C:.";
                break;
            case CheckKind.Snmp:
            {
                if (!Snmp.IsValidOid(oid.Trim()))
                    return "Enter the OID like 1.3.6.1.2.1.1.3.0.";
                // An empty box is allowed and means no bound; any other text must parse the same
                // way Save parses it.
                if ((min.Length > 0 && !double.TryParse(min, System.Globalization.NumberStyles.Float,
                                                        System.Globalization.CultureInfo.InvariantCulture, out _))
                    || (max.Length > 0 && !double.TryParse(max, System.Globalization.NumberStyles.Float,
                                                           System.Globalization.CultureInfo.InvariantCulture, out _)))
                    return "The lowest and highest SNMP values must be numbers.";
                break;
            }
        }
        return null;
    }
}
