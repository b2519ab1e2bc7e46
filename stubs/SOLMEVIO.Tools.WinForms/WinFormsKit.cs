// Stand-in for the maker's SOLMEVIO.Tools.WinFormsKit library: only the members UptimePier's
// window calls (the theme from a small per-user settings file, and placing the window on a screen).
using System.Text.Json;

namespace SOLMEVIO.Tools.WinFormsKit;

/// <summary>Where a program's window settings live for the current user.</summary>
public static class UiSettingsStore
{
    /// <summary>The settings file of <paramref name="appName"/>: ui-settings.json in the user's
    /// local application data, under SOLMEVIO.</summary>
    public static string PathFor(string appName) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                     "SOLMEVIO", appName, "ui-settings.json");
}

/// <summary>The light or dark look, read once from the settings file and put on each attached
/// window.</summary>
public static class ThemeManager
{
    static readonly Color DarkBack = Color.FromArgb(32, 32, 32);
    static readonly Color DarkField = Color.FromArgb(45, 45, 48);
    static readonly Color DarkText = Color.FromArgb(230, 230, 230);

    static bool _dark;

    /// <summary>Reads the theme from the settings file, e.g. {"Theme":"Dark"}. A missing or
    /// unreadable file, or any other name, means Light: the system's own colours.</summary>
    public static void Initialize(string settingsPath)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(settingsPath));
            _dark = doc.RootElement.ValueKind == JsonValueKind.Object
                    && doc.RootElement.TryGetProperty("Theme", out JsonElement theme)
                    && theme.ValueKind == JsonValueKind.String
                    && string.Equals(theme.GetString(), "Dark", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { _dark = false; }
    }

    /// <summary>Puts the theme on the form and everything in it, including controls added later.
    /// Light leaves the system colours as they are.</summary>
    public static void Attach(Form form)
    {
        if (_dark) Apply(form);
    }

    static void Apply(Control c)
    {
        // Only system colours are replaced: a colour the program set itself (a red banner, a green
        // row) stays. A child that inherits its parent's colour reads as that colour and is skipped.
        if (c.BackColor.IsSystemColor)
            c.BackColor = c is TextBoxBase or ListView or ComboBox or NumericUpDown ? DarkField : DarkBack;
        if (c.ForeColor.IsSystemColor) c.ForeColor = DarkText;
        foreach (Control child in c.Controls) Apply(child);
        c.ControlAdded += (_, e) => { if (e.Control is not null) Apply(e.Control); };
    }
}

/// <summary>Sizes and places a window so it fits on one screen.</summary>
public static class ScreenFit
{
    /// <summary>The screen under the mouse pointer, where the user just started the program.</summary>
    public static Func<Screen> CursorTarget { get; } = () => Screen.FromPoint(Cursor.Position);

    /// <summary>Gives the form <paramref name="size"/> and <paramref name="minimumSize"/>, each cut
    /// down to the target screen's working area, and centres it there.</summary>
    public static void Init(Form form, Size size, Size minimumSize, Func<Screen> target)
    {
        Rectangle area = target().WorkingArea;
        Size fit = new(Math.Min(size.Width, area.Width), Math.Min(size.Height, area.Height));
        form.MinimumSize = new Size(Math.Min(minimumSize.Width, area.Width), Math.Min(minimumSize.Height, area.Height));
        form.StartPosition = FormStartPosition.Manual;
        form.Bounds = new Rectangle(area.Left + (area.Width - fit.Width) / 2, area.Top + (area.Height - fit.Height) / 2,
                                    fit.Width, fit.Height);
    }
}
