using SOLMEVIO.Tools;
using SOLMEVIO.Tools.LicensingClient;
using UptimePier.Core.Config;

namespace UptimePier.Core.Licensing;

/// <summary>
/// The license of this process: the licensing client's object, loaded from the license file in
/// the data folder. Only a license the licensing server confirms makes it a paid edition.
/// </summary>
public static class AppLicense
{
    private static readonly TimeSpan RevalidateEvery = TimeSpan.FromHours(12);
    private static DateTime _lastRevalidationUtc = DateTime.MinValue;

    static AppLicense() => Core.Changed += () => LicenseChanged?.Invoke();

    public static AppLicenseCore Core { get; } = new("UptimePier");

    /// <summary>Raised after the license was loaded or confirmed again, possibly on another thread.</summary>
    public static event Action? LicenseChanged;

    public static string LicenseFilePath => Paths.LicenseFile;

    public static bool IsPaidEdition => Core.Tier is AppLicenseTier.Standard or AppLicenseTier.Pro;

    public static void Initialize() => Core.Load(LicenseFilePath);

    public static string StatusText() => Core.StatusText;

    /// <summary>Confirms the license with the server when the last check is 12 hours old (the first call always).</summary>
    public static async Task RevalidateIfDueAsync()
    {
        var now = DateTime.UtcNow;
        if (now - _lastRevalidationUtc < RevalidateEvery) return;
        _lastRevalidationUtc = now;
        await Core.RevalidateAsync().ConfigureAwait(false);
    }

    public static Task<(bool Ok, string Message)> StartTrialAsync(string email, Action<string>? progress = null) =>
        Core.StartTrialAsync(email, progress);

    public static Task<(bool Ok, string Message)> ActivateAsync(string key, string email, Action<string>? progress = null) =>
        Core.ActivateAsync(key, email, progress);
}
