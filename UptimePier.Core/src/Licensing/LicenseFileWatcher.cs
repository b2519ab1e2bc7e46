using System.Security.Cryptography;

namespace UptimePier.Core.Licensing;

/// <summary>
/// Notices when the license file changes (written, replaced, deleted, or the path itself moves)
/// and reruns the load. Polled by the service; the first stamp is taken when it is made.
/// </summary>
public sealed class LicenseFileWatcher
{
    private readonly Func<string> _path;
    private readonly Action _reload;
    private string? _seen;

    public LicenseFileWatcher(Func<string> path, Action reload)
    {
        _path = path;
        _reload = reload;
        _seen = Stamp();
    }

    /// <summary>True when the file at the current path changed since the last look and the reload ran.</summary>
    public bool CheckAndReload()
    {
        // A file that cannot be read right now (being written) is looked at again on the next pass.
        var now = Stamp();
        if (now is null || now == _seen) return false;
        _seen = now;
        _reload();
        return true;
    }

    private string? Stamp()
    {
        string path = _path();
        try
        {
            if (!File.Exists(path)) return path + "|none";
            using var sha = SHA256.Create();
            return path + "|" + Convert.ToBase64String(sha.ComputeHash(File.ReadAllBytes(path)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
