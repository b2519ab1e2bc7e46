// Stand-in for the Windows Service Control Manager's service database, shared by the stand-in sc.exe,
// ServiceController and ServiceBase: one folder (UPTIMEPIER_SCM_DIR, else uptimepier-scm in the temp folder)
// where <name>.service holds what sc.exe set (key=value lines), <name>.state holds "<state> <pid> <can stop>"
// while the service's process runs, and <name>.stop asks that process to stop.
using System.Diagnostics;

namespace System.ServiceProcess;

public static class ServiceRegistry
{
    public static string Folder => Environment.GetEnvironmentVariable("UPTIMEPIER_SCM_DIR") is { Length: > 0 } dir
        ? dir : Path.Combine(Path.GetTempPath(), "uptimepier-scm");

    /// <summary>Service names are not case-sensitive, as on Windows.</summary>
    public static string PathOf(string name, string extension) => Path.Combine(Folder, name.Trim().ToLowerInvariant() + extension);

    /// <summary>What sc.exe set for the service, or null when no service of that name is installed.</summary>
    public static Dictionary<string, string>? Read(string name)
    {
        string file = PathOf(name, ".service");
        if (!File.Exists(file)) return null;
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (string line in File.ReadAllLines(file))
        {
            int at = line.IndexOf('=');
            if (at > 0) values[line[..at]] = line[(at + 1)..];
        }
        return values;
    }

    public static void Write(string name, Dictionary<string, string> values)
    {
        Directory.CreateDirectory(Folder);
        File.WriteAllLines(PathOf(name, ".service"), values.Select(v => v.Key + "=" + v.Value));
    }

    /// <summary>What the service's process last recorded; Stopped when there is no such process any more.</summary>
    public static ServiceControllerStatus State(string name) =>
        LiveState(name) is { } parts ? (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), parts[0]) : ServiceControllerStatus.Stopped;

    public static bool CanStop(string name) => LiveState(name) is { Length: > 2 } parts && parts[2] == bool.TrueString;

    internal static void SetState(ServiceBase service, ServiceControllerStatus state) =>
        File.WriteAllText(PathOf(service.ServiceName, ".state"), $"{state} {Process.GetCurrentProcess().Id} {service.CanStop}");

    private static string[]? LiveState(string name)
    {
        try
        {
            string[] parts = File.ReadAllText(PathOf(name, ".state")).Split(' ');
            // A process that ended without recording Stopped (a crash, Environment.Exit) throws here.
            using var process = Process.GetProcessById(int.Parse(parts[1]));
            return parts;
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or FormatException or IndexOutOfRangeException)
        {
            return null;
        }
    }
}
