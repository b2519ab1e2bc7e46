using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace UptimePier.Core.Config;

/// <summary>
/// Device and alert secrets. Kept OUT of settings.json deliberately: a password must
/// not ride along with the settings file. One file per UptimePier installation.
///
/// Storage: Windows DPAPI, LocalMachine scope -- readable by the monitoring SERVICE,
/// which is who must be able to use the secrets when nobody is logged on.
///
/// Accepted residual: LocalMachine DPAPI lets any local account on this computer read
/// the file through DPAPI. Per-user scope would lock the service out and silently stop
/// polling devices that use a password set in the UI: a quieter, worse failure.
/// </summary>
public static class CredentialStore
{
    /// <summary>
    /// Changing these bytes makes every existing credentials file unreadable: Unprotect would
    /// throw.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("UptimePier.Credentials.v1");

    public static Dictionary<string, string> Load(string? path = null)
    {
        path ??= Paths.CredentialFile;
        // Keys compare case-insensitively, so names differing only by case share one entry; on
        // load the later one wins.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!File.Exists(path)) return result;
        // Throws when the file was protected on another computer or is damaged; TryGet turns that
        // into a sentence, Load, Set and Remove do not.
        var plain = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.LocalMachine);
        try
        {
            foreach (var pair in JsonSerializer.Deserialize<Dictionary<string, string>>(plain) ?? new())
                result[pair.Key] = pair.Value;
            return result;
        }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    public static void Save(IReadOnlyDictionary<string, string> entries, string? path = null)
    {
        path ??= Paths.CredentialFile;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var plain = JsonSerializer.SerializeToUtf8Bytes(entries);
        try
        {
            // Atomic: a service polling a device must never read a half-written file.
            var tmp = path + ".tmp";
            File.WriteAllBytes(tmp, ProtectedData.Protect(plain, Entropy, DataProtectionScope.LocalMachine));
            // The move replaces the old file in one step; a failed write leaves only the .tmp
            // behind.
            File.Move(tmp, path, overwrite: true);
        }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    public static void Set(string key, string password, string? path = null)
    {
        var all = Load(path);
        all[key] = password;
        // Load, change, save: every call rewrites all secrets.
        Save(all, path);
    }

    public static void Remove(string key, string? path = null)
    {
        var all = Load(path);
        // Nothing is written when the key was not there.
        if (all.Remove(key)) Save(all, path);
    }

    /// <summary>
    /// The password for credential <paramref name="key"/>, or null with a sentence to show.
    /// </summary>
    public static string? TryGet(string key, out string? error, string? path = null)
    {
        error = null;
        try
        {
            // An empty stored value counts as missing.
            if (Load(path).TryGetValue(key, out var password) && password.Length > 0) return password;
            error = "No secret is stored under this name. Open the setting and enter it again.";
        }
        catch (Exception e) when (e is CryptographicException or IOException or JsonException or UnauthorizedAccessException)
        {
            error = "The stored secrets could not be read (they belong to another Windows user or computer). Enter them again.";
        }
        return null;
    }
}
