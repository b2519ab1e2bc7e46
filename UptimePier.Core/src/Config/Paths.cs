namespace UptimePier.Core.Config;

/// <summary>
/// One per-machine store for the service and the UI: settings and status must be
/// reachable by whichever account is running. UPTIMEPIER_DATA redirects the store
/// (portable runs, the test suite).
/// </summary>
public static class Paths
{
    public static string Root
    {
        get
        {
            var dataDir = Environment.GetEnvironmentVariable("UPTIMEPIER_DATA");
            // An empty variable counts as unset and falls back to the shared machine folder.
            return !string.IsNullOrEmpty(dataDir)
                ? dataDir
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SOLMEVIO", "UptimePier");
        }
    }

    public static string SettingsFile => Path.Combine(Root, "settings.json");
    public static string CredentialFile => Path.Combine(Root, "credentials.dat");
    public static string StatusFile => Path.Combine(Root, "status.json");
    public static string EventsFile => Path.Combine(Root, "events.jsonl");
    public static string AlertsSentFile => Path.Combine(Root, "alerts-sent.json");
    public static string LogDir => Path.Combine(Root, "Logs");
    public static string LicenseDir => Path.Combine(Root, "License");
    public static string LicenseFile => Path.Combine(LicenseDir, "license.dat");

    public static void EnsureAll()
    {
        // Only directories; each file is created by the store that writes it.
        foreach (var d in new[] { Root, LogDir, LicenseDir })
            Directory.CreateDirectory(d);
    }
}
