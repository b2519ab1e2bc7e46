/*
 * Reads and writes settings.json. TryLoad returns defaults when the file is missing, and it moves
 * malformed JSON aside as .damaged before returning defaults. Any other I/O or access error is
 * retried, and after the last attempt TryLoad returns null. Load turns that null into defaults,
 * while LoadOrThrow turns it into a SettingsUnreadableException. Save writes a temporary file and
 * moves it into place.
 */
using System.IO;
using System.Text.Json;
using System.Threading;

namespace UptimePier.Core.Config;

public sealed class SettingsUnreadableException : IOException
{
    public SettingsUnreadableException(string path, Exception inner)
        : base($"settings.json could not be read right now ({inner.GetType().Name}): {path}", inner) { }
}

public static class SettingsStore
{
    internal const int ReadAttempts = 4;
    internal static int RetryDelayMs = 100;

    public static AppSettings? TryLoad(string? path = null)
    {
        path ??= Paths.SettingsFile;
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                if (!File.Exists(path)) return new AppSettings();
                // The sharing flags let a writer, or Save's replacing move, go ahead while this
                // read is open.
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using var reader = new StreamReader(stream);
                return JsonSerializer.Deserialize<AppSettings>(reader.ReadToEnd(), Options) ?? new AppSettings();
            }
            catch (JsonException)
            {
                // Renaming stops later loads from failing on the same file. A failed rename is
                // ignored, and defaults are still returned.
                try { File.Move(path, path + ".damaged", overwrite: true); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
                return new AppSettings();
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                if (attempt >= ReadAttempts) return null;
                // Delays grow linearly: 100, 200, then 300 ms before attempts two to four. A
                // fourth failure returns null.
                Thread.Sleep(RetryDelayMs * attempt);
            }
        }
    }

    public static AppSettings Load(string? path = null)
    {
        return TryLoad(path) ?? new AppSettings();
    }

    public static AppSettings LoadOrThrow(string? path = null)
    {
        var result = TryLoad(path);
        // The inner exception is a new one, not the error that TryLoad caught.
        if (result is null) throw new SettingsUnreadableException(path ?? Paths.SettingsFile, new IOException("locked"));
        return result;
    }

    public static void Save(AppSettings settings, string? path = null)
    {
        path ??= Paths.SettingsFile;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(settings, Options));
        // Readers see either the old file or the complete new one, never a partly written one.
        File.Move(tmp, path, overwrite: true);
    }

    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
}
