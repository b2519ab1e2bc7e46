// Stand-in for the maker's SOLMEVIO.Tools.LicensingUI, written from how UptimePier's window uses it:
// a License tab panel over the licensing client's license object. It shows the status, the
// machine note and the disclosure, and offers the trial and the activation.
using System.Drawing;
using System.Windows.Forms;
using SOLMEVIO.Tools.LicensingClient;

namespace SOLMEVIO.Tools.LicensingUI;

/// <summary>The app's texts for the license screen.</summary>
public sealed class LicenseScreenOptions
{
    public string MachineNote { get; init; } = "";
    public string Disclosure { get; init; } = "";
}

/// <summary>Joins a license object with the app's texts for <see cref="LicensePanel"/>.</summary>
public sealed class AppLicenseCoreAdapter
{
    public AppLicenseCoreAdapter(AppLicenseCore core, LicenseScreenOptions options)
    {
        Core = core;
        Options = options;
    }

    public AppLicenseCore Core { get; }
    public LicenseScreenOptions Options { get; }
}

public sealed class LicensePanel : UserControl
{
    private readonly AppLicenseCore _core;
    private readonly Label _status = Wrapping();
    private readonly Label _result = Wrapping();
    private readonly TextBox _trialEmail = new() { Width = 260 };
    private readonly TextBox _key = new() { Width = 260 };
    private readonly TextBox _activateEmail = new() { Width = 260 };
    private readonly Button _trial = new() { Text = "Start free trial", AutoSize = true };
    private readonly Button _activate = new() { Text = "Activate", AutoSize = true };
    private readonly FlowLayoutPanel _page = new()
        { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(8) };

    /// <summary>Raised after the license was loaded again; the app refreshes what depends on it.</summary>
    public event EventHandler? LicenseChanged;

    public LicensePanel(AppLicenseCoreAdapter adapter)
    {
        _core = adapter.Core;
        var machine = Wrapping();
        machine.Text = adapter.Options.MachineNote;
        var disclosure = Wrapping();
        disclosure.Text = adapter.Options.Disclosure;
        disclosure.ForeColor = SystemColors.GrayText;
        _status.Font = new Font(Font, FontStyle.Bold);

        _page.Controls.AddRange(new Control[]
        {
            _status, machine,
            Row(new Label { Text = "Email:", AutoSize = true }, _trialEmail, _trial),
            Row(new Label { Text = "License key:", AutoSize = true }, _key,
                new Label { Text = "Email:", AutoSize = true }, _activateEmail, _activate),
            _result, disclosure,
        });
        Controls.Add(_page);
        _page.Resize += (_, _) =>
        {
            foreach (var l in _page.Controls.OfType<Label>()) l.MaximumSize = new Size(Math.Max(200, _page.ClientSize.Width - 24), 0);
        };

        _trial.Click += async (_, _) => await RunAsync(() => _core.StartTrialAsync(_trialEmail.Text, Progress));
        _activate.Click += async (_, _) => await RunAsync(() => _core.ActivateAsync(_key.Text, _activateEmail.Text, Progress));
        _core.Changed += OnCoreChanged;
        ShowStatus();
    }

    private void Progress(string message)
    {
        if (InvokeRequired) BeginInvoke(new Action(() => _result.Text = message));
        else _result.Text = message;
    }

    private async Task RunAsync(Func<Task<(bool Ok, string Message)>> call)
    {
        _trial.Enabled = _activate.Enabled = false;
        try
        {
            var (ok, message) = await call();
            _result.Text = message;
            _result.ForeColor = ok ? SystemColors.ControlText : Color.Firebrick;
        }
        finally
        {
            _trial.Enabled = _activate.Enabled = true;
            ShowStatus();
        }
    }

    private void OnCoreChanged()
    {
        // The license object may change on another thread; the refresh runs on this control's.
        if (InvokeRequired)
        {
            if (IsHandleCreated) BeginInvoke(new Action(OnCoreChanged));
            return;
        }
        ShowStatus();
        LicenseChanged?.Invoke(this, EventArgs.Empty);
    }

    private void ShowStatus() => _status.Text = $"{_core.Product}: {_core.StatusText}";

    protected override void Dispose(bool disposing)
    {
        if (disposing) _core.Changed -= OnCoreChanged;
        base.Dispose(disposing);
    }

    private static Label Wrapping() => new() { AutoSize = true, Margin = new Padding(3, 6, 3, 6), MaximumSize = new Size(600, 0) };

    private static FlowLayoutPanel Row(params Control[] controls)
    {
        var row = new FlowLayoutPanel { AutoSize = true, WrapContents = true };
        row.Controls.AddRange(controls);
        return row;
    }
}
