using UptimePier.Core.Cloud;
using UptimePier.Core.Model;

namespace UptimePier.Core.Config;

/// <summary>
/// The whole UptimePier settings document: the one place the service and the UI
/// read from.
/// </summary>
public sealed class AppSettings
{
    public List<Device> Devices { get; set; } = new();
    public AlertSettings Alerts { get; set; } = new();

    public CloudSettings Cloud { get; set; } = new();

    public int MaxParallel { get; set; } = 25;

    /// <summary>
    /// Zero or less keeps the dashboard off: Start returns without listening. NewKey gives 32 hex
    /// characters, above the 16-character minimum.
    /// </summary>
    public int DashboardPort { get; set; } = 8484;

    /// <summary>
    /// The access key for the dashboard on the network. Empty never opens it:
    /// a key needs at least 16 characters.
    /// </summary>
    public string DashboardKey { get; set; } = "";

    /// <summary>A fresh key: 16 random bytes as lowercase hex.</summary>
    public static string NewKey()
        => Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    public int KeepEventDays { get; set; } = 365;

    /// <summary>The page and the health door show STOPPED after this many minutes with no cycle.</summary>
    public int StaleAfterMinutes { get; set; } = 5;

    /// <summary>The name on the board.</summary>
    public string SiteName { get; set; } = "";

    /// <summary>
    /// Listen on every interface instead of this computer only; off unless the
    /// operator asks for it.
    /// </summary>
    public bool DashboardAllInterfaces { get; set; }
}
