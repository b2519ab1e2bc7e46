using UptimePier.Core.Model;

namespace UptimePier.UI;

/// <summary>The form itself: one row per field, its label on the left.</summary>
sealed partial class CheckDialog
{
    /// <summary>Null adds a new check. An existing check is edited in place: Result is that
    /// same object, written only when OK passes validation.</summary>
    public CheckDialog(CheckDef? existing)
    {
        Result = existing ?? new CheckDef();
        Text = existing == null ? "Add a check" : "Edit check";
        AutoScaleMode = AutoScaleMode.Dpi;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(480, 560);

        _kind.Items.AddRange(Enum.GetNames(typeof(CheckKind)));
        // Info is not offered; LoadFields shows a stored severity below Low as Low.
        foreach (Severity s in Enum.GetValues(typeof(Severity)))
            if (s >= Severity.Low) _severity.Items.Add(s.ToString());

        // AutoSize rows keep every field at its own height instead of stretching the last one.
        TableLayoutPanel fields = new() { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Padding = new Padding(8) };
        fields.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        foreach ((string label, Control field) in new (string, Control)[]
        {
            ("Kind", _kind), ("Name", _name), ("Check every (seconds)", _interval),
            ("Failures before down", _fails), ("Severity", _severity), ("Port", _port),
            ("Web address", _url), ("Page must contain", _expect), ("Service name", _service),
            ("Drive", _drive), ("Warn below (% free)", _warnFree), ("Down below (% free)", _failFree),
            ("Warn days before expiry", _warnDays), ("OID", _oid), ("Community", _community),
            ("Lowest good value", _min), ("Highest good value", _max),
        })
        {
            // Numbers keep their own width; text boxes and lists fill the column.
            field.Anchor = field is NumericUpDown ? AnchorStyles.Left : AnchorStyles.Left | AnchorStyles.Right;
            fields.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0, 6, 8, 0) });
            fields.Controls.Add(field);
        }

        FlowLayoutPanel buttons = new()
        {
            Dock = DockStyle.Bottom, Height = 44, Padding = new Padding(8), FlowDirection = FlowDirection.RightToLeft,
        };
        Button ok = new() { Text = "OK", Width = 80 };
        Button cancel = new() { Text = "Cancel", Width = 80, DialogResult = DialogResult.Cancel };
        // Right to left: Cancel ends up at the right edge with OK beside it.
        buttons.Controls.AddRange(new Control[] { cancel, ok });
        // OK closes only when Save succeeds; Cancel closes through its own DialogResult.
        ok.Click += (_, _) => { if (Save()) DialogResult = DialogResult.OK; };

        Controls.Add(fields);
        Controls.Add(buttons);
        AcceptButton = ok;
        CancelButton = cancel;

        LoadFields();
        // Hooked after LoadFields, so the port default in Enable sees the stored port and not the
        // empty box that LoadFields has not filled yet.
        Enable();
        _kind.SelectedIndexChanged += (_, _) => Enable();
    }
}
