/*
 * Edits a device's name, host, group, enabled flag and check list, all held on Result. Adding or
 * removing a check changes Result.Checks at once, and Fill redraws the list each time. The three
 * text boxes and the checkbox reach Result only when OK passes Save's host test and its
 * at-least-one-check test, so after Cancel, Result may still hold check changes.
 */
using UptimePier.Core.Checks;
using UptimePier.Core.Model;

namespace UptimePier.UI;

/// <summary>Add or edit a device and the checks that run on it. Works on a copy:
/// the caller's device is unchanged unless the user presses OK.</summary>
sealed class DeviceDialog : Form
{
    public Device Result { get; }

    readonly TextBox _name = new() { Width = 260 };
    readonly TextBox _host = new() { Width = 260, PlaceholderText = "dns name or IP address" };
    readonly TextBox _group = new() { Width = 200 };
    readonly CheckBox _enabled = new() { Text = "Monitor this device", Checked = true, AutoSize = true };
    /// <summary>
    /// Fill rebuilds the rows in Result.Checks order, so a selected row index is also the index of
    /// its check.
    /// </summary>
    readonly ListView _checks = new()
    {
        View = View.Details, FullRowSelect = true, HideSelection = false, Dock = DockStyle.Fill,
    };

    public DeviceDialog(Device? existing)
    {
        // Result is always a separate object, either a fresh Device or a deep copy, which the
        // caller reads back after OK.
        Result = existing == null ? new Device() : Clone(existing);
        Text = existing == null ? "Add a device" : "Edit device";
        AutoScaleMode = AutoScaleMode.Dpi;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(640, 460);

        FlowLayoutPanel top = new() { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(8) };
        top.Controls.AddRange(new Control[]
        {
            new Label { Text = "Name", AutoSize = true, Margin = new Padding(0, 6, 4, 0) }, _name,
            new Label { Text = "Address", AutoSize = true, Margin = new Padding(8, 6, 4, 0) }, _host,
            new Label { Text = "Group", AutoSize = true, Margin = new Padding(0, 6, 4, 0) }, _group,
            _enabled,
        });

        _checks.Columns.Add("Check", 200);
        _checks.Columns.Add("What it does", 260);
        _checks.Columns.Add("Every", 70);

        Button add = new() { Text = "Add check...", AutoSize = true };
        Button edit = new() { Text = "Edit...", AutoSize = true };
        Button remove = new() { Text = "Remove", AutoSize = true };
        FlowLayoutPanel buttons = new() { Dock = DockStyle.Bottom, Height = 44, Padding = new Padding(8) };
        Button ok = new() { Text = "OK", Width = 80 };
        // Cancel closes the form through its DialogResult. OK has none and closes only when Save
        // succeeds in its click handler.
        Button cancel = new() { Text = "Cancel", Width = 80, DialogResult = DialogResult.Cancel };
        buttons.Controls.AddRange(new Control[] { add, edit, remove, new Label { Width = 120 }, ok, cancel });

        add.Click += (_, _) =>
        {
            using CheckDialog d = new(null);
            // A new check is appended only when its dialog returns OK.
            if (d.ShowDialog(this) == DialogResult.OK) { Result.Checks.Add(d.Result); Fill(); }
        };
        edit.Click += (_, _) => EditSelected();
        _checks.DoubleClick += (_, _) => EditSelected();
        remove.Click += (_, _) =>
        {
            // Removes the first selected check at once, without asking.
            if (_checks.SelectedIndices.Count > 0) { Result.Checks.RemoveAt(_checks.SelectedIndices[0]); Fill(); }
        };
        ok.Click += (_, _) => { if (Save()) DialogResult = DialogResult.OK; };

        // Docking is laid out from the last-added control back, so the top and bottom panels claim
        // their edges before the Fill-docked list takes what remains.
        Controls.Add(_checks);
        Controls.Add(buttons);
        Controls.Add(top);
        // Enter goes through the OK handler, so it is also subject to Save.
        AcceptButton = ok;
        CancelButton = cancel;

        _name.Text = Result.Name;
        _host.Text = Result.Host;
        _group.Text = Result.Group;
        _enabled.Checked = Result.Enabled;
        Fill();
    }

    void EditSelected()
    {
        if (_checks.SelectedIndices.Count == 0) return;
        using CheckDialog d = new(Result.Checks[_checks.SelectedIndices[0]]);
        // Redraws the list after OK so that changed names, descriptions and intervals appear.
        if (d.ShowDialog(this) == DialogResult.OK) Fill();
    }

    void Fill()
    {
        _checks.Items.Clear();
        foreach (CheckDef c in Result.Checks)
            _checks.Items.Add(new ListViewItem(new[] { c.DisplayName, CheckText.Describe(c), c.IntervalSeconds + " s" }));
    }

    bool Save()
    {
        // The host is tested as typed and is trimmed only when stored.
        if (!Probes.IsValidHost(_host.Text))
        {
            MessageBox.Show(this, "Enter the device's DNS name or IP address.", "UptimePier", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }
        // Runs after the host test, so only one message shows at a time, and nothing is written to
        // Result until both tests pass.
        if (Result.Checks.Count == 0)
        {
            MessageBox.Show(this, "Add at least one check, or nothing will be watched on this device.",
                            "UptimePier", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }
        Result.Name = _name.Text.Trim();
        Result.Host = _host.Text.Trim();
        Result.Group = _group.Text.Trim();
        Result.Enabled = _enabled.Checked;
        if (Result.Name.Length == 0) Result.Name = Result.Host;
        return true;
    }

    /// <summary>
    /// Deep copy through System.Text.Json, which by default carries public properties only; the !
    /// relies on a non-null Device never serializing to JSON null.
    /// </summary>
    static Device Clone(Device d) =>
        System.Text.Json.JsonSerializer.Deserialize<Device>(
            System.Text.Json.JsonSerializer.Serialize(d))!;
}
